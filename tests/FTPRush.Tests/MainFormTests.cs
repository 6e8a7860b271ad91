/*
 * These tests drive the main window as a user would: quick connect, the reconnect menu, tabs and
 * their context menu, the log and transfer panes, the saved window size, the language menu, Help
 * and About, and the queue menus. Each test first creates a TestFolder; the settings file
 * desktop_setting.json is written under its folder. Controls are touched only inside UI.Run. Modal
 * dialogs are handled by callbacks queued with UI.After before the action that opens them.
 * External programs such as xdg-open and the browser are replaced by putting stub folders at the
 * front of PATH, which is restored in finally. Dispose closes the main form after every test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Protocol;
using FTPRushCore.Settings;
using FTPRushDesktop;
using FTPRushDesktop.Settings;
using Xunit;

namespace FTPRush.Tests
{
    public class MainFormTests : IDisposable
    {
        public void Dispose()
        {
            UI.CloseMainForm();
        }

        [Fact]
        public void QuickConnectRefusesAnEmptyHost()
        {
            // The TestFolder is created only for the effects of its constructor, and the instance
            // is not used.
            new TestFolder();
            UI.Run(() =>
            {
                var main = UI.MainForm();
                // LastMessage is reset so that only a message raised by this click is seen.
                UI.LastMessage = null;
                UI.Find<Button>(main, b => b.ToolTip == Options.Lang[L.Quickconnect]).PerformClick();
            });
            Assert.Equal(Options.Lang[L.HostEmpty], UI.LastMessage);
            // A refused quick connect adds nothing to the quick-connect history.
            Assert.Empty(SiteManager.SiteSetting.QuickConnectItem.Children);
        }

        /// <summary>
        /// A site of the site manager on that FTP server.
        /// </summary>
        internal static Server Site(string name, LocalServer ftp)
        {
            var server = new Server { Protocol = ServerProtocol.FTP, Host = "127.0.0.1", Port = ftp.Port, Username = "user", Password = "pass" };
            // Adding the site to SitesItem makes it known as "Sites/" plus its name, the form
            // LastConnectServerNameList uses.
            SiteManager.SiteSetting.SitesItem.Children.Add(new SiteItem { Name = name, Server = server });
            return server;
        }

        [Fact]
        public void QuickConnectLogsInTheFreePanesAndTheTabNamesBothServers()
        {
            new TestFolder();
            using (var ftp = LocalServer.Ftp())
            {
                // An entry seen before with explicit TLS takes the plain FTP the toolbar shows.
                var seen = new Server { Protocol = ServerProtocol.FTP, Host = "127.0.0.1", Port = ftp.Port, Username = "user", FTPEnryptMode = FTPEnryptMode.Explicit };
                // The entry is named after its DisplayText, so the quick connect below matches it
                // instead of adding a new one.
                SiteManager.SiteSetting.QuickConnectItem.Children.Add(new SiteItem { Name = seen.DisplayText, Server = seen });
                var main = UI.Run(() => UI.MainForm());
                var view = UI.Run(() =>
                {
                    UI.Find<TextBox>(main).Text = "127.0.0.1";
                    // Once the host box is filled, the first empty text box is taken as the user
                    // field.
                    UI.Find<TextBox>(main, t => t.Text == "").Text = "user";
                    UI.Find<PasswordBox>(main).Text = "pass";
                    UI.Find<NumericStepper>(main).Value = ftp.Port;
                    UI.Find<Button>(main, b => b.ToolTip == Options.Lang[L.Quickconnect]).PerformClick();
                    return main.GetActiveMiddleView();
                });
                // The matched history entry is switched to no encryption, matching the plain FTP
                // the toolbar selects.
                Assert.Equal(FTPEnryptMode.None, seen.FTPEnryptMode);
                TransferManagerTests.WaitUntil(() => UI.Run(() => view.GetFirstView().GetRemoteViewModel().IsConnected));
                // A second click logs in the other pane, because the first one is already
                // connected.
                UI.Run(() => UI.Find<Button>(main, b => b.ToolTip == Options.Lang[L.Quickconnect]).PerformClick());
                TransferManagerTests.WaitUntil(() => UI.Run(() => view.GetSecondView().GetRemoteViewModel().IsConnected));

                var name = "user@127.0.0.1:" + ftp.Port;
                Assert.Equal(name + " ⇄ " + name, UI.Run(() => main.tabControl.Pages.Single().Text));
                // The history still holds one entry, renamed to the user@host:port form.
                Assert.Equal(name, SiteManager.SiteSetting.QuickConnectItem.Children.Single().Name);
            }
        }

        [Fact]
        public void ReconnectOffersTheRecentSitesAndConnectsTheChosenOne()
        {
            new TestFolder();
            using (var ftp = LocalServer.Ftp())
            {
                var server = Site("recent", ftp);
                // The name uses the "Sites/" path, so the reconnect menu shows it under its site
                // name, "recent".
                Options.Setting.LastConnectServerNameList.Add("Sites/recent");
                var pane = UI.Run(() =>
                {
                    var main = UI.MainForm();
                    UI.Menu(main, Options.Lang[L.Action], Options.Lang[L.Reconnect]);
                    // The popup is a private field, so it is read by reflection after the
                    // Reconnect item has opened it.
                    var popup = (ContextMenu)typeof(MainForm).GetField("_reconnectMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
                    popup.Items.Single(i => i.Text == "recent").PerformClick();
                    ((System.Windows.Forms.ContextMenuStrip)popup.ControlObject).Close();
                    return main.GetActiveView().GetRemoteViewModel();
                });
                TransferManagerTests.WaitUntil(() => UI.Run(() => pane.IsConnected));
                // Reconnecting uses the very Server instance stored in the site, not a copy made
                // from its name.
                Assert.Same(server, pane.Server);
            }
        }

        [Fact]
        public async Task TabMenuClosesOthersAndToTheRightAndADoubleClickOpensTheSiteManagerOnThePanesServer()
        {
            new TestFolder();
            using (var ftp = LocalServer.Ftp())
            {
                var server = Site("tab site", ftp);
                var main = UI.Run(() => UI.MainForm());
                await UI.Run(() => main.GetActiveView().GetRemoteViewModel().Login(server));
                // The value is set by the After callback once the site manager opens.
                object selected = null;
                var counts = UI.Run(() =>
                {
                    var menu = (ContextMenu)main.tabControl.ContextMenu;
                    Action<L> click = text => menu.Items.First(i => i.Text == Options.Lang[text]).PerformClick();
                    click(L.NewTab);
                    click(L.NewTab);
                    click(L.NewTab);
                    main.tabControl.SelectedIndex = 1;
                    // Three new tabs make four pages. With index 1 selected, closing to the right
                    // leaves two.
                    click(L.CloseRight);
                    var afterRight = main.tabControl.Pages.Count;
                    main.tabControl.SelectedIndex = 0;
                    // With index 0 selected, closing the others leaves one page.
                    click(L.CloseOhters);
                    UI.After(() =>
                    {
                        var dialog = UI.Dialog(Options.Lang[L.SiteManagerTitle]);
                        selected = UI.Find<TreeGridView>(dialog).SelectedItem;
                        dialog.Close();
                    });
                    // The protected double-click handler of the tab control is invoked by
                    // reflection. It opens the site manager, which the queued callback reads and
                    // closes.
                    typeof(Control).GetMethod("OnMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(main.tabControl, new object[] { new MouseEventArgs(MouseButtons.Primary, Keys.None, PointF.Empty) });
                    return new[] { afterRight, main.tabControl.Pages.Count };
                });
                Assert.Equal(new[] { 2, 1 }, counts);
                // The tree item's Text is read by reflection, so the test does not depend on the
                // item's type. It names the site the active pane is logged in to.
                Assert.Equal("tab site", selected.GetType().GetProperty("Text").GetValue(selected));
            }
        }

        [Fact]
        public void QuickConnectSignsInToDropBoxWhoseHostIsHidden()
        {
            new TestFolder();
            var path = Environment.GetEnvironmentVariable("PATH");
            // The stub browser folder goes first on PATH, so the sign-in opens the stub instead of
            // a real browser.
            Environment.SetEnvironmentVariable("PATH", WebServers.Stubs + "webservers/browser:" + path);
            try
            {
                using (new WebServers())
                {
                    var main = UI.Run(() =>
                    {
                        var form = UI.MainForm();
                        UI.LastMessage = null;
                        var dropBox = ProtocolHelper.GetProtocolDescription(ServerProtocol.DropBox);
                        // The protocol is chosen by its description. The host box stays empty, yet
                        // no message appears, unlike the empty-host refusal for FTP.
                        UI.Find<DropDown>(form, d => d.Items.Any(i => i.Text == dropBox)).SelectedKey = dropBox;
                        UI.Find<Button>(form, b => b.ToolTip == Options.Lang[L.Quickconnect]).PerformClick();
                        return form;
                    });
                    Assert.Null(UI.LastMessage);
                    TransferManagerTests.WaitUntil(() => UI.Run(() => main.GetActiveView().GetRemoteViewModel().IsConnected));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void TabsOpenFromTheMenuAndCloseByIndexLeavingOneThatCannotClose()
        {
            new TestFolder();
            var pages = UI.Run(() =>
            {
                var main = UI.MainForm();
                UI.Menu(main, Options.Lang[L.File], Options.Lang[L.NewTab]);
                UI.Menu(main, Options.Lang[L.File], Options.Lang[L.NewTab]);
                var opened = main.tabControl.Pages.Count;
                // Three pages after two NewTab clicks. Closing index 0 through the form and then
                // index 1 through Rush.MainWindowHelperImplementation leaves one page, which
                // cannot be closed.
                main.CloseTab(0);
                Rush.MainWindowHelperImplementation.CloseTab(1);
                return new[] { opened, main.tabControl.Pages.Count, main.tabControl.Pages[0].Closable ? 1 : 0 };
            });
            Assert.Equal(new[] { 3, 1, 0 }, pages);
        }

        [Fact]
        public void LogPaneShowsLinesAndItsMenuCopiesClearsAndTogglesTheDetailLog()
        {
            new TestFolder();
            var main = UI.Run(() => UI.MainForm());
            // Rush.Log is called off the UI thread, and the line still appears in the log area.
            Rush.Log(LogFrom.App, LogLevel.Error, "disk full");
            var log = UI.Run(() => UI.Find<RichTextArea>(main));
            Assert.Contains("disk full", UI.Run(() => log.Text));

            UI.Run(() =>
            {
                var menu = (ContextMenu)log.ContextMenu;
                log.Selection = new Range<int>(0, log.Text.Length - 1);
                menu.Items.First(i => i.Text == Options.Lang[L.CopyToClipboard]).PerformClick();
                Assert.Contains("disk full", Clipboard.Instance.Text);
                menu.Items.First(i => i.Text == Options.Lang[L.Clear]).PerformClick();
                // After Clear, this item toggles ShowDetailLog, which is asserted true afterwards.
                menu.Items.First(i => i.Text == Options.Lang[L.ShowDetailLog]).PerformClick();
            });
            Assert.DoesNotContain("disk full", UI.Run(() => log.Text));
            Assert.True(Options.Setting.ShowDetailLog);
        }

        [Fact]
        public void ViewMenuHidesAndShowsTheLogAndTransferPanes()
        {
            new TestFolder();
            var shown = UI.Run(() =>
            {
                var main = UI.MainForm();
                var log = UI.Find<RichTextArea>(main);
                var transfers = UI.Find<BottomView>(main);
                // Each View item toggles its pane. The first pair of clicks hides both panes and
                // the second pair shows them again.
                UI.Menu(main, Options.Lang[L.View], Options.Lang[L.ShowLog]);
                UI.Menu(main, Options.Lang[L.View], Options.Lang[L.ShowTransfer]);
                var hidden = new[] { log.Visible, transfers.Visible };
                UI.Menu(main, Options.Lang[L.View], Options.Lang[L.ShowLog]);
                UI.Menu(main, Options.Lang[L.View], Options.Lang[L.ShowTransfer]);
                return hidden.Concat(new[] { log.Visible, transfers.Visible });
            });
            Assert.Equal(new[] { false, false, true, true }, shown);
        }

        [Fact]
        public void WindowSizeAndLogHeightAreSavedOnCloseAndRestored()
        {
            var folder = new TestFolder();
            // The form is built with new MainForm rather than UI.MainForm, so Rush is initialized
            // here first.
            Rush.Initialize(DeviceOS.Linux, ProgramType.FreeMobile);
            var first = UI.Run(() => new MainForm(null));
            var measured = UI.Run(() =>
            {
                first.Show();
                // The size is set after Show, and the form's own reading of it is kept to compare
                // after restart.
                first.Size = new Size(900, 700);
                return first.Size;
            });
            // Closing the form writes its size into DesktopSettings and the settings file.
            UI.Close(first);
            var saved = DesktopOptions.DesktopSettings.MainFormSize;
            // Load reads the file back, so the second form starts from what was saved.
            DesktopOptions.Load();
            var second = UI.Run(() => new MainForm(null));
            UI.Close(second);
            // The size given comes back at the next start, not 28 px (the title bar) less.
            Assert.Equal(new Size(900, 700), saved);
            Assert.Equal(measured, UI.Run(() => second.Size));
            // The file stores the size as text in the form "width,height".
            Assert.Contains("\"MainFormSize\": \"900,", File.ReadAllText(folder.Folder + "desktop_setting.json"));
        }

        [Fact]
        public void LanguageMenuRelabelsTheWindow()
        {
            new TestFolder();
            // A language file under the program's Lang folder sets only the File label, so it is
            // easy to spot.
            var file = Rush.ProgramLocation + "Lang" + Path.DirectorySeparatorChar + "Test.json";
            File.WriteAllText(file, "{ \"File\": \"Datei\" }");
            try
            {
                var menus = UI.Run(() =>
                {
                    var main = UI.MainForm();
                    // The menu lists the languages found when it was last built.
                    UI.Menu(main, Options.Lang[L.Option], Options.Lang[L.Language], "English");
                    UI.Menu(main, Options.Lang[L.Option], Options.Lang[L.Language], "Test");
                    var relabelled = main.Menu.Items[0].Text;
                    // The menu is found by the English names "Option" and "Language" because
                    // Test.json leaves those labels untranslated.
                    UI.Menu(main, "Option", "Language", "English");
                    return new[] { relabelled, main.Menu.Items[0].Text };
                });
                Assert.Equal(new[] { "Datei", "File" }, menus);
            }
            finally
            {
                // The file is removed even if an assertion fails, so later language menus do not
                // list it.
                File.Delete(file);
            }
        }

        [Fact]
        public void HelpOpensTheAddressThroughTheSystemOpenerAndAboutShowsTheStatistics()
        {
            var folder = new TestFolder();
            var opener = folder.Folder + "xdg-open";
            // The stub opener writes its first argument into a file named after itself plus
            // ".txt".
            File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" > \"$0.txt\"\n");
            System.Diagnostics.Process.Start("chmod", "+x " + opener).WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            // The stub folder goes first on PATH, so the opening of the feedback address reaches
            // the stub.
            Environment.SetEnvironmentVariable("PATH", folder.Folder + ":" + path);
            string statistics = null;
            Panel area = null;
            try
            {
                UI.Run(() =>
                {
                    var main = UI.MainForm();
                    UI.Menu(main, Options.Lang[L.Help], Options.Lang[L.Feedback]);
                    // This callback handles the About dialog that the AboutUs item opens next. It
                    // keeps the label texts and the private statistics panel.
                    UI.After(() =>
                    {
                        var about = UI.Dialog(Options.Lang[L.ABOUT] + " FTP Rush");
                        statistics = string.Join("\n", about.Children.OfType<Label>().Select(l => l.Text));
                        area = (Panel)about.GetType().GetField("_statisticsArea", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(about);
                        about.Close();
                    });
                    UI.Menu(main, Options.Lang[L.Help], Options.Lang[L.AboutUs]);
                });
                // The opener runs as a separate process, so the test waits up to 50 × 100 ms = 5 s
                // for its output file.
                for (int i = 0; i < 50 && !File.Exists(opener + ".txt"); i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            Assert.Contains("contacts", File.ReadAllText(opener + ".txt"));
            Assert.Contains(Options.Lang[L.RUNNING_TIME], statistics);
            // A closed About no longer refreshes its statistics every half second.
            var shown = UI.Run(() => area.Content);
            // Waiting 700 ms covers more than one half-second tick. If the closed dialog still
            // refreshed, the panel's Content would have been replaced.
            System.Threading.Thread.Sleep(700);
            Assert.Same(shown, UI.Run(() => area.Content));
        }

        [Fact]
        public void QueueMenuStopsAndTheQueueListsMenuProcessesAgainAndTheStatusBarCountsTheDownload()
        {
            var folder = new TestFolder().Folder;
            var manager = TransferManagerTests.Reset();
            // The speed limit of 100 slows the 1000000-byte copy, so it is still running when the
            // second menu click stops it.
            Options.Setting.ServerToLocalSpeedLimit = 100;
            File.WriteAllBytes(folder + "src", new byte[1000000]);
            // Source and target are both Server.Local, so this is a copy on this machine.
            var item = new TransferItem { SourceServer = Server.Local, SourceName = folder + "src", TargetServer = Server.Local, TargetName = folder + "dst", TransferType = TransferType.TransferFile };
            manager.AddItem(item);
            // The counter's value before the copy, so its growth can be measured.
            long downloaded = manager.Local_Server_Size;
            var main = UI.Run(() => UI.MainForm());
            var queueMenu = UI.Run(() => (ContextMenu)UI.Find<GridView>(UI.Find<BottomView>(main).GetQueuedFileView()).ContextMenu);

            UI.Run(() => UI.Menu(main, Options.Lang[L.Queue], Options.Lang[L.ProcessQueue]));
            TransferManagerTests.WaitUntil(() => item.Transfered > 0);
            // The same ProcessQueue item clicked again stops the running transfer.
            UI.Run(() => UI.Menu(main, Options.Lang[L.Queue], Options.Lang[L.ProcessQueue]));
            TransferManagerTests.WaitUntil(() => manager.GetActiveTransfer() == 0);
            // A stopped item goes back to Queue with the canceled message, so it can be processed
            // again.
            Assert.Equal(TransferState.Queue, item.TransferState);
            Assert.Equal(Options.Lang[L.TRANSFER_CANCELED], item.Message);

            // The limit is removed so the restarted copy finishes quickly.
            Options.Setting.ServerToLocalSpeedLimit = 0;
            UI.Run(() => queueMenu.Items.First(i => i.Text == Options.Lang[L.MENU_PROCESS_QUEUE]).PerformClick());
            TransferManagerTests.WaitUntil(() => !manager.IsActive && !manager.HasQueueItem);
            Assert.Same(item, manager.GetSuccessfulItems().Single());
            // The counter grew by exactly the file's 1000000 bytes.
            Assert.Equal(1000000, manager.Local_Server_Size - downloaded);
            // A copy to this machine is a download, and the status bar shows it as one.
            var size = Options.Lang[L.Size] + ": " + manager.Local_Server_Size.FormatBytes() + " ";
            TransferManagerTests.WaitUntil(() => UI.Run(() => main.Children.OfType<Label>().Any(l => l.Text.StartsWith(Options.Lang[L.Download] + " :") && l.Text.Contains(size))));
        }
    }
}
