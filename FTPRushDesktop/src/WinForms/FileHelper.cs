using System;
using System.Collections.Generic;
using System.IO;
using FTPRushCore;

namespace FTPRushDesktop.WinForms
{
    /// <summary>
    /// The platform file services on Linux. Folders need no access grant here, so the folder
    /// bookmarks are empty and members with empty bodies do nothing on this platform.
    /// </summary>
    public class FileHelper : IFileHelper
    {
        public string GetDefaultFolder()
        {
            return GetSettingFolder();
        }

        /// <summary>
        /// ~/.config/FTPRush/, created when missing; it ends with a slash so a file name can be
        /// appended.
        /// </summary>
        public string GetSettingFolder()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/.config/FTPRush/";
            Directory.CreateDirectory(folder);
            return folder;
        }

        public List<object> LoadDirBookMarks(bool init = false)
        {
            return new List<object>();
        }

        public void SaveDirBookMarks(List<object> bookMarks)
        {
        }

        public string ConvertBookMark(object bookMark)
        {
            return bookMark as string ?? string.Empty;
        }
    }
}
