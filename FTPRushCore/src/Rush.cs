using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using FTPRushCore.Models;
using FTPRushCore.Settings;

namespace FTPRushCore
{
    /// <summary>
    /// Entry point of the core: start-up and shutdown, the log, and path and size helpers. The
    /// start sets FileHelper, then calls Initialize, then sets the two UI helpers.
    /// </summary>
    public static class Rush
    {
        private static readonly object _logLock = new object();

        public static DeviceOS DeviceOS { get; private set; }

        public static ProgramType ProgramType { get; private set; }

        public static IFileHelper FileHelper { get; set; }

        public static IGuiHelper GuiHelperImplementation { get; set; }

        public static IMainWindowHelper MainWindowHelperImplementation { get; set; }

        /// <summary>
        /// The program's registered OAuth client ids are not in the code, so these are empty.
        /// </summary>
        public static string DropBoxClientID { get; } = string.Empty;

        public static string OneDriveClientID { get; } = string.Empty;

        /// <summary>
        /// The program's folder, ending with a separator.
        /// </summary>
        public static string ProgramLocation
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                return dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? dir : dir + Path.DirectorySeparatorChar;
            }
        }

        public static event EventHandler<LogEventArgs> logevent;

        /// <summary>
        /// Loads the options, the language they name and the sites. FileHelper must be set first.
        /// </summary>
        public static void Initialize(DeviceOS os, ProgramType type)
        {
            DeviceOS = os;
            ProgramType = type;
            Options.Load();
            Options.LoadLang(Options.Setting.Lang);
            SiteManager.Load();
        }

        /// <summary>
        /// Saves the options and the sites, so the quick-connect history outlives the session.
        /// </summary>
        public static void Uninitialize()
        {
            Options.Save();
            SiteManager.Save();
        }

        public static void Log(LogFrom from, LogLevel level, string msg)
        {
            Log(from.ToString(), level, msg);
        }

        /// <summary>
        /// Raises logevent and, when the options say so, appends the line to the log file. A file
        /// that would pass the size cap is started anew. Safe to call from any thread.
        /// </summary>
        public static void Log(string logType, LogLevel level, string msg)
        {
            var setting = Options.Setting;
            if (setting != null && setting.ShowTimeLog)
            {
                logType = DateTime.Now.ToString("HH:mm:ss") + " " + logType;
            }
            logevent?.Invoke(null, new LogEventArgs(logType, msg, level));
            if (setting == null || !setting.LogToFile)
            {
                return;
            }
            lock (_logLock)
            {
                try
                {
                    string line = logType + "\t" + msg + Environment.NewLine;
                    var file = new System.IO.FileInfo(setting.LogFileName);
                    if (setting.LimitLogFile && file.Exists &&
                        file.Length + Encoding.UTF8.GetByteCount(line) > setting.LimitLogFileSize * 1024 * 1024)
                    {
                        file.Delete();
                    }
                    File.AppendAllText(setting.LogFileName, line);
                }
                catch (Exception)
                {
                    // A line that cannot be written is dropped; logging the failure would recurse.
                }
            }
        }

        public static Task<Tuple<string, string>> AskPassWord(Server server)
        {
            return GuiHelperImplementation.AskPassWord(server);
        }

        public static void ReportError(string msg)
        {
            GuiHelperImplementation.ReportError(msg);
        }

        /// <summary>
        /// This program runs only on desktop platforms.
        /// </summary>
        public static bool IsDesktop()
        {
            return true;
        }

        public static string GetFTPRushVersion()
        {
            return typeof(Rush).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Local folders are kept with "/" separators and a trailing "/", so a name can be
        /// appended: "C:\Users\x" becomes "C:/Users/x/".
        /// </summary>
        public static string FormatDir(string dir)
        {
            dir = dir.Replace('\\', '/');
            return dir.EndsWith("/") ? dir : dir + "/";
        }

        /// <summary>
        /// The last part of a path, ignoring a trailing separator: "/a/b/c/" gives "c" and "/"
        /// gives "".
        /// </summary>
        public static string GetPathLastPart(string path)
        {
            var trimmed = path.TrimEnd('/', '\\');
            return trimmed.Substring(trimmed.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        }

        /// <summary>
        /// The parent folder with its trailing separator: "/a/b/c/" and "/a/b/c" give "/a/b/", "/a"
        /// gives "/" and "/" gives "", so calling it again always ends at "".
        /// </summary>
        public static string GetPathPrefix(string path)
        {
            var trimmed = path.TrimEnd('/', '\\');
            return trimmed.Substring(0, trimmed.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        }

        /// <summary>
        /// Makes a local path absolute, in place, and tells whether it names a file or folder.
        /// </summary>
        public static bool VerifyLocalPath(ref string path)
        {
            try
            {
                path = Path.GetFullPath(path);
                return File.Exists(path) || Directory.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Opens a local file or a web address with the program the system assigns to it.
        /// </summary>
        public static void OpenFile(string file)
        {
            try
            {
                // Mono cannot open a file through the shell here, so the desktop's opener is called.
                Process.Start("xdg-open", "\"" + file + "\"")?.Dispose();
            }
            catch (Exception e)
            {
                Log(LogFrom.Core, LogLevel.Error, e.Message);
            }
        }

        public static bool DirectoryExist(string path)
        {
            return Directory.Exists(path);
        }

        public static RushFileInfo DirectoryInfo(string path)
        {
            return ToRushFileInfo(new System.IO.DirectoryInfo(path), 0, true);
        }

        /// <summary>
        /// Null when the file does not exist.
        /// </summary>
        public static RushFileInfo FileInfo(string path)
        {
            var info = new System.IO.FileInfo(path);
            return info.Exists ? ToRushFileInfo(info, info.Length, false) : null;
        }

        private static RushFileInfo ToRushFileInfo(FileSystemInfo info, long size, bool dir)
        {
            return new RushFileInfo
            {
                Name = GetPathLastPart(info.FullName),
                Size = size,
                Dir = dir,
                LastWriteTime = info.LastWriteTime,
                CreationTime = info.CreationTime,
                LastAccessTime = info.LastAccessTime
            };
        }

        /// <summary>
        /// Size text in the unit style the options choose: plain bytes, or 1024-based or
        /// 1000-based units with a space before the unit.
        /// </summary>
        public static string FormatBytes(this long bytes)
        {
            var sizeType = Options.Setting.SizeType;
            if (sizeType == SizeType.Byte)
            {
                return bytes.ToString("N0");
            }
            bool binary = sizeType == SizeType.Binary;
            string[] units = binary ? new[] { "B", "KiB", "MiB", "GiB", "TiB" } : new[] { "B", "KB", "MB", "GB", "TB" };
            double step = binary ? 1024 : 1000;
            double value = bytes;
            int unit = 0;
            while (Math.Abs(value) >= step && unit < units.Length - 1)
            {
                value /= step;
                unit++;
            }
            return value.ToString(unit == 0 ? "0" : "0.##") + " " + units[unit];
        }

        /// <summary>
        /// Bytes per second as size text; the caller appends "/s".
        /// </summary>
        public static string FormatSpeed(this long bytesPerSecond)
        {
            return bytesPerSecond.FormatBytes();
        }
    }
}
