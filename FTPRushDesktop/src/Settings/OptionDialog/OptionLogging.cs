/*
 * Edits the logging options: whether log lines show the time, whether the log goes to a file, that
 * file's name, and an optional size limit in MiB. Generate builds the controls from the current
 * settings, and Save copies their values back, so Generate must run first. SetControl keeps the
 * file controls enabled only while logging to file is on, and the size stepper only while the
 * limit is also checked. Both checkboxes call SetControl when they change, and Generate calls it
 * once at the end.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using static FTPRushCore.Settings.Options;
using System.IO;
using FTPRushCore.Settings;

namespace FTPRushDesktop.Settings.OptionDialog
{
    class OptionLogging : Section
    {

        CheckBox _showTime;
        CheckBox _logToFile;
        CheckBox _checkLimitSize;

        TextBox _textFileName;

        NumericStepper _textLimitSize;

        Button _button;

        Label _label_file;
        Label _label_Mib;

        /// <summary>
        /// Enables controls based on two checkboxes. With log-to-file off, the file name, the
        /// browse button, the limit checkbox, the stepper and both labels are all disabled. With it
        /// on, the file controls and the limit checkbox are enabled, and the stepper and MiB label
        /// follow the limit checkbox. For example, file on and limit off leaves only the stepper
        /// and the MiB label disabled.
        /// </summary>
        void SetControl()
        {
            if (_logToFile.Checked == true)
            {
                _textFileName.Enabled = true;
                _button.Enabled = true;

                _checkLimitSize.Enabled = true;
                _label_file.Enabled = true;

                if (_checkLimitSize.Checked == true)
                {
                    _textLimitSize.Enabled = true;
                    _label_Mib.Enabled = true;
                }
                else
                {
                    _textLimitSize.Enabled = false;
                    _label_Mib.Enabled = false;
                }

            }
            else
            {
                _textFileName.Enabled = false;
                _button.Enabled = false;
                _textLimitSize.Enabled = false;
                _checkLimitSize.Enabled = false;
                _label_file.Enabled = false;
                _label_Mib.Enabled = false;
            }
        }

        public override void Save()
        {
            // Values are saved even from disabled controls, so the file name and limit are kept
            // while logging to file is off.
            Setting.ShowTimeLog = _showTime.Checked.Value;
            Setting.LogToFile = _logToFile.Checked.Value;
            Setting.LimitLogFile = _checkLimitSize.Checked.Value;
            Setting.LogFileName = _textFileName.Text;
            // Value is a double, and the cast drops any fraction; MinValue and MaxValue keep it
            // within 1 to 1000000.
            Setting.LimitLogFileSize = (long)_textLimitSize.Value;

            base.Save();
        }

        public override Control Generate()
        {
            DynamicLayout layout = new DynamicLayout()
            {
                DefaultSpacing = new Size(10, 10),
                Padding = new Padding(10)
            };

            _showTime = new CheckBox
            {
                Text = Options.Lang[L.ShowTimeInLog],
                Checked = Setting.ShowTimeLog
            };

            _logToFile = new CheckBox
            {
                Text = Options.Lang[L.LogToFile],
                Checked = Setting.LogToFile
            };

            // Changing either checkbox reruns SetControl so the enabled state follows at once.
            _logToFile.CheckedChanged += (object b, EventArgs e) =>
            {
                SetControl();
            };

            _checkLimitSize = new CheckBox
            {
                Text = Options.Lang[L.LimitFileSize] + ":",
                Checked = Setting.LimitLogFile
            };

            _checkLimitSize.CheckedChanged += (object b, EventArgs e) =>
            {
                SetControl();
            };

            _textFileName = new TextBox()
            {
                Text = Setting.LogFileName,
                Height = OptionsDialog.CONTROL_HEIGHT
            };

            // The stepper allows 1 through 1000000, and its number is the size shown beside the
            // MiB label.
            _textLimitSize = new NumericStepper
            {
                Value = Setting.LimitLogFileSize,
                MinValue = 1,
                MaxValue = 1000000,
                Height = OptionsDialog.CONTROL_HEIGHT
            };

            _label_file = new Label
            {
                Text = Options.Lang[L.File]+":",
                VerticalAlignment = VerticalAlignment.Center
            };

            _label_Mib = new Label
            {
                Text = "MiB",
                VerticalAlignment = VerticalAlignment.Center
            };

            _button = new Button
            {
                Image = Bitmap.FromResource("FTPRushDesktop.Images.folder.png").WithSize(24, 24),
                Width = 30,
                Height = OptionsDialog.CONTROL_HEIGHT,
                BackgroundColor = SystemColors.ControlBackground,
                ImagePosition = ButtonImagePosition.Overlay
            };

            _button.Click += (object obj, EventArgs sender) =>
            {
                // Choosing a file replaces the name in the text box; cancelling keeps it.
                SaveFileDialog dialog = new SaveFileDialog();

                if (dialog.ShowDialog(null) == DialogResult.Ok)
                {
                    _textFileName.Text = dialog.FileName;
                }
            };

            DynamicLayout fileName = new DynamicLayout()
            {
                DefaultSpacing = new Size(-1, 0)
            };

            fileName.BeginHorizontal();
            // The text box stretches to fill the row while the browse button keeps its width.
            fileName.Add(_textFileName, true);
            fileName.Add(_button, false);
            fileName.EndHorizontal();

            layout.AddRow(_showTime);
            layout.AddRow(_logToFile);

            // The empty 10-wide label indents the file and limit rows under the log-to-file
            // checkbox.
            layout.AddSeparateRow(new Label { Width = 10 },_label_file, fileName);

            layout.AddSeparateRow(new Label { Width = 10 }, _checkLimitSize,_textLimitSize, _label_Mib);

            layout.Add(null);

            // SetControl touches every file control, so it can only run once all of them exist.
            // This call sets the starting enabled state, because the CheckedChanged handlers were
            // attached after Checked was set and did not run for the loaded values.
            SetControl();

            var moduleControl = new DynamicLayout
            {
                Rows =
                {

                    new Controls.Caption(Options.Lang[L.Logging],25),
                    new Controls.Frame(layout,500),

                }
            };

            return moduleControl;
        }

        public override string GetText()
        {
            return Options.Lang[L.Logging];
        }

        public override Image GetImage()
        {
            return Bitmap.FromResource("FTPRushDesktop.Images.log.png").WithSize(16, 16);
        }

    }
}
