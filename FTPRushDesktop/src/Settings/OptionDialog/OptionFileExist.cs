/*
 * Provides an options-dialog section where the user chooses what happens when a same-named file
 * already exists at the target and is smaller, the same size, or larger, for three transfer
 * directions. Generate builds three group boxes with three drop-downs each, preselects every
 * drop-down from Setting.TransferRules, and stores the nine drop-downs in fields. Save reads their
 * SelectedIndex values back into the same rules and then calls base.Save. Generate must run before
 * Save, because Save reads the fields that only Generate assigns. Each drop-down index is cast
 * directly to TargetExist, so the item order in the lists must match that enum's values.
 */
using Eto.Forms;
using FTPRushCore.Settings;
using static FTPRushCore.Settings.Options;
using FTPRushDesktop.Controls;

namespace FTPRushDesktop.Settings.OptionDialog
{
    class OptionFileExist : Section
    {
        /// <summary>
        /// Drop-downs for the THIS_TO_ANOTHER rule, one per size comparison. They stay null until
        /// Generate runs.
        /// </summary>
        DropDown smallDrop_fromlocal, sameDrop_fromlocal, largeDrop_fromlocal;
        /// <summary>
        /// Drop-downs for the ANOTHER_TO_THIS rule, shown in the group box labelled as transfers to
        /// local.
        /// </summary>
        DropDown smallDrop_tolocal, sameDrop_tolocal, largeDrop_tolocal;
        /// <summary>
        /// Drop-downs for the ANOTHER_TO_ANOTHER rule, shown in the server-to-server group box.
        /// </summary>
        DropDown smallDrop_serverToserver, sameDrop_serverToserver, largeDrop_serverToserver;
        /// <summary>
        /// Copies each drop-down's SelectedIndex into the matching rule field by casting it to
        /// TargetExist. For example, choosing the third item (Rewrite, index 2) stores
        /// (TargetExist)2. If Generate has not run yet, the fields are null and the first property
        /// access throws a NullReferenceException.
        /// </summary>
        public override void Save()
        {
            Setting.TransferRules[(int)FTPRushCore.Models.TargetType.THIS_TO_ANOTHER].TargetIsSmaller = (FTPRushCore.Models.TargetExist)smallDrop_fromlocal.SelectedIndex;
            Setting.TransferRules[(int)FTPRushCore.Models.TargetType.THIS_TO_ANOTHER].TargetIsSame = (FTPRushCore.Models.TargetExist)sameDrop_fromlocal.SelectedIndex;
            Setting.TransferRules[(int)FTPRushCore.Models.TargetType.THIS_TO_ANOTHER].TargetIsLarger = (FTPRushCore.Models.TargetExist)largeDrop_fromlocal.SelectedIndex;
            Setting.TransferRules[(int)FTPRushCore.Models.TargetType.ANOTHER_TO_THIS].TargetIsSmaller = (FTPRushCore.Models.TargetExist)smallDrop_tolocal.SelectedIndex;
            Setting.TransferRules[(int)FTPRushCore.Models.TargetType.ANOTHER_TO_THIS].TargetIsSame = (FTPRushCore.Models.TargetExist)sameDrop_tolocal.SelectedIndex;
            Setting.TransferRules[(int)FTPRushCore.Models.TargetType.ANOTHER_TO_THIS].TargetIsLarger = (FTPRushCore.Models.TargetExist)largeDrop_tolocal.SelectedIndex;
            Setting.TransferRules[(int)FTPRushCore.Models.TargetType.ANOTHER_TO_ANOTHER].TargetIsSmaller = (FTPRushCore.Models.TargetExist)smallDrop_serverToserver.SelectedIndex;
            Setting.TransferRules[(int)FTPRushCore.Models.TargetType.ANOTHER_TO_ANOTHER].TargetIsSame = (FTPRushCore.Models.TargetExist)sameDrop_serverToserver.SelectedIndex;
            Setting.TransferRules[(int)FTPRushCore.Models.TargetType.ANOTHER_TO_ANOTHER].TargetIsLarger = (FTPRushCore.Models.TargetExist)largeDrop_serverToserver.SelectedIndex;
            // Called only after all nine assignments, so any work the base save step does sees the
            // rules with the new choices.
            base.Save();
        }
        /// <summary>
        /// Loads the section icon from an embedded resource and scales it to 16×16.
        /// </summary>
        public override Eto.Drawing.Image GetImage()
        {
            return Eto.Drawing.Bitmap.FromResource("FTPRushDesktop.Images.exist.png").WithSize(16, 16);
        }

