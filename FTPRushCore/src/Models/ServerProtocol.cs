namespace FTPRushCore.Models
{
    /// <summary>
    /// Stored as a number in the options and sites, so the order must stay fixed. Dropbox and
    /// DropBox are one protocol; HTTP is the Wing FTP Server web client, WingWeb.
    /// </summary>
    public enum ServerProtocol
    {
        FTP,
        SFTP,
        WingWeb,
        HTTP = WingWeb,
        DropBox,
        Dropbox = DropBox,
        OneDrive,
        GoogleDrive,
        Yandex,
        WebDav,
        AWSS3,
        USB,
        WindowsExplorer
    }
}
