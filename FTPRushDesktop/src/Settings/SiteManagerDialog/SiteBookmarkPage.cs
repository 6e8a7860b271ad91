/*
 * Shows a server's bookmarks in a two-column grid of name and local path, and lets the user add,
 * edit, delete and reorder them with a row of buttons or by double-clicking a row. The constructor
 * copies the server's bookmarks into a private list that becomes the grid's DataStore. Each
 * handler changes that list and then reassigns DataStore so the grid shows the new rows. Adding
 * and editing go through a modal AddBookmarkDialog owned by the site manager window, and the
 * server's collection changes only when Save replaces it with the list.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushDesktop.Settings.OptionDialog;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using System;
using System.Collections.Generic;

namespace FTPRushDesktop.Settings.SiteManagerDialog
{
    class SiteBookmarkPage : SitePage
    {
        /// <summary>
        /// Working copy of the server's bookmarks. Changes reach the server only through Save.
        /// </summary>
        List<BookMark> _bookMarkList { get; set; } = new List<BookMark>();

        /// <summary>
        /// With a null server the list starts empty, the page still works, and Save later does
        /// nothing.
        /// </summary>
        public SiteBookmarkPage(Server server):base(server)
        {
            if (server != null)
            {
                // Only Name and Path are carried into each new BookMark.
                foreach (var item in server.BookMarks)
                {
                    // Copies of the server's bookmarks, so edits reach the server only through
                    // Save.
                    _bookMarkList.Add(new BookMark { Name = item.Name, Path = item.Path });
                }
            }
            GridView grid = new GridView();            
            // The cells bind to the BookMark properties named "Name" and "Path", so these strings
            // must match those property names.
            grid.Columns.Add(new GridColumn
            {
                HeaderText = Options.Lang[L.书签_1],
                DataCell = new TextBoxCell("Name"),
                Sortable = true,
            });
            grid.Columns.Add(new GridColumn
            {
                HeaderText = Options.Lang[L.本地路径],
                DataCell = new TextBoxCell("Path"),
                Sortable = true,
            });
            // Column 0 holds the name and column 1 the path.
            grid.Columns[0].Width = 166;
            grid.Columns[1].Width = 250;

            // Every handler uses grid.SelectedRow directly as an index into _bookMarkList, which
            // relies on the rows being in list order.
            grid.DataStore = _bookMarkList;

            // Double-clicking does the same as the Edit button. SelectedRow is -1 when no row is
            // selected, and then nothing happens.
            grid.MouseDoubleClick += (obj,e) =>
            {
                        int index = grid.SelectedRow;
                        if (index != -1)
                        {
                            var item = _bookMarkList[index];
                            // The dialog is filled with the current values, so confirming without
                            // changes leaves the entry as it was.
                            AddBookmarkDialog dialog = new AddBookmarkDialog(false);
                            dialog.Name = item.Name;
                            dialog.Path = item.Path;

                            dialog.Title = Options.Lang[L.编辑_1] + " " + Options.Lang[L.书签];
                            dialog.Icon = Icon.FromResource("FTPRushDesktop.Images.edit.ico");
                            // ShowModal returns when the dialog closes. If it was cancelled,
                            // ResultOK is false and the entry is untouched.
                            dialog.ShowModal(SiteManagerDialog.SiteManagerWindow);
                            if (dialog.ResultOK)
                            {
                                // The copy is changed in place. Unlike New, this path does not
                                // look for another bookmark with the same name.
                                _bookMarkList[index].Name = dialog.Name;
                                _bookMarkList[index].Path = dialog.Path;

                                // Reassigns the same list so the grid shows the changed rows.
                                grid.DataStore = _bookMarkList;
                            }
                        }
            };

            Label labelBookMark = new Label();
            labelBookMark.Text = Options.Lang[L.书签] + ":";
            labelBookMark.VerticalAlignment = VerticalAlignment.Center;

            Button buttonBookMarkNew = new Button
            {
                ToolTip = Options.Lang[L.新书签],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_add.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent,
            };
            buttonBookMarkNew.Click += (sender, e) =>
            {
                AddBookmarkDialog dialog = new AddBookmarkDialog(false);

                dialog.Title = Options.Lang[L.添加_1] + " " + Options.Lang[L.书签];
                dialog.Icon = Icon.FromResource("FTPRushDesktop.Images.add.ico");
                dialog.ShowModal(SiteManagerDialog.SiteManagerWindow);
                if (dialog.ResultOK)
                {
                    // Adding a name that already exists updates that bookmark's path instead of
                    // adding a duplicate.
                    bool found = false;
                    foreach (var item in _bookMarkList)
                    {
                        // The match uses string ==, which is exact and case-sensitive, so "Home"
                        // and "home" count as different bookmarks.
                        if (item.Name == dialog.Name)
                        {
                            item.Path = dialog.Path;
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        // A new name is appended as the last row.
                        _bookMarkList.Add(new BookMark { Name = dialog.Name, Path = dialog.Path });
                    }

                    grid.DataStore = _bookMarkList;
                }
            };

            Button buttonBookMarkEdit = new Button
            {
                ToolTip = Options.Lang[L.编辑],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_edit.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent,
            };
            // Same steps as the double-click handler.
            buttonBookMarkEdit.Click += (sender, e) =>
            {
                int index = grid.SelectedRow;
                if (index != -1)
                {
                    var item = _bookMarkList[index];
                    AddBookmarkDialog dialog = new AddBookmarkDialog(false);
                    dialog.Name = item.Name;
                    dialog.Path = item.Path;

                    dialog.Title = Options.Lang[L.编辑_1] + " " + Options.Lang[L.书签];
                    dialog.Icon = Icon.FromResource("FTPRushDesktop.Images.edit.ico");
                    dialog.ShowModal(SiteManagerDialog.SiteManagerWindow);
                    if (dialog.ResultOK)
                    {
                        _bookMarkList[index].Name = dialog.Name;
                        _bookMarkList[index].Path = dialog.Path;

                        grid.DataStore = _bookMarkList;
                    }
                }
            };

            Button buttonBookMarkDelete = new Button
            {
                ToolTip = Options.Lang[L.删除],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_delete.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent,
            };
            buttonBookMarkDelete.Click += (sender, e) =>
            {
                int index = grid.SelectedRow;
                if (index != -1)
                {
                    // The entry is removed from the working copy at once, with no confirmation.
                    // The server still keeps it until Save.
                    _bookMarkList.RemoveAt(index);

                    grid.DataStore = _bookMarkList;
                }
            };

            Button buttonBookMarkUp = new Button
            {
                ToolTip = Options.Lang[L.上移],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_up.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent,
            };
            buttonBookMarkUp.Click += (sender, e) =>
            {
                int index = grid.SelectedRow;
                // Row 0 cannot move up. The Count check covers a selection that no longer matches
                // the list.
                if (index != -1 && index != 0 && index < _bookMarkList.Count)
                {
                    // With [A,B,C] and row 2 selected, removing C leaves [A,B], and inserting it
                    // at 1 gives [A,C,B].
                    var item = _bookMarkList[index];
                    _bookMarkList.RemoveAt(index);
                    _bookMarkList.Insert(index - 1, item);

                    grid.DataStore = _bookMarkList;
                }
            };

            Button buttonBookMarkDown = new Button
            {
                ToolTip = Options.Lang[L.下移],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_down.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent,
            };
            buttonBookMarkDown.Click += (sender, e) =>
            {
                int index = grid.SelectedRow;
                // The last row cannot move down.
                if (index != -1 && index < _bookMarkList.Count - 1)
                {
                    // With [A,B,C] and row 0 selected, removing A leaves [B,C], and inserting it
                    // at 1 gives [B,A,C].
                    var item = _bookMarkList[index];
                    _bookMarkList.RemoveAt(index);
                    _bookMarkList.Insert(index + 1, item);

                    grid.DataStore = _bookMarkList;
                }
            };

            // The buttons appear in this order: new, edit, delete, up, down.
            StackLayout tb = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Items =
                {
                    buttonBookMarkNew,
                    buttonBookMarkEdit,
                    buttonBookMarkDelete,
                    buttonBookMarkUp,
                    buttonBookMarkDown,
                }
            };

            // The first row holds the label on the left and the buttons on the right, with the
            // null spacer taking the space between them. yscale lets the grid fill the remaining
            // height.
            Layout.BeginVertical(spacing: new Size(0, 0), yscale: true);
            Layout.AddSeparateRow(labelBookMark, null, tb);
            Layout.Add(grid, yscale: true);
            Layout.EndBeginVertical();
        }

        /// <summary>
        /// Replaces the server's bookmarks with the page's list. It does nothing when there is no
        /// server.
        /// </summary>
        public override void Save()
        {
            if (ServerItem != null)
            {
                // Clearing first means bookmarks deleted on the page also disappear from the
                // server, and the saved order matches the grid. The page's BookMark objects are
                // added themselves, so after Save the server and the page share the same
                // instances.
                ServerItem.BookMarks.Clear();
                foreach (var item in _bookMarkList)
                {
                    ServerItem.BookMarks.Add(item);
                }
                // Runs only when a server exists, after its bookmarks have been replaced.
                base.Save();
            }
        }
    }
}
