/*
 * Loads and saves the desktop UI settings (log colors, font, main window geometry, panel sizes and
 * visibility flags) as indented JSON in the default folder. The static constructor calls Load on
 * first use of DesktopOptions, so DesktopSettings is set before any caller reads it. Load falls
 * back to a fresh default instance when the file is missing or unreadable, or when it deserializes
 * to null. SaveOption writes to the default path even when Load read a custom file.
 * DesktopSettings uses Json.NET serialization callbacks to record whether the background and
 * status colors match the current system colors, so on load those colors follow the system theme
 * instead of the stored values.
 */
using System;
using Newtonsoft.Json;
using System.IO;
using FTPRushCore.Settings;
using Eto.Drawing;
using FTPRushCore;
using FTPRushCore.Models;
using System.Runtime.Serialization;
using Eto.Forms;

namespace FTPRushDesktop.Settings
{
    public class DesktopOptions
    {
        /// <summary>
        /// Replaced wholesale by Load, and every path through Load assigns an instance, so it is
        /// non-null once the static constructor has run.
        /// </summary>
        public static DesktopSettings DesktopSettings { get; private set; }

        static DesktopOptions()
        {
            Load();
        }

        /// <summary>
        /// A null settingFile selects the default file; a given path goes through
        /// Rush.VerifyLocalPath by ref, so it may be rewritten before it is opened.
        /// </summary>
        public static void Load(string settingFile = null)
        {
            string filePath = settingFile;
            if (filePath == null)
                filePath = Rush.FileHelper.GetDefaultFolder() + "desktop_setting.json";
            else
                Rush.VerifyLocalPath(ref filePath);

            try
            {
                using (StreamReader reader = new StreamReader(filePath))
                {
                    DesktopSettings = JsonConvert.DeserializeObject<DesktopSettings>(reader.ReadToEnd());
                    // Input such as the JSON literal null deserializes to null, so a default
                    // instance is substituted.
                    if (DesktopSettings == null)
                    {
                        DesktopSettings = new DesktopSettings();
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged only for an explicitly requested file; a missing default file,
                // as on first run, just yields defaults silently.
                if (settingFile != null)
                    Rush.Log(LogFrom.Settings, LogLevel.Error, e.Message);
                DesktopSettings = new DesktopSettings();
            }
        }

        public static void SaveOption()
        {
            try
            {
                string contents = JsonConvert.SerializeObject(DesktopSettings, Formatting.Indented);
                // Overwrites the default file; any IO or serialization error is logged instead of
                // being thrown to the caller.
                using (StreamWriter writer = new StreamWriter(Rush.FileHelper.GetDefaultFolder() + "desktop_setting.json"))
                {
                    writer.Write(contents);
                    writer.Close();
                }
            }
            catch(Exception ex)
            {
                Rush.Log(LogFrom.Settings, LogLevel.Error, ex.Message);
            }
        }
    }

    /// <summary>
    /// Json.NET builds this through the constructor before populating it, so any field absent from
    /// the file keeps the default set below.
    /// </summary>
    public class DesktopSettings
    {
        /// <summary>
        /// Property names are the JSON keys, so renaming one loses its value from files that are
        /// already saved.
        /// </summary>
        public Color CommandColor { get; set; }

        public Color ResponseColor { get; set; }

        public Color StatusColor { get; set; }

        public Color ErrorColor { get; set; }

        public Color BackgroundColor { get; set; }

        public string FontFamily { get; set; }

        public float FontSize { get; set; }

        public FontStyle FontStyle { get; set; }

        public FontDecoration FontDecoration { get; set; }

        public Eto.Drawing.Point MainFormLocaltion { get; set; }

        public Size MainFormSize { get; set; }

        public bool MainFormMaximized { get; set; }
        
        public int LogWindowHeight { get; set; }

        public int FileViewHeight { get; set; }

        public int LocalFileViewWidth { get; set; }

        public int FirstViewNameWidth { get; set; }

        public int FirstViewSizeWidth { get; set; }

        public int FirstViewModifyWidth { get; set; }

        public int SecondViewNameWidth { get; set; }

        public int SecondViewSizeWidth { get; set; }

        public int SecondViewModifyWidth { get; set; }

        public int LastSelectedServer { get; set; }

        public bool ShowLogWindow { get; set; }

        public bool ShowTransferWindow { get; set; }

        public bool ShowToolbar { get; set; }

        /// <summary>
        /// These two flags are not user choices: OnSerializingMethod recomputes them on every save
        /// and OnDeserializedMethod reads them after every load.
        /// </summary>
        public bool DefaultBackgroundColor { get; set; }

        public bool DefaultStatusColor { get; set; }

        public DesktopSettings()
        {
            ResponseColor = Color.FromArgb(0, 200, 0, 255);
            StatusColor = SystemColors.ControlText;
            CommandColor = Color.FromArgb(0, 0, 255, 255);
            ErrorColor = Color.FromArgb(255, 0, 0, 255);
            BackgroundColor = SystemColors.ControlBackground;
            FontFamily = SystemFonts.Default(12).FamilyName;
            FontSize = SystemFonts.Default(12).Size;
            FontStyle = SystemFonts.Default(12).FontStyle;
            FontDecoration = SystemFonts.Default(12).FontDecoration;
            MainFormLocaltion = new Eto.Drawing.Point(0, 0);
            MainFormSize = new Size(800, 800);
            LogWindowHeight = 0;
            FileViewHeight = 0;
            LocalFileViewWidth = 0;
            FirstViewNameWidth = 0;
            FirstViewSizeWidth = 0;
            FirstViewModifyWidth = 0;
            SecondViewNameWidth = 0;
            SecondViewSizeWidth = 0;
            SecondViewModifyWidth = 0;

            // Starts maximized on every OS except macOS.
            if(Rush.DeviceOS != DeviceOS.MacOS)
                MainFormMaximized = true;
            LastSelectedServer = -1;
            ShowLogWindow = true;
            ShowTransferWindow = true;
            ShowToolbar = true;
            DefaultBackgroundColor = false;
            DefaultStatusColor = false;
        }

        /// <summary>
        /// Runs just before Json.NET writes the object; the flags are cleared first so a stale true
        /// cannot survive after a color was changed away from the system color.
        /// </summary>
        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            DefaultBackgroundColor = false;
            DefaultStatusColor = false;
            try
            {
                // Example: a background still equal to SystemColors.ControlBackground saves
                // DefaultBackgroundColor as true, so loading under a different theme takes that
                // theme's color rather than the saved RGB.
                if (BackgroundColor == SystemColors.ControlBackground)
                {
                    DefaultBackgroundColor = true;
                }
                if (StatusColor == SystemColors.ControlText)
                {
                    DefaultStatusColor = true;
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Runs after all properties are populated, so a set flag overwrites the stored color with
        /// the current system color.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            try
            {
                if (DefaultBackgroundColor)
                {
                    BackgroundColor = SystemColors.ControlBackground;
                }
                if (DefaultStatusColor)
                {
                    StatusColor = SystemColors.ControlText;
                }
            }
            catch
            { }
        }
    }
}
