using System.Collections.Generic;

namespace FTPRushCore.Protocol.DropBox.Response
{
    /// <summary>
    /// Reply to list_folder: one page of entries, and the cursor for the next when has_more.
    /// </summary>
    public class ListResultResponse
    {
        public List<FileMetadata> entries { get; set; }
        public string cursor { get; set; }
        public bool has_more { get; set; }
    }
}
