/*
 * Modal prompt for a new directory name. A single-line text box is two-way bound to DirName, and
 * OK or Cancel sets ResultOK before closing. The name is not checked here, so callers must handle
 * an empty or unusable DirName even when ResultOK is true.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore.Settings;
using System;

namespace FTPRushDesktop
{
    public class CreateDirDialog : Dialog
    {
        public string DirName { get; set; }
        public bool ResultOK { get; set; }

        public CreateDirDialog()
        {
            Title = Options.Lang[L.New_Dir];
            DirName = String.Empty;

            DynamicLayout layout = new DynamicLayout
            {
                Spacing = new Size(10, 10),
                DefaultSpacing = new Size(15, 15),
                Padding = new Padding(10)
            };

            var controlTextBox = new TextBox() { Width = 200 };
            // Each edit updates DirName through the binding, which holds the text exactly as
            // typed.
            controlTextBox.TextBinding.Bind(this, c => c.DirName, DualBindingMode.TwoWay);

            layout.AddRow(new Label { Text = $"{Options.Lang[L.Dir_Name]}:", VerticalAlignment = VerticalAlignment.Center });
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
                // Closing through the window frame also leaves ResultOK false, because neither
                // handler runs.
                ResultOK = false;
                this.Close();
            };
            layout.AddSeparateRow(null, btnOK, btnCancel, null);

            Content = layout;

            // Centres a window assumed to be 300 by 100; on a 1920 by 1080 screen that is 810,
            // 490.
            var x = (int)(Screen.Bounds.Width - 300) / 2;
            var y = (int)(Screen.Bounds.Height - 100) / 2; ;
            Location = new Point(x, y);
        }
    }
}
