/*
 * Shows a two-pane dialog for editing the saved site tree. The left TreeGridView lists folders and
 * servers as SiteTreeItem nodes under root, and the right splitter pane shows the selected node's
 * own Panel. Toolbar buttons add, rename, delete, import and export nodes, and drag-and-drop moves
 * them; the mouse handlers store the press point and the dragged node in fields that the drag
 * handlers later read. Every selection change goes through SetSelectedPanel, which puts the
 * selection back on the previous node if that node fails Check. Save and Connect write the tree
 * back into SiteManager.SiteSetting through root.Save and persist it together with the selected
 * row index.
 */
using Eto.Drawing;
using Eto.Forms;

using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;

using FTPRushDesktop.Controls;

using System;
using System.Collections.Generic;
using System.Linq;

namespace FTPRushDesktop.Settings.SiteManagerDialog
{
    public class SiteManagerDialog : Dialog
    {
        /// <summary>
        /// Set by the constructor to the most recently created dialog, so ReloadData can reach the
        /// open instance. Calling ReloadData before any dialog has been constructed dereferences
        /// null.
        /// </summary>
        public static SiteManagerDialog SiteManagerWindow;
        /// <summary>
        /// Time of the last automatic scroll during a drag. Leftview_DragOver uses it to scroll at
        /// most once per 100 ms.
        /// </summary>
        private DateTime _beforScrollDT = DateTime.Now;
        TreeGridView leftview = new TreeGridView();
        Panel emptyPanel = new Panel();
        Splitter spliterLayout = new Splitter();
        /// <summary>
        /// The node whose panel was last shown. SetSelectedPanel validates it before selection may
        /// move elsewhere, and the Edit button falls back to it when nothing is selected.
        /// </summary>
        ITreeGridItem _lastSelectedItem = null;
        /// <summary>
        /// Wraps SiteManager.SiteSetting.RootItem. It is replaced wholesale on import, and every
        /// save path serialises it back through root.Save.
        /// </summary>
        SiteTreeItem root = null;
        public const int BUTTON_HEIGHT = 32;
        public const int BUTTON_WIDTH = 98;
        public const int SPACE = 10;
        public const int LEFTVIEW_ROWHEIGHT = 30;
        public const int LEFTVIEW_WIDTH = 300;
        public const int LEFTVIEW_MIN_WIDTH = 205;
        public const int TAB_WIDTH = 500;
        public const int HEIGHT = 605;
        /// <summary>
        /// Static and writable, so the reduced value set in GenerateContent on non-desktop devices
        /// applies process-wide, not just to this dialog.
        /// </summary>
        public static int CONTROL_HEIGHT = 30;
        /// <summary>
        /// Pointer position at the last MouseDown. It is set to (-1, -1) once a drag starts, so one
        /// press starts at most one drag.
        /// </summary>
        private PointF _previousLocation;

        /// <summary>
        /// Node being dragged. It is set in Leftview_MouseMove before DoDragDrop because the drag
        /// payload itself carries only empty text.
        /// </summary>
        private SiteTreeItem _sourceSiteTreeItem;
        /// <summary>
        /// Node text captured when editing begins, so Leftview_CellEdited can restore it after a
        /// rejected rename.
        /// </summary>
        string _oldSiteName;
        /// <summary>
        /// Server chosen by the Connect button. It is only assigned when a row is selected and
        /// passes CheckServer; otherwise it keeps its previous value.
        /// </summary>
        public Server ServerItemConnect { get; set; }
        Button buttonConnect;
        public static void ReloadData(ServerProtocol protocol)
        {
            // The row index is saved first so the same row can be reselected after ReloadData
            // rebuilds the view.
            int selectedRow =  SiteManagerWindow.leftview.SelectedRow;
            if (selectedRow == -1)
            {
                return;
            }
            ((SiteTreeItem)SiteManagerWindow.leftview.SelectedItem).Image = ImageManager.GetImage(protocol);
            SiteManagerWindow.leftview.ReloadData();
            SiteManagerWindow.leftview.SelectRow(selectedRow);
        }

