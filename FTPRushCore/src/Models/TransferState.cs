/*
 * Enumerates the states a transfer can hold, Queue through Succeed.
 */
namespace FTPRushCore.Models
{
    public enum TransferState
    {
        Queue,
        Running,
        Waiting,
        TryAgain,
        Cancel,
        Failed,
        Skipped,
        Succeed
    }
}
