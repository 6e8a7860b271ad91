using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;

namespace FTPRush.Tests
{
    /// <summary>
    /// Debian's pyftpdlib serving a folder on 127.0.0.1 to user "user", password "pass", with
    /// write access, until disposed.
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        private Process _process;

        public FtpServer(int port, string folder)
        {
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -u user -P pass -d \"{folder}\" -w")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginErrorReadLine();
            _process.BeginOutputReadLine();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("pyftpdlib did not start on port " + port);
        }

        public void Dispose()
        {
            if (_process != null)
            {
                _process.Kill();
                _process.WaitForExit();
                _process.Dispose();
                _process = null;
            }
        }
    }
}
