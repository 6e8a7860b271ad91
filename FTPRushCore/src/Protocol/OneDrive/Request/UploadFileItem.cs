using Newtonsoft.Json;

namespace FTPRushCore.Protocol.OneDrive.Request
{
    /// <summary>
    /// Body of createUploadSession: the file's name and what happens to an item of that name.
    /// </summary>
    public class UploadFileItem
    {
        public string name { get; set; }
        [JsonProperty("@microsoft.graph.conflictBehavior")]
        public string Behavior { get; set; }
    }
}
