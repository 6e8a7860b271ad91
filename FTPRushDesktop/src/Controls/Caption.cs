/*
 * Builds a caption bar: a label inside an inner Drawable, wrapped by an outer Drawable whose dark
 * gray background shows as a one-pixel border through its padding. Off macOS the inner Drawable
 * paints a vertical gradient from c1 to c2 with edge lines. The paint handler reads these fields
 * on each paint, so the color setters take effect once they invalidate. On macOS no painting is
 * hooked up.
 */
using Eto.Forms;
using Eto.Drawing;
using FTPRushCore;

namespace FTPRushDesktop.Controls
{
    public class Caption : Drawable
    {
        Label label;
        /// <summary>
        /// Top and left-edge color of the painted gradient; c2 is the bottom and right edge.
        /// </summary>
        Color c1 = Color.FromGrayscale(0.6f);
        Color c2 = Color.FromGrayscale(0.8f);

        public string Text
        {
            set
            {
                label.Text = value;
            }
            get
            {
                return label.Text;
            }
        }

        public Color Color1
        {
            set
            {
                // On macOS c1 is never painted, so the color goes to the outer background instead;
                // Color2 still updates c2 there, but nothing draws it.
                if (Rush.DeviceOS != DeviceOS.MacOS)
                {
                    c1 = value;
                }
                else
                {
                    BackgroundColor = value;
                }
                Invalidate();
            }
        }

        public Color Color2
        {
            set
            {
                c2 = value;
                Invalidate();
            }
        }

        public Font Font
        {
            set
            {
               label.Font = value;
               Invalidate();
            }
        }

        public Color TextColor
        {
            set
            {
                label.TextColor = value;
                Invalidate();
            }
        }

        public Caption(string text, int height = 25)
        {

            this.label = new Label
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                Height = height,
                TextColor = Colors.White
            };
            // An empty caption keeps the label's default font.
            if (text != "")
            {
                label.Font = new Font(SystemFonts.Default().Family, 13, FontStyle.Bold);
            }


            Drawable groupbox = new Drawable
            {
                Content = label
            };
            
            if (Rush.DeviceOS != DeviceOS.MacOS)
            {
                groupbox.Paint += (object s, PaintEventArgs pe) =>
                {
                    int width = groupbox.Width;
                    int height = groupbox.Height;
                    // The brush runs top to bottom; the fill spans x from 1 to width-2, leaving
                    // columns 0 and width-1 for the two edge lines below.
                    LinearGradientBrush brush = new LinearGradientBrush(c1, c2, new PointF(1, 0), new PointF(1, height));
                    using (brush)
                    {
                        pe.Graphics.FillRectangle(brush, 1, 0, width - 2, height);
                    }

                    pe.Graphics.DrawLine(c1, 0, 0, 0, height);
                    pe.Graphics.DrawLine(c2, width - 1, 0, width - 1, height);
                };
            }
            groupbox.Padding = new Padding(10, 0, 0, 0);
            Content = groupbox;

            BackgroundColor = Colors.DarkGray;
               
            Padding = 1;
        }
    }
}
