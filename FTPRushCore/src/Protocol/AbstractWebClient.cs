using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using FTPRushCore.Models;
using FTPRushCore.Settings;

namespace FTPRushCore.Protocol
{
    /// <summary>
    /// A client that talks HTTP. Its requests come from CreateWebRequest, with the site's proxy and
    /// the options' time-outs, and every call that waits on the network runs through WaitTask. An
    /// HTTP error reply still surfaces as a WebException whose Response is the server's reply.
    /// </summary>
    public abstract class AbstractWebClient : AbstractClient
    {
        /// <summary>
        /// The address a request is really sent to; the url itself unless a service maps it.
        /// </summary>
        protected virtual string MapAddress(string url)
        {
            return url;
        }

        protected async Task<HttpWebRequest> CreateWebRequest(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(MapAddress(url));
            // Without a proxy of the site's own the request goes direct, as FTP does.
            request.Proxy = null;
            var proxy = Server?.GetProxy();
            if (proxy != null && !await ByPassLocalAddress())
            {
                // Any proxy type other than HTTP is used as SOCKS5.
                request.Proxy = proxy.Type == ProxyType.HTTP
                    ? new WebProxy(proxy.Host, proxy.Port) { Credentials = new NetworkCredential(proxy.Username, proxy.Password) }
                    : (IWebProxy)new MihaZupan.HttpToSocks5Proxy(proxy.Host, proxy.Port);
            }
            if (Options.Setting.ConnectionTimeOut > 0)
            {
                request.Timeout = Options.Setting.ConnectionTimeOut * 1000;
            }
            if (Options.Setting.DataConnectionTimeOut > 0)
            {
                request.ReadWriteTimeout = Options.Setting.DataConnectionTimeOut * 1000;
            }
            return request;
        }

        /// <summary>
        /// The reply, also for an error status: a WebException carries it in Response.
        /// </summary>
        protected Task<HttpWebResponse> GetWebResponse(HttpWebRequest request)
        {
            return Abortable(request, async () => (HttpWebResponse)await request.GetResponseAsync());
        }

        protected Task<Stream> GetWebRequestStream(HttpWebRequest request)
        {
            return Abortable(request, () => request.GetRequestStreamAsync());
        }

        /// <summary>
        /// A request still running when the wait gives up is aborted, so it stops in the background.
        /// </summary>
        private async Task<T> Abortable<T>(HttpWebRequest request, Func<Task<T>> f)
        {
            try
            {
                return await WaitTask(f);
            }
            catch (Exception e) when (e is RushCancelException || e is TimeoutException)
            {
                request.Abort();
                throw;
            }
        }

        /// <summary>
        /// The whole body as text, as it is (not trimmed). The reply's stream is closed after.
        /// </summary>
        protected Task<string> ReadResponseBody(HttpWebResponse response)
        {
            return WaitTask(async () =>
            {
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return await reader.ReadToEndAsync();
                }
            });
        }

        /// <summary>
        /// The reply's body, or null when the request fails or the server answers with an error.
        /// </summary>
        protected async Task<string> GetWebResponseText(HttpWebRequest request)
        {
            try
            {
                using (var response = await GetWebResponse(request))
                {
                    return await ReadResponseBody(response);
                }
            }
            catch (Exception e) when (e is WebException || e is IOException)
            {
                Log(LogLevel.Error, e.Message);
                return null;
            }
        }

        protected Task WriteAsync(Stream s, byte[] buffer, int count)
        {
            return WaitTask(() => s.WriteAsync(buffer, 0, count));
        }

        /// <summary>
        /// Logs the method and address, and with the detail log the headers, through the filters.
        /// </summary>
        protected void LogRequest(HttpWebRequest request)
        {
            Log(LogLevel.Command, PasswordUrlFilter(request.Method + " " + request.RequestUri.AbsoluteUri));
            LogHeaders(LogLevel.Command, request.Headers);
        }

        protected void LogResponse(HttpWebResponse response)
        {
            Log(LogLevel.Response, (int)response.StatusCode + " " + response.StatusDescription);
            LogHeaders(LogLevel.Response, response.Headers);
        }

        private void LogHeaders(LogLevel level, WebHeaderCollection headers)
        {
            if (Options.Setting.ShowDetailLog && headers.Count > 0)
            {
                Log(level, PasswordHeaderFilter(headers.ToString().Trim()));
            }
        }

        /// <summary>
        /// Hides secrets in the logged headers.
        /// </summary>
        protected virtual string PasswordHeaderFilter(string log)
        {
            return log;
        }

        /// <summary>
        /// Hides secrets in a logged address.
        /// </summary>
        protected virtual string PasswordUrlFilter(string log)
        {
            return log;
        }
    }
}
