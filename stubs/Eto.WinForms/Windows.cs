// Stand-in Eto platform (see Platform.cs): the application, forms and dialogs, common dialogs, message boxes, screens and the clipboard.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using sd = System.Drawing;
using swf = System.Windows.Forms;

namespace Eto.WinForms
{
    /// <summary>
    /// Runs the Windows Forms message loop. Calls posted with AsyncInvoke before Run are queued on a marshalling
    /// control made at once, and run when the loop starts.
    /// </summary>
    class ApplicationHandler : WidgetHandler<object, Application, Application.ICallback>, Application.IHandler
    {
        readonly swf.Control marshal = Input.Marshal;

        public ApplicationHandler()
        {
            _ = marshal.Handle;
            swf.Application.AddMessageFilter(new Input());
            swf.Application.ThreadException += (s, e) =>
            {
                Console.Error.WriteLine(e.Exception);
                Callback.OnUnhandledException(Widget, new UnhandledExceptionEventArgs(e.Exception, false));
            };
        }

        public void Attach(object context) { }

        public void Run()
        {
            Callback.OnInitialized(Widget, EventArgs.Empty);
            var main = Widget.MainForm?.ToNative() as swf.Form;
            if (main != null) swf.Application.Run(main);
            else swf.Application.Run();
            // Terminating is raised only after the message loop has ended, with a fresh
            // CancelEventArgs. Setting Cancel therefore cannot keep the application running. In
            // Eto's own Windows Forms platform, Quit raises Terminating first and stops quitting
            // if it is cancelled.
            Callback.OnTerminating(Widget, new CancelEventArgs());
        }

        /// <summary>Closes the main form (which may refuse) and the others; Run then raises Terminating.</summary>
        public void Quit()
        {
            var main = Widget.MainForm?.ToNative();
            Widget.MainForm?.Close();
            if (main == null || !main.Visible) swf.Application.Exit();
        }

