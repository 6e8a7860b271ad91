// Stand-in Eto platform (see Platform.cs): GridView on DataGridView (virtual mode), TreeGridView on TreeView, columns and cells.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using sd = System.Drawing;
using swf = System.Windows.Forms;

namespace Eto.WinForms
{
    /// <summary>Cells only carry their bindings (read by the grids) and a few display settings.</summary>
    class CellHandler : WidgetHandler<object, Cell>, TextBoxCell.IHandler, ImageTextCell.IHandler, DrawableCell.IHandler
    {
        /// <summary>
        /// The alignments, auto-select mode and image interpolation are only stored and nothing in
        /// these grids reads them, so they change nothing on screen; in Eto they set how a cell
        /// places its text and scales its image.
        /// </summary>
        public TextAlignment TextAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public AutoSelectMode AutoSelectMode { get; set; }
        public ImageInterpolation ImageInterpolation { get; set; }
    }

    static class Cells
    {
        public static string TextOf(Cell cell, object item) =>
            cell is ImageTextCell image ? image.TextBinding?.GetValue(item) : (cell as TextBoxCell)?.Binding?.GetValue(item);

        public static void SetText(Cell cell, object item, string text)
        {
            if (cell is ImageTextCell image) image.TextBinding?.SetValue(item, text);
            else (cell as TextBoxCell)?.Binding?.SetValue(item, text);
        }

        public static Image ImageOf(Cell cell, object item) => (cell as ImageTextCell)?.ImageBinding?.GetValue(item);
    }

    class GridColumnHandler : WidgetHandler<swf.DataGridViewTextBoxColumn, GridColumn>, GridColumn.IHandler
    {
        Cell cell;
        bool editable;

        protected override swf.DataGridViewTextBoxColumn CreateControl() =>
            new swf.DataGridViewTextBoxColumn { SortMode = swf.DataGridViewColumnSortMode.Programmatic, ReadOnly = true };

        public string HeaderText
        {
            get => Control.HeaderText;
            set => Control.HeaderText = value;
        }

        public bool Resizable
        {
            get => Control.Resizable != swf.DataGridViewTriState.False;
            set => Control.Resizable = value ? swf.DataGridViewTriState.True : swf.DataGridViewTriState.False;
        }

        public bool Sortable { get; set; }
        /// <summary>
        /// AutoSize, Expand, MaxWidth, DisplayIndex and HeaderTextAlignment are only stored and
        /// never passed to the native column; Eto applies them to the column's sizing, order and
        /// header alignment.
        /// </summary>
        public bool AutoSize { get; set; }

        public int Width
        {
            get => Control.Width;
            set => Control.Width = Math.Max(Control.MinimumWidth, value);
        }

        /// <summary>An image-and-text cell leaves room on the left for the image.</summary>
        public Cell DataCell
        {
            get => cell;
            set
            {
                cell = value;
                if (value is ImageTextCell) Control.DefaultCellStyle.Padding = new swf.Padding(20, 0, 0, 0);
            }
        }

        public bool Editable
        {
            get => editable;
            set => Control.ReadOnly = !(editable = value);
        }

        public bool Visible
        {
            get => Control.Visible;
            set => Control.Visible = value;
        }

        public bool Expand { get; set; }
        public TextAlignment HeaderTextAlignment { get; set; }

        public int MinWidth
        {
            get => Control.MinimumWidth;
            set => Control.MinimumWidth = Math.Max(2, value);
        }

        public int MaxWidth { get; set; }
        public int DisplayIndex { get; set; }

        public string HeaderToolTip
        {
            get => Control.ToolTipText;
            set => Control.ToolTipText = value;
        }

        /// <summary>
        /// Only stored: no cell tool tips are shown in this stub, unlike Eto, which shows the bound
        /// text as a cell's tool tip.
        /// </summary>
        public IIndirectBinding<string> CellToolTipBinding { get; set; }
    }

    /// <summary>Cell formatting written into the native cell style.</summary>
    class FormatArgs : GridCellFormatEventArgs
    {
        readonly swf.DataGridViewCellStyle style;
        Font font;

        public FormatArgs(GridColumn column, object item, int row, swf.DataGridViewCellStyle style) : base(column, item, row) => this.style = style;

