/*
 * Lays out a path row with a browse button and a passphrase row, then the base dialog's OK and
 * Cancel; callers read Path and Password back once ResultOK is true.
 */
using Eto.Forms;
using FTPRushCore.Settings;

namespace FTPRushDesktop
{
    /// <summary>
    /// Asks for an SSH private key file, picked with a file dialog or typed, and its passphrase.
    /// </summary>
    public class AddSFTPKeyFileDialog : EntryDialog
    {
        private readonly TextBox _pathBox;
        private readonly PasswordBox _passwordBox;

        public string Path { get => _pathBox.Text; set => _pathBox.Text = value; }
        public string Password { get => _passwordBox.Text; set => _passwordBox.Text = value; }

        public AddSFTPKeyFileDialog()
        {
            _pathBox = new TextBox { Width = 300 };
            _passwordBox = new PasswordBox();
            // The picker's file name replaces the path only on OK, so cancelling it keeps whatever
            // was typed.
            AddRow(L.Path, WithBrowseButton(_pathBox, () =>
            {
                var dialog = new OpenFileDialog();
                if (dialog.ShowDialog(this) == DialogResult.Ok)
                {
                    Path = dialog.FileName;
                }
            }));
            AddRow(L.Password, _passwordBox);
            // Must come last: it closes the row block and sets Content.
            AddButtons();
        }
    }
}
