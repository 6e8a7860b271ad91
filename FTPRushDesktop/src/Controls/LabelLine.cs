/*
 * Builds a captioned divider: a text label on the left, with a horizontal rule beside it that is
 * vertically centered against the text; the rule is a one-pixel dark-gray strip stacked directly
 * on a one-pixel strip in the control background color.
 */
using Eto.Drawing;
using Eto.Forms;

namespace FTPRushDesktop.Controls
{
    class LabelLine : Panel
    {
        public LabelLine(string text)
        {
            var label = new Label
            {
                Text = text
            };

            var line = new Drawable
            {
                Height = 1,
                BackgroundColor = Colors.DarkGray
            };

            var shadow = new Drawable
            {
                Height = 1,
                BackgroundColor = SystemColors.ControlBackground
            };

            // Zero spacing and padding keep the two one-pixel strips touching so they read as a
            // single two-pixel line, and the center alignment keeps it level with the middle of
            // the label.
            StackLayout layoutLine = new StackLayout
            {
                Spacing = 0,
                Padding = 0,
                Items = { line, shadow },
                VerticalContentAlignment = VerticalAlignment.Center
            };

            this.Content = new StackLayout
            {
                Spacing = 1,
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { label, layoutLine }
            };
        }
    }
}
