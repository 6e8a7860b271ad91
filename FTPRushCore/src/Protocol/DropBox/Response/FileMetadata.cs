/*
 * Holds one file entry from a DropBox API JSON response, read with Newtonsoft.Json; property names
 * match the JSON keys, except tag, which is mapped from the ".tag" key.
 */
using Newtonsoft.Json;
using System;

namespace FTPRushCore.Protocol.DropBox.Response
{
    public class FileMetadata
    {
        [JsonProperty(PropertyName = ".tag")]
        public string tag { get; set; }
        public string name { get; set; }
        public string path_lower { get; set; }
        public string path_display { get; set; }
        public string id { get; set; }
        public DateTime client_modified { get; set; }
        public DateTime server_modified { get; set; }
        public string rev { get; set; }
        public long size { get; set; }
        public string is_downloadable { get; set; }
        public string content_hash { get; set; }
    }
}
