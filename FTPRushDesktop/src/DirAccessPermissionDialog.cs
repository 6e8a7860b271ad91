/*
 * Lets the user edit the directory bookmarks loaded by FileHelper.LoadDirBookMarks, adding folders
 * through a folder picker and removing the selected row. It saves them with SaveDirBookMarks only
 * on OK, and only when at least one entry remains. In init mode the dialog cannot close until such
 * an OK succeeds: OnClosing shows the empty-list error and cancels the close.
 */
using Eto.Drawing;
using Eto.Forms;
using static FTPRushCore.Rush;
using FTPRushCore.Settings;
using FTPRushDesktop.Controls;
using System.ComponentModel;

namespace FTPRushDesktop
{
	/// <summary>
	/// 目录授权的操作面板
	/// </summary>
	public class DirAccessPermissionDialog : Dialog
	{
		/// <summary>
		/// When true, any close without a successful OK is blocked.
		/// </summary>
		private readonly bool _init;
		/// <summary>
		/// Set only by the OK handler just before Close, so OnClosing lets that one close through.
		/// </summary>
		private bool _resultOk;
		
		public DirAccessPermissionDialog(bool init = false)
		{
			_init = init;

            this.Title = Options.Lang[L.BUTTON_ACCESS];

			var bookMarks = FileHelper.LoadDirBookMarks(false);

			var dl = new DynamicLayout
			{
				Spacing = new Size(10, 10),
				Padding = new Padding(10)
			};

			dl.AddRow(new Label { Text = Options.Lang[L.BOOKMARK_PARENT_DIR], VerticalAlignment = VerticalAlignment.Center });

			var gridView = new GridView { Width = 500, Height = 200 };
			// Each row shows the text FileHelper.ConvertBookMark builds from the stored entry.
			gridView.Columns.Add(new GridColumn
			{
				Width = 500,
                HeaderText = Options.Lang[L.PATH],
				DataCell = new TextBoxCell { Binding = Binding.Property<object, string>(r => FileHelper.ConvertBookMark(r)) }
			});

			gridView.DataStore = bookMarks;

			dl.AddRow(gridView);

			var addDirButton = new Button { Text = Options.Lang[L.BUTTON_ADD], Height = 30, BackgroundColor = Colors.Transparent };
			var removeDirButton = new Button { Text = Options.Lang[L.BUTTON_REMOVE], Height = 30, BackgroundColor = Colors.Transparent };
			
			addDirButton.Click += (sender, args) =>
			{
				var selectFolderDialog = new SelectFolderDialog();
				if (selectFolderDialog.ShowDialog(this) == DialogResult.Ok)
				{
					bookMarks.Add(selectFolderDialog.Directory);
					// DataStore is assigned again after each change so the grid shows the edited
					// list.
					gridView.DataStore = bookMarks;
				}
			};

			removeDirButton.Click += (sender, args) =>
			{
				var index = gridView.SelectedRow;
				// SelectedRow is -1 when no row is selected, and then nothing is removed.
				if (index != -1)
				{
					bookMarks.RemoveAt(index);
					gridView.DataStore = bookMarks;
				}
			};

            dl.AddSeparateRow(null, new Size(20, 10), null, null, new Button[] { null, addDirButton, removeDirButton, null });

			dl.AddSeparateRow(new Line());

			var okButton = new Button { Text = Options.Lang[L.OK], Image = ImageManager.Yes, Height = 30, BackgroundColor = Colors.Transparent };
			var cancelButton = new Button { Text = Options.Lang[L.CANCEL], Image = ImageManager.No, Height = 30, BackgroundColor = Colors.Transparent };
			
			okButton.Click += (sender, args) =>
			{
				// An empty list is refused with a message and the dialog stays open, so nothing is
				// saved.
				if (bookMarks.Count == 0)
				{
					MessageBox.Show(this, Options.Lang[L.DIR_ACCESS_CANT_EMPTY], Options.Lang[L.DIR_ACCESS_ERROR]);
					return;
				}

				FileHelper.SaveDirBookMarks(bookMarks);
				_resultOk = true;
				Close();
			};

			cancelButton.Click += (sender, args) =>
			{
				Close();
			};

            dl.AddSeparateRow(null, new Size(20, 10), null, null, new Button[] { null, null, okButton, cancelButton });

			Content = dl;
		}

		/// <summary>
		/// Cancel and the window's close box both end here. In init mode, without a saved OK, the
		/// close is cancelled.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			if (_init && !_resultOk)
			{
				MessageBox.Show(this, Options.Lang[L.DIR_ACCESS_CANT_EMPTY], Options.Lang[L.DIR_ACCESS_ERROR]);
				e.Cancel = true;
				return;
			}
			base.OnClosing(e);
		}
	}
}
