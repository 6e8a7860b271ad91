using FTPRushCore.Settings;

namespace FTPRushCore.Scripts
{
    /// <summary>
    /// The options as scripts see them: the same object as Options.Setting.
    /// </summary>
    public static class Option
    {
        public static OptionSetting Setting => Options.Setting;
    }
}
