// Stand-in Eto platform (see Platform.cs): menu bar, menu items and context menus on Windows Forms tool strips.
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using swf = System.Windows.Forms;

namespace Eto.WinForms
{
    /// <summary>Adding and removing Eto menu items in a native item collection.</summary>
    static class MenuItems
    {
        public static void Insert(swf.ToolStripItemCollection items, int index, MenuItem item)
        {
            var native = (swf.ToolStripItem)item.ControlObject;
            native.Tag = item;
            items.Insert(Math.Min(index, items.Count), native);
        }

        /// <summary>Raises Validate on the items of a menu that is opening, so they can update their state.</summary>
        public static void Validate(swf.ToolStripItemCollection items)
        {
            foreach (swf.ToolStripItem native in items)
                (native.Tag as MenuItem)?.PerformValidate();
        }
    }

    class MenuBarHandler : WidgetHandler<swf.MenuStrip, MenuBar>, MenuBar.IHandler
    {
        protected override swf.MenuStrip CreateControl() => new swf.MenuStrip();

        public void AddMenu(int index, MenuItem item) => MenuItems.Insert(Control.Items, index, item);
        public void RemoveMenu(MenuItem item) => Control.Items.Remove((swf.ToolStripItem)item.ControlObject);
        public void Clear() => Control.Items.Clear();
        public void SetQuitItem(MenuItem item) { }
        public void SetAboutItem(MenuItem item) { }
        public void CreateSystemMenu() { }
        public void CreateLegacySystemMenu() { }
        public IEnumerable<Command> GetSystemCommands() => Enumerable.Empty<Command>();
        public ButtonMenuItem ApplicationMenu => null;
        public ButtonMenuItem HelpMenu => null;
    }

    /// <summary>
    /// Menu items on ToolStripMenuItem. Shortcuts are only shown here; <see cref="Input"/> dispatches them.
    /// </summary>
    abstract class MenuItemBase<TW, TCb> : WidgetHandler<swf.ToolStripMenuItem, TW, TCb>, MenuItem.IHandler, Menu.ISubmenuHandler
        where TW : MenuItem where TCb : MenuItem.ICallback
    {
        Keys shortcut;

        protected override swf.ToolStripMenuItem CreateControl()
        {
            var item = new swf.ToolStripMenuItem();
            item.Click += (s, e) => Clicked();
            item.DropDownOpening += (s, e) => MenuItems.Validate(item.DropDownItems);
            item.DropDownOpened += (s, e) => Input.OpenMenus.Add(item);
            item.DropDownClosed += (s, e) => Input.OpenMenus.Remove(item);
            return item;
        }

        protected virtual void Clicked() => Callback.OnClick(Widget, EventArgs.Empty);

        public void CreateFromCommand(Command command) { }

        public Keys Shortcut
        {
            get => shortcut;
            // The stub only writes the shortcut as display text and never sets the item's
            // ShortcutKeys, so Windows Forms does not fire the item on that key. Eto's own Windows
            // Forms platform does set ShortcutKeys.
            set => Control.ShortcutKeyDisplayString = Conv.ShortcutText(shortcut = value);
        }

        public string Text
        {
            get => Control.Text;
            set => Control.Text = value;
        }

        public string ToolTip
        {
            get => Control.ToolTipText;
            set => Control.ToolTipText = value;
        }

        public bool Enabled
        {
            get => Control.Enabled;
            set => Input.OnUI(() => Control.Enabled = value);
        }

        public bool Visible
        {
            get => Control.Available;
            set => Control.Available = value;
        }

        public void AddMenu(int index, MenuItem item) => MenuItems.Insert(Control.DropDownItems, index, item);
        public void RemoveMenu(MenuItem item) => Control.DropDownItems.Remove((swf.ToolStripItem)item.ControlObject);
        public void Clear() => Control.DropDownItems.Clear();
    }

    class ButtonMenuItemHandler : MenuItemBase<ButtonMenuItem, MenuItem.ICallback>, ButtonMenuItem.IHandler
    {
        Image image;

