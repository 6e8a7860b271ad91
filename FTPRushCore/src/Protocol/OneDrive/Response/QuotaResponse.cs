using Newtonsoft.Json;

namespace FTPRushCore.Protocol.OneDrive.Response
{
    /// <summary>
    /// The drive's quota in bytes; context, an address, holds the account's e-mail escaped.
    /// </summary>
    public class QuotaResponse
    {
        [JsonProperty("@odata.context")]
        public string context { get; set; }
        public long total { get; set; }
        public long used { get; set; }
    }
}
