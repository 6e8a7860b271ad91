using System;

namespace FTPRushCore.Protocol.OneDrive.Response
{
    /// <summary>
    /// A new upload session: the address its fragments are PUT to, without a token, and until when.
    /// </summary>
    public class UploadSessionResponse
    {
        public string uploadUrl { get; set; }
        public DateTime expirationDateTime { get; set; }
    }
}
