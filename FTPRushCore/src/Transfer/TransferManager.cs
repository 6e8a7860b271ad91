using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using FTPRushCore.Models;
using FTPRushCore.Protocol;
using FTPRushCore.Protocol.FTP;
using FTPRushCore.Settings;
using Newtonsoft.Json;

namespace FTPRushCore.Transfer
{
    /// <summary>
    /// The transfer queue and its four lists: queued (running items stay in it), successful, failed
    /// and skipped. The lists, the state properties and the GUI helpers are changed and called on
    /// the synchronization context of the thread that first asked for Instance() (the UI thread in
    /// the program), or directly where there is none. Server_Local_* counts uploads and
    /// Local_Server_* downloads, as the status bar and About label them, and Server_Server_* server
    /// to server; the speeds are bytes per second.
    /// </summary>
    public class TransferManager : INotifyPropertyChanged
    {
        private static TransferManager _instance;
        private static readonly object _instanceLock = new object();

        private readonly object _lock = new object();
        private SynchronizationContext _context;
        private readonly ObservableCollection<TransferItem> _queue = new ObservableCollection<TransferItem>();
        private readonly ObservableCollection<TransferItem> _successful = new ObservableCollection<TransferItem>();
        private readonly ObservableCollection<TransferItem> _failed = new ObservableCollection<TransferItem>();
        private readonly ObservableCollection<TransferItem> _skipped = new ObservableCollection<TransferItem>();
        private TargetExist _serverToLocalAction = TargetExist.Setting;
        private TargetExist _localToServerAction = TargetExist.Setting;
        private TargetExist _serverToServerAction = TargetExist.Setting;
        private bool _isActive;
        private readonly HashSet<TransferItem> _running = new HashSet<TransferItem>();
        private readonly Queue<Action> _pending = new Queue<Action>();
        private readonly SemaphoreSlim _askLock = new SemaphoreSlim(1);
        private readonly object _counterLock = new object();
        private CancellationTokenSource _stop = new CancellationTokenSource();
        private DateTime _lastRefresh = DateTime.UtcNow;
        private long[] _lastSizes = new long[3];

        public event PropertyChangedEventHandler PropertyChanged;

        private TransferManager()
        {
            _context = SynchronizationContext.Current;
            // Views may also remove items themselves; the queue state follows either way.
            _queue.CollectionChanged += (sender, e) => QueueChanged();
        }

        public static TransferManager Instance()
        {
            lock (_instanceLock)
            {
                return _instance ?? (_instance = new TransferManager());
            }
        }

        public long Server_Local_Size { get; set; }
        public long Local_Server_Size { get; set; }
        public long Server_Server_Size { get; set; }
        public int Server_Local_File { get; set; }
        public int Local_Server_File { get; set; }
        public int Server_Server_File { get; set; }
        public long Server_Local_Speed { get; private set; }
        public long Local_Server_Speed { get; private set; }
        public long Server_Server_Speed { get; private set; }

        /// <summary>
        /// What to do with an existing target, per direction: a fixed choice, Ask, or Setting to
        /// follow the file-exists rules. An "always" answer to Ask is stored here.
        /// </summary>
        public TargetExist ServerToLocalAction
        {
            get { return _serverToLocalAction; }
            set { Set(ref _serverToLocalAction, value); }
        }

        public TargetExist LocalToServerAction
        {
            get { return _localToServerAction; }
            set { Set(ref _localToServerAction, value); }
        }

        public TargetExist ServerToServerAction
        {
            get { return _serverToServerAction; }
            set { Set(ref _serverToServerAction, value); }
        }

        /// <summary>
        /// True from StartProcess until StopProcess or the queue runs out.
        /// </summary>
        public bool IsActive
        {
            get { return _isActive; }
            private set { Set(ref _isActive, value); }
        }

        public bool HasQueueItem => _queue.Count > 0;

        public ObservableCollection<TransferItem> GetQueueItems()
        {
            return _queue;
        }

        public ObservableCollection<TransferItem> GetSuccessfulItems()
        {
            return _successful;
        }

        public ObservableCollection<TransferItem> GetFailedItems()
        {
            return _failed;
        }

        public ObservableCollection<TransferItem> GetSkippedItems()
        {
            return _skipped;
        }

        /// <summary>
        /// Queues the item; processing starts with StartProcess. Safe from any thread.
        /// </summary>
        public void AddItem(TransferItem item)
        {
            item.TransferState = TransferState.Queue;
            OnContext(() =>
            {
                _queue.Add(item);
                Pump();
            });
        }

