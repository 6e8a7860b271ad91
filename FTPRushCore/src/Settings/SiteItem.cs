using System.Collections.Generic;
using FTPRushCore.Models;

namespace FTPRushCore.Settings
{
    /// <summary>
    /// A node of the site tree: a site when Server is set, otherwise a folder or group.
    /// </summary>
    public class SiteItem
    {
        public string Name { get; set; }
        public Server Server { get; set; }
        public List<SiteItem> Children { get; } = new List<SiteItem>();
    }
}
