/*
 * Shows a settings page of three numeric steppers for timeout, retry count and retry delay, read
 * from Options.Setting when Generate builds the page and written back by Save. It writes the same
 * three settings that OptionConnect writes, so when both pages are saved the values from whichever
 * Save runs last are kept. Save reads steppers that only Generate creates, so Generate must come
 * first. The constructor nests an FTP page as a child section.
 */
using Eto;
using Eto.Drawing;
using Eto.Forms;
using FTPRushDesktop.Controls;
using Bitmap = Eto.Drawing.Bitmap;
using Options = FTPRushCore.Settings.Options;
using L = FTPRushCore.Settings.L;

namespace FTPRushDesktop.Settings.OptionDialog
{
    class OptionProtocol:Section
    {
        private NumericStepper _timeout;
        private NumericStepper _retries;
        private NumericStepper _delay;

        public OptionProtocol()
        {
            Add(new OptionFTP());
        }

        public override void Save()
        {
            base.Save();

            // The casts drop any fraction of the stepper's double value; the data-connection
            // timeout is not written by this page.
            Options.Setting.ConnectionTimeOut = (int)_timeout.Value;
            Options.Setting.ConnectionRetryNum = (int)_retries.Value;
            Options.Setting.ConnectionDelay = (int)_delay.Value;
        }

        public override string GetText()
        {
            return Options.Lang[L.Text146_Protocol];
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
            // The timeout cannot go below 1; retries and delay may be 0, and all three stop at
            // 1000.
            _timeout = new NumericStepper()
            {
                Height = 25,
                Width = 100,
                Value = Options.Setting.ConnectionTimeOut,
                MinValue = 1,
                MaxValue = 1000
            };
            _retries = new NumericStepper()
            {
                Height = 25,
                Width = 100,
                Value = Options.Setting.ConnectionRetryNum,
                MinValue = 0,
                MaxValue = 1000,
            };
            _delay = new NumericStepper()
            {
                Height = 25,
                Width = 100,
                Value = Options.Setting.ConnectionDelay,
                MinValue = 0,
                MaxValue = 1000
            };

            layout.AddRow(new Label
            {
                Text = $"{Options.Lang[L.Text083_Timeout]}:",
                Width = 300,
                VerticalAlignment = VerticalAlignment.Center
            }, _timeout);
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
            // The null row soaks up spare height so the three rows stay at the top.
            layout.Add(null);

            // The caption repeats the protocol title that GetText returns, above the framed rows.
            DynamicLayout layoutBig = new DynamicLayout()
            {
                Rows =
                {
                    new Caption(Options.Lang[L.Text146_Protocol], 25),
                    new Frame(layout,500)
                }
            };

            return layoutBig;
        }
    }
}
