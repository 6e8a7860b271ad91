namespace FTPRushCore.Protocol.DropBox.Response
{
    /// <summary>
    /// Reply to get_current_account.
    /// </summary>
    public class AccountResponse
    {
        public string account_id { get; set; }
        public string email { get; set; }
    }
}
