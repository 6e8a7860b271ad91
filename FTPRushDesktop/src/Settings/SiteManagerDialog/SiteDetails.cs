/*
 * Assembles the editor for one site entry. It builds one page object per tab (general, file-exist,
 * filters, bookmarks), each given the same SiteItem.Server, and places them in a tab control
 * inside a 500-wide panel. Generate returns that panel, Check validates the entry, Save has each
 * page write its values back, and GetImage supplies the entry's icon. An entry without a server
 * gets a disabled tab control and always passes Check.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Protocol;
using FTPRushCore.Settings;

namespace FTPRushDesktop.Settings.SiteManagerDialog
{
    internal class SiteDetails
    {
        public SiteItem SiteItem { get; set; }
        public bool ResultOK { get; set; }

        private SiteGeneralPage _siteGeneral;
        private SiteFileExistPage _siteFileExist;
        private SiteFileFilterPage _siteFileFilter;
        private SiteBookmarkPage _siteBookMark;

        private TabControl tabControl;
        private Panel group;
        private TabPage _pageBookmark;

        public SiteDetails(SiteItem siteItem)
        {
            SiteItem = siteItem;
            _siteGeneral = new SiteGeneralPage(SiteItem.Server);
            _siteFileExist = new SiteFileExistPage(SiteItem.Server);
            _siteFileFilter = new SiteFileFilterPage(SiteItem.Server);
            _siteBookMark = new SiteBookmarkPage(SiteItem.Server);

            tabControl = new TabControl();
            var pageGeneral = new TabPage { Text = Options.Lang[L.General], Content = _siteGeneral.Layout };
            var pageExist = new TabPage { Text = Options.Lang[L.FileExist], Content = _siteFileExist.Layout };
            var pageFilter = new TabPage { Text = Options.Lang[L.Filters], Content = _siteFileFilter.Layout };
            _pageBookmark = new TabPage { Text = Options.Lang[L.Bookmark], Content = _siteBookMark.Layout };

            tabControl.Pages.Add(pageGeneral);
            tabControl.Pages.Add(pageExist);
            tabControl.Pages.Add(pageFilter);
            tabControl.Pages.Add(_pageBookmark);

            if (SiteItem.Server == null)
            {
                tabControl.Enabled = false;
            }

            group = new Panel
            {
                Width = 500,
                Content = tabControl,
                Padding = new Padding(0, 0, 0, 1)
            };
        }

        /// <summary>
        /// Pages save in tab order, and each one was constructed with the same SiteItem.Server.
        /// </summary>
        public void Save()
        {
            _siteGeneral.Save();
            _siteFileExist.Save();
            _siteFileFilter.Save();
            _siteBookMark.Save();
        }

        /// <summary>
        /// An entry with a server uses the icon ImageManager returns for that server; any other
        /// entry uses the bundled folder image at 16x16.
        /// </summary>
        public Image GetImage()
        {
            if (SiteItem.Server != null)
            {
                return ImageManager.GetImage(SiteItem.Server);
            }
            return Bitmap.FromResource("FTPRushDesktop.Images.folder.png").WithSize(16, 16);
        }

        public Control Generate()
        {
            return group;
        }

        /// <summary>
        /// Only the general page is validated; the other pages take no part in the check.
        /// </summary>
        public bool Check()
        {
            if (SiteItem.Server == null)
            {
                return true;
            }

            if (!_siteGeneral.Check())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the bookmark page by reference rather than by a fixed index, so this tab is
        /// selected even if the pages are reordered.
        /// </summary>
        public void SelectBookMark()
        {
            tabControl.SelectedIndex = tabControl.Pages.IndexOf(_pageBookmark);
        }
    }
}
