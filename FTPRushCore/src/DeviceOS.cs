namespace FTPRushCore
{
    /// <summary>
    /// The platform the program runs on, given to Rush.Initialize.
    /// </summary>
    public enum DeviceOS
    {
        Windows,
        Linux,
        MacOS,
        Desktop
    }
}
