using System.Collections.Generic;
using System.Linq;
using FTPRushCore.Models;
using Newtonsoft.Json;

namespace FTPRushCore.Settings
{
    /// <summary>
    /// The site tree. RootItem's first two children are the Sites and Quick Connect groups; a tree
    /// set without them gets them added. A site's full name is the names from its group down,
    /// joined by "/", for example "Sites/Work/Backup".
    /// </summary>
    public class SiteSetting
    {
        private SiteItem _rootItem;

        /// <summary>
        /// Replaced, not filled in, when read from JSON, so the groups are not doubled.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public SiteItem RootItem
        {
            get { return _rootItem; }
            set
            {
                _rootItem = value;
                foreach (var group in new[] { L.L40_Sites, L.L137_QuickConnect }.Skip(value.Children.Count))
                {
                    value.Children.Add(new SiteItem { Name = Options.Lang[group] });
                }
            }
        }

        [JsonIgnore]
        public SiteItem SitesItem => RootItem.Children[0];

        [JsonIgnore]
        public SiteItem QuickConnectItem => RootItem.Children[1];

        public SiteSetting()
        {
            RootItem = new SiteItem();
        }

        public SiteItem GetSiteByFullName(string fullName)
        {
            return AllItems(RootItem, "").FirstOrDefault(item => item.Key == fullName).Value;
        }

        /// <summary>
        /// The full name of an item of the tree, or null; it is what the recent-site list stores.
        /// </summary>
        public string GetFullName(SiteItem site)
        {
            return AllItems(RootItem, "").FirstOrDefault(item => item.Value == site).Key;
        }

        public SiteItem GetSiteByServer(Server server)
        {
            return AllItems(RootItem, "").Select(item => item.Value).FirstOrDefault(item => server != null && server.IsSameServer(item.Server));
        }

        public int GetSiteCount()
        {
            return AllItems(RootItem, "").Count(item => item.Value.Server != null);
        }

        private static IEnumerable<KeyValuePair<string, SiteItem>> AllItems(SiteItem parent, string prefix)
        {
            foreach (var child in parent.Children)
            {
                var fullName = prefix + child.Name;
                yield return new KeyValuePair<string, SiteItem>(fullName, child);
                foreach (var item in AllItems(child, fullName + "/"))
                {
                    yield return item;
                }
            }
        }
    }
}
