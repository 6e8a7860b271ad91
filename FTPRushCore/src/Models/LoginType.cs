namespace FTPRushCore.Models
{
    /// <summary>
    /// How a server logs in: with its stored user and password, as anonymous, or by asking the
    /// user. Stored as a number.
    /// </summary>
    public enum LoginType
    {
        Normal,
        Anonymous,
        Ask
    }
}
