using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace FTPRushCore.Models
{
    /// <summary>
    /// One file or folder to transfer, from SourceName on SourceServer to TargetName on
    /// TargetServer (full paths; Server.Local for the local disk). Transfered is the resume offset
    /// and then the progress. Message holds why an item was skipped or failed. Progress changes are
    /// raised on the thread that makes them, which is the UI thread in the program.
    /// </summary>
    public class TransferItem : INotifyPropertyChanged
    {
        private TransferState _transferState;
        private long _size;
        private long _transfered;
        private double _speed;
        private float _percent;
        private string _message;

        public event PropertyChangedEventHandler PropertyChanged;

        public Server SourceServer { get; set; }
        public Server TargetServer { get; set; }
        public string SourceName { get; set; }
        public string TargetName { get; set; }
        public TransferType TransferType { get; set; }

        public TransferState TransferState
        {
            get { return _transferState; }
            set { Set(ref _transferState, value); }
        }

        public long Size
        {
            get { return _size; }
            set { Set(ref _size, value); }
        }

        public long Transfered
        {
            get { return _transfered; }
            set { Set(ref _transfered, value); }
        }

        /// <summary>
        /// Bytes moved in this run, without the resume offset.
        /// </summary>
        [JsonIgnore]
        public long RealTransfered { get; set; }

        /// <summary>
        /// Bytes per second.
        /// </summary>
        [JsonIgnore]
        public double Speed
        {
            get { return _speed; }
            set { Set(ref _speed, value); }
        }

        /// <summary>
        /// 0 to 1.
        /// </summary>
        public float Percent
        {
            get { return _percent; }
            set { Set(ref _percent, value); }
        }

        public string Message
        {
            get { return _message; }
            set { Set(ref _message, value); }
        }

        /// <summary>
        /// A pending web request that the upload steps hand on to each other.
        /// </summary>
        [JsonIgnore]
        public object ExtraData { get; set; }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (!Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
