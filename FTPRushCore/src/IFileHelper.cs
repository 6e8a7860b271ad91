using System.Collections.Generic;

namespace FTPRushCore
{
    /// <summary>
    /// Platform file services; the program's start sets one in Rush.FileHelper before
    /// Rush.Initialize.
    /// </summary>
    public interface IFileHelper
    {
        /// <summary>
        /// Folder of the settings, sites and log files; it ends with a separator so a file name
        /// can be appended.
        /// </summary>
        string GetDefaultFolder();
        string GetSettingFolder();
        /// <summary>
        /// Folders the user has granted access to, as platform objects.
        /// </summary>
        List<object> LoadDirBookMarks(bool init = false);
        void SaveDirBookMarks(List<object> bookMarks);
        /// <summary>
        /// The path of a folder returned by LoadDirBookMarks.
        /// </summary>
        string ConvertBookMark(object bookMark);
    }
}
