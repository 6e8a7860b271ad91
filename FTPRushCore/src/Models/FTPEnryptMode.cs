namespace FTPRushCore.Models
{
    /// <summary>
    /// FTP encryption; stored as a number and cast from the quick-connect drop-down index, whose
    /// items come in this order. FtpOverTLS is implicit TLS, on port 990.
    /// </summary>
    public enum FTPEnryptMode
    {
        None,
        FtpOverTLS,
        Explicit
    }
}
