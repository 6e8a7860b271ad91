using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FTPRushCore.Cache;
using FTPRushCore.Models;
using FTPRushCore.Protocol;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;

namespace FTPRushCore.ViewModels
{
    /// <summary>
    /// One pane's listing, of the local disk (logged in with Server.Local) or of a server, through
    /// a client of its own. CurrentDir always ends with "/"; Items and RecentDirs are single
    /// collections changed in place, and Items starts with a ".." entry below the root. Names
    /// given to the methods are taken relative to CurrentDir unless they start with "/" (or a
    /// drive on Windows). Call it from the UI thread: it keeps its state on the thread that calls
    /// it, and raises its events and PropertyChanged on the synchronization context it was made
    /// on (the UI thread in the program). Errors of an action are logged, not thrown.
    /// </summary>
    public class FileViewModel : INotifyPropertyChanged
    {
        private static readonly Dictionary<string, Regex[]> _masks = new Dictionary<string, Regex[]>();

        private readonly bool _local;
        private SynchronizationContext _context;
        private int _actions;
        private bool _isConnected;
        private string _statusText = string.Empty;
        private string _title = string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// True after a login, false when the connection is closed or lost.
        /// </summary>
        public event EventHandler<bool> ConnectEvent;

        /// <summary>
        /// True when an action starts, false when it ends.
        /// </summary>
        public event EventHandler<bool> ActionEvent;

        /// <summary>
        /// The site's default local path, after a login to a site that has one.
        /// </summary>
        public event EventHandler<string> SetLocalPathEvent;

        /// <param name="local">a model of the local disk</param>
        /// <param name="first">whether it belongs to the first pane; both panes share the options,
        /// so nothing here depends on it</param>
        public FileViewModel(bool local, bool first)
        {
            _local = local;
            _context = SynchronizationContext.Current;
            SetTitle();
        }

        public ObservableCollection<RushFileInfo> Items { get; } = new FileList();

        public ObservableCollection<string> RecentDirs { get; } = new ObservableCollection<string>();

        public SortType SortType { get; } = new SortType();

        /// <summary>
        /// Null until a login.
        /// </summary>
        public Server Server { get; private set; }

        public AbstractClient Client { get; private set; }

        /// <summary>
        /// The setter is private, so a two-way binding only reads it.
        /// </summary>
        public string CurrentDir { get; private set; } = "/";

        public bool IsConnected
        {
            get { return _isConnected; }
            private set { Set(ref _isConnected, value); }
        }

        public bool IsActioning => _actions > 0;

        public string StatusText
        {
            get { return _statusText; }
            private set { Set(ref _statusText, value); }
        }

        public string Title
        {
            get { return _title; }
            private set { Set(ref _title, value); }
        }

        /// <summary>
        /// Sets IsSelected of every item.
        /// </summary>
        public bool Select
        {
            set
            {
                foreach (var item in Items)
                {
                    item.IsSelected = value;
                }
            }
        }

        /// <summary>
        /// Connects, records the site among the recent ones, and lists its default folder (else the
        /// one the client starts in). Does nothing for null.
        /// </summary>
        public async Task Login(Server server)
        {
            if (server == null)
            {
                return;
            }
            if (IsConnected)
            {
                await Close();
            }
            Server = server;
            Client = ProtocolHelper.CreateClient(server);
            await Run(async () =>
            {
                if (Client == null)
                {
                    throw new NotSupportedException(server.Protocol + ": " + Options.Lang[L.NOT_FOUND]);
                }
                await Client.Login(server);
                await Client.RefreshUserInfo();
                Client.ConnectionStateChanged += OnConnectionStateChanged;
                IsConnected = true;
                SetTitle();
                Raise(() => ConnectEvent?.Invoke(this, true));
                var site = _local ? null : SiteManager.SiteSetting.GetSiteByServer(server);
                if (site != null)
                {
                    var names = Options.Setting.LastConnectServerNameList;
                    names.Remove(SiteManager.SiteSetting.GetFullName(site));
                    names.Add(SiteManager.SiteSetting.GetFullName(site));
                }
                var dir = string.IsNullOrEmpty(server.DefaultRemotePath) ? Client.WorkingDir : server.DefaultRemotePath;
                if (!await Go(ToDir(dir), false) && IsConnected && dir != Client.WorkingDir)
                {
                    await Go(ToDir(Client.WorkingDir), false);
                }
                if (!string.IsNullOrEmpty(server.DefaultLocalPath))
                {
                    Raise(() => SetLocalPathEvent?.Invoke(this, server.DefaultLocalPath));
                }
            });
            if (!IsConnected)
            {
                Server = null;
                Client = null;
            }
        }

        public async Task Close()
        {
            var client = Client;
            if (client != null)
            {
                Disconnected();
                await Run(() => client.Close());
            }
        }