        public override Font Font
        {
            get => font;
            set => style.Font = (font = value).ToSD();
        }

        public override Color BackgroundColor
        {
            get => style.BackColor.ToEto();
            set => style.BackColor = value.ToSD();
        }

        public override Color ForegroundColor
        {
            get => style.ForeColor.ToEto();
            set => style.ForeColor = value.ToSD();
        }
    }

    /// <summary>Selection, editing and hit tests shared by the two grids.</summary>
    abstract class GridBase<TC, TW, TCb> : ControlHandler<TC, TW, TCb>
        where TC : swf.Control where TW : Grid where TCb : Grid.ICallback
    {
        protected bool Editing, CancelRequested;

        public bool ShowHeader { get; set; } = true;
        public int RowHeight { get; set; }
        public bool AllowColumnReordering { get; set; }
        /// <summary>
        /// GridLines, Border and AllowEmptySelection are only stored here, and cells are drawn with
        /// no border; in Eto they set the grid lines, the border and whether the selection may
        /// become empty.
        /// </summary>
        public GridLines GridLines { get; set; }
        public BorderType Border { get; set; }
        public bool AllowEmptySelection { get; set; } = true;
        public virtual bool AllowMultipleSelection { get; set; }
        public bool IsEditing => Editing;

        protected GridViewCellEventArgs CellArgs(int row, int column, object item) =>
            new GridViewCellEventArgs(column >= 0 && column < Widget.Columns.Count ? Widget.Columns[column] : null, row, column, item);

        /// <summary>Raises CellEditing; a CancelEdit call from the handler cancels the edit.</summary>
        protected bool StartEditing(int row, int column, object item)
        {
            Editing = true;
            CancelRequested = false;
            Callback.OnCellEditing(Widget, CellArgs(row, column, item));
            if (CancelRequested) Editing = false;
            return !CancelRequested;
        }

        protected void EndEditing(int row, int column, object item)
        {
            Editing = false;
            Callback.OnCellEdited(Widget, CellArgs(row, column, item));
        }

        protected override SizeF NaturalSize(SizeF availableSize) => new SizeF(100, 100);
    }

    class GridViewHandler : GridBase<swf.DataGridView, GridView, GridView.ICallback>, GridView.IHandler
    {
        IEnumerable<object> store;
        List<object> items = new List<object>();
        bool quiet, editRequested, pristine;

        protected override swf.DataGridView CreateControl()
        {
            var grid = new swf.DataGridView
            {
                VirtualMode = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                RowHeadersVisible = false, SelectionMode = swf.DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                EditMode = swf.DataGridViewEditMode.EditProgrammatically, AutoGenerateColumns = false, StandardTab = true,
                BackgroundColor = sd.SystemColors.Window, CellBorderStyle = swf.DataGridViewCellBorderStyle.None,
                ColumnHeadersHeightSizeMode = swf.DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            };
            grid.RowTemplate.Height = 20;
            grid.CellValueNeeded += (s, e) => e.Value = Item(e.RowIndex) is object item ? Cells.TextOf(Column(e.ColumnIndex)?.DataCell, item) : null;
            grid.CellValuePushed += (s, e) => Cells.SetText(Column(e.ColumnIndex)?.DataCell, Item(e.RowIndex), e.Value as string);
            // only BeginEdit starts an edit (Mono's grid would also start one on a typed key)
            grid.CellBeginEdit += (s, e) => e.Cancel = !editRequested || !StartEditing(e.RowIndex, e.ColumnIndex, Item(e.RowIndex));
            // Mono's grid still uses its current cell once this returns, so a handler that relists the rows runs after it
            grid.CellEndEdit += (s, e) =>
            {
                var item = Item(e.RowIndex);
                Editing = false;
                grid.BeginInvoke(new Action(() => EndEditing(e.RowIndex, e.ColumnIndex, item)));
            };
            grid.SelectionChanged += (s, e) =>
            {
                if (!quiet) Callback.OnSelectionChanged(Widget, EventArgs.Empty);
            };
            grid.ColumnHeaderMouseClick += (s, e) =>
            {
                var column = Column(e.ColumnIndex);
                if (column != null && column.Sortable) Callback.OnColumnHeaderClick(Widget, new GridColumnEventArgs(column));
            };
            grid.ColumnWidthChanged += (s, e) => Callback.OnColumnWidthChanged(Widget, new GridColumnEventArgs(Column(e.Column.Index)));
            grid.CellFormatting += (s, e) =>
            {
                if (IsEventHandled(Grid.CellFormattingEvent) && Item(e.RowIndex) is object item)
                    Callback.OnCellFormatting(Widget, new FormatArgs(Column(e.ColumnIndex), item, e.RowIndex, e.CellStyle));
            };
            grid.CellPainting += Paint;
            // a grid starts without a selection; Windows Forms selects the first row when it is shown
            grid.VisibleChanged += (s, e) =>
            {
                if (grid.Visible && pristine) grid.BeginInvoke(new Action(() => { if (pristine) ClearSelection(); }));
            };
            grid.MouseDown += (s, e) => pristine = false;
            grid.KeyDown += (s, e) => pristine = false;
            return grid;
        }

