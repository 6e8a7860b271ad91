using FTPRushCore.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace FTPRushCore.Scripts
{
    /// <summary>
    /// Script access to the remote file panel that is active right now, looked up again on every
    /// call.
    /// </summary>
    public static class Remote
    {
        /// <summary>
        /// Get the current dir in remote server
        /// </summary>
        /// <returns></returns>
        public static string CurrentDir()
        {
            // Path as the remote view model reports it, taken at call time.
            return Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel().CurrentDir;
        }

        /// <summary>
        /// Get the file list in the currentdir in remote server
        /// </summary>
        /// <returns></returns>
        public static ObservableCollection<RushFileInfo> FileList()
        {
            // Returns the panel's live collection, not a snapshot.
            return Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel().Items;
        }

        /// <summary>
        /// Get the server instance
        /// </summary>
        /// <returns></returns>
        public static Server Server()
        {
            // The Server of whichever remote panel is active, so it can differ between calls.
            return Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel().Server;
        }

        /// <summary>
        /// Change the remote server dir to target dir (some dir's name can be '.' or '..')
        /// </summary>
        /// <param name="dir">the remote server dir that will be change to</param>
        public async static Task ChangeDir(string dir)
        {
            // Relative names such as '.' and '..' are resolved by the view model.
            await Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel().ChangeDir(dir);
        }

        /// <summary>
        /// Create a dir in remote server
        /// </summary>
        /// <param name="dir">the path to a dir in the remote server</param>
        public async static Task CreateDir(string dir)
        {
            await Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel().CreateDirectory(dir);
        }

        /// <summary>
        /// Delete file in remote server
        /// </summary>
        /// <param name="filename">the full path to the file will be delete in remote server</param>
        public async static Task DeleteFile(string filename)
        {
            // Errors from the view model reach the script through the await.
            await Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel().DeleteFile(filename);
        }

        /// <summary>
        /// Delete dir in remote server
        /// </summary>
        /// <param name="filename">the full path to the dir will be delete in remote server</param>
        public async static Task DeleteDir(string filename)
        {
            // The parameter is named filename but takes a directory path.
            await Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel().DeleteDir(filename);
        }

        /// <summary>
        /// Rename file in remote server
        /// </summary>
        /// <param name="oldname">the full name to the file that will be rename</param>
        /// <param name="newname">the new name</param>
        public async static Task RenameFile(string oldname, string newname)
        {
            await Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel().RenameFile(oldname, newname);
        }

        /// <summary>
        /// Rename dir in remote server
        /// </summary>
        /// <param name="oldname">the full path to the dir that will be rename</param>
        /// <param name="newname">the new name</param>
        public async static Task RenameDir(string oldname, string newname)
        {
            await Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel().RenameDir(oldname, newname);
        }

        /// <summary>
        /// Downloads a server file to the local pane's folder, or to local (a full local folder).
        /// </summary>
        public static void DownloadFile(string remote, string local = null)
        {
            Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel().TransferFile(remote, Rush.MainWindowHelperImplementation.GetActiveLocalFileViewModel(), local == null ? null : Rush.FormatDir(local), false);
        }
        /// <summary>
        /// Queues a server file for the local pane's folder, or for local (a full local folder).
        /// </summary>
        public static void QueueDownloadFile(string remote, string local = null)
        {
            Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel().TransferFile(remote, Rush.MainWindowHelperImplementation.GetActiveLocalFileViewModel(), local == null ? null : Rush.FormatDir(local), true);
        }
        /// <summary>
        /// Downloads a server folder with everything in it, as DownloadFile does.
        /// </summary>
        public async static Task DownloadDir(string remote, string local = null)
        {
            List<string> ls = new List<string>();
            ls.Add(remote);
            await Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel().TraverseDir(ls, Rush.MainWindowHelperImplementation.GetActiveLocalFileViewModel(), local == null ? null : Rush.FormatDir(local), false);
        }

        /// <summary>
        /// Queues a server folder with everything in it, as QueueDownloadFile does.
        /// </summary>
        public async static Task QueueDownloadDir(string remote, string local = null)
        {
            List<string> ls = new List<string>();
            ls.Add(remote);
            await Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel().TraverseDir(ls, Rush.MainWindowHelperImplementation.GetActiveLocalFileViewModel(), local == null ? null : Rush.FormatDir(local), true);
        }
    }
}