        /// <summary>
        /// Makes the running action of the client give up.
        /// </summary>
        public void CancelCurrentAction()
        {
            Client?.Cancel();
        }

        /// <summary>
        /// Lists CurrentDir again from the client.
        /// </summary>
        public async Task ListDir()
        {
            await Go(CurrentDir, false);
        }

        public Task Refresh()
        {
            return ListDir();
        }

        /// <summary>
        /// Goes to "..", ".", a name in CurrentDir or a full path. The local model logs in first
        /// when it has not yet.
        /// </summary>
        public async Task ChangeDir(string dir)
        {
            if (!IsConnected && _local)
            {
                await Login(Server.Local);
            }
            await Go(ToDir(dir), dir != ".");
        }

        /// <summary>
        /// False, leaving CurrentDir as it is, when the folder does not exist or cannot be listed.
        /// </summary>
        public async Task<bool> ChangeDir_CheckFirst(string dir)
        {
            bool exists = false;
            var path = ToDir(dir);
            await Run(async () => exists = IsConnected && await Client.DirectoryExist(path), path);
            return exists && await Go(path, true);
        }

        public Task CreateDirectory(string dir)
        {
            return Change(client => client.CreateDirectory(FullPath(dir)), dir);
        }

        public Task DeleteFile(string name)
        {
            return Change(client => client.DeleteFile(FullPath(name)), name);
        }

        /// <summary>
        /// Deletes the folder with everything in it.
        /// </summary>
        public Task DeleteDir(string name)
        {
            return Change(client => client.DeleteDir(FullPath(name)), name);
        }

        /// <summary>
        /// Renames or moves; "folder/name" moves into a sub-folder.
        /// </summary>
        public Task RenameFile(string oldName, string newName)
        {
            return Change(client => client.RenameFile(FullPath(oldName), FullPath(newName)), oldName);
        }

        public Task RenameDir(string oldName, string newName)
        {
            return RenameFile(oldName, newName);
        }

        /// <summary>
        /// Queues the file for copying to targetDirName (a full folder on the target's side), else
        /// to the target's CurrentDir, and starts the queue unless bqueue is set.
        /// </summary>
        public void TransferFile(string name, FileViewModel target, string targetDirName, bool bqueue)
        {
            var source = FullPath(name);
            var item = Items.FirstOrDefault(file => !file.Dir && FullPath(file.Name) == source);
            AddTransfer(source, (targetDirName ?? target.CurrentDir) + Rush.GetPathLastPart(source), target.Server, TransferType.TransferFile, item?.Size ?? 0);
            if (!bqueue)
            {
                TransferManager.Instance().StartProcess();
            }
        }

        /// <summary>
        /// Lists the folders through this model's client, queues every file in them and a folder
        /// step for each empty folder, then starts the queue unless bqueue is set.
        /// </summary>
        public async Task TraverseDir(List<string> dirNames, FileViewModel target, string targetDirName, bool bqueue)
        {
            foreach (var name in dirNames)
            {
                var source = ToDir(name);
                await Run(() => QueueDir(source, (targetDirName ?? target.CurrentDir) + Rush.GetPathLastPart(source) + "/", target.Server), source);
            }
            if (!bqueue)
            {
                TransferManager.Instance().StartProcess();
            }
        }

        private async Task QueueDir(string source, string targetDir, Server targetServer)
        {
            var list = await Client.ListDir(source);
            if (list.Count == 0)
            {
                AddTransfer(source, targetDir, targetServer, TransferType.TransferEmptyDir, 0);
            }
            foreach (var file in list.Where(file => !file.Dir))
            {
                AddTransfer(source + file.Name, targetDir + file.Name, targetServer, TransferType.TransferFile, file.Size);
            }
            foreach (var dir in list.Where(dir => dir.Dir && dir.ImageType != ImageType.DirShortCut))
            {
                await QueueDir(source + dir.Name + "/", targetDir + dir.Name + "/", targetServer);
            }
        }

        private void AddTransfer(string source, string target, Server targetServer, TransferType type, long size)
        {
            TransferManager.Instance().AddItem(new TransferItem
            {
                SourceServer = Server,
                TargetServer = targetServer,
                SourceName = source,
                TargetName = target,
                TransferType = type,
                TransferState = TransferState.Queue,
                Size = size
            });
        }

