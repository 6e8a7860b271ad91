using System.Collections.Generic;
using Newtonsoft.Json;

namespace FTPRushCore.Protocol.OneDrive.Response
{
    /// <summary>
    /// One page of a folder's children; NextLink, the next page's address, is null on the last.
    /// </summary>
    public class ParseChildrenResponse
    {
        [JsonProperty("value")]
        public List<ItemInfoResponse> Value { get; set; }
        [JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }
    }
}
