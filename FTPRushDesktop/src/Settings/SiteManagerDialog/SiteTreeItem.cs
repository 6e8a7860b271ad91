using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore.Models;
using FTPRushCore.Settings;

namespace FTPRushDesktop.Settings.SiteManagerDialog
{
    /// <summary>
    /// A node of the site manager's tree, mirroring a SiteItem: a site when Server is set,
    /// otherwise a folder. The root is not shown; its children are the fixed groups (sites and
    /// quick connect). Edits stay in the nodes until Save copies the tree into a fresh SiteItem.
    /// </summary>
    internal class SiteTreeItem : List<SiteTreeItem>, ITreeGridItem<SiteTreeItem>
    {
        private readonly SiteItem _siteItem;

        public string Text { get; set; }
        public Image Image { get; set; }
        public bool Expanded { get; set; }
        public bool Expandable => Count > 0;
        public ITreeGridItem Parent { get; set; }
        public List<SiteTreeItem> Children => this;
        public Server Server => _siteItem.Server;
        public SiteDetails SiteDetails { get; }
        public Control Panel => SiteDetails.Generate();

        /// <summary>
        /// Builds the node and its whole subtree.
        /// </summary>
        public SiteTreeItem(SiteItem siteItem)
        {
            _siteItem = siteItem;
            Text = siteItem.Name;
            SiteDetails = new SiteDetails(siteItem);
            Image = SiteDetails.GetImage();
            Expanded = true;
            foreach (var child in siteItem.Children)
            {
                Add(new SiteTreeItem(child) { Parent = this });
            }
        }

        /// <summary>
        /// Sites and folders can be added only under the sites group; elsewhere the caller adds to
        /// that group.
        /// </summary>
        public bool CanAdd()
        {
            var group = this;
            while (group.Parent is SiteTreeItem parent && parent.Parent != null)
            {
                group = parent;
            }
            return group.Parent != null && group._siteItem == SiteManager.SiteSetting.SitesItem;
        }

        /// <summary>
        /// The root and the fixed groups cannot be renamed, deleted or moved.
        /// </summary>
        public bool CanEdit()
        {
            return Parent is SiteTreeItem parent && parent.Parent != null;
        }

        public bool Check()
        {
            return SiteDetails.Check();
        }

        /// <summary>
        /// The node to select once this one is deleted: the next sibling, else the previous one,
        /// else the parent.
        /// </summary>
        public SiteTreeItem GetNextToSelect()
        {
            var siblings = ((SiteTreeItem)Parent).Children;
            int index = siblings.IndexOf(this);
            if (index + 1 < siblings.Count)
            {
                return siblings[index + 1];
            }
            return index > 0 ? siblings[index - 1] : (SiteTreeItem)Parent;
        }

        public SiteTreeItem GetChildSite(SiteItem siteItem)
        {
            return Find(child => child._siteItem == siteItem);
        }

        public SiteTreeItem AddSite(SiteItem siteItem)
        {
            var item = new SiteTreeItem(siteItem) { Parent = this };
            Add(item);
            return item;
        }

        /// <summary>
        /// The node of a site item anywhere below and including this one, or null.
        /// </summary>
        public SiteTreeItem GetSite_Recursive(SiteItem siteItem)
        {
            if (_siteItem == siteItem)
            {
                return this;
            }
            foreach (var child in this)
            {
                var found = child.GetSite_Recursive(siteItem);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts the visible rows above the item, the first child of this node being row 0.
        /// Returns false, with row past the last row, when the item is not shown below this node.
        /// </summary>
        public bool GetSubItemRow(SiteTreeItem item, ref int row)
        {
            foreach (var child in this)
            {
                if (child == item)
                {
                    return true;
                }
                row++;
                if (child.Expanded && child.GetSubItemRow(item, ref row))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Saves every page into its server and copies the tree, names included, into target.
        /// </summary>
        public void Save(SiteItem target)
        {
            SiteDetails.Save();
            target.Name = Text;
            target.Server = Server;
            foreach (var child in this)
            {
                var item = new SiteItem();
                child.Save(item);
                target.Children.Add(item);
            }
        }

        /// <summary>
        /// A node moves over a folder or group, into it, or before or after a node that can be
        /// edited, beside it; never into itself or below itself.
        /// </summary>
        public bool CanMoveTo(SiteTreeItem target, GridDragPosition position)
        {
            for (var item = target; item != null; item = item.Parent as SiteTreeItem)
            {
                if (item == this)
                {
                    return false;
                }
            }
            if (!CanEdit())
            {
                return false;
            }
            return position == GridDragPosition.Over ? target.Server == null && target.Parent != null : target.CanEdit();
        }

        public void MoveTo(SiteTreeItem target, GridDragPosition position)
        {
            ((SiteTreeItem)Parent).Remove(this);
            if (position == GridDragPosition.Over)
            {
                target.Add(this);
                Parent = target;
                return;
            }
            var parent = (SiteTreeItem)target.Parent;
            parent.Insert(parent.IndexOf(target) + (position == GridDragPosition.After ? 1 : 0), this);
            Parent = parent;
        }
    }
}
