using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Settings;

namespace FTPRushDesktop
{
    /// <summary>
    /// Asks for a bookmark's name and path. A local bookmark's folder can also be picked with a
    /// folder dialog.
    /// </summary>
    public class AddBookmarkDialog : EntryDialog
    {
        private readonly TextBox _nameBox;
        private readonly TextBox _pathBox;

        public string Name { get => _nameBox.Text; set => _nameBox.Text = value; }
        public string Path { get => _pathBox.Text; set => _pathBox.Text = value; }

        public AddBookmarkDialog(bool isLocal)
        {
            _nameBox = new TextBox { Width = 300 };
            _pathBox = new TextBox();
            AddRow(L.L209_Name, _nameBox);
            AddRow(L.Path, !isLocal ? _pathBox : WithBrowseButton(_pathBox, () =>
            {
                var dialog = new SelectFolderDialog { Directory = Path };
                if (dialog.ShowDialog(this) == DialogResult.Ok)
                {
                    Path = Rush.FormatDir(dialog.Directory);
                }
            }));
            AddButtons();
        }
    }
}
