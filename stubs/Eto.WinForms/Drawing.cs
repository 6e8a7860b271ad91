// Stand-in Eto platform (see Platform.cs): bitmaps, icons, fonts, system colours, Graphics, brushes, pens and paths on System.Drawing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using sd = System.Drawing;
using s2d = System.Drawing.Drawing2D;

namespace Eto.WinForms
{
    /// <summary>
    /// Implements Eto's bitmap, icon, font, colour, graphics, brush, pen and path handlers over
    /// System.Drawing. Each handler keeps a System.Drawing object as its control and converts
    /// values both ways with ToEto and ToSD. Several members take no action or return fixed values
    /// where Eto's WinForms platform does real work.
    /// </summary>
    class BitmapHandler : WidgetHandler<sd.Bitmap, Bitmap>, Bitmap.IHandler
    {
        public BitmapHandler() { }
        public BitmapHandler(sd.Bitmap bitmap) => Control = bitmap;

        /// <summary>A copy that does not need the stream to stay open.</summary>
        internal static sd.Bitmap Load(Stream stream)
        {
            var memory = new MemoryStream();
            stream.CopyTo(memory);
            memory.Position = 0;
            using (var image = new sd.Bitmap(memory))
                return new sd.Bitmap(image);
        }

        public void Create(string fileName) => Control = new sd.Bitmap(fileName);
        public void Create(Stream stream) => Control = Load(stream);
        /// <summary>
        /// The pixel format is ignored, so every bitmap gets System.Drawing's default 32-bit ARGB
        /// format, whereas Eto's WinForms handler chooses the format from the argument.
        /// </summary>
        public void Create(int width, int height, PixelFormat pixelFormat) => Control = new sd.Bitmap(width, height);
        public void Create(int width, int height, Graphics graphics) => Control = new sd.Bitmap(width, height);
        public void Create(Image image, int width, int height, ImageInterpolation interpolation) => Control = new sd.Bitmap(image.ToSD(), width, height);
        /// <summary>
        /// Both Save overloads ignore the format and always write PNG, unlike Eto's WinForms
        /// platform, which writes the requested format such as JPEG or BMP.
        /// </summary>
        public void Save(Stream stream, ImageFormat format) => Control.Save(stream, sd.Imaging.ImageFormat.Png);
        public void Save(string fileName, ImageFormat format) => Control.Save(fileName, sd.Imaging.ImageFormat.Png);
        public Bitmap Clone(Rectangle? rectangle) => new Bitmap(new BitmapHandler(rectangle == null ? new sd.Bitmap(Control) : Control.Clone(rectangle.Value.ToSD(), Control.PixelFormat)));
        public Color GetPixel(int x, int y) => Control.GetPixel(x, y).ToEto();
        public Size Size => Control.Size.ToEto();
        /// <summary>
        /// Lock returns null and Unlock does nothing in this stub, whereas Eto returns a BitmapData
        /// for direct pixel access.
        /// </summary>
        public BitmapData Lock() => null;
        public void Unlock(BitmapData bitmapData) { }
    }

    /// <summary>An icon: its frames, and for .ico files the native icon that windows show.</summary>
    class IconHandler : WidgetHandler<sd.Icon, Icon>, Icon.IHandler
    {
        List<IconFrame> frames = new List<IconFrame>();

        public void Create(Stream stream)
        {
            var memory = new MemoryStream();
            stream.CopyTo(memory);
            memory.Position = 0;
            Control = new sd.Icon(memory);
            frames = new List<IconFrame> { IconFrame.FromControlObject(1, Control.ToBitmap()) };
        }

        public void Create(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
                Create(stream);
        }

        public void Create(IEnumerable<IconFrame> frames) => this.frames = frames.ToList();
        public IEnumerable<IconFrame> Frames => frames;
        public Size Size => frames.Count > 0 ? frames[0].Size : Size.Empty;

