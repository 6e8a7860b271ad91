using FTPRushCore.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace FTPRushCore.Scripts
{
    /// <summary>
    /// Script access to the local file panel that is active right now; each call looks it up again,
    /// so switching panels changes the target.
    /// </summary>
    public static class Local
    {
        /// <summary>
        /// Get currently local program dir
        /// </summary>
        /// <returns></returns>
        public static string CurrentDir()
        {
            // Read from the active view model at call time, not cached.
            return Rush.MainWindowHelperImplementation.GetActiveLocalFileViewModel().CurrentDir;
        }

        /// <summary>
        /// Get the list of local file and directories
        /// </summary>
        /// <returns></returns>
        public static ObservableCollection<RushFileInfo> FileList()
        {
            // Returns the panel's live collection, so changes to it show in the UI and later
            // refreshes change what the script holds.
            return Rush.MainWindowHelperImplementation.GetActiveLocalFileViewModel().Items;
        }

        /// <summary>
        /// Change dir to target dir (some dir's name can be '.' or '..')
        /// </summary>
        /// <param name="dir">the dir that will be change to</param>
        public async static Task ChangeDir(string dir)
        {
            // Relative names such as '.' and '..' are resolved by the view model.
            await Rush.MainWindowHelperImplementation.GetActiveLocalFileViewModel().ChangeDir(dir);
        }

        /// <summary>
        /// Delete a local file
        /// </summary>
        /// <param name="filename">The full path to the local file that will be delete</param>
        public async static Task DeleteFile(string filename)
        {
            // Completes when the view model's delete task completes; its errors reach the script
            // through the await.
            await Rush.MainWindowHelperImplementation.GetActiveLocalFileViewModel().DeleteFile(filename);
        }

        /// <summary>
        /// Delete a local dir
        /// </summary>
        /// <param name="dirname">the full path to the local dir that will be delete</param>
        public async static Task DeleteDir(string dirname)
        {
            await Rush.MainWindowHelperImplementation.GetActiveLocalFileViewModel().DeleteDir(dirname);
        }

        /// <summary>
        /// Rename local file.
        /// </summary>
        /// <param name="oldname">full path to local file that will be rename</param>
        /// <param name="newname">the new name</param>
        public async static Task RenameFile(string oldname, string newname)
        {
            await Rush.MainWindowHelperImplementation.GetActiveLocalFileViewModel().RenameFile(oldname, newname);
        }

        /// <summary>
        /// Rename a local dir
        /// </summary>
        /// <param name="oldname">the full path to local dir that will be rename</param>
        /// <param name="newname">the new name</param>
        public async static Task RenameDir(string oldname, string newname)
        {
            // Same call pattern as RenameFile, for directories.
            await Rush.MainWindowHelperImplementation.GetActiveLocalFileViewModel().RenameDir(oldname, newname);
        }

        /// <summary>
        /// Create a local dir
        /// </summary>
        /// <param name="dirname">the path to new local dir</param>
        public async static Task CreateDir(string dirname)
        {
            await Rush.MainWindowHelperImplementation.GetActiveLocalFileViewModel().CreateDirectory(dirname);
        }

        /// <summary>
        /// Opens a local file with the program the system assigns to it.
        /// </summary>
        public static void Open(string filename)
        {
            Rush.OpenFile(Rush.MainWindowHelperImplementation.GetActiveLocalFileViewModel().FormatFilePath(filename));
        }
        /// <summary>
        /// Uploads a local file to the remote pane's folder, or to remote (a full folder on the server).
        /// </summary>
        public static void UploadFile(string local, string remote = null)
        {
            Rush.MainWindowHelperImplementation.GetActiveLocalFileViewModel().TransferFile(local, Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel(), remote == null ? null : Rush.FormatDir(remote), false);
        }
        /// <summary>
        /// Queues a local file for the remote pane's folder, or for remote (a full folder on the server).
        /// </summary>
        public static void QueueUploadFile(string local, string remote = null)
        {
            Rush.MainWindowHelperImplementation.GetActiveLocalFileViewModel().TransferFile(local, Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel(), remote == null ? null : Rush.FormatDir(remote), true);
        }
        /// <summary>
        /// Uploads a local folder with everything in it, as UploadFile does.
        /// </summary>
        public async static Task UploadDir(string local, string remote = null)
        {
            List<string> ls = new List<string>();
            ls.Add(local);
            await Rush.MainWindowHelperImplementation.GetActiveLocalFileViewModel().TraverseDir(ls, Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel(), remote == null ? null : Rush.FormatDir(remote), false);
        }
        /// <summary>
        /// Queues a local folder with everything in it, as QueueUploadFile does.
        /// </summary>
        public async static Task QueueUploadDir(string local, string remote = null)
        {
            List<string> ls = new List<string>();
            ls.Add(local);
            await Rush.MainWindowHelperImplementation.GetActiveLocalFileViewModel().TraverseDir(ls, Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel(), remote == null ? null : Rush.FormatDir(remote), true);
        }
    }
}
