/*
 * Builds the About dialog: a version line with a link button, a live statistics panel and a
 * credits text, with a logo on the left and an OK button below. The constructor fills the
 * statistics once and then starts a 500 ms System.Timers timer. Each tick hands SetStatisticsText
 * to the UI thread. That method reads the site count, the time since MainForm._startTime and the
 * TransferManager counters, and replaces the panel's text. Closing the dialog disposes the timer.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore;
using static FTPRushCore.Rush;
using FTPRushCore.Settings;
using System;
using System.Timers;

namespace FTPRushDesktop
{
    class AboutDialog : Dialog
    {
        /// <summary>
        /// Holds the statistics text. Every SetStatisticsText call replaces its whole Content, so
        /// it must exist before that method first runs.
        /// </summary>
        private Panel _statisticsArea;

        public AboutDialog()
        {
            this.Title = Options.Lang[L.ABOUT] + " FTP Rush";
            this.Width = 600;

            var website = new LinkButton { Text = "https://www.vendor-home.example" };
            // Clicking passes the address to the platform's default handler through
            // Application.Open.
            website.Click += (s, e) => { Application.Instance.Open("https://www.vendor-home.example"); };

            var label = new Label { Text = "FTP Rush " + Rush.GetFTPRushVersion() };

            var versionPanel = new StackLayout  //version information
            {
                Spacing = 3,
                Padding = new Padding(5),
                Items = { label, website }
            };

            var versionArea = new GroupBox { Content = versionPanel };

            var thanksText = new TextArea //thanks to...
            {
                Size = new Size(360, 80),
                Text = "FluentFTP - Sam Carter\n" +
                       "SSH.Net - Lee Jordan\n" +
                       "Newtonsoft.Json - Pat Morgan\n" +
                       "\n" +
                       Options.Lang[L.TRANSLATORS] + ":\n" +
                       "German - Chris Baker\n" +
                       "Dutch - Dana Hill\n" +
                       "Italian - Jordan Reed and Casey Lane\n" +
                       "French - Morgan Blake\n" +
                       "Korean - SkyUser\n" +
                       "Portuguese (Brazil) - Taylor Brooks\n" +
                       "Arabic - Riley Stone\n" +
                       "Spanish - Avery Quinn\n" +
                       "Swedish - Drew\n" +
                       "Russian - Cameron Wells\n" +
                       "Hungarian - Parker Gray\n" +
                       "Japanese - Jesse Park"
            };

            var thanksArea = new GroupBox { Content = thanksText, Padding = new Padding(3) };

            // Created before the SetStatisticsText call below, because that method writes into
            // this panel.
            _statisticsArea = new Panel { Width = 380, Padding = new Padding(5) };
            SetStatisticsText();
            var statisticsArea = new GroupBox { Content = _statisticsArea, };

            var dl = new DynamicLayout { Spacing = new Size(0, 5) };

            dl.AddRow(new Label { Text = Options.Lang[L.VERSION_INFORMATION], Height = 22, VerticalAlignment = VerticalAlignment.Bottom });
            dl.AddRow(versionArea);

            dl.AddRow(new Label { Text = Options.Lang[L.STATISTICS], Height = 22, VerticalAlignment = VerticalAlignment.Bottom });
            dl.AddRow(statisticsArea);

            dl.AddRow(new Label { Text = Options.Lang[L.THANKS_TO] + " && " + Options.Lang[L.TRANSLATORS], Height = 22, VerticalAlignment = VerticalAlignment.Bottom });
            dl.AddRow(thanksArea);

            // A null row takes up the leftover height, so the labelled groups stay packed at the
            // top.
            dl.AddRow(null);

            var icon = new ImageView { Image = Bitmap.FromResource("FTPRushDesktop.Images.about.png") };
            var aboutLogo = new Panel { Content = icon, BackgroundColor = Color.Parse("#0078d7"), Padding = 1 };

            var displayOkButton = new Button
            {
                Text = Options.Lang[L.OK],
                Image = ImageManager.Yes,
                Height = 32,
                Width = 98,
                BackgroundColor = Colors.Transparent,
            };

            displayOkButton.Click += (s, e) =>
            {
                Close();
            };

            var dialogLayout = new DynamicLayout
            {
                Spacing = new Size(10, 10),
                Padding = new Padding(10)
            };

            // The first block puts the logo to the left of the content, with yscale false so the
            // block does not stretch vertically. The second block has a null cell with xscale
            // true, which pushes the OK button to the right edge.
            dialogLayout.BeginVertical(spacing: new Size(10, 10), yscale: false);
            dialogLayout.BeginHorizontal();
            dialogLayout.Add(aboutLogo);
            dialogLayout.Add(dl);
            dialogLayout.EndHorizontal();
            dialogLayout.EndVertical();
            dialogLayout.BeginVertical();
            dialogLayout.BeginHorizontal();
            dialogLayout.Add(null, true);
            dialogLayout.Add(displayOkButton);
            dialogLayout.EndHorizontal();
            dialogLayout.EndVertical();

            Content = dialogLayout;

            // Elapsed fires on a thread-pool thread, not the UI thread. The only other reference
            // to this local timer is the Closed handler that disposes it.
            Timer _updateTimer = new Timer(500.0);
            _updateTimer.Elapsed += OnUpdateTimerEvent;
            _updateTimer.Enabled = true;
            // The timer would tick on after the dialog is gone.
            Closed += (sender, e) => _updateTimer.Dispose();

            // Gives OK the initial focus. Enter and Escape close the dialog through OnKeyDown
            // whichever control has focus.
            displayOkButton.Focus();
        }

        /// <summary>
        /// Runs off the UI thread. AsyncInvoke queues the refresh on the UI thread without waiting,
        /// because Eto controls may only be changed there.
        /// </summary>
        private void OnUpdateTimerEvent(object source, ElapsedEventArgs e)
        {
            Application.Instance.AsyncInvoke(() => { SetStatisticsText(); });
        }

        /// <summary>
        /// Rebuilds the whole statistics text from current values on each call, so repeated calls
        /// just overwrite the panel.
        /// </summary>
        private void SetStatisticsText()
        {
            // Whole seconds; a run of a day or more shows its days first, so 26 h 5 m reads
            // 1.02:05:00.
            var siteManage = string.Format("{0}: {1}\t{2}: {3}", Options.Lang[L.SITE_COUNT],
                FTPRushCore.Settings.SiteManager.SiteSetting.GetSiteCount(), Options.Lang[L.RUNNING_TIME], TimeSpan.FromSeconds((int)(DateTime.Now - MainForm._startTime).TotalSeconds));
            // Each transfer block has a localized heading, then a file count and a byte total
            // shown through FormatBytes. This block starts with its own newline, so with the
            // joining newline below it leaves one blank line under the site-count line.
            var localserver = string.Format("\n{0}\n{1}: {2}  {3}: {4}", Options.Lang[L.LOCAL_SERVER],
                Options.Lang[L.FILE_NUMBER], FTPRushCore.Transfer.TransferManager.Instance().Server_Local_File,
                Options.Lang[L.FILE_SIZE], FTPRushCore.Transfer.TransferManager.Instance().Server_Local_Size.FormatBytes());
            var localsite = string.Format("{0}\n{1}: {2}  {3}: {4}", Options.Lang[L.LOCAL_SITE],
                Options.Lang[L.FILE_NUMBER], FTPRushCore.Transfer.TransferManager.Instance().Local_Server_File,
                Options.Lang[L.FILE_SIZE], FTPRushCore.Transfer.TransferManager.Instance().Local_Server_Size.FormatBytes());
            var serversite = string.Format("{0}\n{1}: {2}  {3}: {4}", Options.Lang[L.INTERSITE],
                Options.Lang[L.FILE_NUMBER], FTPRushCore.Transfer.TransferManager.Instance().Server_Server_File,
                Options.Lang[L.FILE_SIZE], FTPRushCore.Transfer.TransferManager.Instance().Server_Server_Size.FormatBytes());
            // Joins the four blocks with newlines, in a fixed order: sites and running time,
            // server to local, local to server, then server to server.
            _statisticsArea.Content = siteManage + "\n" + localserver + "\n" + localsite + "\n" + serversite;
        }

        /// <summary>
        /// Enter and Escape both just close the dialog after the base handler runs, and no result
        /// is recorded either way.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Keys.Enter || e.Key == Keys.Escape)
                this.Close();
        }
    }

}
