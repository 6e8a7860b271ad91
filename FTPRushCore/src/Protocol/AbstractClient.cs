using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FTPRushCore.Models;
using FTPRushCore.Settings;

namespace FTPRushCore.Protocol
{
    /// <summary>
    /// A connection to the local disk or a server. The services derive from it and run each library
    /// call through WaitTask, which gives up on Cancel() (RushCancelException) or after the
    /// connection time-out (TimeoutException).
    ///
    /// A transfer copies a file in these steps. Download: GetDownloadFileInfo, OnDownloadStart (from
    /// item.Transfered), read, OnCloseStream(stream, false), OnDownloadFinish. Upload:
    /// GetUploadFileInfo, OnUploadStart, write (when GetUploadContinueSize gives N above 0, after each
    /// N bytes with bytes left: close the stream and take the one OnUploadContinue returns),
    /// OnCloseStream(stream, true), OnUploadFinish.
    /// </summary>
    public abstract class AbstractClient
    {
        private CancellationTokenSource _cancel = new CancellationTokenSource();

        protected string _username;
        protected long _diskSize;
        protected long _availableSize;

        /// <summary>
        /// Raised with false when the connection is closed or lost.
        /// </summary>
        public event EventHandler<bool> ConnectionStateChanged;

        public Server Server { get; protected set; }

        /// <summary>
        /// The folder the server starts in, ending with "/".
        /// </summary>
        public string WorkingDir { get; set; } = "/";

        /// <summary>
        /// Account details that RefreshUserInfo fills for services that have them.
        /// </summary>
        public string UserName => _username;
        public long DiskSize => _diskSize;
        public long AvailableSize => _availableSize;

        public virtual Task Login(Server serverItem)
        {
            Server = serverItem;
            return Task.CompletedTask;
        }

        public virtual Task Close()
        {
            FireConnectionStateChanged(false);
            return Task.CompletedTask;
        }

        public virtual bool IsConnected()
        {
            return Server != null;
        }

        /// <summary>
        /// Makes the library calls that are running, through WaitTask, give up with
        /// RushCancelException. Later calls run normally.
        /// </summary>
        public void Cancel()
        {
            Interlocked.Exchange(ref _cancel, new CancellationTokenSource()).Cancel();
        }

        /// <summary>
        /// Throws RushDirectoryNotFoundException when the folder does not exist.
        /// </summary>
        public abstract Task<List<RushFileInfo>> ListDir(string dir);

