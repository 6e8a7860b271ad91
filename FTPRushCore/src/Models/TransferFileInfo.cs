using System;

namespace FTPRushCore.Models
{
    /// <summary>
    /// What a client knows of one side of a transfer before it starts. Size is -1 when the file
    /// does not exist; for an upload with an open session it is the bytes already sent. NoAppend
    /// means the target cannot be resumed, only overwritten.
    /// </summary>
    public class TransferFileInfo
    {
        public string Name { get; set; }
        public long Size { get; set; } = -1;
        public DateTime LastWriteTime { get; set; }
        public bool NoAppend { get; set; }
    }
}
