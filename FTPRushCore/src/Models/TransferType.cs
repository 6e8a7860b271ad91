namespace FTPRushCore.Models
{
    /// <summary>
    /// Kinds of work a transfer task carries out. Stored as a number; SendFile and SendDir are the
    /// names the panes use for TransferFile and TransferDir.
    /// </summary>
    public enum TransferType
    {
        Load, 
        TransferFile, 
        TransferEmptyDir, 
        TransferDir,
        SendFile = TransferFile,
        SendDir = TransferDir
    }
}
