/*
 * Drives a server's browser interface over HTTP so the client can list, create, delete, rename,
 * download and upload remote files. WingWebLogin builds the base address from the server settings,
 * sends the credentials and keeps the session cookies. Every later request goes through
 * CreateAuthenticatedWingWebRequest, which attaches those cookies. Text replies pass through
 * GetWingWebResponseText, which logs in again once when the server reports an expired session.
 * Uploads span three calls in order: OnUploadStart writes the multipart header, OnCloseStream
 * writes the closing boundary, and OnUploadFinish reads the server's verdict from the request
 * stored on the transfer item.
 */
using FluentFTP;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace FTPRushCore.Protocol.WingWeb
{
    [Protocol("Wing FTP Server Web Client", ServerProtocol.WingWeb)]
    public class WingWebService : AbstractWebClient
    {
        /// <summary>
        /// True only between a login whose reply contained "main.html" and Close or
        /// ThrowLoginFailed; IsConnected reports it directly.
        /// </summary>
        private bool bLoggedIn;
        /// <summary>
        /// Scheme, host and port with no trailing slash, set on every WingWebLogin; each endpoint
        /// path is appended to it.
        /// </summary>
        private string serverAddress;
        /// <summary>
        /// Session cookies taken from the login response and copied into a fresh container on every
        /// authenticated request.
        /// </summary>
        private CookieCollection cookies = new CookieCollection();
        private Encoding encoding = Encoding.UTF8;
        /// <summary>
        /// Shared by OnUploadStart, which declares it and writes the opening part, and
        /// OnCloseStream, which writes the closing delimiter; both must use the same value or the
        /// server cannot split the body.
        /// </summary>
        private const string BOUNDARY = "------------09be26117d56";


     
        /// <summary>
        /// Walks up from dirname, asking the server to change into each prefix, and returns the
        /// deepest one it accepts. A null reply or any reply other than the exact success text
        /// counts as missing, so the loop moves to the parent. If no prefix is accepted before the
        /// path runs out, the result is "/".
        /// </summary>
        private async Task<string> GetExistPath(string dirname)
        {
            while (dirname != "")
            {
                string strResponse = await GetWingWebResponseText(serverAddress + "/chdir.html?dir=" + Uri.EscapeDataString(dirname));
                if (strResponse == null)
                    dirname = Rush.GetPathPrefix(dirname);
                else if (strResponse == "Operation successful!")
                    return dirname;
                else
                    dirname = Rush.GetPathPrefix(dirname);
            }
            return "/";
        }

        /// <summary>
        /// Makes one directory level by sending its last path part and its parent path separately.
        /// It returns true on the exact success text, throws a localized failure on a null reply,
        /// and throws the server's text otherwise, so a false return never happens.
        /// </summary>
        public async Task<bool> CreateDirectory_Internal(string dirname)
        {
            string pathName = Rush.GetPathPrefix(dirname);
            string dirName = Rush.GetPathLastPart(dirname);
            string strResponse = await GetWingWebResponseText(serverAddress + "/mkdir.html?dir=" + Uri.EscapeDataString(dirName) + "&nowpath=" + Uri.EscapeDataString(pathName));
            if (strResponse == null)
                throw new Exception(string.Format(Options.Lang[L.CREATE_DIRECTORY] + " {0} " + Options.Lang[L.FAILED], dirname));
            else if (strResponse == "Operation successful!")
            {
                Log(LogLevel.Status, Options.Lang[L.CREATE_DIRECTORY] + " {0} " + Options.Lang[L.SUCCESSFULLY], dirname);
                return true;
            }
            throw new Exception(strResponse);
        }

        /// <summary>
        /// Creates every missing level of dirname, starting below the deepest existing ancestor.
        /// For example, with dirname "/a/b/c" and an existing "/a/", the remainder "b/c" splits
        /// into "b" and "c", and the method creates "/a/b/" and then "/a/b/c/". If the whole path
        /// already exists, the method returns early.
        /// </summary>
        public async override Task CreateDirectory(string dirname)
        {
            var existPath = await GetExistPath(dirname);
            if (existPath == dirname)
                return;
            else
            {
                // TrimEnd keeps a trailing slash from producing an empty last name, which would
                // try to create the same directory twice.
                var dirNames = dirname.Substring(existPath.Length).TrimEnd('/').Split('/');
                var pathName = existPath;
                foreach (var name in dirNames)
                {
                    pathName = pathName + name + "/";

                    if (!await CreateDirectory_Internal(pathName))
                        return;
                }
            }
        }
        /// <summary>
        /// Sends the same removal endpoint as DeleteDir, with isdir=0 marking a file. Only the
        /// exact success text is logged as success; a null reply throws a localized message and any
        /// other reply is thrown as the server's own error text. The permanent flag is not sent.
        /// </summary>
        public async override Task DeleteFile(string remoteName, bool permanent = false)
        {
            string pathName = Rush.GetPathPrefix(remoteName);
            string fileName = Rush.GetPathLastPart(remoteName);
            string strResponse = await GetWingWebResponseText(serverAddress + "/rmdir.html?isdir=0" + "&dir=" + Uri.EscapeDataString(fileName) + "&nowpath=" + Uri.EscapeDataString(pathName));
            if (strResponse == null)
                throw new Exception(string.Format(Options.Lang[L.DELETE_FILE] + " {0} " + Options.Lang[L.FAILED], remoteName));
            else if (strResponse == "Operation successful!")
                Log(LogLevel.Status, Options.Lang[L.DELETE_FILE] + " {0} " + Options.Lang[L.SUCCESSFULLY], remoteName);
            else
                throw new Exception(strResponse);
        }

        /// <summary>
        /// Mirrors DeleteFile with isdir=1, so the server treats the last path part as a directory.
        /// The same three outcomes apply: a logged success, a localized failure on null, or the
        /// server's text thrown.
        /// </summary>
        public async override Task DeleteDir(string dirname, bool permanent = false)
        {
            string pathName = Rush.GetPathPrefix(dirname);
            string fileName = Rush.GetPathLastPart(dirname);
            string strResponse = await GetWingWebResponseText(serverAddress + "/rmdir.html?isdir=1" + "&dir=" + Uri.EscapeDataString(fileName) + "&nowpath=" + Uri.EscapeDataString(pathName));
            if (strResponse == null)
                throw new Exception(string.Format(Options.Lang[L.DELETE_DIRECTORY] + " {0} " + Options.Lang[L.FAILED], dirname));
            else if (strResponse == "Operation successful!")
                Log(LogLevel.Status, Options.Lang[L.DELETE_DIRECTORY] + " {0} " + Options.Lang[L.SUCCESSFULLY], dirname);
            else
                throw new Exception(strResponse);
        }
        /// <summary>
        /// Fetches the directory listing as XML and maps each rowdata element to a RushFileInfo.
        /// The name is URL-unescaped, the single date fills all three timestamps, and dir "1" marks
        /// a directory. Any failure inside the mapping, such as bad XML, a missing element or an
        /// unparsable date or size, is reported as RushDirectoryNotFoundException.
        /// </summary>
        public async override Task<List<RushFileInfo>> ListDir(string dir)
        {
            List<RushFileInfo> items = new List<RushFileInfo>();
            string strResponse = await GetWingWebResponseText(serverAddress + "/dir.html?nowpath=" + Uri.EscapeDataString(dir));
            if (strResponse == null)
                throw new Exception(string.Format(Options.Lang[L.LIST_DIRECTORY] + " {0} " + Options.Lang[L.FAILED], dir));
            try
            {
            
                // Parsing runs on a worker thread so a large listing does not block the caller's
                // context.
                await Task.Run(() =>
                {
                    XDocument doc = null;
                    try
                    {
                        doc = XDocument.Parse(strResponse);
                    }
                    catch (XmlException)
                    {
                        // The first parse fails on bare ampersands in names, so only ampersands
                        // that do not begin a named or numeric entity are escaped and the text is
                        // parsed again. For example, "a&b" becomes "a&amp;b", while "&amp;" and
                        // "&#38;" stay as they are.
                        doc = XDocument.Parse(System.Text.RegularExpressions.Regex.Replace(strResponse, "&(?!(?:[A-Za-z]+|#\\d+|#x[0-9A-Fa-f]+);)", "&amp;"));
                    }
                    var xmldirdata = doc.Element("alldata").Element("dirdata");

                    items = xmldirdata.Elements("rowdata").Select(element => new RushFileInfo
                    {
                        Name = Uri.UnescapeDataString(element.Element("name").Value),
                        LastWriteTime = DateTime.Parse(element.Element("date").Value),
                        LastAccessTime = DateTime.Parse(element.Element("date").Value),
                        CreationTime = DateTime.Parse(element.Element("date").Value),
                        MD5 = element.Element("md5").Value,
                        Dir = element.Element("dir").Value == "1" ? true : false,
                        Size = long.Parse(element.Element("size").Value),
                    }).ToList();
                });
            }
            catch (Exception)
            {
                throw new RushDirectoryNotFoundException();
            }
            return items;
        }

        /// <summary>
        /// In FastUDP mode, requests go through a local SOCKS5 proxy whose port Login reads from a
        /// settings file. Otherwise the base class builds the request.
        /// </summary>
        public async Task<HttpWebRequest> CreateWingWebRequest(string url)
        {
            if (Server.FastUDPMode)
            {
                // 1000 is the value Login stores when the port file could not be read. The file is
                // read again after a two-second wait, and 18899 is used if that also fails, so the
                // wait happens only until a port is known.
                if (proxyport == 1000)
                {
                    try
                    {
                        await Task.Delay(2000);
                        string port = File.ReadAllText(Rush.FileHelper.GetSettingFolder()+"proxyport");
                        proxyport = Int32.Parse(port);
                    }
                    catch (Exception)
                    {
                        proxyport = 18899;
                    }
                }
                MihaZupan.HttpToSocks5Proxy proxy = new MihaZupan.HttpToSocks5Proxy("127.0.0.1", proxyport);

                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
                req.Proxy = null;
                req.Proxy = proxy;
                return req;
            }
            else
                return await CreateWebRequest(url);
        }
        protected int proxyport;
        /// <summary>
        /// Each request gets its own container holding the saved session cookies, scoped to the
        /// request URI so the cookie domain and path rules match.
        /// </summary>
        private async Task<HttpWebRequest> CreateAuthenticatedWingWebRequest(string url)
        {
            Uri reqUri = new Uri(url);

            HttpWebRequest req = await CreateWingWebRequest(url);
            req.CookieContainer = new CookieContainer();
            req.CookieContainer.Add(reqUri, this.cookies);

            return req;
        }

        /// <summary>
        /// Recognises the server's ways of saying the session ended: a body that is only "session
        /// expired" (ignoring case and surrounding space), any mention of "session_expire", or a
        /// script that sends the page, or its top window, to login.html. Null or empty text never
        /// counts.
        /// </summary>
        private bool IsSessionExpiredResponse(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            return text.Trim().Equals("session expired", StringComparison.OrdinalIgnoreCase) ||
                text.IndexOf("session_expire", StringComparison.OrdinalIgnoreCase) >= 0 ||
                System.Text.RegularExpressions.Regex.IsMatch(text, @"(?:top(?:\.window)?\.)?location\s*=\s*['""]login\.html", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Reads a response body only when it looks like a short page rather than file data: no
        /// Content-Disposition header, an HTML content type, and a length that is unknown or at
        /// most 8192 bytes. This keeps a real download from being drained into memory.
        /// </summary>
        private bool CanInspectSessionExpiredBody(HttpWebResponse response)
        {
            string contentDisposition = response.Headers["Content-Disposition"];
            string contentType = response.ContentType ?? string.Empty;

            return string.IsNullOrEmpty(contentDisposition) &&
                contentType.IndexOf("text/html", StringComparison.OrdinalIgnoreCase) >= 0 &&
                (response.ContentLength < 0 || response.ContentLength <= 8192);
        }

        /// <summary>
        /// Clears the logged-in flag and notifies listeners first, so the client shows as
        /// disconnected even if a handler throws; that exception is swallowed so the error is still
        /// reported and thrown.
        /// </summary>
        private void ThrowLoginFailed()
        {
            bLoggedIn = false;
            try
            {
                FireConnectionStateChanged(false);
            }
            catch { }
            Rush.ReportError(Options.Lang[L.LOGIN] + " " + Options.Lang[L.FAILED]);
            throw new Exception(Options.Lang[L.LOGIN] + " " + Options.Lang[L.FAILED]);
        }

        /// <summary>
        /// Asks the server before a transfer. An empty or whitespace reply means the download is
        /// allowed, and any other text is thrown as the refusal reason. A negative size is sent as
        /// 0.
        /// </summary>
        private async Task EnsureDownloadAllowed(string remoteName, long fileSize)
        {
            string pathName = Rush.GetPathPrefix(remoteName);
            string fileName = Rush.GetPathLastPart(remoteName);
            string strUrl = serverAddress + "/checkdownload.html?filename=" + Uri.EscapeDataString(fileName) +
                "&filesize=" + Math.Max(fileSize, 0).ToString() + "&nowpath=" + Uri.EscapeDataString(pathName);
            string strError = await GetWingWebResponseText(strUrl);

            if (!string.IsNullOrWhiteSpace(strError))
            {
                throw new Exception(strError.Trim());
            }
        }

        /// <summary>
        /// Same check as EnsureDownloadAllowed for the target folder: a blank reply allows the
        /// upload, and any other text is thrown as the reason.
        /// </summary>
        private async Task EnsureUploadAllowed(string remoteName)
        {
            string pathName = Rush.GetPathPrefix(remoteName);
            string strUrl = serverAddress + "/checkupload.html?nowpath=" + Uri.EscapeDataString(pathName);
            string strError = await GetWingWebResponseText(strUrl);

            if (!string.IsNullOrWhiteSpace(strError))
            {
                throw new Exception(strError.Trim());
            }
        }

        /// <summary>
        /// A host that already contains "http" or "HTTP" is used as given, with only the port
        /// appended; otherwise the scheme follows UseHTTPS. The credentials travel in the query
        /// string, and PasswordUrlFilter masks them when the request is logged.
        /// </summary>
        private async Task WingWebLogin()
        {
            if (Server.Host.IndexOf("http") != -1 || Server.Host.IndexOf("HTTP") != -1)
                serverAddress = String.Format("{0}:{1}", Server.Host, Server.Port);
            else if (Server.UseHTTPS)
                serverAddress = String.Format("https://{0}:{1}", Server.Host, Server.Port);
            else
                serverAddress = String.Format("http://{0}:{1}", Server.Host, Server.Port);

            var login = await GetLogin();
            string username = login.Item1;
            string password = login.Item2;
    
            HttpWebRequest request = await CreateWingWebRequest(serverAddress + "/loginok.html?username=" + Uri.EscapeDataString(username ?? "") + "&password=" + Uri.EscapeDataString(password ?? ""));
            LogRequest(request);
            // HttpWebRequest fills response.Cookies only when a container is set, so without this
            // line the session cookies would be lost.
            request.CookieContainer = new CookieContainer();
            using (var response = await GetWebResponse(request)){
                var strText = await ReadResponseBody(response);
                // Success is detected when the reply mentions "main.html" past its first
                // character; a known mismatch phrase gives the invalid-credentials message, and
                // anything else gives a generic login failure.
                if (strText.IndexOf(@"main.html") > 0)
                {
                    bLoggedIn = true;
                    this.cookies = response.Cookies;
                }
                else if (strText.IndexOf(@"username and password do not match") > 0)
                    throw new Exception(Options.Lang[L.INVALID_USER_PASS]);
                else
                    throw new Exception(Options.Lang[L.LOGIN] + " " + Options.Lang[L.FAILED]);
            }
        }

        /// <summary>
        /// In FastUDP mode, starts the local proxy helper hidden if no process by that name is
        /// running, then reads the port it publishes. A read failure stores 1000 so
        /// CreateWingWebRequest retries later. The base login runs before the web login.
        /// </summary>
        public async override Task Login(Server serverItem) 
        {
            if (serverItem.FastUDPMode)
            {
                var processes = Process.GetProcessesByName("ftprush_proxy");
                if (processes.Length == 0)
                {
                  
                    Process proc = new Process();
                    proc.StartInfo.FileName = Rush.ProgramLocation + "ftprush_proxy";
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.Start();
                }
                try
                {
                        string port = File.ReadAllText(Rush.FileHelper.GetSettingFolder()+"proxyport");
                        proxyport = Int32.Parse(port);
                }
                catch (Exception)
                {
                    proxyport = 1000;
                }
                Log(LogLevel.Status, "Try to establish FastUDP connection, it requires Wing Gateway installed on the server side");
            }
            await base.Login(serverItem);
            await WingWebLogin();
        }
        /// <summary>
        /// Sends an authenticated GET and returns the body text. If the body signals an expired
        /// session, the method logs in once and repeats the request with loginAttempted set, so a
        /// second expiry calls ThrowLoginFailed instead of looping.
        /// </summary>
        private async Task<string> GetWingWebResponseText(string strUri, bool loginAttempted = false)
        {
            var request = await CreateAuthenticatedWingWebRequest(strUri);
            LogRequest(request);
            var strResponse = await GetWebResponseText(request);
            if (IsSessionExpiredResponse(strResponse))
            {
                if (!loginAttempted)
                {
                    await WingWebLogin();
                    strResponse = await GetWingWebResponseText(strUri, true);
                }
                else
                {
                    ThrowLoginFailed();
                }
            }

            return strResponse;
        }
        /// <summary>
        /// Entry point that allows one re-login for the size probe.
        /// </summary>
        protected async override Task<long> GetServerFileSize(string filename)
        {
            return await GetServerFileSize(filename, false);
        }

        public async override Task<TransferFileInfo> GetDownloadFileInfo(string filename)
        {
            await EnsureDownloadAllowed(filename, 0);
            return await base.GetDownloadFileInfo(filename);
        }

        /// <summary>
        /// Probes the download URL and takes the size from Content-Length. A short HTML reply is
        /// read: an expired session causes one re-login and a retry, and any other page means the
        /// size is unknown (-1). A 404 or a missing header also gives -1; other web errors are
        /// rethrown.
        /// </summary>
        private async Task<long> GetServerFileSize(string filename, bool loginAttempted)
        {
            string pathName = Rush.GetPathPrefix(filename);
            string fileName = Rush.GetPathLastPart(filename);
            string strUri = serverAddress + "/main.html?download&filename=" + System.Uri.EscapeDataString(fileName) + "&nowpath=" + Uri.EscapeDataString(pathName);
            HttpWebRequest request = await CreateAuthenticatedWingWebRequest(strUri);
            LogRequest(request);
            try
            {
                using (var response = await GetWebResponse(request))
                {
                    if (CanInspectSessionExpiredBody(response))
                    {
                        string body = await ReadResponseBody(response);
                        if (IsSessionExpiredResponse(body))
                        {
                            if (!loginAttempted)
                            {
                                await WingWebLogin();
                                return await GetServerFileSize(filename, true);
                            }

                            ThrowLoginFailed();
                        }

                        return -1;
                    }

                    WebHeaderCollection header = response.Headers;
                    if (header[HttpResponseHeader.ContentLength] != null)
                        return System.Convert.ToInt64(header[HttpResponseHeader.ContentLength]);
                    else
                        return -1;
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                {
                    response.Dispose();
                    return -1;
                }

                throw ex;
            }
        }
    

        public async override Task<System.IO.Stream> OnDownloadStart(TransferItem transferItem)
        {
            return await OnDownloadStart(transferItem, false);
        }

        /// <summary>
        /// Runs the permission check, then requests the file starting at the bytes already
        /// transferred so an interrupted download resumes. A short HTML reply is treated as an
        /// error page: one re-login on expiry, otherwise its text (or a generic message when blank)
        /// is thrown. On success, the caller takes ownership of the open response through the
        /// returned stream.
        /// </summary>
        private async Task<System.IO.Stream> OnDownloadStart(TransferItem transferItem, bool loginAttempted)
        {
            await EnsureDownloadAllowed(transferItem.SourceName, transferItem.Size);

            string pathName = Rush.GetPathPrefix(transferItem.SourceName);
            string fileName = Rush.GetPathLastPart(transferItem.SourceName);
            string strUri = serverAddress + "/main.html?download&filename=" + System.Uri.EscapeDataString(fileName) + "&nowpath=" + Uri.EscapeDataString(pathName);

            HttpWebRequest request = await CreateAuthenticatedWingWebRequest(strUri);
            request.AddRange(transferItem.Transfered);
            LogRequest(request);

            var response = await GetWebResponse(request);
            if (CanInspectSessionExpiredBody(response))
            {
                string body = await ReadResponseBody(response);
                response.Dispose();

                if (IsSessionExpiredResponse(body))
                {
                    if (!loginAttempted)
                    {
                        await WingWebLogin();
                        return await OnDownloadStart(transferItem, true);
                    }

                    ThrowLoginFailed();
                }

                throw new Exception(string.IsNullOrWhiteSpace(body) ? Options.Lang[L.DOWNLOAD] + " " + Options.Lang[L.FAILED] : body.Trim());
            }

            WebHeaderCollection header = response.Headers;

            // Content-Length covers only the remaining range. For example, 400 bytes already
            // transferred plus a reply of 600 gives a size of 1000.
            if (header[HttpResponseHeader.ContentLength] != null)
                transferItem.Size = transferItem.Transfered + System.Convert.ToInt64(header[HttpResponseHeader.ContentLength]);

            return response.GetResponseStream();
        }
    
        /// <summary>
        /// For uploads, the closing multipart delimiter must be written before the base class
        /// closes the stream; OnUploadStart already counted its bytes in ContentLength.
        /// </summary>
        public async override Task OnCloseStream(Stream stream, bool bUpload)
        {
            if (bUpload)
            {
                var boundaryArr = encoding.GetBytes("\r\n--" + BOUNDARY + "--");
                await WriteAsync(stream, boundaryArr, boundaryArr.Length);
            }
            await base.OnCloseStream(stream, bUpload);
        }

        /// <summary>
        /// Starts a multipart POST and returns the open request stream after writing the part
        /// header; the caller then writes the file bytes. The request is stored in ExtraData so
        /// OnUploadFinish can read the reply.
        /// </summary>
        public async override Task<System.IO.Stream> OnUploadStart(TransferItem transferItem)
        {
            await EnsureUploadAllowed(transferItem.TargetName);

            string pathName = Uri.EscapeDataString(Rush.GetPathPrefix(transferItem.TargetName));
            // A quote or line break would end the header's quoted name; they go as a browser
            // sends them.
            string fileName = Rush.GetPathLastPart(transferItem.TargetName).Replace("\"", "%22").Replace("\r", "%0D").Replace("\n", "%0A");

            string strUri =serverAddress + "/uploadok.html?nowpath=" + pathName;
            HttpWebRequest request = await CreateAuthenticatedWingWebRequest(strUri);
            // With write buffering off, HttpWebRequest needs ContentLength set before the stream
            // is requested, so the full body length is computed below.
            request.AllowWriteStreamBuffering = false;
            request.Method = "POST";
            string boundaryStr = "--" + BOUNDARY + "\r\n";

            boundaryStr +=
   @"Content-Disposition: form-data; name=""file""; filename=""" + fileName + "\"\r\n";
            boundaryStr += "Content-Type: application/octet-stream\r\n\r\n";
            var boundaryArr = encoding.GetBytes(boundaryStr);
            request.ContentType = "multipart/form-data; boundary=" + BOUNDARY;

            request.KeepAlive = true;
            request.UserAgent = "shockwave flash";

            request.AllowReadStreamBuffering = false;
            request.AllowWriteStreamBuffering = false;

            // The body is the part header, the file bytes, and the closing delimiter. For example,
            // a 100-byte header, a 1000-byte file and a 20-byte delimiter give 1120.
            long totalLength = boundaryArr.Length;
            totalLength += transferItem.Size;

            totalLength += encoding.GetBytes("\r\n--" + BOUNDARY + "--").Length;

            // On resume, a Range header is added and the declared length drops by the bytes
            // already sent, which matches writing only the remaining file bytes.
            if (transferItem.Transfered > 0)
            {
                request.AddRange(transferItem.Transfered);
                request.ContentLength = totalLength - transferItem.Transfered;
            }
            else
                request.ContentLength = totalLength;

            transferItem.ExtraData = request;
        
            LogRequest(request);
            Stream requestStream = await GetWebRequestStream(request);
             await WriteAsync(requestStream, boundaryArr, boundaryArr.Length);
            return requestStream;
        }

        /// <summary>
        /// Gets the reply for the request that OnUploadStart stored. Success requires the reply to
        /// contain "top.uploadEnd_ok", ignoring case. An expired session here fails at once with no
        /// retry, because the body has already been sent.
        /// </summary>
        public async override Task OnUploadFinish(TransferItem transferItem)
        {
            HttpWebRequest request = (HttpWebRequest)transferItem.ExtraData;
         
            using (var webresponse = await GetWebResponse(request))
            {
                string strResponse = await ReadResponseBody(webresponse);
                if (IsSessionExpiredResponse(strResponse))
                {
                    ThrowLoginFailed();
                }

                if (strResponse.IndexOf("top.uploadEnd_ok", StringComparison.OrdinalIgnoreCase) < 0)
                    throw new Exception(Options.Lang[L.UPLOAD] + " " + Options.Lang[L.FAILED]);
            }

            // Computed in floating point so the ratio is not truncated to 0 by integer division.
            transferItem.Percent = (float)transferItem.Transfered / transferItem.Size;

        }

        public override bool IsConnected()
        {
            return bLoggedIn;
        }

        /// <summary>
        /// The base close runs first; if a session exists, the method then calls the logout page
        /// with the saved cookies and clears the flag. The blocking GetResponse runs on a worker
        /// thread.
        /// </summary>
        public async override Task Close()
        {
            await base.Close();

            if (bLoggedIn)
            {
                string strUrl = serverAddress + "/logout.html";
                HttpWebRequest request = await CreateWingWebRequest(strUrl);
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(new Uri(strUrl), this.cookies);

                await Task.Run(() => request.GetResponse().Dispose());

                bLoggedIn = false;
            }
        }

      
        /// <summary>
        /// Unlike the other operations, success here is matched as the success text followed by a
        /// newline; a null reply throws a localized message, and any other text is thrown as the
        /// server's error.
        /// </summary>
        public async override Task RenameFile(string oldname, string newname)
        {

            string strResponse = await GetWingWebResponseText(serverAddress + "/rename.html?" +
                                      "oldname=" + Uri.EscapeDataString(oldname) + "&newname=" + Uri.EscapeDataString(newname));
            if (strResponse == null)
                throw new Exception(string.Format(Options.Lang[L.RENAME_FILE] + " {0} " + Options.Lang[L.FAILED], oldname));
            else if (strResponse == "Operation successful!\n")
                return;
            else
                throw new Exception(strResponse);
        }
        /// <summary>
        /// Masks everything from "&amp;password=" to the end of the logged string. For example,
        /// "…?username=u&amp;password=p" becomes "…?username=u&amp;password=******". Any parameters
        /// after the password are masked too.
        /// </summary>
        protected override string PasswordUrlFilter(string log)
        {
            if (log.IndexOf("&password=") != -1)
            {
                string tmp = log.Substring(log.IndexOf("&password="));
                return log.Replace(tmp, "&password=******");
            }
            else
                return log;
        }
        /// <summary>
        /// Masks the session cookie value in logged headers by replacing everything from "UID=" to
        /// the end of the text with a fixed mask.
        /// </summary>
        protected override string PasswordHeaderFilter(string log)
        {
            if (log.IndexOf(@"UID=") != -1)
            {
                string tmp = log.Substring(log.IndexOf(@"UID="));
                return log.Replace(tmp, @"UID=************************");
            }
            else
                return log;
        }
    }
}