        /// <summary>The native icon for a window.</summary>
        public static sd.Icon ToIcon(Icon icon)
        {
            if (icon == null) return null;
            var native = ((IconHandler)icon.Handler).Control;
            return native ?? sd.Icon.FromHandle(((sd.Bitmap)icon.ToSD()).GetHicon());
        }
    }

    class IconFrameHandler : IconFrame.IHandler
    {
        public object Create(IconFrame frame, Stream stream) => BitmapHandler.Load(stream);
        public object Create(IconFrame frame, Func<Stream> load) => BitmapHandler.Load(load());
        public object Create(IconFrame frame, Bitmap bitmap) => bitmap.ControlObject;
        public Bitmap GetBitmap(IconFrame frame) => new Bitmap(new BitmapHandler((sd.Bitmap)frame.ControlObject));
        public Size GetPixelSize(IconFrame frame) => ((sd.Image)frame.ControlObject).Size.ToEto();
    }

    class FontHandler : WidgetHandler<sd.Font, Font>, Font.IHandler
    {
        static readonly sd.Graphics measure = sd.Graphics.FromImage(new sd.Bitmap(1, 1));
        static readonly sd.StringFormat format = new sd.StringFormat(sd.StringFormat.GenericTypographic) { FormatFlags = sd.StringFormatFlags.MeasureTrailingSpaces };

        public FontHandler() { }
        public FontHandler(sd.Font font) => Control = font;

        static sd.FontStyle Style(FontStyle style, FontDecoration decoration) =>
            ((style & FontStyle.Bold) != 0 ? sd.FontStyle.Bold : 0) | ((style & FontStyle.Italic) != 0 ? sd.FontStyle.Italic : 0)
            | ((decoration & FontDecoration.Underline) != 0 ? sd.FontStyle.Underline : 0) | ((decoration & FontDecoration.Strikethrough) != 0 ? sd.FontStyle.Strikeout : 0);

        public void Create(FontFamily family, float size, FontStyle style, FontDecoration decoration) =>
            Control = new sd.Font((sd.FontFamily)family.ControlObject, size, Style(style, decoration));

        public void Create(SystemFont systemFont, float? size, FontDecoration decoration)
        {
            var font = System.Windows.Forms.Control.DefaultFont;
            Control = new sd.Font(font.FontFamily, size ?? font.SizeInPoints, Style(systemFont == SystemFont.Bold ? FontStyle.Bold : FontStyle.None, decoration));
        }

        public void Create(FontTypeface typeface, float size, FontDecoration decoration) => Create(typeface.Family, size, typeface.FontStyle, decoration);

        /// <summary>Measures with trailing spaces counted (the log pads names with spaces to a width).</summary>
        public SizeF MeasureString(string text)
        {
            lock (measure)
                return measure.MeasureString(text ?? "", Control, sd.PointF.Empty, format).ToEto();
        }

        float Pixels => Control.SizeInPoints * 96 / 72;
        float Cell(int units) => Pixels * units / Control.FontFamily.GetEmHeight(Control.Style);

        public float XHeight => Pixels / 2;
        public float Ascent => Cell(Control.FontFamily.GetCellAscent(Control.Style));
        public float Descent => Cell(Control.FontFamily.GetCellDescent(Control.Style));
        public float LineHeight => Control.GetHeight(96);
        public float Leading => LineHeight - Ascent - Descent;
        public float Baseline => Ascent;
        public float UnderlinePosition => 1;
        public float UnderlineThickness => 1;
        public float Size => Control.SizeInPoints;
        public string FamilyName => Control.FontFamily.Name;
        public FontStyle FontStyle => (Control.Bold ? FontStyle.Bold : 0) | (Control.Italic ? FontStyle.Italic : 0);
        public FontDecoration FontDecoration => (Control.Underline ? FontDecoration.Underline : 0) | (Control.Strikeout ? FontDecoration.Strikethrough : 0);
        public FontFamily Family => new FontFamily(new FontFamilyHandler { Control = Control.FontFamily });
        public FontTypeface Typeface => new FontTypeface(Family, new TypefaceHandler(Family, FontStyle));
    }