        /// <summary>
        /// Runs the queued items in order, up to Options.Setting.TransferMaxNum at once, until the
        /// queue runs out or StopProcess.
        /// </summary>
        public void StartProcess()
        {
            OnContext(() =>
            {
                if (!IsActive)
                {
                    _stop = new CancellationTokenSource();
                    IsActive = true;
                }
                Pump();
            });
        }

        /// <summary>
        /// Stops processing; running transfers are cancelled and stay queued, to resume later.
        /// </summary>
        public void StopProcess()
        {
            OnContext(() =>
            {
                IsActive = false;
                _stop.Cancel();
            });
        }

        /// <summary>
        /// Number of transfers running now, or waiting to try again.
        /// </summary>
        public int GetActiveTransfer()
        {
            return _running.Count;
        }

        /// <summary>
        /// Works out the speeds from the bytes counted since the last call.
        /// </summary>
        public void RefreshSpeed()
        {
            var now = DateTime.UtcNow;
            double seconds = (now - _lastRefresh).TotalSeconds;
            if (seconds <= 0)
            {
                return;
            }
            lock (_counterLock)
            {
                Server_Local_Speed = (long)((Server_Local_Size - _lastSizes[0]) / seconds);
                Local_Server_Speed = (long)((Local_Server_Size - _lastSizes[1]) / seconds);
                Server_Server_Speed = (long)((Server_Server_Size - _lastSizes[2]) / seconds);
                _lastSizes = new[] { Server_Local_Size, Local_Server_Size, Server_Server_Size };
            }
            _lastRefresh = now;
        }

        /// <summary>
        /// Adds the items of a file written by ExportQueue to the queue.
        /// </summary>
        public void ImportQueue(string file)
        {
            foreach (var item in JsonConvert.DeserializeObject<List<TransferItem>>(File.ReadAllText(file)))
            {
                item.SourceServer = Server.Local.IsSameServer(item.SourceServer) ? Server.Local : item.SourceServer;
                item.TargetServer = Server.Local.IsSameServer(item.TargetServer) ? Server.Local : item.TargetServer;
                AddItem(item);
            }
        }

        /// <summary>
        /// Writes the queued items, with their servers, to a JSON file.
        /// </summary>
        public void ExportQueue(string file)
        {
            List<TransferItem> items;
            lock (_lock)
            {
                items = _queue.ToList();
            }
            File.WriteAllText(file, JsonConvert.SerializeObject(items, Formatting.Indented));
        }

        /// <summary>
        /// Starts queued items while there are free slots; ends processing when nothing is left.
        /// Runs on the context.
        /// </summary>
        private void Pump()
        {
            if (!IsActive)
            {
                return;
            }
            foreach (var item in _queue.Where(i => i.TransferState == TransferState.Queue).ToList())
            {
                if (_running.Count >= Math.Max(1, Options.Setting.TransferMaxNum))
                {
                    break;
                }
                if (item.TransferState != TransferState.Queue)
                {
                    // Started meanwhile by a transfer that ended at once.
                    continue;
                }
                _running.Add(item);
                item.TransferState = TransferState.Running;
                Run(item, _stop.Token);
            }
            if (_running.Count == 0)
            {
                IsActive = false;
            }
        }

        /// <summary>
        /// Runs one item with its own connections, trying again after a failure as the options
        /// say. A stop puts it back in the queue.
        /// </summary>
        private async void Run(TransferItem item, CancellationToken stop)
        {
            // An item stopped after it had begun goes on from where it was, as after a failed try.
            bool decided = item.Transfered > 0;
            for (int attempt = 0; ; attempt++)
            {
                AbstractClient src = null, dst = null;
                try
                {
                    using (stop.Register(() => { src?.Cancel(); dst?.Cancel(); }))
                    {
                        src = ProtocolHelper.CreateClient(item.SourceServer);
                        await src.Login(item.SourceServer);
                        dst = ProtocolHelper.CreateClient(item.TargetServer);
                        await dst.Login(item.TargetServer);
                        stop.ThrowIfCancellationRequested();
                        item.Message = null;
                        string skip;
                        if (item.TransferType == TransferType.TransferFile)
                        {
                            skip = await TransferFile(item, src, dst, decided, () => decided = true, stop);
                        }
                        else
                        {
                            skip = null;
                            await TransferDir(item, src, dst);
                        }
                        Finish(item, skip == null ? TransferState.Succeed : TransferState.Skipped, skip);
                    }
                    return;
                }
                catch (Exception e) when (!stop.IsCancellationRequested)
                {
                    var message = e is RushDirectoryNotFoundException ? Options.Lang[L.DIRECTORY_NOT_FOUND] : e.Message;
                    Rush.Log(LogFrom.Core, LogLevel.Error, item.SourceName + ": " + message);
                    if (attempt >= Options.Setting.ConnectionRetryNum)
                    {
                        Finish(item, TransferState.Failed, message);
                        return;
                    }
                    item.Message = message;
                    item.TransferState = TransferState.TryAgain;
                }
                catch (Exception)
                {
                    // Stopped: handled below.
                }
                finally
                {
                    await CloseQuietly(src);
                    await CloseQuietly(dst);
                }
                try
                {
                    if (!stop.IsCancellationRequested)
                    {
                        await Task.Delay(Options.Setting.ConnectionDelay * 1000, stop);
                        continue;
                    }
                }
                catch (OperationCanceledException)
                {
                }
                OnContext(() =>
                {
                    _running.Remove(item);
                    item.TransferState = TransferState.Queue;
                    item.Message = Options.Lang[L.TRANSFER_CANCELED];
                    QueueChanged();
                    Pump();
                });
                return;
            }
        }

