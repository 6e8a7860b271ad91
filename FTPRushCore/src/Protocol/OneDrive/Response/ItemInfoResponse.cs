using System;
using FTPRushCore.Protocol.OneDrive.Request;
using Newtonsoft.Json;

namespace FTPRushCore.Protocol.OneDrive.Response
{
    /// <summary>
    /// A drive item. Folder is null for files; DownloadUrl, set for files only, needs no token.
    /// </summary>
    public class ItemInfoResponse
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("size")]
        public long SizeInBytes { get; set; }
        [JsonProperty("lastModifiedDateTime")]
        public DateTime LastModifiedDateTime { get; set; }
        [JsonProperty("createdDateTime")]
        public DateTime CreatedDateTime { get; set; }
        [JsonProperty("folder")]
        public Folder Folder { get; set; }
        [JsonProperty("@microsoft.graph.downloadUrl")]
        public string DownloadUrl { get; set; }
    }
}
