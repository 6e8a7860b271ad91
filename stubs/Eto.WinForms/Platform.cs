// Stand-in for the Eto.WinForms platform package, which no feed serves: registers handlers that hand Eto widgets on to Mono's Windows Forms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Eto.Forms;
using Eto.Forms.ThemedControls;
using sd = System.Drawing;
using swf = System.Windows.Forms;

namespace Eto.WinForms
{
    /// <summary>The platform that <c>Eto.Platforms.WinForms</c> names.</summary>
    public class Platform : Eto.Platform
    {
        public override string ID => "WinForms";
        public override bool IsDesktop => true;
        public override bool IsWinForms => true;

        /// <summary>
        /// Only the widget types added here have a handler. Eto's own Windows Forms platform also
        /// registers widgets this stub lacks, such as ProgressBar, Slider, DateTimePicker, Calendar
        /// and WebView.
        /// </summary>
        public Platform()
        {
            // application, windows and services
            Add<Application.IHandler>(() => new ApplicationHandler());
            Add<Form.IHandler>(() => new FormHandler());
            Add<Dialog.IHandler>(() => new DialogHandler());
            Add<MessageBox.IHandler>(() => new MessageBoxHandler());
            Add<OpenFileDialog.IHandler>(() => new OpenFileDialogHandler());
            Add<SaveFileDialog.IHandler>(() => new SaveFileDialogHandler());
            Add<SelectFolderDialog.IHandler>(() => new SelectFolderDialogHandler());
            Add<ColorDialog.IHandler>(() => new ColorDialogHandler());
            Add<FontDialog.IHandler>(() => new FontDialogHandler());
            Add<Clipboard.IHandler>(() => new DataHandler(null));
            Add<DataObject.IHandler>(() => new DataHandler(new swf.DataObject()));
            Add<Screen.IScreensHandler>(() => new ScreensHandler());
            // layout and containers
            Add<Panel.IHandler>(() => new PanelHandler());
            Add<Drawable.IHandler>(() => new DrawableHandler());
            Add<TableLayout.IHandler>(() => new TableLayoutHandler());
            Add<Splitter.IHandler>(() => new SplitterHandler());
            Add<GroupBox.IHandler>(() => new GroupBoxHandler());
            Add<TabControl.IHandler>(() => new TabControlHandler());
            Add<TabPage.IHandler>(() => new TabPageHandler());
            Add<DocumentControl.IHandler>(() => new DocumentControlHandler());
            Add<DocumentPage.IHandler>(() => new ThemedDocumentPageHandler());
            // controls
            Add<Label.IHandler>(() => new LabelHandler());
            Add<Button.IHandler>(() => new ButtonHandler());
            Add<ToggleButton.IHandler>(() => new ToggleButtonHandler());
            Add<LinkButton.IHandler>(() => new LinkButtonHandler());
            Add<CheckBox.IHandler>(() => new CheckBoxHandler());
            Add<RadioButton.IHandler>(() => new RadioButtonHandler());
            Add<TextBox.IHandler>(() => new TextBoxHandler());
            Add<PasswordBox.IHandler>(() => new PasswordBoxHandler());
            Add<TextArea.IHandler>(() => new TextAreaHandler());
            Add<RichTextArea.IHandler>(() => new RichTextAreaHandler());
            Add<NumericStepper.IHandler>(() => new NumericStepperHandler());
            Add<DropDown.IHandler>(() => new DropDownHandler());
            Add<ComboBox.IHandler>(() => new ComboBoxHandler());
            Add<ImageView.IHandler>(() => new ImageViewHandler());
            Add<ColorPicker.IHandler>(() => new ThemedColorPickerHandler());
            Add<FontPicker.IHandler>(() => new ThemedFontPickerHandler());
            Add<AboutDialog.IHandler>(() => new ThemedAboutDialogHandler());
            // grids
            Add<GridView.IHandler>(() => new GridViewHandler());
            Add<TreeGridView.IHandler>(() => new TreeGridViewHandler());
            Add<GridColumn.IHandler>(() => new GridColumnHandler());
            Add<TextBoxCell.IHandler>(() => new CellHandler());
            Add<ImageTextCell.IHandler>(() => new CellHandler());
            Add<DrawableCell.IHandler>(() => new CellHandler());
            // menus
            Add<MenuBar.IHandler>(() => new MenuBarHandler());
            Add<ContextMenu.IHandler>(() => new ContextMenuHandler());
            Add<ButtonMenuItem.IHandler>(() => new ButtonMenuItemHandler());
            Add<SubMenuItem.IHandler>(() => new SubMenuItemHandler());
            Add<CheckMenuItem.IHandler>(() => new CheckMenuItemHandler());
            Add<RadioMenuItem.IHandler>(() => new RadioMenuItemHandler());
            Add<SeparatorMenuItem.IHandler>(() => new SeparatorMenuItemHandler());
            // drawing
            Add<Bitmap.IHandler>(() => new BitmapHandler());
            Add<Icon.IHandler>(() => new IconHandler());
            Add<IconFrame.IHandler>(() => new IconFrameHandler());
            Add<Font.IHandler>(() => new FontHandler());
            Add<FontFamily.IHandler>(() => new FontFamilyHandler());
            Add<Fonts.IHandler>(() => new FontsHandler());
            Add<SystemColors.IHandler>(() => new SystemColorsHandler());
            Add<Graphics.IHandler>(() => new GraphicsHandler());
            Add<SolidBrush.IHandler>(() => new SolidBrushHandler());
            Add<LinearGradientBrush.IHandler>(() => new LinearGradientBrushHandler());
            Add<Pen.IHandler>(() => new PenHandler());
            Add<GraphicsPath.IHandler>(() => new GraphicsPathHandler());
            // the main toolbar's flat buttons (Style = "flat")
            Style.Add<ButtonHandler>("flat", h => Conv.Flat(h.Control));
            Style.Add<ToggleButtonHandler>("flat", h => Conv.Flat(h.Control));
        }
    }

