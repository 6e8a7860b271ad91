// Stand-in Eto platform (see Platform.cs): panels, Drawable, TableLayout, Splitter, GroupBox, tabs and the document tabs.
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Eto.Forms.ThemedControls;
using sd = System.Drawing;
using swf = System.Windows.Forms;

namespace Eto.WinForms
{
    class PanelHandler : PanelBase<Box, Panel, Panel.ICallback>
    {
    }

    /// <summary>A panel that also paints through Eto's Graphics.</summary>
    class DrawableHandler : PanelBase<Box, Drawable, Drawable.ICallback>, Drawable.IHandler
    {
        protected override Box CreateControl()
        {
            var box = base.CreateControl();
            box.Paint += (s, e) => Callback.OnPaint(Widget, new PaintEventArgs(new Graphics(new GraphicsHandler(e.Graphics)), e.ClipRectangle.ToEto()));
            return box;
        }

        public void Create() { }
        public void Create(bool largeCanvas) { }
        public void Update(Rectangle region) => Control.Invalidate(region.ToSD());
        /// <summary>
        /// No Graphics is made here and SupportsCreateGraphics is false, so drawing outside Paint
        /// is not possible in this stub; Eto's Windows Forms Drawable creates a Graphics over the
        /// control.
        /// </summary>
        public Graphics CreateGraphics() => null;
        public void CancelTextComposition() { }
        public void CommitTextComposition() { }
        public bool SupportsCreateGraphics => false;

        public bool CanFocus
        {
            get => Control.TabStop;
            set => Control.TabStop = value;
        }
    }

    /// <summary>
    /// The platform's layout engine. Each control fills its cell; unscaled columns and rows take the preferred
    /// size of their largest visible control; scaled ones share what is left equally, and when none is scaled
    /// the last one is.
    /// </summary>
    class TableLayoutHandler : ControlHandler<Box, TableLayout, Control.ICallback>, TableLayout.IHandler
    {
        Control[,] cells = new Control[0, 0];
        bool[] scaleX = new bool[0], scaleY = new bool[0];
        Size spacing;
        Padding padding;

        protected override Box CreateControl() => new Box { Arrange = Arrange };

        public void CreateControl(int cols, int rows)
        {
            foreach (var cell in cells)
                if (cell != null) Control.Controls.Remove(cell.ToNative());
            cells = new Control[cols, rows];
            scaleX = new bool[cols];
            scaleY = new bool[rows];
        }

        public bool GetColumnScale(int column) => scaleX[column];
        public void SetColumnScale(int column, bool scale) => scaleX[column] = scale;
        public bool GetRowScale(int row) => scaleY[row];
        public void SetRowScale(int row, bool scale) => scaleY[row] = scale;

        public Size Spacing
        {
            get => spacing;
            set => spacing = value;
        }

        public Padding Padding
        {
            get => padding;
            set => padding = value;
        }

        public Size ClientSize
        {
            get => Control.ClientSize.ToEto();
            set => Control.ClientSize = value.ToSD();
        }

        public bool RecurseToChildren => true;

        public void Add(Control child, int x, int y)
        {
            var old = cells[x, y];
            if (old != null && old != child) Control.Controls.Remove(old.ToNative());
            cells[x, y] = child;
            if (child != null) Control.Controls.Add(child.ToNative());
            Control.PerformLayout();
        }

        public void Move(Control child, int x, int y)
        {
            Clear(child);
            cells[x, y] = child;
            Control.PerformLayout();
        }

        public void Remove(Control child)
        {
            Clear(child);
            Control.Controls.Remove(child.ToNative());
        }

        void Clear(Control child)
        {
            for (int x = 0; x < cells.GetLength(0); x++)
                for (int y = 0; y < cells.GetLength(1); y++)
                    if (cells[x, y] == child) cells[x, y] = null;
        }

        public void Update() => Control.PerformLayout();

