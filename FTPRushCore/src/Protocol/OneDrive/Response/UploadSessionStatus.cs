using System;
using System.Collections.Generic;

namespace FTPRushCore.Protocol.OneDrive.Response
{
    /// <summary>
    /// An upload session's state: the byte ranges it still expects ("N-") and until when it lasts.
    /// </summary>
    public class UploadSessionStatus
    {
        public DateTime expirationDateTime { get; set; }
        public List<string> nextExpectedRanges { get; set; }

        /// <summary>
        /// The bytes the server holds: the start of the first expected range. Throws
        /// FormatException when the reply has none.
        /// </summary>
        public long GetTransfered()
        {
            if (nextExpectedRanges == null || nextExpectedRanges.Count == 0)
            {
                throw new FormatException();
            }
            return long.Parse(nextExpectedRanges[0].Split('-')[0]);
        }
    }
}
