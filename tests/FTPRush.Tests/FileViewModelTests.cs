/*
 * These tests drive FileViewModel directly, with no window, against a fresh TestFolder on disk and
 * against FTP and SFTP servers that LocalServer starts on 127.0.0.1. Every test builds a local
 * pane with LocalPane, which initializes Rush, logs in to Server.Local and enters a subfolder.
 * Assertions then read the listing through Names, along with CurrentDir, RecentDirs, IsConnected
 * and IsActioning. Transfer tests take the shared manager from TransferManagerTests.Reset. They
 * queue work with TransferFile or TraverseDir and poll WaitUntil until enough items have
 * succeeded. Filters and sites go into the shared Options.Setting, SiteManager and Server.Local
 * objects, so whatever a test adds stays visible to later code unless it is cleared.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.ViewModels;
using Xunit;

namespace FTPRush.Tests
{
    public class FileViewModelTests
    {
        /// <summary>
        /// A local pane logged in as the program does, shown a fresh folder on disk.
        /// </summary>
        private static async Task<FileViewModel> LocalPane(TestFolder folder, string dir)
        {
            // Initialize runs before any pane is built, and it runs on every call, so each test
            // starts with the same OS and program type.
            Rush.Initialize(DeviceOS.Linux, ProgramType.FreeMobile);
            Directory.CreateDirectory(folder.Folder + dir);
            var pane = new FileViewModel(true, true);
            await pane.Login(Server.Local);
            // ChangeDir takes the absolute path and loads the listing, so Items is filled by the
            // time the pane is returned.
            await pane.ChangeDir(folder.Folder + dir);
            return pane;
        }

        private static string[] Names(FileViewModel pane)
        {
            // Names keep the order the pane shows, with the ".." parent entry included.
            return pane.Items.Select(item => item.Name).ToArray();
        }

        [Fact]
        public async Task LocalPaneBrowsesTheDisk()
        {
            var folder = new TestFolder();
            Directory.CreateDirectory(folder.Folder + "disk/sub");
            File.WriteAllText(folder.Folder + "disk/sub/a.txt", "a");
            var pane = await LocalPane(folder, "disk");

            Assert.True(pane.IsConnected);
            // The starting folder is compared through Rush.FormatDir. Later changes show the
            // formatted form directly, for example folder.Folder + "disk/sub/" with a trailing
            // slash.
            Assert.Equal(Rush.FormatDir(folder.Folder + "disk"), pane.CurrentDir);
            // The listing is one level deep: a.txt inside sub is not listed, and ".." comes first.
            Assert.Equal(new[] { "..", "sub" }, Names(pane));

            // A bare name is resolved against CurrentDir.
            await pane.ChangeDir("sub");
            Assert.Equal(folder.Folder + "disk/sub/", pane.CurrentDir);
            Assert.Equal(new[] { "..", "a.txt" }, Names(pane));

            await pane.ChangeDir("..");
            Assert.Equal(folder.Folder + "disk/", pane.CurrentDir);
            // ChangeDir_CheckFirst returns false for a folder that does not exist and leaves
            // CurrentDir where it was.
            Assert.False(await pane.ChangeDir_CheckFirst("missing"));
            Assert.Equal(folder.Folder + "disk/", pane.CurrentDir);
            // Skip(1) ignores the first entry. The rest holds disk/ and then disk/sub/ once each,
            // even though disk/ was entered twice, and the failed change added nothing.
            Assert.Equal(new[] { folder.Folder + "disk/", folder.Folder + "disk/sub/" }, pane.RecentDirs.Skip(1));

            await pane.ChangeDir("/");
            Assert.Equal("/", pane.CurrentDir);
            // At the root "/" no ".." entry is listed.
            Assert.DoesNotContain("..", Names(pane));
        }

        [Fact]
        public async Task LocalPaneCreatesRenamesMovesAndDeletes()
        {
            var folder = new TestFolder();
            var pane = await LocalPane(folder, "ops");
            var dir = folder.Folder + "ops/";
            File.WriteAllText(dir + "f.txt", "f");

            // CreateDirectory accepts a trailing slash. The rename and delete calls that follow
            // update Items without an explicit Refresh.
            await pane.CreateDirectory("d/");
            Assert.True(Directory.Exists(dir + "d"));
            await pane.RenameDir("d", "e");
            await pane.RenameFile("f.txt", "g.txt");
            Assert.Equal(new[] { "..", "e", "g.txt" }, Names(pane));

            // Renaming to a path inside a subfolder moves the file there.
            await pane.RenameFile("g.txt", "e/g.txt");
            Assert.True(File.Exists(dir + "e/g.txt"));
            // DeleteDir removes "e" even though it still holds g.txt.
            await pane.DeleteDir("e");
            Assert.False(Directory.Exists(dir + "e"));
            Assert.Equal(new[] { ".." }, Names(pane));

            File.WriteAllText(dir + "h.txt", "h");
            // h.txt was written behind the pane's back, so Refresh is needed before the pane acts
            // on it.
            await pane.Refresh();
            // DeleteFile takes an absolute path here, and a bare name below.
            await pane.DeleteFile(dir + "h.txt");
            Assert.False(File.Exists(dir + "h.txt"));

            // A failing action is logged and leaves the pane usable.
            var log = new List<string>();
            // The handler is attached only around the failing call and removed right after, so the
            // list holds just the lines from that call.
            System.EventHandler<LogEventArgs> handler = (s, e) => log.Add(e.LogMsg);
            Rush.logevent += handler;
            await pane.DeleteFile("missing.txt");
            Rush.logevent -= handler;
            Assert.Contains(log, line => line.Contains("missing.txt"));
            // IsActioning is cleared again even though the delete failed.
            Assert.False(pane.IsActioning);
            Assert.True(pane.IsConnected);
        }

        [Fact]
        public async Task SortFlipsOnTheSameColumnAndKeepsParentAndFoldersFirst()
        {
            var folder = new TestFolder();
            var pane = await LocalPane(folder, "sort");
            var dir = folder.Folder + "sort/";
            Directory.CreateDirectory(dir + "b");
            Directory.CreateDirectory(dir + "y");
            File.WriteAllText(dir + "a.txt", "12345");
            File.WriteAllText(dir + "z.txt", "1");
            await pane.Refresh();
            // Default order: ".." first, then folders, then files, each group ascending by name.
            Assert.Equal(new[] { "..", "b", "y", "a.txt", "z.txt" }, Names(pane));

            // The first sort on a new column is ascending. z.txt (1 byte) comes before a.txt (5
            // bytes), and folders stay ahead of files.
            pane.ReSortFileList(SortBy.BySize);
            Assert.Equal(SortOrder.Ascending, pane.SortType.sortOder);
            Assert.Equal(new[] { "..", "b", "y", "z.txt", "a.txt" }, Names(pane));

            // The same column again flips the order to descending. Files become a.txt (5) then
            // z.txt (1), the folders become y then b, and ".." stays first.
            pane.ReSortFileList(SortBy.BySize);
            Assert.Equal(SortOrder.Descending, pane.SortType.sortOder);
            Assert.Equal(new[] { "..", "y", "b", "a.txt", "z.txt" }, Names(pane));

            // Another column keeps the order; a new listing keeps the sort.
            pane.ReSortFileList(SortBy.ByName);
            // Sorting by name while the order is still descending gives y, b and then z.txt,
            // a.txt. The refreshed listing comes back in that same order.
            await pane.Refresh();
            Assert.Equal(new[] { "..", "y", "b", "z.txt", "a.txt" }, Names(pane));
        }

        [Fact]
        public async Task FileFiltersTakeTheSiteFirstThenTheGlobalOnes()
        {
            var folder = new TestFolder();
            var pane = await LocalPane(folder, "filters");
            // The site mask "*.log" and the global "*.LOG" differ only in case, which shows which
            // source is tried first.
            var site = new RushFileFilter { Mask = "*.log", Color = 1 };
            var global = new RushFileFilter { Mask = "*.LOG", Color = 2 };
            var regex = new RushFileFilter { Mask = @"^report-\d+\.csv$", Color = 3 };
            // Global filters go into the shared Options.Setting and are not removed by this test.
            Options.Setting.FileFilters.AddRange(new[] { global, regex });
            Server.Local.FileFilters.Add(site);
            try
            {
                // The site filter wins over a global filter that matches the same name.
                Assert.Same(site, pane.GetFileFilter("app.log", false));
                // The regular-expression mask matches "REPORT-12.csv" despite the case difference.
                Assert.Same(regex, pane.GetFileFilter("REPORT-12.csv", false));
                // "report-x.csv" has no digits where the pattern requires them, and no other
                // filter matches, so the result is null.
                Assert.Null(pane.GetFileFilter("report-x.csv", false));
                // With the second argument true, no filter is returned even for a name that
                // matches.
                Assert.Null(pane.GetFileFilter("app.log", true));
            }
            finally
            {
                // Server.Local is shared with every other test, so its site filters are cleared
                // even if an assertion fails.
                Server.Local.FileFilters.Clear();
            }
            // With no site filter left, the global "*.LOG" now matches "app.log", so masks ignore
            // case.
            Assert.Same(global, pane.GetFileFilter("app.log", false));
        }
        [Fact]
        public async Task RemotePaneBrowsesAnFtpServerTransfersBothWaysAndLosesItsConnection()
        {
            var folder = new TestFolder();
            var manager = TransferManagerTests.Reset();
            var local = await LocalPane(folder, "local");
            Directory.CreateDirectory(folder.Folder + "local/up/deep");
            Directory.CreateDirectory(folder.Folder + "local/up/empty");
            File.WriteAllText(folder.Folder + "local/up/deep/local.txt", "from local");
            // Refresh makes the local pane list up/ before TraverseDir walks it.
            await local.Refresh();

            using (var ftp = LocalServer.Ftp())
            {
                Directory.CreateDirectory(ftp.Root + "pub");
                File.WriteAllText(ftp.Root + "pub/remote.txt", "from server");
                // DefaultRemotePath makes the login land in /pub/. IncludeGlobalFileFilter set to
                // false keeps the global *.log filter from applying, which is checked further
                // down.
                var server = new Server { Protocol = ServerProtocol.FTP, Host = "127.0.0.1", Port = ftp.Port, Username = "user", Password = "pass", DefaultRemotePath = "/pub", IncludeGlobalFileFilter = false };
                server.FileFilters.Add(new RushFileFilter { Mask = "*.txt", Color = 5 });
                Options.Setting.FileFilters.Add(new RushFileFilter { Mask = "*.log", Color = 6 });
                // Registering the server as the site "test" is what lets the login be recorded as
                // "Sites/test" in LastConnectServerNameList.
                SiteManager.SiteSetting.SitesItem.Children.Add(new SiteItem { Name = "test", Server = server });
                var remote = new FileViewModel(false, false);
                var connected = new List<bool>();
                // ConnectEvent adds true on each connect and false on each disconnect.
                remote.ConnectEvent += (s, e) => connected.Add(e);

                await remote.Login(server);
                Assert.Equal("/pub/", remote.CurrentDir);
                Assert.Equal(new[] { "..", "remote.txt" }, Names(remote));
                Assert.Equal("Sites/test", Options.Setting.LastConnectServerNameList.Last());
                Assert.Equal(5, remote.GetFileFilter("a.txt", false).Color);
                Assert.Null(remote.GetFileFilter("a.log", false));

                // TransferFile only queues the copy of remote.txt into the local pane's folder;
                // the manager carries it out later.
                remote.TransferFile("remote.txt", local, null, false);
                // The up/ tree, including its empty folder, is queued into the remote pane's
                // current folder /pub/.
                await local.TraverseDir(new List<string> { "up/" }, remote, null, false);
                // The test waits for three successful items. The checks that follow see both files
                // and the empty folder arrive.
                TransferManagerTests.WaitUntil(() => manager.GetSuccessfulItems().Count == 3);
                Assert.Equal("from server", File.ReadAllText(local.CurrentDir + "remote.txt"));
                Assert.Equal("from local", File.ReadAllText(ftp.Root + "pub/up/deep/local.txt"));
                Assert.True(Directory.Exists(ftp.Root + "pub/up/empty"));

                await remote.ChangeDir("..");
                Assert.Equal("/", remote.CurrentDir);
                // At the server root there is no ".." entry, only pub.
                Assert.Equal(new[] { "pub" }, Names(remote));
                await remote.Close();
                Assert.False(remote.IsConnected);
                // Close also clears Server, not just the connection.
                Assert.Null(remote.Server);

                // A connection lost under an action is reported like a close.
                await remote.Login(server);
                // The server is disposed under a live login, so the next Refresh fails mid-action.
                ftp.Dispose();
                await remote.Refresh();
                Assert.False(remote.IsConnected);
                Assert.False(remote.IsActioning);
                // The events run: first login, Close, second login, lost connection.
                Assert.Equal(new[] { true, false, true, false }, connected);
            }
        }

        [Fact]
        public async Task SftpPaneBrowsesTransfersBothWaysResumesAndRefusesAWrongPassword()
        {
            var folder = new TestFolder();
            var manager = TransferManagerTests.Reset();
            var local = await LocalPane(folder, "local");
            // This is 300000 bytes of a repeating pattern, so a resumed copy can be compared byte
            // for byte.
            var data = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(local.CurrentDir + "up.bin", data);
            // The local down.bin holds the first 100000 bytes, and the server's up.bin further
            // down holds the first 120000. Each is a partial target for the transfer in the
            // opposite direction.
            File.WriteAllBytes(local.CurrentDir + "down.bin", data.Take(100000).ToArray());

            using (var sftp = LocalServer.Sftp())
            using (var log = new LogRecorder())
            {
                Directory.CreateDirectory(sftp.Root + "pub/sub");
                File.WriteAllBytes(sftp.Root + "pub/down.bin", data);
                File.WriteAllBytes(sftp.Root + "pub/up.bin", data.Take(120000).ToArray());
                var server = new Server { Protocol = ServerProtocol.SFTP, Host = "127.0.0.1", Port = sftp.Port, Username = "user", Password = "wrong" };
                var remote = new FileViewModel(false, false);

                await remote.Login(server);
                // A wrong password does not throw; the pane stays disconnected and logs an error.
                Assert.False(remote.IsConnected);
                Assert.Contains(log.Lines, l => l.LogLevel == LogLevel.Error);

                server.Password = "pass";
                await remote.Login(server);
                // With no DefaultRemotePath set, the SFTP login lands at the root.
                Assert.Equal("/", remote.CurrentDir);
                await remote.ChangeDir("pub");
                // Folders come before files, each group by name, just as in the local listing.
                Assert.Equal(new[] { "..", "sub", "down.bin", "up.bin" }, Names(remote));
                Assert.False(await remote.ChangeDir_CheckFirst("missing"));

                // Partial targets are resumed: only the rest is sent.
                remote.TransferFile("down.bin", local, null, false);
                local.TransferFile("up.bin", remote, null, false);
                TransferManagerTests.WaitUntil(() => manager.GetSuccessfulItems().Count == 2);
                Assert.Equal(data, File.ReadAllBytes(local.CurrentDir + "down.bin"));
                Assert.Equal(data, File.ReadAllBytes(sftp.Root + "pub/up.bin"));
                // RealTransfered counts only the bytes sent after resuming. up.bin: 300000 −
                // 120000 = 180000. down.bin: 300000 − 100000 = 200000. The server-side target
                // "/pub/up.bin" has the shorter path, so it is sorted first.
                Assert.Equal(new long[] { 180000, 200000 }, manager.GetSuccessfulItems().OrderBy(i => i.TargetName.Length).Select(i => i.RealTransfered));

                // One call creates both nested levels.
                await remote.CreateDirectory("new/deep/");
                await remote.RenameFile("up.bin", "new/up2.bin");
                // DeleteDir removes "new" together with up2.bin inside it.
                await remote.DeleteDir("new");
                Assert.Equal(new[] { "..", "sub", "down.bin" }, Names(remote));
                await remote.Close();
                Assert.False(remote.IsConnected);
            }
        }
    }
}