        public virtual async Task<bool> DirectoryExist(string remotePath)
        {
            try
            {
                await ListDir(remotePath);
                return true;
            }
            catch (RushDirectoryNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the folder and any missing parents.
        /// </summary>
        public abstract Task CreateDirectory(string dirname);

        public abstract Task DeleteFile(string filename, bool permanent = false);

        /// <summary>
        /// Deletes the folder with everything in it. Links to folders are deleted as links, not
        /// followed.
        /// </summary>
        public virtual async Task DeleteDir(string dirname, bool permanent = false)
        {
            var dir = dirname.TrimEnd('/', '\\') + "/";
            foreach (var item in await ListDir(dir))
            {
                if (item.Dir && item.ImageType != ImageType.DirShortCut)
                {
                    await DeleteDir(dir + item.Name + "/", permanent);
                }
                else
                {
                    await DeleteFile(dir + item.Name, permanent);
                }
            }
            await Delete_Empty_Dir(dirname, permanent);
        }

        protected virtual Task Delete_Empty_Dir(string dirname, bool permanent = false)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Renames or moves a file or a folder.
        /// </summary>
        public abstract Task RenameFile(string oldname, string newname);

        /// <summary>
        /// -1 when the file does not exist or its size is unknown.
        /// </summary>
        protected abstract Task<long> GetServerFileSize(string filename);

        protected virtual Task<DateTime> GetServerFileTime(string filename)
        {
            return Task.FromResult(DateTime.MinValue);
        }

        /// <summary>
        /// False when the service cannot set times.
        /// </summary>
        public virtual Task<bool> SetServerFileTime(string filename, DateTime time)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// The source file's name, size (-1 when missing) and time.
        /// </summary>
        public virtual Task<TransferFileInfo> GetDownloadFileInfo(string filename)
        {
            return GetFileInfo(filename);
        }

        /// <summary>
        /// The target file's name, size (-1 when missing) and time; Size is the resume offset.
        /// </summary>
        public virtual Task<TransferFileInfo> GetUploadFileInfo(string filename)
        {
            return GetFileInfo(filename);
        }

        /// <summary>
        /// The target's info for services that cannot append to an existing file: resuming it
        /// means starting again.
        /// </summary>
        protected async Task<TransferFileInfo> GetUploadFileInfo_NoAppend(string filename)
        {
            var info = await GetFileInfo(filename);
            info.NoAppend = true;
            return info;
        }

        private async Task<TransferFileInfo> GetFileInfo(string filename)
        {
            var info = new TransferFileInfo { Name = Rush.GetPathLastPart(filename), Size = await GetServerFileSize(filename) };
            if (info.Size >= 0)
            {
                try
                {
                    info.LastWriteTime = await GetServerFileTime(filename);
                }
                catch (Exception e) when (!(e is RushCancelException))
                {
                    // A server without file times still transfers; the time stays unknown.
                }
            }
            return info;
        }

        /// <summary>
        /// Opens the source file for reading from transferItem.Transfered.
        /// </summary>
        public abstract Task<Stream> OnDownloadStart(TransferItem transferItem);

        public virtual Task OnDownloadFinish(TransferItem transferItem)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens the target file for writing; with transferItem.Transfered above 0 it appends.
        /// </summary>
        public abstract Task<Stream> OnUploadStart(TransferItem transferItem);

        /// <summary>
        /// The stream for the next part of a chunked upload (see GetUploadContinueSize).
        /// </summary>
        public virtual Task<Stream> OnUploadContinue(TransferItem transferItem)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Bytes to write before OnUploadContinue is called; 0 sends the whole file at once.
        /// </summary>
        public virtual long GetUploadContinueSize(TransferItem transferItem)
        {
            return 0;
        }

        public virtual Task OnUploadFinish(TransferItem transferItem)
        {
            return Task.CompletedTask;
        }

        public virtual Task OnCloseStream(Stream stream, bool bUpload)
        {
            stream.Dispose();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Fills UserName, DiskSize and AvailableSize where the service knows them.
        /// </summary>
        public virtual Task RefreshUserInfo()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Logs under the server's name. Without args the text is logged as it is, so braces in a
        /// server reply are kept.
        /// </summary>
        protected void Log(LogLevel level, string format, params object[] args)
        {
            var from = Server == null || Server.Local.IsSameServer(Server) ? LogFrom.Local.ToString() : Server.DisplayText;
            Rush.Log(from, level, args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        protected Task WaitTask(Func<Task> f, int timeout = 0)
        {
            return WaitTask(async () =>
            {
                await f();
                return true;
            }, timeout);
        }

        /// <summary>
        /// Runs f on the thread pool and waits for it, for at most timeout milliseconds (0: the
        /// connection time-out of the options, -1: no limit). Throws RushCancelException when
        /// Cancel() is called meanwhile, TimeoutException when the time runs out, and f's own
        /// exception as it is.
        /// </summary>
        protected async Task<T> WaitTask<T>(Func<Task<T>> f, int timeout = 0)
        {
            var cancelToken = _cancel.Token;
            if (timeout == 0)
            {
                timeout = Options.Setting.ConnectionTimeOut > 0 ? Options.Setting.ConnectionTimeOut * 1000 : -1;
            }
            var task = Task.Run(f);
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(cancelToken))
            {
                if (await Task.WhenAny(task, Task.Delay(timeout, stop.Token)) != task)
                {
                    // The abandoned call's error is observed here so it is not raised later.
                    task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    if (cancelToken.IsCancellationRequested)
                    {
                        throw new RushCancelException();
                    }
                    throw new TimeoutException();
                }
                stop.Cancel();
            }
            return await task;
        }

        /// <summary>
        /// The user name and password for the server's login type: asked through Rush.AskPassWord,
        /// anonymous, or the site's own.
        /// </summary>
        protected async Task<Tuple<string, string>> GetLogin()
        {
            if (Server.LoginType == LoginType.Ask)
            {
                var result = await Rush.AskPassWord(Server);
                // A null user name or password means the prompt was dismissed, and it ends the
                // login as a cancel.
                if (result.Item1 == null || result.Item2 == null)
                {
                    throw new RushCancelException();
                }
                return result;
            }
            if (Server.LoginType == LoginType.Anonymous)
            {
                return Tuple.Create("anonymous", "anonymous");
            }
            return Tuple.Create(Server.Username, Server.Password);
        }

        /// <summary>
        /// True when the options bypass the proxy for local addresses and the server's host is on
        /// this machine or a private network.
        /// </summary>
        protected async Task<bool> ByPassLocalAddress()
        {
            if (!Options.Setting.ByPassLocalAddress || string.IsNullOrEmpty(Server?.Host))
            {
                return false;
            }
            IPAddress[] addresses;
            try
            {
                addresses = await Dns.GetHostAddressesAsync(Server.Host);
            }
            catch (SocketException)
            {
                return false;
            }
            return addresses.Length > 0 && addresses.All(IsLocalAddress);
        }

        private static bool IsLocalAddress(IPAddress address)
        {
            if (IPAddress.IsLoopback(address))
            {
                return true;
            }
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || (address.GetAddressBytes()[0] & 0xfe) == 0xfc;
            }
            var b = address.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }

        protected void FireConnectionStateChanged(bool connected)
        {
            ConnectionStateChanged?.Invoke(this, connected);
        }
    }
}