        private static async Task CloseQuietly(AbstractClient client)
        {
            try
            {
                if (client != null)
                {
                    await client.Close();
                }
            }
            catch (Exception)
            {
                // The transfer's own result stands; a failed goodbye changes nothing.
            }
        }

        /// <summary>
        /// Creates the target folder and queues the source folder's content in its place. An
        /// empty folder item only creates the folder.
        /// </summary>
        private async Task TransferDir(TransferItem item, AbstractClient src, AbstractClient dst)
        {
            var targetDir = item.TargetName.TrimEnd('/', '\\') + "/";
            await dst.CreateDirectory(targetDir);
            RelistAbove(targetDir, item.TargetServer);
            if (item.TransferType == TransferType.TransferEmptyDir)
            {
                return;
            }
            var sourceDir = item.SourceName.TrimEnd('/', '\\') + "/";
            var children = (await src.ListDir(sourceDir)).Select(info => new TransferItem
            {
                SourceServer = item.SourceServer,
                TargetServer = item.TargetServer,
                SourceName = sourceDir + info.Name,
                TargetName = targetDir + info.Name,
                TransferType = info.Dir ? TransferType.TransferDir : TransferType.TransferFile,
                Size = info.Size
            }).ToList();
            OnContext(() =>
            {
                int index = _queue.IndexOf(item);
                foreach (var child in children)
                {
                    _queue.Insert(++index, child);
                }
            });
        }

        /// <summary>
        /// Copies one file as the file-exists rules say. Returns null when done, or why it was
        /// skipped.
        /// </summary>
        private async Task<string> TransferFile(TransferItem item, AbstractClient src, AbstractClient dst, bool decided, Action decide, CancellationToken stop)
        {
            bool toLocal = Server.Local.IsSameServer(item.TargetServer);
            var direction = toLocal ? TargetType.ANOTHER_TO_THIS : Server.Local.IsSameServer(item.SourceServer) ? TargetType.THIS_TO_ANOTHER : TargetType.ANOTHER_TO_ANOTHER;
            var source = await src.GetDownloadFileInfo(item.SourceName);
            if (source.Size < 0)
            {
                throw new FileNotFoundException(Options.Lang[L.NOT_FOUND] + ": " + item.SourceName);
            }
            item.Size = source.Size;
            while (true)
            {
                var target = await dst.GetUploadFileInfo(item.TargetName);
                item.Transfered = 0;
                if (target.Size < 0)
                {
                    var dir = Rush.GetPathPrefix(item.TargetName);
                    if (!await dst.DirectoryExist(dir))
                    {
                        await dst.CreateDirectory(dir);
                        RelistAbove(dir, item.TargetServer);
                    }
                    break;
                }
                string skip = null;
                var action = decided ? TargetExist.Resume : await ChooseAction(item, direction, source, target, r => skip = r);
                if (action == TargetExist.Skip)
                {
                    return skip;
                }
                if (action == TargetExist.Rename)
                {
                    var name = await OnContextAsync(() => Task.FromResult(Rush.GuiHelperImplementation.GetNewFileName(target.Name)));
                    if (string.IsNullOrEmpty(name))
                    {
                        return Options.Lang[L.USER_CHOOSE_SKIP];
                    }
                    item.TargetName = Rush.GetPathPrefix(item.TargetName) + name;
                    continue;
                }
                if (action == TargetExist.Resume && !target.NoAppend && target.Size <= source.Size)
                {
                    item.Transfered = target.Size;
                }
                break;
            }
            decide();
            item.RealTransfered = 0;
            if (direction == TargetType.ANOTHER_TO_ANOTHER && Options.Setting.DirectFXP && src is FTPService && dst is FTPService)
            {
                var status = await ((FTPService)src).FXPFile(item, (FTPService)dst);
                if (status != FluentFTP.FtpStatus.Success)
                {
                    throw new IOException("FXP: " + status);
                }
            }
            else
            {
                await Copy(item, src, dst, direction, stop);
            }
            item.Percent = 1;
            Count(direction, 0, 1);
            return null;
        }

