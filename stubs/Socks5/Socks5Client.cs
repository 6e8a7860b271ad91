// Part of the SOCKS5 stand-ins in stubs/Socks5 (FtpClientSocks5Proxy, HttpToSocks5Proxy): the client side
// of a SOCKS5 CONNECT (RFC 1928), with the user name and password method (RFC 1929). Own code.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FTPRushCore.Stubs
{
    internal static class Socks5Client
    {
        private static readonly string[] Replies = { "succeeded", "general SOCKS server failure",
            "connection not allowed by ruleset", "network unreachable", "host unreachable",
            "connection refused", "TTL expired", "command not supported", "address type not supported" };

        /// <summary>
        /// Asks the SOCKS5 server at the other end of the stream to connect to host:port. With a user name in
        /// the credential the user name and password method is offered too.
        /// </summary>
        public static void Connect(Stream stream, string host, int port, NetworkCredential credential)
        {
            // On the thread pool, so that blocking here can't hold up a continuation on the caller's context.
            Task.Run(() => ConnectAsync(stream, host, port, credential, CancellationToken.None)).GetAwaiter().GetResult();
        }

        public static async Task ConnectAsync(Stream stream, string host, int port, NetworkCredential credential, CancellationToken token)
        {
            bool auth = credential != null && !string.IsNullOrEmpty(credential.UserName);
            await WriteAsync(stream, token, auth ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
            var reply = await ReadAsync(stream, 2, token);
            if (reply[0] != 5)
            {
                throw new IOException("The proxy is not a SOCKS5 server.");
            }
            if (auth && reply[1] == 2)
            {
                await WriteAsync(stream, token, new byte[] { 1 }, Counted(credential.UserName), Counted(credential.Password ?? ""));
                if ((await ReadAsync(stream, 2, token))[1] != 0)
                {
                    throw new IOException("The SOCKS5 proxy refused the user name or password.");
                }
            }
            else if (reply[1] != 0)
            {
                throw new IOException("The SOCKS5 proxy accepts none of the offered authentication methods.");
            }

            IPAddress ip;
            byte[] address = IPAddress.TryParse(host, out ip)
                ? Join(new byte[] { (byte)(ip.AddressFamily == AddressFamily.InterNetworkV6 ? 4 : 1) }, ip.GetAddressBytes())
                : Join(new byte[] { 3 }, Counted(host));
            await WriteAsync(stream, token, new byte[] { 5, 1, 0 }, address, new byte[] { (byte)(port >> 8), (byte)port });
            reply = await ReadAsync(stream, 5, token);
            if (reply[0] != 5)
            {
                throw new IOException("The proxy is not a SOCKS5 server.");
            }
            if (reply[1] != 0)
            {
                throw new IOException(string.Format("The SOCKS5 proxy could not connect to {0}:{1}: {2}.", host, port,
                    reply[1] < Replies.Length ? Replies[reply[1]] : "error " + reply[1]));
            }
            // The bound address follows: 4 or 16 bytes, or a counted name whose count was the fifth byte.
            int rest = reply[3] == 1 ? 3 : reply[3] == 4 ? 15 : reply[3] == 3 ? reply[4] : -1;
            if (rest < 0)
            {
                throw new IOException("The SOCKS5 proxy sent an unknown address type.");
            }
            await ReadAsync(stream, rest + 2, token);
        }

        private static byte[] Counted(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            if (bytes.Length > 255)
            {
                throw new ArgumentException("SOCKS5 allows at most 255 bytes: " + text);
            }
            return Join(new byte[] { (byte)bytes.Length }, bytes);
        }

        private static byte[] Join(params byte[][] parts)
        {
            var all = new MemoryStream();
            foreach (var part in parts)
            {
                all.Write(part, 0, part.Length);
            }
            return all.ToArray();
        }

        private static async Task WriteAsync(Stream stream, CancellationToken token, params byte[][] parts)
        {
            var bytes = Join(parts);
            await stream.WriteAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false);
            await stream.FlushAsync(token).ConfigureAwait(false);
        }

        private static async Task<byte[]> ReadAsync(Stream stream, int count, CancellationToken token)
        {
            var bytes = new byte[count];
            for (int done = 0, n; done < count; done += n)
            {
                n = await stream.ReadAsync(bytes, done, count - done, token).ConfigureAwait(false);
                if (n <= 0)
                {
                    throw new IOException("The SOCKS5 proxy closed the connection.");
                }
            }
            return bytes;
        }
    }
}
