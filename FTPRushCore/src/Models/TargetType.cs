namespace FTPRushCore.Models
{
    /// <summary>
    /// Direction of a transfer, used as the index into the three file-exists rules: to local,
    /// from local, server to server.
    /// </summary>
    public enum TargetType
    {
        ANOTHER_TO_THIS,
        THIS_TO_ANOTHER,
        ANOTHER_TO_ANOTHER
    }
}
