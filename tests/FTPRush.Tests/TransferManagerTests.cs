using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using Xunit;

namespace FTPRush.Tests
{
    public class TransferManagerTests
    {
        /// <summary>
        /// Answers the transfer questions as a test sets them, and notes the relisted folders.
        /// </summary>
        public class Gui : IGuiHelper
        {
            /// <summary>
            /// Each question takes the next answer in order, so a test must enqueue one answer per
            /// question it expects; an empty queue throws.
            /// </summary>
            public Queue<AskRet> Answers { get; } = new Queue<AskRet>();
            public int Asked { get; private set; }
            public string NewName { get; set; }
            /// <summary>
            /// Locked because relists can arrive from transfer threads while the test thread reads
            /// the list.
            /// </summary>
            public List<string> Relisted { get; } = new List<string>();

            public void ResetFileList(string dir, Server serverItem)
            {
                lock (Relisted)
                {
                    Relisted.Add(dir);
                }
            }

            public Task<AskRet> AskFileExistAction(RushFileInfo source, RushFileInfo target)
            {
                Asked++;
                return Task.FromResult(Answers.Dequeue());
            }

            public string GetNewFileName(string oldname) => NewName;
            public void ShowToast(string msg) { }
            public void Quit() { }
            public int ColorFromRGB(int r, int g, int b) => 0;
            public void ResizeImage(string filepath, float width, float height, RushFileInfo item) { }
            public Task ConnectServer(Server serverItem) => Task.CompletedTask;
            public Task<Tuple<string, string>> AskPassWord(Server server) => null;
            public void ReportError(string msg) { }
        }

        /// <summary>
        /// Empties the manager's lists and choices, and runs it without a UI thread.
        /// </summary>
        public static TransferManager Reset(Gui gui = null)
        {
            // With no context, the manager's callbacks run on pool threads, so the polling test
            // thread does not block them.
            SynchronizationContext.SetSynchronizationContext(null);
            Rush.GuiHelperImplementation = gui ?? new Gui();
            var manager = TransferManager.Instance();
            manager.StopProcess();
            // Stopping is not immediate; the lists are cleared only after the running transfers
            // have ended, so a late transfer cannot add to them.
            WaitUntil(() => manager.GetActiveTransfer() == 0);
            // A screen test that drove the queue from the UI thread left the manager on that
            // thread's context; these tests drive it from their own.
            typeof(TransferManager).GetField("_context", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, null);
            foreach (var list in new[] { manager.GetQueueItems(), manager.GetSuccessfulItems(), manager.GetFailedItems(), manager.GetSkippedItems() })
            {
                list.Clear();
            }
            // Sets all three directions back to following the configured rules, so an Ask, Rename
            // or Overwrite choice from an earlier test does not carry over.
            manager.ServerToLocalAction = manager.LocalToServerAction = manager.ServerToServerAction = TargetExist.Setting;
            return manager;
        }

