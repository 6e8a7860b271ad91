/*
 * Shows the file filter options page, a grid of masks with their colours whose rows can be added,
 * edited, removed and reordered. Generate copies the stored filters into _fileFilterList, which is
 * the grid's DataStore. Every button and the double-click handler change that list in place and
 * then set the DataStore again. Save hands the list itself to Options.Setting.FileFilters, so the
 * order shown in the grid is the order saved. Generate must run before Save, or an empty list is
 * saved.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushDesktop.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FTPRushDesktop.Settings.OptionDialog
{
    class OptionFileFilter : Section
    {
        #region - Field Region -

        GridView gridView;
        /// <summary>
        /// Working list behind the grid; row numbers from the grid are used directly as indexes
        /// into it.
        /// </summary>
        List<RushFileFilter> _fileFilterList = new List<RushFileFilter>();

        #endregion

        #region - Constructor Region -

        public OptionFileFilter()
        { }

        #endregion

        #region - Method Region -

        #region public override - Save()
        public override void Save()
        {
            // Assigns the working list object itself, so the setting holds exactly the rows and
            // order shown in the grid.
            Options.Setting.FileFilters = this._fileFilterList;

            base.Save();
        }
        #endregion
        #region public override - GetImage()
        public override Image GetImage()
        {
            return Bitmap.FromResource("FTPRushDesktop.Images.filter.png").WithSize(16, 16);
        }
        #endregion
        #region public override - GetText()
        public override string GetText()
        {
            return Options.Lang[L.FileFilter];
        }
        #endregion
        #region - Generate()
        public override Control Generate()
        {
            // A null filter setting leaves the list empty instead of failing the loop.
            if (Options.Setting.FileFilters != null)
            {
                foreach (RushFileFilter filter in Options.Setting.FileFilters)
                {
                    this._fileFilterList.Add(filter);
                }
            }

            this.gridView = new GridView();
            // TextBoxCell binds to the filter's Mask property by name.
            this.gridView.Columns.Add(new GridColumn
            {
                HeaderText = Options.Lang[L.FilterMask],
                DataCell = new TextBoxCell("Mask"),
                Sortable = true
            });
            // The colour column shows no text; each cell is filled with the filter's Color value
            // read as an ARGB integer.
            DrawableCell paintCell = new DrawableCell();
            paintCell.Paint += (object sender, DrawableCellPaintEventArgs e) =>
            {
                RushFileFilter filter = e.Item as RushFileFilter;
                // Rows whose item is not a RushFileFilter are left unpainted instead of throwing.
                if (filter != null)
                {
                    e.Graphics.FillRectangle(Color.FromArgb(filter.Color), e.ClipRectangle);
                }
            };
            this.gridView.Columns.Add(new GridColumn
            {
                HeaderText = Options.Lang[L.Color],
                DataCell = paintCell,
            });
            this.gridView.Columns[0].Width = 230;
            this.gridView.Columns[1].Width = 230;
            // A plain List raises no change events, so every handler below sets DataStore again
            // after changing the list to make the grid show the change.
            this.gridView.DataStore = this._fileFilterList;
            // Double-clicking behaves like the Edit button.
            this.gridView.MouseDoubleClick += (object obj, MouseEventArgs e) =>
            {
                this.EditSelectedRow();
            };

            DynamicLayout content = new DynamicLayout
            {
                Padding = new Padding(10),
                DefaultSpacing = new Size(10, 10)
            };
            
            Label labelValue = new Label
            {
                Text = Options.Lang[L.FileFilter] + ":",
                VerticalAlignment = VerticalAlignment.Center
            };

            Button butAdd = new Button()
            {
                ToolTip = Options.Lang[L.Add],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_add.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent
            };
            // The dialog is modal, so the list is only changed after it closes, and only when it
            // reports ResultOK; the new filter goes to the end of the list.
            butAdd.Click += (object sender, EventArgs e) =>
            {
                AddFileFilterDialog dialog = new AddFileFilterDialog();

                dialog.Title = Options.Lang[L.New] + " " + Options.Lang[L.FileFilter];
                dialog.Icon = Icon.FromResource("FTPRushDesktop.Images.add.ico");

                dialog.ShowModal(OptionsDialog.OptionsWindow);

                if (dialog.ResultOK)
                {
                    this._fileFilterList.Add(dialog.RushFileFilter);
                    this.gridView.DataStore = this._fileFilterList;
                }
            };

            Button butEdit = new Button()
            {
                ToolTip = Options.Lang[L.Edit],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_edit.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent
            };
            butEdit.Click += (object sender, EventArgs e) =>
            {
                this.EditSelectedRow();
            };

            Button butRemove = new Button()
            {
                ToolTip = Options.Lang[L.Remove],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_delete.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent
            };
            butRemove.Click += (object sender, EventArgs e) =>
            {
                // SelectedRow is -1 when no row is selected, and the click then does nothing.
                int row = this.gridView.SelectedRow;
                if (row != -1)
                {
                    this._fileFilterList.RemoveAt(row);
                    this.gridView.DataStore = this._fileFilterList;
                }
            };

            Button butUp = new Button()
            {
                ToolTip = Options.Lang[L.Move_Up],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_up.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent
            };
            butUp.Click += (object sender, EventArgs e) =>
            {
                int row = this.gridView.SelectedRow;
                // Row 0 is already at the top, so it is excluded along with -1; for [A, B, C] and
                // row 2, C is taken out and put back at 1, giving [A, C, B].
                if (row != -1 && row != 0 && row < this._fileFilterList.Count)
                {
                    RushFileFilter swap = this._fileFilterList[row];
                    this._fileFilterList.RemoveAt(row);
                    this._fileFilterList.Insert(row - 1, swap);
                    this.gridView.DataStore = this._fileFilterList;
                }
            };

            Button butDown = new Button()
            {
                ToolTip = Options.Lang[L.Move_Down],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_down.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent
            };
            butDown.Click += (object sender, EventArgs e) =>
            {
                int row = this.gridView.SelectedRow;
                // The last row cannot go down, so row must be below Count - 1; for [A, B, C] and
                // row 0 the result is [B, A, C].
                if (row != -1 && row < this._fileFilterList.Count - 1)
                {
                    RushFileFilter swap = this._fileFilterList[row];
                    this._fileFilterList.RemoveAt(row);
                    this._fileFilterList.Insert(row + 1, swap);
                    this.gridView.DataStore = this._fileFilterList;
                }
            };

            StackLayout buttons = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Items = { butAdd, butEdit, butRemove, butUp, butDown }
            };

            // One vertical section without spacing: the null between label and buttons takes the
            // free width so the buttons sit on the right, and yscale lets the grid take the spare
            // height.
            content.BeginVertical(spacing: new Size(0, 0), yscale: true);
            content.AddSeparateRow(labelValue, null, buttons);
            content.Add(this.gridView, yscale: true);
            content.EndBeginVertical();

            return new DynamicLayout
            {
                Rows =
                {
                    new Caption(Options.Lang[L.FileFilter], 25),
                    new Frame(content, 500)
                }
            };
        }
        #endregion
        #region - EditSelectedRow()
        /// <summary>
        /// Shared by the Edit button and double-click: opens the selected filter in the dialog and,
        /// on ResultOK, puts the returned filter back at the same index so its position is kept;
        /// with nothing selected it does nothing.
        /// </summary>
        private void EditSelectedRow()
        {
            int selectedIndex = this.gridView.SelectedRow;

            if (selectedIndex != -1)
            {
                RushFileFilter filter = this._fileFilterList[selectedIndex];
                AddFileFilterDialog dialog = new AddFileFilterDialog
                {
                    RushFileFilter = filter
                };

                dialog.Title = Options.Lang[L.Modify] + " " + Options.Lang[L.FileFilter];
                dialog.Icon = Icon.FromResource("FTPRushDesktop.Images.edit.ico");

                dialog.ShowModal(OptionsDialog.OptionsWindow);

                if (dialog.ResultOK)
                {
                    this._fileFilterList[selectedIndex] = dialog.RushFileFilter;
                    this.gridView.DataStore = this._fileFilterList;
                }
            }
        }
        #endregion

        #endregion
    }
}
