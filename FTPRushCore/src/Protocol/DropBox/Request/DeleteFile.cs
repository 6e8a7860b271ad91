namespace FTPRushCore.Protocol.DropBox.Request
{
    /// <summary>
    /// Arguments of delete_v2, for files and folders alike.
    /// </summary>
    public class DeleteFile
    {
        public DeleteFile(string path)
        {
            this.path = path;
        }

        public string path { get; set; }
    }
}