        protected override void Initialize()
        {
            base.Initialize();
            Widget.Columns.CollectionChanged += (s, e) =>
            {
                Control.Columns.Clear();
                foreach (var column in Widget.Columns)
                    Control.Columns.Add((swf.DataGridViewColumn)column.ControlObject);
                Control.RowCount = Control.Columns.Count > 0 ? items.Count : 0;
            };
        }

        GridColumn Column(int index) => index >= 0 && index < Widget.Columns.Count ? Widget.Columns[index] : null;
        object Item(int row) => row >= 0 && row < items.Count ? items[row] : null;

        /// <summary>Draws image-and-text cells and lets drawable cells paint themselves.</summary>
        void Paint(object sender, swf.DataGridViewCellPaintingEventArgs e)
        {
            var cell = Column(e.ColumnIndex)?.DataCell;
            var item = Item(e.RowIndex);
            if (item == null || !(cell is ImageTextCell || cell is DrawableCell)) return;
            bool selected = (e.State & swf.DataGridViewElementStates.Selected) != 0;
            var b = e.CellBounds;
            using (var back = new sd.SolidBrush(selected ? e.CellStyle.SelectionBackColor : e.CellStyle.BackColor))
                e.Graphics.FillRectangle(back, b);
            if (cell is DrawableCell drawable)
            {
                var callback = (DrawableCell.ICallback)((ICallbackSource)drawable).Callback;
                callback.OnPaint(drawable, new DrawableCellPaintEventArgs(new Graphics(new GraphicsHandler(e.Graphics)), new RectangleF(b.X, b.Y, b.Width, b.Height),
                    selected ? CellStates.Selected : CellStates.None, item));
            }
            else
            {
                int size = Math.Min(16, b.Height - 2);
                var image = Cells.ImageOf(cell, item).ToSD();
                if (image != null) e.Graphics.DrawImage(image, b.X + 2, b.Y + (b.Height - size) / 2, size, size);
                swf.TextRenderer.DrawText(e.Graphics, e.FormattedValue as string, e.CellStyle.Font, new sd.Rectangle(b.X + size + 6, b.Y, b.Width - size - 8, b.Height),
                    selected ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor,
                    swf.TextFormatFlags.VerticalCenter | swf.TextFormatFlags.EndEllipsis | swf.TextFormatFlags.NoPrefix);
            }
            e.Handled = true;
        }

        public IEnumerable<object> DataStore
        {
            get => store;
            set
            {
                if (store is INotifyCollectionChanged old) old.CollectionChanged -= Changed;
                store = value;
                if (store is INotifyCollectionChanged now) now.CollectionChanged += Changed;
                OnUI(() => Reload(true));
            }
        }

        void Changed(object sender, NotifyCollectionChangedEventArgs e) => OnUI(() => Reload(e.Action == NotifyCollectionChangedAction.Reset));

        /// <summary>Takes the rows from the store again; a new or reset store starts without a selection.</summary>
        void Reload(bool clearSelection)
        {
            if (Control.IsCurrentCellInEditMode) Control.CancelEdit();
            quiet = true;
            items = store?.ToList() ?? new List<object>();
            Control.RowCount = items.Count;
            quiet = false;
            Control.Invalidate();
            if (clearSelection) ClearSelection();
        }