        /// <summary>Hands a URL or file to the desktop's opener.</summary>
        public void Open(string url) => Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false });

        public void Invoke(Action action)
        {
            if (marshal.InvokeRequired) marshal.Invoke(action);
            else action();
        }

        public void AsyncInvoke(Action action) => marshal.BeginInvoke(action);
        public void OnMainFormChanged() { }
        /// <summary>
        /// Restart does nothing in this stub. Eto's own Windows Forms platform restarts the process
        /// through Application.Restart.
        /// </summary>
        public void Restart() { }
        public void RunIteration() => swf.Application.DoEvents();
        public bool QuitIsSupported => true;
        public Keys CommonModifier => Keys.Control;
        public Keys AlternateModifier => Keys.Alt;
        public string BadgeLabel { get; set; }
        public bool IsActive => swf.Form.ActiveForm != null;
        public Theme Theme { get; set; }
    }

    /// <summary>Window.IHandler on a native Form; the content sits in a Box below the menu strip.</summary>
    abstract class WindowBase<TW, TCb> : PanelBase<swf.Form, TW, TCb>, Window.IHandler
        where TW : Window where TCb : Window.ICallback
    {
        MenuBar menu;
        Icon icon;
        bool prepared;
        WindowStyle style;

        protected override swf.Form CreateControl()
        {
            var form = base.CreateControl();
            form.StartPosition = swf.FormStartPosition.CenterParent;
            form.FormClosing += (s, e) =>
            {
                var args = new CancelEventArgs(e.Cancel);
                Callback.OnClosing(Widget, args);
                e.Cancel = args.Cancel;
            };
            form.FormClosed += (s, e) => Callback.OnClosed(Widget, EventArgs.Empty);
            form.VisibleChanged += (s, e) =>
            {
                if (!form.Visible)
                {
                    Input.Up.Remove(form);
                    return;
                }
                Input.Up.Add(form);
                Input.LayoutTree(form);
                Callback.OnLoadComplete(Widget, EventArgs.Empty);
            };
            form.LocationChanged += (s, e) => Callback.OnLocationChanged(Widget, EventArgs.Empty);
            // a size given by hand stays when the program later sets only the width or the height
            form.SizeChanged += (s, e) => { if (UserSize.Width >= 0 && UserSize.Height >= 0) UserSize = form.Size.ToEto(); };
            return form;
        }

        /// <summary>Before the first show, a width or height that was never set comes from the content's preferred size.</summary>
        protected void Prepare()
        {
            if (prepared) return;
            prepared = true;
            var size = NaturalSize(SizeF.PositiveInfinity);
            var frame = Control.Size - Control.ClientSize;
            Control.Size = new sd.Size(UserSize.Width >= 0 ? Control.Width : (int)size.Width + frame.Width,
                UserSize.Height >= 0 ? Control.Height : (int)size.Height + frame.Height + (Control.MainMenuStrip?.PreferredSize.Height ?? 0));
        }

        public override bool Visible
        {
            get => Control.Visible;
            set => Control.Visible = value;
        }

        /// <summary>As on the Linux desktops the program was written for, a window measures its title bar (28 px) above the size it was given.</summary>
        public new Size Size
        {
            get => base.Size + new Size(0, 28);
            set => base.Size = value;
        }

        public override Size ClientSize
        {
            get => Host.ClientSize.ToEto();
            set => Size = value + (Control.Size - Host.ClientSize).ToEto();
        }

        public void Close() => Control.Close();
        public void BringToFront() => Control.Activate();
        public void SendToBack() => Control.SendToBack();
        public void SetOwner(Window owner) => Control.Owner = owner.ToNative() as swf.Form;
        public ToolBar ToolBar { get; set; }

        public new Point Location
        {
            get => Control.Location.ToEto();
            set
            {
                Control.StartPosition = swf.FormStartPosition.Manual;
                Control.Location = value.ToSD();
            }
        }

        public Rectangle Bounds
        {
            get => Control.Bounds.ToEto();
            set
            {
                Location = value.Location;
                Size = value.Size;
            }
        }

        public double Opacity
        {
            get => Control.Opacity;
            set => Control.Opacity = value;
        }

        public string Title
        {
            get => Control.Text;
            set => Control.Text = value;
        }

        /// <summary>The screen the window is on; before show, the primary screen.</summary>
        public Screen Screen => new Screen(new ScreenHandler(swf.Screen.FromControl(Control)));

        /// <summary>The menu strip can be replaced at any time (the program rebuilds it on a language change).</summary>
        public MenuBar Menu
        {
            get => menu;
            set
            {
                if (Control.MainMenuStrip != null) Control.Controls.Remove(Control.MainMenuStrip);
                menu = value;
                var strip = (swf.MenuStrip)value?.ControlObject;
                Control.MainMenuStrip = strip;
                if (strip != null)
                {
                    strip.Dock = swf.DockStyle.Top;
                    Control.Controls.Add(strip);
                    Host.BringToFront();
                }
            }
        }

        public Icon Icon
        {
            get => icon;
            set => Control.Icon = IconHandler.ToIcon(icon = value);
        }

        public bool Resizable
        {
            get => Control.FormBorderStyle == swf.FormBorderStyle.Sizable;
            set => Control.FormBorderStyle = value ? swf.FormBorderStyle.Sizable : swf.FormBorderStyle.FixedDialog;
        }

        public bool Maximizable
        {
            get => Control.MaximizeBox;
            set => Control.MaximizeBox = value;
        }

        public bool Minimizable
        {
            get => Control.MinimizeBox;
            set => Control.MinimizeBox = value;
        }

        public bool Closeable { get; set; } = true;

        public bool ShowInTaskbar
        {
            get => Control.ShowInTaskbar;
            set => Control.ShowInTaskbar = value;
        }

        public bool Topmost
        {
            get => Control.TopMost;
            set => Control.TopMost = value;
        }

        public WindowState WindowState
        {
            get => Control.WindowState == swf.FormWindowState.Maximized ? WindowState.Maximized
                : Control.WindowState == swf.FormWindowState.Minimized ? WindowState.Minimized : WindowState.Normal;
            set => Control.WindowState = value == WindowState.Maximized ? swf.FormWindowState.Maximized
                : value == WindowState.Minimized ? swf.FormWindowState.Minimized : swf.FormWindowState.Normal;
        }

        public Rectangle RestoreBounds => Control.RestoreBounds.ToEto();

        public WindowStyle WindowStyle
        {
            get => style;
            set
            {
                style = value;
                if (value == WindowStyle.None) Control.FormBorderStyle = swf.FormBorderStyle.None;
            }
        }

        /// <summary>
        /// Always 1 in this stub, whatever the screen's DPI. Eto's own Windows Forms platform
        /// derives it from the DPI.
        /// </summary>
        public float LogicalPixelSize => 1;
        public bool MovableByWindowBackground { get; set; }
        public bool AutoSize { get; set; }
    }

    class FormHandler : WindowBase<Form, Form.ICallback>, Form.IHandler
    {
        public void Show()
        {
            Prepare();
            Control.Show();
        }

        public bool ShowActivated { get; set; } = true;
        public bool CanFocus { get; set; } = true;
    }

    /// <summary>A modal window: ShowModal runs a nested loop until Close.</summary>
    class DialogHandler : WindowBase<Dialog, Dialog.ICallback>, Dialog.IHandler
    {
        Button defaultButton, abortButton;

        protected override swf.Form CreateControl()
        {
            var form = base.CreateControl();
            form.FormBorderStyle = swf.FormBorderStyle.FixedDialog;
            form.MaximizeBox = form.MinimizeBox = form.ShowInTaskbar = false;
            return form;
        }

        public void ShowModal()
        {
            Prepare();
            if (Control.Owner == null && Control.StartPosition == swf.FormStartPosition.CenterParent)
                Control.StartPosition = swf.FormStartPosition.CenterScreen;
            Control.ShowDialog(Control.Owner);
            Refocus(Control.Owner);
        }

        /// <summary>Gives the keyboard back to the owner once a modal window closes (there may be no window manager to do it).</summary>
        public static void Refocus(swf.Form owner)
        {
            owner = owner ?? (Application.Instance?.MainForm).ToNative() as swf.Form;
            if (owner == null || !owner.IsHandleCreated) return;
            owner.BeginInvoke(new Action(() =>
            {
                owner.Activate();
                (owner.ActiveControl ?? owner).Focus();
            }));
        }

        /// <summary>Shows the dialog from the message loop; the task completes when it closes.</summary>
        public Task ShowModalAsync()
        {
            var done = new TaskCompletionSource<bool>();
            Application.Instance.AsyncInvoke(() =>
            {
                try
                {
                    ShowModal();
                }
                finally
                {
                    done.SetResult(true);
                }
            });
            return done.Task;
        }

        public void InsertDialogButton(bool positive, int index, Button item) { }
        public void RemoveDialogButton(bool positive, int index, Button item) { }
        public DialogDisplayMode DisplayMode { get; set; }

        public Button DefaultButton
        {
            get => defaultButton;
            set => Control.AcceptButton = (swf.IButtonControl)(defaultButton = value).ToNative();
        }

        public Button AbortButton
        {
            get => abortButton;
            set => Control.CancelButton = (swf.IButtonControl)(abortButton = value).ToNative();
        }
    }

    class MessageBoxHandler : MessageBox.IHandler
    {
        public string Text { get; set; }
        public string Caption { get; set; }
        public MessageBoxType Type { get; set; }
        public MessageBoxButtons Buttons { get; set; }
        public MessageBoxDefaultButton DefaultButton { get; set; }

        public DialogResult ShowDialog(Control parent)
        {
            var icon = Type == MessageBoxType.Error ? swf.MessageBoxIcon.Error : Type == MessageBoxType.Warning ? swf.MessageBoxIcon.Warning
                : Type == MessageBoxType.Question ? swf.MessageBoxIcon.Question : swf.MessageBoxIcon.Information;
            var buttons = Buttons == MessageBoxButtons.OKCancel ? swf.MessageBoxButtons.OKCancel : Buttons == MessageBoxButtons.YesNo ? swf.MessageBoxButtons.YesNo
                : Buttons == MessageBoxButtons.YesNoCancel ? swf.MessageBoxButtons.YesNoCancel : swf.MessageBoxButtons.OK;
            var first = DefaultButton == MessageBoxDefaultButton.No && Buttons != MessageBoxButtons.OK ? swf.MessageBoxDefaultButton.Button2 : swf.MessageBoxDefaultButton.Button1;
            var owner = (parent as Window ?? parent?.ParentWindow ?? Application.Instance?.MainForm).ToNative() as swf.IWin32Window;
            var result = owner != null ? swf.MessageBox.Show(owner, Text, Caption ?? "", buttons, icon, first) : swf.MessageBox.Show(Text, Caption ?? "", buttons, icon, first);
            DialogHandler.Refocus(owner as swf.Form);
            switch (result)
            {
                case swf.DialogResult.OK: return DialogResult.Ok;
                case swf.DialogResult.Yes: return DialogResult.Yes;
                case swf.DialogResult.No: return DialogResult.No;
                default: return DialogResult.Cancel;
            }
        }
    }

    /// <summary>Shared part of the common dialogs: showing one over the owner window.</summary>
    abstract class CommonDialogBase<TC, TW> : WidgetHandler<TC, TW>, CommonDialog.IHandler
        where TC : swf.CommonDialog where TW : CommonDialog
    {
        protected override TC CreateControl() => Activator.CreateInstance<TC>();

        public virtual DialogResult ShowDialog(Window parent)
        {
            var owner = parent.ToNative() as swf.IWin32Window;
            var result = owner != null ? Control.ShowDialog(owner) : Control.ShowDialog();
            DialogHandler.Refocus(owner as swf.Form);
            return result == swf.DialogResult.OK ? DialogResult.Ok : DialogResult.Cancel;
        }
    }

    abstract class FileDialogBase<TC, TW> : CommonDialogBase<TC, TW>, FileDialog.IHandler
        where TC : swf.FileDialog where TW : FileDialog
    {
        readonly List<FileFilter> filters = new List<FileFilter>();

        void ShowFilters() => Control.Filter = string.Join("|", filters.Select(f =>
            f.Name + "|" + string.Join(";", f.Extensions.Select(x => x.StartsWith("*") ? x : "*" + (x.StartsWith(".") ? x : "." + x)))));

        public void InsertFilter(int index, FileFilter filter)
        {
            filters.Insert(index, filter);
            ShowFilters();
        }

        public void RemoveFilter(int index)
        {
            filters.RemoveAt(index);
            ShowFilters();
        }

        public void ClearFilters()
        {
            filters.Clear();
            ShowFilters();
        }

        public string FileName
        {
            get => Control.FileName;
            set => Control.FileName = value;
        }

        public int CurrentFilterIndex
        {
            get => Control.FilterIndex - 1;
            set => Control.FilterIndex = value + 1;
        }

        public bool CheckFileExists
        {
            get => Control.CheckFileExists;
            set => Control.CheckFileExists = value;
        }

        public string Title
        {
            get => Control.Title;
            set => Control.Title = value;
        }

        public Uri Directory
        {
            get => string.IsNullOrEmpty(Control.InitialDirectory) ? null : new Uri(Control.InitialDirectory);
            set => Control.InitialDirectory = value?.LocalPath;
        }
    }

    class OpenFileDialogHandler : FileDialogBase<swf.OpenFileDialog, OpenFileDialog>, OpenFileDialog.IHandler
    {
        public bool MultiSelect
        {
            get => Control.Multiselect;
            set => Control.Multiselect = value;
        }

        public IEnumerable<string> Filenames => Control.FileNames;
    }

    class SaveFileDialogHandler : FileDialogBase<swf.SaveFileDialog, SaveFileDialog>, SaveFileDialog.IHandler
    {
    }

    class SelectFolderDialogHandler : CommonDialogBase<swf.FolderBrowserDialog, SelectFolderDialog>, SelectFolderDialog.IHandler
    {
        public string Title
        {
            get => Control.Description;
            set => Control.Description = value;
        }

        public string Directory
        {
            get => Control.SelectedPath;
            set => Control.SelectedPath = value;
        }
    }

    /// <summary>The native colour dialog, which the themed ColorPicker opens.</summary>
    class ColorDialogHandler : CommonDialogBase<swf.ColorDialog, ColorDialog>, ColorDialog.IHandler
    {
        public Color Color
        {
            get => Control.Color.ToEto();
            set => Control.Color = value.ToSD();
        }

        public bool AllowAlpha { get; set; }
        public bool SupportsAllowAlpha => false;

        public override DialogResult ShowDialog(Window parent)
        {
            var result = base.ShowDialog(parent);
            if (result == DialogResult.Ok) ((ColorDialog.ICallback)((ICallbackSource)Widget).Callback).OnColorChanged(Widget, EventArgs.Empty);
            return result;
        }
    }

    /// <summary>The native font dialog, which the themed FontPicker opens.</summary>
    class FontDialogHandler : CommonDialogBase<swf.FontDialog, FontDialog>, FontDialog.IHandler
    {
        public Font Font
        {
            get => new Font(new FontHandler(Control.Font));
            set => Control.Font = value.ToSD() ?? swf.Control.DefaultFont;
        }

        public override DialogResult ShowDialog(Window parent)
        {
            var result = base.ShowDialog(parent);
            if (result == DialogResult.Ok) ((FontDialog.ICallback)((ICallbackSource)Widget).Callback).OnFontChanged(Widget, EventArgs.Empty);
            return result;
        }
    }

    class ScreenHandler : WidgetHandler<swf.Screen, Screen>, Screen.IHandler
    {
        public ScreenHandler(swf.Screen screen) => Control = screen;

        /// <summary>
        /// Always null in this stub. Eto's own Windows Forms platform captures the given screen
        /// area as a bitmap.
        /// </summary>
        public Image GetImage(RectangleF rect) => null;
        /// <summary>
        /// Both scales are fixed at 1 here. Eto's own Windows Forms platform works them out from
        /// the screen's DPI.
        /// </summary>
        public float Scale => 1;
        public float RealScale => 1;
        public int BitsPerPixel => Control.BitsPerPixel;
        public RectangleF Bounds => Control.Bounds.ToEto();
        public RectangleF WorkingArea => Control.WorkingArea.ToEto();
        public bool IsPrimary => Control.Primary;
    }

    class ScreensHandler : Screen.IScreensHandler
    {
        public IEnumerable<Screen> Screens => swf.Screen.AllScreens.Select(s => new Screen(new ScreenHandler(s)));
        public Screen PrimaryScreen => new Screen(new ScreenHandler(swf.Screen.PrimaryScreen));
    }

    /// <summary>Data for drag and drop (a native data object) and the clipboard (when it holds none).</summary>
    class DataHandler : WidgetHandler<swf.IDataObject, Widget>, DataObject.IHandler, Clipboard.IHandler
    {
        public DataHandler(swf.IDataObject data) => Control = data;

        swf.IDataObject Data => Control ?? swf.Clipboard.GetDataObject() ?? new swf.DataObject();

        public string Text
        {
            get => Data.GetData(swf.DataFormats.UnicodeText) as string ?? Data.GetData(swf.DataFormats.Text) as string;
            set
            {
                if (Control != null) Control.SetData(swf.DataFormats.UnicodeText, value);
                else if (string.IsNullOrEmpty(value)) swf.Clipboard.Clear();
                else swf.Clipboard.SetText(value);
            }
        }

        /// <summary>Files dropped from a file manager; null when the data holds none.</summary>
        public Uri[] Uris
        {
            get => (Data.GetData(swf.DataFormats.FileDrop) as string[])?.Select(f => new Uri(f)).ToArray();
            set => Data.SetData(swf.DataFormats.FileDrop, value?.Select(u => u.LocalPath).ToArray());
        }

        public void SetString(string value, string type) => Data.SetData(type, value);
        public void SetData(byte[] value, string type) => Data.SetData(type, value);
        public string GetString(string type) => Data.GetData(type) as string;
        public bool Contains(string type) => Data.GetDataPresent(type);
        public byte[] GetData(string type) => Data.GetData(type) as byte[];
        public void Clear() => swf.Clipboard.Clear();
        public void SetObject(object value, string type) => Data.SetData(type, value);
        public T GetObject<T>(string type) => Data.GetData(type) is T t ? t : default(T);
        public object GetObject(string type) => Data.GetData(type);
        public object GetObject(string type, Type objectType) => Data.GetData(type);
        public string[] Types => Data.GetFormats();
        public bool ContainsText => Text != null;
        /// <summary>
        /// Both are always false in this stub, whatever the data or clipboard holds.
        /// </summary>
        public bool ContainsHtml => false;
        public bool ContainsImage => false;
        public bool ContainsUris => Uris != null;
        /// <summary>
        /// Html and Image are only kept on this handler object. They are never written to the data
        /// object or the clipboard, and never read from them. Eto's own platforms store and read
        /// them as data formats.
        /// </summary>
        public string Html { get; set; }
        public Image Image { get; set; }

        public bool TrySetObject(object value, string type)
        {
            Data.SetData(type, value);
            return true;
        }

        public bool TryGetObject(string type, Type objectType, out object value)
        {
            value = Data.GetData(type);
            return value != null;
        }
    }
}