        public SiteManagerDialog()
        {
            // Published before GenerateContent so the static ReloadData can reach this instance
            // while the content is being built.
            SiteManagerWindow = this;
            GenerateContent();
            this.Title = Options.Lang[L.SiteManagerTitle];
            Icon = Icon.FromResource("FTPRushDesktop.Images.site.ico");

            this.Height = SiteManagerDialog.HEIGHT;
            // Centres the dialog assuming an 800-pixel width. For example, a 1920x1080 screen
            // gives l = (1920 - 800) / 2 = 560 and t = (1080 - 605) / 2 = 237 after integer
            // division.
            var l = (int)(this.Screen.Bounds.Width - 800.0f) / 2;
            var t = (int)(this.Screen.Bounds.Height - SiteManagerDialog.HEIGHT) / 2;
            this.Location = new Point(l, t);
        }

        public void GenerateContent()
        {
            // On devices other than Desktop, the shared control height drops from 30 to 25.
            if (Rush.DeviceOS != DeviceOS.Desktop)
            {
                SiteManagerDialog.CONTROL_HEIGHT = 25;
            }


            //Account table
            leftview.ShowHeader = false;
            //Add columns
            leftview.Columns.Add(new GridColumn
            {
                DataCell = new ImageTextCell { ImageBinding = Binding.Property<SiteTreeItem, Image>(r => r.Image), TextBinding = new DelegateBinding<SiteTreeItem, string>(r => r.Text, (r, str) => r.Text = str) },
                Editable = true
            });
            this.leftview.Width = SiteManagerDialog.LEFTVIEW_WIDTH;
            this.leftview.RowHeight = SiteManagerDialog.LEFTVIEW_ROWHEIGHT;
            // CellEditing saves the old name and blocks nodes that cannot be edited; CellEdited
            // then validates the new name against it.
            this.leftview.CellEdited += Leftview_CellEdited;
            this.leftview.CellEditing += Leftview_CellEditing;
            this.leftview.MouseMove += Leftview_MouseMove;
            this.leftview.MouseDown += Leftview_MouseDown;
            this.leftview.DragOver += Leftview_DragOver;
            this.leftview.DragDrop += Leftview_DragDrop;


            // Needed so the tree accepts its own drags; Leftview_DragOver decides which drops are
            // allowed.
            leftview.AllowDrop = true;

            var leftLayout = new DynamicLayout() { DefaultSpacing = new Eto.Drawing.Size(0, 5) };
            leftLayout.BeginVertical(spacing: new Eto.Drawing.Size(0, 0), yscale: true);
            leftLayout.AddRow(new Caption(Options.Lang[L.SavedServer], 25));
            leftLayout.Add(leftview);
            leftLayout.EndVertical();

            //Add buttons
            var buttonAdd = new Eto.Forms.Button()
            {
                Width = LEFTVIEW_ROWHEIGHT,
                Height = LEFTVIEW_ROWHEIGHT,
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_add.png").WithSize(24, 24),
                ToolTip = Options.Lang[L.AddServer],
                BackgroundColor = Colors.Transparent,
            };
            buttonAdd.Click += (b, e) =>
            {
                // A failing Check on the current node stops the add, so an invalid server is never
                // left behind.
                if (!CheckServer(leftview.SelectedItem))
                {
                    return;
                }
                SiteTreeItem parent = leftview.SelectedItem as SiteTreeItem;
                // A folder that allows adding gets the new child directly, and a selected server
                // gets a sibling under its parent. With no selection, or a node where CanAdd is
                // false, the new item goes under the child of root for
                // SiteManager.SiteSetting.SitesItem.
                if (parent != null && parent.CanAdd())
                {
                    if (parent.Server != null)
                    {
                        parent = parent.Parent as SiteTreeItem;
                    }
                }
                else
                {
                    parent = root.GetChildSite(SiteManager.SiteSetting.SitesItem);
                }

                var sName = Options.Lang[L.AddServer];
                var count = 0;
                // Makes the name unique among siblings. If the localized text "Add server" and
                // "Add server 1" already exist, the loop tries " 1" and then settles on "Add
                // server 2".
                while (parent.Children.Any(s => s.Text == sName))
                {
                    count++;
                    sName = string.Format("{0} {1}", Options.Lang[L.AddServer], count);
                }

                // A new server starts as SFTP on port 22.
                var ServerItem = new Server() { Protocol = ServerProtocol.SFTP, Port = 22 };
                var newSite = parent.AddSite(new SiteItem() { Server = ServerItem, Name = sName });
                // ReloadData must run before selecting the new row so the row exists in the view.
                leftview.ReloadData();
                leftview.SelectedItem = newSite;
            };
            var buttonAddFolder = new Button()
            {
                Width = LEFTVIEW_ROWHEIGHT,
                Height = LEFTVIEW_ROWHEIGHT,
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_add_folder.png").WithSize(24, 24),
                ToolTip = Options.Lang[L.AddFolder],
                BackgroundColor = Colors.Transparent,
            };
            buttonAddFolder.Click += (b, e) =>
            {
                // Unlike the Add button, this one does nothing when no row is selected.
                if (leftview.SelectedItem == null)
                {
                    return;
                }
                if (!CheckServer(leftview.SelectedItem))
                {
                    return;
                }
                SiteTreeItem parent;
                if (((SiteTreeItem)leftview.SelectedItem).CanAdd())
                {
                    parent = leftview.SelectedItem as SiteTreeItem;
                    if (parent.Server != null)
                    {   //Is site => Add as sibling
                        parent = parent.Parent as SiteTreeItem;
                    }
                }
                else
                {   //Is root or group
                    parent = root.GetChildSite(SiteManager.SiteSetting.SitesItem);
                }

                // Uses the same uniqueness loop as the Add button, applied to the folder caption.
                var sName = Options.Lang[L.AddFolder];
                var count = 0;
                while (parent.Children.Any(s => s.Text == sName))
                {
                    count++;
                    sName = string.Format("{0} {1}", Options.Lang[L.AddFolder], count);
                }
                // A SiteItem with no Server is a folder; SetSelectedPanel disables Connect for it.
                var newFolder = parent.AddSite(new SiteItem() { Name = sName });
                leftview.ReloadData();
                leftview.SelectedItem = newFolder;
            };

            var buttonDelete = new Button()
            {
                Width = LEFTVIEW_ROWHEIGHT,
                Height = LEFTVIEW_ROWHEIGHT,
                ToolTip = Options.Lang[L.DeleteNode],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_delete.png").WithSize(24, 24),
                BackgroundColor = Colors.Transparent,
            };
            buttonDelete.Click += (b, e) =>
            {
                SiteTreeItem item = leftview.SelectedItem as SiteTreeItem;
                if (item == null)
                {
                    return;
                }
                // Nodes where CanEdit is false cannot be deleted.
                if (!item.CanEdit())
                {
                    return;
                }
                // The next selection is computed while the item is still attached to its parent.
                SiteTreeItem newSelect = item.GetNextToSelect();
                (item.Parent as SiteTreeItem).Children.Remove(item);
                // Cleared so that SetSelectedPanel, when the selection changes next, does not run
                // Check on the removed node and force the selection back onto it.
                _lastSelectedItem = null;
                leftview.SelectedItem = newSelect;
                leftview.ReloadData();
            };

            var buttonEdit = new Button()
            {
                Width = LEFTVIEW_ROWHEIGHT,
                Height = LEFTVIEW_ROWHEIGHT,
                ToolTip = Options.Lang[L.EditNode],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_edit.png").WithSize(24, 24),
                BackgroundColor = Colors.Transparent,
            };
            buttonEdit.Click += (b, e) =>
            {
                // With a row selected, focus moves to the tree and the first (only) column enters
                // in-place editing. With no row selected, the selection is restored to the last
                // shown node instead.
                int _selectedRow = leftview.SelectedRow;
                if (_selectedRow != -1)
                {
                    leftview.Focus();
                    this.leftview.BeginEdit(_selectedRow, 0);
                }
                else
                {
                    this.leftview.SelectedItem = _lastSelectedItem;
                }
            };

            var buttonImport = new Button()
            {
                Width = LEFTVIEW_ROWHEIGHT,
                Height = LEFTVIEW_ROWHEIGHT,
                ToolTip = Options.Lang[L.ImportSite],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_import.png").WithSize(24, 24),
                BackgroundColor = Colors.Transparent,
            };
            buttonImport.Click += (b, e) =>
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filters.Add(new FileFilter("JSON files", new[] { "json" }));
                openFileDialog.FileName = "site.json";
                if (openFileDialog.ShowDialog(this) == DialogResult.Ok)
                {
                    // Import replaces SiteManager.SiteSetting, so the tree is rebuilt from its new
                    // RootItem and rebound. The old root and any unsaved edits in it are dropped.
                    SiteManager.Import(openFileDialog.FileName);
                    root = new SiteTreeItem(SiteManager.SiteSetting.RootItem);
                    leftview.DataStore = root;
                }
            };
            var buttonExport = new Button()
            {
                Width = LEFTVIEW_ROWHEIGHT,
                Height = LEFTVIEW_ROWHEIGHT,
                ToolTip = Options.Lang[L.ExportSite],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_export.png").WithSize(24, 24),
                BackgroundColor = Colors.Transparent,
            };
            buttonExport.Click += (b, e) =>
            {
                var saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filters.Add(new FileFilter("JSON files", new[] { "json" }));
                saveFileDialog.FileName = "site.json";
                if (saveFileDialog.ShowDialog(this) == DialogResult.Ok)
                {
                    // A fresh SiteItem is filled from the current tree and placed in
                    // SiteSettingExport, so exporting does not touch the live SiteSetting.
                    var item = new SiteItem();
                    root.Save(item);
                    SiteManager.SiteSettingExport.RootItem = item;
                    SiteManager.Export(saveFileDialog.FileName);
                }
            };

