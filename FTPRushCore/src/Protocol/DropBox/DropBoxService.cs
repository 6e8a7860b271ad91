/*
 * Maps the client's generic file operations onto Dropbox's HTTP API, authenticating with OAuth 2
 * authorization codes protected by PKCE. GetStartUri creates a verifier and the authorize address,
 * GetTokenFromUri trades the returned code for access and refresh tokens, and RefreshToken later
 * renews the access token. Each file and account request is built by one of the GetDropBox
 * helpers, which attach the bearer token and retry once after logging in again on a 401 or 403
 * reply or an empty token. Uploads up to 1 MiB use one request. Larger ones run an upload session
 * of up to 5 MiB per request: OnUploadContinue and OnUploadFinish collect each previous reply
 * through the request kept in TransferItem.ExtraData, and progress is recorded in
 * DropBoxUploadSessionManager so a broken upload can resume.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using FTPRushCore.Models;
using FTPRushCore.Protocol.DropBox.Response;
using FTPRushCore.Protocol.DropBox.Request;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace FTPRushCore.Protocol.DropBox
{
    [Protocol("DropBox", ServerProtocol.DropBox)]
    public class DropBoxService : OAuthWebClient
    {
        /// <summary>
        /// 1 MiB: uploads of at most this size go through the single-request upload endpoint, and
        /// anything larger uses an upload session.
        /// </summary>
        const long DropBoxSmallFileLimit = 1048576;
        /// <summary>
        /// 5 MiB: the most bytes any one upload request carries, and the chunk size
        /// GetUploadContinueSize reports for files above it.
        /// </summary>
        const long DropBoxLargeFileLimit = 5242880;
        private JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings() { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii };

        /// <summary>
        /// PKCE verifier shared by GetStartUri, which sets it, and GetTokenFromUri, which must send
        /// the same value; it is cleared only after a successful exchange.
        /// </summary>
        private string _currentCodeVerifier = null;

        /// <summary>
        /// The redirect address differs by platform. The token request sends this value again, and
        /// OAuth requires it to match the one given in the authorize request.
        /// </summary>
        protected override string RedirectUrl
        {
            get
            {
                if (Rush.IsDesktop())
                {
                    return "http://localhost:5489";
                }
                return "com.jalsabex.ftprush://oauth2redirect";
            }
        }

        /// <summary>
        /// Handles the redirect after the user authorizes: it pulls the code from the query, posts
        /// it with the PKCE verifier to the token endpoint, and stores the access token in Token
        /// and the refresh token on Server. Returns false when the query has no code, reports an
        /// error_description, has a parameter without '=', or when no verifier was created first.
        /// </summary>
        protected override async Task<bool> GetTokenFromUri(Uri uri)
        {
            string url = uri.AbsoluteUri;
            string code = string.Empty;

            // Without a query string there can be no code.
            int index = url.IndexOf("?");
            if (index == -1) return false;

            // The substring keeps the leading '?', so the first key comes out as "?code" rather
            // than "code"; for example "?code=abc&x=1" splits into "?code=abc" and "x=1".
            url = url.Substring(index);
            foreach (string param in url.Split('&'))
            {
                string[] kvpair = param.Split('=');
                // Any parameter lacking '=' ends parsing with failure, even if a code would follow
                // it.
                if (kvpair.Length < 2)
                {
                    return false;
                }
                // Because of the kept '?', the code is recognized only as the first parameter, and
                // the loop stops once it is found.
                if (kvpair[0] == "?code")
                {
                    code = kvpair[1];
                    break;
                }
                // Matched without the '?', so an error description is recognized in any position
                // after the first; its URL-decoded text is logged.
                if (kvpair[0] == "error_description")
                {
                    Log(LogLevel.Error, WebUtility.UrlDecode(kvpair[1]));
                    return false;
                }
            }
            if (code == string.Empty) return false;

            HttpWebRequest httpWebRequest = await CreateWebRequest("https://api.dropboxapi.com/oauth2/token");
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            // DropBox PKCE: use PKCE verifier instead of client secret
            var verifier = _currentCodeVerifier ?? string.Empty;
            // The verifier only exists after GetStartUri has run, so exchanging a code without
            // starting the flow in this instance fails here instead of at the server.
            if (string.IsNullOrEmpty(verifier))
            {
                Log(LogLevel.Error, "PKCE code_verifier is missing; start authorization flow before exchanging code.");
                return false;
            }
            // Client ID, redirect address, code and verifier are form-encoded. No client secret is
            // sent; the verifier takes its place.
            var body = string.Format("client_id={0}&redirect_uri={1}&code={2}&grant_type=authorization_code&code_verifier={3}",
                WebUtility.UrlEncode(Rush.DropBoxClientID),
                WebUtility.UrlEncode(RedirectUrl),
                WebUtility.UrlEncode(code),
                WebUtility.UrlEncode(verifier));

            byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(body);
            // ContentLength must equal the number of bytes written below, so it is taken from the
            // UTF-8 bytes rather than from the string length.
            httpWebRequest.ContentLength = bodyBytes.Length;
            LogRequest(httpWebRequest);
            Stream requestStream = await GetWebRequestStream(httpWebRequest);
            await WriteAsync(requestStream,bodyBytes, bodyBytes.Length);
            using (HttpWebResponse response = await GetWebResponse(httpWebRequest))
            {  
                string responseBody = await ReadResponseBody(response);
                // GetStartUri asks for offline access, which is what makes this reply include the
                // refresh token that RefreshToken later relies on.
                TokenInfo tokenInfo = JsonConvert.DeserializeObject<TokenInfo>(responseBody);
                Token = tokenInfo.Access_token;
                Server.RefreshToken = tokenInfo.Refresh_token;
                // Clear verifier after successful exchange
                _currentCodeVerifier = null;
                return true;
            }
        }

        /// <summary>
        /// Returns false for unexpected failures and for an HTTP error (a refused refresh token), so
        /// the caller can fall back to a full login. Cancellation, timeouts and network failures
        /// are rethrown instead.
        /// </summary>
        protected override async Task<bool> RefreshToken()
        {
            try
            {
                HttpWebRequest httpWebRequest = await CreateWebRequest("https://api.dropboxapi.com/oauth2/token");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";

                // A refresh sends only the client ID and the stored Server.RefreshToken; as in the
                // code exchange, no client secret is used.
                string body = string.Format("client_id={0}&refresh_token={1}&grant_type=refresh_token",
                    WebUtility.UrlEncode(Rush.DropBoxClientID),
                    WebUtility.UrlEncode(Server.RefreshToken));
                byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(body);
                httpWebRequest.ContentLength = bodyBytes.Length;
                LogRequest(httpWebRequest);
                Stream requestStream = await GetWebRequestStream(httpWebRequest);
                await WriteAsync(requestStream,  bodyBytes, bodyBytes.Length);
                using (HttpWebResponse response = await GetWebResponse(httpWebRequest))
                {
                    string responseBody = await ReadResponseBody(response);
                    TokenInfo tokenInfo = JsonConvert.DeserializeObject<TokenInfo>(responseBody);
                    // Only the access token is replaced, and Server.RefreshToken keeps its value
                    // for the next refresh.
                    Token = tokenInfo.Access_token;
                    return true;
                }
            }
            catch (RushCancelException)
            {
                throw;
            }
            catch (System.TimeoutException)
            {
                throw;
            }
            catch (WebException ex)
            {
                // These statuses mean the connection itself failed, so they propagate. Any other
                // status, such as ProtocolError from an HTTP error reply, falls through to false.
                if (ex.Status == WebExceptionStatus.NameResolutionFailure ||
                       ex.Status == WebExceptionStatus.KeepAliveFailure ||
                       ex.Status == WebExceptionStatus.ConnectFailure ||
                       ex.Status == WebExceptionStatus.ReceiveFailure ||
                       ex.Status == WebExceptionStatus.SendFailure ||
                       ex.Status == WebExceptionStatus.ConnectionClosed)
                {
                    throw ex;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each call makes a fresh verifier and overwrites the previous one, so only the authorize
        /// address from the latest call can be exchanged by GetTokenFromUri.
        /// </summary>
        public override Uri GetStartUri()
        {
           // Generate PKCE verifier & challenge and build authorize URL
            _currentCodeVerifier = GenerateCodeVerifier();
            var challenge = ComputeCodeChallenge(_currentCodeVerifier);
            var encodedRedirect = WebUtility.UrlEncode(RedirectUrl);
            // token_access_type=offline asks for a refresh token, and code_challenge_method=S256
            // tells the server that the challenge is the SHA-256 of the verifier.
            return new Uri(string.Format(
                "https://www.dropbox.com/oauth2/authorize?client_id={0}&response_type=code&redirect_uri={1}&token_access_type=offline&code_challenge={2}&code_challenge_method=S256",
                WebUtility.UrlEncode(Rush.DropBoxClientID),
                encodedRedirect,
                WebUtility.UrlEncode(challenge)));
        }

        /// <summary>
        /// 32 random bytes from a cryptographic generator encode to 44 Base64 characters with one
        /// '=' of padding. With the padding stripped, the verifier is 43 characters, the shortest
        /// length PKCE accepts.
        /// </summary>
        private static string GenerateCodeVerifier()
        {
            var bytes = new byte[32];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return Base64UrlEncode(bytes);
        }

        /// <summary>
        /// S256 challenge: the 32-byte SHA-256 digest of the verifier's ASCII bytes,
        /// Base64url-encoded to 43 characters. ASCII is enough because the verifier contains only
        /// Base64url characters.
        /// </summary>
        private static string ComputeCodeChallenge(string codeVerifier)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = System.Text.Encoding.ASCII.GetBytes(codeVerifier);
                var hash = sha256.ComputeHash(bytes);
                return Base64UrlEncode(hash);
            }
        }

        private static string Base64UrlEncode(byte[] input)
        {
            // Standard Base64 uses '=' only as trailing padding, so keeping the text before the
            // first '=' drops it; then '+' and '/' become '-' and '_'. For bytes FB FF, the Base64
            // "+/8=" becomes "-_8".
            var output = Convert.ToBase64String(input);
            // Remove padding and replace unsafe chars
            output = output.Split('=')[0].Replace('+', '-').Replace('/', '_');
            return output;
        }

        /// <summary>
        /// Sends a bodiless POST with the bearer token, for endpoints that take no arguments. After
        /// a 401 or 403 reply, or any HTTP error while Token is empty, it runs OAuthLogin and
        /// rebuilds the request with the new token for one retry. Errors from the retry and every
        /// other failure propagate.
        /// </summary>
        public async Task<HttpWebResponse> GetDropBoxWebResponse(string url)
        {
            try
            {
                HttpWebRequest httpWebRequest = await CreateWebRequest(url);
                httpWebRequest.Method = "POST";
                httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                LogRequest(httpWebRequest);
                return await GetWebResponse(httpWebRequest);
            }
            catch (WebException ex)
            {
                // Only failures that carry an HTTP response can trigger a login; connection errors
                // without a response are rethrown.
                if (ex.Response is HttpWebResponse response)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden || Token == string.Empty)
                    {
                        await OAuthLogin();
                        // A new request is built because an HttpWebRequest cannot be sent twice,
                        // and Token is read again so the retry carries the token OAuthLogin
                        // obtained.
                        HttpWebRequest httpWebRequest = await CreateWebRequest(url);
                        httpWebRequest.Method = "POST";
                        httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                        LogRequest(httpWebRequest);
                        return await GetWebResponse(httpWebRequest);
                    }
                }
                throw ex;
            }
        }

        /// <summary>
        /// Follows the same retry-once rule as the bodiless overload, for endpoints taking a JSON
        /// body. The whole buffer is written before the response is awaited, and on a retry it is
        /// written again into the new request.
        /// </summary>
        public async Task<HttpWebResponse> GetDropBoxWebResponse(string url, byte[] buffer)
        {
            try
            {
                HttpWebRequest httpWebRequest = await CreateWebRequest(url);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                LogRequest(httpWebRequest);
                Stream requestStream = await GetWebRequestStream(httpWebRequest);
                await WriteAsync(requestStream,  buffer, buffer.Length);
                return await GetWebResponse(httpWebRequest);
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse response)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden || Token == string.Empty)
                    {
                        await OAuthLogin();
                        HttpWebRequest httpWebRequest = await CreateWebRequest(url);
                        httpWebRequest.Method = "POST";
                        httpWebRequest.ContentType = "application/json";
                        httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                        LogRequest(httpWebRequest);
                        Stream requestStream = await GetWebRequestStream(httpWebRequest);
                        await WriteAsync(requestStream, buffer, buffer.Length);
                        return await GetWebResponse(httpWebRequest);
                    }
                }
                throw ex;
            }
        }

        /// <summary>
        /// Download request whose arguments travel as JSON in the Dropbox-API-Arg header rather
        /// than in the body. A nonzero range adds a Range header for the bytes from that offset to
        /// the end, so range 1000 asks for byte 1000 onward and lets a download resume; zero
        /// fetches the whole file.
        /// </summary>
        public async Task<HttpWebResponse> GetDropBoxDownloadResponse(string url, string jsonApi, long range)
        {
            try
            {
                HttpWebRequest httpWebRequest = await CreateWebRequest(url);
                httpWebRequest.Method = "POST";
                httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                httpWebRequest.Headers["Dropbox-API-Arg"] = jsonApi;
                if (range != 0)
                {
                    httpWebRequest.AddRange(range);
                }
                LogRequest(httpWebRequest);
                return await GetWebResponse(httpWebRequest);
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse response)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden || Token == string.Empty)
                    {
                        await OAuthLogin();
                        HttpWebRequest httpWebRequest = await CreateWebRequest(url);
                        httpWebRequest.Method = "POST";
                        httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                        httpWebRequest.Headers["Dropbox-API-Arg"] = jsonApi;
                        if (range != 0)
                        {
                            httpWebRequest.AddRange(range);
                        }
                        LogRequest(httpWebRequest);
                        return await GetWebResponse(httpWebRequest);
                    }
                }
                throw ex;
            }
        }

        /// <summary>
        /// Opens the body stream of an upload request without sending it: the caller writes the
        /// bytes, and the request object is stored in transferItem.ExtraData so that
        /// GetTransferResponse can later fetch its reply. The login retry covers only failures
        /// while opening the stream.
        /// </summary>
        public async Task<Stream> GetDropBoxUploadStream(string url, string jsonApi, TransferItem transferItem)
        {
            try
            {
                // Body length is the remaining byte count capped at 5 MiB. For a 12 MiB file, 10
                // MiB already transferred gives 2097152, while 2 MiB transferred gives 5242880.
                long length = DropBoxLargeFileLimit;
                if (transferItem.Size - transferItem.Transfered <= DropBoxLargeFileLimit)
                {
                    length = transferItem.Size - transferItem.Transfered;
                }
                HttpWebRequest httpWebRequest = await CreateWebRequest(url);
                httpWebRequest.Method = "POST";
                httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                httpWebRequest.Headers["Dropbox-API-Arg"] = jsonApi;
                httpWebRequest.ContentType = "application/octet-stream";
                httpWebRequest.ContentLength = length;
                // With buffering off, the bytes go straight to the network, so the caller has to
                // write exactly ContentLength bytes.
                httpWebRequest.AllowReadStreamBuffering = false;
                httpWebRequest.AllowWriteStreamBuffering = false;
                // GetTransferResponse casts ExtraData back to HttpWebRequest to obtain this
                // request's reply after the body has been written.
                transferItem.ExtraData = httpWebRequest;
                LogRequest(httpWebRequest);
                return await GetWebRequestStream(httpWebRequest);
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse response)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden || Token == string.Empty)
                    {
                        await OAuthLogin();
                        HttpWebRequest httpWebRequest = await CreateWebRequest(url);
                        httpWebRequest.Method = "POST";
                        httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                        httpWebRequest.Headers["Dropbox-API-Arg"] = jsonApi;
                        httpWebRequest.ContentType = "application/octet-stream";
                        // Uses the same length as the first attempt, remaining bytes capped at 5
                        // MiB, written here as Math.Min.
                        httpWebRequest.ContentLength = Math.Min(transferItem.Size - transferItem.Transfered, DropBoxLargeFileLimit);
                        transferItem.ExtraData = httpWebRequest;
                        LogRequest(httpWebRequest);
                        return await GetWebRequestStream(httpWebRequest);
                    }
                }
                throw ex;
            }
        }

        /// <summary>
        /// Lists a folder through list_folder and then list_folder/continue, converting each entry
        /// to RushFileInfo. A 409 Conflict reply, the API's endpoint-specific error status that
        /// covers a missing path, becomes RushDirectoryNotFoundException.
        /// </summary>
        public override async Task<List<RushFileInfo>> ListDir(string dir)
        {
            try
            {
                List<RushFileInfo> myObjFolderItems = new List<RushFileInfo>();
                string url = "https://api.dropboxapi.com/2/files/list_folder";
                ListFolder listFolder = new ListFolder();
                // For the root "/", the path is left at ListFolder's default instead of being sent
                // as "/".
                if (dir != "/") listFolder.path = dir;
                string postJsonData = JsonConvert.SerializeObject(listFolder, jsonSerializerSettings);
                byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(postJsonData);
                // A long folder comes in pages; each page's cursor asks for the next while the
                // server has more.
                for (bool more = true; more; )
                {
                    using (HttpWebResponse response = await GetDropBoxWebResponse(url, bodyBytes))
                    {
                        postJsonData = await ReadResponseBody(response);
                        ListResultResponse result = JsonConvert.DeserializeObject<ListResultResponse>(postJsonData, jsonSerializerSettings);
                        foreach (FileMetadata metadata in result.entries)
                        {
                            RushFileInfo entry = new RushFileInfo();
                            entry.Name = metadata.name;
                            entry.Size = metadata.size;
                            // server_modified fills all three timestamps.
                            entry.LastWriteTime = metadata.server_modified;
                            entry.LastAccessTime = metadata.server_modified;
                            entry.CreationTime = metadata.server_modified;
                            // Entries whose tag is "folder" become directories; every other tag
                            // leaves Dir unset.
                            if (metadata.tag == "folder")
                            {
                                entry.Dir = true;
                            }
                            myObjFolderItems.Add(entry);
                        }
                        // After the first page, the URL switches to the continue endpoint and the
                        // body becomes just {"cursor": ...}, built from an anonymous object whose
                        // member is named cursor. The loop ends when has_more is false.
                        more = result.has_more;
                        url = "https://api.dropboxapi.com/2/files/list_folder/continue";
                        bodyBytes = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { result.cursor }));
                    }
                }
                return myObjFolderItems;
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse resp && resp.StatusCode == HttpStatusCode.Conflict)
                {
                    // The conflict reply is logged before the exception is replaced by the
                    // directory-not-found one.
                    LogResponse(resp);
                    throw new RushDirectoryNotFoundException();
                }
                throw ex;
            }
        }

        /// <summary>
        /// Creates a folder through create_folder_v2 after trimming a trailing slash, so "/a/b/" is
        /// sent as "/a/b". The reply body is read and discarded, so success means only that no
        /// WebException was raised.
        /// </summary>
        public override async Task CreateDirectory(string dirname)
        {
            dirname = dirname.TrimEnd('/');
            string url = "https://api.dropboxapi.com/2/files/create_folder_v2";
            CreateFolder createFolder = new CreateFolder(dirname);
            string postJsonData = JsonConvert.SerializeObject(createFolder, jsonSerializerSettings);
            byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(postJsonData);
            using (HttpWebResponse response = await GetDropBoxWebResponse(url, bodyBytes))
            {
                postJsonData = await ReadResponseBody(response);
            }
        }

        /// <summary>
        /// Deletes through delete_v2, the same endpoint DeleteFile uses, after trimming a trailing
        /// slash; the reply is read only to complete the request.
        /// </summary>
        public override async Task DeleteDir(string remoteName, bool permanent = false)
        {
            string url = "https://api.dropboxapi.com/2/files/delete_v2";
            remoteName = remoteName.TrimEnd('/');
            DeleteFile deleteFolder = new DeleteFile(remoteName);
            string postJsonData = JsonConvert.SerializeObject(deleteFolder, jsonSerializerSettings);
            byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(postJsonData);
            using (HttpWebResponse response = await GetDropBoxWebResponse(url, bodyBytes))
            {
                postJsonData = await ReadResponseBody(response);
            }
        }
        /// <summary>
        /// Sends the same delete_v2 request as DeleteDir, and any error reply surfaces as the
        /// WebException from GetDropBoxWebResponse.
        /// </summary>
        public override async Task DeleteFile(string remoteName, bool permanent = false)
        {
            string url = "https://api.dropboxapi.com/2/files/delete_v2";
            remoteName = remoteName.TrimEnd('/');
            DeleteFile deleteFile = new DeleteFile(remoteName);
            string postJsonData = JsonConvert.SerializeObject(deleteFile, jsonSerializerSettings);
            byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(postJsonData);
            using (HttpWebResponse response = await GetDropBoxWebResponse(url, bodyBytes))
            {
                postJsonData = await ReadResponseBody(response);
            }
        }
        /// <summary>
        /// Learns a file's size by starting a download and reading only the Content-Length header;
        /// the body is not read before the response is disposed. Returns -1 when the header is
        /// missing or the server answers 409 Conflict, as for a path that does not exist; other
        /// errors propagate.
        /// </summary>
        protected override async Task<long> GetServerFileSize(string filename)
        {
            string url = "https://content.dropboxapi.com/2/files/download";
            DownloadFile downloadFile = new DownloadFile();
            downloadFile.path = filename;
            string postJsonData = JsonConvert.SerializeObject(downloadFile, jsonSerializerSettings);
            try
            {
                using (HttpWebResponse response = await GetDropBoxDownloadResponse(url, postJsonData, 0))
                {
                    WebHeaderCollection Headers = response.Headers;
                    if (Headers[HttpResponseHeader.ContentLength] != null)
                    {
                        return Convert.ToInt64(Headers[HttpResponseHeader.ContentLength]);
                    }
                    return -1;
                }
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse resp && resp.StatusCode == HttpStatusCode.Conflict)
                {
                    LogResponse(resp);
                    // The error response is disposed here because no using block covers it.
                    resp.Dispose();
                    return -1;
                }
                throw ex;
            }
        }

        /// <summary>
        /// When a session is recorded for the target, the reported size is the offset the server
        /// last confirmed, so the transfer resumes from there; a 12 MiB upload interrupted after 10
        /// MiB reports 10485760. Otherwise GetUploadFileInfo_NoAppend supplies the information.
        /// </summary>
        public override async Task<TransferFileInfo> GetUploadFileInfo(string filename)
        {
            if (DropBoxUploadSessionManager.SessionExist(filename))
            {
                TransferFileInfo fileInfo = new TransferFileInfo();
                fileInfo.Size = DropBoxUploadSessionManager.GetTransfered(filename);
                fileInfo.Name = Rush.GetPathLastPart(filename);
                return fileInfo;
            }
            else
            {
                return await GetUploadFileInfo_NoAppend(filename);
            }
        }

        /// <summary>
        /// Requests the file from the Transfered offset and returns the response stream. The
        /// response is not disposed here, because its stream is handed to the caller.
        /// </summary>
        public override async Task<Stream> OnDownloadStart(TransferItem transferItem)
        {
            string url = "https://content.dropboxapi.com/2/files/download";
            DownloadFile downloadFile = new DownloadFile();
            downloadFile.path = transferItem.SourceName;
            string postJsonData = JsonConvert.SerializeObject(downloadFile, jsonSerializerSettings);
            HttpWebResponse response = await GetDropBoxDownloadResponse(url, postJsonData, transferItem.Transfered);
            WebHeaderCollection Headers = response.Headers;
            if (Headers[HttpResponseHeader.ContentLength] != null)
            {
                // With a range, Content-Length counts only the remaining bytes, so Size is rebuilt
                // by adding the offset: 1000 already transferred plus a Content-Length of 4000
                // gives 5000.
                transferItem.Size = transferItem.Transfered + Convert.ToInt64(Headers[HttpResponseHeader.ContentLength]);
            }
            return response.GetResponseStream();
        }

        /// <summary>
        /// Opens the first upload request for a transfer. Files up to 1 MiB go to the single upload
        /// endpoint with the whole file as the body. Larger files either start a new session or,
        /// when a session is recorded and Transfered is nonzero, resume it: append if more than 5
        /// MiB remain, finish otherwise.
        /// </summary>
        public override async Task<Stream> OnUploadStart(TransferItem transferItem)
        {
            string url;
            string postJsonData;
            if (transferItem.Size <= DropBoxSmallFileLimit)
            {
                url = "https://content.dropboxapi.com/2/files/upload";
                postJsonData = JsonConvert.SerializeObject(new UploadFile(transferItem.TargetName), jsonSerializerSettings);
                return await GetDropBoxUploadStream(url, postJsonData, transferItem);
            }
            else
            {
                if (!DropBoxUploadSessionManager.SessionExist(transferItem.TargetName) ||
                    transferItem.Transfered == 0)
                {
                    // A stale entry is removed before starting, so GetTransferResponse finds no
                    // session and records the new session's ID from the start reply.
                    DropBoxUploadSessionManager.RemoveSession(transferItem.TargetName);
                    url = "https://content.dropboxapi.com/2/files/upload_session/start";
                    postJsonData = JsonConvert.SerializeObject(new UploadSessionStart(), jsonSerializerSettings);
                    return await GetDropBoxUploadStream(url, postJsonData, transferItem);
                }
                else
                {
                    // For a 12 MiB file resumed at 10 MiB, 2 MiB are left, so a finish carries the
                    // rest; resumed at 5 MiB, 7 MiB are left, so an append sends the next 5 MiB.
                    if (transferItem.Size - transferItem.Transfered <= DropBoxLargeFileLimit)
                    {
                        postJsonData = JsonConvert.SerializeObject(
                            new UploadSessionFinish(
                                transferItem.TargetName,
                                DropBoxUploadSessionManager.GetID(transferItem.TargetName),
                                transferItem.Transfered), jsonSerializerSettings);
                        url = "https://content.dropboxapi.com/2/files/upload_session/finish";
                        return await GetDropBoxUploadStream(url, postJsonData, transferItem);
                    }
                    else
                    {
                        postJsonData = JsonConvert.SerializeObject(
                            new UploadSessionAppend(
                                DropBoxUploadSessionManager.GetID(transferItem.TargetName),
                                transferItem.Transfered), jsonSerializerSettings);
                        url = "https://content.dropboxapi.com/2/files/upload_session/append_v2";
                        return await GetDropBoxUploadStream(url, postJsonData, transferItem);
                    }
                }
            }
        }

        /// <summary>
        /// Completes the request stored in ExtraData after its body was written: it reads the
        /// reply, records a session ID if none is stored, and saves Transfered as the confirmed
        /// offset. On an HTTP error it reads the JSON error and adjusts Transfered and the session
        /// record so that a retry starts at the right place, then rethrows the original exception.
        /// </summary>
        private async Task<string> GetTransferResponse(TransferItem transferItem)
        {
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)transferItem.ExtraData;
                using HttpWebResponse httpWebResponse = await GetWebResponse(httpWebRequest);
                string returnJson = await ReadResponseBody(httpWebResponse);
                // When no session is stored, the reply is read as SessionInfo. After an
                // upload_session/start request, this gives the ID that later append and finish
                // requests need.
                if (!DropBoxUploadSessionManager.SessionExist(transferItem.TargetName))
                {
                    SessionInfo session = JsonConvert.DeserializeObject<SessionInfo>(returnJson, jsonSerializerSettings);
                    DropBoxUploadSessionManager.AddID(transferItem.TargetName, session.session_id);
                }
                // Runs after every answered request, keeping the stored offset in step for
                // GetUploadFileInfo; it does nothing when no session entry exists.
                DropBoxUploadSessionManager.SetTransfered(transferItem.TargetName, transferItem.Transfered);
                return returnJson;
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse resp)
                {
                    string body = await ReadResponseBody(resp);
                    if (!string.IsNullOrEmpty(body))
                    {
                        try
                        {
                            ErrorResponse errResp = JsonConvert.DeserializeObject<ErrorResponse>(body, jsonSerializerSettings);
                            if (errResp != null)
                            {
                                // Stripping the lookup_failed/ prefix lets one check cover both
                                // forms, so "lookup_failed/incorrect_offset/.." and
                                // "incorrect_offset/.." both match.
                                string summary = errResp.error_summary.Replace("lookup_failed/", "");
                                if (summary.StartsWith("incorrect_offset"))
                                {
                                    // The server's correct offset may sit under lookup_failed or
                                    // directly under error, and the nested one is used when
                                    // present. Transfered and the stored offset both jump to it.
                                    transferItem.Transfered = (errResp.error.lookup_failed ?? errResp.error).correct_offset;
                                    DropBoxUploadSessionManager.SetTransfered(transferItem.TargetName, transferItem.Transfered);
                                }
                                // A missing or closed session cannot be continued, so progress
                                // resets to 0 and the entry is removed, which makes the next
                                // OnUploadStart open a new session.
                                if (summary.StartsWith("not_found") || summary.StartsWith("closed"))
                                {
                                    transferItem.Transfered = 0;
                                    DropBoxUploadSessionManager.RemoveSession(transferItem.TargetName);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                // A malformed error body is ignored, and the original WebException is rethrown
                // either way.
                throw ex;
            }
        }

        /// <summary>
        /// Collects the reply to the previous request, then opens the next one at the updated
        /// offset, finishing the session once no more than 5 MiB remain. For a 12 MiB file, the
        /// start sends 0 to 5 MiB, the next request appends 5 to 10 MiB, and the one after finishes
        /// with the last 2 MiB.
        /// </summary>
        public override async Task<Stream> OnUploadContinue(TransferItem transferItem)
        {
            await GetTransferResponse(transferItem);
            string postJsonData;
            string url;
            if (transferItem.Size - transferItem.Transfered <= DropBoxLargeFileLimit)
            {
                postJsonData = JsonConvert.SerializeObject(
                    new UploadSessionFinish(
                        transferItem.TargetName,
                        DropBoxUploadSessionManager.GetID(transferItem.TargetName),
                        transferItem.Transfered), jsonSerializerSettings);
                url = "https://content.dropboxapi.com/2/files/upload_session/finish";
                return await GetDropBoxUploadStream(url, postJsonData, transferItem);
            }
            else
            {
                postJsonData = JsonConvert.SerializeObject(
                    new UploadSessionAppend(
                        DropBoxUploadSessionManager.GetID(transferItem.TargetName),
                        transferItem.Transfered), jsonSerializerSettings);
                url = "https://content.dropboxapi.com/2/files/upload_session/append_v2";
                return await GetDropBoxUploadStream(url, postJsonData, transferItem);
            }
        }

        /// <summary>
        /// Collects the reply to the last request, completes the session if it is still open, and
        /// checks the uploaded size against Size.
        /// </summary>
        public override async Task OnUploadFinish(TransferItem transferItem)
        {
            string returnJson = await GetTransferResponse(transferItem);
            string postJsonData;
            string url;
            // A file over 1 MiB but no larger than 5 MiB went entirely into the
            // upload_session/start request, so no finish has been sent yet. For 3 MiB, a finish at
            // offset 3145728 follows, with a body length of Size minus Transfered, which is zero
            // once Transfered equals Size.
            if (transferItem.Size > DropBoxSmallFileLimit &&
                transferItem.Size <= DropBoxLargeFileLimit)
            {
                postJsonData = JsonConvert.SerializeObject(
                    new UploadSessionFinish(
                        transferItem.TargetName,
                        DropBoxUploadSessionManager.GetID(transferItem.TargetName),
                        transferItem.Transfered), jsonSerializerSettings);
                url = "https://content.dropboxapi.com/2/files/upload_session/finish";
                Stream stream = await GetDropBoxUploadStream(url, postJsonData, transferItem);
                // The stream is closed without writing, since the bytes are already in the
                // session, and the finish reply then replaces returnJson.
                stream.Close();
                returnJson = await GetTransferResponse(transferItem);
            }
            // The last reply is file metadata from upload or finish. The session record is removed
            // only when its size equals Size; otherwise the record stays and a generic exception
            // is thrown.
            FileMetadata metadata = JsonConvert.DeserializeObject<FileMetadata>(returnJson, jsonSerializerSettings);
            long uploadSize = metadata.size;
            if (uploadSize == transferItem.Size)
            {
                DropBoxUploadSessionManager.RemoveSession(transferItem.TargetName);
            }
            else
            {
                throw new Exception("Transfer Error");
            }
        }

        /// <summary>
        /// Reports 5 MiB as the chunk size for files larger than 5 MiB, matching the body length
        /// GetDropBoxUploadStream gives each full chunk. Smaller files report 0 because one request
        /// carries them whole.
        /// </summary>
        public override long GetUploadContinueSize(TransferItem transferItem)
        {
            if (transferItem.Size > DropBoxLargeFileLimit)
            {
                return DropBoxLargeFileLimit;
            }
            return 0;
        }

        /// <summary>
        /// Renames or moves through move_v2 after trimming trailing slashes from both paths; the
        /// reply is read only to complete the request.
        /// </summary>
        public override async Task RenameFile(string oldname, string newname)
        {
            oldname = oldname.TrimEnd('/');
            newname = newname.TrimEnd('/');
            string url = "https://api.dropboxapi.com/2/files/move_v2";
            RenameFile renameFolder = new RenameFile(oldname, newname);
            string postJsonData = JsonConvert.SerializeObject(renameFolder, jsonSerializerSettings);
            byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(postJsonData);
            using (HttpWebResponse response = await GetDropBoxWebResponse(url, bodyBytes))
            {
                postJsonData = await ReadResponseBody(response);
            }
        }

        /// <summary>
        /// Masks the bearer token in logged requests by replacing everything from the first
        /// "Authorization" to the end of the text, so any headers logged after it are hidden too.
        /// </summary>
        protected override string PasswordHeaderFilter(string log)
        {
            var index = log.IndexOf("Authorization");
            if (index != -1)
            {
                var authorization = log.Substring(index);
                return log.Replace(authorization, "Authorization: ************************");
            }
            return log;
        }

        /// <summary>
        /// Loads the account email as the user name, then the space usage: disk size is the
        /// allocated space, and available space is allocated minus used, so 2000000000 allocated
        /// with 500000000 used leaves 1500000000.
        /// </summary>
        public override async Task RefreshUserInfo()
        {
            string url = "https://api.dropboxapi.com/2/users/get_current_account";
            using (HttpWebResponse response = await GetDropBoxWebResponse(url))
            {
                string responseBody = await ReadResponseBody(response);
                AccountResponse result = JsonConvert.DeserializeObject<AccountResponse>(responseBody, jsonSerializerSettings);
                _username = result.email;
            }
            url = "https://api.dropboxapi.com/2/users/get_space_usage";
            using (HttpWebResponse response = await GetDropBoxWebResponse(url))
            {
                string responseBody = await ReadResponseBody(response);
                UsageResponse result = JsonConvert.DeserializeObject<UsageResponse>(responseBody, jsonSerializerSettings);
                _diskSize = result.allocation.allocated;
                _availableSize = result.allocation.allocated - result.used;
            }
        }
    }
}
