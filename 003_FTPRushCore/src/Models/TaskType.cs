namespace FTPRushCore.Models
{
    /// <summary>
    /// Kinds of work a transfer task carries out.
    /// </summary>
    public enum TaskType
    {
        Load, 
        TransferFile, 
        TransferEmptyDir, 
        TransferDir
    }
}