            var buttons = new StackLayout();
            buttons.Orientation = Orientation.Horizontal;
            buttons.Spacing = 5;

            buttons.Items.Add(buttonAdd);
            buttons.Items.Add(buttonAddFolder);
            buttons.Items.Add(buttonDelete);
            buttons.Items.Add(buttonEdit);
            buttons.Items.Add(buttonImport);
            buttons.Items.Add(buttonExport);

            leftLayout.AddSeparateRow(null, buttons, null);

            emptyPanel.Width = SiteManagerDialog.TAB_WIDTH;

            this.spliterLayout.Orientation = Orientation.Horizontal;
            // The left pane holds the tree and toolbar. The right pane starts as an empty
            // placeholder and is swapped for each node's Panel by SetSelectedPanel.
            this.spliterLayout.Panel1 = leftLayout;
            this.spliterLayout.Panel1MinimumSize = SiteManagerDialog.LEFTVIEW_MIN_WIDTH;
            this.spliterLayout.Panel2MinimumSize = SiteManagerDialog.LEFTVIEW_MIN_WIDTH;
            this.spliterLayout.Position = SiteManagerDialog.LEFTVIEW_WIDTH;
            this.spliterLayout.Panel2 = emptyPanel;


            this.buttonConnect = new Button() { Text = Options.Lang[L.BtConnect], Height = SiteManagerDialog.BUTTON_HEIGHT, Width = SiteManagerDialog.BUTTON_WIDTH, Image = Bitmap.FromResource("FTPRushDesktop.Images.reconnect.png").WithSize(24, 24) };
            this.buttonConnect.BackgroundColor = Colors.Transparent;
            this.buttonConnect.Click += (sender, e) =>
            {
                // The server is taken only for a selected node that passes Check; a failing Check
                // aborts the whole close-and-save.
                if (leftview.SelectedRow != -1)
                {
                    if (!CheckServer(leftview.SelectedItem))
                    {
                        return;
                    }
                    this.ServerItemConnect = ((SiteTreeItem)leftview.SelectedItem).Server;
                }
                // Rebuilds the settings tree from the view, then stores the selected row index so
                // the next dialog can call SelectRow on it at startup.
                var item = new SiteItem();
                root.Save(item);
                SiteManager.SiteSetting.RootItem = item;
                DesktopOptions.DesktopSettings.LastSelectedServer = leftview.SelectedRow;
                DesktopOptions.SaveOption();
                SiteManager.Save();
                Close();
            };
            var ButtonSave = new Button() { Text = Options.Lang[L.BtSave], Height = SiteManagerDialog.BUTTON_HEIGHT, Width = SiteManagerDialog.BUTTON_WIDTH, Image = Bitmap.FromResource("FTPRushDesktop.Images.save.png").WithSize(24, 24) };
            ButtonSave.BackgroundColor = Colors.Transparent;
            ButtonSave.Click += (sender, e) =>
            {
                // Save runs the same validation and persistence as Connect without picking a
                // server, and also has the main form reload its options.
                if (leftview.SelectedRow != -1 && !CheckServer(leftview.SelectedItem))
                {
                    return;
                }
                var item = new SiteItem();
                root.Save(item);
                SiteManager.SiteSetting.RootItem = item;
                DesktopOptions.DesktopSettings.LastSelectedServer = leftview.SelectedRow;
                DesktopOptions.SaveOption();
                SiteManager.Save();
                ((MainForm)Application.Instance.MainForm).UpdateOption();
                Close();
            };

