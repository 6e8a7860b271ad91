/*
 * Dialog asking for a replacement name for a path, pre-filled with the path's last segment.
 * Through a two-way binding, NewName follows the text box content. The caller reads NewName after
 * the dialog closes, where null means the user cancelled.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Settings;
using System.Linq.Expressions;

namespace FTPRushDesktop
{
    public class NewNameDialog : Dialog
    {
        public string NewName { get; set; }

        public NewNameDialog(string targetname)
        {
            Title = Options.Lang[L.OPT_DESCRIPTION_NEW_NAME];
            this.NewName = Rush.GetPathLastPart(targetname);

            DynamicLayout dynamics = new DynamicLayout()
            {
                Spacing = new Size(40, 10),
                DefaultSpacing = new Size(15, 15),
                Padding = new Padding(20),
            };

            dynamics.AddRow(new Control[] { new Label { Text = string.Format("{0}:{1}, {2}", Options.Lang[L.OPT_DESCRIPTION_TARGET], targetname, Options.Lang[L.OPT_DESCRIPTION_NEW_NAME]) } });
            TextBox tb = new TextBox();
            tb.TextBinding.Bind<NewNameDialog>(this, c => c.NewName, DualBindingMode.TwoWay);
            dynamics.AddRow(tb);
            Button ok = new Button
            {
                Text = Options.Lang[L.OPT_OK],
                Height = 30,
                Image = Bitmap.FromResource("FTPRushDesktop.Images.yes.png").WithSize(24, 24),
                BackgroundColor = Colors.Transparent,
            };
            Button cancel = new Button
            {
                Text = Options.Lang[L.OPT_CANCEL],
                Height = 30,
                Image = Bitmap.FromResource("FTPRushDesktop.Images.no.png").WithSize(24, 24),
                BackgroundColor = Colors.Transparent,
            };
            ok.Click += (object b, System.EventArgs e) =>
            {
                // OK is refused while the name still equals the original last segment, so an
                // unchanged name never comes back to the caller.
                if (NewName == Rush.GetPathLastPart(targetname))
                {
                    MessageBox.Show(Options.Lang[L.OPT_DESCRIPTION_NEW_NAME], MessageBoxType.Information);
                    return;
                }
                Close();
            };
            cancel.Click += delegate (object b, System.EventArgs e)
            {
                Close();
                // Clearing NewName after Close is what tells the caller the dialog was cancelled.
                NewName = null;
            };

            dynamics.AddSeparateRow(null, ok, cancel, null);
            this.Content = dynamics;

            //set window in the screen center
            int x = (int)(Screen.Bounds.Width - 300) / 2;
            int y = (int)(Screen.Bounds.Height - 200) / 2;
            // Centring assumes a 300 by 200 window: on a 1920 by 1080 screen the dialog lands at
            // (810, 440).
            Location = new Point(x, y);
        }
    }
}
