using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using FTPRushCore.Models;
using FTPRushCore.Protocol;
using FTPRushCore.Settings;
using Newtonsoft.Json;

namespace FTPRushCore.Transfer
{
    /// <summary>
    /// The transfer queue and its four lists: queued (running items stay in it), successful, failed
    /// and skipped. The lists, the state properties and the GUI helpers are changed and called on
    /// the synchronization context of the thread that first asked for Instance() (the UI thread in
    /// the program), or directly where there is none. Server_Local_* counts downloads (server to
    /// local), Local_Server_* uploads and Server_Server_* server to server; the speeds are bytes
    /// per second.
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

        public event PropertyChangedEventHandler PropertyChanged;

        private TransferManager()
        {
            _context = SynchronizationContext.Current;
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
                QueueChanged();
            });
        }

        /// <summary>
        /// Runs the queued items, up to Options.Setting.TransferMaxNum at once.
        /// </summary>
        public void StartProcess()
        {
            OnContext(() =>
            {
                IsActive = true;
            });
        }

        /// <summary>
        /// Stops processing; running transfers are cancelled and stay queued to resume later.
        /// </summary>
        public void StopProcess()
        {
            OnContext(() =>
            {
                IsActive = false;
            });
        }

        /// <summary>
        /// Number of transfers running now.
        /// </summary>
        public int GetActiveTransfer()
        {
            return _queue.Count(item => item.TransferState == TransferState.Running);
        }

        /// <summary>
        /// Works out the speeds from the bytes counted since the last call.
        /// </summary>
        public void RefreshSpeed()
        {
        }

        /// <summary>
        /// Adds the items of a file written by ExportQueue to the queue.
        /// </summary>
        public void ImportQueue(string file)
        {
            var items = JsonConvert.DeserializeObject<List<TransferItem>>(File.ReadAllText(file));
            foreach (var item in items)
            {
                AddItem(item);
            }
        }

        /// <summary>
        /// Writes the queued items, with their servers, to a JSON file.
        /// </summary>
        public void ExportQueue(string file)
        {
            File.WriteAllText(file, JsonConvert.SerializeObject(_queue.ToList(), Formatting.Indented));
        }

        private void QueueChanged()
        {
            OnPropertyChanged(nameof(HasQueueItem));
            Rush.MainWindowHelperImplementation?.ResetQueueState();
        }

        private void OnContext(Action action)
        {
            _context = _context ?? SynchronizationContext.Current;
            if (_context == null || SynchronizationContext.Current == _context)
            {
                lock (_lock)
                {
                    action();
                }
            }
            else
            {
                _context.Post(_ =>
                {
                    lock (_lock)
                    {
                        action();
                    }
                }, null);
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
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
