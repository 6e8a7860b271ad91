namespace FTPRushCore.Models
{
    /// <summary>
    /// Stored as a number.
    /// </summary>
    public enum ProxyType
    {
        HTTP,
        SOCKS5
    }
}
