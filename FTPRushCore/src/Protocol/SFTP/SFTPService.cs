/*
 * Speaks SFTP by wrapping SSH.NET's SftpClient behind AbstractClient's members: Login builds and
 * connects the client, optionally through an HTTP or SOCKS5 proxy, and every other member works on
 * the single client it leaves in _sftp, so they must run after a successful Login. Each library
 * call is synchronous and goes through Call. A missing path surfaces as the library's
 * SftpPathNotFoundException and becomes RushDirectoryNotFoundException for listings and -1 for
 * sizes. Transfers open a library file stream and wrap it in BlockingStream, which reads by
 * sending session read requests from the resume offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace FTPRushCore.Protocol.SFTP
{
    /// <summary>
    /// SFTP on SSH.NET's SftpClient, with the site's user and password. Paths are the server's own,
    /// with "/" separators.
    /// </summary>
    [Protocol("SFTP - SSH File Transfer Protocol", ServerProtocol.SFTP)]
    public class SFTPService : AbstractClient
    {
        private SftpClient _sftp;

        /// <summary>
        /// Runs a blocking library call through WaitTask. Under Mono the library's asynchronous
        /// calls fail (connect) or wait for threads of the pool.
        /// </summary>
        private Task<T> Call<T>(Func<T> call)
        {
            // The library call runs synchronously inside the delegate handed to WaitTask, and its
            // result is wrapped in an already completed task; the overload below does the same for
            // calls with no result.
            return WaitTask(() => Task.FromResult(call()));
        }

        private Task Call(Action call)
        {
            return WaitTask(() =>
            {
                call();
                return Task.CompletedTask;
            });
        }

        public override async Task Login(Server serverItem)
        {
            await base.Login(serverItem);

            // GetLogin gives the user name first and the password second; a null password is sent
            // as an empty one.
            var login = await GetLogin();
            var username = login.Item1;
            var auth = new PasswordAuthenticationMethod(username, login.Item2 ?? "");
            // No proxy is used when ByPassLocalAddress reports true or when the site has none.
            var proxy = await ByPassLocalAddress() ? null : Server.GetProxy();
            ConnectionInfo info;
            if (proxy == null)
            {
                info = new ConnectionInfo(Server.Host, Server.Port, username, auth);
            }
            else
            {
                Log(LogLevel.Status, "{0} : {1}", Options.Lang[L.CONNECT_VIA_PROXY], proxy.Name);
                // Any proxy type other than HTTP is used as SOCKS5, as for FTP.
                info = new ConnectionInfo(Server.Host, Server.Port, username, proxy.Type == ProxyType.HTTP ? ProxyTypes.Http : ProxyTypes.Socks5,
                    proxy.Host, proxy.Port, proxy.Username, proxy.Password, auth);
            }
            // A time-out of zero or less leaves the library's default connect time-out in place.
            if (Options.Setting.ConnectionTimeOut > 0)
            {
                info.Timeout = TimeSpan.FromSeconds(Options.Setting.ConnectionTimeOut);
            }
            _sftp = new SftpClient(info);
            // Any error the library raises in the background reports the connection as lost.
            _sftp.ErrorOccurred += (sender, e) => FireConnectionStateChanged(false);
            try
            {
                await Call(() => _sftp.Connect());
            }
            catch
            {
                // Also stops a connect that is still running after a cancel or a time-out.
                _sftp.Dispose();
                throw;
            }
            // The library gives the working directory without a trailing slash; one is added
            // except for the root, so "/home/user" becomes "/home/user/" and "/" stays "/".
            WorkingDir = _sftp.WorkingDirectory == "/" ? "/" : _sftp.WorkingDirectory + "/";
        }

        public override bool IsConnected()
        {
            return _sftp != null && _sftp.IsConnected;
        }

        public override async Task Close()
        {
            await base.Close();
            // Before any Login _sftp is null, and only the base close runs.
            if (_sftp != null)
            {
                await Call(() => _sftp.Disconnect());
            }
        }

        public override async Task<List<RushFileInfo>> ListDir(string dir)
        {
            try
            {
                // Listing and filtering happen inside one Call, so the whole blocking enumeration
                // runs there; the "." and ".." entries are dropped.
                var entries = await Call(() => _sftp.ListDirectory(dir).Where(entry => entry.Name != "." && entry.Name != "..").ToList());
                var list = new List<RushFileInfo>();
                foreach (var entry in entries)
                {
                    var isDir = entry.IsDirectory;
                    var size = entry.Length;
                    // A link's own entry describes the link; GetAttributes follows it, so a link
                    // to a directory lists as a directory with size 0 and a link to a file gets
                    // the target's size. Each link costs one more round trip.
                    if (entry.IsSymbolicLink)
                    {
                        try
                        {
                            var target = await Call(() => _sftp.GetAttributes(entry.FullName));
                            isDir = target.IsDirectory;
                            size = target.Size;
                        }
                        catch (SftpPathNotFoundException)
                        {
                            // A link whose target is gone shows as a file shortcut.
                        }
                    }
                    list.Add(new RushFileInfo
                    {
                        Name = entry.Name,
                        Dir = isDir,
                        Size = isDir ? 0 : size,
                        LastWriteTime = entry.LastWriteTime,
                        LastAccessTime = entry.LastAccessTime,
                        ImageType = entry.IsSymbolicLink ? (isDir ? ImageType.DirShortCut : ImageType.FileShortCut) : ImageType.Normal
                    });
                }
                return list;
            }
            catch (SftpPathNotFoundException)
            {
                // A missing directory becomes the same exception LocalService throws.
                throw new RushDirectoryNotFoundException();
            }
        }

        public override async Task CreateDirectory(string dirname)
        {
            // Builds the path one segment at a time from the root and creates each missing level,
            // so "a/b/c" makes /a, /a/b and /a/b/c as needed. RemoveEmptyEntries drops leading,
            // trailing and doubled slashes, and the path built is always absolute.
            var path = "";
            foreach (var part in dirname.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                path += "/" + part;
                if (!await Call(() => _sftp.Exists(path)))
                {
                    await Call(() => _sftp.CreateDirectory(path));
                }
            }
        }

        public override Task DeleteFile(string filename, bool permanent = false)
        {
            return Call(() => _sftp.DeleteFile(filename));
        }

        protected override Task Delete_Empty_Dir(string dirname, bool permanent = false)
        {
            // A trailing slash, as directory paths such as WorkingDir carry, is trimmed before the
            // request.
            return Call(() => _sftp.DeleteDirectory(dirname.TrimEnd('/')));
        }

        public override Task RenameFile(string oldname, string newname)
        {
            return Call(() => _sftp.RenameFile(oldname, newname));
        }

        protected override async Task<long> GetServerFileSize(string filename)
        {
            try
            {
                return (await Call(() => _sftp.GetAttributes(filename))).Size;
            }
            catch (SftpPathNotFoundException)
            {
                // -1 for a missing file, as in LocalService.
                return -1;
            }
        }

        protected override async Task<DateTime> GetServerFileTime(string filename)
        {
            return (await Call(() => _sftp.GetAttributes(filename))).LastWriteTime;
        }

        public override async Task<bool> SetServerFileTime(string filename, DateTime time)
        {
            // The current attributes are read and written back whole with only the write time
            // changed, two round trips; failures surface as exceptions, so true is the only value
            // returned.
            var attributes = await Call(() => _sftp.GetAttributes(filename));
            attributes.LastWriteTime = time;
            await Call(() => _sftp.SetAttributes(filename, attributes));
            return true;
        }

        public override async Task<Stream> OnDownloadStart(TransferItem transferItem)
        {
            // The file is opened through the library, but reads go through BlockingStream from the
            // resume offset rather than by seeking this stream.
            var file = await Call(() => _sftp.Open(transferItem.SourceName, FileMode.Open, FileAccess.Read));
            return new BlockingStream(_sftp, file, transferItem.Transfered);
        }

        /// <summary>
        /// A resumed item is appended to the file, whose size is the resume offset; one with nothing
        /// sent yet overwrites it.
        /// </summary>
        public override async Task<Stream> OnUploadStart(TransferItem transferItem)
        {
            var file = await Call(() => _sftp.Open(transferItem.TargetName, transferItem.Transfered > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write));
            return new BlockingStream(_sftp, file, transferItem.Transfered);
        }
    
        /// <summary>
        /// A file of the server with blocking calls only: reads are the session's read requests,
        /// from the offset given, and writes are the file stream's own. Under Mono the file stream's
        /// asynchronous calls, and its reads, wait for the library through waits that hold a thread
        /// of the pool each, which slows a transfer to a crawl.
        /// </summary>
        private class BlockingStream : Stream
        {
            /// <summary>
            /// The client's non-public session object, whose RequestRead is invoked directly for
            /// each Read.
            /// </summary>
            private readonly object _session;
            private readonly MethodInfo _read;
            private readonly SftpFileStream _file;
            /// <summary>
            /// Offset of the next byte to read; it starts at the resume offset and moves only on
            /// Read.
            /// </summary>
            private long _position;

            public BlockingStream(SftpClient client, SftpFileStream file, long offset)
            {
                // The session and its RequestRead(handle, offset, length) overload are looked up
                // once here, so each Read costs one reflective invoke.
                _session = typeof(SftpClient).GetProperty("SftpSession", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
                _read = _session.GetType().GetMethod("RequestRead", new[] { typeof(byte[]), typeof(ulong), typeof(uint) });
                _file = file;
                _position = offset;
            }

            public override bool CanRead => _file.CanRead;
            /// <summary>
            /// Neither seeking nor Length is offered: the offset is fixed at construction and
            /// callers read strictly in order.
            /// </summary>
            public override bool CanSeek => false;
            public override bool CanWrite => _file.CanWrite;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => _position; set => throw new NotSupportedException(); }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // One read request for up to count bytes at _position; the reply may be shorter,
                // and its length, not count, moves the position: asking for 32768 at offset 0 and
                // getting 10000 leaves the position at 10000. A reply of zero bytes returns 0,
                // which under the Stream contract ends the file.
                var data = (byte[])_read.Invoke(_session, new object[] { _file.Handle, (ulong)_position, (uint)count });
                Array.Copy(data, 0, buffer, offset, data.Length);
                _position += data.Length;
                return data.Length;
            }

            public override void Flush() => _file.Flush();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            /// <summary>
            /// Writes go through the library's file stream, which keeps its own position; _position
            /// does not change on writing.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count) => _file.Write(buffer, offset, count);

            /// <summary>
            /// Only the library file stream is closed; the client and its session stay open for
            /// other calls.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _file.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
