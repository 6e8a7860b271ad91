namespace FTPRushCore.Models
{
    /// <summary>
    /// Lifecycle states of a transfer task.
    /// </summary>
    public enum TaskState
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
