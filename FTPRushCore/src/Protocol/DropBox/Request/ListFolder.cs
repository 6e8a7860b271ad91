namespace FTPRushCore.Protocol.DropBox.Request
{
    /// <summary>
    /// Arguments of list_folder. The root is the empty path, not "/" and not null.
    /// </summary>
    public class ListFolder
    {
        public string path { get; set; } = "";
    }
}
