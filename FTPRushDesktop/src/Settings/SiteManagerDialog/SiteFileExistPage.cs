/*
 * Builds a site settings page that sets, per site, what happens when a transfer target already
 * exists. There are three transfer directions, each with a separate choice for a target that is
 * smaller, the same or larger. The constructor builds nine drop-downs and a checkbox and loads
 * them from ServerItem, and Save writes them back. Drop-down positions are cast to and from
 * TargetExist, so item order decides the stored value. The checkbox sets
 * OverwriteGlobalFileExistRules and enables or disables all three groups. When ServerItem is null,
 * nothing is loaded and Save writes nothing.
 */
using System.Linq;
using Eto.Forms;
using Eto.Drawing;

using FTPRushCore.Models;
using FTPRushCore.Settings;
using static FTPRushCore.Settings.Options;

namespace FTPRushDesktop.Settings.SiteManagerDialog
{
    internal class SiteFileExistPage : SitePage
    {
        /// <summary>
        /// Sets OverwriteGlobalFileExistRules; while it is unchecked the three groups are disabled,
        /// but their drop-downs are still loaded and saved as usual.
        /// </summary>
        private CheckBox checkBox;

        /// <summary>
        /// Each trio of drop-downs is one direction: _fromlocal maps to TargetType.THIS_TO_ANOTHER,
        /// _tolocal to ANOTHER_TO_THIS and _fromServer to ANOTHER_TO_ANOTHER, both on load and in
        /// Save.
        /// </summary>
        private DropDown smallDrop_fromlocal;
        private DropDown sameDrop_fromlocal;
        private DropDown largeDrop_fromlocal;

        private DropDown smallDrop_tolocal;
        private DropDown sameDrop_tolocal;
        private DropDown largeDrop_tolocal;

        private DropDown smallDrop_fromServer;
        private DropDown sameDrop_fromServer;
        private DropDown largeDrop_fromServer;

