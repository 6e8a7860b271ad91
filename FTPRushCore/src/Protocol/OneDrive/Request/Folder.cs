namespace FTPRushCore.Protocol.OneDrive.Request
{
    /// <summary>
    /// The folder facet: present (even empty) on folders only.
    /// </summary>
    public class Folder
    {
    }
}