        /// <summary>
        /// Returns the localized section title. Generate uses the same FILE_EXIST key for its
        /// caption.
        /// </summary>
        public override string GetText()
        {
            return Options.Lang[L.FILE_EXIST];
        }

        /// <summary>
        /// Builds the section UI. It creates the three groups, loads the current rule values into
        /// the drop-downs, makes all nine labels the same width, and wraps everything under a
        /// caption.
        /// </summary>
        public override Control Generate()
        {
            DynamicLayout layout = new DynamicLayout() { Padding = 10, DefaultSpacing = new Eto.Drawing.Size(10, 10) };
            // The labels are declared here, outside the per-group blocks, so that the
            // width-alignment step after the blocks can still reach all nine.
            Label label1, label2, label3, label4, label5, label6, label7, label8, label9;

            // The brace block after this statement is a plain scope, not an initializer. It lets
            // each group declare its own local named _layout without a name clash.
            GroupBox fromlocal = new GroupBox() { Text = Options.Lang[L.FILE_HAS_SAME_NAME_FROM_LOCAL] }; {
                DynamicLayout _layout = new DynamicLayout() { DefaultSpacing = new Eto.Drawing.Size(10, 10) };
                label1 = new Label() { Text = Options.Lang[L.IF_NAME_IS_SAME_BUT_FILE_IS_SMALLER] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                label2 = new Label() { Text = Options.Lang[L.IF_NAME_IS_SAME_BUT_FILE_IS_SAME] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                label3 = new Label() { Text = Options.Lang[L.IF_NAME_IS_SAME_BUT_FILE_IS_LARGER] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                // Items are added as Skip, Resume, Rewrite, Rename, Until date is same, giving
                // indices 0 to 4. All nine drop-downs must keep this same order, because the index
                // is treated as the TargetExist value both when loading and when saving.
                smallDrop_fromlocal = new DropDown() { Height = OptionsDialog.CONTROL_HEIGHT };
                smallDrop_fromlocal.Items.Add(Options.Lang[L.SKIP]);
                smallDrop_fromlocal.Items.Add(Options.Lang[L.RESUME]);
                smallDrop_fromlocal.Items.Add(Options.Lang[L.REWRITE]);
                smallDrop_fromlocal.Items.Add(Options.Lang[L.RENAME]);
                smallDrop_fromlocal.Items.Add(Options.Lang[L.UNTIL_DATE_IS_SAME]);
                sameDrop_fromlocal = new DropDown() { Height = OptionsDialog.CONTROL_HEIGHT };
                sameDrop_fromlocal.Items.Add(Options.Lang[L.SKIP]);
                sameDrop_fromlocal.Items.Add(Options.Lang[L.RESUME]);
                sameDrop_fromlocal.Items.Add(Options.Lang[L.REWRITE]);
                sameDrop_fromlocal.Items.Add(Options.Lang[L.RENAME]);
                sameDrop_fromlocal.Items.Add(Options.Lang[L.UNTIL_DATE_IS_SAME]);
                largeDrop_fromlocal = new DropDown() { Height = OptionsDialog.CONTROL_HEIGHT };
                largeDrop_fromlocal.Items.Add(Options.Lang[L.SKIP]);
                largeDrop_fromlocal.Items.Add(Options.Lang[L.RESUME]);
                largeDrop_fromlocal.Items.Add(Options.Lang[L.REWRITE]);
                largeDrop_fromlocal.Items.Add(Options.Lang[L.RENAME]);
                largeDrop_fromlocal.Items.Add(Options.Lang[L.UNTIL_DATE_IS_SAME]);

                // The selection is set only after the five items exist, so the index refers to a
                // filled list. The stored enum is converted to int to choose the matching item.
                smallDrop_fromlocal.SelectedIndex = (int)Setting.TransferRules[(int)FTPRushCore.Models.TargetType.THIS_TO_ANOTHER].TargetIsSmaller;
                sameDrop_fromlocal.SelectedIndex = (int)Setting.TransferRules[(int)FTPRushCore.Models.TargetType.THIS_TO_ANOTHER].TargetIsSame;
                largeDrop_fromlocal.SelectedIndex = (int)Setting.TransferRules[(int)FTPRushCore.Models.TargetType.THIS_TO_ANOTHER].TargetIsLarger;

                _layout.AddRow(label1, smallDrop_fromlocal);
                _layout.AddRow(label2, sameDrop_fromlocal);
                _layout.AddRow(label3, largeDrop_fromlocal);
                // A null cell in Eto's DynamicLayout acts as a spacer that takes up leftover
                // space, so the three rows stay packed at the top of the group.
                _layout.Add(null);
                fromlocal.Content = _layout;
            }
            // This group edits the ANOTHER_TO_THIS rule. It follows the same item order and row
            // layout as the first group.
            GroupBox tolocal = new GroupBox() { Text = Options.Lang[L.FILE_HAS_SAME_NAME_TO_LOCAL] }; {
                DynamicLayout _layout = new DynamicLayout() { DefaultSpacing = new Eto.Drawing.Size(10, 10) };
                label4 = new Label() { Text = Options.Lang[L.IF_NAME_IS_SAME_BUT_FILE_IS_SMALLER] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                label5 = new Label() { Text = Options.Lang[L.IF_NAME_IS_SAME_BUT_FILE_IS_SAME] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                label6 = new Label() { Text = Options.Lang[L.IF_NAME_IS_SAME_BUT_FILE_IS_LARGER] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                smallDrop_tolocal = new DropDown() { Height = OptionsDialog.CONTROL_HEIGHT };
                smallDrop_tolocal.Items.Add(Options.Lang[L.SKIP]);
                smallDrop_tolocal.Items.Add(Options.Lang[L.RESUME]);
                smallDrop_tolocal.Items.Add(Options.Lang[L.REWRITE]);
                smallDrop_tolocal.Items.Add(Options.Lang[L.RENAME]);
                smallDrop_tolocal.Items.Add(Options.Lang[L.UNTIL_DATE_IS_SAME]);
                sameDrop_tolocal = new DropDown() { Height = OptionsDialog.CONTROL_HEIGHT };
                sameDrop_tolocal.Items.Add(Options.Lang[L.SKIP]);
                sameDrop_tolocal.Items.Add(Options.Lang[L.RESUME]);
                sameDrop_tolocal.Items.Add(Options.Lang[L.REWRITE]);
                sameDrop_tolocal.Items.Add(Options.Lang[L.RENAME]);
                sameDrop_tolocal.Items.Add(Options.Lang[L.UNTIL_DATE_IS_SAME]);
                largeDrop_tolocal = new DropDown() { Height = OptionsDialog.CONTROL_HEIGHT };
                largeDrop_tolocal.Items.Add(Options.Lang[L.SKIP]);
                largeDrop_tolocal.Items.Add(Options.Lang[L.RESUME]);
                largeDrop_tolocal.Items.Add(Options.Lang[L.REWRITE]);
                largeDrop_tolocal.Items.Add(Options.Lang[L.RENAME]);
                largeDrop_tolocal.Items.Add(Options.Lang[L.UNTIL_DATE_IS_SAME]);

                // Preselects the to-local drop-downs from the ANOTHER_TO_THIS rule, which is the
                // same rule Save writes these drop-downs back to.
                smallDrop_tolocal.SelectedIndex = (int)Setting.TransferRules[(int)FTPRushCore.Models.TargetType.ANOTHER_TO_THIS].TargetIsSmaller;
                sameDrop_tolocal.SelectedIndex = (int)Setting.TransferRules[(int)FTPRushCore.Models.TargetType.ANOTHER_TO_THIS].TargetIsSame;
                largeDrop_tolocal.SelectedIndex = (int)Setting.TransferRules[(int)FTPRushCore.Models.TargetType.ANOTHER_TO_THIS].TargetIsLarger;

                _layout.AddRow(label4, smallDrop_tolocal);
                _layout.AddRow(label5, sameDrop_tolocal);
                _layout.AddRow(label6, largeDrop_tolocal);
                _layout.Add(null);
                tolocal.Content = _layout;
            }
            // This group edits the ANOTHER_TO_ANOTHER rule, with the same structure as the other
            // two.
            GroupBox serverToServer = new GroupBox() { Text = Options.Lang[L.FILE_HAS_SAME_NAME_SERVER_TO_SERVER] }; {
                DynamicLayout _layout = new DynamicLayout() { DefaultSpacing = new Eto.Drawing.Size(10, 10) };
                label7 = new Label() { Text = Options.Lang[L.IF_NAME_IS_SAME_BUT_FILE_IS_SMALLER] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                label8 = new Label() { Text = Options.Lang[L.IF_NAME_IS_SAME_BUT_FILE_IS_SAME] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                label9 = new Label() { Text = Options.Lang[L.IF_NAME_IS_SAME_BUT_FILE_IS_LARGER] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                smallDrop_serverToserver = new DropDown() { Height = OptionsDialog.CONTROL_HEIGHT };
                smallDrop_serverToserver.Items.Add(Options.Lang[L.SKIP]);
                smallDrop_serverToserver.Items.Add(Options.Lang[L.RESUME]);
                smallDrop_serverToserver.Items.Add(Options.Lang[L.REWRITE]);
                smallDrop_serverToserver.Items.Add(Options.Lang[L.RENAME]);
                smallDrop_serverToserver.Items.Add(Options.Lang[L.UNTIL_DATE_IS_SAME]);
                sameDrop_serverToserver = new DropDown() { Height = OptionsDialog.CONTROL_HEIGHT };
                sameDrop_serverToserver.Items.Add(Options.Lang[L.SKIP]);
                sameDrop_serverToserver.Items.Add(Options.Lang[L.RESUME]);
                sameDrop_serverToserver.Items.Add(Options.Lang[L.REWRITE]);
                sameDrop_serverToserver.Items.Add(Options.Lang[L.RENAME]);
                sameDrop_serverToserver.Items.Add(Options.Lang[L.UNTIL_DATE_IS_SAME]);
                largeDrop_serverToserver = new DropDown() { Height = OptionsDialog.CONTROL_HEIGHT };
                largeDrop_serverToserver.Items.Add(Options.Lang[L.SKIP]);
                largeDrop_serverToserver.Items.Add(Options.Lang[L.RESUME]);
                largeDrop_serverToserver.Items.Add(Options.Lang[L.REWRITE]);
                largeDrop_serverToserver.Items.Add(Options.Lang[L.RENAME]);
                largeDrop_serverToserver.Items.Add(Options.Lang[L.UNTIL_DATE_IS_SAME]);

                smallDrop_serverToserver.SelectedIndex = (int)Setting.TransferRules[(int)FTPRushCore.Models.TargetType.ANOTHER_TO_ANOTHER].TargetIsSmaller;
                sameDrop_serverToserver.SelectedIndex = (int)Setting.TransferRules[(int)FTPRushCore.Models.TargetType.ANOTHER_TO_ANOTHER].TargetIsSame;
                largeDrop_serverToserver.SelectedIndex = (int)Setting.TransferRules[(int)FTPRushCore.Models.TargetType.ANOTHER_TO_ANOTHER].TargetIsLarger;

                _layout.AddRow(label7, smallDrop_serverToserver);
                _layout.AddRow(label8, sameDrop_serverToserver);
                _layout.AddRow(label9, largeDrop_serverToserver);
                _layout.Add(null);
                serverToServer.Content = _layout;
            }
            // Collects the labels from all three groups so they can share one width across the
            // separate group boxes.
            Label[] labels = new Label[] { label1, label2, label3, label4, label5, label6, label7, label8, label9 };
            int width = 0;
            // Measures each label's text in its own font, rounds the size up to whole units, and
            // keeps the largest width. For example, measured widths of 180.2, 201.6 and 150 round
            // up to 181, 202 and 150, so width ends as 202.
            foreach (Label label in labels) width = Eto.Drawing.Size.Ceiling(label.Font.MeasureString(label.Text)).Width > width ? Eto.Drawing.Size.Ceiling(label.Font.MeasureString(label.Text)).Width : width;
            // Gives every label the widest width plus 5 (207 in the example above). This makes the
            // drop-downs in all three group boxes start at the same horizontal position.
            foreach (Label label in labels) label.Width = width + 5;

            // The groups are shown in the order to-local, from-local, then server-to-server, which
            // is not the order they were built in.
            layout.AddRow(tolocal);
            layout.AddRow(fromlocal);
            layout.AddRow(serverToServer);
            // Wraps the groups' layout in a Frame and puts the localized FILE_EXIST caption above
            // it, and returns that as the section's content.
            return new DynamicLayout()
            {
                Rows = {
                    new Caption(Options.Lang[L.FILE_EXIST], 25),
                    new Frame(layout, 500)
                }
            };
        }
    }
}
