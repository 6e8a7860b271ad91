namespace FTPRushCore.Protocol.OneDrive.Response
{
    /// <summary>
    /// Token endpoint reply; the same fields as DropBox's.
    /// </summary>
    public class TokenInfo : DropBox.Response.TokenInfo
    {
    }
}
