// Stand-in for the NuGet package HttpToSocks5Proxy (namespace MihaZupan), which the package feed lacks: an
// IWebProxy that runs a small HTTP proxy on 127.0.0.1 and relays each request (CONNECT tunnels and
// absolute-URI requests) through a SOCKS5 server (Socks5Client.cs does the handshake). Own code; only
// what WingWebService calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FTPRushCore.Stubs;

namespace MihaZupan
{
    /// <summary>
    /// Runs one loopback HTTP proxy for each SOCKS5 host and port pair, shared by every instance
    /// made for that pair, and GetProxy returns its address for every destination. For each
    /// accepted connection, the request head is read up to its blank line. The target is then
    /// reached through the SOCKS5 server. A CONNECT request gets a 200 reply. An absolute-URI
    /// request is rewritten to origin form, its proxy and connection headers are dropped, and
    /// Connection: close is added. Body bytes already read are forwarded, and bytes are then copied
    /// both ways until either direction finishes. A failure before the SOCKS5 handshake completes
    /// is answered with a 502.
    /// </summary>
    public class HttpToSocks5Proxy : IWebProxy
    {
        // One local listener per SOCKS5 server, shared by every instance made for it.
        private static readonly Dictionary<string, Uri> Listeners = new Dictionary<string, Uri>();
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private readonly Uri _address;

        public HttpToSocks5Proxy(string socks5Hostname, int socks5Port)
        {
            lock (Listeners)
            {
                string key = socks5Hostname + ":" + socks5Port;
                if (!Listeners.TryGetValue(key, out _address))
                {
                    var listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    _address = new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
                    Listeners[key] = _address;
                    Task.Run(() => AcceptAsync(listener, socks5Hostname, socks5Port));
                }
            }
        }

        public ICredentials Credentials { get; set; }

        public Uri GetProxy(Uri destination)
        {
            return _address;
        }

        public bool IsBypassed(Uri host)
        {
            return false;
        }

        private static async Task AcceptAsync(TcpListener listener, string socksHost, int socksPort)
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = RelayAsync(client, socksHost, socksPort);
            }
        }

        private static async Task RelayAsync(TcpClient client, string socksHost, int socksPort)
        {
            using (client)
            using (var server = new TcpClient())
            {
                var local = client.GetStream();
                bool answered = false;
                try
                {
                    // The request head, up to its empty line; what follows it is the body's start.
                    var buffer = new byte[8192];
                    int length = 0, end;
                    while ((end = IndexOfEmptyLine(buffer, length)) < 0)
                    {
                        if (length == buffer.Length)
                        {
                            Array.Resize(ref buffer, length * 2);
                        }
                        int n = await local.ReadAsync(buffer, length, buffer.Length - length);
                        if (n <= 0)
                        {
                            return;
                        }
                        length += n;
                    }
                    var lines = Latin1.GetString(buffer, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var request = lines[0].Split(' ');
                    bool tunnel = request[0] == "CONNECT";
                    var target = new Uri(tunnel ? "http://" + request[1] : request[1]);

                    await server.ConnectAsync(socksHost, socksPort);
                    var remote = server.GetStream();
                    await Socks5Client.ConnectAsync(remote, target.DnsSafeHost, target.Port, null, CancellationToken.None);
                    answered = true;
                    if (tunnel)
                    {
                        await Send(local, "HTTP/1.1 200 Connection established\r\n\r\n");
                    }
                    else
                    {
                        // Origin form, one request per connection, proxy headers dropped.
                        var head = new StringBuilder(request[0] + " " + target.PathAndQuery + " " + request[2] + "\r\n");
                        foreach (var line in lines.Skip(1).Where(l => !(l.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)
                            || l.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase)
                            || l.StartsWith("Keep-Alive:", StringComparison.OrdinalIgnoreCase))))
                            {
                            head.Append(line + "\r\n");
                        }
                        await Send(remote, head + "Connection: close\r\n\r\n");
                    }
                    await remote.WriteAsync(buffer, end + 4, length - end - 4);
                    await Task.WhenAny(local.CopyToAsync(remote), remote.CopyToAsync(local));
                } catch (Exception e)
                {
                    if (!answered)
                    {
                        // The error goes back as the reply; a client already gone is left alone.
                        await Send(local, "HTTP/1.1 502 Bad Gateway\r\nContent-Type: text/plain\r\nConnection: close\r\nContent-Length: "
                            + e.Message.Length + "\r\n\r\n" + e.Message).ContinueWith(t => t.Exception);
                    }
                }
            }
        }

        private static int IndexOfEmptyLine(byte[] bytes, int length)
        {
            for (int i = 0; i + 3 < length; i++)
            {
                if (bytes[i] == '\r' && bytes[i + 1] == '\n' && bytes[i + 2] == '\r' && bytes[i + 3] == '\n')
                {
                    return i;
                }
            }
            return -1;
        }

        private static Task Send(Stream stream, string text)
        {
            var bytes = Latin1.GetBytes(text);
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }
    }
}
