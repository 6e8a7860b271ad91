using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FTPRush.Tests
{
    /// <summary>
    /// A Debian server program run on 127.0.0.1 for a test on a free port, stopped on Dispose.
    /// </summary>
    public class LocalServer : IDisposable
    {
        private readonly Process _process;

        public int Port { get; }

        /// <summary>
        /// The folder an FTP server serves.
        /// </summary>
        public string Root { get; }

        private LocalServer(int port, string root, string program, string arguments)
        {
            Port = port;
            Root = root;
            _process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            Dispose();
            throw new TimeoutException(program + " did not start");
        }

        /// <summary>
        /// pyftpdlib with user "user", password "pass" over a fresh folder; with a certificate file
        /// it is an explicit-TLS server.
        /// </summary>
        public static LocalServer Ftp(string certFile = null)
        {
            var port = FreePort();
            var root = TempPath("/");
            Directory.CreateDirectory(root);
            var script = Write("ftp.py", @"import sys, logging
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer
logging.disable(logging.CRITICAL)
port, root, cert = int(sys.argv[1]), sys.argv[2], sys.argv[3]
auth = DummyAuthorizer()
auth.add_user('user', 'pass', root, perm='elradfmwMT')
handler = TLS_FTPHandler if cert else FTPHandler
if cert:
    handler.certfile = cert
handler.authorizer = auth
FTPServer(('127.0.0.1', port), handler).serve_forever()
");
            return new LocalServer(port, root, "/usr/bin/python3", $"\"{script}\" {port} \"{root}\" \"{certFile ?? ""}\"");
        }

        /// <summary>
        /// asyncssh as an SFTP server with user "user", password "pass" over a fresh folder, with a
        /// new host key.
        /// </summary>
        public static LocalServer Sftp()
        {
            var port = FreePort();
            var root = TempPath("/");
            Directory.CreateDirectory(root);
            var script = Write("sftp.py", @"import asyncio, asyncssh, functools, sys
port, root = int(sys.argv[1]), sys.argv[2]
class Server(asyncssh.SSHServer):
    def password_auth_supported(self):
        return True
    def validate_password(self, username, password):
        return username == 'user' and password == 'pass'
async def main():
    await asyncssh.listen('127.0.0.1', port, server_host_keys=[asyncssh.generate_private_key('ssh-ed25519')], server_factory=Server,
                          sftp_factory=functools.partial(asyncssh.SFTPServer, chroot=root))
    await asyncio.Future()
asyncio.run(main())
");
            return new LocalServer(port, root, "/usr/bin/python3", $"-W ignore \"{script}\" {port} \"{root}\"");
        }

        /// <summary>
        /// Dante as a SOCKS5 proxy without authentication, which carries only connections to
        /// 127.0.0.1 at that port.
        /// </summary>
        public static LocalServer Socks5(int onlyPort)
        {
            var port = FreePort();
            var conf = Write("danted.conf", $@"logoutput: /dev/null
internal: 127.0.0.1 port = {port}
external: 127.0.0.1
clientmethod: none
socksmethod: none
user.unprivileged: nobody
client pass {{ from: 127.0.0.0/8 to: 0.0.0.0/0 }}
socks pass {{ from: 127.0.0.0/8 to: 127.0.0.1/32 port = {onlyPort} }}
");
            return new LocalServer(port, null, "/usr/sbin/danted", $"-f \"{conf}\" -p \"{conf}.pid\" -N 1");
        }

        /// <summary>
        /// tinyproxy as an HTTP CONNECT proxy, which carries only connections to that port.
        /// </summary>
        public static LocalServer Http(int onlyPort)
        {
            var port = FreePort();
            var conf = Write("tinyproxy.conf", $"Port {port}\nListen 127.0.0.1\nTimeout 60\nAllow 127.0.0.1\nConnectPort {onlyPort}\nLogLevel Critical\n");
            return new LocalServer(port, null, "tinyproxy", $"-d -c \"{conf}\"");
        }

        /// <summary>
        /// A self-signed certificate for 127.0.0.1 with its key, in one PEM file.
        /// </summary>
        public static string MakeCertificate()
        {
            var file = TempPath(".pem");
            Process.Start(new ProcessStartInfo("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 -keyout \"{file}\" -out \"{file}.crt\"")
            { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
            File.AppendAllText(file, File.ReadAllText(file + ".crt"));
            return file;
        }

        /// <summary>
        /// Makes Mono trust the certificate for this user, as "cert-sync --user" does: a file
        /// named by the subject hash in the user's trusted folder. Returns that file, to delete.
        /// </summary>
        public static string Trust(string certFile)
        {
            var trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(trust);
            var openssl = Process.Start(new ProcessStartInfo("openssl", $"x509 -hash -noout -in \"{certFile}.crt\"") { UseShellExecute = false, RedirectStandardOutput = true });
            var trusted = Path.Combine(trust, openssl.StandardOutput.ReadToEnd().Trim() + ".0");
            File.Copy(certFile + ".crt", trusted, true);
            return trusted;
        }

        private static string Write(string name, string text)
        {
            var file = TempPath("-" + name);
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// A new path in the run's temporary folder, which is deleted when the run ends.
        /// </summary>
        public static string TempPath(string suffix)
        {
            return Path.Combine(RunFolder, Guid.NewGuid().ToString("N") + suffix);
        }

        private static readonly string RunFolder = MakeRunFolder();

        private static string MakeRunFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ftprush-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            EventHandler delete = (sender, e) =>
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            };
            AppDomain.CurrentDomain.DomainUnload += delete;
            AppDomain.CurrentDomain.ProcessExit += delete;
            return folder;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            try
            {
                _process.Kill();
                _process.WaitForExit();
            }
            catch (InvalidOperationException)
            {
                // Already ended.
            }
        }
    }
}

namespace FTPRush.Tests
{
    /// <summary>
    /// Keeps the log lines written while it is alive.
    /// </summary>
    public class LogRecorder : IDisposable
    {
        public System.Collections.Generic.List<FTPRushCore.LogEventArgs> Lines { get; } = new System.Collections.Generic.List<FTPRushCore.LogEventArgs>();

        public LogRecorder()
        {
            FTPRushCore.Rush.logevent += OnLog;
        }

        private void OnLog(object sender, FTPRushCore.LogEventArgs e)
        {
            lock (Lines)
            {
                Lines.Add(e);
            }
        }

        public void Dispose()
        {
            FTPRushCore.Rush.logevent -= OnLog;
        }
    }
}