    /// <summary>Conversions between Eto and Windows Forms / System.Drawing values.</summary>
    static class Conv
    {
        static readonly Dictionary<swf.Keys, Keys> keyMap = new Dictionary<swf.Keys, Keys>();

        static Conv()
        {
            foreach (swf.Keys k in Enum.GetValues(typeof(swf.Keys)))
            {
                if (Enum.TryParse(k.ToString(), out Keys e) && !keyMap.ContainsKey(k))
                    keyMap[k] = e;
            }
            keyMap[swf.Keys.Back] = Keys.Backspace;
            keyMap[swf.Keys.Return] = Keys.Enter;
            keyMap[swf.Keys.Prior] = Keys.PageUp;
            keyMap[swf.Keys.Next] = Keys.PageDown;
            for (int i = 0; i < 10; i++)
                keyMap[swf.Keys.NumPad0 + i] = Keys.Keypad0 + i;
        }

        public static Keys ToEto(this swf.Keys keyData)
        {
            keyMap.TryGetValue(keyData & swf.Keys.KeyCode, out Keys key);
            if ((keyData & swf.Keys.Shift) != 0) key |= Keys.Shift;
            if ((keyData & swf.Keys.Control) != 0) key |= Keys.Control;
            if ((keyData & swf.Keys.Alt) != 0) key |= Keys.Alt;
            return key;
        }

        /// <summary>Menu text for a shortcut, e.g. "Ctrl+Shift+U".</summary>
        public static string ShortcutText(Keys key)
        {
            if (key == Keys.None) return "";
            string s = "";
            if ((key & Keys.Control) != 0) s += "Ctrl+";
            if ((key & Keys.Shift) != 0) s += "Shift+";
            if ((key & Keys.Alt) != 0) s += "Alt+";
            return s + (key & Keys.KeyMask);
        }

        public static sd.Color ToSD(this Color c) => sd.Color.FromArgb(c.ToArgb());
        public static Color ToEto(this sd.Color c) => Color.FromArgb(c.ToArgb());
        public static sd.RectangleF ToSD(this RectangleF r) => new sd.RectangleF(r.X, r.Y, r.Width, r.Height);
        public static RectangleF ToEto(this sd.RectangleF r) => new RectangleF(r.X, r.Y, r.Width, r.Height);
        public static Rectangle ToEto(this sd.Rectangle r) => new Rectangle(r.X, r.Y, r.Width, r.Height);
        public static sd.Rectangle ToSD(this Rectangle r) => new sd.Rectangle(r.X, r.Y, r.Width, r.Height);
        public static sd.PointF ToSD(this PointF p) => new sd.PointF(p.X, p.Y);
        public static Point ToEto(this sd.Point p) => new Point(p.X, p.Y);
        public static sd.Point ToSD(this Point p) => new sd.Point(p.X, p.Y);
        public static Size ToEto(this sd.Size s) => new Size(s.Width, s.Height);
        public static sd.Size ToSD(this Size s) => new sd.Size(s.Width, s.Height);

        public static MouseButtons Buttons(swf.MouseButtons b) =>
            ((b & swf.MouseButtons.Left) != 0 ? MouseButtons.Primary : 0)
            | ((b & swf.MouseButtons.Right) != 0 ? MouseButtons.Alternate : 0)
            | ((b & swf.MouseButtons.Middle) != 0 ? MouseButtons.Middle : 0);

        public static sd.ContentAlignment Align(TextAlignment h, VerticalAlignment v)
        {
            int row = v == VerticalAlignment.Bottom ? 2 : v == VerticalAlignment.Top ? 0 : 1;
            return (sd.ContentAlignment)((int)sd.ContentAlignment.TopLeft << (row * 4 + (int)h));
        }

        public static sd.Font ToSD(this Font font) => (sd.Font)font?.ControlObject;

        public static sd.Brush ToSD(this Brush brush) => (sd.Brush)brush.ControlObject;

        static readonly ConditionalWeakTable<Image, sd.Image> sized = new ConditionalWeakTable<Image, sd.Image>();

        /// <summary>
        /// The System.Drawing image of an Eto image. An icon gives the frame that best fits its size,
        /// scaled to that size (Icon.WithSize keeps the frames and only changes the size).
        /// </summary>
        public static sd.Image ToSD(this Image image)
        {
            if (image == null) return null;
            if (image is Bitmap) return (sd.Image)image.ControlObject;
            return sized.GetValue(image, i =>
            {
                var icon = (Icon)i;
                var size = icon.Size;
                var frame = icon.Frames.OrderBy(f => Math.Abs(f.PixelSize.Width - size.Width)).FirstOrDefault();
                var bmp = (sd.Image)frame?.ControlObject;
                if (bmp == null || bmp.Size == size.ToSD() || size.Width <= 0) return bmp;
                return new sd.Bitmap(bmp, size.ToSD());
            });
        }

        /// <summary>A flat, borderless button look.</summary>
        public static void Flat(swf.ButtonBase b)
        {
            b.FlatStyle = swf.FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
        }
    }
}
