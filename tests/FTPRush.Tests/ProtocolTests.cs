/*
 * Drives the protocol clients against local FTP, SFTP and proxy servers from LocalServer. It
 * checks file operations, a failed login, TLS downloads and server-to-server copies, proxy
 * routing, and the cancel and timeout handling of WaitTask. Each test first creates a TestFolder,
 * which gives it fresh Options and an empty site tree, so settings changed in one test do not
 * reach the next. Transfers run through the shared TransferManager by way of
 * TransferManagerTests.Reset and RunQueue, and the tests then read its success and failure lists.
 * FileOperations and Download are bodies shared by several tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FluentFTP;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Protocol;
using FTPRushCore.Protocol.FTP;
using FTPRushCore.Protocol.SFTP;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using Xunit;

namespace FTPRush.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Builds a plain FTP site on the loopback address with the user and password the local
        /// servers accept; tests vary only the password and the encryption mode.
        /// </summary>
        public static Server Site(int port, string password = "pass", FTPEnryptMode mode = FTPEnryptMode.None)
        {
            return new Server { Protocol = ServerProtocol.FTP, Host = "127.0.0.1", Port = port, Username = "user", Password = password, FTPEnryptMode = mode };
        }

        /// <summary>
        /// Creates, lists, renames, moves and deletes under root, which the client reaches as
        /// prefix.
        /// </summary>
        private static async Task FileOperations(AbstractClient client, string root, string prefix)
        {
            // A trailing slash marks a directory path; creating a/b/ also makes a, as the listing
            // of a/ below shows.
            await client.CreateDirectory(prefix + "a/b/");
            // The file is written straight into the server's root on disk, so the listing checks
            // what the client reads back rather than what it wrote.
            File.WriteAllText(root + "a/f.txt", "12345");
            var list = await client.ListDir(prefix + "a/");
            // Names are sorted before comparing, so the order the server lists them in does not
            // matter.
            Assert.Equal(new[] { "b", "f.txt" }, list.Select(i => i.Name).OrderBy(n => n));
            Assert.True(list.Single(i => i.Name == "b").Dir);
            // The size comes from the listing: "12345" is five bytes.
            Assert.Equal(5, list.Single(i => i.Name == "f.txt").Size);

            // RenameFile also moves between folders, so f.txt ends up inside b as g.txt.
            await client.RenameFile(prefix + "a/f.txt", prefix + "a/b/g.txt");
            // Renaming a folder keeps its contents, so g.txt is then found under c.
            await client.RenameFile(prefix + "a/b/", prefix + "a/c/");
            Assert.Equal("12345", File.ReadAllText(root + "a/c/g.txt"));
            File.WriteAllText(root + "a/h.txt", "");
            await client.DeleteFile(prefix + "a/h.txt");
            Assert.False(File.Exists(root + "a/h.txt"));

            // Folders are deleted with what they hold.
            await client.DeleteDir(prefix + "a/");
            Assert.False(Directory.Exists(root + "a"));
            // DirectoryExist answers false for a folder that is gone, while ListDir on a missing
            // folder throws RushDirectoryNotFoundException.
            Assert.False(await client.DirectoryExist(prefix + "a/"));
            await Assert.ThrowsAsync<RushDirectoryNotFoundException>(() => client.ListDir(prefix + "missing/"));
        }

        [Fact]
        public async Task FtpClientWorksOnFilesAndFolders()
        {
            // TestFolder resets Options, so it comes before the data mode is set; the other order
            // would lose the setting.
            new TestFolder();
            // Active data connections, where the other tests use passive ones.
            Options.Setting.FTPDataTransferMode = 2;
            using (var server = LocalServer.Ftp())
            {
                // CreateClient picks the client class from the site's protocol, and the cast
                // throws unless FTP gives an FTPService.
                var client = (FTPService)ProtocolHelper.CreateClient(Site(server.Port));
                await client.Login(Site(server.Port));
                // After login the working directory is the server's root.
                Assert.Equal("/", client.WorkingDir);
                await FileOperations(client, server.Root, "/");
                await client.Close();
                // Close drops the connection, so IsConnected turns false.
                Assert.False(client.IsConnected());
            }
        }

        [Fact]
        public async Task WrongPasswordEndsInTheLoginErrorAndIsLogged()
        {
            new TestFolder();
            using (var log = new LogRecorder())
            using (var server = LocalServer.Ftp())
            {
                var client = new FTPService();
                // A bare FTPService is used here, and FluentFTP's authentication exception reaches
                // the caller unwrapped.
                await Assert.ThrowsAsync<FtpAuthenticationException>(() => client.Login(Site(server.Port, "wrong")));
                // 530 is the FTP reply for a refused login; the entry is logged as a server
                // Response whose LogType names the host and port the client dialled.
                Assert.Contains(log.Lines, e => e.LogLevel == LogLevel.Response && e.LogMsg.StartsWith("530") && e.LogType.Contains("127.0.0.1:" + server.Port));
            }
        }

        /// <summary>
        /// A downloaded file arrives whole.
        /// </summary>
        private static void Download(Server site, string root)
        {
            // The local download folder is created first, since the target is a file inside it.
            var folder = LocalServer.TempPath("/");
            Directory.CreateDirectory(folder);
            // The length is checked exactly, so a transfer cut short shows up as fewer than 100000
            // bytes.
            File.WriteAllBytes(root + "d.bin", new byte[100000]);
            // Reset empties the manager's lists, so Single below counts only this download.
            TransferManagerTests.Reset();
            TransferManagerTests.RunQueue(new TransferItem { SourceServer = site, TargetServer = Server.Local, SourceName = "/d.bin", TargetName = folder + "d.bin", TransferType = TransferType.TransferFile });
            Assert.Single(TransferManager.Instance().GetSuccessfulItems());
            Assert.Equal(100000, new FileInfo(folder + "d.bin").Length);
        }

        [Fact]
        public void ExplicitTlsWithATrustedCertificateTransfersAndCopiesBetweenServers()
        {
            new TestFolder();
            // One certificate serves both servers; Trust returns a file path that makes it
            // trusted, and the finally block deletes that file so later tests do not trust it.
            var cert = LocalServer.MakeCertificate();
            var trusted = LocalServer.Trust(cert);
            try
            {
                using (var server = LocalServer.Ftp(cert))
                using (var other = LocalServer.Ftp(cert))
                {
                    // Explicit mode starts the control connection in plain text and then upgrades
                    // it to TLS.
                    var site = Site(server.Port, mode: FTPEnryptMode.Explicit);
                    Download(site, server.Root);
                    // Without SSL on FXP the two servers copy in clear.
                    Options.Setting.SSLOnFXP = false;
                    // Both ends are FTP servers, so this copies the file Download placed in
                    // server's root from server to server, and the result is read from the second
                    // server's root on disk.
                    TransferManagerTests.RunQueue(new TransferItem { SourceServer = site, TargetServer = Site(other.Port, mode: FTPEnryptMode.Explicit), SourceName = "/d.bin", TargetName = "/d.bin", TransferType = TransferType.TransferFile });
                    Assert.Equal(100000, new FileInfo(other.Root + "d.bin").Length);
                }
            }
            finally
            {
                File.Delete(trusted);
            }
        }

        /// <summary>
        /// Downloads through the options' default proxy, which the log names. The proxy carries
        /// only connections to the server's own port: with the proxy off for data connections they
        /// go straight to the server, and with it on the proxy refuses them.
        /// </summary>
        private static void DownloadThrough(ProxyType type, Func<int, LocalServer> startProxy)
        {
            using (var server = LocalServer.Ftp())
            using (var proxyServer = startProxy(server.Port))
            using (var log = new LogRecorder())
            {
                new TestFolder();
                Options.Setting.ByPassLocalAddress = false;
                // With no retries, the refused data connection in the second run ends at once as
                // one failed item.
                Options.Setting.ConnectionRetryNum = 0;
                var proxy = new Proxy { Name = type.ToString(), Host = "127.0.0.1", Port = proxyServer.Port, Type = type };
                Options.Setting.ProxyServers.Add(proxy);
                // Options index 1 picks the first listed proxy, here the only one because
                // TestFolder leaves the list empty, and site index 1 follows that default;
                // SettingsTests' proxy test traces the mapping.
                Options.Setting.ProxyServerIndex = 1;
                var site = Site(server.Port);
                site.ProxyServerIndex = 1;
                Options.Setting.ProxyOnData = false;
                Download(site, server.Root);
                // The log names the proxy in use as " : " followed by its Name.
                Assert.Contains(log.Lines, l => l.LogMsg.EndsWith(" : " + proxy.Name));

                Options.Setting.ProxyOnData = true;
                // The successful item from the first run stays in the manager, so this run is
                // judged by the failed list alone, which holds exactly the refused download.
                TransferManagerTests.RunQueue(new TransferItem { SourceServer = site, TargetServer = Server.Local, SourceName = "/d.bin", TargetName = LocalServer.TempPath(""), TransferType = TransferType.TransferFile });
                Assert.Single(TransferManager.Instance().GetFailedItems());
            }
        }

        [Fact]
        public void Socks5ProxyCarriesTheControlConnectionAndTheDataConnectionsWhenSet()
        {
            DownloadThrough(ProxyType.SOCKS5, LocalServer.Socks5);
        }

        [Fact]
        public void HttpProxyCarriesTheControlConnectionAndTheDataConnectionsWhenSet()
        {
            DownloadThrough(ProxyType.HTTP, LocalServer.Http);
        }

        [Fact]
        public async Task SftpGoesThroughTheSocks5AndTheHttpProxy()
        {
            using (var sftp = LocalServer.Sftp())
            {
                foreach (var type in new[] { ProxyType.SOCKS5, ProxyType.HTTP })
                {
                    // A new proxy is started for each type, each forwarding to the SFTP port.
                    using (var proxyServer = type == ProxyType.HTTP ? LocalServer.Http(sftp.Port) : LocalServer.Socks5(sftp.Port))
                    using (var log = new LogRecorder())
                    {
                        // TestFolder inside the loop clears the proxy list, so index 1 is always
                        // this pass's proxy.
                        new TestFolder();
                        Options.Setting.ByPassLocalAddress = false;
                        Options.Setting.ProxyServers.Add(new Proxy { Name = type.ToString(), Host = "127.0.0.1", Port = proxyServer.Port, Type = type });
                        Options.Setting.ProxyServerIndex = 1;
                        var client = new SFTPService();
                        await client.Login(new Server { Protocol = ServerProtocol.SFTP, Host = "127.0.0.1", Port = sftp.Port, Username = "user", Password = "pass", ProxyServerIndex = 1 });
                        // The SFTP root starts empty, so an empty listing shows that the session
                        // works through the proxy.
                        Assert.Empty(await client.ListDir("/"));
                        Assert.Contains(log.Lines, l => l.LogMsg.EndsWith(" : " + type));
                        await client.Close();
                    }
                }
            }
        }

        private class Probe : LocalService
        {
            /// <summary>
            /// Probe only opens LocalService's protected WaitTask to the test.
            /// </summary>
            public Task<int> Wait(Func<Task<int>> f, int timeout) => WaitTask(f, timeout);
        }

        [Fact]
        public async Task WaitTaskEndsOnCancelOnTimeOutAndPassesErrorsOn()
        {
            new TestFolder();
            var probe = new Probe();
            // A timeout of -1 lets the wait run until it is cancelled.
            var cancelled = probe.Wait(() => Task.Delay(5000).ContinueWith(t => 1), -1);
            // Cancel ends the pending wait with RushCancelException instead of the task's result.
            probe.Cancel();
            await Assert.ThrowsAsync<RushCancelException>(() => cancelled);
            // With 100 ms against a task that takes 5 s, the wait gives up with TimeoutException.
            await Assert.ThrowsAsync<TimeoutException>(() => probe.Wait(() => Task.Delay(5000).ContinueWith(t => 1), 100));
            // An exception thrown by the task passes through unchanged, not wrapped.
            await Assert.ThrowsAsync<FileNotFoundException>(() => probe.Wait(() => throw new FileNotFoundException(), 0));
            // After a cancel the client works again.
            Assert.Equal(2, await probe.Wait(() => Task.FromResult(2), 0));
        }
    }
}
