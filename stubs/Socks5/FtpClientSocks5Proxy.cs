// Stand-in for FluentFTP's SOCKS5 proxy client, which FluentFTP 33.0.3 lacks: an FtpClient on 33.0.3's
// FtpClientProxy base that opens the control connection and the passive data connections through a SOCKS5
// server (Socks5Client.cs does the handshake). Own code; only what FTPService calls.
using System.Threading;
using System.Threading.Tasks;
using FTPRushCore.Stubs;

namespace FluentFTP.Proxy
{
    public class FtpClientSocks5Proxy : FtpClientProxy
    {
        public FtpClientSocks5Proxy(ProxyInfo proxy) : base(proxy)
        {
            ConnectionType = "SOCKS5 Proxy";
        }

        /// <summary>
        /// Whether the passive data connections go through the proxy too; without it they go
        /// straight to the server, and only the control connection (to the server's port) does.
        /// </summary>
        public bool DataConnectionProxy { get; set; } = true;

        protected override FtpClient Create()
        {
            return new FtpClientSocks5Proxy(Proxy);
        }

        protected override void Connect(FtpSocketStream stream)
        {
            Connect(stream, Host, Port, InternetProtocolVersions);
        }

        protected override Task ConnectAsync(FtpSocketStream stream, CancellationToken token)
        {
            return ConnectAsync(stream, Host, Port, InternetProtocolVersions, token);
        }

        // FluentFTP opens its passive data connections through these two.
        protected override void Connect(FtpSocketStream stream, string host, int port, FtpIpVersion ipVersions)
        {
            if (!DataConnectionProxy && port != Port)
            {
                base.Connect(stream, host, port, ipVersions);
                return;
            }
            stream.Connect(Proxy.Host, Proxy.Port, InternetProtocolVersions);
            Socks5Client.Connect(stream, host, port, Proxy.Credentials);
        }

        protected override async Task ConnectAsync(FtpSocketStream stream, string host, int port, FtpIpVersion ipVersions, CancellationToken token)
        {
            if (!DataConnectionProxy && port != Port)
            {
                await base.ConnectAsync(stream, host, port, ipVersions, token);
                return;
            }
            await stream.ConnectAsync(Proxy.Host, Proxy.Port, InternetProtocolVersions, token);
            await Socks5Client.ConnectAsync(stream, host, port, Proxy.Credentials, token);
        }
    }
}
