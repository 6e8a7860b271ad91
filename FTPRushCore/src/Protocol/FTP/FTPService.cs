/*
 * Drives an FTP or FTPS server through a FluentFTP client: login with an optional HTTP or SOCKS5
 * proxy, listing, file and directory operations, transfer streams and server-to-server copies.
 * Login builds and configures the single client that every later method uses. Most public methods
 * first reconnect through CheckConnect, then wrap the library call in WaitTask with a fresh
 * cancellation token that is cancelled on timeout or user cancel. Remote paths of 240 characters
 * or more that contain a slash are handled another way: the working directory is changed one
 * segment at a time, the command acts on the last name, and the old directory is put back
 * afterwards. Transfers split this across calls: opening a long-path stream leaves the directory
 * changed and records the old one, and the matching finish method restores it after reading the
 * server's final reply.
 */
using FluentFTP;
using FluentFTP.Proxy;
using FTPRushCore.Cache;
using FTPRushCore.Settings;
using FTPRushCore.Models;
using FTPRushCore.Transfer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FTPRushCore.Protocol.FTP {
    /// <summary>
    /// Each instance owns one control connection. The long-path helpers change and restore that
    /// connection's working directory, so two overlapping calls on the same instance would see each
    /// other's directory changes.
    /// </summary>
    [Protocol("FTP - File Transfer Protocol", ServerProtocol.FTP)]
    public class FTPService : AbstractClient {
        /// <summary>
        /// Paths at or above this length that contain at least one '/' go through the
        /// segment-by-segment working-directory route instead of being sent whole in one command.
        /// </summary>
        private const int LongRemotePathLength = 240;
        /// <summary>
        /// Created in Login and used by every other member. It is null before Login, which
        /// IsConnected checks, while CheckConnect and the operations assume Login has run.
        /// </summary>
        private FtpClient _FTPCon;
        /// <summary>
        /// Holds the working directory saved when a long-path download stream was opened from
        /// inside the file's parent. OnDownloadFinish restores it and clears it, and it is null
        /// when nothing is pending.
        /// </summary>
        private string _pendingDownloadWorkingDir;
        /// <summary>
        /// Upload twin of _pendingDownloadWorkingDir, restored and cleared by OnUploadFinish.
        /// </summary>
        private string _pendingUploadWorkingDir;

        /// <summary>
        /// A 250-character path such as "/data/.../file.bin" qualifies. A 250-character bare name
        /// without '/' does not, since there is no parent directory to change into.
        /// </summary>
        private static bool ShouldUseLongRemotePathWorkaround(string path) {
            return !string.IsNullOrEmpty(path) && path.Length >= LongRemotePathLength && path.IndexOf('/') != -1;
        }

        /// <summary>
        /// 550 and 501 replies are both read as "no such directory or file" throughout this class;
        /// any other failure code is treated as a real error.
        /// </summary>
        private static bool IsDirectoryNotFound(FtpCommandException e) {
            return e.CompletionCode == "550" || e.CompletionCode == "501";
        }

        /// <summary>
        /// Empty or null becomes the root "/", and backslashes become slashes, so "dir\sub" turns
        /// into "dir/sub". Double slashes and dot segments are left as they are.
        /// </summary>
        private static string NormalizeRemotePath(string path) {
            if (string.IsNullOrEmpty(path)) {
                return "/";
            }
            return path.Replace("\\", "/");
        }

        /// <summary>
        /// Joins with exactly one slash at the joint and, for directories, adds a trailing slash:
        /// ("/pub", "docs", true) gives "/pub/docs/" and ("/pub/", "a.txt", false) gives
        /// "/pub/a.txt". An empty dir starts from "/".
        /// </summary>
        private static string CombineRemotePath(string dir, string name, bool directory) {
            dir = NormalizeRemotePath(dir);
            if (!dir.EndsWith("/")) {
                dir += "/";
            }
            var path = dir + name;
            if (directory && !path.EndsWith("/")) {
                path += "/";
            }
            return path;
        }

        /// <summary>
        /// Puts a path's parent into a form two paths can be compared by: slashes normalized and
        /// trailing ones dropped, with the root kept as "/" rather than an empty string.
        /// </summary>
        private static string NormalizeRemoteParentForCompare(string path) {
            var parent = NormalizeRemotePath(Rush.GetPathPrefix(path)).TrimEnd('/');
            if (!string.IsNullOrEmpty(parent)) {
                return parent;
            }
            return "/";
        }

        /// <summary>
        /// Maps the FTPListCommand setting to a listing mode: 1 forces LIST, 2 uses STAT, 3 forces
        /// NLST, and any other value, 0 included, leaves the choice to the library.
        /// </summary>
        private FtpListOption GetFtpListOption() {
            var ftpListOption = FtpListOption.Auto;

            if (Options.Setting.FTPListCommand == 1) {
                ftpListOption = FtpListOption.ForceList;
            } else if (Options.Setting.FTPListCommand == 2) {
                ftpListOption = FtpListOption.UseStat;
            } else if (Options.Setting.FTPListCommand == 3) {
                ftpListOption = FtpListOption.ForceNameList;
            }
            return ftpListOption;
        }

        /// <summary>
        /// Moves into dir with one CWD per segment so no single command carries the full long path;
        /// for example, "/a/./b/" becomes CWD "/", CWD "a", CWD "b". Empty paths and "." leave the
        /// directory unchanged, and ".." segments are sent as they are. A failure partway leaves
        /// the connection in an intermediate directory, which is why callers restore the old
        /// directory in a finally block.
        /// </summary>
        private async Task SetWorkingDirectoryBySegments(string dir, CancellationToken token) {
            dir = NormalizeRemotePath(dir);
            if (dir == "/") {
                await WaitTask(() => _FTPCon.SetWorkingDirectoryAsync("/", token));
                return;
            }

            // Trailing slashes are removed before the check, so both "./" and "." end the call
            // here.
            dir = dir.TrimEnd('/');
            if (string.IsNullOrEmpty(dir) || dir == ".") {
                return;
            }

            // An absolute path starts from the root, and a "./" prefix is dropped because the walk
            // already starts in the current directory.
            if (dir.StartsWith("/")) {
                await WaitTask(() => _FTPCon.SetWorkingDirectoryAsync("/", token));
                dir = dir.TrimStart('/');
            } else if (dir.StartsWith("./")) {
                dir = dir.Substring(2);
            }

            var segments = dir.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var pathPart in segments) {
                if (pathPart == ".") {
                    continue;
                }
                await WaitTask(() => _FTPCon.SetWorkingDirectoryAsync(pathPart, token));
            }
        }

        /// <summary>
        /// Errors are logged, not thrown, because this runs in finally blocks and must not replace
        /// the exception of the operation it follows. A null or empty saved directory means nothing
        /// is done.
        /// </summary>
        private async Task RestoreWorkingDirectory(string workingDir, CancellationToken token) {
            try {
                if (!string.IsNullOrEmpty(workingDir)) {
                    await SetWorkingDirectoryBySegments(workingDir, token);
                }
            }
            catch (Exception e) {
                Log(LogLevel.Error, e.Message);
            }
        }

        /// <summary>
        /// Lists dir by first changing into it, then restores the previous directory whatever the
        /// outcome.
        /// </summary>
        private async Task<FtpListItem[]> GetListingFromWorkingDirectory(string dir, FtpListOption ftpListOption, CancellationToken token) {
            dir = NormalizeRemotePath(dir);
            var oldWorkingDir = await WaitTask(() => _FTPCon.GetWorkingDirectoryAsync(token));
            try {
                await SetWorkingDirectoryBySegments(dir, token);
                // NoPath makes the library send the listing command without the long path
                // argument, so the server lists the directory just entered.
                return await WaitTask(() => _FTPCon.GetListingAsync(dir, ftpListOption | FtpListOption.NoPath, token));
            }
            finally {
                await RestoreWorkingDirectory(oldWorkingDir, token);
            }
        }

        /// <summary>
        /// Long paths try the working-directory route first; a 550 or 501 there is final. Any other
        /// command error falls through to a plain listing after CheckConnect reopens the connection
        /// if it dropped. The plain listing, on a command error, retries the working-directory
        /// route. If that retry also fails, a not-found reply wins; otherwise the first error is
        /// reported. Exceptions other than command errors pass straight through.
        /// </summary>
        private async Task<FtpListItem[]> GetListingWithLongPathSupport(string dir, FtpListOption ftpListOption, CancellationToken token) {
            dir = NormalizeRemotePath(dir);
            if (ShouldUseLongRemotePathWorkaround(dir)) {
                try {
                    return await GetListingFromWorkingDirectory(dir, ftpListOption, token);
                }
                catch (FtpCommandException e) {
                    if (IsDirectoryNotFound(e)) {
                        throw;
                    }
                }

                await CheckConnect();
            }

            try {
                return await WaitTask(() => _FTPCon.GetListingAsync(dir, ftpListOption, token));
            }
            catch (FtpCommandException e) {
                try {
                    return await GetListingFromWorkingDirectory(dir, ftpListOption, token);
                }
                catch (FtpCommandException fallbackEx) {
                    if (IsDirectoryNotFound(fallbackEx)) {
                        throw fallbackEx;
                    }
                    throw e;
                }
            }
        }

        /// <summary>
        /// Runs action with the last part of remotePath while the working directory is its parent,
        /// then restores the previous directory even when the action fails.
        /// </summary>
        private async Task RunInRemoteParentDirectory(string remotePath, CancellationToken token, Func<string, Task> action) {
            remotePath = NormalizeRemotePath(remotePath);
            var parentDir = Rush.GetPathPrefix(remotePath);
            var fileName = Rush.GetPathLastPart(remotePath);
            var oldWorkingDir = await WaitTask(() => _FTPCon.GetWorkingDirectoryAsync(token));
            try {
                await SetWorkingDirectoryBySegments(parentDir, token);
                await action(fileName);
            }
            finally {
                await RestoreWorkingDirectory(oldWorkingDir, token);
            }
        }

        /// <summary>
        /// Same as the overload above but hands back the action's result; the restore still runs
        /// before the value reaches the caller.
        /// </summary>
        private async Task<T> RunInRemoteParentDirectory<T>(string remotePath, CancellationToken token, Func<string, Task<T>> action) {
            remotePath = NormalizeRemotePath(remotePath);
            var parentDir = Rush.GetPathPrefix(remotePath);
            var fileName = Rush.GetPathLastPart(remotePath);
            var oldWorkingDir = await WaitTask(() => _FTPCon.GetWorkingDirectoryAsync(token));
            try {
                await SetWorkingDirectoryBySegments(parentDir, token);
                return await action(fileName);
            }
            finally {
                await RestoreWorkingDirectory(oldWorkingDir, token);
            }
        }

        /// <summary>
        /// Renames inside the parent directory with raw RNFR and RNTO, so neither command carries
        /// the long parent path. newName is a bare name, so the item stays in the same directory.
        /// RNTO is sent only after RNFR succeeds, and a failed reply to either becomes an
        /// FtpCommandException.
        /// </summary>
        private async Task RenameInRemoteParentDirectory(string oldPath, string newName, CancellationToken token) {
            oldPath = NormalizeRemotePath(oldPath);
            var parentDir = Rush.GetPathPrefix(oldPath);
            var oldFileName = Rush.GetPathLastPart(oldPath);
            var oldWorkingDir = await WaitTask(() => _FTPCon.GetWorkingDirectoryAsync(token));
            try {
                await SetWorkingDirectoryBySegments(parentDir, token);
                var reply = await WaitTask(() => _FTPCon.ExecuteAsync("RNFR " + oldFileName.GetFtpPath(), token));
                if (!reply.Success) {
                    throw new FtpCommandException(reply);
                }
                reply = await WaitTask(() => _FTPCon.ExecuteAsync("RNTO " + newName.GetFtpPath(), token));
                if (!reply.Success) {
                    throw new FtpCommandException(reply);
                }
            }
            finally {
                await RestoreWorkingDirectory(oldWorkingDir, token);
            }
        }

        /// <summary>
        /// For long paths the stream is opened from inside the parent directory, which must stay
        /// current until the server's closing reply. So the old directory is not restored here but
        /// stored for OnDownloadFinish; if opening fails, it is restored at once. restart is the
        /// byte offset to resume from.
        /// </summary>
        private async Task<Stream> OpenReadWithLongPathSupport(string remotePath, long restart, CancellationToken token) {
            remotePath = NormalizeRemotePath(remotePath);
            if (ShouldUseLongRemotePathWorkaround(remotePath)) {
                var oldWorkingDir = await WaitTask(() => _FTPCon.GetWorkingDirectoryAsync(token));
                try {
                    await SetWorkingDirectoryBySegments(Rush.GetPathPrefix(remotePath), token);
                    var stream = await WaitTask(() => _FTPCon.OpenReadAsync(Rush.GetPathLastPart(remotePath), FtpDataType.Binary, restart, false, token));
                    _pendingDownloadWorkingDir = oldWorkingDir;
                    return stream;
                }
                catch {
                    await RestoreWorkingDirectory(oldWorkingDir, token);
                    throw;
                }
            }

            return await WaitTask(() => _FTPCon.OpenReadAsync(remotePath, restart, token));
        }

        /// <summary>
        /// Upload counterpart of OpenReadWithLongPathSupport: append opens with APPE to continue a
        /// partial file, otherwise STOR writes the file anew, both in binary mode. The saved
        /// directory goes to _pendingUploadWorkingDir for OnUploadFinish.
        /// </summary>
        private async Task<Stream> OpenUploadWithLongPathSupport(string remotePath, bool append, CancellationToken token) {
            remotePath = NormalizeRemotePath(remotePath);
            if (ShouldUseLongRemotePathWorkaround(remotePath)) {
                var oldWorkingDir = await WaitTask(() => _FTPCon.GetWorkingDirectoryAsync(token));
                try {
                    await SetWorkingDirectoryBySegments(Rush.GetPathPrefix(remotePath), token);
                    var fileName = Rush.GetPathLastPart(remotePath);
                    Stream stream;
                    if (append) {
                        stream = await WaitTask(() => _FTPCon.OpenAppendAsync(fileName, FtpDataType.Binary, false, token));
                    }
                    else {
                        stream = await WaitTask(() => _FTPCon.OpenWriteAsync(fileName, FtpDataType.Binary, false, token));
                    }
                    _pendingUploadWorkingDir = oldWorkingDir;
                    return stream;
                }
                catch {
                    await RestoreWorkingDirectory(oldWorkingDir, token);
                    throw;
                }
            }

            if (append) {
                return await WaitTask(() => _FTPCon.OpenAppendAsync(remotePath, FtpDataType.Binary, false, token));
            }
            return await WaitTask(() => _FTPCon.OpenWriteAsync(remotePath, FtpDataType.Binary, false, token));
        }

        /// <summary>
        /// The field is cleared before the restore is tried, so a restore that fails (and is only
        /// logged) is not repeated by a later finish call, and a second call does nothing.
        /// </summary>
        private async Task RestorePendingWorkingDirectory(bool upload, CancellationToken token) {
            var pendingWorkingDir = upload ? _pendingUploadWorkingDir : _pendingDownloadWorkingDir;
            if (upload) {
                _pendingUploadWorkingDir = null;
            }
            else {
                _pendingDownloadWorkingDir = null;
            }

            if (!string.IsNullOrEmpty(pendingWorkingDir)) {
                await RestoreWorkingDirectory(pendingWorkingDir, token);
            }
        }

        /// <summary>
        /// Creates every missing level of a directory path one segment at a time. For "/a/b/c"
        /// where only "/a" exists, it sends CWD "/", CWD "a", then CWD "b", which fails with 550;
        /// it then sends MKD "b" and CWD "b", and does the same for "c". Root or empty input does
        /// nothing, and the previous working directory is restored afterwards.
        /// </summary>
        private async Task CreateDirectoryBySegments(string dirname, CancellationToken token) {
            dirname = NormalizeRemotePath(dirname).TrimEnd('/');
            if (string.IsNullOrEmpty(dirname) || dirname == "/") {
                return;
            }

            var oldWorkingDir = await WaitTask(() => _FTPCon.GetWorkingDirectoryAsync(token));
            try {
                if (dirname.StartsWith("/")) {
                    await WaitTask(() => _FTPCon.SetWorkingDirectoryAsync("/", token));
                    dirname = dirname.TrimStart('/');
                }
                var parts = dirname.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var pathPart in parts) {
                    try {
                        await WaitTask(() => _FTPCon.SetWorkingDirectoryAsync(pathPart, token));
                    }
                    catch (FtpCommandException e) {
                        // Only not-found replies lead to MKD; any other CWD error stops the walk
                        // and propagates.
                        if (!IsDirectoryNotFound(e)) {
                            throw;
                        }
                        await WaitTask(() => _FTPCon.CreateDirectoryAsync(pathPart, false, token));
                        await WaitTask(() => _FTPCon.SetWorkingDirectoryAsync(pathPart, token));
                    }
                }
            }
            finally {
                await RestoreWorkingDirectory(oldWorkingDir, token);
            }
        }

        /// <summary>
        /// True when every CWD along the path succeeds. A 550 or 501 at any segment gives false,
        /// and other errors propagate. The previous directory is restored in all cases.
        /// </summary>
        private async Task<bool> DirectoryExistsBySegments(string remotePath, CancellationToken token) {
            var oldWorkingDir = await WaitTask(() => _FTPCon.GetWorkingDirectoryAsync(token));
            try {
                try {
                    await SetWorkingDirectoryBySegments(remotePath, token);
                    return true;
                }
                catch (FtpCommandException e) {
                    if (IsDirectoryNotFound(e)) {
                        return false;
                    }
                    throw;
                }
            }
            finally {
                await RestoreWorkingDirectory(oldWorkingDir, token);
            }
        }

        /// <summary>
        /// Long paths are created level by level, parents included, by CreateDirectoryBySegments;
        /// other paths go to the library in one call.
        /// </summary>
        public override async Task CreateDirectory(string dirname) {
            await CheckConnect();
            var source = new CancellationTokenSource();
            try {
                if (ShouldUseLongRemotePathWorkaround(dirname)) {
                    await CreateDirectoryBySegments(dirname, source.Token);
                    return;
                }
                await WaitTask(() => _FTPCon.CreateDirectoryAsync(dirname, source.Token));
            }
            catch (RushCancelException) {
                source.Cancel();
                throw;
            }
            catch (TimeoutException) {
                source.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Long paths are deleted by bare name from inside the parent directory.
        /// </summary>
        public override async Task DeleteFile(string filename, bool permanent = false) {
            await CheckConnect();
            var source = new CancellationTokenSource();
            try {
                if (ShouldUseLongRemotePathWorkaround(filename)) {
                    await RunInRemoteParentDirectory(filename, source.Token, async name => {
                        await WaitTask(() => _FTPCon.DeleteFileAsync(name, source.Token));
                    });
                    return;
                }
                await WaitTask(() => _FTPCon.DeleteFileAsync(filename, source.Token));
            }
            catch (RushCancelException) {
                source.Cancel();
                throw;
            }
            catch (TimeoutException) {
                source.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Removes dirname, with long paths going through the parent directory as in DeleteFile.
        /// </summary>
        protected override async Task Delete_Empty_Dir(string dirname, bool permanent = false) {
            await CheckConnect();
            var source = new CancellationTokenSource();
            try {
                if (ShouldUseLongRemotePathWorkaround(dirname)) {
                    await RunInRemoteParentDirectory(dirname, source.Token, async name => {
                        await WaitTask(() => _FTPCon.DeleteDirectoryAsync(name, source.Token));
                    });
                    return;
                }
                await WaitTask(() => _FTPCon.DeleteDirectoryAsync(dirname, source.Token));
            }
            catch (RushCancelException) {
                source.Cancel();
                throw;
            }
            catch (TimeoutException) {
                source.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Lists dir into RushFileInfo items, leaving out "." and "..". Directories get size 0, and
        /// the last access time copies the modified time. For a link, the target kind is found by
        /// trying to list the link as a directory.
        /// </summary>
        public override async Task<List<RushFileInfo>> ListDir(string dir) {
            await CheckConnect();
            var list = new List<RushFileInfo>();

            var source = new CancellationTokenSource();
            try {
                var ftpListOption = GetFtpListOption();
                var arrayItems = await GetListingWithLongPathSupport(dir, ftpListOption, source.Token);
                foreach (var item in arrayItems) {
                    if (item.Name == "." || item.Name == "..") {
                        continue;
                    }
                    var fileInfo = new RushFileInfo() {
                        Name = item.Name,
                        LastWriteTime = item.Modified,
                        CreationTime = item.Created,
                        LastAccessTime = item.Modified,
                        Dir = item.Type == FtpFileSystemObjectType.Directory,
                        Size = item.Type == FtpFileSystemObjectType.Directory ? 0 : item.Size,
                    };
                    // A link that lists like a directory becomes a directory shortcut, and a 550
                    // or 501 marks it as a file shortcut. Any other error drops only that entry
                    // instead of failing the whole listing.
                    if (item.Type == FtpFileSystemObjectType.Link) {
                        try {
                            await GetListingWithLongPathSupport(CombineRemotePath(dir, item.Name, true), ftpListOption, source.Token);
                            fileInfo.Size = 0;
                            fileInfo.Dir = true;
                            fileInfo.ImageType = ImageType.DirShortCut;
                        }
                        catch (FtpCommandException e) {
                            if (e.CompletionCode == "550" || e.CompletionCode == "501") {
                                fileInfo.Dir = false;
                                fileInfo.ImageType = ImageType.FileShortCut;
                            }
                            else {
                                continue;
                            }
                        }
                        catch (Exception) {
                            continue;
                        }
                    }
                    list.Add(fileInfo);
                }
                return list;
            }
            catch (FtpCommandException e) {
                if (e.CompletionCode == "550" || e.CompletionCode == "501") {
                    throw new RushDirectoryNotFoundException();
                }
                throw e;
            }
            catch (RushCancelException) {
                source.Cancel();
                throw;
            }
            catch (TimeoutException) {
                source.Cancel();
                throw;
            }
            catch (Exception e2) {
                throw e2;
            }
        }

        /// <summary>
        /// Builds and opens the connection from the server entry: proxy, TLS mode, timeouts,
        /// parser, data mode, credentials and character set. It then records the starting working
        /// directory.
        /// </summary>
        public override async Task Login(Server serverItem) {
            await base.Login(serverItem);

            // When ByPassLocalAddress returns true, no proxy is used. Otherwise an HTTP proxy uses
            // the subclass below and any other proxy type uses SOCKS5, and ProxyOnData decides
            // whether data connections also go through it.
            if (!await ByPassLocalAddress()) {
                var proxy = Server.GetProxy();
                if (proxy == null) {
                    _FTPCon = new FtpClient();
                } else {
                    Log(LogLevel.Status, "{0} : {1}", Options.Lang[Settings.L.CONNECT_VIA_PROXY], proxy.Name);
                    var proxyInfo = new ProxyInfo();
                    proxyInfo.Host = proxy.Host;
                    proxyInfo.Port = proxy.Port;
                    proxyInfo.Credentials = new NetworkCredential(proxy.Username, proxy.Password);
                    if (proxy.Type == ProxyType.HTTP) {
                        _FTPCon = new FtpClientHttp11DataProxy(proxyInfo) { DataConnectionProxy = Options.Setting.ProxyOnData };
                    } else {
                        _FTPCon = new FtpClientSocks5Proxy(proxyInfo) { DataConnectionProxy = Options.Setting.ProxyOnData };
                    }
                }
            } else {
                _FTPCon = new FtpClient();
            }

            // None and Explicit map directly, and every other mode value falls to implicit TLS.
            if (Server.FTPEnryptMode == FTPEnryptMode.None) {
                _FTPCon.EncryptionMode = FtpEncryptionMode.None;
            } else if (Server.FTPEnryptMode == FTPEnryptMode.Explicit) {
                _FTPCon.EncryptionMode = FtpEncryptionMode.Explicit;
            } else {
                _FTPCon.EncryptionMode = FtpEncryptionMode.Implicit;
            }

            // Only TLS 1.0 to 1.2 are offered, and OnValidateCertificate decides on each server
            // certificate.
            _FTPCon.SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
            _FTPCon.ValidateCertificate += OnValidateCertificate;

            _FTPCon.OnLogEvent = OnFTPLogEvent;

            // The settings are in seconds and the library takes milliseconds, so 30 becomes 30000.
            _FTPCon.DataConnectionReadTimeout = Options.Setting.DataConnectionTimeOut * 1000;
            _FTPCon.ReadTimeout = Options.Setting.ConnectionTimeOut * 1000;
            _FTPCon.DataConnectionEncryption = Options.Setting.SSLOnData;

            // The parser setting is an integer cast straight to the library's parser enum, so its
            // values follow that enum's order.
            _FTPCon.ListingParser = (FtpParser)Options.Setting.FTPListParser;
            _FTPCon.Host = Server.Host;
            _FTPCon.Port = Server.Port;
            // 2 gives AutoActive, 1 gives AutoPassive, and any other value gives plain PASV.
            if (Options.Setting.FTPDataTransferMode == 2) {
                _FTPCon.DataConnectionType = FtpDataConnectionType.AutoActive;
            }else if (Options.Setting.FTPDataTransferMode == 1) {
                _FTPCon.DataConnectionType = FtpDataConnectionType.AutoPassive;
            } else {
                _FTPCon.DataConnectionType = FtpDataConnectionType.PASV;
            }

            var login = await GetLogin();
            _FTPCon.Credentials = new NetworkCredential(login.Item1, login.Item2);        

            FtpTrace.EnableTracing = false;
            var source = new CancellationTokenSource();
            try {
                // Charset 0 means UTF-8; any other value is a code page number for
                // Encoding.GetEncoding. UTF-8 is set before connecting and is replaced by the
                // system default afterwards if the server's feature list lacks UTF8.
                if (Options.Setting.FTPCharset == 0) {
                    _FTPCon.Encoding = Encoding.UTF8;
                }
                else {
                    _FTPCon.Encoding = Encoding.GetEncoding(Options.Setting.FTPCharset);
                }
                await WaitTask(() => _FTPCon.ConnectAsync(source.Token));
                if (Options.Setting.FTPCharset == 0) {
                    if (!_FTPCon.HasFeature(FtpCapability.UTF8)) {
                        _FTPCon.Encoding = Encoding.Default;
                    }
                }
                // WorkingDir keeps a trailing slash except at the root, so "/home/user" becomes
                // "/home/user/".
                WorkingDir = await WaitTask(() => _FTPCon.GetWorkingDirectoryAsync(source.Token));
                if (WorkingDir != "/") {
                    WorkingDir += "/";
                }
            }
            catch (RushCancelException) {
                source.Cancel();
                throw;
            }
            catch (TimeoutException) {
                source.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Turns library trace lines into the log's categories. Response lines lose the 9-character
        /// "Response:" label and Command lines lose the 8-character "Command:" label. Other lines
        /// are logged only at Info (without a 10-character "Status:" or "Warning:" label) or at
        /// Error (without the "Error:" label), and empty results are skipped. Lines at any other
        /// trace level are dropped.
        /// </summary>
        private void OnFTPLogEvent(FtpTraceLevel ftpTrace, string message) {
            if (message.StartsWith("Response:")) {
                int pos;  

                // A multi-line response is split on newlines and each line is logged alone:
                // "Response: 230-Hi\nResponse: 230 Done" gives the two entries "230-Hi" and "230
                // Done".
                pos = message.IndexOf("\n");
                while (pos != -1) {
                    string msg = message.Substring(0, pos);
                    if (msg.StartsWith("Response:")) {
                        msg = msg.Substring(9);
                    }
                    msg = msg.Trim();
                    Log(LogLevel.Response, msg);
                    message = message.Substring(pos + 1);
                    pos = message.IndexOf("\n");
                }
                if (message.StartsWith("Response:")) {
                    message = message.Substring(9);
                }
                message = message.Trim();
                Log(LogLevel.Response, message);
            } else {
                if (message.StartsWith("Command:")) {
                    message = message.Substring(8);
                    message = message.Trim();
                    Log(LogLevel.Command, message);
                } else {
                    if (ftpTrace == FtpTraceLevel.Info) {
                        if (message.StartsWith("Status:   ")) {
                            message = message.Substring(10);
                        }

                        if (message.StartsWith("Warning:  ")) {
                            message = message.Substring(10);
                        }

                        message = message.Trim();
                        if (message != string.Empty) {
                            Log(LogLevel.Status, message);
                        }
                    }
                    if (ftpTrace == FtpTraceLevel.Error) {
                        if (message.StartsWith("Error:    ")) {
                            message = message.Substring(10);
                        }

                        message = message.Trim();
                        if (message != string.Empty) {
                            Log(LogLevel.Error, message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Logs the negotiated protocol; values other than TLS 1.0, 1.1 and 1.2 log nothing.
        /// </summary>
        private void OnSslSuccess(FtpClient control, SslProtocols sslProtocols) {
            if (sslProtocols == SslProtocols.Tls) {
                Log(LogLevel.Status, "SSL {0}: TLS 1", Options.Lang[L.ENCRYPTION]);
            }
            else if (sslProtocols == SslProtocols.Tls12) {
                Log(LogLevel.Status, "SSL {0}: TLS 1.2", Options.Lang[L.ENCRYPTION]);
            }
            else if (sslProtocols == SslProtocols.Tls11) {
                Log(LogLevel.Status, "SSL {0}: TLS 1.1", Options.Lang[L.ENCRYPTION]);
            }
        }

        /// <summary>
        /// Logs the issuer and accepts the certificate only when the platform reports no policy
        /// error, so a self-signed or name-mismatched certificate fails the handshake.
        /// </summary>
        private void OnValidateCertificate(FtpClient control, FtpSslValidationEventArgs e) {
            Log(LogLevel.Status, "SSL Certificate Issuer: {0}", e.Certificate.Issuer);
            e.Accept = e.PolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// The parent-directory route is used only when a path is long and both paths have the same
        /// parent, compared exactly, case included. A long-path move between directories still goes
        /// to the library's rename with full paths.
        /// </summary>
        public override async Task RenameFile(string oldname, string newname) {
            await CheckConnect();
            var source = new CancellationTokenSource();
            try {
                if (ShouldUseLongRemotePathWorkaround(oldname) || ShouldUseLongRemotePathWorkaround(newname)) {
                    var oldParent = NormalizeRemoteParentForCompare(oldname);
                    var newParent = NormalizeRemoteParentForCompare(newname);
                    if (string.Equals(oldParent, newParent, StringComparison.Ordinal)) {
                        var newName = Rush.GetPathLastPart(newname);
                        await RenameInRemoteParentDirectory(oldname, newName, source.Token);
                        return;
                    }
                }
                await WaitTask(() => _FTPCon.RenameAsync(oldname, newname, source.Token));
            }
            catch (RushCancelException) {
                source.Cancel();
                throw;
            }
            catch (TimeoutException) {
                source.Cancel();
                throw;
            }
        }

        /// <summary>
        /// transferItem.Transfered is the resume offset: 0 starts at the beginning, and 4096 asks
        /// the server to start at byte 4096.
        /// </summary>
        public override async Task<Stream> OnDownloadStart(TransferItem transferItem) {
            await CheckConnect();
            var source = new CancellationTokenSource();
            try {
                return await OpenReadWithLongPathSupport(transferItem.SourceName, transferItem.Transfered, source.Token);
            }
            catch (RushCancelException) {
                source.Cancel();
                throw;
            }
            catch (TimeoutException) {
                source.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Reads the server's closing reply for the download, then puts back any directory saved by
        /// a long-path open, whether or not reading the reply worked. The base finish step runs
        /// only when the reply was read without an exception.
        /// </summary>
        public override async Task OnDownloadFinish(TransferItem transferItem) {
            var source = new CancellationTokenSource();
            try {
                await WaitTask(() => _FTPCon.GetReplyAsync(source.Token));
            }
            catch (RushCancelException) {
                source.Cancel();
                throw;
            }
            catch (TimeoutException) {
                source.Cancel();
                throw;
            }
            finally {
                await RestorePendingWorkingDirectory(false, source.Token);
            }
            await base.OnDownloadFinish(transferItem);
        }

        /// <summary>
        /// Upload counterpart, in the same order, restoring the directory saved by
        /// OpenUploadWithLongPathSupport.
        /// </summary>
        public override async Task OnUploadFinish(TransferItem transferItem) {
            var source = new CancellationTokenSource();
            try {
                await WaitTask(() => _FTPCon.GetReplyAsync(source.Token));
            }
            catch (RushCancelException) {
                source.Cancel();
                throw;
            }
            catch (TimeoutException) {
                source.Cancel();
                throw;
            }
            finally {
                await RestorePendingWorkingDirectory(true, source.Token);
            }
            await base.OnUploadFinish(transferItem);
        }

        /// <summary>
        /// Long paths ask for the size by bare name from inside the parent directory.
        /// </summary>
        protected override async Task<long> GetServerFileSize(string filename) {
            await CheckConnect();
            var source = new CancellationTokenSource();
            try {
                if (ShouldUseLongRemotePathWorkaround(filename)) {
                    return await RunInRemoteParentDirectory(filename, source.Token, async name => await WaitTask(() => _FTPCon.GetFileSizeAsync(name, source.Token)));
                }
                return await WaitTask(() => _FTPCon.GetFileSizeAsync(filename, source.Token));
            }
            catch (RushCancelException) {
                source.Cancel();
                throw;
            }
            catch (TimeoutException) {
                source.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Returns true whenever the library call completes; failures reach the caller as
        /// exceptions, not as false.
        /// </summary>
        public override async Task<bool> SetServerFileTime(string filename, DateTime time) {
            await CheckConnect();
            var source = new CancellationTokenSource();
            try {
                if (ShouldUseLongRemotePathWorkaround(filename)) {
                    return await RunInRemoteParentDirectory(filename, source.Token, async name => await WaitTask(async () => { await _FTPCon.SetModifiedTimeAsync(name, time, source.Token); return true; }));
                }
                return await WaitTask(async () => { await _FTPCon.SetModifiedTimeAsync(filename, time, source.Token); return true; });
            }
            catch (RushCancelException) {
                source.Cancel();
                throw;
            }
            catch (TimeoutException) {
                source.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Long paths read the modified time by bare name from inside the parent directory.
        /// </summary>
        protected override async Task<DateTime> GetServerFileTime(string filename) {
            await CheckConnect();
            var source = new CancellationTokenSource();
            try {
                if (ShouldUseLongRemotePathWorkaround(filename)) {
                    return await RunInRemoteParentDirectory(filename, source.Token, async name => await WaitTask(() => _FTPCon.GetModifiedTimeAsync(name, source.Token)));
                }
                return await WaitTask(() => _FTPCon.GetModifiedTimeAsync(filename, source.Token));
            }
            catch (RushCancelException) {
                source.Cancel();
                throw;
            }
            catch (TimeoutException) {
                source.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Any bytes already sent (Transfered &gt; 0) make this an append to the existing remote
        /// file; otherwise the file is written from the start.
        /// </summary>
        public override async Task<Stream> OnUploadStart(TransferItem transferItem) {
            await CheckConnect();
            var source = new CancellationTokenSource();
            try {
                return await OpenUploadWithLongPathSupport(transferItem.TargetName, transferItem.Transfered > 0, source.Token);
            }
            catch (RushCancelException) {
                source.Cancel();
                throw;
            }
            catch (TimeoutException) {
                source.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Reconnects with the settings made in Login when the control connection is down; the
        /// operations call it first.
        /// </summary>
        public async Task CheckConnect() {
            if (!_FTPCon.IsConnected) {
                var source = new CancellationTokenSource();
                try {
                    await WaitTask(() => _FTPCon.ConnectAsync(source.Token));
                }
                catch (RushCancelException) {
                    source.Cancel();
                    throw;
                }
                catch (TimeoutException) {
                    source.Cancel();
                    throw;
                }
            }
        }

        /// <summary>
        /// False before Login has created the client.
        /// </summary>
        public override bool IsConnected() {
            if (_FTPCon == null) {
                return false;
            }
            return _FTPCon.IsConnected;
        }

        /// <summary>
        /// Disconnects only when a client exists, without a cancellation token.
        /// </summary>
        public override async Task Close() {
            base.Close();
            if (_FTPCon != null) {
                await _FTPCon.DisconnectAsync(default(CancellationToken));
            }
        }

        /// <summary>
        /// Sends command exactly as given and discards the server's reply.
        /// </summary>
        public async Task Command(string command) {
            await CheckConnect();
            var source = new CancellationTokenSource();
            try {
                await WaitTask(() => _FTPCon.ExecuteAsync(command, source.Token));
            }
            catch (RushCancelException) {
                source.Cancel();
                throw;
            }
            catch (TimeoutException) {
                source.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Answers from the listing cache when it is enabled and holds entries. Otherwise it lists
        /// the path: a non-empty listing proves the directory exists and is cached, and a not-found
        /// error gives false. An empty listing is checked again with an explicit existence test,
        /// done segment by segment for long paths.
        /// </summary>
        public override async Task<bool> DirectoryExist(string remotePath) {
            List<RushFileInfo> list = null;
            if (Options.Setting.UseListCache) {
                list = DirectoryCache.Instance().GetCahceList(remotePath, Server);
            }
            if (list == null || list.Count == 0) {
                var source = new CancellationTokenSource();
                try {
                    list = await ListDir(remotePath);
                    if (list.Count == 0) {
                        if (ShouldUseLongRemotePathWorkaround(remotePath)) {
                            return await DirectoryExistsBySegments(remotePath, source.Token);
                        }
                        return await WaitTask(() => _FTPCon.DirectoryExistsAsync(remotePath, source.Token));
                    }
                    DirectoryCache.Instance().AddCacheList(remotePath, list, Server);
                }
                catch (RushDirectoryNotFoundException) {
                    return false;
                }
                catch (RushCancelException) {
                    source.Cancel();
                    throw;
                }
                catch (TimeoutException) {
                    source.Cancel();
                    throw;
                }
            }
            return true;
        }

        /// <summary>
        /// The server-to-server copy that FluentFTP 33.0.3's TransferFileAsync makes with the
        /// passive side on the target and RETR sent before STOR, so a target that takes the data
        /// connection at once (pyftpdlib) drops the data that comes first. Here the source listens,
        /// the target connects and is told to store before the source is told to send. Without SSL
        /// on FXP both sides send in clear (PROT C) for the copy. Progress is reported at the end.
        /// </summary>
        private async Task<FtpStatus> FXPCopyAsync(TransferItem transferItem, FtpClient target, FtpRemoteExists existRule, IProgress<FtpProgress> progress, CancellationToken token) {
            // clear holds the sides whose data channel would be encrypted (TLS plus data
            // encryption on) while SSL on FXP is off; only these are switched to PROT C and back
            // to PROT P.
            var clients = new[] { _FTPCon, target };
            var clear = clients.Where(c => !Options.Setting.SSLOnFXP && c.IsEncrypted && c.DataConnectionEncryption).ToList();
            try {
                foreach (var client in clients) {
                    // Binary type on both sides, so sizes and REST offsets count raw bytes.
                    CheckReply(await client.ExecuteAsync("TYPE I", token));
                }
                foreach (var client in clear) {
                    CheckReply(await client.ExecuteAsync("PROT C", token));
                }
                // The source answers PASV with six numbers h1,h2,h3,h4,p1,p2, and the regex copies
                // them into the target's PORT so the target connects to the source. For example,
                // p1=195 and p2=80 mean port 195*256+80 = 50000.
                var passive = CheckReply(await _FTPCon.ExecuteAsync("PASV", token));
                CheckReply(await target.ExecuteAsync("PORT " + Regex.Match(passive.Message, @"\d+,\d+,\d+,\d+,\d+,\d+").Value, token));
                // Resuming sends REST on the source with the bytes already copied, paired with
                // APPE on the target, so only the remaining part is added to the partial file.
                if (existRule == FtpRemoteExists.Append) {
                    CheckReply(await _FTPCon.ExecuteAsync("REST " + transferItem.Transfered, token));
                }
                CheckReply(await target.ExecuteAsync((existRule == FtpRemoteExists.Append ? "APPE " : "STOR ") + transferItem.TargetName.GetFtpPath(), token));
                CheckReply(await _FTPCon.ExecuteAsync("RETR " + transferItem.SourceName.GetFtpPath(), token));
                // Each side ends with its own completion reply; a failure on either throws and
                // skips the progress report.
                CheckReply(await _FTPCon.GetReplyAsync(token));
                CheckReply(await target.GetReplyAsync(token));
            }
            finally {
                // Every side switched to clear gets PROT P back, even after a failure, and those
                // replies are not checked.
                foreach (var client in clear) {
                    await client.ExecuteAsync("PROT P", token);
                }
            }
            // A single report at 100 percent with the full size, which FXPFile's handler turns
            // into byte counts.
            progress.Report(new FtpProgress(100, transferItem.Size, 0, TimeSpan.Zero, transferItem.SourceName, transferItem.TargetName, null));
            return FtpStatus.Success;
        }

        /// <summary>
        /// Throws FtpCommandException for a failed reply and otherwise returns it, so a call can be
        /// wrapped inline as in FXPCopyAsync.
        /// </summary>
        private static FtpReply CheckReply(FtpReply reply) {
            if (!reply.Success) {
                throw new FtpCommandException(reply);
            }
            return reply;
        }

        /// <summary>
        /// FluentFTP 33.0.3's HTTP proxy with the DataConnectionProxy switch that 33.0.3 lacks. The
        /// proxy opens the control connection and the passive data connections through these two
        /// overloads; with the switch off, those to another port than the server's go straight to
        /// the server.
        /// </summary>
        private class FtpClientHttp11DataProxy : FtpClientHttp11Proxy {
            /// <summary>
            /// True sends every connection through the proxy; false sends only the connection to
            /// the server's own port through it.
            /// </summary>
            public bool DataConnectionProxy { get; set; } = true;

            public FtpClientHttp11DataProxy(ProxyInfo proxy) : base(proxy) {
            }

            /// <summary>
            /// The sync and async overloads apply the same rule, so both connect paths route alike.
            /// </summary>
            protected override void Connect(FtpSocketStream stream, string host, int port, FtpIpVersion ipVersions) {
                if (DataConnectionProxy || port == Port) {
                    base.Connect(stream, host, port, ipVersions);
                } else {
                    stream.Connect(host, port, ipVersions);
                }
            }

            protected override Task ConnectAsync(FtpSocketStream stream, string host, int port, FtpIpVersion ipVersions, CancellationToken token) {
                return DataConnectionProxy || port == Port ? base.ConnectAsync(stream, host, port, ipVersions, token) : stream.ConnectAsync(host, port, ipVersions, token);
            }
        }

        /// <summary>
        /// Copies transferItem from this server to targetServer with FXP, keeping the item's
        /// counters and the transfer manager's server-to-server byte total current.
        /// </summary>
        public async Task<FtpStatus> FXPFile(TransferItem transferItem, FTPService targetServer) {
            long lastTransfered = 0;
            // Reports with negative progress are ignored. The manager's total grows by the change
            // since the previous report, so reports of 1000 and then 4000 bytes add 1000 and then
            // 3000.
            var progress = new Progress<FtpProgress>(x => {
                if (x.Progress >= 0) {
                    transferItem.Transfered = x.TransferredBytes;
                    transferItem.RealTransfered = x.TransferredBytes;
                    transferItem.Speed = x.TransferSpeed;
                    transferItem.Percent = (float)x.Progress / 100;
                    TransferManager.Instance().Server_Server_Size += x.TransferredBytes - lastTransfered;
                    lastTransfered = x.TransferredBytes;
                }
            });
            
            await targetServer.CheckConnect();
            var source = new CancellationTokenSource();
            try {
                FtpRemoteExists existRule;
                // A partial copy (Transfered > 0) resumes with REST plus APPE; otherwise the
                // target file is overwritten.
                if (transferItem.Transfered > 0) {
                    existRule = FtpRemoteExists.Append;
                } else {
                    existRule = FtpRemoteExists.Overwrite;
                }
                var status = await WaitTask(() => FXPCopyAsync(
                        transferItem, targetServer._FTPCon, existRule, progress, source.Token), -1);
                // On success the item is marked complete whatever the last progress report said.
                if (status == FtpStatus.Success) {
                    transferItem.Transfered = transferItem.Size;
                    transferItem.Percent = 1;
                }
                return status;
            }
            catch (RushCancelException) {
                source.Cancel();
                throw;
            }
            catch (TimeoutException) {
                source.Cancel();
                throw;
            }
        }
    }
}