            var buttonCancel = new Button() { Text = Options.Lang[L.BtCancel], Height = SiteManagerDialog.BUTTON_HEIGHT, Width = SiteManagerDialog.BUTTON_WIDTH, Image = Bitmap.FromResource("FTPRushDesktop.Images.no.png").WithSize(24, 24) };
            buttonCancel.BackgroundColor = Colors.Transparent;
            // Closes without calling root.Save or SiteManager.Save.
            buttonCancel.Click += (sender, e) =>
            {
                Close();
            };

            var layoutBottom = new DynamicLayout() { Spacing = new Eto.Drawing.Size(SiteManagerDialog.SPACE, SiteManagerDialog.SPACE), Padding = new Eto.Drawing.Padding(SiteManagerDialog.SPACE) };
            layoutBottom.BeginVertical(spacing: new Eto.Drawing.Size(SiteManagerDialog.SPACE, SiteManagerDialog.SPACE), yscale: true);
            // The splitter takes all the stretch; the button row below keeps its natural height
            // and is pushed right by the null spacer.
            layoutBottom.Add(this.spliterLayout, true, true);
            layoutBottom.EndVertical();

            layoutBottom.BeginVertical(spacing: new Eto.Drawing.Size(SiteManagerDialog.SPACE, SiteManagerDialog.SPACE), yscale: false);
            layoutBottom.BeginHorizontal();
            layoutBottom.Add(null, xscale: true);
            layoutBottom.Add(this.buttonConnect, false, false);
            layoutBottom.Add(ButtonSave, false, false);
            layoutBottom.Add(buttonCancel, false, false);
            layoutBottom.EndHorizontal();
            layoutBottom.EndVertical();