        /// <summary>
        /// Polls every 50 ms and fails the test once 60 seconds pass, so a stuck queue ends the run
        /// instead of hanging it.
        /// </summary>
        internal static void WaitUntil(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < 60, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Queues the items and processes the queue until it is empty.
        /// </summary>
        internal static void RunQueue(params TransferItem[] items)
        {
            var manager = TransferManager.Instance();
            foreach (var item in items)
            {
                manager.AddItem(item);
            }
            // Called with no items, it resumes whatever is already queued, as the stop test does.
            manager.StartProcess();
            WaitUntil(() => !manager.IsActive && !manager.HasQueueItem);
        }

        private static TransferItem Item(Server source, string sourceName, Server target, string targetName, TransferType type = TransferType.TransferFile)
        {
            return new TransferItem { SourceServer = source, SourceName = sourceName, TargetServer = target, TargetName = targetName, TransferType = type };
        }

        [Fact]
        public void QueueDownloadsUploadsAndCopiesBetweenServersWithResume()
        {
            var folder = new TestFolder().Folder;
            var gui = new Gui();
            var manager = Reset(gui);
            // Multiplying by 7 varies the bytes, so a resume at a wrong offset would not match the
            // expected content.
            var data = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
            using (var log = new LogRecorder())
            using (var a = LocalServer.Ftp())
            using (var b = LocalServer.Ftp())
            {
                var siteA = ProtocolTests.Site(a.Port);
                var siteB = ProtocolTests.Site(b.Port);
                File.WriteAllBytes(a.Root + "big.bin", data);
                // The local copy holds the first 100000 of 300000 bytes, so resuming should fetch
                // only the remaining 200000.
                File.WriteAllBytes(folder + "big.bin", data.Take(100000).ToArray());
                File.WriteAllBytes(folder + "up.bin", data);
                Directory.CreateDirectory(a.Root + "up");
                // The server copy holds 120000 bytes, so the upload should send only 300000 -
                // 120000 = 180000.
                File.WriteAllBytes(a.Root + "up/up.bin", data.Take(120000).ToArray());
                Directory.CreateDirectory(folder + "tree/sub");
                File.WriteAllText(folder + "tree/sub/t.txt", "tree");
                long downloaded = manager.Local_Server_Size;
                int uploads = manager.Server_Local_File;

                // Five items in one run: a download, an upload, a copy between the two servers, a
                // whole folder and a single file whose target folders do not exist yet.
                RunQueue(Item(siteA, "/big.bin", Server.Local, folder + "big.bin"),
                    Item(Server.Local, folder + "up.bin", siteA, "/up/up.bin"),
                    Item(siteA, "/big.bin", siteB, "/fxp/big.bin"),
                    Item(Server.Local, folder + "tree", siteA, "/tree", TransferType.TransferDir),
                    Item(Server.Local, folder + "tree/sub/t.txt", siteA, "/files/sub/t.txt"));

                // Partial targets are resumed by the default rules: only the rest is sent.
                Assert.Equal(data, File.ReadAllBytes(folder + "big.bin"));
                Assert.Equal(200000, manager.GetSuccessfulItems().Single(i => i.TargetName == folder + "big.bin").RealTransfered);
                Assert.Equal(data, File.ReadAllBytes(a.Root + "up/up.bin"));
                Assert.Equal(180000, manager.GetSuccessfulItems().Single(i => i.TargetName == "/up/up.bin").RealTransfered);
                Assert.Equal(data, File.ReadAllBytes(b.Root + "fxp/big.bin"));
                Assert.Equal("tree", File.ReadAllText(a.Root + "tree/sub/t.txt"));
                // The 200000 resumed bytes of the download show up in Local_Server_Size.
                Assert.Equal(200000, manager.Local_Server_Size - downloaded);
                // Three files go from the disk to siteA: up.bin, the folder's t.txt and the lone
                // t.txt; the server-to-server copy is not counted here.
                Assert.Equal(3, manager.Server_Local_File - uploads);
                // A PORT command in the log shows that an active-mode data connection was used.
                Assert.Contains(log.Lines, l => l.LogLevel == LogLevel.Command && l.LogMsg.StartsWith("PORT"));
                Assert.Contains(folder, gui.Relisted);
                Assert.Contains("/up/", gui.Relisted);
                // A folder's file, queued alone as the panes queue them, relists the folders above it.
                Assert.Contains("/files/", gui.Relisted);
                Assert.Empty(manager.GetFailedItems());

                // Without direct FXP the file goes through this machine.
                Options.Setting.DirectFXP = false;
                // The piped copy counts all 300000 bytes in Server_Server_Size because nothing is
                // resumed at /piped.bin.
                long piped = manager.Server_Server_Size;
                RunQueue(Item(siteA, "/big.bin", siteB, "/piped.bin"));
                Assert.Equal(data, File.ReadAllBytes(b.Root + "piped.bin"));
                Assert.Equal(300000, manager.Server_Server_Size - piped);
            }
        }

        [Fact]
        public void ExistRulesAndAnswersPickSkipOverwriteRenameOrAlways()
        {
            var folder = new TestFolder().Folder;
            var gui = new Gui();
            var manager = Reset(gui);
            // With one transfer at a time, items are handled in queue order, so the Gui's answers
            // match the items they are meant for.
            Options.Setting.TransferMaxNum = 1;
            Directory.CreateDirectory(folder + "t");
            foreach (var name in new[] { "a", "b", "c", "d" })
            {
                // Each source holds four bytes, such as "aaaa"; t/a also holds four, while t/b
                // holds six, so only a is the same size as its target.
                File.WriteAllText(folder + name, name + name + name + name);
            }
            File.WriteAllText(folder + "t/a", "AAAA");
            File.WriteAllText(folder + "t/b", "BBBBBB");
            // A server with no host is the local disk; this one brings its own rules.
            var site = new Server { OverwriteGlobalFileExistRules = true };
            // The site's rule (skip same-size targets) wins over the global rule (overwrite them)
            // because OverwriteGlobalFileExistRules is set.
            site.TargetExistRules[0].TargetIsSame = TargetExist.Skip;
            Options.Setting.TransferRules[0].TargetIsSame = TargetExist.Overwrite;

            RunQueue(Item(site, folder + "a", Server.Local, folder + "t/a"), Item(site, folder + "b", Server.Local, folder + "t/b"));
            Assert.Equal("AAAA", File.ReadAllText(folder + "t/a"));
            Assert.Equal(Options.Lang[L.SIZE_EQUAL_SKIP], manager.GetSkippedItems().Single().Message);
            // b is overwritten because its size differs from the target's, so the "same" rule does
            // not apply.
            Assert.Equal("bbbb", File.ReadAllText(folder + "t/b"));

            manager.ServerToLocalAction = TargetExist.Rename;
            // Rename writes the download under the name the Gui returns and leaves the existing
            // target untouched.
            gui.NewName = "a2";
            RunQueue(Item(site, folder + "a", Server.Local, folder + "t/a"));
            Assert.Equal("aaaa", File.ReadAllText(folder + "t/a2"));
            Assert.Equal("AAAA", File.ReadAllText(folder + "t/a"));

            // One question at a time; an "always" answer is kept for the rest of the queue.
            manager.ServerToLocalAction = TargetExist.Ask;
            var changed = new List<string>();
            manager.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            gui.Answers.Enqueue(new AskRet { TaskExist = TargetExist.Skip });
            // a is asked and skipped, and b is asked and overwritten with Always set; c is then
            // overwritten without asking, so Asked ends at 2.
            gui.Answers.Enqueue(new AskRet { TaskExist = TargetExist.Overwrite, Always = true });
            File.WriteAllText(folder + "t/c", "C");
            RunQueue(Item(site, folder + "a", Server.Local, folder + "t/a"), Item(site, folder + "b", Server.Local, folder + "t/b"), Item(site, folder + "c", Server.Local, folder + "t/c"));
            Assert.Equal(2, gui.Asked);
            Assert.Equal("AAAA", File.ReadAllText(folder + "t/a"));
            Assert.Equal(Options.Lang[L.USER_CHOOSE_SKIP], manager.GetSkippedItems().Last().Message);
            Assert.Equal("cccc", File.ReadAllText(folder + "t/c"));
            // An "always" answer is stored as the direction's action, and the change is announced
            // through PropertyChanged.
            Assert.Equal(TargetExist.Overwrite, manager.ServerToLocalAction);
            Assert.Contains(nameof(TransferManager.ServerToLocalAction), changed);
        }

        [Fact]
        public void FailedItemIsTriedAgainThenListedWithItsReason()
        {
            var folder = new TestFolder().Folder;
            var manager = Reset();
            // Two retries plus the first try give the three error lines checked below; a delay of
            // zero keeps the retries from waiting.
            Options.Setting.ConnectionRetryNum = 2;
            Options.Setting.ConnectionDelay = 0;
            using (var log = new LogRecorder())
            {
                RunQueue(Item(Server.Local, folder + "missing", Server.Local, folder + "copy"));
                Assert.Equal(3, log.Lines.Count(l => l.LogLevel == LogLevel.Error && l.LogMsg.Contains(folder + "missing")));
            }
            // After the last try, the item goes to the failed list with the not-found message as
            // its reason.
            Assert.StartsWith(Options.Lang[L.NOT_FOUND], manager.GetFailedItems().Single().Message);
        }

        [Fact]
        public void StopLeavesTheItemQueuedAndTheSpeedKeepsToTheLimit()
        {
            var folder = new TestFolder().Folder;
            var manager = Reset();
            Options.Setting.ServerToLocalSpeedLimit = 200;
            // The small buffer makes the copy run in many small steps, so the limiter can act
            // during the measurement.
            Options.Setting.DefaultTransferBuffer = 32;
            // Two million bytes at the limit take several seconds, so the copy is still running
            // when the speed is sampled and when it is stopped.
            File.WriteAllBytes(folder + "src", new byte[2000000]);
            var item = Item(Server.Local, folder + "src", Server.Local, folder + "dst");
            manager.AddItem(item);
            manager.StartProcess();
            WaitUntil(() => item.Transfered > 0);
            // Speed is measured between two refreshes 1.5 s apart; the test allows 100 to 300 KiB
            // per second.
            manager.RefreshSpeed();
            Thread.Sleep(1500);
            manager.RefreshSpeed();
            Assert.InRange(manager.Local_Server_Speed, 100 * 1024, 300 * 1024);

            manager.StopProcess();
            WaitUntil(() => manager.GetActiveTransfer() == 0);
            Assert.False(manager.IsActive);
            // The interrupted item goes back to Queue instead of moving to the failed or skipped
            // list.
            Assert.Equal(TransferState.Queue, manager.GetQueueItems().Single().TransferState);

            // Even where the choice is to overwrite, a stopped item goes on from where it was.
            Options.Setting.ServerToLocalSpeedLimit = 0;
            manager.ServerToLocalAction = TargetExist.Overwrite;
            RunQueue();
            Assert.Equal(2000000, new FileInfo(folder + "dst").Length);
            // Fewer bytes than the whole file were sent, which shows the copy continued from the
            // partial target instead of starting over.
            Assert.InRange(manager.GetSuccessfulItems().Single().RealTransfered, 1, 1999999);
        }

        [Fact]
        public void QueueExportsAndImportsBackWithItsServers()
        {
            var folder = new TestFolder().Folder;
            var manager = Reset();
            // Port 12100 is only written to the file and read back; nothing connects to it.
            manager.AddItem(Item(ProtocolTests.Site(12100), "/a", Server.Local, folder + "a"));
            manager.ExportQueue(folder + "queue.json");
            manager.GetQueueItems().Clear();

            manager.ImportQueue(folder + "queue.json");
            var item = manager.GetQueueItems().Single();
            Assert.Equal("pass", item.SourceServer.Password);
            Assert.Equal(12100, item.SourceServer.Port);
            // The local server comes back as the same Server.Local instance, not as a copy.
            Assert.Same(Server.Local, item.TargetServer);
            Assert.Equal(folder + "a", item.TargetName);
            Assert.Equal(TransferState.Queue, item.TransferState);
        }
    }
}
