/*
 * Receives the reply of an upload-session start, whose session_id later requests reference.
 */
namespace FTPRushCore.Protocol.DropBox.Response
{
    public class SessionInfo
    {
        public string session_id
        { get; set; }
    }
}
