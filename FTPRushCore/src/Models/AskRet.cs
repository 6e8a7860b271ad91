namespace FTPRushCore.Models
{
    /// <summary>
    /// The user's answer when a target exists; Always applies it to the rest of the queue.
    /// </summary>
    public class AskRet
    {
        public bool Always { get; set; }
        public TargetExist TaskExist { get; set; }
    }
}
