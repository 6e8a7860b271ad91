/*
 * Shows a transfer settings page of seven numeric steppers covering the number of simultaneous
 * transfers, three transfer buffer sizes and three direction-specific speed limits. Generate seeds
 * each stepper from Options.Setting and must run before Save, which reads the steppers back as
 * ints after the base Save. The constructor nests a file-exist page as a child section.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushDesktop.Controls;
using Bitmap = Eto.Drawing.Bitmap;
using Options = FTPRushCore.Settings.Options;
using L = FTPRushCore.Settings.L;

namespace FTPRushDesktop.Settings.OptionDialog
{
    class OptionTransfer: Section
    {
        private NumericStepper _maxTransfer;
        private NumericStepper _defaultBuffer;
        private NumericStepper _maxBuffer;
        private NumericStepper _minBuffer;
        private NumericStepper _serverToLocalSpeedLimit;
        private NumericStepper _localToServerSpeedLimit;
        private NumericStepper _serverToServerSpeedLimit;

        public OptionTransfer()
        {
            Add(new OptionFileExist());
        }

        public override void Save()
        {
            // The base Save runs first, then this page's seven values are written.
            base.Save();
            // Each cast drops any fraction of the stepper's double value.
            Options.Setting.TransferMaxNum = (int) _maxTransfer.Value;
            Options.Setting.DefaultTransferBuffer = (int) _defaultBuffer.Value;
            Options.Setting.MaxTransferBuffer = (int)_maxBuffer.Value;
            Options.Setting.MinimumTransferBuffer = (int)_minBuffer.Value;
            Options.Setting.ServerToLocalSpeedLimit = (int)_serverToLocalSpeedLimit.Value;
            Options.Setting.LocalToServerSpeedLimit = (int) _localToServerSpeedLimit.Value;
            Options.Setting.ServerToServerSpeedLimit = (int) _serverToServerSpeedLimit.Value;
        }

        public override string GetText()
        {
            return Options.Lang[L.Text188_Transfer];
        }

        public override Image GetImage()
        {
            return Bitmap.FromResource("FTPRushDesktop.Images.transfer.png").WithSize(16, 16);
        }

        public override Control Generate()
        {
            DynamicLayout layout = new DynamicLayout
            {
                Spacing = new Size(10, 10),
                Padding = new Padding(10)
            };
            _maxTransfer = new NumericStepper()
            {
                Height = 25,
                Width = 100,
                Value = Options.Setting.TransferMaxNum,
                MinValue = 1,
                MaxValue = 100
            };
            // The buffer ranges meet end to end: minimum 1 to 100, default 100 to 1000, maximum
            // 1000 to 10000. Any values picked within these limits therefore keep minimum at or
            // below default and default at or below maximum, for example 100, 100 and 1000.
            _defaultBuffer = new NumericStepper()
            {
                Height = 25,
                Width = 100,
                Value = Options.Setting.DefaultTransferBuffer,
                MinValue = 100,
                MaxValue = 1000
            };
            _maxBuffer = new NumericStepper()
            {
                Height = 25,
                Width = 100,
                Value = Options.Setting.MaxTransferBuffer,
                MinValue = 1000,
                MaxValue = 10000
            };
            _minBuffer = new NumericStepper()
            {
                Height = 25,
                Width = 100,
                Value = Options.Setting.MinimumTransferBuffer,
                MinValue = 1,
                MaxValue = 100
            };
            // The three speed limits share the range 0 to 1,000,000, so 0 can be stored for each.
            _serverToLocalSpeedLimit = new NumericStepper()
            {
                Height = 25,
                Width = 100,
                Value = Options.Setting.ServerToLocalSpeedLimit,
                MinValue = 0,
                MaxValue = 1000000
            };
            _localToServerSpeedLimit = new NumericStepper()
            {
                Height = 25,
                Width = 100,
                Value = Options.Setting.LocalToServerSpeedLimit,
                MinValue = 0,
                MaxValue = 1000000
            };
            _serverToServerSpeedLimit = new NumericStepper()
            {
                Height = 25,
                Width = 100,
                Value = Options.Setting.ServerToServerSpeedLimit,
                MinValue = 0,
                MaxValue = 1000000
            };

            // Rows appear in this order, each label 300 wide so the steppers form one column.
            layout.AddRow(new Label
            {
                Text = $"{Options.Lang[L.Text087_MaxSimultaneousTransfers]}:",
                Width = 300,
                VerticalAlignment = VerticalAlignment.Center
            }, _maxTransfer);
            layout.AddRow(new Label
            {
                Text = $"{Options.Lang[L.Text088_DefaultTransferBuffer]}:",
                Width = 300,
                VerticalAlignment = VerticalAlignment.Center
            }, _defaultBuffer);
            layout.AddRow(new Label
            {
                Text = $"{Options.Lang[L.Text089_MaximumTransferBuffer]}:",
                Width = 300,
                VerticalAlignment = VerticalAlignment.Center
            }, _maxBuffer);
            layout.AddRow(new Label
            {
                Text = $"{Options.Lang[L.Text090_MinimumTransferBuffer]}:",
                Width = 300,
                VerticalAlignment = VerticalAlignment.Center
            }, _minBuffer);
            layout.AddRow(new Label
            {
                Text = $"{Options.Lang[L.Text091_ServerToLocalSpeedLimit]}:",
                Width = 300,
                VerticalAlignment = VerticalAlignment.Center
            }, _serverToLocalSpeedLimit);
            layout.AddRow(new Label
            {
                Text = $"{Options.Lang[L.Text092_LocalToServerSpeedLimit]}:",
                Width = 300,
                VerticalAlignment = VerticalAlignment.Center
            }, _localToServerSpeedLimit);
            layout.AddRow(new Label
            {
                Text = $"{Options.Lang[L.Text093_ServerToServerSpeedLimit]}:",
                Width = 300,
                VerticalAlignment = VerticalAlignment.Center
            }, _serverToServerSpeedLimit);
            // The null row absorbs leftover height, keeping the seven rows at the top.
            layout.Add(null);

            // Places the transfer caption above the framed rows.
            DynamicLayout layoutBig = new DynamicLayout()
            {
                Rows =
                {
                    new Caption(Options.Lang[L.Text188_Transfer], 25),
                    new Frame(layout,500)
                }
            };

            return layoutBig;
        }
    }
}