        void ClearSelection()
        {
            pristine = true;
            quiet = true;
            Control.ClearSelection();
            try
            {
                Control.CurrentCell = null;
            }
            catch (InvalidOperationException)
            {
                // an edit in progress keeps the current cell
            }
            quiet = false;
            Callback.OnSelectionChanged(Widget, EventArgs.Empty);
        }

        public IEnumerable<object> SelectedItems => SelectedRows.Select(Item).ToList();

        public IEnumerable<int> SelectedRows
        {
            get => Control.SelectedRows.Cast<swf.DataGridViewRow>().Select(r => r.Index).OrderBy(i => i).ToList();
            set
            {
                pristine = false;
                quiet = true;
                Control.ClearSelection();
                foreach (var row in value.Where(r => r >= 0 && r < items.Count))
                    Control.Rows[row].Selected = true;
                quiet = false;
                Callback.OnSelectionChanged(Widget, EventArgs.Empty);
            }
        }

        public override bool AllowMultipleSelection
        {
            get => Control.MultiSelect;
            set => Control.MultiSelect = value;
        }

        public void SelectRow(int row)
        {
            if (row < 0 || row >= items.Count) return;
            pristine = false;
            if (Control.SelectedRows.Count == 0 && Control.Columns.Count > 0) Control.CurrentCell = Control[0, row];
            Control.Rows[row].Selected = true;
        }

        public void UnselectRow(int row)
        {
            if (row >= 0 && row < items.Count) Control.Rows[row].Selected = false;
        }

        public void SelectAll() => Control.SelectAll();
        public void UnselectAll() => Control.ClearSelection();

        public void BeginEdit(int row, int column)
        {
            if (row < 0 || row >= items.Count) return;
            Control.CurrentCell = Control[column, row];
            editRequested = true;
            Control.BeginEdit(true);
            editRequested = false;
        }

        public bool CommitEdit() => Control.EndEdit();

        public bool CancelEdit()
        {
            CancelRequested = true;
            if (!Control.IsCurrentCellInEditMode) return true;
            Control.CancelEdit();
            return Control.EndEdit();
        }

        public void ScrollToRow(int row)
        {
            if (row < 0 || row >= items.Count || Control.Rows[row].Displayed) return;
            try
            {
                Control.FirstDisplayedScrollingRowIndex = row;
            }
            catch (InvalidOperationException)
            {
                // the grid is not laid out yet
            }
        }

        /// <summary>
        /// The row list is ignored and the whole grid repaints, which fetches every shown value
        /// again; Eto reloads only the given rows.
        /// </summary>
        public void ReloadData(IEnumerable<int> rows) => Control.Invalidate();

        public GridCell GetCellAt(PointF location)
        {
            var hit = Control.HitTest((int)location.X, (int)location.Y);
            if (hit.Type == swf.DataGridViewHitTestType.Cell && Item(hit.RowIndex) is object item)
                return new GridCell(Column(hit.ColumnIndex), hit.ColumnIndex, hit.RowIndex, GridCellType.Data, item);
            if (hit.Type == swf.DataGridViewHitTestType.ColumnHeader)
                return new GridCell(Column(hit.ColumnIndex), hit.ColumnIndex, -1, GridCellType.ColumnHeader, null);
            return new GridCell(null, -1, -1, GridCellType.None, null);
        }

