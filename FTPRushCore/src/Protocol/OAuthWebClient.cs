using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using FTPRushCore.Models;
using FTPRushCore.Settings;

namespace FTPRushCore.Protocol
{
    /// <summary>
    /// A web service signed in to with OAuth: with the site's stored refresh token, or else in the
    /// system browser, whose redirect to RedirectUrl brings the code to a listener on this machine.
    /// With Options.Setting.WebApiAddress set, the service's https addresses go to that address.
    /// </summary>
    public abstract class OAuthWebClient : AbstractWebClient
    {
        /// <summary>
        /// The bearer access token; empty until signed in.
        /// </summary>
        public string Token { get; set; } = string.Empty;

        /// <summary>
        /// Where the authorize page sends the browser with the code; also sent with the code.
        /// </summary>
        protected abstract string RedirectUrl { get; }

        /// <summary>
        /// The authorize address; it starts a new sign-in, so the code from it must be exchanged
        /// on this same instance.
        /// </summary>
        public abstract Uri GetStartUri();

        /// <summary>
        /// Exchanges the code in the redirect address for the tokens; false when it can't.
        /// </summary>
        protected abstract Task<bool> GetTokenFromUri(Uri redirectUri);

        /// <summary>
        /// A new access token for Server.RefreshToken; false when the server refuses it, or for an
        /// unexpected failure.
        /// </summary>
        protected abstract Task<bool> RefreshToken();

        protected override string MapAddress(string url)
        {
            var address = Options.Setting.WebApiAddress;
            if (string.IsNullOrEmpty(address) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }
            int path = url.IndexOf('/', "https://".Length);
            return address.TrimEnd('/') + (path < 0 ? "/" : url.Substring(path));
        }

        public override async Task Login(Server serverItem)
        {
            await base.Login(serverItem);
            await OAuthLogin();
            await RefreshUserInfo();
        }

        public override bool IsConnected()
        {
            return !string.IsNullOrEmpty(Token);
        }

        public override Task Close()
        {
            Token = string.Empty;
            return base.Close();
        }

        /// <summary>
        /// Gets a new Token: with the refresh token when the site has one and the server takes it,
        /// else through the browser. Errors of the network are thrown.
        /// </summary>
        protected async Task OAuthLogin()
        {
            if (!string.IsNullOrEmpty(Server.RefreshToken) && await RefreshToken())
            {
                return;
            }
            Uri redirect;
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(RedirectUrl.TrimEnd('/') + "/");
                listener.Start();
                string start = MapAddress(GetStartUri().AbsoluteUri);
                Log(LogLevel.Status, start);
                // Mono cannot open an address through the shell here, so the desktop's opener is
                // called; the quotes keep the address one argument.
                Process.Start("xdg-open", "\"" + start + "\"")?.Dispose();
                var context = await WaitTask(() => listener.GetContextAsync());
                redirect = context.Request.Url;
                context.Response.Close();
            }
            if (!await GetTokenFromUri(redirect))
            {
                throw new Exception(Options.Lang[L.LOGIN] + " " + Options.Lang[L.FAILED]);
            }
        }
    }
}
