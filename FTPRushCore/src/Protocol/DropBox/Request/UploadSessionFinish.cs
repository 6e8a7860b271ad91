namespace FTPRushCore.Protocol.DropBox.Request
{
    /// <summary>
    /// Arguments of upload_session/finish: the last bytes go at offset, then the file is put at
    /// path as an upload would put it.
    /// </summary>
    public class UploadSessionFinish
    {
        public UploadSessionFinish(string path, string sessionId, long offset)
        {
            cursor = new UploadSessionCursor(sessionId, offset);
            commit = new UploadFile(path);
        }

        public UploadSessionCursor cursor { get; set; }
        public UploadFile commit { get; set; }
    }
}
