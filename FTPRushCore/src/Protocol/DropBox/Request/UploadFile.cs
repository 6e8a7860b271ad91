namespace FTPRushCore.Protocol.DropBox.Request
{
    /// <summary>
    /// Arguments of upload, and the commit of an upload session: the file at path is replaced.
    /// </summary>
    public class UploadFile
    {
        public UploadFile(string path)
        {
            this.path = path;
        }

        public string path { get; set; }
        public string mode { get; set; } = "overwrite";
        public bool autorename { get; set; }
        public bool mute { get; set; }
    }
}
