namespace FTPRushCore
{
    /// <summary>
    /// Part of the program a log line comes from; its name is shown in front of the line.
    /// </summary>
    public enum LogFrom
    {
        App,
        Core,
        Local,
        Pipe,
        Settings
    }
}
