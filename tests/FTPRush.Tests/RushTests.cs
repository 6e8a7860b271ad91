/*
 * Checks Rush's static helpers: logging to the logevent event and to a size-capped file, splitting
 * and formatting paths, and byte-size text under each SizeType.
 */
using System.IO;
using FTPRushCore;
using FTPRushCore.Settings;
using Xunit;

namespace FTPRush.Tests
{
    public class RushTests
    {
        [Fact]
        public void LogReachesTheEventAndTheFileAndHonoursTheSizeCap()
        {
            var folder = new TestFolder();
            Options.Setting.LogToFile = true;
            Options.Setting.ShowTimeLog = true;
            Options.Setting.LogFileName = folder.Folder + "log.log";
            LogEventArgs seen = null;
            System.EventHandler<LogEventArgs> handler = (s, e) => seen = e;
            // logevent is static, so the handler is removed in finally; otherwise it would keep
            // catching other tests' logs.
            Rush.logevent += handler;
            try
            {
                Rush.Log(LogFrom.Pipe, LogLevel.Error, "first line");
            }
            finally
            {
                Rush.logevent -= handler;
            }

            Assert.Equal("first line", seen.LogMsg);
            Assert.Equal(LogLevel.Error, seen.LogLevel);
            // Only the end of LogType is matched, because ShowTimeLog is on; in the file the
            // source and the message are separated by a tab.
            Assert.EndsWith(" Pipe", seen.LogType);
            Assert.Contains("Pipe\tfirst line", File.ReadAllText(Options.Setting.LogFileName));

            Options.Setting.LimitLogFile = true;
            Options.Setting.LimitLogFileSize = 1;
            // The filler stops ten characters short of 1024*1024, so the second line pushes the
            // file past that size while LimitLogFileSize is 1, and the old content is then gone
            // entirely.
            File.WriteAllText(Options.Setting.LogFileName, new string('x', 1024 * 1024 - 10));
            Rush.Log(LogFrom.Pipe, LogLevel.Error, "second line");
            var text = File.ReadAllText(Options.Setting.LogFileName);
            Assert.DoesNotContain("x", text);
            Assert.Contains("second line", text);
        }

        [Fact]
        public void PathHelpersWorkOnTheirCallersInputs()
        {
            Assert.Equal("file.txt", Rush.GetPathLastPart("/x/y/file.txt"));
            Assert.Equal("/x/y/", Rush.GetPathPrefix("/x/y/file.txt"));
            // A directory path with a trailing slash splits like a file path: its last part is c
            // and its prefix /a/b/.
            Assert.Equal("c", Rush.GetPathLastPart("/a/b/c/"));
            Assert.Equal("/a/b/", Rush.GetPathPrefix("/a/b/c/"));
            Assert.Equal("f.txt", Rush.GetPathLastPart(@"C:\Users\x\f.txt"));
            // Backslashes become slashes and a trailing slash is added; a path already in that
            // form stays as it is.
            Assert.Equal("C:/Users/x/", Rush.FormatDir(@"C:\Users\x"));
            Assert.Equal("/home/x/", Rush.FormatDir("/home/x/"));

            // Taking the parent again and again reaches "" through the root.
            var dir = "/a/b/";
            Assert.Equal("/a/", dir = Rush.GetPathPrefix(dir));
            Assert.Equal("/", dir = Rush.GetPathPrefix(dir));
            // The parent of "/" is "", so a loop that walks upward has to stop on the empty
            // string.
            Assert.Equal("", Rush.GetPathPrefix(dir));
        }

        [Fact]
        public void FormatBytesFollowsTheSizeSetting()
        {
            new TestFolder();
            Options.Setting.SizeType = SizeType.Byte;
            // The expected text is built with the current culture, so the separators match on any
            // machine; 1536 / 1024 gives 1.5 KiB.
            Assert.Equal(1536L.ToString("N0"), 1536L.FormatBytes());
            Options.Setting.SizeType = SizeType.Binary;
            Assert.Equal(1.5.ToString("0.##") + " KiB", 1536L.FormatBytes());
            Options.Setting.SizeType = SizeType.Decimal;
            // Under Decimal, 999 is below 1000 and stays in bytes.
            Assert.Equal("999 B", 999L.FormatBytes());
        }
    }
}
