namespace FTPRushCore.Protocol.OneDrive.Request
{
    /// <summary>
    /// Body of the PATCH that moves an item to parentReference.path ("/drive/root:/a/") under name.
    /// </summary>
    public class RenameRequest
    {
        public ParentReference parentReference { get; set; } = new ParentReference();
        public string name { get; set; }
    }

    public class ParentReference
    {
        public string path { get; set; }
    }
}
