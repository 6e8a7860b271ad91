namespace FTPRushCore.Protocol.DropBox.Request
{
    /// <summary>
    /// Arguments of upload_session/start; the session stays open for appends.
    /// </summary>
    public class UploadSessionStart
    {
        public bool close { get; set; }
    }
}