        public SiteFileExistPage(Server server):base(server)
        {
            this.checkBox = new CheckBox() { Text = Lang[L.VC_Site_Cover] };

            #region Size description
            // All nine drop-downs get the same five items in the same order, because the selected
            // index is the TargetExist value itself: picking the third item gives index 2, which
            // Save casts to (TargetExist)2. Reordering or inserting items here changes what every
            // stored rule means.
            this.smallDrop_fromlocal = new DropDown() { Height = SiteManagerDialog.CONTROL_HEIGHT };
            this.smallDrop_fromlocal.Items.Add(Lang[L.VC_NoMatter]);
            this.smallDrop_fromlocal.Items.Add(Lang[L.VC_ResumeTranfer]);
            this.smallDrop_fromlocal.Items.Add(Lang[L.VC_CoverAll]);
            this.smallDrop_fromlocal.Items.Add(Lang[L.RENAME]);
            this.smallDrop_fromlocal.Items.Add(Lang[L.UNTIL_DATE_IS_SAME]);

            this.sameDrop_fromlocal = new DropDown() { Height = SiteManagerDialog.CONTROL_HEIGHT };
            this.sameDrop_fromlocal.Items.Add(Lang[L.VC_NoMatter]);
            this.sameDrop_fromlocal.Items.Add(Lang[L.VC_ResumeTranfer]);
            this.sameDrop_fromlocal.Items.Add(Lang[L.VC_CoverAll]);
            this.sameDrop_fromlocal.Items.Add(Lang[L.RENAME]);
            this.sameDrop_fromlocal.Items.Add(Lang[L.UNTIL_DATE_IS_SAME]);

            this.largeDrop_fromlocal = new DropDown() { Height = SiteManagerDialog.CONTROL_HEIGHT };
            this.largeDrop_fromlocal.Items.Add(Lang[L.VC_NoMatter]);
            this.largeDrop_fromlocal.Items.Add(Lang[L.VC_ResumeTranfer]);
            this.largeDrop_fromlocal.Items.Add(Lang[L.VC_CoverAll]);
            this.largeDrop_fromlocal.Items.Add(Lang[L.RENAME]);
            this.largeDrop_fromlocal.Items.Add(Lang[L.UNTIL_DATE_IS_SAME]);

            this.smallDrop_tolocal = new DropDown() { Height = SiteManagerDialog.CONTROL_HEIGHT };
            this.smallDrop_tolocal.Items.Add(Lang[L.VC_NoMatter]);
            this.smallDrop_tolocal.Items.Add(Lang[L.VC_ResumeTranfer]);
            this.smallDrop_tolocal.Items.Add(Lang[L.VC_CoverAll]);
            this.smallDrop_tolocal.Items.Add(Lang[L.RENAME]);
            this.smallDrop_tolocal.Items.Add(Lang[L.UNTIL_DATE_IS_SAME]);

            this.sameDrop_tolocal = new DropDown() { Height = SiteManagerDialog.CONTROL_HEIGHT };
            this.sameDrop_tolocal.Items.Add(Lang[L.VC_NoMatter]);
            this.sameDrop_tolocal.Items.Add(Lang[L.VC_ResumeTranfer]);
            this.sameDrop_tolocal.Items.Add(Lang[L.VC_CoverAll]);
            this.sameDrop_tolocal.Items.Add(Lang[L.RENAME]);
            this.sameDrop_tolocal.Items.Add(Lang[L.UNTIL_DATE_IS_SAME]);

            this.largeDrop_tolocal = new DropDown() { Height = SiteManagerDialog.CONTROL_HEIGHT };
            this.largeDrop_tolocal.Items.Add(Lang[L.VC_NoMatter]);
            this.largeDrop_tolocal.Items.Add(Lang[L.VC_ResumeTranfer]);
            this.largeDrop_tolocal.Items.Add(Lang[L.VC_CoverAll]);
            this.largeDrop_tolocal.Items.Add(Lang[L.RENAME]);
            this.largeDrop_tolocal.Items.Add(Lang[L.UNTIL_DATE_IS_SAME]);

            this.smallDrop_fromServer = new DropDown() { Height = SiteManagerDialog.CONTROL_HEIGHT };
            this.smallDrop_fromServer.Items.Add(Lang[L.VC_NoMatter]);
            this.smallDrop_fromServer.Items.Add(Lang[L.VC_ResumeTranfer]);
            this.smallDrop_fromServer.Items.Add(Lang[L.VC_CoverAll]);
            this.smallDrop_fromServer.Items.Add(Lang[L.RENAME]);
            this.smallDrop_fromServer.Items.Add(Lang[L.UNTIL_DATE_IS_SAME]);

            this.sameDrop_fromServer = new DropDown() { Height = SiteManagerDialog.CONTROL_HEIGHT };
            this.sameDrop_fromServer.Items.Add(Lang[L.VC_NoMatter]);
            this.sameDrop_fromServer.Items.Add(Lang[L.VC_ResumeTranfer]);
            this.sameDrop_fromServer.Items.Add(Lang[L.VC_CoverAll]);
            this.sameDrop_fromServer.Items.Add(Lang[L.RENAME]);
            this.sameDrop_fromServer.Items.Add(Lang[L.UNTIL_DATE_IS_SAME]);

            this.largeDrop_fromServer = new DropDown() { Height = SiteManagerDialog.CONTROL_HEIGHT };
            this.largeDrop_fromServer.Items.Add(Lang[L.VC_NoMatter]);
            this.largeDrop_fromServer.Items.Add(Lang[L.VC_ResumeTranfer]);
            this.largeDrop_fromServer.Items.Add(Lang[L.VC_CoverAll]);
            this.largeDrop_fromServer.Items.Add(Lang[L.RENAME]);
            this.largeDrop_fromServer.Items.Add(Lang[L.UNTIL_DATE_IS_SAME]);
            #endregion

            // The checkbox row comes first, above the three groups added further down.
            this.Layout.AddRow(this.checkBox);

            #region Transfer from local group
            var groupTransferFromLocal = new GroupBox() { Text = Lang[L.VC_Site_FileExistPolicy_fromlocal] };
            var smallLabel_fromlocal = new Label() { Text = Lang[L.VC_TargetisSmaller] + ":", TextAlignment = TextAlignment.Right,VerticalAlignment=VerticalAlignment.Center };
            var sameLabel_fromlocal = new Label() { Text = Lang[L.VC_TargetisSame] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            var largeLabel_fromlocal = new Label() { Text = Lang[L.VC_TargetisLarger] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            var l = new DynamicLayout() {DefaultSpacing=new Size(10,10)};
            l.AddRow(smallLabel_fromlocal, this.smallDrop_fromlocal);
            l.AddRow(sameLabel_fromlocal, this.sameDrop_fromlocal);
            l.AddRow(largeLabel_fromlocal, this.largeDrop_fromlocal);
            // The trailing null adds an empty cell that takes the spare height, so the three label
            // and drop-down rows stay packed at the top of the group.
            l.Add(null);

            groupTransferFromLocal.Content = l;
            #endregion

            #region Transfer to local group
            var groupTransfertoLocal = new GroupBox() { Text = Lang[L.VC_Site_FileExistPolicy_tolocal] };
            var smallLabel_tolocal = new Label() { Text = Lang[L.VC_TargetisSmaller] + ":", TextAlignment = TextAlignment.Right,VerticalAlignment=VerticalAlignment.Center };
            var sameLabel_tolocal = new Label() { Text = Lang[L.VC_TargetisSame] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            var largeLabel_tolocal = new Label() { Text = Lang[L.VC_TargetisLarger] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            var l2 = new DynamicLayout() {DefaultSpacing=new Size(10,10)};
            l2.AddRow(smallLabel_tolocal, this.smallDrop_tolocal);
            l2.AddRow(sameLabel_tolocal, this.sameDrop_tolocal);
            l2.AddRow(largeLabel_tolocal, this.largeDrop_tolocal);
            l2.Add(null);

            groupTransfertoLocal.Content = l2;
            #endregion
            
            #region Transfer from server group
            var groupTransferfromServer = new GroupBox() { Text = Lang[L.VC_Site_FileExistPolicy_fromserver] };
            var smallLabel_fromServer = new Label() { Text = Lang[L.VC_TargetisSmaller] + ":", TextAlignment = TextAlignment.Right,VerticalAlignment=VerticalAlignment.Center };
            var sameLabel_fromServer = new Label() { Text = Lang[L.VC_TargetisSame] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            var largeLabel_fromServer = new Label() { Text = Lang[L.VC_TargetisLarger] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            var l3 = new DynamicLayout() {DefaultSpacing =new Size(10,10) };
            l3.AddRow(smallLabel_fromServer, this.smallDrop_fromServer);
            l3.AddRow(sameLabel_fromServer, this.sameDrop_fromServer);
            l3.AddRow(largeLabel_fromServer, this.largeDrop_fromServer);
            l3.Add(null);

            groupTransferfromServer.Content = l3;
            #endregion

            #region Listen event
            // The three groups are locals captured by this handler, not fields, and are switched
            // together each time the checkbox changes.
            this.checkBox.CheckedChanged += (sendr, e) =>
            {
                groupTransferFromLocal.Enabled = checkBox.Checked.Value;
                groupTransfertoLocal.Enabled = checkBox.Checked.Value;
                groupTransferfromServer.Enabled = checkBox.Checked.Value;
            };
            #endregion

            #region Equal width treament
            // The nine labels sit in three separate layouts that do not share column widths.
            // Giving all of them one width lines up the drop-downs across the groups.
            var labels = new  Label[] { smallLabel_fromlocal, sameLabel_fromlocal, largeLabel_fromlocal, 
                smallLabel_tolocal,sameLabel_tolocal,largeLabel_tolocal,
                smallLabel_fromServer,sameLabel_fromServer,largeLabel_fromServer};
            var maxwidth = 0;
            foreach (var lb in labels)
            {
                // Each label's width is the rounded-up measured width of its text in its own font.
                // For example, measured widths 70.2, 81.6 and 94.1 become 71, 82 and 95, so
                // maxwidth is 95 and every label is set to 100, the extra 5 being padding.
                if (Size.Ceiling(lb.Font.MeasureString(lb.Text)).Width > maxwidth)
                    maxwidth = Size.Ceiling(lb.Font.MeasureString(lb.Text)).Width;
            }
            foreach (var lb in labels)
                lb.Width = maxwidth + 5;
            #endregion

            // The groups are shown to-local first, then from-local, then from-server, which is not
            // the order in which they were built.
            this.Layout.AddRow(groupTransfertoLocal);
            this.Layout.AddRow(groupTransferFromLocal);
            this.Layout.AddRow(groupTransferfromServer);

            #region Refresh data to UI
            // With a null ServerItem, every drop-down stays unselected and the checkbox keeps its
            // default.
            if (this.ServerItem != null)
            {
                this.checkBox.Checked = this.ServerItem.OverwriteGlobalFileExistRules;
                // TargetExistRules is indexed by the integer value of TargetType, and each rule's
                // three values are cast to int to select the matching item.
                this.smallDrop_fromlocal.SelectedIndex = (int)this.ServerItem.TargetExistRules[(int)TargetType.THIS_TO_ANOTHER].TargetIsSmaller;
                this.sameDrop_fromlocal.SelectedIndex = (int)this.ServerItem.TargetExistRules[(int)TargetType.THIS_TO_ANOTHER].TargetIsSame;
                this.largeDrop_fromlocal.SelectedIndex = (int)this.ServerItem.TargetExistRules[(int)TargetType.THIS_TO_ANOTHER].TargetIsLarger;

                this.smallDrop_tolocal.SelectedIndex = (int)this.ServerItem.TargetExistRules[(int)TargetType.ANOTHER_TO_THIS].TargetIsSmaller;
                this.sameDrop_tolocal.SelectedIndex = (int)this.ServerItem.TargetExistRules[(int)TargetType.ANOTHER_TO_THIS].TargetIsSame;
                this.largeDrop_tolocal.SelectedIndex = (int)this.ServerItem.TargetExistRules[(int)TargetType.ANOTHER_TO_THIS].TargetIsLarger;

                this.smallDrop_fromServer.SelectedIndex = (int)this.ServerItem.TargetExistRules[(int)TargetType.ANOTHER_TO_ANOTHER].TargetIsSmaller;
                this.sameDrop_fromServer.SelectedIndex = (int)this.ServerItem.TargetExistRules[(int)TargetType.ANOTHER_TO_ANOTHER].TargetIsSame;
                this.largeDrop_fromServer.SelectedIndex = (int)this.ServerItem.TargetExistRules[(int)TargetType.ANOTHER_TO_ANOTHER].TargetIsLarger;
            }

            // This runs after loading and outside the null check, so the groups' enabled state
            // matches the checkbox even when ServerItem is null and nothing was assigned.
            groupTransferFromLocal.Enabled = checkBox.Checked.Value;
            groupTransfertoLocal.Enabled = checkBox.Checked.Value;
            groupTransferfromServer.Enabled = checkBox.Checked.Value;
            #endregion

        }

        /// <summary>
        /// Copies the checkbox and all nine selections back into the rule objects in
        /// ServerItem.TargetExistRules, using the same direction-to-index mapping as the load step;
        /// it does nothing when ServerItem is null.
        /// </summary>
        public override void Save()
        {
            if (this.ServerItem != null)
            {
                this.ServerItem.OverwriteGlobalFileExistRules = this.checkBox.Checked.Value;

                this.ServerItem.TargetExistRules[(int)TargetType.THIS_TO_ANOTHER].TargetIsSmaller = (TargetExist)this.smallDrop_fromlocal.SelectedIndex;
                this.ServerItem.TargetExistRules[(int)TargetType.THIS_TO_ANOTHER].TargetIsSame = (TargetExist)this.sameDrop_fromlocal.SelectedIndex;
                this.ServerItem.TargetExistRules[(int)TargetType.THIS_TO_ANOTHER].TargetIsLarger = (TargetExist)this.largeDrop_fromlocal.SelectedIndex;

                this.ServerItem.TargetExistRules[(int)TargetType.ANOTHER_TO_THIS].TargetIsSmaller = (TargetExist)this.smallDrop_tolocal.SelectedIndex;
                this.ServerItem.TargetExistRules[(int)TargetType.ANOTHER_TO_THIS].TargetIsSame = (TargetExist)this.sameDrop_tolocal.SelectedIndex;
                this.ServerItem.TargetExistRules[(int)TargetType.ANOTHER_TO_THIS].TargetIsLarger = (TargetExist)this.largeDrop_tolocal.SelectedIndex;

                this.ServerItem.TargetExistRules[(int)TargetType.ANOTHER_TO_ANOTHER].TargetIsSmaller = (TargetExist)this.smallDrop_fromServer.SelectedIndex;
                this.ServerItem.TargetExistRules[(int)TargetType.ANOTHER_TO_ANOTHER].TargetIsSame = (TargetExist)this.sameDrop_fromServer.SelectedIndex;
                this.ServerItem.TargetExistRules[(int)TargetType.ANOTHER_TO_ANOTHER].TargetIsLarger = (TargetExist)this.largeDrop_fromServer.SelectedIndex;
            }
        }
    }
}
