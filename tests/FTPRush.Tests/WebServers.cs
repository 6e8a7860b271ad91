using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FTPRushCore.Models;
using FTPRushCore.Protocol;
using FTPRushCore.Settings;

namespace FTPRush.Tests
{
    /// <summary>
    /// stubs/webservers/webservers.py (user and password "test") on a free port over a fresh
    /// temporary folder, with Options.Setting.WebApiAddress pointing at it; stopped on Dispose.
    /// Load the options (TestFolder) first.
    /// </summary>
    public sealed class WebServers : IDisposable
    {
        public static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);

        private readonly Process _process;

        public string Root { get; } = LocalServer.TempPath("");
        public int Port { get; }

        public WebServers()
        {
            Directory.CreateDirectory(Root);
            _process = Process.Start(new ProcessStartInfo("python3", $"\"{Stubs}webservers/webservers.py\" \"{Root}\" --port 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // The server logs each request on stderr; it is read and dropped.
            _process.BeginErrorReadLine();
            Port = int.Parse(Regex.Match(_process.StandardOutput.ReadLine(), @"127\.0\.0\.1:(\d+)").Groups[1].Value);
            Options.Setting.WebApiAddress = "http://127.0.0.1:" + Port;
        }

        /// <summary>
        /// Makes every token and web session stale; with uploads, drops the upload sessions too, and
        /// the refresh token given is refused from then on.
        /// </summary>
        public void Expire(bool uploads = false, string refreshToken = "")
        {
            using (var client = new WebClient { Proxy = null })
            {
                client.DownloadString(Options.Setting.WebApiAddress + "/_stub/expire?refresh=" + refreshToken + (uploads ? "&uploads=1" : ""));
            }
        }

        public string OnDisk(string path)
        {
            return Root + path;
        }

        public void Dispose()
        {
            Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
            _process.WaitForExit(10000);
            Directory.Delete(Root, true);
        }

        private static string FindStubs(string dir)
        {
            while (!Directory.Exists(Path.Combine(dir, "stubs", "webservers")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(dir, "stubs") + "/";
        }

        /// <summary>
        /// Copies source on one client to target on another through the clients' transfer steps,
        /// as the transfer queue does, from the offset resume on. With stopAt, it fails like a
        /// broken connection once that many bytes are sent and the upload has gone on.
        /// </summary>
        public static async Task Copy(AbstractClient from, AbstractClient to, string source, string target, long resume = 0, long stopAt = -1)
        {
            var item = new TransferItem { SourceName = source, TargetName = target, Size = (await from.GetDownloadFileInfo(source)).Size, Transfered = resume };
            var input = await from.OnDownloadStart(item);
            var output = await to.OnUploadStart(item);
            long chunk = to.GetUploadContinueSize(item), part = 0;
            var buffer = new byte[65536];
            int n;
            while ((n = await input.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, chunk > 0 ? chunk - part : buffer.Length))) > 0)
            {
                await output.WriteAsync(buffer, 0, n);
                item.Transfered += n;
                part += n;
                if (chunk > 0 && part == chunk && item.Transfered < item.Size)
                {
                    output.Dispose();
                    output = await to.OnUploadContinue(item);
                    part = 0;
                    if (item.Transfered == stopAt)
                    {
                        ((HttpWebRequest)item.ExtraData).Abort();
                        input.Dispose();
                        throw new IOException("stopped");
                    }
                }
            }
            await from.OnCloseStream(input, false);
            await from.OnDownloadFinish(item);
            await to.OnCloseStream(output, true);
            await to.OnUploadFinish(item);
        }
    }
}
