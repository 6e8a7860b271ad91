namespace FTPRushCore.Protocol.DropBox.Request
{
    /// <summary>
    /// Arguments of download, sent in the Dropbox-API-Arg header.
    /// </summary>
    public class DownloadFile
    {
        public string path { get; set; }
    }
}