        public Image Image
        {
            get => image;
            set => Control.Image = (image = value).ToSD();
        }
    }

    class SubMenuItemHandler : ButtonMenuItemHandler, SubMenuItem.IHandler
    {
    }

    class CheckMenuItemHandler : MenuItemBase<CheckMenuItem, CheckMenuItem.ICallback>, CheckMenuItem.IHandler
    {
        protected override swf.ToolStripMenuItem CreateControl()
        {
            var item = base.CreateControl();
            item.CheckOnClick = true;
            item.CheckedChanged += (s, e) => Callback.OnCheckedChanged(Widget, EventArgs.Empty);
            return item;
        }

        public bool Checked
        {
            get => Control.Checked;
            set => Input.OnUI(() => Control.Checked = value);
        }
    }

    /// <summary>Radio items grouped by their controller; choosing one unchecks the others.</summary>
    class RadioMenuItemHandler : MenuItemBase<RadioMenuItem, RadioMenuItem.ICallback>, RadioMenuItem.IHandler
    {
        List<RadioMenuItemHandler> group;

        protected override swf.ToolStripMenuItem CreateControl()
        {
            var item = base.CreateControl();
            item.CheckedChanged += (s, e) => Callback.OnCheckedChanged(Widget, EventArgs.Empty);
            return item;
        }

        public void Create(RadioMenuItem controller)
        {
            group = (controller?.Handler as RadioMenuItemHandler)?.Group ?? new List<RadioMenuItemHandler>();
            group.Add(this);
        }

        List<RadioMenuItemHandler> Group => group ?? (group = new List<RadioMenuItemHandler> { this });

        protected override void Clicked()
        {
            Checked = true;
            base.Clicked();
        }

        public bool Checked
        {
            get => Control.Checked;
            set => Input.OnUI(() =>
            {
                if (value)
                    foreach (var other in Group)
                        if (other != this) other.Control.Checked = false;
                Control.Checked = value;
            });
        }
    }

    class SeparatorMenuItemHandler : WidgetHandler<swf.ToolStripSeparator, SeparatorMenuItem>, SeparatorMenuItem.IHandler
    {
        protected override swf.ToolStripSeparator CreateControl() => new swf.ToolStripSeparator();

        public void CreateFromCommand(Command command) { }
        public Keys Shortcut { get; set; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; }

        public bool Visible
        {
            get => Control.Available;
            set => Control.Available = value;
        }
    }

    /// <summary>A context menu shown at a control (at a point in it, or at the mouse) or at the mouse.</summary>
    class ContextMenuHandler : WidgetHandler<swf.ContextMenuStrip, ContextMenu, ContextMenu.ICallback>, ContextMenu.IHandler
    {
        protected override swf.ContextMenuStrip CreateControl()
        {
            var menu = new swf.ContextMenuStrip();
            menu.Opening += (s, e) =>
            {
                Callback.OnOpening(Widget, EventArgs.Empty);
                MenuItems.Validate(menu.Items);
            };
            menu.Closing += (s, e) => Callback.OnClosing(Widget, EventArgs.Empty);
            menu.Opened += (s, e) => Input.OpenMenus.Add(menu);
            menu.Closed += (s, e) =>
            {
                Input.OpenMenus.Remove(menu);
                Callback.OnClosed(Widget, EventArgs.Empty);
            };
            return menu;
        }

        public void AddMenu(int index, MenuItem item) => MenuItems.Insert(Control.Items, index, item);
        public void RemoveMenu(MenuItem item) => Control.Items.Remove((swf.ToolStripItem)item.ControlObject);
        public void Clear() => Control.Items.Clear();

        public void Show(Control relativeTo, PointF? location)
        {
            var native = relativeTo.ToNative();
            var at = native != null && location != null ? native.PointToScreen(Point.Round(location.Value).ToSD()) : swf.Control.MousePosition;
            Control.Show(at);
        }

        public ContextMenuSystemItems IncludeSystemItems { get; set; }
    }
}
