using System.Collections.Generic;
using System.IO;
using FTPRushCore;
using FTPRushCore.Settings;
using Xunit;

// The core keeps its state in static classes, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FTPRush.Tests
{
    /// <summary>
    /// Points the core at a fresh temporary settings folder and loads options and sites from it,
    /// as Rush.Initialize does.
    /// </summary>
    public class TestFolder : IFileHelper
    {
        public string Folder { get; } = LocalServer.TempPath("/");

        public TestFolder()
        {
            Directory.CreateDirectory(Folder);
            Rush.FileHelper = this;
            Options.Load();
            SiteManager.Load();
        }

        public string GetDefaultFolder() => Folder;
        public string GetSettingFolder() => Folder;
        public List<object> LoadDirBookMarks(bool init = false) => new List<object>();
        public void SaveDirBookMarks(List<object> bookMarks) { }
        public string ConvertBookMark(object bookMark) => bookMark.ToString();
    }
}
