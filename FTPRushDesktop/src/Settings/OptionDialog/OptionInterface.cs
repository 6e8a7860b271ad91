/*
 * Shows the console colors, the console font and the file-size unit as editable controls. Generate
 * loads them from the desktop and core settings, and Save writes them back. Generate creates every
 * picker and radio button that Save reads, so it must run first. The three radio buttons share one
 * group, and Save turns whichever one is checked into a SizeType value. The font is kept in
 * settings as family, size, style and decoration, which Generate joins into one Font and Save
 * splits apart again.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using static FTPRushCore.Settings.Options;
using FTPRushCore.Settings;

namespace FTPRushDesktop.Settings.OptionDialog
{
    class OptionInterface: Section
    {

        /// <summary>
        /// Each color picker maps one-to-one to a DesktopSettings color: command, response, error,
        /// status and background.
        /// </summary>
        ColorPicker _commandColorPicker;
        ColorPicker _respondColorPicker;
        ColorPicker _errorColorPicker;
        ColorPicker _statusColorPicker;
        ColorPicker _backgroudColorPicker;
        FontPicker _fontPicker;


        /// <summary>
        /// Radio buttons for the size unit. Only one can be checked at a time, because the other
        /// two join _byteRadio's group.
        /// </summary>
        RadioButton _byteRadio;
        RadioButton _binaryRadio;
        RadioButton _decimalRadio;

        public override void Save()
        {
            // Checked is a nullable bool, so comparing with true treats null as unchecked; if no
            // radio is checked the final else saves Decimal.
            if (_byteRadio.Checked == true)
            {
                Setting.SizeType = SizeType.Byte;
            }
            else if (_binaryRadio.Checked == true)
            {
                Setting.SizeType = SizeType.Binary;
            }
            else
            {
                Setting.SizeType = SizeType.Decimal;
            }

            // Every color is copied back from its picker, whether or not the user changed it.
            DesktopOptions.DesktopSettings.CommandColor = _commandColorPicker.Value;
            DesktopOptions.DesktopSettings.ResponseColor = _respondColorPicker.Value;
            DesktopOptions.DesktopSettings.StatusColor = _statusColorPicker.Value;
            DesktopOptions.DesktopSettings.ErrorColor = _errorColorPicker.Value;
            DesktopOptions.DesktopSettings.BackgroundColor = _backgroudColorPicker.Value;

            // The font is stored as four separate parts, the same parts Generate uses to rebuild
            // it.
            DesktopOptions.DesktopSettings.FontFamily = _fontPicker.Value.FamilyName;
            DesktopOptions.DesktopSettings.FontSize = _fontPicker.Value.Size;
            DesktopOptions.DesktopSettings.FontStyle = _fontPicker.Value.FontStyle;
            DesktopOptions.DesktopSettings.FontDecoration = _fontPicker.Value.FontDecoration;

            base.Save();
        }

        public override string GetText()
        {
            return Options.Lang[L.Interface];
        }

        public override Image GetImage()
        {
            return Bitmap.FromResource("FTPRushDesktop.Images.interface.png").WithSize(16, 16);
        }

        public override Control Generate()
        {
            DynamicLayout layout = new DynamicLayout()
            { 
                DefaultSpacing = new Size(10,10),
                Padding = new Padding(10)
            };

            _commandColorPicker = new ColorPicker();
            _respondColorPicker = new ColorPicker();
            _errorColorPicker = new ColorPicker();
            _statusColorPicker = new ColorPicker();
            _backgroudColorPicker = new ColorPicker();
            _fontPicker = new FontPicker();

            // The pickers start with the current settings, so a save with no edits writes the same
            // values back.
            _commandColorPicker.Value = DesktopOptions.DesktopSettings.CommandColor;
            _respondColorPicker.Value = DesktopOptions.DesktopSettings.ResponseColor;
            _errorColorPicker.Value = DesktopOptions.DesktopSettings.ErrorColor;
            _statusColorPicker.Value = DesktopOptions.DesktopSettings.StatusColor;
            _backgroudColorPicker.Value = DesktopOptions.DesktopSettings.BackgroundColor;

            // A single Font is built from the four stored parts so that one FontPicker can edit
            // them together.
            _fontPicker.Value = new Font(DesktopOptions.DesktopSettings.FontFamily, DesktopOptions.DesktopSettings.FontSize,
                DesktopOptions.DesktopSettings.FontStyle, DesktopOptions.DesktopSettings.FontDecoration);

            layout.AddRow(new Label { Text = Options.Lang[L.CommandColor] + ":", Width = 200 }, _commandColorPicker);
            layout.AddRow(new Label { Text = Options.Lang[L.ResponseColor] + ":", Width = 200 }, _respondColorPicker);
            layout.AddRow(new Label { Text = Options.Lang[L.ErrorColor] + ":", Width = 200 }, _errorColorPicker);
            layout.AddRow(new Label { Text = Options.Lang[L.StatusColor] + ":", Width = 200 }, _statusColorPicker);
            layout.AddRow(new Label { Text = Options.Lang[L.BackgroundColor] + ":", Width = 200 }, _backgroudColorPicker);

            layout.AddRow(new Label { Text = Options.Lang[L.ConsoleFont] + " " + Options.Lang[L.Font] + ":", Width = 200 }, _fontPicker);

            // The null row adds empty space below the pickers.
            layout.Add(null);

            GroupBox groupBoxColor = new GroupBox
            {
                Text = Options.Lang[L.ConsoleFont] + " " + Options.Lang[L.Color],
                Content = layout
            };

            DynamicLayout layout2 = new DynamicLayout()
            {
                DefaultSpacing = new Size(10, 10),
                Padding = new Padding(10)
            };

            // Each radio button starts checked only if the setting equals its unit, so the one
            // matching the current SizeType starts selected.
            _byteRadio = new RadioButton
            {
                Text = Options.Lang[L.Byte],
                Checked = (Setting.SizeType == SizeType.Byte)
            };

            // Passing _byteRadio puts this button in its group, so checking it unchecks the
            // others.
            _binaryRadio = new RadioButton(_byteRadio)
            {
                Text = Options.Lang[L.SpacedBinary],
                Checked = (Setting.SizeType == SizeType.Binary)
            };

            _decimalRadio = new RadioButton(_byteRadio)
            {
                Text = Options.Lang[L.SpacedDecimal],
                Checked = (Setting.SizeType == SizeType.Decimal)
            };

            layout2.AddRow(_byteRadio);
            layout2.AddRow(_binaryRadio);
            layout2.AddRow(_decimalRadio);

            layout2.Add(null);

            GroupBox groupBoxFileSize = new GroupBox
            {
                Text = Options.Lang[L.FileSize],
                Content = layout2
            };

            DynamicLayout layout3 = new DynamicLayout()
            {
                DefaultSpacing = new Size(10, 10),
                Padding = new Padding(10)
            };

            layout3.AddRow(groupBoxColor);
            layout3.AddRow(groupBoxFileSize);
            // yscale: true lets the empty last row take the spare height, which keeps both group
            // boxes at the top.
            layout3.Add(null, yscale: true);

            var moduleControl = new DynamicLayout
            {
                Rows =
                {

                    new Controls.Caption(Options.Lang[L.Interface],25),
                    new Controls.Frame(layout3,500),

                }
            };

            return moduleControl;
        }
    }
}
