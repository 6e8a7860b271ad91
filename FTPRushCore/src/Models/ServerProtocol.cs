namespace FTPRushCore.Models
{
    /// <summary>
    /// Stored as a number in the options and sites, so the order must stay fixed. WingWeb is the
    /// Wing FTP Server web client.
    /// </summary>
    public enum ServerProtocol
    {
        FTP,
        SFTP,
        WingWeb,
        DropBox,
        OneDrive,
        GoogleDrive,
        Yandex,
        WebDav,
        AWSS3,
        USB,
        WindowsExplorer
    }
}
