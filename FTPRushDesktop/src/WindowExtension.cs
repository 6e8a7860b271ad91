/*
 * Centers a window of the given size on its own screen. It does so only when the main form starts
 * left of that screen's right edge and its right edge lies more than 100 pixels past the screen's
 * left edge.
 */
using Eto.Drawing;
using Eto.Forms;

namespace FTPRushDesktop
{
    public static class WindowExtension
    {
        public static void SetWindowLocation(this Window window, int width, int height)
        {
            var mainForm = (MainForm)Application.Instance.MainForm;
            if (window.Screen != null)
            {
                if (mainForm.Location.X < window.Screen.Bounds.Right &&
                    mainForm.Width + mainForm.Location.X > window.Screen.Bounds.X + 100)
                {
                    // For example, a screen at X 0 that is 1920 wide and a width of 600 give x =
                    // 660.
                    var x = window.Screen.Bounds.X + (window.Screen.Bounds.Width - width) / 2;
                    var y = window.Screen.Bounds.Y + (window.Screen.Bounds.Height - height) / 2;
                    window.Location = new Point((int)x, (int)y);
                }
            }
        }
    }
}
