/*
 * Shows the running version beside the latest available version and its release notes, with an
 * option to check for updates at startup. Update, from the button or the Enter key, opens the
 * download page in the default browser and closes the dialog. OK or Escape just closes it.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Settings;

namespace FTPRushDesktop
{
    class VersionDialog : Eto.Forms.Dialog
    {
        /// <summary>
        /// The version parameter is shown as the latest version and history fills the read-only
        /// notes box. The current version comes from Rush.GetFTPRushVersion.
        /// </summary>
        public VersionDialog(string version, string history)
        {
            this.Width = 500;
            this.Title = Options.Lang[L.VersionReleaseNotes];

            var labelCurrentVersion = new Label
            {
                Text = Options.Lang[L.CurrentVersion] + ": " + Rush.GetFTPRushVersion()
            };

            var labelVersion = new Label
            {
                Text = Options.Lang[L.LastestVersion] + ": " + version
            };

            var txtReleaseNotes = new TextArea
            {
                Text = history,
                Height = 320,
                ReadOnly = true,
                CaretIndex = 0
            };

            var btnUpdate = new Button
            {
                Text = Options.Lang[L.Update],
                ToolTip = "Enter",
                Height = 30
            };

            btnUpdate.Click += (s, e) =>
            {
                Update();
            };

            var btnClose = new Button
            {
                Text = Options.Lang[L.OK],
                ToolTip = "Esc",
                Height = 30
            };

            btnClose.Click += (s, e) =>
            {
                Close();
            };

            DynamicLayout layout = new DynamicLayout
            {
                DefaultSpacing = new Size(10, 10),
                DefaultPadding = new Padding(10)
            };
            layout.AddRow(labelVersion);
            layout.AddRow(labelCurrentVersion);
            layout.AddRow(txtReleaseNotes);

            var checkCheckUpdateStartup = new CheckBox
            {
                Text = Options.Lang[L.CheckUpdatePerDay],
                Checked = Options.Setting.CheckUpdateStartup
            };

            // The setting is written as soon as the box is toggled, not when the dialog closes, so
            // closing with Escape keeps the change.
            checkCheckUpdateStartup.CheckedChanged += (s, e) =>
            {
                Options.Setting.CheckUpdateStartup = checkCheckUpdateStartup.Checked.Value;
            };

            layout.AddRow(checkCheckUpdateStartup);

            // The leading null takes up the spare width, pushing both buttons to the right.
            layout.AddSeparateRow(null, btnUpdate, btnClose);

            this.Content = layout;
        }

        /// <summary>
        /// Hands the download page to the system through Eto's Application.Open, then closes, so
        /// the dialog does not stay open behind the browser.
        /// </summary>
        private void Update()
        {
            Eto.Forms.Application.Instance.Open("https://www.downloads.example/download.htm#ftprush");
            this.Close();
        }

        /// <summary>
        /// Enter does the same as the Update button, and Escape the same as OK.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.Key == Keys.Enter)
            {
                Update();
            }
            else if(e.Key == Keys.Escape)
            {
                this.Close();
            }
        }
    }
}
