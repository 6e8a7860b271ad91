namespace FTPRushCore
{
    /// <summary>
    /// The platform the program runs on, given to Rush.Initialize. Mac, MacOS and OSX name the same
    /// platform, so a check written with any of the three holds on a Mac.
    /// </summary>
    public enum DeviceOS
    {
        Windows,
        Linux,
        Mac,
        MacOS = Mac,
        OSX = Mac,
        Desktop
    }
}
