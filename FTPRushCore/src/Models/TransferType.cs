namespace FTPRushCore.Models
{
    /// <summary>
    /// Kinds of work a transfer task carries out. Stored as a number.
    /// </summary>
    public enum TransferType
    {
        Load, 
        TransferFile, 
        TransferEmptyDir, 
        TransferDir
    }
}