        /// <summary>
        /// The per-direction choice, else the site's or the global size rules; Ask shows the
        /// dialog, one at a time, and an "always" answer becomes the direction's choice.
        /// </summary>
        private async Task<TargetExist> ChooseAction(TransferItem item, TargetType direction, TransferFileInfo source, TransferFileInfo target, Action<string> skipReason)
        {
            var action = GetAction(direction);
            if (action == TargetExist.Ask)
            {
                await _askLock.WaitAsync();
                try
                {
                    action = GetAction(direction);
                    if (action == TargetExist.Ask)
                    {
                        var answer = await OnContextAsync(() => Rush.GuiHelperImplementation.AskFileExistAction(
                            new RushFileInfo { Name = Rush.GetPathLastPart(item.SourceName), Size = source.Size, LastWriteTime = source.LastWriteTime },
                            new RushFileInfo { Name = target.Name, Size = target.Size, LastWriteTime = target.LastWriteTime }));
                        action = answer.TaskExist;
                        if (answer.Always)
                        {
                            SetAction(direction, answer.TaskExist);
                        }
                        skipReason(Options.Lang[L.USER_CHOOSE_SKIP]);
                        return action;
                    }
                }
                finally
                {
                    _askLock.Release();
                }
            }
            if (action == TargetExist.Setting)
            {
                var site = direction == TargetType.ANOTHER_TO_THIS ? item.SourceServer : item.TargetServer;
                var rule = (site.OverwriteGlobalFileExistRules ? site.TargetExistRules : Options.Setting.TransferRules)[(int)direction];
                action = target.Size < source.Size ? rule.TargetIsSmaller : target.Size == source.Size ? rule.TargetIsSame : rule.TargetIsLarger;
            }
            if (action == TargetExist.UntilDateIsSame)
            {
                action = target.LastWriteTime == source.LastWriteTime ? TargetExist.Skip : TargetExist.Overwrite;
            }
            skipReason(Options.Lang[target.Size == source.Size ? L.SIZE_EQUAL_SKIP : L.SKIP_BY_FILE_EXIST_RULE]);
            return action;
        }

        /// <summary>
        /// Adds to the direction's counters: downloads to Local_Server_*, uploads to
        /// Server_Local_*, as the status bar labels them.
        /// </summary>
        private void Count(TargetType direction, long bytes, int files)
        {
            lock (_counterLock)
            {
                if (direction == TargetType.ANOTHER_TO_THIS)
                {
                    Local_Server_Size += bytes;
                    Local_Server_File += files;
                }
                else if (direction == TargetType.THIS_TO_ANOTHER)
                {
                    Server_Local_Size += bytes;
                    Server_Local_File += files;
                }
                else
                {
                    Server_Server_Size += bytes;
                    Server_Server_File += files;
                }
            }
        }

        private TargetExist GetAction(TargetType direction)
        {
            return direction == TargetType.ANOTHER_TO_THIS ? ServerToLocalAction : direction == TargetType.THIS_TO_ANOTHER ? LocalToServerAction : ServerToServerAction;
        }

        private void SetAction(TargetType direction, TargetExist action)
        {
            if (direction == TargetType.ANOTHER_TO_THIS)
            {
                ServerToLocalAction = action;
            }
            else if (direction == TargetType.THIS_TO_ANOTHER)
            {
                LocalToServerAction = action;
            }
            else
            {
                ServerToServerAction = action;
            }
        }

