/*
 * Shows a settings page of four numeric steppers for the connect timeout, data timeout, retry
 * count and retry delay, each seeded from Options.Setting and bounded between 0 or 1 and 1000.
 * Generate creates the steppers, so it must run before Save, which reads their values back into
 * the same settings as ints. The constructor adds a proxy page as a child section of this one.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushDesktop.Controls;
using Bitmap = Eto.Drawing.Bitmap;
using Options = FTPRushCore.Settings.Options;
using L = FTPRushCore.Settings.L;

namespace FTPRushDesktop.Settings.OptionDialog
{
    class OptionConnect : Section
    {
        NumericStepper _connectTimeout;
        NumericStepper _dataTimeout;
        NumericStepper _retries;
        NumericStepper _delay;

        public OptionConnect()
        {
            Add(new OptionProxy());
        }

        public override void Save()
        {
            base.Save();

            // NumericStepper.Value is a double; the cast drops any fraction, so 12.7 would be
            // stored as 12.
            Options.Setting.ConnectionTimeOut = (int)_connectTimeout.Value;
            Options.Setting.DataConnectionTimeOut = (int)_dataTimeout.Value;
            Options.Setting.ConnectionRetryNum = (int)_retries.Value;
            Options.Setting.ConnectionDelay = (int)_delay.Value;
        }

        public override string GetText()
        {
            return Options.Lang[L.Text082_Connect];
        }

        public override Image GetImage()
        {
            return Bitmap.FromResource("FTPRushDesktop.Images.connect.png").WithSize(16, 16);
        }

        public override Control Generate()
        {
            DynamicLayout layout = new DynamicLayout()
            {
                Spacing = new Size(10, 10),
                Padding = new Padding(10)
            };
            // Timeouts start at 1, while the retry and delay steppers below start at 0, so zero
            // retries or zero delay can be chosen but not a zero timeout.
            _connectTimeout = new NumericStepper()
            {
                Height = 25,
                Width = 100,
                Value = Options.Setting.ConnectionTimeOut,
                MinValue = 1,
                MaxValue = 1000
            };
            _dataTimeout = new NumericStepper()
            {
                Height = 25,
                Width = 100,
                Value = Options.Setting.DataConnectionTimeOut,
                MinValue = 1,
                MaxValue = 1000
            };
            _retries = new NumericStepper()
            {
                Height = 25,
                Width = 100,
                Value = Options.Setting.ConnectionRetryNum,
                MinValue = 0,
                MaxValue = 1000
            };
            _delay = new NumericStepper()
            {
                Height = 25,
                Width = 100,
                Value = Options.Setting.ConnectionDelay,
                MinValue = 0,
                MaxValue = 1000
            };

            // Each label is 300 wide, so the steppers line up in one column beside the labels.
            layout.AddRow(new Label
            {
                Text = $"{Options.Lang[L.Text083_Timeout]}:",
                Width = 300,
                VerticalAlignment = VerticalAlignment.Center
            }, _connectTimeout);
            layout.AddRow(new Label
            {
                Text = $"{Options.Lang[L.Text084_DataTimeout]}:",
                Width = 300,
                VerticalAlignment = VerticalAlignment.Center
            }, _dataTimeout);
            layout.AddRow(new Label
            {
                Text = $"{Options.Lang[L.Text085_ConnectRetry]}:",
                Width = 300,
                VerticalAlignment = VerticalAlignment.Center
            }, _retries);
            layout.AddRow(new Label
            {
                Text = $"{Options.Lang[L.Text086_RetryDelay]}:",
                Width = 300,
                VerticalAlignment = VerticalAlignment.Center
            }, _delay);
            // A null row in an Eto DynamicLayout takes up the spare height, keeping the four rows
            // packed at the top.
            layout.Add(null);

            // Wraps the rows under a caption with the page title, the same text GetText returns.
            DynamicLayout layoutBig = new DynamicLayout()
            {
                Rows =
                {
                    new Caption(Options.Lang[L.Text082_Connect], 25),
                    new Frame(layout,500)
                }
            };

            return layoutBig;
        }
    }
}
