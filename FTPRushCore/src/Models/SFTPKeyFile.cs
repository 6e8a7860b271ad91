namespace FTPRushCore.Models
{
    /// <summary>
    /// An SSH private key file and its passphrase.
    /// </summary>
    public class SFTPKeyFile
    {
        public string Path { get; set; }
        public string Password { get; set; }
    }
}
