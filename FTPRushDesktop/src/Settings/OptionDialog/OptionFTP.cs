/*
 * Shows the FTP options page: four check boxes and four drop-downs are built in the constructor,
 * filled from Options.Setting and laid out by Generate, and written back to Options.Setting by
 * Save. Generate has to run before Save, because the drop-down items and selections that Save
 * reads are only added there. The list command and transfer mode are stored as plain item
 * positions, the parser as its position minus one, and the encoding as the EncodingDict key whose
 * name is selected.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushDesktop.Controls;
using System;
using System.Collections.Generic;

namespace FTPRushDesktop.Settings.OptionDialog
{
    class OptionFTP : Section
    {
        #region - Field Region -

        CheckBox _checkSSLData;
        CheckBox _checkProxyData;
        CheckBox _checkFXP;
        CheckBox _checkSSLFXP;

        DropDown _dropListCommand;
        DropDown _dropEncoding;
        DropDown _dropListParser;
        DropDown _dropDataTransferMode;

        /// <summary>
        /// Maps a code page number to the name shown in the encoding drop-down, with 0 meaning
        /// Auto. Generate lists the names and Save turns the chosen name back into its key, so each
        /// name has to stay unique.
        /// </summary>
        private static Dictionary<int, string> EncodingDict =
            new Dictionary<int, string>()
            {
                { 0, "Auto" },
                { 949, "Korean(949)" },
                { 936, "Chinese Simplified(936)" },
                { 950, "Chinese Traditional(950)" },
                { 932, "Japan JIS(932)" },
                { 874,"Thai(874)" },
                { 864,"Arabic(864)" },
                { 862,"Hebrew(862)" },
                { 869,"Greek(869)" },
                { 866,"MS-Dos Russian(866)" },
                { 865,"Nordic(865)" },
                { 863,"Canadian French(863)" },
                { 861,"Icelandic(861)" },
                { 860,"Portuguese(860)" },
                { 857,"Turkish(857)" },
                { 855,"IBM Cyrillic;primarily Russian(855)" },
                { 850,"WE/Latin 1(850)" },
            };

        #endregion

        #region - Constructor Region -

        /// <summary>
        /// Creates the controls with localized texts and the shared row height; their items and
        /// values come later from Generate.
        /// </summary>
        public OptionFTP()
        {
            this._checkSSLData = new CheckBox
            {
                Text = Options.Lang[L.SSL_on_Data],
                Height = OptionsDialog.CONTROL_HEIGHT
            };
            this._checkProxyData = new CheckBox
            {
                Text = Options.Lang[L.Proxy_on_Data],
                Height = OptionsDialog.CONTROL_HEIGHT
            };
            this._checkFXP = new CheckBox
            {
                Text = Options.Lang[L.Direct_Trasmission_FXP],
                Height = OptionsDialog.CONTROL_HEIGHT
            };
            this._checkSSLFXP = new CheckBox
            {
                Text = Options.Lang[L.FXP_with_SSL],
                Height = OptionsDialog.CONTROL_HEIGHT
            };

            this._dropListCommand = new DropDown { Height = OptionsDialog.CONTROL_HEIGHT };
            this._dropEncoding = new DropDown { Height = OptionsDialog.CONTROL_HEIGHT };
            this._dropListParser = new DropDown { Height = OptionsDialog.CONTROL_HEIGHT };
            this._dropDataTransferMode = new DropDown { Height = OptionsDialog.CONTROL_HEIGHT };
        }

        #endregion

        #region - Method Region -

        #region - Save()
        public override void Save()
        {
            base.Save();
            
            // Checked is nullable, and Value relies on Generate having set each box to true or
            // false from the stored booleans.
            Options.Setting.ProxyOnData = this._checkProxyData.Checked.Value;
            Options.Setting.SSLOnData = this._checkSSLData.Checked.Value;
            Options.Setting.DirectFXP = this._checkFXP.Checked.Value;
            Options.Setting.SSLOnFXP = this._checkSSLFXP.Checked.Value;

            // The position follows the items added in Generate: 0 Auto, 1 LIST, 2 STAT, 3 NLST.
            Options.Setting.FTPListCommand = this._dropListCommand.SelectedIndex;
            // The stored value is one lower than the drop-down position, so the first parser entry
            // is saved as -1 and entry 3 as 2.
            Options.Setting.FTPListParser = this._dropListParser.SelectedIndex - 1;
            // 0 Auto, 1 PASV, 2 PORT, matching Generate.
            Options.Setting.FTPDataTransferMode = this._dropDataTransferMode.SelectedIndex;

            // Looks up the key whose name equals the selected item; if no name matches, FTPCharset
            // keeps its old value.
            foreach (KeyValuePair<int, string> kv in EncodingDict)
            {
                if (kv.Value == this._dropEncoding.SelectedKey)
                {
                    Options.Setting.FTPCharset = kv.Key;
                }
            }
        }
        #endregion
        #region - GetText()
        public override string GetText()
        {
            return "FTP " + Options.Lang[L.Setting];
        }
        #endregion
        #region - GetImage()
        public override Image GetImage()
        {
            return ImageManager.GetImage_Small(ServerProtocol.FTP);
        }
        #endregion
        #region - Generate()
        public override Control Generate()
        {
            DynamicLayout content = new DynamicLayout
            {
                Spacing = new Size(10, 10),
                Padding = new Padding(10)
            };

            this._checkProxyData.Checked = Options.Setting.ProxyOnData;
            this._checkSSLData.Checked = Options.Setting.SSLOnData;
            this._checkFXP.Checked = Options.Setting.DirectFXP;
            this._checkSSLFXP.Checked = Options.Setting.SSLOnFXP;

            this._dropListCommand.Items.Add("Auto");
            this._dropListCommand.Items.Add("LIST");
            this._dropListCommand.Items.Add("STAT");
            this._dropListCommand.Items.Add("NLST");

            // The stored number is used as the item position, so a stored 2 selects STAT.
            this._dropListCommand.SelectedIndex = Options.Setting.FTPListCommand;

            foreach (FtpParser parser in Enum.GetValues(typeof(FtpParser)))
            {
                this._dropListParser.Items.Add(parser.ToString());
            }
            // Adds one back to undo the offset used in Save: a stored -1 selects the first enum
            // name, and a stored 1 selects the third.
            this._dropListParser.SelectedIndex = Options.Setting.FTPListParser + 1;

            // index counts the names as they are added, so it equals the item position of the
            // entry whose key matches FTPCharset; if no key matches, no item is selected here.
            int index = 0;
            foreach (KeyValuePair<int, string> kv in EncodingDict)
            {
                this._dropEncoding.Items.Add(kv.Value);

                if (kv.Key == Options.Setting.FTPCharset)
                {
                    this._dropEncoding.SelectedIndex = index;
                }

                index++;
            }

            this._dropDataTransferMode.Items.Add("Auto");
            this._dropDataTransferMode.Items.Add("PASV");
            this._dropDataTransferMode.Items.Add("PORT");
            // Uses the same positional storage as the list command, so a stored 1 selects PASV.
            this._dropDataTransferMode.SelectedIndex = Options.Setting.FTPDataTransferMode;


            content.AddRow(this._checkProxyData);
            content.AddRow(this._checkSSLData);
            content.AddRow(this._checkFXP);
            content.AddRow(this._checkSSLFXP);
            // Each drop-down gets its own row behind a fixed-width label, so all four drop-downs
            // start at the same horizontal position.
            content.AddSeparateRow(
                new Label
                {
                    Text = Options.Lang[L.Data_Transfer_Mode] + ":",
                    Width = 300,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                this._dropDataTransferMode);
            content.AddSeparateRow(
                new Label
                {
                    Text = Options.Lang[L.Listing_Command] + ":",
                    Width = 300,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                this._dropListCommand);
            content.AddSeparateRow(
                new Label
                {
                    Text = Options.Lang[L.Listing_Parser] + ":",
                    Width = 300,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                this._dropListParser);
            content.AddSeparateRow(
                new Label
                {
                    Text = Options.Lang[L.Character_Encoding] + ":",
                    Width = 300,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                this._dropEncoding);

            // An empty final row takes up the spare height so the rows above stay at the top.
            content.Add(null);

            // Puts a caption above the framed content, the same page layout OptionFileFilter
            // returns.
            return new DynamicLayout
            {
                Rows =
                {
                    new Caption("FTP " + Options.Lang[L.Setting], 25),
                    new Frame(content, 500)
                }
            };
        }
        #endregion

        #endregion
    }
}