        void Measure(SizeF available, out float[] widths, out float[] heights)
        {
            widths = new float[scaleX.Length];
            heights = new float[scaleY.Length];
            for (int x = 0; x < widths.Length; x++)
                for (int y = 0; y < heights.Length; y++)
                {
                    var cell = cells[x, y];
                    if (cell == null || !cell.Visible) continue;
                    var size = cell.GetPreferredSize(available);
                    widths[x] = Math.Max(widths[x], size.Width);
                    heights[y] = Math.Max(heights[y], size.Height);
                }
        }

        protected override SizeF NaturalSize(SizeF availableSize)
        {
            Measure(availableSize, out var widths, out var heights);
            return new SizeF(widths.Sum() + Math.Max(0, widths.Length - 1) * spacing.Width + padding.Horizontal,
                heights.Sum() + Math.Max(0, heights.Length - 1) * spacing.Height + padding.Vertical);
        }

        /// <summary>Sizes for one direction: unscaled parts keep their preferred size, scaled parts split the rest.</summary>
        static int[] Share(float[] preferred, bool[] scale, int total)
        {
            int n = preferred.Length;
            var sizes = new int[n];
            bool any = scale.Any(s => s);
            int scaled = 0;
            for (int i = 0; i < n; i++)
            {
                if (any ? scale[i] : i == n - 1) scaled++;
                else total -= sizes[i] = (int)Math.Ceiling(preferred[i]);
            }
            int left = Math.Max(0, total);
            for (int i = 0, k = 0; i < n; i++)
            {
                if (!(any ? scale[i] : i == n - 1)) continue;
                sizes[i] = ++k == scaled ? left : (int)Math.Max(0, total) / scaled;
                left -= sizes[i];
            }
            return sizes;
        }

        void Arrange()
        {
            var client = Control.ClientSize;
            var inner = new SizeF(client.Width - padding.Horizontal, client.Height - padding.Vertical);
            Measure(inner, out var widths, out var heights);
            var w = Share(widths, scaleX, (int)inner.Width - Math.Max(0, widths.Length - 1) * spacing.Width);
            var h = Share(heights, scaleY, (int)inner.Height - Math.Max(0, heights.Length - 1) * spacing.Height);
            for (int x = 0, left = padding.Left; x < w.Length; left += w[x++] + spacing.Width)
                for (int y = 0, top = padding.Top; y < h.Length; top += h[y++] + spacing.Height)
                    cells[x, y]?.ToNative()?.SetBounds(left, top, w[x], h[y]);
        }
    }

    /// <summary>Splitter on SplitContainer. A hidden pane collapses; a position set early is applied once laid out.</summary>
    class SplitterHandler : ControlHandler<swf.SplitContainer, Splitter, Splitter.ICallback>, Splitter.IHandler
    {
        const int Half = -1;
        Control panel1, panel2;
        int? pending;
        bool placed;
        SplitterFixedPanel fixedPanel = SplitterFixedPanel.Panel1;

        protected override swf.SplitContainer CreateControl()
        {
            var split = new swf.SplitContainer { Orientation = swf.Orientation.Vertical, SplitterWidth = 4 };
            split.SplitterMoved += (s, e) => Callback.OnPositionChanged(Widget, EventArgs.Empty);
            return split;
        }

        public Orientation Orientation
        {
            get => Control.Orientation == swf.Orientation.Vertical ? Orientation.Horizontal : Orientation.Vertical;
            set => Control.Orientation = value == Orientation.Horizontal ? swf.Orientation.Vertical : swf.Orientation.Horizontal;
        }

        public SplitterFixedPanel FixedPanel
        {
            get => fixedPanel;
            set => Control.FixedPanel = (fixedPanel = value) == SplitterFixedPanel.None ? swf.FixedPanel.None
                : value == SplitterFixedPanel.Panel1 ? swf.FixedPanel.Panel1 : swf.FixedPanel.Panel2;
        }

        int Extent => Control.Orientation == swf.Orientation.Vertical ? Control.Width : Control.Height;

