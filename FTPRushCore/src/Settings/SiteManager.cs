using System;
using System.IO;
using Newtonsoft.Json;

namespace FTPRushCore.Settings
{
    /// <summary>
    /// The saved sites, kept as JSON in site.json in the default folder. Import and Export use the
    /// same format.
    /// </summary>
    public static class SiteManager
    {
        public static SiteSetting SiteSetting { get; private set; }

        /// <summary>
        /// Callers put the tree to export into its RootItem, then call Export.
        /// </summary>
        public static SiteSetting SiteSettingExport { get; } = new SiteSetting();

        private static string SiteFile => Rush.FileHelper.GetDefaultFolder() + "site.json";

        /// <summary>
        /// A missing file, as on first run, gives an empty tree.
        /// </summary>
        public static void Load()
        {
            SiteSetting = (File.Exists(SiteFile) ? Read(SiteFile) : null) ?? new SiteSetting();
        }

        public static void Save()
        {
            Write(SiteFile, SiteSetting);
        }

        /// <summary>
        /// Replaces the whole tree with the file's; a file that cannot be read leaves it as it is.
        /// </summary>
        public static void Import(string path)
        {
            SiteSetting = Read(path) ?? SiteSetting;
        }

        public static void Export(string path)
        {
            Write(path, SiteSettingExport);
        }

        private static SiteSetting Read(string path)
        {
            try
            {
                return JsonConvert.DeserializeObject<SiteSetting>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                Rush.Log(LogFrom.Settings, LogLevel.Error, ex.Message);
                return null;
            }
        }

        private static void Write(string path, SiteSetting siteSetting)
        {
            try
            {
                File.WriteAllText(path, JsonConvert.SerializeObject(siteSetting, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Rush.Log(LogFrom.Settings, LogLevel.Error, ex.Message);
            }
        }
    }
}
