/*
 * Modal prompt for a free-text command. A multi-line text area is two-way bound to Command, and
 * the OK and Cancel buttons record the choice in ResultOK before closing. Callers should use
 * Command only when ResultOK is true.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore.Settings;
using System;

namespace FTPRushDesktop
{
    public class CommandDialog : Dialog
    {
        public string Command { get; set; }
        public bool ResultOK { get; set; }

        public CommandDialog()
        {
            Title = Options.Lang[L.Execute_cmd];
            // Starts empty, so pressing OK without typing gives an empty string rather than null.
            Command = String.Empty;

            DynamicLayout layout = new DynamicLayout
            {
                Spacing = new Size(10, 10),
                DefaultSpacing = new Size(15, 15),
                Padding = new Padding(10)
            };

            var controlTextBox = new TextArea() { Width = 200 };
            // The two-way binding writes each edit back to Command, so the OK handler needs no
            // copy step.
            controlTextBox.TextBinding.Bind(this, c => c.Command, DualBindingMode.TwoWay);

            layout.AddRow(new Label { Text = $"{Options.Lang[L.Execute_cmd]}:", VerticalAlignment = VerticalAlignment.Center });
            layout.AddRow(controlTextBox);

            Button btnOK = new Button { Text = Options.Lang[L.OK], Height = 30 };
            btnOK.Image = Bitmap.FromResource("FTPRushDesktop.Images.yes.png").WithSize(24, 24);
            btnOK.BackgroundColor = Colors.Transparent;
            Button btnCancel = new Button { Text = Options.Lang[L.Cancel], Height = 30 };
            btnCancel.Image = Bitmap.FromResource("FTPRushDesktop.Images.no.png").WithSize(24, 24);
            btnCancel.BackgroundColor = Colors.Transparent;
            btnOK.Click += (b, e) =>
            {
                ResultOK = true;
                this.Close();
            };
            btnCancel.Click += (b, e) =>
            {
                // Closing through the window frame runs neither handler and leaves ResultOK at its
                // default false, the same as Cancel.
                ResultOK = false;
                this.Close();
            };
            layout.AddSeparateRow(null, btnOK, btnCancel, null);

            Content = layout;

            // Centres a window assumed to be 300 by 200; a 1920 by 1080 screen puts it at 810,
            // 440.
            var x = (int)(Screen.Bounds.Width - 300) / 2;
            var y = (int)(Screen.Bounds.Height - 200) / 2;
            Location = new Point(x, y);
        }
    }
}