        /// <summary>
        /// The full path of a name in CurrentDir, with the system's separators.
        /// </summary>
        public string FormatFilePath(string name)
        {
            return FullPath(name).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The first filter whose mask matches the file's name: the site's filters, then the global
        /// ones when the site includes them or for the local disk. A mask matches as a wildcard
        /// pattern ("*.txt") or as a regular expression. Null for folders and for no match.
        /// </summary>
        public RushFileFilter GetFileFilter(string name, bool dir)
        {
            if (dir)
            {
                return null;
            }
            IEnumerable<RushFileFilter> filters = Server?.FileFilters ?? new List<RushFileFilter>();
            if (_local || Server == null || Server.IncludeGlobalFileFilter)
            {
                filters = filters.Concat(Options.Setting.FileFilters);
            }
            return filters.FirstOrDefault(filter => Matches(filter.Mask, name));
        }

        private static bool Matches(string mask, string name)
        {
            if (string.IsNullOrEmpty(mask))
            {
                return false;
            }
            Regex[] patterns;
            lock (_masks)
            {
                if (!_masks.TryGetValue(mask, out patterns))
                {
                    Regex regex = null;
                    try
                    {
                        regex = new Regex(mask, RegexOptions.IgnoreCase);
                    }
                    catch (ArgumentException)
                    {
                        // Not a regular expression, such as "*.txt": the wildcard pattern alone.
                    }
                    var wildcard = new Regex("^" + Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
                    _masks[mask] = patterns = new[] { wildcard, regex };
                }
            }
            return patterns.Any(pattern => pattern != null && pattern.IsMatch(name));
        }

        /// <summary>
        /// Whether the item may be renamed in place: not "..", not the drive list, and not while
        /// disconnected or busy.
        /// </summary>
        public bool CanEdit(RushFileInfo item)
        {
            return item != null && item.Name != ".." && IsConnected && !IsActioning && !IsDriveList;
        }

        /// <summary>
        /// Counts the files, folders and their size, of all items or only of the selected ones.
        /// </summary>
        public void SetStatusText(bool selected)
        {
            var items = Items.Where(item => item.Name != ".." && (!selected || item.IsSelected)).ToList();
            var text = $"{items.Count(item => !item.Dir)} {Options.Lang[L.FILES]}, {items.Count(item => item.Dir)} {Options.Lang[L.DIRECTORIES]}, {Options.Lang[L.TOTAL_SIZE]}: {items.Sum(item => item.Size).FormatBytes()}";
            StatusText = selected ? Options.Lang[L.SELECT] + ": " + text : text;
        }

        /// <summary>
        /// The pane's header: the local label, or the server with the user and space the service
        /// reports.
        /// </summary>
        public void SetTitle()
        {
            if (_local)
            {
                Title = Options.Lang[L.LOCAL];
            }
            else if (!IsConnected)
            {
                Title = Options.Lang[L.NotConnect];
            }
            else
            {
                var title = Server.DisplayText;
                if (!string.IsNullOrEmpty(Client.UserName))
                {
                    title += " " + Client.UserName;
                }
                if (Client.DiskSize > 0)
                {
                    title += $" ({Client.AvailableSize.FormatBytes()} / {Client.DiskSize.FormatBytes()})";
                }
                Title = title;
            }
        }

        /// <summary>
        /// Sorts on the column, flipping the order when it is already sorted on it. ".." stays
        /// first and folders come before files.
        /// </summary>
        public void ReSortFileList(SortBy column)
        {
            if (SortType.sortBy == column)
            {
                SortType.sortOder = SortType.sortOder == SortOrder.Descending ? SortOrder.Ascending : SortOrder.Descending;
            }
            SortType.sortBy = column;
            ((FileList)Items).Reset(Items.OrderBy(item => item, Comparer<RushFileInfo>.Create(Compare)).ToList());
        }

        private int Compare(RushFileInfo a, RushFileInfo b)
        {
            if (a.Name == ".." || b.Name == "..")
            {
                return (b.Name == "..").CompareTo(a.Name == "..");
            }
            if (a.Dir != b.Dir)
            {
                return a.Dir ? -1 : 1;
            }
            int result = 0;
            if (SortType.sortBy == SortBy.BySize)
            {
                result = a.Size.CompareTo(b.Size);
            }
            else if (SortType.sortBy == SortBy.ByDate)
            {
                result = a.LastWriteTime.CompareTo(b.LastWriteTime);
            }
            if (result == 0)
            {
                result = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            }
            return SortType.sortOder == SortOrder.Descending ? -result : result;
        }

        /// <summary>
        /// On Windows the local "/" lists the drives.
        /// </summary>
        private bool IsDriveList => _local && Rush.DeviceOS == DeviceOS.Windows && CurrentDir == "/";

        private string FullPath(string name)
        {
            bool drive = _local && Rush.DeviceOS == DeviceOS.Windows && name.Length > 1 && name[1] == ':';
            return name.StartsWith("/") || drive || IsDriveList ? name : CurrentDir + name;
        }

        private string ToDir(string dir)
        {
            if (dir == ".")
            {
                return CurrentDir;
            }
            if (dir == "..")
            {
                var parent = Rush.GetPathPrefix(CurrentDir);
                return parent == string.Empty ? "/" : parent;
            }
            var path = FullPath(dir);
            return _local ? Rush.FormatDir(path) : path.TrimEnd('/') + "/";
        }

        /// <summary>
        /// Lists the folder, from the list cache when asked and UseListCache is on, and makes it
        /// CurrentDir. False when it cannot be listed.
        /// </summary>
        private async Task<bool> Go(string dir, bool cache)
        {
            List<RushFileInfo> list = null;
            bool useCache = !_local && Options.Setting.UseListCache;
            bool ok = IsConnected && await Run(async () =>
            {
                list = cache && useCache ? DirectoryCache.Instance().GetCahceList(dir, Server) : null;
                if (list == null || list.Count == 0)
                {
                    list = await Client.ListDir(dir);
                    if (useCache)
                    {
                        DirectoryCache.Instance().AddCacheList(dir, list, Server);
                    }
                }
            }, dir);
            if (!ok || !IsConnected)
            {
                // The path box goes back to the folder shown.
                OnPropertyChanged(nameof(CurrentDir));
                return false;
            }
            // CurrentDir is set before the path box's list grows, so the box never selects a
            // folder other than the new one.
            CurrentDir = dir;
            if (!RecentDirs.Contains(dir))
            {
                RecentDirs.Add(dir);
            }
            OnPropertyChanged(nameof(CurrentDir));
            if (dir != "/")
            {
                list = list.Concat(new[] { new RushFileInfo { Name = "..", Dir = true } }).ToList();
            }
            ((FileList)Items).Reset(list.OrderBy(item => item, Comparer<RushFileInfo>.Create(Compare)).ToList());
            return true;
        }

        private async Task Change(Func<AbstractClient, Task> action, string name)
        {
            if (IsConnected)
            {
                await Run(() => action(Client), name);
                await ListDir();
            }
        }

        /// <summary>
        /// Runs one action of the client with IsActioning set, logs its error, and reports the
        /// connection lost when the client dropped it. False when it failed.
        /// </summary>
        private async Task<bool> Run(Func<Task> action, string path = null)
        {
            _context = _context ?? SynchronizationContext.Current;
            if (_actions++ == 0)
            {
                ActionChanged(true);
            }
            bool ok = false;
            string error = null;
            try
            {
                await action();
                ok = true;
            }
            catch (RushCancelException)
            {
                Log(LogLevel.Warn, Options.Lang[L.CANCEL]);
            }
            catch (TimeoutException)
            {
                error = Options.Lang[L.TIME_OUT];
            }
            catch (RushDirectoryNotFoundException)
            {
                error = Options.Lang[L.DIRECTORY_NOT_FOUND];
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            if (--_actions == 0)
            {
                ActionChanged(false);
            }
            if (error != null)
            {
                Log(LogLevel.Error, path == null ? error : error + ": " + path);
                if (IsConnected && !Client.IsConnected())
                {
                    Disconnected();
                }
            }
            return ok;
        }

        private void ActionChanged(bool actioning)
        {
            OnPropertyChanged(nameof(IsActioning));
            Raise(() => ActionEvent?.Invoke(this, actioning));
        }

        private void OnConnectionStateChanged(object sender, bool connected)
        {
            Raise(() =>
            {
                if (!connected && sender == Client)
                {
                    Disconnected();
                }
            });
        }

        private void Disconnected()
        {
            Client.ConnectionStateChanged -= OnConnectionStateChanged;
            Client = null;
            Server = null;
            IsConnected = false;
            ((FileList)Items).Reset(new List<RushFileInfo>());
            RecentDirs.Clear();
            SetTitle();
            Raise(() => ConnectEvent?.Invoke(this, false));
        }

        private void Log(LogLevel level, string msg)
        {
            Rush.Log(_local ? LogFrom.Local.ToString() : Server?.DisplayText ?? LogFrom.Core.ToString(), level, msg);
        }

        /// <summary>
        /// Runs the action on the context the model was made on, at once when already there.
        /// </summary>
        private void Raise(Action action)
        {
            var context = _context;
            if (context == null || context == SynchronizationContext.Current)
            {
                action();
            }
            else
            {
                context.Post(_ => action(), null);
            }
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (!Equals(field, value))
            {
                field = value;
                OnPropertyChanged(name);
            }
        }

        private void OnPropertyChanged(string name)
        {
            Raise(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));
        }

        /// <summary>
        /// Replaces all its items with one Reset notification, so a bound grid reloads once.
        /// </summary>
        private class FileList : ObservableCollection<RushFileInfo>
        {
            public void Reset(List<RushFileInfo> items)
            {
                Items.Clear();
                items.ForEach(Items.Add);
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }
    }
}
