/*
 * Serves the local file system through the same AbstractClient members that the remote protocols
 * override, so listings and transfers treat the disk like a server. Most members do their work
 * synchronously with System.IO and hand back an already completed task; only the directory walk is
 * moved to the thread pool. Transfers open FileStreams with asynchronous I/O and an 81920-byte
 * buffer, positioned at the item's Transfered count, so a resumed item continues where it stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FTPRushCore.Models;

namespace FTPRushCore.Protocol
{
    /// <summary>
    /// The local disk as a client, for Server.Local; ProtocolHelper.CreateClient returns it. Paths
    /// are full local paths with "/" or "\" separators. On Windows "/" lists the drives. It has no
    /// [Protocol] tag, so the protocol lists leave it out.
    /// </summary>
    public class LocalService : AbstractClient
    {
        /// <summary>
        /// True only where the separator is a backslash and the path is exactly "/", which has no
        /// directory of its own there; on Unix "/" is a real directory and is listed normally.
        /// </summary>
        private static bool DriveList(string dir)
        {
            return Path.DirectorySeparatorChar == '\\' && dir == "/";
        }

        public override async Task Login(Server serverItem)
        {
            await base.Login(serverItem);
            // The working directory starts at the user's profile folder, passed through
            // Rush.FormatDir.
            WorkingDir = Rush.FormatDir(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        }

        public override Task<List<RushFileInfo>> ListDir(string dir)
        {
            if (DriveList(dir))
            {
                // Each drive name such as "C:\" loses its trailing backslash, giving "C:", and is
                // listed as a directory with no size or times.
                return Task.FromResult(DriveInfo.GetDrives().Select(d => new RushFileInfo { Name = d.Name.TrimEnd('\\'), Dir = true }).ToList());
            }
            // A missing directory throws RushDirectoryNotFoundException, the same type the SFTP
            // listing throws, so callers catch one type for both.
            var info = new DirectoryInfo(dir);
            if (!info.Exists)
            {
                throw new RushDirectoryNotFoundException();
            }
            // The existence check above runs before the task, so it throws straight from ListDir.
            // ToList inside the lambda makes the whole enumeration happen on the pool thread
            // rather than when the caller reads the list.
            return Task.Run(() => info.EnumerateFileSystemInfos().Select(entry =>
            {
                bool isDir = entry is DirectoryInfo;
                // Reparse points, such as symbolic links and junctions, are marked as shortcuts;
                // directories always get size 0.
                bool link = (entry.Attributes & FileAttributes.ReparsePoint) != 0;
                return new RushFileInfo
                {
                    Name = entry.Name,
                    Dir = isDir,
                    Size = isDir ? 0 : ((FileInfo)entry).Length,
                    LastWriteTime = entry.LastWriteTime,
                    CreationTime = entry.CreationTime,
                    LastAccessTime = entry.LastAccessTime,
                    ImageType = link ? (isDir ? ImageType.DirShortCut : ImageType.FileShortCut) : ImageType.Normal
                };
            }).ToList());
        }

        public override Task<bool> DirectoryExist(string remotePath)
        {
            // On Windows "/" counts as existing so the drive list can be browsed.
            return Task.FromResult(DriveList(remotePath) || Directory.Exists(remotePath));
        }

        public override Task CreateDirectory(string dirname)
        {
            Directory.CreateDirectory(dirname);
            return Task.CompletedTask;
        }

        public override Task DeleteFile(string filename, bool permanent = false)
        {
            // The explicit check is needed because File.Delete does nothing for a file that does
            // not exist.
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException(filename);
            }
            File.Delete(filename);
            return Task.CompletedTask;
        }

        protected override Task Delete_Empty_Dir(string dirname, bool permanent = false)
        {
            Directory.Delete(dirname);
            return Task.CompletedTask;
        }

        public override Task RenameFile(string oldname, string newname)
        {
            // Directories and files need different Move calls; any path that is not an existing
            // directory goes to File.Move, so a missing one surfaces File.Move's
            // FileNotFoundException.
            if (Directory.Exists(oldname))
            {
                Directory.Move(oldname, newname);
            }
            else
            {
                File.Move(oldname, newname);
            }
            return Task.CompletedTask;
        }

        protected override Task<long> GetServerFileSize(string filename)
        {
            var info = new FileInfo(filename);
            // -1 stands for a missing file, the same value the SFTP client returns for one.
            return Task.FromResult(info.Exists ? info.Length : -1);
        }

        protected override Task<DateTime> GetServerFileTime(string filename)
        {
            return Task.FromResult(File.GetLastWriteTime(filename));
        }

        public override Task<bool> SetServerFileTime(string filename, DateTime time)
        {
            File.SetLastWriteTime(filename, time);
            return Task.FromResult(true);
        }

        public override Task<Stream> OnDownloadStart(TransferItem transferItem)
        {
            // Other readers may share the file. Size is taken from the real length before seeking,
            // so an item resumed at 1000 bytes of a 5000-byte file reads the last 4000.
            var stream = new FileStream(transferItem.SourceName, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
            transferItem.Size = stream.Length;
            stream.Seek(transferItem.Transfered, SeekOrigin.Begin);
            return Task.FromResult<Stream>(stream);
        }

        /// <summary>
        /// A resumed file is cut to the resume offset, so it continues exactly there.
        /// </summary>
        public override Task<Stream> OnUploadStart(TransferItem transferItem)
        {
            // With nothing sent yet the target is created or emptied; otherwise OpenOrCreate keeps
            // its content and SetLength cuts it, e.g. a 1200-byte partial file resumed at 1000 is
            // cut to 1000. No other process may open the target while it is written.
            var stream = new FileStream(transferItem.TargetName, transferItem.Transfered > 0 ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
            stream.SetLength(transferItem.Transfered);
            stream.Seek(transferItem.Transfered, SeekOrigin.Begin);
            return Task.FromResult<Stream>(stream);
        }
    }
}
