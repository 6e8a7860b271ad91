/*
 * Base for the site tabs. It keeps the server that a page edits, which may be null, and a padded
 * layout that subclasses fill with rows. Save does nothing unless a subclass overrides it.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore.Models;
using FTPRushCore.Settings;

namespace FTPRushDesktop.Settings.SiteManagerDialog
{
    internal class SitePage
    {
        protected Server ServerItem = null;
        private DynamicLayout _layout = new DynamicLayout { Padding = new Padding(10, 10, 10, 10), DefaultSpacing = new Size(10, 10) };

        public SitePage(Server server)
        {
            ServerItem = server;
        }

        public virtual void Save()
        {
        }

        public DynamicLayout Layout
        {
            get { return _layout; }
        }
    }
}
