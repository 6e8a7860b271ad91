using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace FTPRushCore.Settings
{
    /// <summary>
    /// The core options and the interface texts. Rush.Initialize loads both; the options live in
    /// setting.json in the default folder, the texts in the program's Lang folder, one
    /// &lt;language&gt;.json file per language.
    /// </summary>
    public static class Options
    {
        public static OptionSetting Setting { get; private set; }

        public static LangTable Lang { get; private set; } = new LangTable(new Dictionary<string, string>());

        private static string SettingFile => Rush.FileHelper.GetDefaultFolder() + "setting.json";

        private static string LangFolder => Rush.ProgramLocation + "Lang" + Path.DirectorySeparatorChar;

        /// <summary>
        /// Names of the languages whose files are present.
        /// </summary>
        public static IEnumerable<string> LangList =>
            Directory.GetFiles(LangFolder, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(name => name);

        /// <summary>
        /// A missing or invalid file gives the defaults; a missing file is expected on first run.
        /// </summary>
        public static void Load()
        {
            try
            {
                Setting = JsonConvert.DeserializeObject<OptionSetting>(File.ReadAllText(SettingFile));
            }
            catch (Exception)
            {
                Setting = null;
            }
            if (Setting == null)
            {
                Setting = new OptionSetting();
            }
            Setting.Init();
        }

        /// <summary>
        /// Needs SiteManager.SiteSetting loaded: saving drops recent sites it no longer holds.
        /// </summary>
        public static void Save()
        {
            try
            {
                File.WriteAllText(SettingFile, JsonConvert.SerializeObject(Setting, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Rush.Log(LogFrom.Settings, LogLevel.Error, ex.Message);
            }
        }

        /// <summary>
        /// Loads a language's texts and makes it the chosen language.
        /// </summary>
        public static void LoadLang(string langName)
        {
            try
            {
                var texts = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(LangFolder + langName + ".json"));
                Lang = new LangTable(texts);
                Setting.Lang = langName;
            }
            catch (Exception ex)
            {
                Rush.Log(LogFrom.Settings, LogLevel.Error, ex.Message);
            }
        }
    }
}