            this.Content = layoutBottom;

            // Subscribed before the DataStore is bound and the saved row is selected, so the
            // initial selection already fills the right pane.
            leftview.SelectionChanged += (obj, sender) =>
            {   //Set Selected
                SetSelectedPanel();
            };

            //Load list
            root = new SiteTreeItem(SiteManager.SiteSetting.RootItem);
            leftview.DataStore = root;
            // LastSelectedServer is a visible-row index saved by Save or Connect, not a node
            // identity.
            if (leftview.DataStore.Count > 0)
            {   //Select the last selected item
                leftview.SelectRow(DesktopOptions.DesktopSettings.LastSelectedServer);
            }
            // Set after the initial SelectRow, so from here on the tree always keeps a selection.
            leftview.AllowEmptySelection = false;
            leftview.Focus();
        }

        private void Leftview_DragDrop(object sender, DragEventArgs e)
        {
            // The drop target and position come from the drag info, and the node recorded at drag
            // start is moved there. CanMoveTo has already been checked in DragOver.
            var info = this.leftview.GetDragInfo(e);
            var item = info.Item as SiteTreeItem;
            _sourceSiteTreeItem.MoveTo(item, info.Position);
            this.leftview.ReloadData();
        }

        private void Leftview_DragOver(object sender, DragEventArgs e)
        {
            var info = this.leftview.GetDragInfo(e);
            var item = info.Item as SiteTreeItem;
            int rowIndex = -1;
            if (item == null)
            {
                rowIndex = -1;
            }
            else
            {
                var row = 0;
                // Converts the hovered node into its visible row index, leaving -1 when the
                // pointer is not over a node.
                if (root.GetSubItemRow(item, ref row))
                {

                    rowIndex = row;
                }
            }

            // Auto-scroll when the pointer is within 50 px of the top or bottom edge. For example,
            // hovering row 5 at Y = 30 scrolls to row 4, provided more than 100 ms have passed
            // since the last scroll. The bottom check also requires a next row to exist.
            if (e.Location.Y < 50 && rowIndex > 0)
            {
                if (DateTime.Now.Subtract(_beforScrollDT).TotalMilliseconds > 100f)
                {
                    this.leftview.ScrollToRow(rowIndex - 1);
                    _beforScrollDT = DateTime.Now;
                }
            }
            if (e.Location.Y > this.leftview.Height - 50 && rowIndex + 1 < root.Count() && rowIndex != -1)
            {
                if (DateTime.Now.Subtract(_beforScrollDT).TotalMilliseconds > 100f)
                {
                    this.leftview.ScrollToRow(rowIndex + 1);
                    _beforScrollDT = DateTime.Now;
                }
            }


            // Only a drag that this tree started moves _sourceSiteTreeItem; one from outside
            // (a file, say) is refused.
            if (item != null && e.Source == leftview && _sourceSiteTreeItem.CanMoveTo(item, info.Position))
            {
                e.Effects = DragEffects.Move;
                e.SetDropDescription("Move", null);
            }
            else
            {
                e.Effects = DragEffects.None;
                e.SetDropDescription("", null);
            }
        }

