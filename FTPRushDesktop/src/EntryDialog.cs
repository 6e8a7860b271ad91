using System;
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore.Settings;

namespace FTPRushDesktop
{
    /// <summary>
    /// Base of the dialogs that add or edit one list entry (bookmark, file filter, proxy, key
    /// file): labelled rows, then OK and Cancel. Callers read the entry back when ResultOK is true.
    /// </summary>
    public class EntryDialog : Dialog
    {
        private readonly DynamicLayout _layout = new DynamicLayout
        {
            DefaultSpacing = new Size(10, 10),
            Padding = new Padding(20)
        };

        public bool ResultOK { get; set; }

        public EntryDialog()
        {
            _layout.BeginVertical();
        }

        protected void AddRow(L text, Control control)
        {
            _layout.AddRow(new Label { Text = Options.Lang[text] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center }, control);
        }

        /// <summary>
        /// The text box with a browse button on its right that runs browse.
        /// </summary>
        protected static Control WithBrowseButton(TextBox textBox, Action browse)
        {
            var button = new Button
            {
                ToolTip = Options.Lang[L.Browse],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.folder.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent
            };
            button.Click += (sender, e) => browse();
            var row = new DynamicLayout { DefaultSpacing = new Size(-1, 0) };
            row.BeginHorizontal();
            row.Add(textBox, true);
            row.Add(button, false);
            row.EndHorizontal();
            return row;
        }

        /// <summary>
        /// Adds the OK and Cancel row and shows the rows; subclasses call it last.
        /// </summary>
        protected void AddButtons()
        {
            var ok = new Button { Text = Options.Lang[L.OK], Height = 30, Image = ImageManager.Yes, BackgroundColor = Colors.Transparent };
            var cancel = new Button { Text = Options.Lang[L.CANCEL], Height = 30, Image = ImageManager.No, BackgroundColor = Colors.Transparent };
            ok.Click += (sender, e) => OK();
            cancel.Click += (sender, e) => Close();
            _layout.EndVertical();
            _layout.AddSeparateRow(null, ok, cancel, null);
            Content = _layout;
        }

        /// <summary>
        /// Subclasses take the entry from the fields here before the dialog closes.
        /// </summary>
        protected virtual void OK()
        {
            ResultOK = true;
            Close();
        }
    }
}
