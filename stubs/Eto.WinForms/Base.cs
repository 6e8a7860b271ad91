// Stand-in Eto platform (see Platform.cs): the control and container base handlers, and the routing of keys and mouse to Eto.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Eto.Forms;
using sd = System.Drawing;
using swf = System.Windows.Forms;

namespace Eto.WinForms
{
    /// <summary>What the input router and the layout need from any control handler.</summary>
    interface IEtoControl
    {
        Control EtoControl { get; }
        Control.ICallback Events { get; }
        bool Handles(string id);
        void ChildVisibilityChanged();
        void AfterLayout();
    }

    /// <summary>A plain Windows Forms container whose children are placed by its Eto handler.</summary>
    class Box : swf.Panel
    {
        public Action Arrange;

        public Box()
        {
            SetStyle(swf.ControlStyles.OptimizedDoubleBuffer | swf.ControlStyles.ResizeRedraw | swf.ControlStyles.SupportsTransparentBackColor, true);
        }

        /// <summary>Children are placed once the window is up (<see cref="Input.LayoutTree"/> does the first pass).</summary>
        protected override void OnLayout(swf.LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (Input.IsUp(this)) Arrange?.Invoke();
        }
    }

    /// <summary>Control.IHandler over a Windows Forms control.</summary>
    abstract class ControlHandler<TC, TW, TCb> : WidgetHandler<TC, TW, TCb>, Control.IHandler, IEtoControl
        where TC : swf.Control where TW : Control where TCb : Control.ICallback
    {
        protected Size UserSize = new Size(-1, -1);
        Color background = Colors.Transparent;
        string toolTip;
        bool visible = true, shown;
        ContextMenu contextMenu;
        Font font;

        protected override TC CreateControl() => Activator.CreateInstance<TC>();

        protected override void Initialize()
        {
            base.Initialize();
            Input.Register(Control, this);
        }

        public Control EtoControl => Widget;
        public Control.ICallback Events => Callback;
        public bool Handles(string id) => IsEventHandled(id);
        public virtual void ChildVisibilityChanged() => Control.PerformLayout();
        public virtual void AfterLayout()
        {
            if (IsEventHandled(Eto.Forms.Control.ShownEvent)) CheckShown();
        }

        protected static void OnUI(Action action) => Input.OnUI(action);

        /// <summary>Lays out the containers above this control again, e.g. after its preferred size changed.</summary>
        protected void Relayout()
        {
            if (!Control.Visible) return;
            for (var p = Control.Parent; p != null; p = p.Parent)
                p.PerformLayout();
        }

        /// <summary>Makes a change, and lays out again only if the preferred size changed with it.</summary>
        protected void Resize(Action change)
        {
            var before = GetPreferredSize(SizeF.PositiveInfinity);
            change();
            if (GetPreferredSize(SizeF.PositiveInfinity) != before) Relayout();
        }

        public virtual Color BackgroundColor
        {
            get => background;
            set
            {
                background = value;
                Control.BackColor = value.A == 0 ? sd.Color.Empty : value.ToSD();
            }
        }

        public Size Size
        {
            get => Control.Size.ToEto();
            set
            {
                UserSize = value;
                Control.Size = new sd.Size(value.Width < 0 ? Control.Width : value.Width, value.Height < 0 ? Control.Height : value.Height);
                Relayout();
            }
        }

        public int Width
        {
            get => Size.Width;
            set => Size = new Size(value, UserSize.Height);
        }

        public int Height
        {
            get => Size.Height;
            set => Size = new Size(UserSize.Width, value);
        }

        public bool Enabled
        {
            get => Control.Enabled;
            // This stub posts the change to the UI thread when set from another thread, so it may
            // apply later; Eto's Windows Forms handlers set the native control directly.
            set => OnUI(() => Control.Enabled = value);
        }

        public bool HasFocus => Control.ContainsFocus;

        /// <summary>The control's own visibility, which stays readable before its window is shown.</summary>
        public virtual bool Visible
        {
            get => visible;
            set
            {
                visible = value;
                OnUI(() =>
                {
                    Control.Visible = value;
                    (Widget.VisualParent?.Handler as IEtoControl)?.ChildVisibilityChanged();
                    Relayout();
                });
            }
        }

        public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();
        public Point Location => Control.Location.ToEto();

        public string ToolTip
        {
            get => toolTip;
            set => Input.Tips.SetToolTip(Control, toolTip = value);
        }

        /// <summary>
        /// The cursor is only stored in this stub and never reaches the native control, unlike
        /// Eto's Windows Forms handler, which applies it.
        /// </summary>
        public Cursor Cursor { get; set; }

        public int TabIndex
        {
            get => Control.TabIndex;
            set => Control.TabIndex = value;
        }

        public bool TabStop
        {
            get => Control.TabStop;
            set => Control.TabStop = value;
        }

        public IEnumerable<Control> VisualControls => (Widget as Eto.Forms.Container)?.Controls ?? Enumerable.Empty<Control>();

        public bool AllowDrop
        {
            get => Control.AllowDrop;
            set => Control.AllowDrop = value;
        }

        public bool IsMouseCaptured => Control.Capture;

        public virtual Font Font
        {
            get => font ?? (font = new Font(new FontHandler(Control.Font)));
            set
            {
                font = value;
                Control.Font = value.ToSD() ?? swf.Control.DefaultFont;
                Relayout();
            }
        }

        public ContextMenu ContextMenu
        {
            get => contextMenu;
            set => Control.ContextMenuStrip = (swf.ContextMenuStrip)(contextMenu = value)?.ControlObject;
        }

        public void Invalidate(bool invalidateChildren) => Control.Invalidate(invalidateChildren);
        public void Invalidate(Rectangle rect, bool invalidateChildren) => Control.Invalidate(rect.ToSD(), invalidateChildren);
        public void SuspendLayout() => Control.SuspendLayout();
        public void ResumeLayout() => Control.ResumeLayout();

        public void Focus()
        {
            var form = Control.FindForm();
            if (form != null && !form.Visible) form.ActiveControl = Control;
            else Control.Focus();
        }

        public void OnPreLoad(EventArgs e) { }
        public virtual void OnLoad(EventArgs e) { }

        public virtual void OnLoadComplete(EventArgs e)
        {
            // a control put into a window that is already up is shown once its native parent is set
            if (IsEventHandled(Eto.Forms.Control.ShownEvent) && Control.IsHandleCreated)
                Control.BeginInvoke(new Action(CheckShown));
        }

        public void OnUnLoad(EventArgs e)
        {
            if (IsEventHandled(Eto.Forms.Control.ShownEvent) && Control.IsHandleCreated)
                Control.BeginInvoke(new Action(CheckShown));
        }
        public void SetParent(Eto.Forms.Container oldParent, Eto.Forms.Container newParent) { }
        public void MapPlatformCommand(string systemCommand, Command command) { }
        public PointF PointFromScreen(PointF point) => Control.PointToClient(Point.Round(point).ToSD()).ToEto();
        public PointF PointToScreen(PointF point) => Control.PointToScreen(Point.Round(point).ToSD()).ToEto();

        public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset)
        {
            Input.DragSource = Widget;
            try
            {
                Control.DoDragDrop(data.ControlObject, (swf.DragDropEffects)allowedEffects);
            }
            finally
            {
                Input.DragSource = null;
            }
        }

