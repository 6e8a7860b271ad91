/*
 * These tests drive the main window's file panes the way their buttons, menus and grid do. Every
 * touch of a control happens on the UI thread through UI.Run. Private members such as
 * _bookmarkMenu and Grid.OnColumnHeaderClick are reached by reflection to stand in for clicks.
 * Directory changes and renames finish asynchronously, so results are polled with WaitUntil.
 * Dispose closes the main form after each test, so the next one gets a new window.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushDesktop;
using Xunit;

namespace FTPRush.Tests
{
    /// <summary>
    /// The file panes of the main window, driven as their buttons, menus and grid drive them.
    /// </summary>
    public class FileViewTests : IDisposable
    {
        public void Dispose()
        {
            UI.CloseMainForm();
        }

        private static string[] Names(GridView grid, bool selected = false)
        {
            // With selected set, only the grid's selected rows are read; otherwise all rows are
            // read from DataStore.
            return (selected ? grid.SelectedItems : grid.DataStore).Cast<RushFileInfo>().Select(item => item.Name).ToArray();
        }

        [Fact]
        public void LocalPaneGoesToABookmarkSortsByAHeaderMarksAndGoesUp()
        {
            var folder = new TestFolder();
            var dir = folder.Folder + "pane/";
            Directory.CreateDirectory(dir + "sub");
            File.WriteAllText(dir + "a.txt", "12345");
            File.WriteAllText(dir + "b.log", "1");
            Options.Setting.LocalBookMark.Add(new BookMark { Name = "pane", Path = dir });
            // The second view of the active middle view is the pane that both tests use for the
            // local disk.
            var pane = UI.Run(() => UI.MainForm().GetActiveMiddleView().GetSecondView());
            var grid = UI.Run(() => UI.Find<GridView>(pane));
            UI.Run(() =>
            {
                pane.BookMark();
                // The bookmark menu is a private field, so it is read by reflection after BookMark
                // has shown it.
                var menu = (ContextMenu)typeof(FileView).GetField("_bookmarkMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pane);
                menu.Items.First(i => i.Text == "pane").PerformClick();
                ((System.Windows.Forms.ContextMenuStrip)menu.ControlObject).Close();
            });
            // Choosing the bookmark changes folders asynchronously, so the test polls until
            // CurrentDir equals the bookmarked path.
            TransferManagerTests.WaitUntil(() => UI.Run(() => pane.GetViewModel().CurrentDir) == dir);

            var shown = UI.Run(() =>
            {
                // The header click is raised through the grid's protected handler. The resulting
                // order puts b.log (1 byte) before a.txt (5 bytes), with ".." and sub still first.
                typeof(Grid).GetMethod("OnColumnHeaderClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new GridColumnEventArgs(grid.Columns[1]) });
                var sorted = Names(grid);
                // After the sort, row 2 is b.log: row 0 is "..", row 1 is sub.
                grid.SelectRow(2);
                pane.MarkUnMark();
                pane.SelectAll();
                // SelectAll selects all four rows, ".." included.
                var all = Names(grid, true).Length;
                // SelectMarked selects only what MarkUnMark marked, which here is b.log alone.
                pane.SelectMarked();
                var marked = Names(grid, true);
                pane.UnMarkAll();
                return new { sorted, header = grid.Columns[1].HeaderText, all, marked, afterUnmark = pane.AllowSelectMarked() };
            });
            Assert.Equal(new[] { "..", "sub", "b.log", "a.txt" }, shown.sorted);
            Assert.EndsWith("▼", shown.header);
            Assert.Equal(4, shown.all);
            Assert.Equal(new[] { "b.log" }, shown.marked);
            // Once nothing is marked, AllowSelectMarked turns false.
            Assert.False(shown.afterUnmark);

            UI.Run(() => pane.UpDir());
            // UpDir goes from pane/ back to the test folder itself.
            TransferManagerTests.WaitUntil(() => UI.Run(() => pane.GetViewModel().CurrentDir) == folder.Folder);
        }

        [Fact]
        public async Task PaneRenamesInPlaceAndSendsARawCommandToItsFtpServer()
        {
            var folder = new TestFolder();
            var dir = folder.Folder + "ops/";
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "old.txt", "x");
            using (var ftp = LocalServer.Ftp())
            {
                // Site registers the server in the site manager and returns it for the login
                // below.
                var server = MainFormTests.Site("ops", ftp);
                var view = UI.Run(() => UI.MainForm().GetActiveMiddleView());
                await UI.Run(() => view.GetSecondView().GetViewModel().ChangeDir(dir));
                // The first view logs in to the FTP server, while the second view stays on the
                // local folder dir.
                await UI.Run(() => view.GetFirstView().GetRemoteViewModel().Login(server));

                // The name cell is edited and committed as Enter does; the pane renames on disk.
                UI.Run(() =>
                {
                    var grid = UI.Find<GridView>(view.GetSecondView());
                    // Row 1 is old.txt, since row 0 is "..".
                    grid.SelectRow(1);
                    view.GetSecondView().StartEdit();
                    ((System.Windows.Forms.DataGridView)grid.ControlObject).EditingControl.Text = "new.txt";
                    grid.CommitEdit();
                });
                TransferManagerTests.WaitUntil(() => File.Exists(dir + "new.txt") && !File.Exists(dir + "old.txt"));

                var allowed = UI.Run(() =>
                {
                    // The callback is queued before EnterCommand, so it runs against the command
                    // dialog that call opens. It types the command and confirms with OK.
                    UI.After(() =>
                    {
                        var dialog = UI.Dialog(Options.Lang[L.Execute_cmd]);
                        // MKD asks the FTP server to create the folder "made", which the test then
                        // waits for under ftp.Root.
                        UI.Find<TextArea>(dialog).Text = "MKD made";
                        UI.Click(dialog, Options.Lang[L.OK]);
                    });
                    view.GetFirstView().EnterCommand();
                    // Only the pane logged in to the FTP server allows raw commands; the local
                    // pane does not.
                    return new[] { view.GetFirstView().AllowCommand(), view.GetSecondView().AllowCommand() };
                });
                Assert.Equal(new[] { true, false }, allowed);
                TransferManagerTests.WaitUntil(() => Directory.Exists(ftp.Root + "made"));
            }
        }
    }
}
