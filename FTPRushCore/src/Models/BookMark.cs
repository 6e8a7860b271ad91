/*
 * A named folder path kept in a server's BookMarks list.
 */
namespace FTPRushCore.Models
{
    public class BookMark
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
