namespace FTPRushCore.Protocol.DropBox.Request
{
    /// <summary>
    /// An upload session and the offset the next bytes go to.
    /// </summary>
    public class UploadSessionCursor
    {
        public UploadSessionCursor(string sessionId, long offset)
        {
            session_id = sessionId;
            this.offset = offset;
        }

        public string session_id { get; set; }
        public long offset { get; set; }
    }
}
