/*
 * Implements the OneDrive protocol on top of OAuthWebClient by turning file-manager operations
 * (list, create, delete, rename, download, upload, quota) into Microsoft Graph REST calls. Sign-in
 * uses the authorization-code flow with PKCE: GetStartUri creates the verifier that
 * GetTokenFromUri later sends to the token endpoint, and RefreshToken trades the stored refresh
 * token for a new access token. Authenticated calls pass through SendOneDriveRequest or
 * GetOneDriveWebResponse, which on a 401 or 403 call OAuthLogin and replay the request once. Files
 * up to 1 MiB go up in one PUT; larger ones use an upload session whose URL
 * OneDriveUploadSessionManager keeps per target path, and each chunk's request is parked in
 * TransferItem.ExtraData so the next continue or finish call can read its reply.
 */
using FTPRushCore.Models;
using FTPRushCore.Protocol.OneDrive;
using FTPRushCore.Protocol.OneDrive.Request;
using FTPRushCore.Protocol.OneDrive.Response;
using FTPRushCore.Settings;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FTPRushCore.Protocol.OneDrive
{
    /// <summary>
    /// Registered under ServerProtocol.OneDrive; remote paths are mapped to Graph item addresses by
    /// BuildDriveItemUrl, and the access token lives in the inherited Token property.
    /// </summary>
    [Protocol("Microsoft OneDrive", ServerProtocol.OneDrive)]
    public class OneDriveService : OAuthWebClient
    {
        /// <summary>
        /// PKCE verifier created by GetStartUri and sent by GetTokenFromUri, so both calls must run
        /// on the same instance and in that order; a second GetStartUri replaces it and invalidates
        /// any earlier sign-in page.
        /// </summary>
        private string _codeVerifier;
        /// <summary>
        /// Format string: {0} receives the client id and {1} the redirect URL, filled in by Logout.
        /// </summary>
        private const string RequestLogOut = @"https://login.live.com/oauth20_logout.srf?client_id={0}&redirect_uri={1}";
        /// <summary>
        /// Space-separated scopes, URL-encoded as a whole in GetStartUri; offline_access is what
        /// makes the token endpoint return the refresh token that RefreshToken later uses.
        /// </summary>
        private const string ScopeString = @"files.readwrite.all group.readwrite.all sites.readwrite.all offline_access";
        /// <summary>
        /// Authorization query template whose placeholders take client id, scope, response type and
        /// redirect URI in that order.
        /// </summary>
        private const string StartQuery = "?client_id={0}&scope={1}&response_type={2}&redirect_uri={3}";
        private const string StartUrl = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize";
        /// <summary>
        /// Serves twice: as the response_type sent in GetStartUri and as the query-parameter name
        /// that GetTokenFromUri matches to pull the code out of the redirect.
        /// </summary>
        private const string TokenMode = "code";
        private const int OneDriveSmallFileLimit = 1048576; // The file size which using simple upload system. Files bigger than this will be uploaded in fragments.
        /// <summary>
        /// Also the cutoff in GetUploadContinueSize: only files larger than this get a non-zero
        /// continue size.
        /// </summary>
        private const long OneDriveLargeFileLimit = 327680 * 100; // 31.25MB, must be a multiple of 320 KiB (327,680 bytes). Size of each uploaded fragment.

        /// <summary>
        /// The static constructor runs once per process, and the setting applies to every
        /// ServicePointManager connection, not just OneDrive ones; any exception from the setter is
        /// swallowed so type initialization cannot fail.
        /// </summary>
        static OneDriveService()
        {
            // 避免 Cannot send a content-body with this verb-type 异常
            try { ServicePointManager.Expect100Continue = false; } catch { }
        }

        /// <summary>
        /// Desktop builds receive the redirect on a local loopback port, other platforms through an
        /// app-specific URI scheme; the same value must be sent in GetStartUri and in the token
        /// exchange.
        /// </summary>
        protected override string RedirectUrl => Rush.IsDesktop() ? "http://localhost:5488" : "com.jalsabex.ftprush://oauth2redirect";

        /// <summary>
        /// Builds the authorization URL: fills the query template, then appends the S256 code
        /// challenge derived from a fresh verifier.
        /// </summary>
        public override Uri GetStartUri()
        {
            string start_query = string.Format(StartQuery, Rush.OneDriveClientID, WebUtility.UrlEncode(ScopeString), TokenMode, WebUtility.UrlEncode(RedirectUrl));
            // The verifier has to be stored before the URL is returned because the later token
            // exchange must present the exact string whose hash is sent here.
            _codeVerifier = GenerateCodeVerifier();
            string codeChallenge = ComputeCodeChallenge(_codeVerifier);
            start_query += "&code_challenge=" + WebUtility.UrlEncode(codeChallenge) + "&code_challenge_method=S256";
            return new Uri(StartUrl + start_query);
        }

        /// <summary>
        /// Signs out at the server and then forgets the local access token.
        /// </summary>
        public async Task Logout()
        {
            // An empty token means there is no session to end, so no network call is made.
            if (Token == string.Empty)
            {
                return;
            }
            using var client = new System.Net.Http.HttpClient();
            string url = string.Format(RequestLogOut, Rush.OneDriveClientID, RedirectUrl);
            (await client.GetAsync(url)).Dispose();
            Token = string.Empty;
        }

        /// <summary>
        /// Sends a request with a body (POST, PATCH) and returns the response text; on 401, 403 or
        /// when Token is null it logs in again and replays the request once with the same buffer.
        /// </summary>
        public async Task<string> SendOneDriveRequest(HttpWebRequest httpWebRequest, byte[] buffer)
        {
            try
            {
                // The header is set from the current Token at send time, so a refreshed token is
                // picked up without rebuilding the caller's request.
                httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                LogRequest(httpWebRequest);
                using (Stream requestStream = await GetWebRequestStream(httpWebRequest))
                {
                    // The whole buffer is written before the response is requested, since
                    // HttpWebRequest only sends once the body is complete.
                    await WriteAsync(requestStream, buffer, buffer.Length);

                    using (var webResponse = await GetWebResponse(httpWebRequest))
                    {
                        using (var sr = new StreamReader(webResponse.GetResponseStream()))
                        {
                            return await sr.ReadToEndAsync();
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse httpResponse)
                {
                    // Only auth failures are retried; any other status, or a WebException without
                    // an HTTP response, falls through to the rethrow.
                    if (httpResponse.StatusCode == HttpStatusCode.Unauthorized || httpResponse.StatusCode == HttpStatusCode.Forbidden || Token == null)
                    {
                        await OAuthLogin();
                        // A fresh request is built because a sent HttpWebRequest cannot be resent;
                        // only URI, method and content type are copied, so other headers set by
                        // the caller are lost on retry.
                        var newhttpWebRequest = await CreateWebRequest(httpWebRequest.RequestUri.AbsoluteUri);
                        newhttpWebRequest.Method = httpWebRequest.Method;
                        newhttpWebRequest.ContentType = httpWebRequest.ContentType;
                        // Token here is the value set by OAuthLogin, not the one that just failed.
                        newhttpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                        LogRequest(httpWebRequest);

                        using (Stream requestStream = await GetWebRequestStream(newhttpWebRequest))
                        {
                            await WriteAsync(requestStream, buffer, buffer.Length);

                            using (var webResponse = await GetWebResponse(newhttpWebRequest))
                            {
                                using (var sr = new StreamReader(webResponse.GetResponseStream()))
                                {
                                    return await sr.ReadToEndAsync();
                                }
                            }
                        }
                    }
                }
                throw ex;
            }
        }

        /// <summary>
        /// Sends a body-less request and returns the raw response, which the caller must dispose;
        /// strToken null or empty means no Authorization header, and range non-zero requests the
        /// bytes from that offset onward.
        /// </summary>
        public async Task<HttpWebResponse> GetOneDriveWebResponse(HttpWebRequest httpWebRequest, string strToken, long range = 0)
        {
            try
            {
                if (!string.IsNullOrEmpty(strToken))
                {
                    httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + strToken;
                }
                if (range != 0)
                {
                    // AddRange with a single positive value asks for the tail of the resource,
                    // e.g. range 4000 sends "bytes=4000-".
                    httpWebRequest.AddRange(range);
                }
                LogRequest(httpWebRequest);
                return await GetWebResponse(httpWebRequest);
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse httpResponse)
                {
                    // On 401 or 403 the request is rebuilt once after OAuthLogin; unlike
                    // SendOneDriveRequest, a null token alone does not trigger this.
                    if (httpResponse.StatusCode == HttpStatusCode.Unauthorized || httpResponse.StatusCode == HttpStatusCode.Forbidden)
                    {
                        await OAuthLogin();
                        var newhttpWebRequest = await CreateWebRequest(httpWebRequest.RequestUri.AbsoluteUri);
                        newhttpWebRequest.Method = httpWebRequest.Method;
                        newhttpWebRequest.ContentType = httpWebRequest.ContentType;

                        // The header is added only if the caller originally sent one, so
                        // pre-authenticated download or session URLs stay without it, and then it
                        // carries the new Token.
                        if (!string.IsNullOrEmpty(strToken))
                        {
                            newhttpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                        }

                        if (range != 0)
                        {
                            newhttpWebRequest.AddRange(range);
                        }
                        LogRequest(newhttpWebRequest);
                        return await GetWebResponse(newhttpWebRequest);
                    }
                }
                // Plain throw keeps the original stack trace for non-auth failures.
                throw;
            }
        }

        //如果上传的是大文件，必须分片传completeLength，其中transfered与totalLength与之不同
        public async Task<Stream> GetOneDriveUploadStream(string url, TransferItem transferItem, string strToken)
        {
            // Opens the request stream for the next upload PUT; the caller writes the chunk into
            // it and the response is read later through TransferItem.ExtraData.
            try
            {
                // Chunk length is the smaller of what is left and the fragment size; e.g. Size
                // 100,000,000 with Transfered 32,768,000 leaves 67,232,000, so the chunk is
                // 32,768,000 bytes.
                long completeLength = OneDriveLargeFileLimit;
                if ((transferItem.Size - transferItem.Transfered) < OneDriveLargeFileLimit)
                {
                    completeLength = transferItem.Size - transferItem.Transfered;
                }
                var httpWebRequest = await CreateWebRequest(url);
                httpWebRequest.Method = "PUT";
                if (!string.IsNullOrEmpty(strToken))
                {
                    httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + strToken;
                }
                httpWebRequest.KeepAlive = true;
                // With write buffering switched off below, ContentLength must be set before the
                // request stream is opened, and the caller must write exactly this many bytes.
                httpWebRequest.ContentLength = completeLength;
                // The header is skipped when the last byte index is not positive, i.e. for an
                // empty item or a one-byte item at offset 0; the example above gives "bytes
                // 32768000-65535999/100000000".
                if ((transferItem.Transfered + completeLength - 1) > 0)
                {
                    httpWebRequest.Headers.Add("Content-Range", $"bytes {transferItem.Transfered}-{transferItem.Transfered + completeLength - 1}/{transferItem.Size}");
                }
                // Disabling buffering streams the chunk straight to the socket instead of holding
                // up to 31.25 MB in memory.
                httpWebRequest.AllowWriteStreamBuffering = false;
                httpWebRequest.AllowReadStreamBuffering = false;
                // OnUploadContinue and OnUploadFinish cast ExtraData back to HttpWebRequest to
                // fetch the server's reply to this chunk, so nothing else may overwrite it between
                // these calls.
                transferItem.ExtraData = httpWebRequest;//ExtraData用来传httpWebRequest对象
                LogRequest(httpWebRequest);
                return await GetWebRequestStream(httpWebRequest);
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse httpResponse)
                {
                    // The retry mirrors the setup above, recomputing the chunk from the same
                    // TransferItem state and using the refreshed Token only if a token was
                    // originally given.
                    if (httpResponse.StatusCode == HttpStatusCode.Unauthorized || httpResponse.StatusCode == HttpStatusCode.Forbidden)
                    {
                        await OAuthLogin();
                        long completeLength = OneDriveLargeFileLimit;
                        if ((transferItem.Size - transferItem.Transfered) < OneDriveLargeFileLimit)
                        {
                            completeLength = transferItem.Size - transferItem.Transfered;
                        }
                        var httpWebRequest = await CreateWebRequest(url);
                        httpWebRequest.Method = "PUT";
                        if (!string.IsNullOrEmpty(strToken))
                        {
                            httpWebRequest.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
                        }
                        httpWebRequest.KeepAlive = true;
                        httpWebRequest.ContentLength = completeLength;
                        if ((transferItem.Transfered + completeLength - 1) > 0)
                        {
                            httpWebRequest.Headers.Add("Content-Range", $"bytes {transferItem.Transfered}-{transferItem.Transfered + completeLength - 1}/{transferItem.Size}");
                        }
                        httpWebRequest.AllowWriteStreamBuffering = false;
                        httpWebRequest.AllowReadStreamBuffering = false;
                        transferItem.ExtraData = httpWebRequest;//ExtraData用来传httpWebRequest对象
                        LogRequest(httpWebRequest);
                        return await GetWebRequestStream(httpWebRequest);
                    }
                }
                throw ex;
            }
        }

        /// <summary>
        /// GET helper that returns the body as text, going through the auth-retry path and
        /// disposing the response once read.
        /// </summary>
        public async Task<string> GetOneDriveResponseString(string url, string strToken)
        {
            var httpWebRequest = await CreateWebRequest(url);
            using (HttpWebResponse response = await GetOneDriveWebResponse(httpWebRequest, strToken))
            {
                return await ReadResponseBody(response);
            }
        }

        /// <summary>
        /// Lists a folder, following paging links until the server stops returning one, so the
        /// result holds every child across all pages.
        /// </summary>
        public async override Task<List<RushFileInfo>> ListDir(string dir)
        {
            var list = new List<RushFileInfo>();
            var uri = BuildDriveItemUrl(dir, "children");
            try
            {
                do
                {
                    string response = await GetOneDriveResponseString(uri, Token);
                    //这一步的value里面存放着文件列表
                    ParseChildrenResponse requestItemsResponse = JsonConvert.DeserializeObject<ParseChildrenResponse>(response);
                    foreach (var item in requestItemsResponse.Value)
                    {
                        // Graph reports no access time, so LastAccessTime is filled with the
                        // last-modified time.
                        var fileinfo = new RushFileInfo
                        {
                            Name = item.Name,
                            Size = item.SizeInBytes,
                            LastWriteTime = item.LastModifiedDateTime,
                            CreationTime = item.CreatedDateTime,
                            LastAccessTime = item.LastModifiedDateTime
                        };
                        // Only items carrying a folder facet are marked as directories; everything
                        // else is treated as a file.
                        if (item.Folder != null)
                        {
                            fileinfo.Dir = true;
                        }
                        list.Add(fileinfo);
                    }
                    // When this link is null the loop ends; otherwise it is an absolute URL
                    // requested as-is on the next pass.
                    uri = requestItemsResponse.NextLink;
                } while (uri != null);
                return list;
            }
            catch (WebException ex)
            {
                // A 404 on any page becomes the app's directory-not-found exception; other errors
                // propagate unchanged.
                if (ex.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new RushDirectoryNotFoundException();
                }
                throw;
            }
        }

        /// <summary>
        /// Completes sign-in from the redirect URI: extracts the authorization code, exchanges it
        /// with the PKCE verifier for tokens, and stores both the access and refresh token; returns
        /// false on auth errors but rethrows network-level failures.
        /// </summary>
        protected async override Task<bool> GetTokenFromUri(Uri uri)
        {
            // Implicite changed to authorization code flow.
            try
            {
                // Parse query params for code parameter (?code=...)
                string query = uri.Query;
                string code = "";
                // Uri.Query includes the leading '?', so no '?' means the redirect carried no
                // parameters at all.
                int queryStart = query.IndexOf('?');
                if (queryStart == -1)
                {
                    return false;
                }

                query = query.Substring(queryStart);
                string[] parameters = query.Split(new char[] { '&' });
                for (int i = 0; i < parameters.Length; ++i)
                {
                    string param = parameters[i];
                    int equal = param.IndexOf('=');
                    // A parameter without '=' aborts parsing and fails the whole sign-in.
                    if (equal == -1)
                    {
                        return false;
                    }

                    string name = param.Substring(0, equal);
                    // Only the first parameter keeps the '?' after splitting on '&', so it is
                    // stripped here before the name is matched.
                    if (name.StartsWith("?", StringComparison.Ordinal))
                    {
                        name = name.Substring(1);
                    }
                    string value = param.Substring(equal + 1);
                    value = WebUtility.UrlDecode(value);
                    switch (name)
                    {
                        case TokenMode:
                            code = value;
                            break;
                        // An error_description from the server is logged and ends the flow;
                        // parameters with other names are ignored.
                        case "error_description":
                            Log(LogLevel.Error, value);
                            return false;
                    }
                }

                // Get token
                var httpWebRequest = await CreateWebRequest("https://login.microsoftonline.com/common/oauth2/v2.0/token");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";

                var postData = new List<string>();
                postData.Add($"client_id={WebUtility.UrlEncode(Rush.OneDriveClientID)}");
                postData.Add($"code={WebUtility.UrlEncode(code)}");
                postData.Add($"grant_type=authorization_code");
                postData.Add($"redirect_uri={WebUtility.UrlEncode(RedirectUrl)}");
                // The verifier from GetStartUri proves this exchange comes from the instance that
                // started the flow; the server compares its SHA-256 with the earlier challenge.
                postData.Add($"code_verifier={WebUtility.UrlEncode(_codeVerifier)}");

                string any_content = string.Join("&", postData);
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(any_content);
                // ContentLength is the UTF-8 byte count, not the string length, which matters if
                // any encoded value contains non-ASCII bytes.
                httpWebRequest.ContentLength = buffer.Length;
                LogRequest(httpWebRequest);

                using (Stream requestStream = await GetWebRequestStream(httpWebRequest))
                {
                    await WriteAsync(requestStream, buffer, buffer.Length);
                }

                using (HttpWebResponse response = await GetWebResponse(httpWebRequest))
                {
                    string body = await ReadResponseBody(response);
                    TokenInfo tokenInfo = JsonConvert.DeserializeObject<TokenInfo>(body);
                    Token = tokenInfo.Access_token;
                    // The refresh token is saved on the server profile so later RefreshToken calls
                    // can use it.
                    Server.RefreshToken = tokenInfo.Refresh_token;
                    return true;
                }
            }
            catch (RushCancelException)
            {
                throw;
            }
            catch (TimeoutException)
            {
                throw;
            }
            catch (WebException webEx)
            {
                // Connection-level failures and HTTP error statuses are rethrown to the caller;
                // other WebException statuses are logged with any response body and reported as
                // false.
                if (webEx.Status == WebExceptionStatus.NameResolutionFailure ||
                    webEx.Status == WebExceptionStatus.KeepAliveFailure ||
                    webEx.Status == WebExceptionStatus.ConnectFailure ||
                    webEx.Status == WebExceptionStatus.ReceiveFailure ||
                    webEx.Status == WebExceptionStatus.SendFailure ||
                    webEx.Status == WebExceptionStatus.ProtocolError ||
                    webEx.Status == WebExceptionStatus.ConnectionClosed)
                {
                    throw;
                }
                // Reading the error body can itself throw, so it is guarded so the method still
                // returns false.
                try
                {
                    if (webEx.Response != null)
                    {
                        using (Stream stream = webEx.Response.GetResponseStream())
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string errorBody = await reader.ReadToEndAsync();
                            Log(LogLevel.Error, $"Token endpoint returned error: {webEx.Message}\n{errorBody}");
                        }
                    }
                    else
                    {
                        Log(LogLevel.Error, $"Token endpoint WebException: {webEx.Message}");
                    }
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Error, $"Failed to read token error response: {ex.Message}");
                }
                return false;
            }
            catch (Exception)
            {
                // Any other failure, such as unparseable JSON, is reported as a failed sign-in
                // rather than thrown.
                return false;
            }
        }

        /// <summary>
        /// Trades the saved refresh token for a new access token; only the access token is updated,
        /// and the refresh token stored by GetTokenFromUri is kept.
        /// </summary>
        protected async override Task<bool> RefreshToken()
        {
            try
            {
                // Prepare token-refresh request
                var httpWebRequest = await CreateWebRequest("https://login.microsoftonline.com/common/oauth2/v2.0/token");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";

                var postData = new List<string>();
                postData.Add($"client_id={WebUtility.UrlEncode(Rush.OneDriveClientID)}");
                // A missing refresh token is sent as an empty value rather than skipping the
                // request.
                postData.Add($"refresh_token={WebUtility.UrlEncode(Server.RefreshToken ?? "")}");
                postData.Add($"grant_type=refresh_token");

                string any_content = string.Join("&", postData);
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(any_content);
                httpWebRequest.ContentLength = buffer.Length;
                LogRequest(httpWebRequest);

                using (Stream requestStream = await GetWebRequestStream(httpWebRequest))
                {
                    await WriteAsync(requestStream, buffer, buffer.Length);
                }
                using (HttpWebResponse response = await GetWebResponse(httpWebRequest))
                {
                    string body = await ReadResponseBody(response);
                    TokenInfo tokenInfo = JsonConvert.DeserializeObject<TokenInfo>(body);
                    Token = tokenInfo.Access_token;//从请求得到的新token
                    return true;
                }
            }
            catch (RushCancelException)
            {
                throw;
            }
            catch (TimeoutException)
            {
                throw;
            }
            catch (WebException webEx)
            {
                // Unlike GetTokenFromUri, ProtocolError is not in this list, so an HTTP error from
                // the token endpoint returns false while network failures are rethrown.
                if (webEx.Status == WebExceptionStatus.NameResolutionFailure ||
                    webEx.Status == WebExceptionStatus.KeepAliveFailure ||
                    webEx.Status == WebExceptionStatus.ConnectFailure ||
                    webEx.Status == WebExceptionStatus.ReceiveFailure ||
                    webEx.Status == WebExceptionStatus.SendFailure ||
                    webEx.Status == WebExceptionStatus.ConnectionClosed)
                {
                    throw;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the last path segment as a folder by POSTing to the parent's children
        /// collection.
        /// </summary>
        public async override Task CreateDirectory(string dirname)
        {
            string prefix = Rush.GetPathPrefix(dirname);
            string strName = Rush.GetPathLastPart(dirname);
            var httpWebRequest = await CreateWebRequest(BuildDriveItemUrl(prefix, "children"));
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json";

            // With "replace" as the conflict behavior, an existing item of the same name is
            // replaced instead of the call failing.
            var requestBody = new CreateFolderItem
            {
                Behavior = "replace",
                name = strName,
                folder = new Folder()
            };
            var strJson = JsonConvert.SerializeObject(requestBody);
            var buffer = System.Text.Encoding.UTF8.GetBytes(strJson);
            string response = await SendOneDriveRequest(httpWebRequest, buffer);
            //将该目录的返回信息反序列化为ItemInfoResponse对象
            ItemInfoResponse itemInfoResponse = JsonConvert.DeserializeObject<ItemInfoResponse>(response);
            // A reply without an item id is treated as failure and raised with a localized
            // message.
            if (itemInfoResponse.Id == null)
            {
                throw new Exception(string.Format(Options.Lang[L.CREATE_DIRECTORY] + " {0} " + Options.Lang[L.FAILED], dirname));
            }
        }

        /// <summary>
        /// Deletes a folder by its path; the permanent flag is accepted but not passed to the
        /// request.
        /// </summary>
        public async override Task DeleteDir(string remoteName, bool permanent = false)
        {
            var httpWebRequest = await CreateWebRequest(BuildDriveItemUrl(remoteName));
            httpWebRequest.Method = "DELETE";

            using (HttpWebResponse response = await GetOneDriveWebResponse(httpWebRequest, Token))
            {
                // Only 204 No Content counts as success; any other 2xx status still raises the
                // localized failure.
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    return;
                }
                throw new Exception(string.Format(Options.Lang[L.DELETE_DIRECTORY] + " {0} " + Options.Lang[L.FAILED], remoteName));
            }
        }

        /// <summary>
        /// Same flow as DeleteDir with a file message; permanent is likewise not used.
        /// </summary>
        public async override Task DeleteFile(string remoteName, bool permanent = false)
        {
            var httpWebRequest = await CreateWebRequest(BuildDriveItemUrl(remoteName));
            httpWebRequest.Method = "DELETE";

            using (HttpWebResponse response = await GetOneDriveWebResponse(httpWebRequest, Token))
            {
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    return;
                }
                throw new Exception(string.Format(Options.Lang[L.DELETE_FILE] + " {0} " + Options.Lang[L.FAILED], remoteName));
            }
        }

        //该方法用于返回文件信息
        protected async override Task<long> GetServerFileSize(string filename)
        {
            // Gets the size by reading the item's metadata, then requesting its download URL and
            // taking Content-Length from that reply; -1 if the header is absent or the item
            // returns 404.
            string url = BuildDriveItemUrl(filename);
            try
            {
                string response = await GetOneDriveResponseString(url, Token);
                ItemInfoResponse itemInfoResponse = JsonConvert.DeserializeObject<ItemInfoResponse>(response);
                var httpWebRequest = await CreateWebRequest(itemInfoResponse.DownloadUrl);
                // No token is passed, so the download request goes without an Authorization
                // header.
                using (HttpWebResponse fileresponse = await GetOneDriveWebResponse(httpWebRequest, null))
                {
                    var webHeaderCollection = fileresponse.Headers;
                    if (webHeaderCollection[HttpResponseHeader.ContentLength] != null)
                    {
                        return Convert.ToInt64(webHeaderCollection[HttpResponseHeader.ContentLength]);
                    }
                    return -1;
                }
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    httpResponse.Dispose();
                    return -1;
                }
                throw;
            }
        }

        /// <summary>
        /// Holds the download response opened by OnDownloadStart so the returned stream stays tied
        /// to it; each new download replaces it.
        /// </summary>
        HttpWebResponse _response = null;
        /// <summary>
        /// Opens a download at the resume offset: fetches metadata for the download URL, requests
        /// the bytes from Transfered onward, and returns the response stream.
        /// </summary>
        public async override Task<Stream> OnDownloadStart(TransferItem transferItem)
        {
            var url = BuildDriveItemUrl(transferItem.SourceName);
            string response = await GetOneDriveResponseString(url, Token);//获取文件元数据
            //二进制文件下载地址
            ItemInfoResponse itemInfoResponse = JsonConvert.DeserializeObject<ItemInfoResponse>(response);
            var httpWebRequest = await CreateWebRequest(itemInfoResponse.DownloadUrl);
            _response = await GetOneDriveWebResponse(httpWebRequest, null, transferItem.Transfered);
            WebHeaderCollection whc = _response.Headers;
            if (whc[HttpResponseHeader.ContentLength] != null)
            {
                // Content-Length here covers only the remaining bytes, so adding the offset
                // restores the full size; e.g. Transfered 4,000 and Content-Length 6,000 give Size
                // 10,000.
                transferItem.Size = (transferItem.Transfered + Convert.ToInt64(whc[HttpResponseHeader.ContentLength]));//“断点”+客户端剩余下载长度，当0=<断点位置<客户端剩余下载长度时输出这段，当断点位置>=剩余下载长度时结束下载
            }
            return _response.GetResponseStream();
        }

        /// <summary>
        /// Reports how much of an upload the server already holds so a transfer can resume; Size is
        /// set to the transferred count from the existing session, or the non-resuming base result
        /// when there is none or it is unusable.
        /// </summary>
        public async override Task<TransferFileInfo> GetUploadFileInfo(string filename)
        {
            //判断文件有没有上传过
            if (OneDriveUploadSessionManager.SessionExist(filename))
            {
                try
                {
                    string response = await GetOneDriveResponseString(OneDriveUploadSessionManager.GetUrl(filename), Token);
                    UploadSessionStatus uploadSessionStatus = JsonConvert.DeserializeObject<UploadSessionStatus>(response);
                    var fileInfo = new TransferFileInfo();
                    fileInfo.Size = uploadSessionStatus.GetTransfered();//返回的是已传输大小，而不是剩余大小
                    fileInfo.Name = Rush.GetPathLastPart(filename);
                    // Storing the new expiration keeps the session manager's record in step with
                    // the server.
                    OneDriveUploadSessionManager.UpdateTime(filename, uploadSessionStatus.expirationDateTime);
                    return fileInfo;
                }
                catch (WebException ex)
                {
                    // A 400 from the session URL drops the local session and falls back to
                    // starting fresh; other HTTP errors propagate.
                    if (ex.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.BadRequest)
                    {
                        //报告上传地址已经过期、关闭或终止
                        OneDriveUploadSessionManager.RemoveSession(filename);
                        return await GetUploadFileInfo_NoAppend(filename);
                    }
                    throw;
                }
                catch (FormatException)
                {
                    //可能会请求到一个 html 页面，无法解析
                    OneDriveUploadSessionManager.RemoveSession(filename);
                    return await GetUploadFileInfo_NoAppend(filename);
                }
            }
            return await GetUploadFileInfo_NoAppend(filename);
        }

        /// <summary>
        /// Chooses the upload route: files up to 1 MiB go in one PUT to the item's content URL with
        /// the access token, larger ones go through an upload session whose chunk PUTs carry no
        /// Authorization header.
        /// </summary>
        public async override Task<Stream> OnUploadStart(TransferItem transferItem)
        {
            if (transferItem.Size <= OneDriveSmallFileLimit)//小文件只要url就行
            {
                //不超过1MB直接上传文件，直接把文件内容放到请求的正文中就行了
                var url = BuildDriveItemUrl(transferItem.TargetName, "content");
                return await GetOneDriveUploadStream(url, transferItem, Token);
            }
            // A new session is made when none is recorded or the transfer starts from zero;
            // removing first discards any stale session for this path.
            if (!OneDriveUploadSessionManager.SessionExist(transferItem.TargetName) || transferItem.Transfered == 0)
            {
                OneDriveUploadSessionManager.RemoveSession(transferItem.TargetName);
                //创建一个上传会话,之所以要建立上传会话是因为服务器不能保存上次上传状态，比如网络中断
                string url = BuildDriveItemUrl(transferItem.TargetName, "createUploadSession");
                var httpWebRequest = await CreateWebRequest(url);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";

                var uploadItem = new UploadFileItem
                {
                    Behavior = "replace",
                    name = Rush.GetPathLastPart(transferItem.TargetName)
                };
                var strjson = JsonConvert.SerializeObject(uploadItem);
                var buffer = System.Text.Encoding.UTF8.GetBytes(strjson);
                // Session creation uses SendOneDriveRequest, so it gets the same 401/403 relogin
                // and replay.
                string response = await SendOneDriveRequest(httpWebRequest, buffer);//POST创建上传会话
                UploadSessionResponse uploadSessionResponse = JsonConvert.DeserializeObject<UploadSessionResponse>(response);
                //这时返回一个uploadurl，大文件要分片上传，分片上传必须知道uploadurl
                OneDriveUploadSessionManager.AddUrl(transferItem.TargetName, uploadSessionResponse.uploadUrl, uploadSessionResponse.expirationDateTime);
                return await GetOneDriveUploadStream(uploadSessionResponse.uploadUrl, transferItem, null);
            }
            // An existing session with progress is resumed at its stored URL from the current
            // Transfered offset.
            return await GetOneDriveUploadStream(OneDriveUploadSessionManager.GetUrl(transferItem.TargetName), transferItem, null);
        }

        /// <summary>
        /// Finishes the chunk just written, checks that the server's byte count equals the local
        /// one, then opens the stream for the next chunk.
        /// </summary>
        public async override Task<Stream> OnUploadContinue(TransferItem transferItem)
        {
            var httpWebRequest = (HttpWebRequest)transferItem.ExtraData;
            // The request saved in ExtraData by GetOneDriveUploadStream is the chunk just written;
            // fetching its response completes that PUT.
            string response = await ReadResponseBody(await GetOneDriveWebResponse(httpWebRequest, null));
            UploadSessionStatus uploadSessionStatus = JsonConvert.DeserializeObject<UploadSessionStatus>(response);
            if (uploadSessionStatus.GetTransfered() != transferItem.Transfered)//返回的是已传输大小，而不是剩余大小
            {
                throw new Exception("Transfer Error");//此处返回的与服务器统计的已上传分片大小不一致，为了防止文件损坏，中断上传
            }
            // Each accepted chunk moves the stored session expiration forward.
            OneDriveUploadSessionManager.UpdateTime(transferItem.TargetName, uploadSessionStatus.expirationDateTime);
            return await GetOneDriveUploadStream(OneDriveUploadSessionManager.GetUrl(transferItem.TargetName), transferItem, null);
        }

        /// <summary>
        /// Reads the reply to the last chunk and accepts the upload only if the reported item size
        /// matches the bytes sent, then drops the session record.
        /// </summary>
        public async override Task OnUploadFinish(TransferItem transferItem)
        {
            var httpWebRequest = (HttpWebRequest)transferItem.ExtraData;
            string response = await ReadResponseBody(await GetOneDriveWebResponse(httpWebRequest, null));
            ItemInfoResponse itemInfoResponse = JsonConvert.DeserializeObject<ItemInfoResponse>(response);
            // On a mismatch the session record is kept and a transfer error is raised.
            if (itemInfoResponse.SizeInBytes == transferItem.Transfered)
            {
                OneDriveUploadSessionManager.RemoveSession(transferItem.TargetName);
            }
            else
            {
                throw new Exception("Transfer Error");
            }
        }

        /// <summary>
        /// Returns the chunk size for files larger than one fragment and 0 otherwise; e.g. a 10 MB
        /// file gives 0, a 100 MB file gives 32,768,000.
        /// </summary>
        public override long GetUploadContinueSize(TransferItem transferItem)
        {
            if (transferItem.Size > OneDriveLargeFileLimit)
            {
                return OneDriveLargeFileLimit;//从这里对transfer SetSize
            }
            return 0;
        }

        /// <summary>
        /// Renames and moves in one PATCH: the new parent path and the new name both come from
        /// newname.
        /// </summary>
        public async override Task RenameFile(string oldname, string newname)
        {
            var httpWebRequest = await CreateWebRequest(BuildDriveItemUrl(oldname));
            httpWebRequest.Method = "PATCH";
            httpWebRequest.ContentType = "application/json";
            var renameRequest = new RenameRequest();
            // The parent path is the drive-root path prefix followed by the prefix of newname.
            renameRequest.parentReference.path = "/drive/root:" + Rush.GetPathPrefix(newname);
            renameRequest.name = Rush.GetPathLastPart(newname);

            var strJson = JsonConvert.SerializeObject(renameRequest);
            var buffer = System.Text.Encoding.UTF8.GetBytes(strJson);
            string response = await SendOneDriveRequest(httpWebRequest, buffer);
            var itemInfoResponse = JsonConvert.DeserializeObject<ItemInfoResponse>(response);
            // As in CreateDirectory, a reply without an item id is treated as failure.
            if (itemInfoResponse.Id == null)
            {
                throw new Exception(string.Format(Options.Lang[L.RENAME_FILE] + " {0} " + Options.Lang[L.FAILED], oldname));
            }
        }

        /// <summary>
        /// Masks the token in logged requests by replacing everything from the first
        /// "Authorization" to the end of the log text, so any headers after it are hidden too.
        /// </summary>
        protected override string PasswordHeaderFilter(string log)
        {
            int pos = log.IndexOf("Authorization", StringComparison.Ordinal);
            if (pos != -1)
            {
                var authorization = log.Substring(pos);
                return log.Replace(authorization, "Authorization: ************************");
            }
            return log;
        }

        /// <summary>
        /// Loads quota figures and, when possible, a user name from the drive quota endpoint.
        /// </summary>
        public async override Task RefreshUserInfo()
        {
            // Get user data (actually just diskspace, no user infos)
            //获取用户信息，但是onedrive的api只获得磁盘信息，没用户信息
            string url = "https://graph.microsoft.com/v1.0/me/drive/quota";
            string response = await GetOneDriveResponseString(url, Token);
            QuotaResponse quotaResponse = JsonConvert.DeserializeObject<QuotaResponse>(response);
            if (quotaResponse.context != null)
            {
                // The context value is URL-escaped, so it is unescaped before the email pattern
                // can match.
                string context = Uri.UnescapeDataString(quotaResponse.context);
                // Only the first match is used; if none is found, _username keeps its earlier
                // value.
                foreach (Match m in Regex.Matches(context, @"[-a-zA-Z0-9_.]+@[-a-zA-Z0-9]+(\.[a-zA-Z0-9]+){1,}"))
                {
                    // Get first email address
                    _username = m.Value;
                    break;
                }
            }
            // Free space is computed as total minus used, not read from a separate field.
            _availableSize = quotaResponse.total - quotaResponse.used;
            _diskSize = quotaResponse.total;//返回的quotaResponse.total大小是总空间
        }

        // ~ PKCE helpers (RFC 7636) ~
        private static string GenerateCodeVerifier()
        {
            // 32 random bytes encode to a 43-character base64url string, within the PKCE verifier
            // length range of 43 to 128.
            byte[] buffer = new byte[32];
            // A cryptographic generator is used because the verifier must not be guessable.
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }
            return Base64UrlEncode(buffer);
        }

        /// <summary>
        /// Builds the S256 challenge: SHA-256 over the verifier's ASCII bytes, then base64url,
        /// matching the method name sent in GetStartUri.
        /// </summary>
        private static string ComputeCodeChallenge(string codeVerifier)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(codeVerifier);
                byte[] hash = sha256.ComputeHash(bytes);
                return Base64UrlEncode(hash);
            }
        }

        /// <summary>
        /// Converts standard base64 to its URL-safe form without padding; e.g. bytes FB FF give
        /// "+/8=", which becomes "-_8".
        /// </summary>
        private static string Base64UrlEncode(byte[] input)
        {
            string base64 = Convert.ToBase64String(input);
            return base64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        // ~ Microsoft Graph path helpers ~
        private static readonly string GraphDriveRoot = "https://graph.microsoft.com/v1.0/me/drive/root";

        /// <summary>
        /// Turns a remote path into a Graph item URL using path addressing, with an optional action
        /// such as children, content or createUploadSession after it.
        /// </summary>
        private string BuildDriveItemUrl(string path, string suffix = null)
        {
            // Null, empty and "/" all mean the drive root, which is addressed directly and not
            // through the colon path syntax.
            if (string.IsNullOrEmpty(path) || path == "/")
            {
                return string.IsNullOrEmpty(suffix) ? GraphDriveRoot : GraphDriveRoot + "/" + suffix.TrimStart('/');
            }
            // Normalize leading slash and split the path, escape segments to be safe in URLs
            string trimmed = path;
            if (trimmed.StartsWith("/"))
            {
                trimmed = trimmed.Substring(1);
            }
            if (trimmed.EndsWith("/"))
            {
                trimmed = trimmed.TrimEnd('/');
            }
            // Empty segments are dropped, so repeated slashes collapse; e.g. "//a//b/" becomes
            // "a/b".
            string[] segs = trimmed.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < segs.Length; i++)
            {
                // Each segment is escaped on its own, so spaces and reserved characters are
                // encoded while the separating slashes stay literal; e.g. "My File.txt" becomes
                // "My%20File.txt".
                segs[i] = Uri.EscapeDataString(segs[i]);
            }
            string joined = string.Join("/", segs);
            if (string.IsNullOrEmpty(suffix))
            {
                // Without a suffix the path still ends in ":/", which addresses the item itself
                // for GET, DELETE and PATCH.
                return $"{GraphDriveRoot}:/{joined}:/";
            }
            // e.g. path "/Docs/a b.txt" with suffix "content" yields the root URL followed by
            // ":/Docs/a%20b.txt:/content".
            return $"{GraphDriveRoot}:/{joined}:/{suffix.TrimStart('/')}";
        }
    }
}
