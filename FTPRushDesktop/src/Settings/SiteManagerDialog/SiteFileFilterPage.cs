/*
 * Builds a site settings page that shows the site's file filters in a grid, each row with its mask
 * and a swatch of its color, plus a checkbox for IncludeGlobalFileFilter. The page works on its
 * own list. The add, edit, remove and move buttons change that list, through modal dialogs or in
 * place, and then reset the grid's DataStore. Save assigns the list and the checkbox value to
 * ServerItem.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Eto.Forms;
using Eto.Drawing;

using FTPRushCore.Models;
using FTPRushDesktop.Settings.OptionDialog;
using FTPRushCore.Settings;
using static FTPRushCore.Settings.Options;

namespace FTPRushDesktop.Settings.SiteManagerDialog
{
    internal class SiteFileFilterPage : SitePage
    {
        private CheckBox checkBox;
        private GridView gridView;
        /// <summary>
        /// Starts as a new list holding the server's filters, or empty when the server or its list
        /// is null; a grid row's index is its index in this list.
        /// </summary>
        private List<RushFileFilter> _rushFileFilters { get; set; }

        /// <summary>
        /// The page edits a copy of the site's filters, which Save hands over.
        /// </summary>
        public SiteFileFilterPage(Server server) : base(server)
        {
            // With no server, the checkbox starts checked.
            this.checkBox = new CheckBox() { Text = Lang[L.INCLUDE_GLOBAL_FILTER], Checked = server?.IncludeGlobalFileFilter ?? true };
            this._rushFileFilters = new List<RushFileFilter>(server?.FileFilters ?? new List<RushFileFilter>());

            this.gridView = new GridView();
            // TextBoxCell("Mask") binds the column to each row's Mask property by name.
            this.gridView.Columns.Add(new GridColumn { HeaderText = Lang[L.FilterMask], DataCell = new TextBoxCell("Mask"), Width = 230 });
            var paintCell = new DrawableCell();
            paintCell.Paint += ColorCell_Paint;
            this.gridView.Columns.Add(new GridColumn { HeaderText = Lang[L.Color], DataCell = paintCell, Width = 230 });
            // The grid shows this list object itself; each handler below reassigns DataStore after
            // changing the list so that the rows are reloaded.
            this.gridView.DataStore = this._rushFileFilters;
            this.gridView.MouseDoubleClick += GridView_MouseDoubleClick;

            var buttons = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Items =
                {
                    NewButton("button_add.png", L.Add, AddButton_Click),
                    NewButton("button_edit.png", L.Edit, EditButton_Click),
                    NewButton("button_delete.png", L.Remove, RemoveButton_Click),
                    NewButton("button_up.png", L.Move_Up, MoveUpButton_Click),
                    NewButton("button_down.png", L.Move_Down, MoveDownButton_Click)
                }
            };

            this.Layout.AddRow(this.checkBox);
            this.Layout.BeginVertical(spacing: new Size(0, 0), yscale: true);
            this.Layout.AddSeparateRow(new Label { Text = Lang[L.FileFilter] + ":", VerticalAlignment = VerticalAlignment.Center }, null, buttons);
            this.Layout.Add(this.gridView, yscale: true);
            this.Layout.EndVertical();
        }

        /// <summary>
        /// Creates a 30x30 icon button from the embedded image FTPRushDesktop.Images.&lt;image&gt;,
        /// scaled to 24x24, with the localized text for toolTip as its tooltip and the given click
        /// handler attached.
        /// </summary>
        private static Button NewButton(string image, L toolTip, EventHandler<EventArgs> click)
        {
            var button = new Button
            {
                ToolTip = Lang[toolTip],
                Image = Bitmap.FromResource("FTPRushDesktop.Images." + image).WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent
            };
            button.Click += click;
            return button;
        }

        public override void Save()
        {
            if (this.ServerItem != null)
            {
                this.ServerItem.IncludeGlobalFileFilter = this.checkBox.Checked.Value;
                // Hands over the page's list itself rather than a copy, so any later edits on this
                // page also reach ServerItem.FileFilters.
                this.ServerItem.FileFilters = this._rushFileFilters;
            }
        }

        private void GridView_MouseDoubleClick(object obj, MouseEventArgs e)
        {
            this.EditSelectedFilter();
        }

        private void AddButton_Click(object sender, EventArgs e)
        {
            // A filter is added, at the end of the list, only when the dialog reports ResultOK.
            var dialog = new AddFileFilterDialog();
            dialog.Title = Lang[L.VC_Add] + " " + Lang[L.VC_FileFilter];
            dialog.Icon = Icon.FromResource("FTPRushDesktop.Images.add.ico");
            dialog.ShowModal(SiteManagerDialog.SiteManagerWindow);
            if (dialog.ResultOK)
            {
                this._rushFileFilters.Add(dialog.RushFileFilter);
                this.gridView.DataStore = this._rushFileFilters;
            }
        }

        private void EditButton_Click(object sender, EventArgs e)
        {
            this.EditSelectedFilter();
        }

        /// <summary>
        /// Shared by double-click and the Edit button; a SelectedRow of -1 means no row is
        /// selected, so nothing happens.
        /// </summary>
        private void EditSelectedFilter()
        {
            var index = this.gridView.SelectedRow;
            if (index != -1)
            {
                var filter = this._rushFileFilters[index];
                var dialog = new AddFileFilterDialog() { RushFileFilter = filter };
                dialog.Title = Lang[L.VC_Edit] + " " + Lang[L.VC_FileFilter];
                dialog.Icon = Icon.FromResource("FTPRushDesktop.Images.edit.ico");
                dialog.ShowModal(SiteManagerDialog.SiteManagerWindow);
                if (dialog.ResultOK)
                {
                    // The slot takes whatever filter the dialog returns, so the filter keeps its
                    // position in the list.
                    this._rushFileFilters[index] = dialog.RushFileFilter;
                    this.gridView.DataStore = this._rushFileFilters;
                }
            }
        }

        private void RemoveButton_Click(object sender, EventArgs e)
        {
            var index = this.gridView.SelectedRow;
            if (index != -1)
            {
                // Before Save, this changes only the page's copy, not the server's list.
                this._rushFileFilters.RemoveAt(index);
                this.gridView.DataStore = this._rushFileFilters;
            }
        }

        private void MoveUpButton_Click(object sender, EventArgs e)
        {
            var index = this.gridView.SelectedRow;
            // Row 0 cannot move up. For example, index 2 is removed and reinserted at 1, which
            // swaps it with the row above.
            if (index != -1 && index != 0 && index < this._rushFileFilters.Count)
            {
                var filter = this._rushFileFilters[index];
                this._rushFileFilters.RemoveAt(index);
                this._rushFileFilters.Insert(index - 1, filter);
                this.gridView.DataStore = this._rushFileFilters;
            }
        }

        private void MoveDownButton_Click(object sender, EventArgs e)
        {
            var index = this.gridView.SelectedRow;
            // The last row (Count - 1) cannot move down. With four filters, index 1 is removed and
            // reinserted at 2, which swaps it with the row below.
            if (index != -1 && index < this._rushFileFilters.Count - 1)
            {
                var filter = this._rushFileFilters[index];
                this._rushFileFilters.RemoveAt(index);
                this._rushFileFilters.Insert(index + 1, filter);
                this.gridView.DataStore = this._rushFileFilters;
            }
        }

        /// <summary>
        /// Fills the whole cell with the filter's Color, read as a packed ARGB integer; a row whose
        /// item is not a RushFileFilter is left unpainted.
        /// </summary>
        private static void ColorCell_Paint(object sender, DrawableCellPaintEventArgs e)
        {
            var filter = e.Item as RushFileFilter;
            if (filter != null)
                e.Graphics.FillRectangle(Color.FromArgb(filter.Color), e.ClipRectangle);
        }
    }
}
