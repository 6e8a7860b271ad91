namespace FTPRushCore.Models
{
    /// <summary>
    /// Which icon a listed file gets beyond its kind; shortcuts are links to a folder or a file.
    /// </summary>
    public enum ImageType
    {
        Normal,
        DirShortCut,
        FileShortCut
    }
}