    /// <summary>A style of a font family (the themed FontPicker shows its name).</summary>
    class TypefaceHandler : WidgetHandler<object, FontTypeface>, FontTypeface.IHandler
    {
        public TypefaceHandler(FontFamily family, FontStyle style)
        {
            Family = family;
            FontStyle = style;
        }

        public void Create(FontFamily family) => Family = family;
        /// <summary>
        /// Loading a typeface from a stream or file does nothing here, and HasCharacterRanges
        /// always answers true, unlike Eto, which loads the font data.
        /// </summary>
        public void Create(Stream stream) { }
        public void Create(string fileName) { }
        public bool HasCharacterRanges(IEnumerable<Range<int>> ranges) => true;
        public string Name => FontStyle == FontStyle.None ? "Regular" : FontStyle.ToString().Replace(",", "");
        public string PostScriptName => Name;
        public string LocalizedName => Name;
        public FontStyle FontStyle { get; }
        public bool IsSymbol => false;
        public FontFamily Family { get; private set; }
    }

    class FontFamilyHandler : WidgetHandler<sd.FontFamily, FontFamily>, FontFamily.IHandler
    {
        public void Create(string familyName)
        {
            try
            {
                Control = new sd.FontFamily(familyName);
            }
            catch (ArgumentException)
            {
                Control = sd.FontFamily.GenericSansSerif;
            }
        }

        /// <summary>
        /// Font families cannot be built from files or streams in this stub: both calls do nothing
        /// and leave Control unset, while Eto loads them.
        /// </summary>
        public void CreateFromFiles(IEnumerable<string> fileNames) { }
        public void CreateFromStreams(IEnumerable<Stream> streams) { }
        public string Name => Control.Name;
        public string LocalizedName => Control.Name;
        public IEnumerable<FontTypeface> Typefaces => new[] { FontStyle.None, FontStyle.Bold, FontStyle.Italic, FontStyle.Bold | FontStyle.Italic }
            .Select(style => new FontTypeface(Widget, new TypefaceHandler(Widget, style)));
    }

    class FontsHandler : Fonts.IHandler
    {
        static IEnumerable<sd.FontFamily> Installed => new sd.Text.InstalledFontCollection().Families;

        public bool FontFamilyAvailable(string fontFamily) => Installed.Any(f => f.Name == fontFamily);
        public IEnumerable<FontFamily> AvailableFontFamilies => Installed.Select(f => new FontFamily(new FontFamilyHandler { Control = f }));
    }

    class SystemColorsHandler : SystemColors.IHandler
    {
        public Color DisabledText => sd.SystemColors.GrayText.ToEto();
        public Color ControlText => sd.SystemColors.ControlText.ToEto();
        public Color HighlightText => sd.SystemColors.HighlightText.ToEto();
        public Color Control => sd.SystemColors.Control.ToEto();
        public Color ControlBackground => sd.SystemColors.Window.ToEto();
        public Color Highlight => sd.SystemColors.Highlight.ToEto();
        public Color WindowBackground => sd.SystemColors.Window.ToEto();
        public Color SelectionText => sd.SystemColors.HighlightText.ToEto();
        public Color Selection => sd.SystemColors.Highlight.ToEto();
        public Color LinkText => sd.SystemColors.HotTrack.ToEto();
    }

    /// <summary>Graphics over a System.Drawing Graphics (a paint event's, or one on a bitmap).</summary>
    class GraphicsHandler : WidgetHandler<sd.Graphics, Graphics>, Graphics.IHandler
    {
        readonly Stack<s2d.GraphicsState> saved = new Stack<s2d.GraphicsState>();
        PixelOffsetMode offsetMode;
        ImageInterpolation interpolation;

        bool owned = true;

        public GraphicsHandler() { }

        /// <summary>Wraps a paint event's graphics, which stays Windows Forms' to dispose.</summary>
        public GraphicsHandler(sd.Graphics graphics)
        {
            Control = graphics;
            owned = false;
        }