        /// <summary>
        /// Reads the source and writes the target in the clients' step order, from
        /// item.Transfered, within the direction's speed limit.
        /// </summary>
        private async Task Copy(TransferItem item, AbstractClient src, AbstractClient dst, TargetType direction, CancellationToken stop)
        {
            int kb = Math.Min(Math.Max(Options.Setting.DefaultTransferBuffer, Options.Setting.MinimumTransferBuffer), Options.Setting.MaxTransferBuffer);
            var buffer = new byte[Math.Max(kb, 1) * 1024];
            long limit = 1024L * (direction == TargetType.ANOTHER_TO_THIS ? Options.Setting.ServerToLocalSpeedLimit
                : direction == TargetType.THIS_TO_ANOTHER ? Options.Setting.LocalToServerSpeedLimit : Options.Setting.ServerToServerSpeedLimit);
            var watch = Stopwatch.StartNew();
            Stream input = await src.OnDownloadStart(item);
            Stream output = null;
            try
            {
                output = await dst.OnUploadStart(item);
                long part = dst.GetUploadContinueSize(item);
                long inPart = 0;
                while (true)
                {
                    int want = part > 0 ? (int)Math.Min(buffer.Length, part - inPart) : buffer.Length;
                    int read = await input.ReadAsync(buffer, 0, want, stop);
                    if (read == 0)
                    {
                        break;
                    }
                    await output.WriteAsync(buffer, 0, read, stop);
                    item.Transfered += read;
                    item.RealTransfered += read;
                    Count(direction, read, 0);
                    item.Percent = item.Size > 0 ? (float)item.Transfered / item.Size : 1;
                    item.Speed = item.RealTransfered / Math.Max(watch.Elapsed.TotalSeconds, 0.001);
                    inPart += read;
                    if (part > 0 && inPart == part && item.Transfered < item.Size)
                    {
                        output.Close();
                        output = await dst.OnUploadContinue(item);
                        inPart = 0;
                    }
                    if (limit > 0 && item.RealTransfered * 1000 / limit > watch.ElapsedMilliseconds)
                    {
                        await Task.Delay((int)(item.RealTransfered * 1000 / limit - watch.ElapsedMilliseconds), stop);
                    }
                }
                await src.OnCloseStream(input, false);
                await src.OnDownloadFinish(item);
                await dst.OnCloseStream(output, true);
                await dst.OnUploadFinish(item);
            }
            finally
            {
                input.Dispose();
                output?.Dispose();
            }
        }

        /// <summary>
        /// Moves a finished item from the queue to its list, relists the panes that show its
        /// target folder, and goes on with the queue.
        /// </summary>
        private void Finish(TransferItem item, TransferState state, string message)
        {
            OnContext(() =>
            {
                _running.Remove(item);
                _queue.Remove(item);
                item.TransferState = state;
                item.Message = message;
                (state == TransferState.Succeed ? _successful : state == TransferState.Skipped ? _skipped : _failed).Add(item);
                if (state == TransferState.Succeed)
                {
                    Rush.GuiHelperImplementation?.ResetFileList(Rush.GetPathPrefix(item.TargetName), item.TargetServer);
                }
                Pump();
            });
        }

        /// <summary>
        /// Relists the panes that show a folder above a folder just created, where it may now
        /// appear.
        /// </summary>
        private void RelistAbove(string dir, Server server)
        {
            OnContext(() =>
            {
                for (dir = Rush.GetPathPrefix(dir); dir != ""; dir = Rush.GetPathPrefix(dir))
                {
                    Rush.GuiHelperImplementation?.ResetFileList(dir, server);
                }
            });
        }

        private void QueueChanged()
        {
            OnPropertyChanged(nameof(HasQueueItem));
            Rush.MainWindowHelperImplementation?.ResetQueueState();
        }

        /// <summary>
        /// Runs the action on the context, after the ones asked for before it, or at once where
        /// there is no context or this is its thread.
        /// </summary>
        private void OnContext(Action action)
        {
            _context = _context ?? SynchronizationContext.Current;
            lock (_pending)
            {
                _pending.Enqueue(action);
            }
            if (_context == null || SynchronizationContext.Current == _context)
            {
                RunPending();
            }
            else
            {
                _context.Post(_ => RunPending(), null);
            }
        }

        private void RunPending()
        {
            lock (_lock)
            {
                while (true)
                {
                    Action action;
                    lock (_pending)
                    {
                        if (_pending.Count == 0)
                        {
                            return;
                        }
                        action = _pending.Dequeue();
                    }
                    action();
                }
            }
        }

        private Task<T> OnContextAsync<T>(Func<Task<T>> f)
        {
            if (_context == null || SynchronizationContext.Current == _context)
            {
                return f();
            }
            var result = new TaskCompletionSource<T>();
            _context.Post(async _ =>
            {
                try
                {
                    result.SetResult(await f());
                }
                catch (Exception e)
                {
                    result.SetException(e);
                }
            }, null);
            return result.Task;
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
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
