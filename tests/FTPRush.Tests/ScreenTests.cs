/*
 * Drives the Eto desktop windows through the UI helper. The preferences dialog and the site
 * manager are opened from the main window's menus, filled in, and closed with OK, Save or Cancel,
 * after which the tests read Options, SiteManager and the saved JSON files. A menu opens its
 * dialog modally, so the steps inside it are queued with UI.After before UI.Menu is called, and a
 * dialog opened from inside a dialog gets its own nested After. Controls are touched only on the
 * UI thread through UI.Run, which also hands back values read there.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushDesktop.Settings;
using Xunit;

namespace FTPRush.Tests
{
    public class ScreenTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so the main window
        /// never carries over into the next test.
        /// </summary>
        public void Dispose()
        {
            UI.CloseMainForm();
        }

        [Fact]
        public void OptionsOkSavesThePagesAndAppliesThemToTheMainWindow()
        {
            var folder = new TestFolder();
            // The log area is handed out of UI.Run so that its colour can be checked after the
            // dialog has closed.
            var log = UI.Run(() =>
            {
                var main = UI.MainForm();
                UI.After(() =>
                {
                    var dialog = UI.Dialog(Options.Lang[L.LE_PREFERENCES]);
                    // The first NumericStepper on the opening page is the connection timeout, as
                    // the saved 42 shows.
                    UI.Find<NumericStepper>(dialog).Value = 42;
                    var tree = UI.Find<TreeGridView>(dialog);
                    // Rows 6 and 7 of the page tree are the colour and log pages; the right colour
                    // picker is the one that holds the current background colour.
                    tree.SelectedRow = 6;
                    UI.Find<ColorPicker>(dialog, p => p.Value == DesktopOptions.DesktopSettings.BackgroundColor).Value = Colors.Yellow;
                    tree.SelectedRow = 7;
                    UI.Find<CheckBox>(dialog, c => c.Text == Options.Lang[L.ShowTimeInLog]).Checked = true;
                    // OK writes setting.json and applies the new values to the open main window.
                    UI.Click(dialog, Options.Lang[L.LE_OK]);
                });
                UI.Menu(main, Options.Lang[L.Option], Options.Lang[L.Option]);
                return UI.Find<RichTextArea>(main);
            });

            Assert.Equal(42, Options.Setting.ConnectionTimeOut);
            Assert.True(Options.Setting.ShowTimeLog);
            Assert.Contains("\"ConnectionTimeOut\": 42", File.ReadAllText(folder.Folder + "setting.json"));
            // The background is read on the UI thread through UI.Run, as Eto controls require.
            Assert.Equal(Colors.Yellow, UI.Run(() => log.BackgroundColor));

            // Cancel leaves a bookmark edited on its page as it was.
            var bookmark = Options.Setting.LocalBookMark[0].Name;
            UI.Run(() =>
            {
                UI.After(() =>
                {
                    var dialog = UI.Dialog(Options.Lang[L.LE_PREFERENCES]);
                    // Row 5 is the bookmark page, and the edit button acts on row 0 of its grid.
                    UI.Find<TreeGridView>(dialog).SelectedRow = 5;
                    UI.Find<GridView>(dialog).SelectedRow = 0;
                    UI.After(() =>
                    {
                        var edit = UI.Dialog(Options.Lang[L.Modify] + " " + Options.Lang[L.Bookmark]);
                        UI.Find<TextBox>(edit).Text = "renamed";
                        UI.Click(edit, Options.Lang[L.OK]);
                    });
                    // The click opens the edit dialog modally, so its steps are queued just above;
                    // its OK changes only what the page holds.
                    UI.Find<Button>(dialog, b => b.ToolTip == Options.Lang[L.Edit]).PerformClick();
                    UI.Click(dialog, Options.Lang[L.LE_CANCEL]);
                });
                UI.Menu(UI.MainForm(), Options.Lang[L.Option], Options.Lang[L.Option]);
            });
            // Cancel throws away the rename, so the page edits a copy that reaches Options only
            // through the dialog's OK.
            Assert.Equal(bookmark, Options.Setting.LocalBookMark[0].Name);

            // The Proxy page keeps the chosen default proxy and bypass box across an added proxy.
            Options.Setting.ProxyServers.Add(new Proxy { Name = "first", Host = "127.0.0.1" });
            UI.Run(() =>
            {
                UI.After(() =>
                {
                    var dialog = UI.Dialog(Options.Lang[L.LE_PREFERENCES]);
                    UI.Find<TreeGridView>(dialog).SelectedRow = 1;
                    // Index 1 of the drop-down is stored as ProxyServerIndex 1, and the unchecked
                    // box is stored as ByPassLocalAddress false.
                    UI.Find<DropDown>(dialog).SelectedIndex = 1;
                    UI.Find<CheckBox>(dialog, c => c.Text == Options.Lang[L.Text103_DefaultForAllProtocols]).Checked = false;
                    UI.After(() =>
                    {
                        var add = UI.Dialog(Options.Lang[L.Text201_New] + " " + Options.Lang[L.Text094_Proxy]);
                        UI.Find<TextBox>(add).Text = "second";
                        // Once the name is typed the first TextBox is no longer empty, so this
                        // picks the next empty box, the host field.
                        UI.Find<TextBox>(add, t => t.Text == "").Text = "127.0.0.2";
                        UI.Click(add, Options.Lang[L.OK]);
                    });
                    UI.Find<Button>(dialog, b => b.ToolTip == Options.Lang[L.Text073_Add]).PerformClick();
                    UI.Click(dialog, Options.Lang[L.LE_OK]);
                });
                UI.Menu(UI.MainForm(), Options.Lang[L.Option], Options.Lang[L.Option]);
            });
            // The new proxy is appended after the one added before the dialog opened.
            Assert.Equal(new[] { "first", "second" }, Options.Setting.ProxyServers.Select(p => p.Name));
            Assert.Equal(1, Options.Setting.ProxyServerIndex);
            Assert.False(Options.Setting.ByPassLocalAddress);
        }

        [Fact]
        public void SiteManagerAddsRenamesAndDeletesSitesAndSavesTheTree()
        {
            var folder = new TestFolder();
            UI.Run(() =>
            {
                var main = UI.MainForm();
                UI.After(() =>
                {
                    var dialog = UI.Dialog(Options.Lang[L.SiteManagerTitle]);
                    var tree = UI.Find<TreeGridView>(dialog);
                    var addServer = UI.Find<Button>(dialog, b => b.ToolTip == Options.Lang[L.AddServer]);
                    // The first click adds a server; the second is refused while that server has
                    // no host, showing PleaseInputHost.
                    addServer.PerformClick();
                    // LastMessage is cleared so that the assertion sees only the second click's
                    // message.
                    UI.LastMessage = null;
                    addServer.PerformClick();
                    Assert.Equal(Options.Lang[L.PleaseInputHost], UI.LastMessage);
                    UI.Find<TextBox>(dialog).Text = "127.0.0.1";
                    addServer.PerformClick();
                    // The selected item is the server just added, and it is renamed by setting its
                    // Text property through reflection.
                    tree.SelectedItem.GetType().GetProperty("Text").SetValue(tree.SelectedItem, "Backup");
                    UI.Find<TextBox>(dialog).Text = "127.0.0.2";
                    tree.SelectedRow = 1;
                    UI.Find<Button>(dialog, b => b.ToolTip == Options.Lang[L.DeleteNode]).PerformClick();
                    // A new folder is selected and takes the next server.
                    UI.Find<Button>(dialog, b => b.ToolTip == Options.Lang[L.AddFolder]).PerformClick();
                    addServer.PerformClick();
                    UI.Find<TextBox>(dialog).Text = "127.0.0.3";
                    UI.Click(dialog, Options.Lang[L.BtSave]);
                });
                UI.Menu(main, Options.Lang[L.File], Options.Lang[L.SiteManager]);
            });

            var sites = SiteManager.SiteSetting.SitesItem.Children;
            // The folder keeps its default name, the AddFolder text.
            Assert.Equal(new[] { "Backup", Options.Lang[L.AddFolder] }, sites.Select(s => s.Name));
            Assert.Equal("127.0.0.2", sites[0].Server.Host);
            // A new server is an SFTP site on port 22.
            Assert.Equal(new object[] { ServerProtocol.SFTP, 22 }, new object[] { sites[0].Server.Protocol, sites[0].Server.Port });
            Assert.Equal("127.0.0.3", sites[1].Children.Single().Server.Host);
            Assert.Contains("\"Backup\"", File.ReadAllText(folder.Folder + "site.json"));

            // A bookmark edited and then cancelled stays as it was, and a drag from outside the
            // tree (a file, say) is refused.
            var mark = new BookMark { Name = "home", Path = "/home/" };
            // The bookmark is added to the loaded server object, so an edit the dialog kept would
            // show on mark itself.
            sites[0].Server.BookMarks.Add(mark);
            DragEffects effects = DragEffects.All;
            UI.Run(() =>
            {
                UI.After(() =>
                {
                    var dialog = UI.Dialog(Options.Lang[L.SiteManagerTitle]);
                    var tree = UI.Find<TreeGridView>(dialog);
                    // Row 1 is now Backup, the first child under the sites root.
                    tree.SelectedRow = 1;
                    // The bookmark grid is told apart from other grids by its DataStore type.
                    var grid = UI.Find<GridView>(dialog, g => g.DataStore is List<BookMark>);
                    grid.SelectedRow = 0;
                    UI.After(() =>
                    {
                        var edit = UI.Dialog(Options.Lang[L.编辑_1] + " " + Options.Lang[L.书签]);
                        UI.Find<TextBox>(edit).Text = "renamed";
                        UI.Click(edit, Options.Lang[L.OK]);
                    });
                    // The search is kept to the grid's own tab page, so the edit button found is
                    // the bookmark one.
                    UI.Find<Button>(grid.FindParent<TabPage>(), b => b.ToolTip == Options.Lang[L.编辑]).PerformClick();

                    // An empty DataObject with no source stands for a drag coming from outside the
                    // tree.
                    var drag = new DragEventArgs(null, new DataObject(), DragEffects.Copy, new PointF(20, 15), Keys.None, MouseButtons.None);
                    // OnDragOver is protected and is called through reflection; effects starts as
                    // All, so the check fails if this step never runs.
                    typeof(Control).GetMethod("OnDragOver", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tree, new object[] { drag });
                    effects = drag.Effects;
                    UI.Click(dialog, Options.Lang[L.BtCancel]);
                });
                UI.Menu(UI.MainForm(), Options.Lang[L.File], Options.Lang[L.SiteManager]);
            });
            Assert.Equal("home", mark.Name);
            Assert.Equal(DragEffects.None, effects);
        }
    }
}