        protected override bool DisposeControl => owned;

        static sd.Pen P(Pen pen) => (sd.Pen)pen.ControlObject;
        static sd.PointF[] Points(IEnumerable<PointF> points) => points.Select(p => p.ToSD()).ToArray();

        public void CreateFromImage(Bitmap image) => Control = sd.Graphics.FromImage((sd.Image)image.ControlObject);
        public void DrawLine(Pen pen, float startx, float starty, float endx, float endy) => Control.DrawLine(P(pen), startx, starty, endx, endy);
        public void DrawLines(Pen pen, IEnumerable<PointF> points) => Control.DrawLines(P(pen), Points(points));
        public void DrawPolygon(Pen pen, IEnumerable<PointF> points) => Control.DrawPolygon(P(pen), Points(points));
        public void DrawRectangle(Pen pen, float x, float y, float width, float height) => Control.DrawRectangle(P(pen), x, y, width, height);
        public void FillRectangle(Brush brush, float x, float y, float width, float height) => Control.FillRectangle(brush.ToSD(), x, y, width, height);
        public void FillEllipse(Brush brush, float x, float y, float width, float height) => Control.FillEllipse(brush.ToSD(), x, y, width, height);
        public void DrawEllipse(Pen pen, float x, float y, float width, float height) => Control.DrawEllipse(P(pen), x, y, width, height);
        public void DrawArc(Pen pen, float x, float y, float width, float height, float startAngle, float sweepAngle) => Control.DrawArc(P(pen), x, y, width, height, startAngle, sweepAngle);
        public void FillPie(Brush brush, float x, float y, float width, float height, float startAngle, float sweepAngle) => Control.FillPie(brush.ToSD(), x, y, width, height, startAngle, sweepAngle);
        public void FillPath(Brush brush, IGraphicsPath path) => Control.FillPath(brush.ToSD(), (s2d.GraphicsPath)path.ControlObject);
        public void DrawPath(Pen pen, IGraphicsPath path) => Control.DrawPath(P(pen), (s2d.GraphicsPath)path.ControlObject);
        public void DrawImage(Image image, float x, float y) => DrawImage(image, x, y, image.Width, image.Height);
        public void DrawImage(Image image, float x, float y, float width, float height) => Control.DrawImage(image.ToSD(), x, y, width, height);
        public void DrawImage(Image image, RectangleF source, RectangleF destination) => Control.DrawImage(image.ToSD(), destination.ToSD(), source.ToSD(), sd.GraphicsUnit.Pixel);
        public void DrawText(Font font, Brush brush, float x, float y, string text) => Control.DrawString(text, font.ToSD(), brush.ToSD(), x, y);
        /// <summary>
        /// Formatted text is not drawn, MultiplyTransform is ignored and CurrentTransform gives
        /// null, unlike Eto's WinForms graphics, which draw the text and apply and report the
        /// matrix.
        /// </summary>
        public void DrawText(FormattedText formattedText, PointF location) { }
        public SizeF MeasureString(Font font, string text) => font.MeasureString(text);
        public void Flush() => Control.Flush();
        public void TranslateTransform(float offsetX, float offsetY) => Control.TranslateTransform(offsetX, offsetY);
        public void RotateTransform(float angle) => Control.RotateTransform(angle);
        public void ScaleTransform(float scaleX, float scaleY) => Control.ScaleTransform(scaleX, scaleY);
        public void MultiplyTransform(IMatrix matrix) { }
        public void SaveTransform() => saved.Push(Control.Save());
        public void RestoreTransform() => Control.Restore(saved.Pop());
        public void SetClip(RectangleF rectangle) => Control.SetClip(rectangle.ToSD());
        public void SetClip(IGraphicsPath path) => Control.SetClip((s2d.GraphicsPath)path.ControlObject);
        public void ResetClip() => Control.ResetClip();
        public void Clear(SolidBrush brush) => Control.Clear(brush?.Color.ToSD() ?? sd.Color.Transparent);
        public float PointsPerPixel => 72f / 96;

