namespace FTPRushCore.Protocol.DropBox.Response
{
    /// <summary>
    /// Reply to get_space_usage: bytes used and the space allocated to the account.
    /// </summary>
    public class UsageResponse
    {
        public long used { get; set; }
        public Allocation allocation { get; set; }
    }

    public class Allocation
    {
        public long allocated { get; set; }
    }
}
