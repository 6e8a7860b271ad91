namespace FTPRushCore.Protocol.DropBox.Request
{
    /// <summary>
    /// Arguments of upload_session/append_v2; the session stays open.
    /// </summary>
    public class UploadSessionAppend
    {
        public UploadSessionAppend(string sessionId, long offset)
        {
            cursor = new UploadSessionCursor(sessionId, offset);
        }

        public UploadSessionCursor cursor { get; set; }
        public bool close { get; set; }
    }
}