        public Window GetNativeParentWindow() => Input.WindowOf(Control);

        /// <summary>The size Eto asks for when laying out: a set Width or Height wins over the natural size.</summary>
        public SizeF GetPreferredSize(SizeF availableSize)
        {
            var size = NaturalSize(availableSize);
            if (UserSize.Width >= 0) size.Width = UserSize.Width;
            if (UserSize.Height >= 0) size.Height = UserSize.Height;
            return size;
        }

        protected virtual SizeF NaturalSize(SizeF availableSize) => Control.GetPreferredSize(sd.Size.Empty).ToEto();

        public void UpdateLayout() => Control.PerformLayout();
        public bool CaptureMouse() => Control.Capture = true;
        public void ReleaseMouseCapture() => Control.Capture = false;
        public void AddGesture(Gesture gesture) { }
        public void ClearGestures() { }
        public void RemoveGesture(Gesture gesture) { }

        void CheckShown()
        {
            bool now = Control.Visible && Input.IsUp(Control);
            if (now && !shown) Callback.OnShown(Widget, EventArgs.Empty);
            shown = now;
        }

        protected MouseEventArgs MouseArgs(swf.MouseButtons buttons, sd.Point location, float delta = 0) =>
            new MouseEventArgs(Conv.Buttons(buttons), swf.Control.ModifierKeys.ToEto(), new PointF(location.X, location.Y), new SizeF(0, delta));

        MouseEventArgs MouseHere() => MouseArgs(swf.Control.MouseButtons, Control.PointToClient(swf.Control.MousePosition));

