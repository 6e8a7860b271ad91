using Newtonsoft.Json;

namespace FTPRushCore.Protocol.OneDrive.Request
{
    /// <summary>
    /// Body of a new folder POSTed to the parent's children; Behavior says what happens to an item
    /// of the same name.
    /// </summary>
    public class CreateFolderItem
    {
        public string name { get; set; }
        public Folder folder { get; set; }
        [JsonProperty("@microsoft.graph.conflictBehavior")]
        public string Behavior { get; set; }
    }
}