        public int Position
        {
            get => pending >= 0 ? pending.Value : Control.SplitterDistance;
            set
            {
                pending = value;
                AfterLayout();
            }
        }

        public double RelativePosition
        {
            get => Extent > 0 ? (double)Position / Extent : 0.5;
            set => Position = (int)(value * Extent);
        }

        public Size ClientSize
        {
            get => Control.ClientSize.ToEto();
            // Setting the client size does nothing in this stub; Eto's splitter resizes itself to
            // it.
            set { }
        }

        public bool RecurseToChildren => true;

        public int SplitterWidth
        {
            get => Control.SplitterWidth;
            set => Control.SplitterWidth = value;
        }

        public Control Panel1
        {
            get => panel1;
            set => Place(Control.Panel1, ref panel1, value);
        }

        public Control Panel2
        {
            get => panel2;
            set => Place(Control.Panel2, ref panel2, value);
        }

        void Place(swf.SplitterPanel host, ref Control slot, Control value)
        {
            host.Controls.Clear();
            slot = value;
            var native = value.ToNative();
            if (native != null)
            {
                native.Dock = swf.DockStyle.Fill;
                host.Controls.Add(native);
            }
            ChildVisibilityChanged();
        }

        public int Panel1MinimumSize
        {
            get => Control.Panel1MinSize;
            set => Try(() => Control.Panel1MinSize = value);
        }

        public int Panel2MinimumSize
        {
            get => Control.Panel2MinSize;
            set => Try(() => Control.Panel2MinSize = value);
        }