        void Drag(swf.DragEventArgs e, Action<Control, DragEventArgs> raise)
        {
            var at = Control.PointToClient(new sd.Point(e.X, e.Y));
            var args = new DragEventArgs(Input.DragSource, new DataObject(new DataHandler(e.Data)), (DragEffects)((int)e.AllowedEffect & 7),
                new PointF(at.X, at.Y), swf.Control.ModifierKeys.ToEto(), Conv.Buttons(swf.Control.MouseButtons), e);
            args.Effects = (DragEffects)((int)e.Effect & 7);
            raise(Widget, args);
            e.Effect = (swf.DragDropEffects)args.Effects;
        }

        /// <summary>Keys and mouse buttons come through <see cref="Input"/>; the rest from the native events.</summary>
        public override void AttachEvent(string id)
        {
            switch (id)
            {
                case Eto.Forms.Control.GotFocusEvent:
                    Control.Enter += (s, e) => Callback.OnGotFocus(Widget, EventArgs.Empty);
                    break;
                case Eto.Forms.Control.LostFocusEvent:
                    Control.Leave += (s, e) => Callback.OnLostFocus(Widget, EventArgs.Empty);
                    break;
                case Eto.Forms.Control.MouseEnterEvent:
                    Control.MouseEnter += (s, e) => Callback.OnMouseEnter(Widget, MouseHere());
                    break;
                case Eto.Forms.Control.MouseLeaveEvent:
                    Control.MouseLeave += (s, e) => Callback.OnMouseLeave(Widget, MouseHere());
                    break;
                case Eto.Forms.Control.MouseWheelEvent:
                    Control.MouseWheel += (s, e) => Callback.OnMouseWheel(Widget, MouseArgs(e.Button, e.Location, e.Delta / 120f));
                    break;
                case Eto.Forms.Control.SizeChangedEvent:
                    Control.SizeChanged += (s, e) => Callback.OnSizeChanged(Widget, EventArgs.Empty);
                    break;
                case Eto.Forms.Control.ShownEvent:
                    Control.VisibleChanged += (s, e) => CheckShown();
                    Control.ParentChanged += (s, e) => CheckShown();
                    break;
                case Eto.Forms.Control.EnabledChangedEvent:
                    Control.EnabledChanged += (s, e) => Callback.OnEnabledChanged(Widget, EventArgs.Empty);
                    break;
                case Eto.Forms.Control.DragEnterEvent:
                    Control.DragEnter += (s, e) => Drag(e, Callback.OnDragEnter);
                    break;
                case Eto.Forms.Control.DragOverEvent:
                    Control.DragOver += (s, e) => Drag(e, Callback.OnDragOver);
                    break;
                case Eto.Forms.Control.DragDropEvent:
                    Control.DragDrop += (s, e) => Drag(e, Callback.OnDragDrop);
                    break;
                default:
                    base.AttachEvent(id);
                    break;
            }
        }
    }

    /// <summary>Panel.IHandler: one content control placed inside <see cref="Host"/> within the padding.</summary>
    abstract class PanelBase<TC, TW, TCb> : ControlHandler<TC, TW, TCb>, Panel.IHandler
        where TC : swf.Control where TW : Control where TCb : Control.ICallback
    {
        Control content;
        Padding padding;
        Size minimumSize;
        Box inner;

        /// <summary>The native control the content goes into: the control itself, or a box filling it.</summary>
        protected swf.Control Host => inner ?? (swf.Control)Control;

        /// <summary>Room the native control takes around its host, e.g. a group box frame.</summary>
        protected virtual Size Chrome => Size.Empty;

        protected override TC CreateControl()
        {
            var control = base.CreateControl();
            if (control is Box box) box.Arrange = Arrange;
            else control.Controls.Add(inner = new Box { Dock = swf.DockStyle.Fill, Arrange = Arrange });
            return control;
        }

        public Control Content
        {
            get => content;
            set
            {
                var old = content.ToNative();
                // Mono leaves the keyboard with a removed control, so the host takes it back
                bool focused = old != null && old.ContainsFocus;
                if (old != null) old.Parent?.Controls.Remove(old);
                content = value;
                var native = value.ToNative();
                if (native != null) Host.Controls.Add(native);
                Host.PerformLayout();
                Relayout();
                if (focused) Host.Focus();
            }
        }

        public Padding Padding
        {
            get => padding;
            set
            {
                padding = value;
                Host.PerformLayout();
            }
        }

        public Size MinimumSize
        {
            get => minimumSize;
            set => minimumSize = value;
        }

        public virtual Size ClientSize
        {
            get => Host.ClientSize.ToEto();
            set => Host.ClientSize = value.ToSD();
        }

        public bool RecurseToChildren => true;

        protected override SizeF NaturalSize(SizeF availableSize)
        {
            var size = content != null && content.Visible ? content.GetPreferredSize(availableSize - padding.Size) : SizeF.Empty;
            size += padding.Size + Chrome;
            return SizeF.Max(size, minimumSize);
        }

        /// <summary>Gives the content the host's client area less the padding.</summary>
        protected void Arrange()
        {
            var native = content.ToNative();
            if (native == null) return;
            var r = Host.ClientRectangle;
            native.SetBounds(r.X + padding.Left, r.Y + padding.Top, Math.Max(0, r.Width - padding.Horizontal), Math.Max(0, r.Height - padding.Vertical));
        }
    }

    /// <summary>
    /// Routes keys and mouse buttons to the Eto control under them before Windows Forms sees them, so that
    /// a handled event (Handled = true) never reaches the native control. Unhandled events bubble up to the
    /// Eto parents and the window. Menu shortcuts are dispatched here too.
    /// </summary>
    sealed class Input : swf.IMessageFilter
    {
        const int KeyDown = 0x100, KeyUp = 0x101, Char = 0x102, SysKeyDown = 0x104, SysKeyUp = 0x105;
        const int MouseMove = 0x200, LeftDown = 0x201, LeftUp = 0x202, LeftDouble = 0x203, RightDown = 0x204, RightUp = 0x205,
            RightDouble = 0x206, MiddleDown = 0x207, MiddleUp = 0x208, MiddleDouble = 0x209;

        static readonly ConditionalWeakTable<swf.Control, IEtoControl> map = new ConditionalWeakTable<swf.Control, IEtoControl>();
        public static readonly swf.ToolTip Tips = new swf.ToolTip();
        public static Control DragSource;

        /// <summary>A control made on the UI thread, through which other threads post their work.</summary>
        public static readonly swf.Control Marshal = new swf.Control();

        /// <summary>Runs a change on the UI thread; bindings may set properties from worker threads.</summary>
        public static void OnUI(Action action)
        {
            if (Marshal.InvokeRequired) Marshal.BeginInvoke(action);
            else action();
        }

        /// <summary>Windows that are up and laid out at their final size.</summary>
        public static readonly HashSet<swf.Form> Up = new HashSet<swf.Form>();

        /// <summary>Open menus and context menus; while one is open, keys go to it untouched.</summary>
        public static readonly HashSet<object> OpenMenus = new HashSet<object>();

        public static bool IsUp(swf.Control native) => native.FindForm() is swf.Form form && Up.Contains(form);

        public static void Register(swf.Control native, IEtoControl handler)
        {
            map.Remove(native);
            map.Add(native, handler);
        }

        public static IEtoControl Find(swf.Control native) => native != null && map.TryGetValue(native, out var h) ? h : null;

        public static Window WindowOf(swf.Control native)
        {
            for (var c = native; c != null; c = c.Parent)
                if (Find(c)?.EtoControl is Window window) return window;
            return null;
        }

        /// <summary>Lays out a window's tree from the top once it is up, then lets handlers apply pending state.</summary>
        public static void LayoutTree(swf.Control native)
        {
            native.PerformLayout();
            Find(native)?.AfterLayout();
            foreach (swf.Control child in native.Controls)
                LayoutTree(child);
        }

        public bool PreFilterMessage(ref swf.Message m)
        {
            int msg = m.Msg;
            if (msg != KeyDown && msg != KeyUp && msg != Char && msg != SysKeyDown && msg != SysKeyUp && (msg < MouseMove || msg > MiddleDouble))
                return false;
            var target = swf.Control.FromHandle(m.HWnd);
            if (target == null || (msg < MouseMove && OpenMenus.Count > 0)) return false;
            try
            {
                return Route(target, msg, m.WParam.ToInt64(), m.LParam.ToInt64());
            }
            catch (Exception ex)
            {
                swf.Application.OnThreadException(ex);
                return true;
            }
        }

        static bool Route(swf.Control target, int msg, long wParam, long lParam)
        {
            switch (msg)
            {
                case KeyDown:
                case SysKeyDown:
                {
                    var key = ((swf.Keys)wParam | swf.Control.ModifierKeys).ToEto();
                    return Shortcut(target, key) || Bubble(target, Control.KeyDownEvent, h => Raise(h, h.Events.OnKeyDown, new KeyEventArgs(key, KeyEventType.KeyDown)));
                }
                case KeyUp:
                case SysKeyUp:
                {
                    var key = ((swf.Keys)wParam | swf.Control.ModifierKeys).ToEto();
                    return Bubble(target, Control.KeyUpEvent, h => Raise(h, h.Events.OnKeyUp, new KeyEventArgs(key, KeyEventType.KeyUp)));
                }
                case Char:
                {
                    char ch = (char)wParam;
                    if (ch < ' ') return false;
                    var modifiers = swf.Control.ModifierKeys.ToEto();
                    return Bubble(target, Control.KeyDownEvent, h => Raise(h, h.Events.OnKeyDown, new KeyEventArgs(modifiers, KeyEventType.KeyDown, ch)))
                        || Bubble(target, Control.TextInputEvent, h =>
                        {
                            var e = new TextInputEventArgs(ch.ToString());
                            h.Events.OnTextInput(h.EtoControl, e);
                            return e.Cancel;
                        });
                }
            }
            var screen = target.PointToScreen(new sd.Point((short)(lParam & 0xffff), (short)((lParam >> 16) & 0xffff)));
            var button = msg <= LeftDouble ? swf.MouseButtons.Left : msg <= RightDouble ? swf.MouseButtons.Right : swf.MouseButtons.Middle;
            switch (msg)
            {
                case MouseMove:
                    return Bubble(target, Control.MouseMoveEvent, h => Raise(h, h.Events.OnMouseMove, Mouse(h, swf.Control.MouseButtons, screen)));
                case LeftDown:
                case RightDown:
                case MiddleDown:
                    return Bubble(target, Control.MouseDownEvent, h => Raise(h, h.Events.OnMouseDown, Mouse(h, button, screen)));
                case LeftUp:
                case RightUp:
                case MiddleUp:
                    return Bubble(target, Control.MouseUpEvent, h => Raise(h, h.Events.OnMouseUp, Mouse(h, button, screen)));
                default:
                    // the second press of a double click
                    bool down = Bubble(target, Control.MouseDownEvent, h => Raise(h, h.Events.OnMouseDown, Mouse(h, button, screen)));
                    return Bubble(target, Control.MouseDoubleClickEvent, h => Raise(h, h.Events.OnMouseDoubleClick, Mouse(h, button, screen))) || down;
            }
        }

        static MouseEventArgs Mouse(IEtoControl h, swf.MouseButtons buttons, sd.Point screen)
        {
            var at = h.EtoControl.ToNative().PointToClient(screen);
            return new MouseEventArgs(Conv.Buttons(buttons), swf.Control.ModifierKeys.ToEto(), new PointF(at.X, at.Y));
        }

        static bool Raise<T>(IEtoControl h, Action<Control, T> raise, T e) where T : EventArgs
        {
            raise(h.EtoControl, e);
            return (e as KeyEventArgs)?.Handled ?? (e as MouseEventArgs)?.Handled ?? false;
        }

        /// <summary>Raises an event on the nearest Eto control that listens to it, then on its parents until one handles it.</summary>
        static bool Bubble(swf.Control native, string id, Func<IEtoControl, bool> raise)
        {
            var seen = new HashSet<Control>();
            for (var c = native; c != null; c = c.Parent)
            {
                var h = Find(c);
                if (h != null && seen.Add(h.EtoControl) && h.Handles(id) && raise(h)) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the window's menu item for a shortcut. A shortcut without Ctrl/Alt that is not a function key
        /// (e.g. Space) is left to text fields, so that typing is never swallowed.
        /// </summary>
        static bool Shortcut(swf.Control target, Keys key)
        {
            var code = key & Keys.KeyMask;
            if (code == Keys.None) return false;
            bool function = (code >= Keys.F1 && code <= Keys.F12) || (code >= Keys.F13 && code <= Keys.F24);
            bool typing = target is swf.TextBoxBase || target is swf.UpDownBase || (target is swf.ComboBox cb && cb.DropDownStyle != swf.ComboBoxStyle.DropDownList);
            if (typing && !function && (key & (Keys.Control | Keys.Alt)) == 0) return false;
            var item = FindItem(WindowOf(target)?.Menu?.Items, key);
            if (item == null) return false;
            item.PerformValidate();
            if (!item.Enabled) return false;
            item.PerformClick();
            return true;
        }

        static MenuItem FindItem(IEnumerable<MenuItem> items, Keys key)
        {
            foreach (var item in items ?? Enumerable.Empty<MenuItem>())
            {
                if (!item.Visible) continue;
                if (item.Shortcut == key) return item;
                var found = FindItem((item as ISubmenu)?.Items, key);
                if (found != null) return found;
            }
            return null;
        }
    }

    static class NativeExtensions
    {
        /// <summary>The Windows Forms control of an Eto control, looking through Eto's themed (composite) handlers.</summary>
        public static swf.Control ToNative(this Control control)
        {
            object o = control?.ControlObject;
            while (o is Control inner) o = inner.ControlObject;
            return o as swf.Control;
        }
    }
}