        /// <summary>The row under a drag, and whether it is over the row or before or after it.</summary>
        public GridViewDragInfo GetDragInfo(DragEventArgs args)
        {
            var hit = Control.HitTest((int)args.Location.X, (int)args.Location.Y);
            var item = Item(hit.RowIndex);
            if (item == null) return new GridViewDragInfo(Widget, null, items.Count, GridDragPosition.After);
            var r = Control.GetRowDisplayRectangle(hit.RowIndex, false);
            float y = args.Location.Y - r.Top;
            var position = y < r.Height / 4f ? GridDragPosition.Before : y > r.Height * 3 / 4f ? GridDragPosition.After : GridDragPosition.Over;
            return new GridViewDragInfo(Widget, item, hit.RowIndex, position);
        }

        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Control.ColumnHeadersVisible = ShowHeader;
            Control.AllowUserToOrderColumns = AllowColumnReordering;
            if (RowHeight > 0) Control.RowTemplate.Height = RowHeight;
        }
    }

    /// <summary>TreeGridView on TreeView: one column of text (and image) per node, rows counted over the visible nodes.</summary>
    class TreeGridViewHandler : GridBase<swf.TreeView, TreeGridView, TreeGridView.ICallback>, TreeGridView.IHandler
    {
        ITreeGridStore<ITreeGridItem> store;
        readonly Dictionary<Image, int> images = new Dictionary<Image, int>();
        bool loading;

        protected override swf.TreeView CreateControl()
        {
            var tree = new swf.TreeView
            {
                HideSelection = false, ImageList = new swf.ImageList { ColorDepth = swf.ColorDepth.Depth32Bit, ImageSize = new sd.Size(16, 16) },
            };
            tree.AfterSelect += (s, e) =>
            {
                if (loading) return;
                Callback.OnSelectedItemChanged(Widget, EventArgs.Empty);
                Callback.OnSelectionChanged(Widget, EventArgs.Empty);
            };
            // a press selects the row under it, as elsewhere (Mono's tree selects on release), so a drag starts from that row
            tree.MouseDown += (s, e) => tree.SelectedNode = tree.GetNodeAt(e.Location) ?? tree.SelectedNode;
            tree.BeforeLabelEdit += (s, e) => e.CancelEdit = !StartEditing(Row(e.Node), 0, e.Node.Tag);
            tree.AfterLabelEdit += (s, e) =>
            {
                var item = e.Node.Tag;
                if (e.Label != null) Cells.SetText(Cell, item, e.Label);
                EndEditing(Row(e.Node), 0, item);
                e.CancelEdit = true;
                e.Node.Text = Cells.TextOf(Cell, item) ?? "";
                tree.LabelEdit = Widget.Columns.FirstOrDefault()?.Editable ?? false;
            };
            tree.AfterExpand += (s, e) => Expanded(e.Node, true);
            tree.AfterCollapse += (s, e) => Expanded(e.Node, false);
            return tree;
        }

        void Expanded(swf.TreeNode node, bool expanded)
        {
            var item = (ITreeGridItem)node.Tag;
            item.Expanded = expanded;
            if (loading) return;
            if (expanded) Callback.OnExpanded(Widget, new TreeGridViewItemEventArgs(item));
            else Callback.OnCollapsed(Widget, new TreeGridViewItemEventArgs(item));
        }

        Cell Cell => Widget.Columns.FirstOrDefault()?.DataCell;

        IEnumerable<swf.TreeNode> Rows(swf.TreeNodeCollection nodes)
        {
            foreach (swf.TreeNode node in nodes)
            {
                yield return node;
                if (node.IsExpanded)
                    foreach (var child in Rows(node.Nodes))
                        yield return child;
            }
        }

        IEnumerable<swf.TreeNode> All(swf.TreeNodeCollection nodes) =>
            nodes.Cast<swf.TreeNode>().SelectMany(n => new[] { n }.Concat(All(n.Nodes)));

        int Row(swf.TreeNode node) => Rows(Control.Nodes).TakeWhile(n => n != node).Count();
        swf.TreeNode NodeAt(int row) => row < 0 ? null : Rows(Control.Nodes).ElementAtOrDefault(row);

        void Load(swf.TreeNodeCollection nodes, ITreeGridStore<ITreeGridItem> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var node = new swf.TreeNode(Cells.TextOf(Cell, item) ?? "") { Tag = item };
                var image = Cells.ImageOf(Cell, item);
                if (image != null)
                {
                    if (!images.TryGetValue(image, out int index))
                    {
                        Control.ImageList.Images.Add(image.ToSD());
                        images[image] = index = Control.ImageList.Images.Count - 1;
                    }
                    node.ImageIndex = node.SelectedImageIndex = index;
                }
                nodes.Add(node);
                if (item.Expandable && item is ITreeGridStore<ITreeGridItem> children)
                {
                    Load(node.Nodes, children);
                    if (item.Expanded) node.Expand();
                }
            }
        }

        public ITreeGridStore<ITreeGridItem> DataStore
        {
            get => store;
            set
            {
                store = value;
                ReloadData();
            }
        }

        /// <summary>Builds the nodes again from the store, keeping the selected item.</summary>
        public void ReloadData()
        {
            var selected = SelectedItem;
            loading = true;
            Control.BeginUpdate();
            Control.Nodes.Clear();
            if (store != null) Load(Control.Nodes, store);
            Control.EndUpdate();
            Control.LabelEdit = Widget.Columns.FirstOrDefault()?.Editable ?? false;
            Control.SelectedNode = All(Control.Nodes).FirstOrDefault(n => n.Tag == selected);
            loading = false;
            if (SelectedItem != selected) Callback.OnSelectionChanged(Widget, EventArgs.Empty);
        }

        /// <summary>
        /// Both arguments are ignored and the whole tree is rebuilt; Eto reloads only the given
        /// item, and its children only when asked.
        /// </summary>
        public void ReloadItem(ITreeGridItem item, bool reloadChildren) => ReloadData();

        public ITreeGridItem SelectedItem
        {
            get => Control.SelectedNode?.Tag as ITreeGridItem;
            set => Control.SelectedNode = All(Control.Nodes).FirstOrDefault(n => n.Tag == value);
        }

        public IEnumerable<object> SelectedItems => SelectedItem == null ? new object[0] : new object[] { SelectedItem };

        public IEnumerable<int> SelectedRows
        {
            get => Control.SelectedNode == null ? new int[0] : new[] { Row(Control.SelectedNode) };
            // Only the first given row is selected, since this tree keeps a single selected node;
            // Eto's tree grid can select several rows when multiple selection is on.
            set => SelectRow(value.DefaultIfEmpty(-1).First());
        }

        public void SelectRow(int row) => Control.SelectedNode = NodeAt(row) ?? Control.SelectedNode;
        /// <summary>
        /// Clears the selection whatever row is given, unlike Eto, which unselects only that row.
        /// </summary>
        public void UnselectRow(int row) => Control.SelectedNode = null;
        /// <summary>
        /// Does nothing in this stub; Eto's tree grid selects every row when multiple selection is
        /// allowed.
        /// </summary>
        public void SelectAll() { }
        public void UnselectAll() => Control.SelectedNode = null;

        public void BeginEdit(int row, int column)
        {
            var node = NodeAt(row);
            if (node == null) return;
            Control.LabelEdit = true;
            node.BeginEdit();
        }

        public bool CommitEdit()
        {
            Control.SelectedNode?.EndEdit(false);
            return true;
        }

        public bool CancelEdit()
        {
            CancelRequested = true;
            if (Editing) Control.SelectedNode?.EndEdit(true);
            return true;
        }

        public void ScrollToRow(int row) => NodeAt(row)?.EnsureVisible();

        public TreeGridCell GetCellAt(PointF location)
        {
            var node = Control.GetNodeAt((int)location.X, (int)location.Y);
            return node == null ? new TreeGridCell(null, -1, GridCellType.None, null)
                : new TreeGridCell(Widget.Columns.FirstOrDefault(), 0, GridCellType.Data, node.Tag);
        }

        /// <summary>The node under a drag: over it, or before or after it near its top or bottom edge.</summary>
        public TreeGridViewDragInfo GetDragInfo(DragEventArgs args)
        {
            var node = Control.GetNodeAt((int)args.Location.X, (int)args.Location.Y);
            if (node == null) return new TreeGridViewDragInfo(Widget, null, null, null, GridDragPosition.Over);
            var item = (ITreeGridItem)node.Tag;
            float y = args.Location.Y - node.Bounds.Top, h = node.Bounds.Height;
            var position = y < h / 4 ? GridDragPosition.Before : y > h * 3 / 4 ? GridDragPosition.After : GridDragPosition.Over;
            return new TreeGridViewDragInfo(Widget, item.Parent, item, node.Index, position);
        }

        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (RowHeight > 0) Control.ItemHeight = RowHeight;
        }
    }
}
