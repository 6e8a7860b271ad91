using System;

namespace FTPRushCore.Models
{
    /// <summary>
    /// One entry of a local or server listing.
    /// </summary>
    public class RushFileInfo
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public bool Dir { get; set; }
        public DateTime LastWriteTime { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public ImageType ImageType { get; set; }
        public bool IsSelected { get; set; }
        public string MD5 { get; set; }

        /// <summary>
        /// The modification time as shown in the lists; empty when unknown, as for "..".
        /// </summary>
        public string Date => LastWriteTime == DateTime.MinValue ? string.Empty : LastWriteTime.ToString("yyyy-MM-dd HH:mm");
    }
}