        private void Leftview_MouseDown(object sender, MouseEventArgs e)
        {
            _previousLocation = e.Location;
        }

        /// <summary>
        /// The data object carries only empty text; the moved node is read from _sourceSiteTreeItem
        /// on drop. Copy and Link are offered, but DragOver only ever grants Move.
        /// </summary>
        protected void StartDragDrop()
        {
            this.leftview.DoDragDrop(new DataObject { Text = string.Empty }, DragEffects.Move | DragEffects.Copy | DragEffects.Link);
        }

        private void Leftview_MouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only while the primary button is held over the already selected node
            // and the pointer has moved more than 1 px from the press point on either axis. It
            // never starts during a cell edit.
            if (e.Buttons == MouseButtons.Primary)
            {
                var item = this.leftview.GetCellAt(e.Location).Item as SiteTreeItem;
                if (item == null) return;
                if ((_previousLocation.X != -1 && _previousLocation.Y != -1) && this.leftview.SelectedItem == item)
                {
                    if (Math.Abs(e.Location.X - _previousLocation.X) > 1 || Math.Abs(e.Location.Y - _previousLocation.Y) > 1)
                    {
                        if (!this.leftview.IsEditing)
                        {
                            // Resetting to the sentinel stops repeated MouseMove events from
                            // starting a second drag before the next MouseDown.
                            _previousLocation = new Eto.Drawing.PointF(-1, -1);
                            _sourceSiteTreeItem = item;
                            this.StartDragDrop();
                            e.Handled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The selection is set first, which through SelectionChanged shows the site's panel, so
        /// its bookmark view can then be opened on it.
        /// </summary>
        public void SelectServerBookMark(Server server)
        {
            // Maps the server to its stored SiteItem and then to the matching tree node. Nothing
            // happens when no node matches.
            var site = root.GetSite_Recursive(SiteManager.SiteSetting.GetSiteByServer(server));
            if (site != null)
            {
                this.leftview.SelectedItem = site;
                site.SiteDetails.SelectBookMark();
            }
        }

        public void SelectServer(Server server)
        {
            var site = root.GetSite_Recursive(SiteManager.SiteSetting.GetSiteByServer(server));
            if (site != null)
            {
                this.leftview.SelectedItem = site;
            }
        }

        private bool CheckServer(ITreeGridItem item)
        {
            var treeItem = item as SiteTreeItem;
            // Null and non-SiteTreeItem items count as valid, so callers only block on a real node
            // whose Check fails.
            return treeItem == null || treeItem.Check();
        }

        void SetSelectedPanel()
        {
            //If the previously selected item is invalid, keep it selected
            if (_lastSelectedItem != null && leftview.SelectedRow != -1 && leftview.SelectedItem != _lastSelectedItem)
            {
                // Setting SelectedItem back raises SelectionChanged again. On that pass the
                // selected item equals _lastSelectedItem, so the check is skipped and the same
                // panel is kept.
                if (!CheckServer(_lastSelectedItem))
                {
                    leftview.SelectedItem = _lastSelectedItem;
                    return;
                }
            }
            var item = leftview.SelectedItem as SiteTreeItem;
            if (item != null)
            {
                // Each node supplies its own panel for the right pane. Connect is enabled only for
                // nodes that hold a Server, with a matching enabled or disabled icon.
                spliterLayout.Panel2 = item.Panel;
                _lastSelectedItem = leftview.SelectedItem;
                if (item.Server == null)
                {
                    buttonConnect.Image = Bitmap.FromResource("FTPRushDesktop.Images.reconnect_disable.png").WithSize(24, 24);
                    buttonConnect.Enabled = false;
                }
                else
                {
                    buttonConnect.Image = Bitmap.FromResource("FTPRushDesktop.Images.reconnect.png").WithSize(24, 24);
                    buttonConnect.Enabled = true;
                }
            }
        }

        private void Leftview_CellEditing(object sender, GridViewCellEventArgs e)
        {
            var section = e.Item as SiteTreeItem;
            // Edits to nodes where CanEdit is false are cancelled; the old text is recorded in
            // every case.
            if (!section.CanEdit())
            {
                leftview.CancelEdit();
            }
            _oldSiteName = section.Text;
        }
        private void Leftview_CellEdited(object sender, GridViewCellEventArgs e)
        {
            var section = e.Item as SiteTreeItem;
            //Not allow empty name
            if (section.Text == string.Empty)
            {
                MessageBox.Show(this, Options.Lang[L.EmptyNameError], MessageBoxType.Information);
                section.Text = _oldSiteName;
                return;
            }
            //Not allow conflict name
            if (section.Text != _oldSiteName && (section.Parent as SiteTreeItem).Children.Any(s => s.Text == section.Text && s != section))
            {
                MessageBox.Show(this, Options.Lang[L.NameHasExistError], Options.Lang[L.SiteRename], MessageBoxType.Warning);
                section.Text = _oldSiteName;
                return;
            }
        }
    }
}