        public PixelOffsetMode PixelOffsetMode
        {
            get => offsetMode;
            set => Control.PixelOffsetMode = (offsetMode = value) == PixelOffsetMode.Half ? s2d.PixelOffsetMode.Half : s2d.PixelOffsetMode.None;
        }

        public bool AntiAlias
        {
            get => Control.SmoothingMode == s2d.SmoothingMode.AntiAlias;
            set => Control.SmoothingMode = value ? s2d.SmoothingMode.AntiAlias : s2d.SmoothingMode.None;
        }

        public ImageInterpolation ImageInterpolation
        {
            get => interpolation;
            set => Control.InterpolationMode = (interpolation = value) == ImageInterpolation.None ? s2d.InterpolationMode.NearestNeighbor : s2d.InterpolationMode.HighQualityBicubic;
        }

        public bool IsRetained => false;
        public IMatrix CurrentTransform => null;
        public RectangleF ClipBounds => Control.ClipBounds.ToEto();
    }

    class SolidBrushHandler : SolidBrush.IHandler
    {
        public object Create(Color color) => new sd.SolidBrush(color.ToSD());
        public Color GetColor(SolidBrush widget) => ((sd.SolidBrush)widget.ControlObject).Color.ToEto();
        public void SetColor(SolidBrush widget, Color color) => ((sd.SolidBrush)widget.ControlObject).Color = color.ToSD();
    }

    class LinearGradientBrushHandler : LinearGradientBrush.IHandler
    {
        /// <summary>A gradient between two equal points (e.g. over a zero height) is drawn as a one-pixel gradient.</summary>
        public object Create(Color startColor, Color endColor, PointF startPoint, PointF endPoint) =>
            new s2d.LinearGradientBrush(startPoint.ToSD(), (startPoint == endPoint ? endPoint + new SizeF(0, 1) : endPoint).ToSD(), startColor.ToSD(), endColor.ToSD());

        public object Create(RectangleF rectangle, Color startColor, Color endColor, float angle) =>
            new s2d.LinearGradientBrush(new sd.RectangleF(rectangle.X, rectangle.Y, Math.Max(1, rectangle.Width), Math.Max(1, rectangle.Height)), startColor.ToSD(), endColor.ToSD(), angle);

        /// <summary>
        /// The brush transform and wrap mode are not kept: the getters return null and Pad whatever
        /// was set, unlike Eto, which applies both to the brush.
        /// </summary>
        public IMatrix GetTransform(LinearGradientBrush widget) => null;
        public void SetTransform(LinearGradientBrush widget, IMatrix transform) { }
        public GradientWrapMode GetGradientWrap(LinearGradientBrush widget) => GradientWrapMode.Pad;
        public void SetGradientWrap(LinearGradientBrush widget, GradientWrapMode gradientWrap) { }
    }

    class PenHandler : Pen.IHandler
    {
        static sd.Pen P(Pen pen) => (sd.Pen)pen.ControlObject;

        public object Create(Brush brush, float thickness) => new sd.Pen(brush.ToSD(), thickness);
        /// <summary>
        /// GetBrush returns null and the join and cap setters are ignored, so Miter and Square are
        /// always reported, unlike Eto, which keeps these on the pen.
        /// </summary>
        public Brush GetBrush(Pen widget) => null;
        public float GetThickness(Pen widget) => P(widget).Width;
        public void SetThickness(Pen widget, float thickness) => P(widget).Width = thickness;
        public PenLineJoin GetLineJoin(Pen widget) => PenLineJoin.Miter;
        public void SetLineJoin(Pen widget, PenLineJoin lineJoin) { }
        public PenLineCap GetLineCap(Pen widget) => PenLineCap.Square;
        public void SetLineCap(Pen widget, PenLineCap lineCap) { }
        public float GetMiterLimit(Pen widget) => P(widget).MiterLimit;
        public void SetMiterLimit(Pen widget, float miterLimit) => P(widget).MiterLimit = miterLimit;
        /// <summary>
        /// Any dash style other than solid becomes System.Drawing's plain Dash, so dotted and
        /// custom patterns are lost, whereas Eto's WinForms pen copies the pattern.
        /// </summary>
        public void SetDashStyle(Pen widget, DashStyle dashStyle) => P(widget).DashStyle = dashStyle == null || dashStyle.IsSolid ? s2d.DashStyle.Solid : s2d.DashStyle.Dash;
    }

