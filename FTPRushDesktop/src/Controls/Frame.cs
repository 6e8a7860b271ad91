/*
 * Wraps a control in a panel with the system control background, framed by a one-pixel dark gray
 * border that shows through the outer padding.
 */
using Eto.Forms;
using Eto.Drawing;
using FTPRushCore;

namespace FTPRushDesktop.Controls
{
    class Frame : Drawable
    {
        public Frame(Control content, int width = 0)
        {
            Panel groupbox = new Panel
            {
                Content = content,
                BackgroundColor = SystemColors.ControlBackground
            };
            // Zero, the default, leaves the panel's width unset.
            if (width != 0)
            {
                groupbox.Width = width;
            }
            Content = groupbox;

            BackgroundColor = Colors.DarkGray;
               
            Padding = new Padding(1,1,1,1);
        }
    }
}
