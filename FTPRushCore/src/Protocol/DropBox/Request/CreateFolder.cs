namespace FTPRushCore.Protocol.DropBox.Request
{
    /// <summary>
    /// Arguments of create_folder_v2; an existing name is an error, not renamed.
    /// </summary>
    public class CreateFolder
    {
        public CreateFolder(string path)
        {
            this.path = path;
        }

        public string path { get; set; }
        public bool autorename { get; set; }
    }
}
