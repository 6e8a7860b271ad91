/*
 * A one-pixel-high Drawable filled dark gray, with no other behavior.
 */
using Eto.Forms;
using Eto.Drawing;
using FTPRushCore;

namespace FTPRushDesktop.Controls
{
    class Line : Drawable
    {
        public Line()
        {
            Height = 1;
            BackgroundColor = Colors.DarkGray;
        }
    }
}
