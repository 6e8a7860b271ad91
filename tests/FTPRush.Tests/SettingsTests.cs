/*
 * Round-trips Options and the site tree through their JSON files and checks what loads back.
 * Recent-site names that no longer match a site are dropped, export and import keep the tree,
 * language keys resolve, and a site's proxy index picks its proxy. Each test starts from a
 * TestFolder, so the static Options and SiteManager state begins empty.
 */
using System.IO;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using Xunit;

namespace FTPRush.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Puts the site inside a new folder under the sites root, which gives it the full name
        /// "Sites/folder/name".
        /// </summary>
        private static SiteItem AddSite(string folder, string name, Server server)
        {
            var folderItem = new SiteItem { Name = folder };
            var site = new SiteItem { Name = name, Server = server };
            folderItem.Children.Add(site);
            SiteManager.SiteSetting.SitesItem.Children.Add(folderItem);
            return site;
        }

        [Fact]
        public void OptionsSaveAndLoadBackAndDropRecentSitesThatAreGone()
        {
            new TestFolder();
            var site = AddSite("Work", "Backup", new Server { Host = "127.0.0.1" });
            Options.Setting.ConnectionTimeOut = 42;
            // THIS_TO_ANOTHER is index 1 in TransferRules, as the check after Load reads it by
            // number.
            Options.Setting.TransferRules[(int)TargetType.THIS_TO_ANOTHER].TargetIsSame = TargetExist.Rename;
            Options.Setting.LastConnectServerNameList.Add(SiteManager.SiteSetting.GetFullName(site));
            // This name points at no site, so Load drops it while the real one stays.
            Options.Setting.LastConnectServerNameList.Add("Sites/Work/Deleted");

            Options.Save();
            Options.Load();

            Assert.Equal(42, Options.Setting.ConnectionTimeOut);
            Assert.Equal(TargetExist.Rename, Options.Setting.TransferRules[1].TargetIsSame);
            Assert.Equal(new[] { "Sites/Work/Backup" }, Options.Setting.LastConnectServerNameList);
            // After Load, the scripts' Option.Setting is the same newly loaded object.
            Assert.Same(Options.Setting, FTPRushCore.Scripts.Option.Setting);
        }

        [Fact]
        public void SitesSaveImportAndExportBack()
        {
            var folder = new TestFolder();
            var server = new Server { Protocol = ServerProtocol.FTP, Host = "127.0.0.1", Port = 2121, Username = "u", Password = "p" };
            server.TargetExistRules[0].TargetIsLarger = TargetExist.Skip;
            AddSite("Work", "Backup", server);
            // The quick-connect entry sits beside the sites root, so RootItem has two children,
            // and the site count is two: Backup and quick.
            SiteManager.SiteSetting.QuickConnectItem.Children.Add(new SiteItem { Name = "quick", Server = new Server() });

            SiteManager.Save();
            SiteManager.Load();

            var loaded = SiteManager.SiteSetting.GetSiteByFullName("Sites/Work/Backup").Server;
            Assert.Equal("p", loaded.Password);
            Assert.Equal(TargetExist.Skip, loaded.TargetExistRules[0].TargetIsLarger);
            Assert.Equal(2, SiteManager.SiteSetting.RootItem.Children.Count);
            Assert.Equal(2, SiteManager.SiteSetting.GetSiteCount());
            // server is the object from before Save, yet the lookup returns the loaded one, so it
            // matches by the server's values rather than by reference.
            Assert.Same(loaded, SiteManager.SiteSetting.GetSiteByServer(server).Server);

            var exportFile = folder.Folder + "export.json";
            // Export writes SiteSettingExport, so its root is pointed at the live tree first.
            SiteManager.SiteSettingExport.RootItem = SiteManager.SiteSetting.RootItem;
            SiteManager.Export(exportFile);
            // A new TestFolder clears the tree, so the site stays missing until Import brings it
            // back.
            new TestFolder();
            Assert.Null(SiteManager.SiteSetting.GetSiteByFullName("Sites/Work/Backup"));
            SiteManager.Import(exportFile);
            Assert.Equal(2121, SiteManager.SiteSetting.GetSiteByFullName("Sites/Work/Backup").Server.Port);

            // A file that cannot be read leaves the tree as it is.
            SiteManager.Import(folder.Folder + "missing.json");
            Assert.Equal(2, SiteManager.SiteSetting.GetSiteCount());
        }

        [Fact]
        public void LangGivesTheEnglishTextOfAKey()
        {
            new TestFolder();
            Options.Setting.Lang = "";
            // With an empty language setting, LoadLang loads English and stores its name.
            Options.LoadLang("English");

            Assert.Equal("Cancel", Options.Lang[L.Cancel]);
            Assert.Equal("English", Options.Setting.Lang);
            Assert.Contains("English", Options.LangList);
            // A key the file has no text for shows its name.
            Assert.Equal("MENU_THEME", Options.Lang[L.MENU_THEME]);
        }

        [Fact]
        public void SiteProxyIndexChoosesNoneTheDefaultOrAListedProxy()
        {
            new TestFolder();
            Options.Setting.ProxyServers.Add(new Proxy { Name = "first" });
            Options.Setting.ProxyServers.Add(new Proxy { Name = "second" });

            Assert.Null(new Server { ProxyServerIndex = 0 }.GetProxy());
            // A site index of 0 means no proxy, 1 follows the default in Options, and 2 and up
            // pick ProxyServers[index - 2], so 3 gives "second".
            Assert.Equal("second", new Server { ProxyServerIndex = 3 }.GetProxy().Name);
            Options.Setting.ProxyServerIndex = 0;
            // Options.ProxyServerIndex counts from 1 with 0 for none, so 0 leaves index-1 sites
            // without a proxy and 1 gives "first".
            Assert.Null(new Server { ProxyServerIndex = 1 }.GetProxy());
            Options.Setting.ProxyServerIndex = 1;
            Assert.Equal("first", new Server { ProxyServerIndex = 1 }.GetProxy().Name);
        }
    }
}
