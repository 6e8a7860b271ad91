namespace FTPRushCore.Protocol.DropBox.Request
{
    /// <summary>
    /// Arguments of move_v2, which renames or moves a file or folder.
    /// </summary>
    public class RenameFile
    {
        public RenameFile(string from, string to)
        {
            from_path = from;
            to_path = to;
        }

        public string from_path { get; set; }
        public string to_path { get; set; }
    }
}