    /// <summary>A figure path (the themed tabs draw rounded close buttons with it).</summary>
    class GraphicsPathHandler : GraphicsPath.IHandler
    {
        readonly s2d.GraphicsPath path = new s2d.GraphicsPath();
        PointF current;

        public object ControlObject => path;

        void Line(float x1, float y1, float x2, float y2)
        {
            path.AddLine(x1, y1, x2, y2);
            current = new PointF(x2, y2);
        }

        public void AddLine(float startX, float startY, float endX, float endY) => Line(startX, startY, endX, endY);

        public void AddLines(IEnumerable<PointF> points)
        {
            var all = points.Select(p => p.ToSD()).ToArray();
            path.AddLines(all);
            if (all.Length > 0) current = new PointF(all[all.Length - 1].X, all[all.Length - 1].Y);
        }

        public void LineTo(float x, float y) => Line(current.X, current.Y, x, y);

        public void MoveTo(float x, float y)
        {
            path.StartFigure();
            current = new PointF(x, y);
        }

        public void AddArc(float x, float y, float width, float height, float startAngle, float sweepAngle)
        {
            path.AddArc(x, y, width, height, startAngle, sweepAngle);
            current = path.GetLastPoint().ToEto();
        }

        public void AddBezier(PointF start, PointF control1, PointF control2, PointF end)
        {
            path.AddBezier(start.ToSD(), control1.ToSD(), control2.ToSD(), end.ToSD());
            current = end;
        }

        public void AddCurve(IEnumerable<PointF> points, float tension) => path.AddCurve(points.Select(p => p.ToSD()).ToArray(), tension);
        public void AddEllipse(float x, float y, float width, float height) => path.AddEllipse(x, y, width, height);
        public void AddRectangle(float x, float y, float width, float height) => path.AddRectangle(new sd.RectangleF(x, y, width, height));
        public void AddPath(IGraphicsPath other, bool connect) => path.AddPath((s2d.GraphicsPath)other.ControlObject, connect);
        /// <summary>
        /// Transform leaves the path unchanged, unlike Eto, which applies the matrix to the path's
        /// points.
        /// </summary>
        public void Transform(IMatrix matrix) { }
        public void StartFigure() => path.StartFigure();
        public void CloseFigure() => path.CloseFigure();

        public IGraphicsPath Clone()
        {
            var copy = new GraphicsPathHandler();
            copy.path.AddPath(path, false);
            return copy;
        }

        public bool FillContains(PointF point) => path.IsVisible(point.ToSD());
        public bool StrokeContains(Pen pen, PointF point) => path.IsOutlineVisible(point.ToSD(), (sd.Pen)pen.ControlObject);
        public RectangleF Bounds => path.GetBounds().ToEto();

        public FillMode FillMode
        {
            get => path.FillMode == s2d.FillMode.Winding ? FillMode.Winding : FillMode.Alternate;
            set => path.FillMode = value == FillMode.Winding ? s2d.FillMode.Winding : s2d.FillMode.Alternate;
        }

        public bool IsEmpty => path.PointCount == 0;
        public PointF CurrentPoint => current;
        public void Dispose() => path.Dispose();
    }

    static class DrawingExtensions
    {
        public static SizeF ToEto(this sd.SizeF size) => new SizeF(size.Width, size.Height);
        public static PointF ToEto(this sd.PointF point) => new PointF(point.X, point.Y);
    }
}
