
/*
 * Enumerates nine parser kinds, from Legacy and Auto through NonStop.
 */
namespace FTPRushDesktop.Settings.OptionDialog
{
    public enum FtpParser
    {
        Legacy,
        Auto,
        Machine,
        Windows,
        Unix,
        UnixAlt,
        VMS,
        IBM,
        NonStop
    }
}
