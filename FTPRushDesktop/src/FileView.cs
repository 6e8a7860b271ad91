/*
 * Shows either the local file system or a remote server listing in a grid, with a toolbar, a path
 * combo box and a status caption, as one of the two panes held by a MiddleView. Each pane owns a
 * local and a remote FileViewModel, and the _isLocal flag chooses which one GetViewModel returns;
 * ResetModel rebinds the grid, combo box and labels whenever that choice changes. A pane reaches
 * its partner through GetOtherView, which is the target of transfers and the pane that is set
 * inactive when this one becomes active; both panes share the static marked-name list and drag
 * source. Buttons, keys, mouse gestures, drag and drop and the context menu call into the active
 * view model, and the models' connect and action events come back through SetCommandState to
 * refresh buttons. A click on an already selected row arms a 500 ms one-shot timer that starts a
 * rename, and a double click or a drag stops it first.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Protocol.FTP;
using FTPRushCore.Scripts;
using FTPRushCore.Settings;
using FTPRushCore.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FTPRushCore.Transfer;
using FTPRushDesktop.Settings;
using FTPRushDesktop.Settings.OptionDialog;
using FTPRushDesktop.Settings.SiteManagerDialog;
using FTPRushDesktop.Controls;

namespace FTPRushDesktop
{
	//FileView视图Panel
	public class FileView : Panel
	{
		/// <summary>
		/// Created in the constructor with the local flag set; SetLocalMode logs it into
		/// Server.Local whenever local mode is entered and it is not yet connected.
		/// </summary>
		private FileViewModel _localFileViewModel;
		/// <summary>
		/// Connect, disconnect, cancel and the remote bookmark menu always go through this model,
		/// even while the pane is showing the local listing.
		/// </summary>
		private FileViewModel _remoteFileViewModel;
		/// <summary>
		/// Name of the item as it was when editing began; Gridview_CellEdited compares it with the
		/// edited name to detect a rename and passes it as the old name.
		/// </summary>
		private string _cellEditText = string.Empty;
		/// <summary>
		/// Set by StartEdit and cleared by Gridview_CellEdited; while it is true Gridview_KeyDown
		/// ignores keys, so typing into the editor does not trigger navigation or type-ahead.
		/// </summary>
		private bool _startEdit = false;
		/// <summary>
		/// Written only by SetActive; read through the Active property.
		/// </summary>
		private bool _isActive = false;
		/// <summary>
		/// Chooses the model returned by GetViewModel and the menu layout; SetLocalMode stores it
		/// in FirstIsLocal or SecondIsLocal depending on which pane this is.
		/// </summary>
		private bool _isLocal = true;
		/// <summary>
		/// True for the first pane of the MiddleView pair; it selects which settings fields are
		/// read and written, which number image is shown and which pane GetOtherView returns.
		/// </summary>
		private bool _isFirst = true;
		/// <summary>
		/// Static, so both panes read and change the same list; MarkUnMark toggles names in it and
		/// CellFormatting draws matching rows bold. Matching is by name alone, so a marked name
		/// shows as marked in any listing that contains the same name.
		/// </summary>
		private static List<string> _MarkNameList = new List<string>();
		MiddleView _middleView;
		protected GridView gridview;
		protected ComboBox comboBox;
		protected Caption label;
		/// <summary>
		/// Set by StartDragDrop and shared by both panes; the drag handlers compare it with this to
		/// tell a move inside one pane from a transfer from the other pane, and on Linux a null
		/// value makes OnGridDragDrop ignore the drop.
		/// </summary>
		protected static FileView DragDropSource { get; set; }
		/// <summary>
		/// One-shot 500 ms timer behind click-to-rename: Gridview_MouseDown starts it on a click on
		/// the single selected row, OnTimedEvent starts the edit, and a new mouse-down, a double
		/// click or a drag start stops it.
		/// </summary>
		System.Timers.Timer aTimer;
		private Label hostLabel;
		private ImageView _imageNumber;
		/// <summary>
		/// All are created in the constructor; SetCommandState later swaps their images, tooltips,
		/// visibility and enabled state for the current mode.
		/// </summary>
		private Button _switchButton, _connectButton, _cancelButton, _bookMarkButton, _upButton, _refreshButton;
		/// <summary>
		/// 24 on Linux and 32 elsewhere; only the toolbar images are scaled to it, while the
		/// buttons themselves stay 32 by 32.
		/// </summary>
		private int _buttonSize;

		/// <summary>
		/// The connect and bookmark menus are rebuilt on each button press; _contextMenu is rebuilt
		/// by ResetModel so its Open item matches the mode.
		/// </summary>
		ContextMenu _connectMenu, _bookmarkMenu, _contextMenu;
		/// <summary>
		/// Rubber-band selection state: 0 is idle, 1 means the left button went down in empty space
		/// or on an unselected row, and 2 means a range selection is being dragged.
		/// Gridview_MouseUp resets it to 0.
		/// </summary>
		int _outSelectState = 0;
	
		/// <summary>
		/// Any press on the panel makes this pane the active one.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);

			SetCurrentActive();
		}

		public bool Active
		{
			get { return _isActive; }
		}
		/// <summary>
		/// Toggles between the local and remote listing; activating first makes the main form's
		/// command state follow this pane.
		/// </summary>
		public void Switch()
		{
			SetCurrentActive();
			SetLocalMode(!_isLocal);
		}

		//生成站点菜单
		public void GenerateSiteMenu(ISubmenu menu, SiteItem siteItem)
		{
			foreach (SiteItem item in siteItem.Children)
			{
				var menuItem = new ButtonMenuItem { Text = item.Name, Image=item.Server==null ? Bitmap.FromResource("FTPRushDesktop.Images.folder.png").WithSize(16,16) : ImageManager.GetImage_Small(item.Server) };
				menuItem.Click += async (s, e) =>
				{
					//开始连接
					GetRemoteViewModel().Login(item.Server);
				};
				menu.Items.Add(menuItem);

				//如果有子菜单
				if (item.Children.Count > 0)
				{
					var subMenu = menu.Items.GetSubmenu(item.Name);
					GenerateSiteMenu(subMenu, item);
				}

			}
		}

		//连接 linux
		public void ConnectAndDisconnectLinux()
		{
			SetCurrentActive();

			if (GetRemoteViewModel().IsConnected) //如果已经连接 不再次连接
			{
				GetRemoteViewModel().Close();
				return;
			}
			_connectMenu = new ContextMenu();

			var bookmarkMenu_Settings = new ButtonMenuItem { Text = Options.Lang[L.L135_SiteManager], Image = Bitmap.FromResource("FTPRushDesktop.Images.site.png") };
			bookmarkMenu_Settings.Click += (s, e) =>
			{
				SiteManagerDialog dlg = new SiteManagerDialog();
				dlg.ShowModal();
				// Runs after the modal dialog returns and logs in with whatever server the dialog
				// left in ServerItemConnect.
				GetRemoteViewModel().Login(dlg.ServerItemConnect);
			};
			_connectMenu.Items.Add(bookmarkMenu_Settings);

			// The recent list is walked back to front, so the entry added last appears first;
			// names that no longer resolve to a site, or resolve to a folder without a server, are
			// skipped.
			foreach (var title in Options.Setting.LastConnectServerNameList.AsEnumerable().Reverse())
			{
				SiteItem siteItem = SiteManager.SiteSetting.GetSiteByFullName(title);
				if (siteItem != null && siteItem.Server!=null)
				{
					var menuItem_subCommand = new ButtonMenuItem { Text = siteItem.Name, Image = ImageManager.GetImage_Small(siteItem.Server) };
					menuItem_subCommand.Click += async (s, e) =>
					{
						//开始连接
						GetRemoteViewModel().Login(siteItem.Server);
					};
					_connectMenu.Items.Add(menuItem_subCommand);
				}
			}
			
			_connectMenu.Show(this);
		}

		//连接 windows
		public void ConnectAndDisconnect()
		{
			SetCurrentActive();

			if (GetRemoteViewModel().IsConnected) //如果已经连接 不再次连接
			{
				GetRemoteViewModel().Close();
				return;
			}
			_connectMenu = new ContextMenu();

			var bookmarkMenu_Settings = new ButtonMenuItem { Text = Options.Lang[L.L135_SiteManager], Image = Bitmap.FromResource("FTPRushDesktop.Images.site.png") };
			bookmarkMenu_Settings.Click += (s, e) =>
			{
				SiteManagerDialog dlg = new SiteManagerDialog();
				dlg.ShowModal();
				GetRemoteViewModel().Login(dlg.ServerItemConnect);
			};
			_connectMenu.Items.Add(bookmarkMenu_Settings);

			var mnuAllBookMarks = _connectMenu.Items.GetSubmenu(Options.Lang[L.L40_Sites]);
			mnuAllBookMarks.Items.Clear();
			foreach (var title in Options.Setting.LastConnectServerNameList.AsEnumerable().Reverse())
			{
				SiteItem siteItem = SiteManager.SiteSetting.GetSiteByFullName(title);
				if (siteItem != null && siteItem.Server != null)
				{
					var menuItem_subCommand = new ButtonMenuItem { Text = siteItem.Name, Image = ImageManager.GetImage_Small(siteItem.Server) };
					menuItem_subCommand.Click += async (s, e) =>
					{
						//开始连接
						GetRemoteViewModel().Login(siteItem.Server);
					};
					mnuAllBookMarks.Items.Add(menuItem_subCommand);
				}
			}
			// GetSubmenu finds or creates the submenu titled with the localized Quick Connect
			// text, and GenerateSiteMenu fills it recursively.
			var mnuQuickConnect = _connectMenu.Items.GetSubmenu(Options.Lang[L.L137_QuickConnect]);
			GenerateSiteMenu(mnuQuickConnect, SiteManager.SiteSetting.QuickConnectItem);

			GenerateSiteMenu(_connectMenu,SiteManager.SiteSetting.SitesItem);
			_connectMenu.Show(this);
		}

		/// <summary>
		/// Always cancels the remote model's running action, whichever mode the pane is in.
		/// </summary>
		public void Cancel()
		{
			SetCurrentActive();
			GetRemoteViewModel().CancelCurrentAction();
		}

		/// <summary>
		/// Goes one level up through the active model by changing into "..".
		/// </summary>
		public void UpDir()
		{
			SetCurrentActive();
			GetViewModel().ChangeDir("..");
		}
		public void Refresh()
		{
			SetCurrentActive();
			GetViewModel().Refresh();
		}
		/// <summary>
		/// In local mode the menu offers adding the current directory to the global local
		/// bookmarks, opening the bookmark settings page, and one entry per saved local bookmark.
		/// In remote mode the same menu is built only when the remote model has a Server, and the
		/// bookmarks are read from and added to that Server object. Clicking a bookmark with an
		/// empty path does nothing.
		/// </summary>
		public void BookMark()
		{
			SetCurrentActive();
			if (this._isLocal)
			{
				_bookmarkMenu = new ContextMenu();
				var bookmarkMenu_Add = new ButtonMenuItem() { Text = Options.Lang[L.L253_AddCurrentPathToBookmarks] };
				bookmarkMenu_Add.Click += async (s, e) =>
				{
					// The dialog is prefilled with the current directory and, as the suggested
					// name, its last path part.
					AddBookmarkDialog dlg = new AddBookmarkDialog(true) { Title = Options.Lang[L.L201_Add] + " " + Options.Lang[L.L104_Local], Icon = Icon.FromResource("FTPRushDesktop.Images.add.ico"), Name=Rush.GetPathLastPart(GetLocalViewModel().CurrentDir), Path= GetLocalViewModel().CurrentDir };
					dlg.ShowModal(this);
					if (dlg.ResultOK)
					{
						Options.Setting.LocalBookMark.Add(new BookMark() {Name=dlg.Name,Path=dlg.Path });
					}
				};
				var bookmarkMenu_Settings = new ButtonMenuItem { Text = Options.Lang[L.L254_OpenBookmarksSettings] };
				bookmarkMenu_Settings.Click += async (s, e) =>
				{
					OptionsDialog dlg = new OptionsDialog();
					dlg.SelectBookmarkPage();
					dlg.ShowModal();
				};
				_bookmarkMenu.Items.Add(bookmarkMenu_Add);
				_bookmarkMenu.Items.Add(bookmarkMenu_Settings);
				_bookmarkMenu.Items.AddSeparator();
				foreach (var item in Options.Setting.LocalBookMark)
				{
					var menuItem_subCommand = new ButtonMenuItem { Text = item.Name };
					menuItem_subCommand.Click += async (s, e) =>
					{
						if (!string.IsNullOrEmpty(item.Path))
						{
							GetLocalViewModel().ChangeDir(item.Path);
						}
					};
					_bookmarkMenu.Items.Add(menuItem_subCommand);
				}
				if (_bookmarkMenu.Items.Count > 0)
				{
					_bookmarkMenu.Show();
				}
			}
			else
			{
				// With no server assigned there is nowhere to store bookmarks, so no menu appears.
				if (GetRemoteViewModel().Server != null)
				{
					_bookmarkMenu = new ContextMenu();
					var bookmarkMenu_Add = new ButtonMenuItem() { Text = Options.Lang[L.L251_AddBookmarkToSite] };
					bookmarkMenu_Add.Click += async (s, e) =>
					{
						AddBookmarkDialog dlg = new AddBookmarkDialog(false) { Name=Rush.GetPathLastPart(GetRemoteViewModel().CurrentDir), Path= GetRemoteViewModel().CurrentDir, Title = Options.Lang[L.L201_Add] + " " + Options.Lang[L.L159_Remote], Icon = Icon.FromResource("FTPRushDesktop.Images.add.ico") };
						dlg.ShowModal(this);
						if (dlg.ResultOK)
						{
							GetRemoteViewModel().Server.BookMarks.Add(new BookMark() { Name = dlg.Name, Path = dlg.Path });
						}
					};
					var bookmarkMenu_Settings = new ButtonMenuItem { Text = Options.Lang[L.L252_OpenSiteSettings] };
					bookmarkMenu_Settings.Click += async (s, e) =>
					{
						SiteManagerDialog dlg = new SiteManagerDialog();
						dlg.SelectServerBookMark(GetRemoteViewModel().Server);
						dlg.ShowModal();
					};
					_bookmarkMenu.Items.Add(bookmarkMenu_Add);
					_bookmarkMenu.Items.Add(bookmarkMenu_Settings);
					_bookmarkMenu.Items.AddSeparator();
					foreach (var item in GetRemoteViewModel().Server.BookMarks)
					{
						var menuItem_subCommand = new ButtonMenuItem { Text = item.Name };
						menuItem_subCommand.Click += async (s, e) =>
						{
							if (!string.IsNullOrEmpty(item.Path))
							{
								GetRemoteViewModel().ChangeDir(item.Path);
							}
						};
						_bookmarkMenu.Items.Add(menuItem_subCommand);
					}
					_bookmarkMenu.Show(this);
				}
			}
		}
		/// <summary>
		/// Marks this pane active and its partner inactive, then lets the main form refresh its
		/// command states; the null-conditional covers GetOtherView returning null.
		/// </summary>
		public void SetCurrentActive()
		{
			SetActive(true);
			GetOtherView()?.SetActive(false);
			(Application.Instance.MainForm as MainForm)?.SetCommandState();
		}

		//设置此视图为焦点
		private void SetActive(bool active)
		{
			if (_isFirst)
				Options.Setting.FirstActive = active;
			_isActive = active;
			if (active)
			{
				label.Color1 = Color.FromArgb(255, 217, 160, 255);
				label.Color2 = SystemColors.ControlBackground;
			}
			else
			{
				label.Color1 = SystemColors.Control;
				label.Color2 = SystemColors.ControlBackground;
			}
		}

		//获取另一个视图
		public FileView GetOtherView()
		{
			if (_isFirst)
				return _middleView.GetSecondView();
			else
				return _middleView.GetFirstView();
		}

		//设置是本地模式
		public void SetLocalMode(bool local)
		{
			this._isLocal = local;
			if (this._isLocal)
			{
				//确保本地是已经连接状态
				if (!_localFileViewModel.IsConnected)
				{
					_localFileViewModel.Login(Server.Local);
				}
			}
			if (_isFirst)
				Options.Setting.FirstIsLocal = this._isLocal;
			else
				Options.Setting.SecondIsLocal = this._isLocal;
			ResetModel();
			SetCommandState();
		}

		//判断本视图是否是显示本地模式
		public bool IsLocalMode()
		{
			return this._isLocal;
		}

		//编辑文件名
		public void StartEdit()
		{
			// Column 0 is made editable again first, because Gridview_MouseUp turns editing off
			// while a right-click menu is opened.
			this.gridview.Columns[0].Editable = true;
			RushFileInfo rushFileInfo = this.gridview.SelectedItem as RushFileInfo;
			// Nothing happens without a selection or when the parent-directory entry ".." is
			// selected.
			if (rushFileInfo != null && rushFileInfo.Name != "..")
			{
				this._startEdit = true;
				int row = this.gridview.SelectedRow;
				this.gridview.BeginEdit(row, 0);
				// Reselecting the row after BeginEdit keeps the edited row highlighted.
				this.gridview.SelectRow(row);
			}
		}

		//输入命令
		public void EnterCommand()
		{
			// Only an FTPService client can take a raw command; with any other client, or when the
			// dialog is cancelled, nothing is sent.
			CommandDialog dlg = new CommandDialog();
			dlg.ShowModal();
			if (dlg.ResultOK)
			{
				//执行命令
				FTPService fTPClient = GetViewModel().Client as FTPService;
				if (fTPClient != null)
				{
					fTPClient.Command(dlg.Command);
				}
			}
		}

		/// <summary>
		/// Virtual so a derived pane can choose the model; every grid, binding and command in this
		/// class goes through it.
		/// </summary>
		public virtual FileViewModel GetViewModel()
		{
			if (this._isLocal)
			{
				return this._localFileViewModel;
			}
			else
			{
				return this._remoteFileViewModel;
			}
		}
		public FileViewModel GetRemoteViewModel()
		{
			return this._remoteFileViewModel;
		}
		public FileViewModel GetLocalViewModel()
		{
			return this._localFileViewModel;
		}

		/// <summary>
		/// Transfers from this pane to its partner need a selection that is not just "..", a
		/// partner that is local or connected, no local "/" path on Windows in either pane, and not
		/// both panes local in the same directory. For example, both panes local at the same folder
		/// gives false.
		/// </summary>
		public bool AllowTransfer()
		{
			if (gridview.SelectedRow == -1)
				return false;
			// A multiple selection that includes ".." still passes; TransferSelectedItem skips
			// ".." itself.
			if (gridview.SelectedRows.Count() == 1 && (gridview.SelectedItem as RushFileInfo).Name == "..")
				return false;
			FileView otherView = GetOtherView();
			if (!otherView.IsLocalMode() && !otherView.GetRemoteViewModel().IsConnected)
				return false;
			if (Rush.DeviceOS == DeviceOS.Windows && GetViewModel().CurrentDir == "/" && IsLocalMode())
				return false;
			if (Rush.DeviceOS == DeviceOS.Windows && otherView.GetViewModel().CurrentDir == "/" && otherView.IsLocalMode())
				return false;
			if (IsLocalMode() && otherView.IsLocalMode() && GetViewModel().CurrentDir == otherView.GetViewModel().CurrentDir)
				return false;
			return true;
		}
		/// <summary>
		/// Rename and delete need a selection other than a lone "..", and on Windows a local pane
		/// at "/" refuses them.
		/// </summary>
		public bool AllowEdit()
		{
			if (gridview.SelectedRow == -1)
				return false;
			if (gridview.SelectedRows.Count() == 1 && (gridview.SelectedItem as RushFileInfo).Name == "..")
				return false;
			if (Rush.DeviceOS == DeviceOS.Windows && GetViewModel().CurrentDir == "/" && IsLocalMode())
				return false;
			return true;
		}
		/// <summary>
		/// On Windows a local pane at "/" refuses new directories, and a remote pane needs a
		/// connection.
		/// </summary>
		public bool AllowCreateDir()
		{
			if (Rush.DeviceOS == DeviceOS.Windows && GetViewModel().CurrentDir == "/" && IsLocalMode())
				return false;
			if (!IsLocalMode() && !GetViewModel().IsConnected)
				return false;
			return true;
		}
		/// <summary>
		/// Only local files can be opened, and at least one row must be selected.
		/// </summary>
		public bool AllowOpen()
		{
			if (IsLocalMode() && gridview.SelectedRows.Count() != 0)
				return true;
			return false;
		}
		/// <summary>
		/// Raw commands need a connected model whose client is an FTPService.
		/// </summary>
		public bool AllowCommand()
		{
			if (!GetViewModel().IsConnected)
				return false;
			if (GetViewModel().Client is FTPService)
				return true;
			return false;
		}
		/// <summary>
		/// A local listing can always be refreshed; a remote one only while connected.
		/// </summary>
		public bool AllowRefresh()
		{
			if (IsLocalMode())
				return true;
			if (GetViewModel().IsConnected)
				return true;
			return false;
		}
		/// <summary>
		/// Redraws every row so CellFormatting reapplies colors and the bold marking; for an empty
		/// listing the range is 0 to -1.
		/// </summary>
		public void ReloadData()
		{
			gridview.ReloadData(new Range<int>(0, this.gridview.DataStore.Count() - 1));
		}
		/// <summary>
		/// Each selected name other than ".." is toggled in the shared list, so marking a marked
		/// name unmarks it. Both panes are redrawn because both draw from the same list.
		/// </summary>
		public void MarkUnMark()
		{
			foreach (var item in this.gridview.SelectedItems)
			{
				RushFileInfo fileInfo = item as RushFileInfo;
				if (fileInfo.Name == "..")
					continue;
				if (_MarkNameList.Contains(fileInfo.Name))
					_MarkNameList.Remove(fileInfo.Name);
				else
					_MarkNameList.Add(fileInfo.Name);
			}
			this.ReloadData();
			this.GetOtherView().ReloadData();

			SetCommandState();
			gridview.Focus();
		}
		public bool AllowMarkUnmark()
		{
			if (gridview.SelectedRow != -1)
				return true;
			return false;
		}
		/// <summary>
		/// Clears the shared list and redraws both panes.
		/// </summary>
		public void UnMarkAll()
		{
			_MarkNameList.Clear();
			this.ReloadData();
			this.GetOtherView().ReloadData();

			SetCommandState();
			gridview.Focus();
		}
		public bool AllowUnmarkAll()
		{
			if (_MarkNameList.Count() != 0)
				return true;
			return false;
		}

		/// <summary>
		/// Selects every row whose name is in the shared list; IndexOf returns the first row with
		/// that item, so the indices follow grid order.
		/// </summary>
		public void SelectMarked()
		{
			var newSelected = new List<int>();
			List<object> newFileList = gridview.DataStore.ToList();
			foreach (var item in newFileList)
			{
				RushFileInfo fileInfo = item as RushFileInfo;
				if (_MarkNameList.Contains(fileInfo.Name))
				{
					newSelected.Add(newFileList.IndexOf(fileInfo));
				}
			}
			gridview.SelectedRows = newSelected;
		}
		public bool AllowSelectMarked()
		{
			if (_MarkNameList.Count() != 0)
				return true;
			return false;
		}
		public void SelectAll()
		{
			gridview.SelectAll();
		}
		/// <summary>
		/// Hands each selected item's full path, built by the active model, to Rush.OpenFile. The
		/// method does not check the mode itself; the context menu only offers it in local mode.
		/// </summary>
		public void OpenSelected()
		{
			foreach (var item in this.gridview.SelectedItems)
			{
				RushFileInfo fileInfo = item as RushFileInfo;
				if (fileInfo != null)
				{
					Rush.OpenFile(GetViewModel().FormatFilePath(fileInfo.Name));
				}
			}
		}
		/// <summary>
		/// A trailing "/" is appended before the model call, so entering "docs" requests "docs/"; a
		/// cancelled dialog or an empty name creates nothing.
		/// </summary>
		public async Task CreateDir()
		{
			CreateDirDialog dlg = new CreateDirDialog();
			dlg.ShowModal();
			if (dlg.ResultOK && dlg.DirName != string.Empty)
			{
				await GetViewModel().CreateDirectory(dlg.DirName + "/");
			}
		}
		/// <summary>
		/// Queues dropped local paths for upload into this pane's current directory. Each URI is
		/// looked up as a directory first and then as a file; a null result is skipped.
		/// </summary>
		public void TransferLocalFile(Uri[] uris)
		{
			foreach (var uri in uris)
			{
				RushFileInfo fileInfo;
				if (Rush.DirectoryExist(uri.LocalPath))
				{
					fileInfo = Rush.DirectoryInfo(uri.LocalPath);
				}
				else
				{
					fileInfo = Rush.FileInfo(uri.LocalPath);
				}
				if (fileInfo != null)
				{
					// The target name is CurrentDir followed directly by the last path part, so
					// CurrentDir must already end with a separator: with CurrentDir "/pub/" and a
					// last part of "a.txt" the target is "/pub/a.txt".
					TransferItem transferItem = new TransferItem()
					{
						SourceServer = Server.Local,
						TargetServer = GetViewModel().Server,
						SourceName = uri.LocalPath,
						TargetName = GetViewModel().CurrentDir+Rush.GetPathLastPart(uri.LocalPath),
						TransferType = fileInfo.Dir? TransferType.TransferDir: TransferType.TransferFile,
						TransferState = TransferState.Queue,
						Size = fileInfo.Size
					};
					TransferManager.Instance().AddItem(transferItem);
				}
			}
		}
		/// <summary>
		/// Files are handed one by one to the active model's TransferFile with the partner pane's
		/// model as destination. Directories, with "/" appended, are collected and passed together
		/// to TraverseDir afterwards. targetDirName and bqueue are passed through unchanged, and
		/// ".." is skipped.
		/// </summary>
		public async Task TransferSelectedItem(string targetDirName=null, bool bqueue=false)
		{
			var dirNames = new List<string>();
			foreach (var item in this.gridview.SelectedItems)
			{
				RushFileInfo rushFileInfo = item as RushFileInfo;
				if (rushFileInfo.Name == "..")
					continue;
				if (rushFileInfo.Dir)
				{
					dirNames.Add(rushFileInfo.Name + "/");
				}
				else
				{
					GetViewModel().TransferFile(rushFileInfo.Name, GetOtherView().GetViewModel(), targetDirName, bqueue);
				}
			}
			await GetViewModel().TraverseDir(dirNames, GetOtherView().GetViewModel(), targetDirName, bqueue);
		}
		//右键菜单
		private ContextMenu CreateContextMenu()
		{
			var contenxtMenu = new ContextMenu();
			//源文件去目标 Send
			var transferItem = new ButtonMenuItem();
			transferItem.Click += (s, e) =>
			{
				TransferSelectedItem();
			};
			//对列
			var queueItem = new ButtonMenuItem();
			queueItem.Click += (s, e) =>
			{
				// The same transfer as Send, with the queue flag set.
				TransferSelectedItem(null,true);
			};

			//创建目录
			var creatforlderItem = new ButtonMenuItem();
			creatforlderItem.Click += async (s, e) =>
			{
				CreateDir();
			};
			//刷新
			var refreshItem = new ButtonMenuItem() { Image = ImageManager.RefreshSamll };
			refreshItem.Click += async (s, e) =>
			{
				await GetViewModel().Refresh();
			};
			//删除
			var deleteItem = new ButtonMenuItem();
			deleteItem.Click += async (s, e) =>
			{
				DeleteSelected();
			};
			//打开本地文件·
			var openItem = new ButtonMenuItem();
			openItem.Click += async (s, e) =>
			{
				OpenSelected();
			};
			//重命名
			var renameItem = new ButtonMenuItem();
			renameItem.Click += async (s, e) =>
			{
				StartEdit();
			};
			//命令行
			var commandItem = new ButtonMenuItem();
			commandItem.Click += (s, e) =>
			{
				EnterCommand();
			};
			contenxtMenu.Items.Add(transferItem);
			contenxtMenu.Items.Add(queueItem);
			contenxtMenu.Items.AddSeparator();
			contenxtMenu.Items.Add(refreshItem);
			if (_isLocal)
				contenxtMenu.Items.Add(openItem);
			contenxtMenu.Items.Add(creatforlderItem);
			contenxtMenu.Items.AddSeparator();
			contenxtMenu.Items.Add(renameItem);
			contenxtMenu.Items.Add(deleteItem);
			contenxtMenu.Items.Add(commandItem);

			// Runs on every opening: texts are reapplied and each item is enabled from its
			// matching Allow check, with Send and Queue also switching to their disabled images.
			contenxtMenu.Opening += (sender, e) =>
			{
				transferItem.Text = Options.Lang[L.L25_Send];  
				deleteItem.Text = Options.Lang[L.L49_Delete]; 
				queueItem.Text = Options.Lang[L.L50_Queue]; 
				creatforlderItem.Text = Options.Lang[L.L51_Create]; 
				renameItem.Text = Options.Lang[L.L35_Rename];
				refreshItem.Text = Options.Lang[L.L14_Refresh];
				openItem.Text = Options.Lang[L.L52_Open];
				commandItem.Text = Options.Lang[L.L53_Command];

				if (AllowTransfer())
				{
					transferItem.Enabled = true;
					transferItem.Image = ImageManager.Transfer;
					queueItem.Enabled = true;
					queueItem.Image = ImageManager.Queue;
				}
				else
				{
					transferItem.Enabled = false;
					transferItem.Image = ImageManager.Transfer_Disable;
					queueItem.Enabled = false;
					queueItem.Image = ImageManager.Queue_Disable;
				}
				if (AllowEdit())
				{
					renameItem.Enabled = true;
					deleteItem.Enabled = true;
				}
				else
				{
					renameItem.Enabled = false;
					deleteItem.Enabled = false;
				}
				if (AllowCreateDir())
					creatforlderItem.Enabled = true;
				else
					creatforlderItem.Enabled = false;
				if (AllowOpen())
					openItem.Enabled = true;
				else
					openItem.Enabled = false;
				if (AllowCommand())
					commandItem.Enabled = true;
				else
					commandItem.Enabled = false;
				if (AllowRefresh())
					refreshItem.Enabled = true;
				else
					refreshItem.Enabled = false;
			};
			return contenxtMenu;
		}

		/// <summary>
		/// Hook for a double-clicked file; empty here, while directories are opened by
		/// OnCellDoubleClick itself.
		/// </summary>
		protected virtual void DoubleClickFile(string name)
		{
		}

		/// <summary>
		/// Hook for Enter on a selection that is not a directory; empty here.
		/// </summary>
		protected virtual void KeyEnterDown()
		{
		}

		/// <summary>
		/// Builds the pane: creates both view models for this pane position, sets up the grid,
		/// combo box, toolbar and status caption, restores saved column widths, and wires up all
		/// events. It ends by setting the initial active state from FirstActive.
		/// </summary>
		public FileView(MiddleView parent, bool first=true)
		{
			if (Rush.DeviceOS == DeviceOS.Linux)
				this._buttonSize = 24;
			else
				this._buttonSize = 32;
			_middleView = parent;
			this._isFirst = first;
			this._localFileViewModel = new FileViewModel(true,first);
			this._remoteFileViewModel = new FileViewModel(false,first);

			this.gridview = new GridView();



			// The name column shows an icon and the name, and is the only editable column; editing
			// it renames the item.
			this.gridview.Columns.Add(new GridColumn
			{
				HeaderText = Options.Lang[L.L209_Name]+"▼",
				DataCell = new ImageTextCell
				{
					ImageBinding = Binding.Property<RushFileInfo, Image>(r => ImageManager.GetImage(r)),
					TextBinding = Binding.Property<RushFileInfo, string>(r => r.Name)
				},
				Editable = true,
				Sortable = true
			});
			// Directories show an empty size; files show their size formatted by FormatBytes.
			this.gridview.Columns.Add(new GridColumn
			{
				HeaderText = Options.Lang[L.L208_Size]+"▲",
				DataCell = new TextBoxCell
				{
					Binding = Binding.Property<RushFileInfo, string>(r => r.Dir ? String.Empty : r.Size.FormatBytes())
				},
				Sortable = true
			});
			// TextBoxCell("Date") binds by property name to the item's Date property.
			this.gridview.Columns.Add(new GridColumn
			{
				HeaderText = Options.Lang[L.L236_Date]+"▼",
				DataCell = new TextBoxCell("Date"),
				Sortable = true
			});

			this.gridview.MouseDoubleClick += new EventHandler<MouseEventArgs>(OnCellDoubleClick);
			this.gridview.CellEdited += Gridview_CellEdited;//视图已编辑1
			this.gridview.CellEditing += Gridview_CellEditing;//视图编辑时
			this.gridview.MouseDown += Gridview_MouseDown;
			this.gridview.MouseMove += Gridview_MouseMove;
			this.gridview.MouseUp += Gridview_MouseUp;

			this.gridview.AllowColumnReordering = false;//不允许指定列的顺序
			this.gridview.ColumnHeaderClick += Gridview_ColumnHeaderClick;//数据排序
			this.gridview.SelectedItemsChanged += Gridview_SelectedItemsChanged;//选中行发生变化
			this.gridview.KeyDown += Gridview_KeyDown;//按键
			this.gridview.DragOver += OnGridDragOver;
			this.gridview.DragDrop += OnGridDragDrop;

			this.gridview.AllowDrop = true;//允许拖动

			// Saved widths are applied only when the pane's saved name width is non-zero;
			// otherwise OnSizeChanged sizes the columns from the pane width.
			if (_isFirst)
			{
				if (DesktopOptions.DesktopSettings.FirstViewNameWidth != 0)
				{
					this.gridview.Columns[0].Width = DesktopOptions.DesktopSettings.FirstViewNameWidth;
					this.gridview.Columns[1].Width = DesktopOptions.DesktopSettings.FirstViewSizeWidth;
					this.gridview.Columns[2].Width = DesktopOptions.DesktopSettings.FirstViewModifyWidth;
				}
			}
			else
			{
				if (DesktopOptions.DesktopSettings.SecondViewNameWidth != 0)
				{
					this.gridview.Columns[0].Width = DesktopOptions.DesktopSettings.SecondViewNameWidth;
					this.gridview.Columns[1].Width = DesktopOptions.DesktopSettings.SecondViewSizeWidth;
					this.gridview.Columns[2].Width = DesktopOptions.DesktopSettings.SecondViewModifyWidth;
				}
			}


			this.gridview.AllowMultipleSelection = true;

			// Colors each row by the active model's file filter for its name and type, with the
			// default text color when no filter matches, and draws names found in the shared mark
			// list in bold.
			this.gridview.CellFormatting += delegate (object sender, GridCellFormatEventArgs e) {
				RushFileInfo fileInfo = e.Item as RushFileInfo;
				RushFileFilter rushFileFilter = GetViewModel().GetFileFilter(fileInfo.Name, fileInfo.Dir);
				if (rushFileFilter == null)
					e.ForegroundColor = SystemColors.ControlText;
				else
					e.ForegroundColor = Color.FromArgb(rushFileFilter.Color);
				//多选显示颜色
				if (_MarkNameList.Contains(fileInfo.Name))
					e.Font = SystemFonts.Bold();
				else
					e.Font = SystemFonts.Default();
			};



			// Shows the model's recent directories and, through ResetModel's binding, the current
			// directory; typing a path and pressing Enter is handled by ComboBox_KeyUp.
			this.comboBox = new ComboBox { AutoComplete = true };
			this.comboBox.KeyUp += ComboBox_KeyUp;//键盘按下
			this.comboBox.SelectedIndexChanged += ComboBox_SelectedIndexChanged;//选中发生变化
			this.comboBox.DropDownOpening += delegate { SetCurrentActive(); };//视图指向激活
			this.comboBox.GotFocus += delegate { SetCurrentActive(); };//视图指向激活

			// Status caption at the bottom; ResetModel binds its text, and SetActive paints its
			// gradient to show the active pane.
			this.label = new Caption("", 20) { TextColor=SystemColors.ControlText,Color1=SystemColors.Control,Color2=SystemColors.ControlBackground, };

			//按钮区域
			
			this._connectButton = new Button { ToolTip = Options.Lang[L.L67_Connect], Image = Bitmap.FromResource("FTPRushDesktop.Images.reconnect.png").WithSize(_buttonSize,_buttonSize), Width = 32, Height = 32, BackgroundColor= Colors.Transparent };
			this._cancelButton = new Button { ToolTip = Options.Lang[L.L69_Cancel], Image = Bitmap.FromResource("FTPRushDesktop.Images.cancel.png").WithSize(_buttonSize,_buttonSize), Width = 32, Height = 32, BackgroundColor= Colors.Transparent };
			this._bookMarkButton = new Button { ToolTip = Options.Lang[L.L63_Bookmarks], Image = Bitmap.FromResource("FTPRushDesktop.Images.home.png").WithSize(_buttonSize,_buttonSize), Width = 32, Height = 32, BackgroundColor= Colors.Transparent };
			_upButton = new Button { ToolTip = Options.Lang[L.L64_Updir], Image = Bitmap.FromResource("FTPRushDesktop.Images.up.png").WithSize(_buttonSize,_buttonSize), Width = 32, Height = 32, BackgroundColor= Colors.Transparent };
			_refreshButton = new Button { ToolTip = Options.Lang[L.L65_Refresh], Image = Bitmap.FromResource("FTPRushDesktop.Images.refresh.png").WithSize(_buttonSize,_buttonSize), Width = 32, Height = 32, BackgroundColor= Colors.Transparent };
			this._switchButton = new Button { ToolTip = Options.Lang[L.L61_Switch], Image = Bitmap.FromResource("FTPRushDesktop.Images.tolocal.png").WithSize(_buttonSize,_buttonSize), Width = 32, Height = 32, BackgroundColor = Colors.Transparent };
			this._switchButton.Click += delegate (object sender, EventArgs obj) {
				Switch();
			};
			// Linux gets the flat recent-servers menu, and the other platforms get the menu with
			// the full site tree.
			this._connectButton.Click += delegate (object sender, EventArgs obj) {
				if (Rush.DeviceOS == DeviceOS.Linux)
					ConnectAndDisconnectLinux();
				else
					ConnectAndDisconnect();
			};
			this._cancelButton.Click += delegate (object sender, EventArgs obj) {
				Cancel();
			};
			this._upButton.Click += delegate (object sender, EventArgs obj) {
				UpDir();
			};
			this._bookMarkButton.Click += delegate (object sender, EventArgs obj) {
				BookMark();
			};
			this._refreshButton.Click += delegate (object sender, EventArgs obj) {
				Refresh();
			};


			// Numbers the pane; SetCommandState swaps in the enabled variant while the remote
			// model is connected.
			if (_isFirst)
			{
				_imageNumber = new ImageView() { Image = Bitmap.FromResource("FTPRushDesktop.Images.number1.png") };
			}
			else
			{
				_imageNumber = new ImageView() { Image = Bitmap.FromResource("FTPRushDesktop.Images.number2.png") };
			}

			// Fixed-width empty labels used as spacers between button groups.
			var alabel1 = new Label() { Width =5};
			var alabel2 = new Label() { Width = 20 };
			var alabel3 = new Label() { Width = 10 };

			// Bound by ResetModel to the model's Title.
			hostLabel = new Label() { Font=new Font(SystemFonts.Default().Family,15,FontStyle.Bold),TextColor=SystemColors.Highlight, };
			

			var topbuttonlayout = new StackLayout
			{
				Orientation = Orientation.Horizontal,
				VerticalContentAlignment = VerticalAlignment.Center,
				Spacing = 1,
				Padding = new Padding(5, 1, 0, 1),

				Items = {
					_imageNumber,alabel1,
					this._switchButton,
					this._bookMarkButton,
					this._upButton,
					this._refreshButton,
					alabel3,
					this._connectButton,
					this._cancelButton,
					alabel2,
					hostLabel
				},
			};
			// The outer Drawable's one-pixel padding and dark gray background, around the inner
			// one, form a thin border around the toolbar.
			var topbuttonpanel = new Drawable();
			topbuttonpanel.Content = new Drawable {
				BackgroundColor = SystemColors.ControlBackground,
				Content = topbuttonlayout
			};
			topbuttonpanel.Padding = 1;
			topbuttonpanel.BackgroundColor = Colors.DarkGray;

			// Rows from top to bottom: toolbar, path box, file grid, status caption; only the grid
			// row scales with the height.
			var topbuttonTable = new TableLayout();
			topbuttonTable.Rows.Add(new TableRow
			{
				Cells = { new TableCell(topbuttonpanel, false) }
			});
			topbuttonTable.Rows.Add(new TableRow(new TableCell(this.comboBox, false)));//路径区域
            topbuttonTable.Rows.Add(new TableRow { ScaleHeight = true, Cells = { new TableCell(this.gridview, false) } });//文件区域
			topbuttonTable.Rows.Add(new TableRow(new TableCell(this.label, false)));//状态区域

			Content = topbuttonTable;

			// Drops the arrows written into the initial headers, so no sort arrow shows until a
			// header is clicked.
			this.gridview.Columns[0].HeaderText = Options.Lang[L.L209_Name];
			this.gridview.Columns[1].HeaderText = Options.Lang[L.L208_Size];
			this.gridview.Columns[2].HeaderText = Options.Lang[L.L236_Date];

			//双击
			this.aTimer = new System.Timers.Timer(500);
			// 设置定时器的事件处理程序
			this.aTimer.Elapsed += OnTimedEvent;
			// 设置定时器为一次性执行
			this.aTimer.AutoReset = false;

			//本地视图连接更改事件
			this.GetLocalViewModel().ConnectEvent += OnConnectEvent;
			//本地视图动作事件
			this.GetLocalViewModel().ActionEvent += OnActionEvent;
			
			
			//远程视图连接更改事件
			this.GetRemoteViewModel().ConnectEvent += OnConnectEvent;
			//远程视图动作事件
			this.GetRemoteViewModel().ActionEvent += OnActionEvent;


			// _isLocal still has its default of true here, so the buttons start in local layout
			// until SetLocalMode or ResetModel runs.
			SetCommandState();

			// FirstActive holds the first pane's state, so the second pane is active exactly when
			// it is false.
			if ((_isFirst && Options.Setting.FirstActive) || (!_isFirst && !Options.Setting.FirstActive))
				SetActive(true);
			else
				SetActive(false);
		}

		/// <summary>
		/// Copies the current column widths into this pane's settings fields, the same fields the
		/// constructor reads back.
		/// </summary>
		public void SaveFileViewColumnWidth()
		{
			if (_isFirst)
			{
				DesktopOptions.DesktopSettings.FirstViewNameWidth = this.gridview.Columns[0].Width;
				DesktopOptions.DesktopSettings.FirstViewSizeWidth = this.gridview.Columns[1].Width;
				DesktopOptions.DesktopSettings.FirstViewModifyWidth = this.gridview.Columns[2].Width;
			}
			else
			{
				DesktopOptions.DesktopSettings.SecondViewNameWidth = this.gridview.Columns[0].Width;
				DesktopOptions.DesktopSettings.SecondViewSizeWidth = this.gridview.Columns[1].Width;
				DesktopOptions.DesktopSettings.SecondViewModifyWidth = this.gridview.Columns[2].Width;
			}
		}

		/// <summary>
		/// When the binding pushes CurrentDir into SelectedKey the two are equal, so only a real
		/// choice by the user changes the directory.
		/// </summary>
		private void ComboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (this.comboBox.SelectedKey != null && GetViewModel().CurrentDir != this.comboBox.SelectedKey)
			{
				GetViewModel().ChangeDir(this.comboBox.SelectedKey);
			}
		}

		/// <summary>
		/// Refreshes the main form's commands and this pane's controls. The path box is usable only
		/// while the active model is connected and idle, and the pane number shows its enabled
		/// image while the remote model is connected in either mode. In local mode connect and
		/// cancel are hidden and navigation is enabled. In remote mode navigation follows the
		/// connection, and while an action runs everything except Cancel is disabled and shown with
		/// disabled images.
		/// </summary>
		private void SetCommandState()
		{
			(Application.Instance.MainForm as MainForm)?.SetCommandState();
			this.comboBox.Enabled = !GetViewModel().IsActioning && GetViewModel().IsConnected;
			//数字颜色
			if (this.GetRemoteViewModel().IsConnected)
			{
				if (this._isFirst)
				{
					this._imageNumber.Image = Bitmap.FromResource("FTPRushDesktop.Images.number1_enable.png");
				}
				else
				{
					this._imageNumber.Image = Bitmap.FromResource("FTPRushDesktop.Images.number2_enable.png");
				}
			}
			else
			{
				if (this._isFirst)
				{
					this._imageNumber.Image = Bitmap.FromResource("FTPRushDesktop.Images.number1.png");
				}
				else
				{
					this._imageNumber.Image = Bitmap.FromResource("FTPRushDesktop.Images.number2.png");
				}
			}
			//根据状态，控制不同按钮
			if (_isLocal)
			{
				this._bookMarkButton.Enabled = true;
				this._upButton.Enabled = true;
				this._refreshButton.Enabled = true;

				this._connectButton.Visible = false;
				this._cancelButton.Visible = false;


				this._switchButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.toserver.png").WithSize(this._buttonSize, this._buttonSize);
				this._switchButton.ToolTip = Options.Lang[L.L62_SwitchServer];
				this._bookMarkButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.home.png").WithSize(this._buttonSize, this._buttonSize);
				this._upButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.up.png").WithSize(this._buttonSize, this._buttonSize);
				this._refreshButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.refresh.png").WithSize(this._buttonSize, this._buttonSize);
			}
			else
			{
				this._connectButton.Visible = true;
				this._connectButton.Enabled = true;
				this._cancelButton.Visible = true;

				this._switchButton.ToolTip = Options.Lang[L.L61_Switch];

				if (GetRemoteViewModel().IsConnected)
				{
					this._bookMarkButton.Enabled = true;
					this._upButton.Enabled = true;
					this._refreshButton.Enabled = true;

					this._bookMarkButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.home.png").WithSize(this._buttonSize, this._buttonSize);
					this._upButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.up.png").WithSize(this._buttonSize, this._buttonSize);
					this._refreshButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.refresh.png").WithSize(this._buttonSize, this._buttonSize);
					this._connectButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.disconnect.png").WithSize(this._buttonSize, this._buttonSize);
					this._connectButton.ToolTip = Options.Lang[L.L68_Disconnect];
				}
				else
				{
					this._bookMarkButton.Enabled = false;
					this._upButton.Enabled = false;
					this._refreshButton.Enabled = false;

					this._bookMarkButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.home_disable.png").WithSize(this._buttonSize, this._buttonSize);
					this._upButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.up_disable.png").WithSize(this._buttonSize, this._buttonSize);
					this._refreshButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.refresh_disable.png").WithSize(this._buttonSize, this._buttonSize);
					this._connectButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.reconnect.png").WithSize(this._buttonSize, this._buttonSize);
					this._connectButton.ToolTip = Options.Lang[L.L67_Connect];
				}
				// Cancel is usable only while the remote model is running an action, and Switch
				// only while it is not.
				this._cancelButton.Enabled = GetRemoteViewModel().IsActioning;
				this._switchButton.Enabled = !GetRemoteViewModel().IsActioning;
				if (GetRemoteViewModel().IsActioning)
				{
					this._connectButton.Enabled = false;
					this._bookMarkButton.Enabled = false;
					this._upButton.Enabled = false;
					this._refreshButton.Enabled = false;
					this._switchButton.Enabled = false;

					this._switchButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.tolocal_disable.png").WithSize(this._buttonSize, this._buttonSize);
					this._bookMarkButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.home_disable.png").WithSize(this._buttonSize, this._buttonSize);
					this._upButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.up_disable.png").WithSize(this._buttonSize, this._buttonSize);
					this._refreshButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.refresh_disable.png").WithSize(this._buttonSize, this._buttonSize);
					this._connectButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.reconnect_disable.png").WithSize(this._buttonSize, this._buttonSize);
					this._cancelButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.cancel.png").WithSize(this._buttonSize, this._buttonSize);
				}
				else
				{
					this._cancelButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.cancel_disable.png").WithSize(this._buttonSize, this._buttonSize);
					this._switchButton.Image = Bitmap.FromResource("FTPRushDesktop.Images.tolocal.png").WithSize(this._buttonSize, this._buttonSize);
				}
			}

		}
		/// <summary>
		/// Raised by either view model when its connection changes.
		/// </summary>
		private void OnConnectEvent(object sender, bool connected)
		{
			this.SetCommandState();
		}

		/// <summary>
		/// Raised by either view model when an action starts or ends.
		/// </summary>
		private void OnActionEvent(object sender, bool action)
		{
			this.SetCommandState();
		}

		/// <summary>
		/// Elapsed fires on a timer thread, so the edit is started through AsyncInvoke on the UI
		/// thread; macOS gets no click-to-rename.
		/// </summary>
		private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
		{
			//如果是mac 取消此功能
			if (Rush.DeviceOS != DeviceOS.MacOS)
			{
				Eto.Forms.Application.Instance.AsyncInvoke(() => this.StartEdit());
			}
		}

		/// <summary>
		/// Cancels the edit when the model refuses to rename the item, except on macOS, then
		/// records the current name for Gridview_CellEdited.
		/// </summary>
		private void Gridview_CellEditing(object sender, GridViewCellEventArgs e)
		{
			RushFileInfo rushFileInfo = e.Item as RushFileInfo;
			if (!GetViewModel().CanEdit(rushFileInfo) && Rush.DeviceOS != DeviceOS.MacOS)
			{
				this.gridview.CancelEdit();
			}
			this._cellEditText = rushFileInfo.Name;
		}
		/// <summary>
		/// By now the binding has written the new text into Name. For example, editing "a.txt" to
		/// "b.txt" leaves _cellEditText as "a.txt" and newName as "b.txt", so Name is reset to
		/// "a.txt" and RenameFile("a.txt", "b.txt") is called. An unchanged name renames nothing,
		/// and the selection is always cleared afterwards.
		/// </summary>
		private void Gridview_CellEdited(object sender, GridViewCellEventArgs e)
		{
			this._startEdit = false;
			RushFileInfo rushFileInfo = e.Item as RushFileInfo;
			if (rushFileInfo != null && this._cellEditText != rushFileInfo.Name)
			{
				string newName = rushFileInfo.Name;
				rushFileInfo.Name = this._cellEditText;//!这句需要提前执行，否则重绘视图时会排序，光标会选错，顺便控制灰色
				if (this._cellEditText != "..")
				{
					if (rushFileInfo.Dir)
					{
						GetViewModel().RenameDir(this._cellEditText, newName);
					}
					else
					{
						GetViewModel().RenameFile(this._cellEditText, newName);
					}
				}
			}
			this.gridview.UnselectAll();
		}

		/// <summary>
		/// Moves the selected items into a subdirectory by renaming each one to newdir + "/" +
		/// name, so dropping "a.txt" on "docs" calls RenameFile("a.txt", "docs/a.txt"). The
		/// selection is copied to a list first because each awaited rename can change the grid, and
		/// the renames run one after another.
		/// </summary>
		protected async Task RenameSelectedItem(string newdir)
		{
			foreach (var item in gridview.SelectedItems.ToList())
			{
				RushFileInfo rushFileInfo = item as RushFileInfo;
				if (rushFileInfo.Name == "..")
					continue;
				if (rushFileInfo.Dir)
				{
					await GetViewModel().RenameDir(rushFileInfo.Name, newdir + "/" + rushFileInfo.Name);
				}
				else
				{
					await GetViewModel().RenameFile(rushFileInfo.Name, newdir + "/" + rushFileInfo.Name);
				}
			}
		}

		/// <summary>
		/// The drag data only holds an empty string; a drop target reads the selection from
		/// DragDropSource instead.
		/// </summary>
		protected void StartDragDrop()
		{
			DragDropSource = this;
			var dragdata = new DataObject();
			dragdata.Text = "";
			this.gridview.DoDragDrop(dragdata, DragEffects.All);
		}
		/// <summary>
		/// A drop of external URIs uploads them into the current directory. A drop from this same
		/// pane onto a directory outside the selection moves the selection into it, and any other
		/// drop inside this pane is refused. A drop from the partner pane starts that pane's
		/// transfer, into this pane's current directory or, when dropped on a directory, into that
		/// directory.
		/// </summary>
		protected virtual void OnGridDragDrop(object sender, DragEventArgs e)
		{
			if (DragDropSource == null && Rush.DeviceOS == DeviceOS.Linux)
			{
				//source is external to our view
				return;
			}
			var fileInfo = GetDragOverFileInfo(e);

			if (e.Data.Uris != null)
			{
				if (Rush.DeviceOS == DeviceOS.Windows && GetViewModel().CurrentDir == "/" && IsLocalMode())
					return;
				TransferLocalFile(e.Data.Uris);
			}
			else
			{
				if (DragDropSource == this)
				{
					if (fileInfo == null)
					{
						e.Effects = DragEffects.None;
						e.SetDropDescription("", null);
						return;
					}
					if (fileInfo.Dir && !gridview.SelectedItems.Contains(fileInfo))
					{
						e.Effects = DragEffects.Move;
						RenameSelectedItem(fileInfo.Name);
						return;
					}
					else
					{
						e.Effects = DragEffects.None;
						return;
					}
				}
				else
				{
					if (DragDropSource != null && DragDropSource.AllowTransfer())
					{
						if (fileInfo == null || !fileInfo.Dir)
						{
							e.Effects = DragEffects.Copy;
							var info = gridview.GetDragInfo(e);
							if (info != null)
								info.RestrictToInsert();
							DragDropSource.TransferSelectedItem();
						}
						else
						{
							e.Effects = DragEffects.Copy;
							// With CurrentDir "/pub/" and the directory "img" under the pointer,
							// the target passed is "/pub/img/".
							DragDropSource.TransferSelectedItem(GetViewModel().CurrentDir+fileInfo.Name+"/");
						}
					}
				}
			}
		}
		/// <summary>
		/// Gives drag feedback that follows the same rules as OnGridDragDrop, and scrolls the grid
		/// by one row when the pointer is within 50 pixels of the top or bottom edge. Scrolling
		/// happens at most once every 100 ms, using the shared DT timestamp.
		/// </summary>
		protected void OnGridDragOver(object sender, DragEventArgs e)
        {
			RushFileInfo fileInfo = GetDragOverFileInfo(e);
			var targetIndex = -1;
			if (fileInfo != null)
				targetIndex = gridview.DataStore.ToList().IndexOf(fileInfo);

			if (e.Location.Y < 50 && targetIndex > 0)
            {
				if ((DateTime.Now.Subtract(DT).TotalMilliseconds) > 100)
				{
					gridview.ScrollToRow(targetIndex - 1);
					DT = DateTime.Now;
				}
			}
            // Downward scrolling needs a row under the pointer that is not the last row.
            if (e.Location.Y > (gridview.Height - 50) && (targetIndex + 1) < gridview.DataStore.Count() && targetIndex != -1)
            {
				if ((DateTime.Now.Subtract(DT).TotalMilliseconds) > 100)
				{
					gridview.ScrollToRow(targetIndex + 1);
					DT = DateTime.Now;
				}
			}

			if (e.Data.Uris != null)
			{
				if (Rush.DeviceOS == DeviceOS.Windows && GetViewModel().CurrentDir == "/" && IsLocalMode())
					return;
				e.Effects = DragEffects.Copy;
				var info = gridview.GetDragInfo(e);
				if (info != null)
					info.RestrictToInsert();
				e.SetDropDescription(string.Format("{0} {1}", Options.Lang[L.L238_CopyToCurDir], GetViewModel().CurrentDir), null);
			}
			else
			{
				if (DragDropSource == this)
				{
					if (Rush.DeviceOS == DeviceOS.Windows && GetViewModel().CurrentDir == "/" && IsLocalMode())
						return;
					if (fileInfo == null)
					{
						e.Effects = DragEffects.None;
						e.SetDropDescription("", null);
						return;
					}
					if (fileInfo.Dir && !gridview.SelectedItems.Contains(fileInfo))
					{
						e.Effects = DragEffects.Move;
						e.SetDropDescription(string.Format("{0} {1}", Options.Lang[L.L237_MoveToFolder], fileInfo.Name), null);
						return;
					}
					else
					{
						e.Effects = DragEffects.None;
						e.SetDropDescription("", null);
						return;
					}
				}
				else
				{
					if (DragDropSource != null && DragDropSource.AllowTransfer())
					{
						if (fileInfo == null || !fileInfo.Dir)
						{
							e.Effects = DragEffects.Copy;
							var info = gridview.GetDragInfo(e);
							if (info != null)
								info.RestrictToInsert();
							e.SetDropDescription(string.Format("{0} {1}", Options.Lang[L.L238_CopyToCurDir], GetViewModel().CurrentDir), null);
						}
						else
						{
							e.Effects = DragEffects.Copy;
							e.SetDropDescription(string.Format("{0} {1}", Options.Lang[L.L238_CopyToCurDir], GetViewModel().CurrentDir + fileInfo.Name), null);
						}
					}
				}
			}

		}
		/// <summary>
		/// Returns the item under the drag pointer, or null over empty space.
		/// </summary>
		protected RushFileInfo GetDragOverFileInfo(DragEventArgs e)
		{
			var info = gridview.GetDragInfo(e);
			if (info == null)
				return null;
			else
				return info.Item as RushFileInfo;
		}
		/// <summary>
		/// Time of the last automatic scroll, shared by drag-over and rubber-band selection to
		/// limit the scroll rate.
		/// </summary>
		DateTime DT = DateTime.Now;
		/// <summary>
		/// Where the button went down on an already selected row; (-1, -1) means no drag is armed.
		/// </summary>
		PointF previousLocation;
		/// <summary>
		/// With the left button held, this either extends a rubber-band selection or starts a drag.
		/// State 1 becomes 2 on the first move (on Windows only over a real column), and state 2
		/// selects every row between the anchor and the row under the pointer. Otherwise, moving
		/// more than one pixel from the press point on a selected row starts a drag, unless a cell
		/// is being edited.
		/// </summary>
		void Gridview_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.Buttons == MouseButtons.Primary)
			{
				GridCell gridCell = gridview.GetCellAt(e.Location);
				RushFileInfo rushFileInfo = gridCell.Item as RushFileInfo;
				if (rushFileInfo == null)
					return;
				int rowIndex = gridview.DataStore.ToList().IndexOf(rushFileInfo);

				if (_outSelectState == 1)
				{
					//移动超过一个 点击了文件 就开始多选操作
					if (Rush.DeviceOS == DeviceOS.Windows)
					{
						if (gridview.GetCellAt(e.Location).ColumnIndex != -1)
							_outSelectState = 2;
					}
					if (Rush.DeviceOS == DeviceOS.Linux)
					{
						_outSelectState = 2;
					}
				}
				if (_outSelectState == 2)
				{

					// An anchor of -1 means the press was below the last row, so the range is
					// anchored on the last row instead.
					if (_outSelectRow == -1)
						_outSelectRow = gridview.DataStore.Count() - 1;
					// The range is ordered low to high: an anchor of 7 with the pointer on row 3
					// gives 3 to 7, and Iterate with a step of one yields every row in it.
					Range<int> range;
					if(_outSelectRow>rowIndex)
						range = new Range<int>(rowIndex,_outSelectRow);
                    else
						range = new Range<int>(_outSelectRow, rowIndex);
					this.gridview.SelectedRows = range.Iterate(i => (i + 1));
					//移动超过区域 滚动
					if (e.Location.Y < 50 && rowIndex != -1)
					{
						if ((DateTime.Now.Subtract(DT).TotalMilliseconds) > 10)
						{
							gridview.ScrollToRow(Math.Max(0, rowIndex - 2));
							DT = DateTime.Now;
						}
					}
					if (e.Location.Y > (gridview.Height - 20) && rowIndex != -1)
					{
						if ((DateTime.Now.Subtract(DT).TotalMilliseconds) > 10)
						{
							gridview.ScrollToRow(Math.Min(rowIndex + 2, gridview.DataStore.Count() - 1));
							DT = DateTime.Now;
						}
					}
				}
				else
				{
					//只选中一项 .. 不处理
					if (gridview.SelectedRows.Count() == 1 && rushFileInfo.Name == "..")
						return;

					// 检测鼠标是否按住
					if (previousLocation.X!=-1 && previousLocation.Y != -1)
					{
						if (Math.Abs(e.Location.X - previousLocation.X) > 1 || Math.Abs(e.Location.Y - previousLocation.Y) > 1)
						{
							// 检查是否已选中行
							if (gridview.SelectedRows.Contains(rowIndex))
							{
								if (!this.gridview.IsEditing)
								{
									if (Rush.DeviceOS == DeviceOS.Windows)
									{
										if (gridCell.ColumnIndex == -1)
											return;
									}
									// Clearing the press point and stopping the rename timer keeps
									// the drag from also starting a rename.
									previousLocation = new PointF(-1, -1);
									aTimer.Stop();
									//移动超过一个 开始拖动
									StartDragDrop();
									e.Handled = true;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Activates the pane and stops any pending rename. A right press only focuses the grid,
		/// and Gridview_MouseUp shows the menu. A left press works out the row under the pointer,
		/// arms rubber-band selection, and for a press on an already selected row records the press
		/// point for drag detection.
		/// </summary>
		private async void Gridview_MouseDown(object sender, MouseEventArgs e)
		{
			SetCurrentActive();

			if (Rush.DeviceOS != DeviceOS.MacOS)
				this.aTimer.Stop();

			if (e.Buttons == MouseButtons.Alternate)
			{
				gridview.Focus();
			}
			else
			{
				//鼠标单独左键按下
				GridCell gridCell = this.gridview.GetCellAt(e.Location);
				RushFileInfo rushFileInfo = gridCell.Item as RushFileInfo;
				int rowIndex;
				if (rushFileInfo == null)
					rowIndex = -1;
				else
					rowIndex = this.gridview.DataStore.ToList().IndexOf(rushFileInfo);
				if (Rush.DeviceOS == DeviceOS.Windows)
				{
					//点在可视区域下的空间
					if (gridview.GetCellAt(e.Location).ColumnIndex == -1)
					{
						// On Windows a press in empty space below the header area starts a rubber
						// band from here and clears the selection.
						if (e.Location.Y > 23)
						{
							_outSelectState = 1;
							_outSelectRow = rowIndex;
							this.gridview.UnselectAll();
							gridview.Focus();
						}
					}
				}
				if (Rush.DeviceOS == DeviceOS.Linux)
				{
					// On Linux a press on an unselected row arms the rubber band anchored at that
					// row.
					if (gridview.SelectedRows.Contains(rowIndex) == false)
					{
						_outSelectState = 1;
						_outSelectRow = rowIndex;
					}
				}

				// 检查是否已选中行
				//仅单选时 才可能触发编辑
				if (gridview.SelectedRows.Contains(rowIndex) && !this.gridview.IsEditing)
				{
					// On Linux the press is marked handled so the grid keeps a multiple selection
					// that may be dragged.
					if (Rush.DeviceOS == DeviceOS.Linux)
					{
						e.Handled = true;
					}
					// Only a click on the name column while exactly one row is selected can start
					// a rename; on Windows the grid must already have focus, so the click that
					// focuses it does not rename.
					if (this.gridview.SelectedRows.Count() == 1 && gridCell.ColumnIndex == 0)
					{
						if (Rush.DeviceOS == DeviceOS.Windows)
						{
							if (this.gridview.HasFocus)
							{
								e.Handled = true;

								aTimer.Start();
							}
						}
						if (Rush.DeviceOS == DeviceOS.Linux)
						{
							//双击触发动作需要一个定时器
							aTimer.Start();
						}
					}
					previousLocation = e.Location;
				}
				else
				{
					previousLocation = new PointF(-1, -1);
				}
			}
		}
		/// <summary>
		/// Anchor row of the rubber band, or -1 when the press was not on a row.
		/// </summary>
		int _outSelectRow = -1;
		/// <summary>
		/// Ends a mouse gesture: a right release shows the context menu, and a left release applies
		/// the platform's selection rules. The rubber-band state is always reset and name editing
		/// re-enabled.
		/// </summary>
		void Gridview_MouseUp(object sender, MouseEventArgs e)
		{
			// A release reported at the origin is ignored entirely, leaving the gesture state as
			// it was.
			if (e.Location.IsZero)
			{
				return;
			}
			GridCell gridCell = this.gridview.GetCellAt(e.Location);
			RushFileInfo rushFileInfo = gridCell.Item as RushFileInfo;
			int rowIndex;
			if (rushFileInfo == null)
				rowIndex = -1;
			else
				rowIndex = this.gridview.DataStore.ToList().IndexOf(rushFileInfo);

			//右键菜单
			if (e.Buttons == MouseButtons.Alternate)
			{
				// 检查是否已选中行 如果选中 则直接弹出右键菜单 
				if (!this.gridview.SelectedRows.Contains(rowIndex))
				{
					//如果未选中 则重置选中项
					this.gridview.UnselectAll();
					if (rowIndex != -1 && gridCell.ColumnIndex != -1)
						this.gridview.SelectRow(rowIndex);
				}
				// Name editing is switched off while the menu opens and switched back on at the
				// end of this method.
				this.gridview.Columns[0].Editable = false;
				_contextMenu.Show(this);
			}
			else
			{
				if (Rush.DeviceOS == DeviceOS.Windows && gridview.GetCellAt(e.Location).ColumnIndex == -1 && e.Location.Y > 23)
				{
					//阻止任何操作
					e.Handled = true;
				}
				else if (Rush.DeviceOS == DeviceOS.Linux && _outSelectState == 0)
				{
					//单选效果
					this.gridview.UnselectAll();
					this.gridview.SelectRow(rowIndex);
				}
			}
			_outSelectState = 0;

			this.gridview.Columns[0].Editable = true;
		}


		//删除当前选中的文件
		public async Task DeleteSelected()
		{
			if (gridview.SelectedRow == -1)
				return;
			if (gridview.SelectedRows.Count() == 1 && (gridview.SelectedItem as RushFileInfo).Name == "..")
				return;
			List<object> selectedItems = gridview.SelectedItems.ToList();
			if (MessageBox.Show(Options.Lang[L.L163_ConfirmDelete], Options.Lang[L.L162_Delete], MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default) == DialogResult.Yes)
			{
				foreach (var item in selectedItems)
				{
					RushFileInfo rushFileInfo = item as RushFileInfo;
					if (rushFileInfo.Name == "..")
						continue;
					if (rushFileInfo.Dir)
					{
						await GetViewModel().DeleteDir(rushFileInfo.Name);
					}
					else
					{
						await GetViewModel().DeleteFile(rushFileInfo.Name);
					}
				}
			}
		}

		/// <summary>
		/// Selects and focuses the first row when the listing is not empty.
		/// </summary>
		public void SetSelectedRow()
		{
			if (GetViewModel().Items.Count > 0)
			{
				gridview.SelectedRow = 0;
				gridview.Focus();
			}
		}
		/// <summary>
		/// Keyboard handling for the grid; every key is ignored while a rename is in progress.
		/// Enter opens a directory or calls KeyEnterDown, Backspace goes up a level, Delete asks to
		/// delete, F2 renames, Space marks on macOS, and Shift+End or Shift+Home extend the
		/// selection. Printable characters jump to a matching name.
		/// </summary>
		private async void Gridview_KeyDown(object sender, KeyEventArgs e)
		{
			if (this.gridview.IsEditing || this._startEdit)
			{
				return;
			}
			if (e.Key == Keys.Enter)
			{
				e.Handled = true;
				//和鼠标动作一样效果
				RushFileInfo rushFileInfo = gridview.SelectedItem as RushFileInfo;
				if (rushFileInfo != null && rushFileInfo.Dir)
				{
					await GetViewModel().ChangeDir(rushFileInfo.Name);
				}
				else
				{
					KeyEnterDown();
				}
			}
			else if (e.Key == Keys.Delete)
			{
				DeleteSelected();
			}
			else if (e.Key == Keys.Backspace)
			{
				//上级目录
				e.Handled = true;
				await GetViewModel().ChangeDir("..");
			}
			else if(e.Key == Keys.Space && Rush.DeviceOS == DeviceOS.MacOS)
            {
				e.Handled = true;
				MarkUnMark();
			}
            else if (e.Key == Keys.F2)
			{
				//重命名
				StartEdit();
			}

			else if (e.Key == Keys.End && e.Shift)
			{
				e.Handled = true;
				var srow = gridview.SelectedRow;
				if (srow != -1)
				{
					// Selects from the selected row through the last row; with no selection
					// nothing changes.
					Range<int> range = new Range<int>(srow, gridview.DataStore.Count() - 1);
					this.gridview.SelectedRows = range.Iterate(i => (i + 1));
				}
			}

			else if (e.Key == Keys.Home && e.Shift)
            {
				e.Handled = true;
				var srow = gridview.SelectedRow;
				if(srow!=-1)
                {
					// Selects from the first row through the selected row.
					Range<int> range = new Range<int>(0,srow);
					this.gridview.SelectedRows = range.Iterate(i => (i + 1));
				}
			}

			else if (e.Key == Keys.Up && Rush.DeviceOS==DeviceOS.MacOS)
			{
				var srow = gridview.SelectedRow;
				if (srow > 0)
				{
					this.gridview.SelectRow(srow);
				}
			}
			else if(e.Key == Keys.Down && Rush.DeviceOS == DeviceOS.MacOS)
            {
				var srow = gridview.SelectedRow;
				if (srow+2< gridview.SelectedRows.Count())
				{
					this.gridview.SelectRow(srow+2);
				}
			}
			else if (e.IsChar)
			{
				// Type-ahead: the search starts after the selected item if that item already
				// starts with the typed character, otherwise from the top, ignoring case. With
				// "alpha" selected in "alpha, apple, beta", typing "a" selects "apple" and typing
				// "b" selects "beta". The grid shows the model's Items list, so these indices are
				// grid rows, and when nothing matches the selection is left empty.
				e.Handled = true;

				var ch = e.KeyChar.ToString();
				RushFileInfo selectedRFI = gridview.SelectedItem as RushFileInfo;
				var selectedIndex = -1;
				if (selectedRFI!=null && selectedRFI.Name.StartsWith(ch,StringComparison.OrdinalIgnoreCase))
					selectedIndex = GetViewModel().Items.IndexOf(selectedRFI);
				
				this.gridview.UnselectAll();
				foreach (var item in GetViewModel().Items)
				{
					if (item.Name.StartsWith(ch, StringComparison.OrdinalIgnoreCase) && GetViewModel().Items.IndexOf(item)> selectedIndex)
					{
						this.gridview.SelectRow(GetViewModel().Items.IndexOf(item));
						this.gridview.ScrollToRow(GetViewModel().Items.IndexOf(item));
				
						break;
					}
				}
			}
		}
		/// <summary>
		/// Enter navigates to the typed path through ChangeDir_CheckFirst; when that returns false
		/// the box is reset to the current directory.
		/// </summary>
		async void ComboBox_KeyUp(object sender, KeyEventArgs e)
		{
			SetCurrentActive();
			if (e.Key == Keys.Enter)
			{
				if (!await GetViewModel().ChangeDir_CheckFirst(comboBox.Text))
				{
					//重置为当前路径
					comboBox.Text = GetViewModel().CurrentDir;
				}
			}
		}
		/// <summary>
		/// Refreshes the buttons and the status text. With a selection, the model's Select flag is
		/// cleared and each selected item is flagged before the model rebuilds the status with
		/// selection.
		/// </summary>
		private void Gridview_SelectedItemsChanged(object sender, EventArgs e)
		{
			SetCommandState();
			if (gridview.SelectedRow == -1)
			{
				GetViewModel().SetStatusText(false);
				return;
			}
			GetViewModel().Select = false;
			foreach (var item in gridview.SelectedItems.ToList())
			{
				RushFileInfo rushFileInfo = item as RushFileInfo;
				if (rushFileInfo != null)
				{
					rushFileInfo.IsSelected = true;
				}
			}
			GetViewModel().SetStatusText(true);
		}
		//头列排序
		private void Gridview_ColumnHeaderClick(object sender, GridColumnEventArgs e)
		{
			SetCurrentActive();
			// An empty listing is not sorted and its headers are left as they are.
			if (GetViewModel().Items.Count == 0)
			{
				return;
			}
			SortBy column;
			var index = this.gridview.Columns.IndexOf(e.Column);
			if (index == 0)
				column = SortBy.ByName;
			else if (index == 1)
				column = SortBy.BySize;
			else
				column = SortBy.ByDate;

			this.gridview.Columns[0].HeaderText = Options.Lang[L.L209_Name];
			this.gridview.Columns[1].HeaderText = Options.Lang[L.L208_Size];
			this.gridview.Columns[2].HeaderText = Options.Lang[L.L236_Date];
			SortOrder sortOrder;
			//如果排序列一致 顺反序
			if (GetViewModel().SortType.sortBy == column)
			{
				sortOrder = GetViewModel().SortType.sortOder == SortOrder.Descending ? SortOrder.Ascending : SortOrder.Descending;
			}
			else
			{
				sortOrder = GetViewModel().SortType.sortOder;
			}

			if (sortOrder == SortOrder.Descending)
			{
				this.gridview.Columns[index].HeaderText += " ▲";
			}
			else
			{
				this.gridview.Columns[index].HeaderText += " ▼";
			}

			GetViewModel().ReSortFileList(column);
		}
		
		/// <summary>
		/// Binds the grid and labels to the current model once the pane is shown.
		/// </summary>
		protected override void OnShown(EventArgs e)
		{
			this.ResetModel();
		}

		/// <summary>
		/// Until widths have been saved (the check reads the first pane's saved name width for both
		/// panes), the columns take 1/3, 1/3 and 1/4 of the pane width, e.g. 900 gives 300, 300 and
		/// 225.
		/// </summary>
		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			if (DesktopOptions.DesktopSettings.FirstViewNameWidth == 0)
			{
				this.gridview.Columns[0].Width = this.Size.Width / 3;
				this.gridview.Columns[1].Width = this.Size.Width / 3;
				this.gridview.Columns[2].Width = this.Size.Width / 4;
			}
		}

		//绑定视图Model
		private void ResetModel()
		{
			gridview.DataStore = GetViewModel().Items;
            comboBox.DataStore = GetViewModel().RecentDirs;
            comboBox.Unbind(); label.Unbind(); hostLabel.Unbind();
            comboBox.Bind(c => c.SelectedKey, GetViewModel(), viewModel => viewModel.CurrentDir);
            label.Bind(c => c.Text, GetViewModel(), viewModel => viewModel.StatusText);
            hostLabel.Bind(c => c.Text, GetViewModel(), viewModel => viewModel.Title);
            this._contextMenu = CreateContextMenu();
            if (Rush.DeviceOS == DeviceOS.Windows)
                this.gridview.ContextMenu = this._contextMenu;
            GetViewModel().SetStatusText(false);
        }

		/// <summary>
		/// Reapplies localized texts after a language change. Column headers lose their sort
		/// arrows, the status text is rebuilt using the current selection as in
		/// Gridview_SelectedItemsChanged, and both models rebuild their titles.
		/// </summary>
		public void SetLanguage()
		{
			this.gridview.Columns[0].HeaderText = Options.Lang[L.L209_Name];
			this.gridview.Columns[1].HeaderText = Options.Lang[L.L208_Size];
			this.gridview.Columns[2].HeaderText = Options.Lang[L.L236_Date];

			if (_isLocal)
			{
				this._switchButton.ToolTip = Options.Lang[L.L62_SwitchServer];
			}
			else
			{
				this._switchButton.ToolTip = Options.Lang[L.L61_Switch];
			}
			if (GetRemoteViewModel().IsConnected)
			{
				this._connectButton.ToolTip = Options.Lang[L.L68_Disconnect];
			}
			else
			{
				this._connectButton.ToolTip = Options.Lang[L.L67_Connect];
			}
			this._bookMarkButton.ToolTip = Options.Lang[L.L63_Bookmarks];
			this._upButton.ToolTip = Options.Lang[L.L64_Updir];
			this._refreshButton.ToolTip = Options.Lang[L.L65_Refresh];
			this._cancelButton.ToolTip = Options.Lang[L.L69_Cancel];

			if (gridview.SelectedRow == -1)
			{
				GetViewModel().SetStatusText(false);
			}
			else
			{
				GetViewModel().Select = false;
				foreach (var item in gridview.SelectedItems.ToList())
				{
					RushFileInfo rushFileInfo = item as RushFileInfo;
					if (rushFileInfo != null)
					{
						rushFileInfo.IsSelected = true;
					}
				}
				GetViewModel().SetStatusText(true);
			}

			GetLocalViewModel().SetTitle();
			GetRemoteViewModel().SetTitle();
		}

		//双击视图项
		public virtual async void OnCellDoubleClick(object sender, MouseEventArgs args)
		{
			if (args.Buttons == MouseButtons.Alternate)
				return; // 右键不做处理直接返回
			if (Rush.DeviceOS != DeviceOS.MacOS)
			{
				this.aTimer.Stop(); // 停止单击事件定时器
				args.Handled = true; // 阻止后续的 EventHandler 事件
			}
			GridCell gridCell = this.gridview.GetCellAt(args.Location);
			if (gridCell.ColumnIndex == -1 && Rush.DeviceOS == DeviceOS.Windows)
				return;
			RushFileInfo rushFileInfo = gridCell.Item as RushFileInfo;

			if (rushFileInfo != null && !this.gridview.IsEditing)
			{
				if (rushFileInfo.Dir)
				{
					GetViewModel().ChangeDir(rushFileInfo.Name);
				}
				else
				{
					DoubleClickFile(rushFileInfo.Name);
				}
			}
		}
	}
}
