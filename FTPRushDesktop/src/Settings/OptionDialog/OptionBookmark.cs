/*
 * Lets the user list, add, edit, delete and reorder folder bookmarks in a grid. The grid works on
 * a local list that Generate fills with copies of the settings' bookmarks and that Save writes
 * back. Generate must run first: it builds _gridView and fills _bookMarkList, and a Save with the
 * list still empty would clear every saved bookmark. Each handler changes _bookMarkList and then
 * reassigns it as the grid's DataStore, which is how the grid shows the change. Edit, Delete, Up
 * and Down use the grid's selected row number directly as an index into _bookMarkList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;   
using FTPRushCore.Settings;
using FTPRushCore.Models;
using static FTPRushCore.Settings.Options;

namespace FTPRushDesktop.Settings.OptionDialog
{
    /// <summary>
    /// Options page for saved folder bookmarks. Edits go to the local _bookMarkList, which holds
    /// copies of the settings' BookMark objects, and reach the settings only on Save.
    /// </summary>
    class OptionBookmark : Section
    {

        /// <summary>
        /// Grid bound to _bookMarkList; its two columns read the BookMark properties Name and Path.
        /// </summary>
        GridView _gridView;

        List<BookMark> _bookMarkList = new List<BookMark>();

        public override void Save()
        {
            // Clearing first makes the settings list match the local list exactly; without it,
            // every save would append all bookmarks again.
            Options.Setting.LocalBookMark.Clear();

            // Entries go in in local-list order, so the order set with the up and down buttons is
            // the order saved. The local objects themselves are added, not new copies.
            foreach (BookMark s in _bookMarkList)
            {
                Options.Setting.LocalBookMark.Add(s);
            }         

            base.Save();
        }

        public override string GetText()
        {
            return Options.Lang[L.Bookmark];
        }

        public override Image GetImage()
        {
            return Bitmap.FromResource("FTPRushDesktop.Images.folder.png").WithSize(16, 16);
        }

        void EditSelectRow()
        {
            // SelectedRow is -1 when no row is selected, and then nothing happens.
            int selectRow = _gridView.SelectedRow;

            if (selectRow != -1)
            {
                AddBookmarkDialog addBookmarkDialog = new AddBookmarkDialog(true);
                addBookmarkDialog.Title = Options.Lang[L.Modify] + " " + Options.Lang[L.Bookmark];
                addBookmarkDialog.Icon = Icon.FromResource("FTPRushDesktop.Images.edit.ico");
                // The dialog opens filled with the selected entry, so the user edits it rather
                // than retyping it.
                addBookmarkDialog.Name = _bookMarkList[selectRow].Name;
                addBookmarkDialog.Path = _bookMarkList[selectRow].Path;
                // ShowModal blocks until the dialog closes, so the checks below see the user's
                // final input.
                addBookmarkDialog.ShowModal(OptionsDialog.OptionsWindow);

                // A cancelled dialog or an empty name or path leaves the entry unchanged. Unlike
                // the add button, this does not check for another entry with the same name.
                if (addBookmarkDialog.ResultOK && addBookmarkDialog.Name != string.Empty && addBookmarkDialog.Path != string.Empty)
                {
                    // The entry is changed in place in the local copy; the settings see the change
                    // only after Save.
                    _bookMarkList[selectRow].Name = addBookmarkDialog.Name;
                    _bookMarkList[selectRow].Path = addBookmarkDialog.Path;

                    // Reassigning the same list refreshes the grid, since a plain List<T> raises
                    // no change events for the grid to follow.
                    _gridView.DataStore = _bookMarkList;
                }
            }
        }

        public override Control Generate()
        {

            _gridView = new GridView();
            // TextBoxCell("Name") binds the cell to the BookMark property called Name; the second
            // column binds Path the same way.
            _gridView.Columns.Add(new GridColumn
            {
                HeaderText = Options.Lang[L.Bookmark],
                DataCell = new TextBoxCell("Name"),
                Sortable=true
            });

            _gridView.Columns.Add(new GridColumn
            {
                HeaderText = Options.Lang[L.URL],
                DataCell = new TextBoxCell("Path"),
                Sortable = true
            });

            _gridView.Height = 360;
            // A double click opens the same editor as the edit button.
            _gridView.MouseDoubleClick += _gridView_MouseDoubleClick;

            _gridView.Columns[0].Width = 230;
            _gridView.Columns[1].Width = 230;

            // Copies the BookMark objects into the local list; it is not cleared first, so
            // calling Generate twice would list every bookmark twice.
            foreach (BookMark bookmark in Options.Setting.LocalBookMark)
            {
                _bookMarkList.Add(new BookMark { Name = bookmark.Name, Path = bookmark.Path });
            }

            _gridView.DataStore = _bookMarkList;

            Button buttonAdd = new Button
            {
                ToolTip = Options.Lang[L.Add],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_add.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent,
            };

            buttonAdd.Click += (object sender, EventArgs e) =>
            {
                // The add dialog opens empty, and the same rules apply: a cancel or an empty name
                // or path adds nothing.
                AddBookmarkDialog addBookmarkDialog = new AddBookmarkDialog(true);
                addBookmarkDialog.Title = Options.Lang[L.New] + " " + Options.Lang[L.Bookmark];
                addBookmarkDialog.Icon = Icon.FromResource("FTPRushDesktop.Images.add.ico");
                addBookmarkDialog.ShowModal(OptionsDialog.OptionsWindow);

                if (addBookmarkDialog.ResultOK && addBookmarkDialog.Name != string.Empty && addBookmarkDialog.Path != string.Empty)
                {
                    bool isDuplicate = false;

                    // A name already in the list updates that entry's path instead of adding a
                    // second entry. The comparison is exact and case-sensitive. With "home" at
                    // "/a", adding "home" at "/b" changes the path and the count stays the same,
                    // while "Home" becomes a new entry.
                    foreach (BookMark bookmark in _bookMarkList)
                    {
                        if (bookmark.Name == addBookmarkDialog.Name)
                        {
                            bookmark.Path = addBookmarkDialog.Path;
                            isDuplicate = true;
                            break;
                        }
                    }

                    if (!isDuplicate)
                    {
                        // New names go at the end of the list.
                        _bookMarkList.Add(new BookMark
                        {
                            Name = addBookmarkDialog.Name,
                            Path = addBookmarkDialog.Path
                        });
                    }

                    _gridView.DataStore = _bookMarkList;
                }
            };

            Button buttonEdit = new Button
            {
                ToolTip = Options.Lang[L.Edit],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_edit.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent,
            };

            buttonEdit.Click += (object sender, EventArgs e) =>
            {
                EditSelectRow();
            };

            Button buttonDelete = new Button
            {
                ToolTip = Options.Lang[L.Delete],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_delete.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent
            };

            buttonDelete.Click += (object sender, EventArgs e) =>
            {
                int selectRow = _gridView.SelectedRow;

                // A -1 selection or an empty list does nothing; otherwise the selected index is
                // removed from the local list.
                if (selectRow != -1 && _bookMarkList.Count != 0)
                {
                    _bookMarkList.RemoveAt(selectRow);
                    _gridView.DataStore = _bookMarkList;
                }
            };

            Button buttonUp = new Button
            {
                ToolTip = Options.Lang[L.MoveUp],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_up.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent
            };

            buttonUp.Click += (object sender, EventArgs e) =>
            {
                int selectRow = _gridView.SelectedRow;
                // Row 0 cannot move up, and -1 means no selection. Moving row 2 removes it and
                // reinserts it at index 1, so it swaps places with the entry above.
                if (selectRow != -1 && selectRow != 0 && selectRow < _bookMarkList.Count)
                {
                    BookMark bookMarkBuff = _bookMarkList[selectRow];

                    _bookMarkList.RemoveAt(selectRow);
                    _bookMarkList.Insert(selectRow - 1, bookMarkBuff);
                    _gridView.DataStore = _bookMarkList;
                }
            };

            Button buttonDown = new Button
            {
                ToolTip = Options.Lang[L.MoveDown],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_down.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent
            };

            buttonDown.Click += (object sender, EventArgs e) =>
            {
                int selectRow = _gridView.SelectedRow;

                // The last row, Count - 1, cannot move down, so with three entries only rows 0 and
                // 1 qualify. Row 0 is removed and reinserted at index 1, so it trades places with
                // the entry below.
                if (selectRow != -1 && selectRow < _bookMarkList.Count - 1)
                {
                    var bookMarkBuff = _bookMarkList[selectRow];
                    _bookMarkList.RemoveAt(selectRow);
                    _bookMarkList.Insert(selectRow + 1, bookMarkBuff);
                    _gridView.DataStore = _bookMarkList;
                }
            };

            StackLayout stackLayout = new StackLayout()
            {
                Orientation = Orientation.Horizontal,
            };

            // The buttons appear left to right in the order they are added.
            stackLayout.Items.Add(buttonAdd);
            stackLayout.Items.Add(buttonEdit);
            stackLayout.Items.Add(buttonDelete);
            stackLayout.Items.Add(buttonUp);
            stackLayout.Items.Add(buttonDown);

            DynamicLayout layoutBookmark = new DynamicLayout()
            {
                Padding = new Padding(10)
            };

            // The null cell is an empty spacer between the label and the button strip.
            layoutBookmark.AddSeparateRow(new Label { Text = Options.Lang[L.Bookmark] + ":", VerticalAlignment = VerticalAlignment.Center }, null, stackLayout);

            layoutBookmark.AddRow(_gridView);

            var moduleControl = new DynamicLayout
            {
                Rows =
                {
                    new Controls.Caption(Options.Lang[L.Bookmark],25),
                    new Controls.Frame(layoutBookmark,500)
                }
            };

            return moduleControl;
        }

        /// <summary>
        /// Opens the selected bookmark for editing, or does nothing when no row is selected.
        /// </summary>
        void _gridView_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            EditSelectRow();
        }
    }
}