        static void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
                // a size the current bounds cannot take yet is dropped, as Windows Forms does after layout
            }
        }

        public override void ChildVisibilityChanged()
        {
            bool show1 = panel1?.Visible ?? true, show2 = panel2?.Visible ?? true;
            Try(() => Control.Panel1Collapsed = !show1 && show2);
            Try(() => Control.Panel2Collapsed = !show2 && show1);
        }

        /// <summary>Applies the position set before show, or Panel1's preferred size, once the window is up.</summary>
        public override void AfterLayout()
        {
            base.AfterLayout();
            if (pending == null || !Control.Visible || Extent <= 0 || !Input.IsUp(Control)) return;
            int at = pending == Half ? Extent / 2 : pending.Value;
            pending = null;
            placed = true;
            Try(() => Control.SplitterDistance = Math.Max(Control.Panel1MinSize, Math.Min(at, Extent - Control.Panel2MinSize - Control.SplitterWidth)));
        }

        /// <summary>Put into a window that is already up (e.g. a new tab): the position is applied once laid out.</summary>
        public override void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            if (Control.IsHandleCreated) Control.BeginInvoke(new Action(AfterLayout));
        }

        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (pending != null || placed || panel1 == null) return;
            var size = panel1.GetPreferredSize(SizeF.PositiveInfinity);
            pending = fixedPanel == SplitterFixedPanel.None ? Half : (int)(Orientation == Orientation.Horizontal ? size.Width : size.Height);
        }

        protected override SizeF NaturalSize(SizeF availableSize)
        {
            var a = panel1?.Visible == true ? panel1.GetPreferredSize(availableSize) : SizeF.Empty;
            var b = panel2?.Visible == true ? panel2.GetPreferredSize(availableSize) : SizeF.Empty;
            return Orientation == Orientation.Horizontal
                ? new SizeF(a.Width + b.Width + Control.SplitterWidth, Math.Max(a.Height, b.Height))
                : new SizeF(Math.Max(a.Width, b.Width), a.Height + b.Height + Control.SplitterWidth);
        }
    }

    /// <summary>A native GroupBox holding a Box for its content.</summary>
    class GroupBoxHandler : PanelBase<swf.GroupBox, GroupBox, Control.ICallback>, GroupBox.IHandler
    {
        protected override Size Chrome => new Size(Control.Padding.Horizontal + 6, Control.Padding.Vertical + Control.Font.Height + 6);

        public string Text
        {
            get => Control.Text;
            set => Control.Text = value;
        }

        public Color TextColor
        {
            get => Control.ForeColor.ToEto();
            set => Control.ForeColor = value.ToSD();
        }
    }

    class TabControlHandler : ControlHandler<swf.TabControl, TabControl, TabControl.ICallback>, TabControl.IHandler
    {
        DockPosition position = DockPosition.Top;

        protected override swf.TabControl CreateControl()
        {
            var tabs = new swf.TabControl { ImageList = new swf.ImageList { ColorDepth = swf.ColorDepth.Depth32Bit } };
            tabs.SelectedIndexChanged += (s, e) => Callback.OnSelectedIndexChanged(Widget, EventArgs.Empty);
            return tabs;
        }

        public void InsertTab(int index, TabPage page)
        {
            Control.TabPages.Insert(index, (swf.TabPage)page.ControlObject);
            ((TabPageHandler)page.Handler).ShowImage();
        }

        public void ClearTabs() => Control.TabPages.Clear();
        public void RemoveTab(int index, TabPage page) => Control.TabPages.Remove((swf.TabPage)page.ControlObject);

        public int SelectedIndex
        {
            get => Control.SelectedIndex;
            set => Control.SelectedIndex = value;
        }

        public DockPosition TabPosition
        {
            get => position;
            set => Control.Alignment = (position = value) == DockPosition.Bottom ? swf.TabAlignment.Bottom
                : value == DockPosition.Left ? swf.TabAlignment.Left : value == DockPosition.Right ? swf.TabAlignment.Right : swf.TabAlignment.Top;
        }

        public Size ClientSize
        {
            get => Control.DisplayRectangle.Size.ToEto();
            // Setting the client size does nothing in this stub; Eto's tab control resizes itself
            // to it.
            set { }
        }

        public bool RecurseToChildren => true;

        protected override SizeF NaturalSize(SizeF availableSize)
        {
            var size = SizeF.Empty;
            foreach (var page in Widget.Pages)
                size = SizeF.Max(size, page.GetPreferredSize(availableSize));
            return size + new SizeF(8, Control.ItemSize.Height + 8);
        }
    }

    class TabPageHandler : PanelBase<swf.TabPage, TabPage, Control.ICallback>, TabPage.IHandler
    {
        Image image;

        public string Text
        {
            get => Control.Text;
            set => OnUI(() => Control.Text = value);
        }

        public Image Image
        {
            get => image;
            set
            {
                image = value;
                ShowImage();
            }
        }

        /// <summary>Tab images live in the tab control's ImageList, so they show once the page is in one.</summary>
        public void ShowImage()
        {
            var list = (Control.Parent as swf.TabControl)?.ImageList;
            if (list == null || image == null) return;
            list.ImageSize = new sd.Size(16, 16);
            list.Images.Add(image.ToSD());
            Control.ImageIndex = list.Images.Count - 1;
        }
    }

    /// <summary>
    /// Eto's themed document tabs. A double-click on the tab strip raises the control's MouseDoubleClick, and its
    /// ContextMenu opens only on a right-click on a tab, after that tab is selected.
    /// </summary>
    class DocumentControlHandler : ThemedDocumentControlHandler, IContextMenuHost
    {
        ContextMenu tabMenu;

        Drawable Strip => (Drawable)Control.Rows[0].Cells[0].Control;

        public new ContextMenu ContextMenu
        {
            get => tabMenu;
            set => tabMenu = value;
        }

        protected override void Initialize()
        {
            base.Initialize();
            Strip.MouseUp += (s, e) =>
            {
                if (e.Buttons == MouseButtons.Alternate && tabMenu != null) tabMenu.Show(Strip, e.Location);
            };
        }

        public override void AttachEvent(string id)
        {
            if (id == Eto.Forms.Control.MouseDoubleClickEvent)
                Strip.MouseDoubleClick += (s, e) => Callback.OnMouseDoubleClick(Widget, e);
            else
                base.AttachEvent(id);
        }
    }
}
