namespace FTPRushCore
{
    /// <summary>
    /// Kind of a log line; the log pane picks the line's colour from it.
    /// </summary>
    public enum LogLevel
    {
        Info,
        Status,
        Command,
        Response,
        Warn,
        Error
    }
}
