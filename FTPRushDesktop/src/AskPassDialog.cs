/*
 * Asks for the login password of a server, and for its user name when the server has none stored.
 * The constructor locks the user name box when server.Username is set and ticks the save option by
 * default. OK copies both boxes into PassWord and UserName and writes the checkbox into the
 * server's RememberAskPass. Cancel sets both properties to null, which the caller can test after
 * the dialog closes. Enter and Escape, pressed in either text box or on the dialog, trigger OK or
 * Cancel.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushDesktop.Settings.SiteManagerDialog;

namespace FTPRushDesktop
{
    public class AskPassDialog : Dialog
    {
        private TextBox textboxUserName;
        private Label labelUser;
        private PasswordBox textboxPassword;
        private Label labelPass;
        private CheckBox checkRemember;
        /// <summary>
        /// The server object passed in. OK writes RememberAskPass straight onto it, so anyone
        /// holding the same object sees the change.
        /// </summary>
        private Server m_Server;

        public string PassWord { get; set; }
        public string UserName { get; set; }

        public AskPassDialog(Server server)
        {
            //User name
            textboxUserName = new TextBox { Height = SiteManagerDialog.CONTROL_HEIGHT };
            labelUser = new Label { Text = Options.Lang[L.SITE_USER_NAME] + ":", Width = 60, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

            //Password
            textboxPassword = new PasswordBox { Height = SiteManagerDialog.CONTROL_HEIGHT };
            labelPass = new Label { Text = Options.Lang[L.SITE_USER_PASS] + ":", Width = 60, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

            //Save option
            checkRemember = new CheckBox { Text = Options.Lang[L.SAVE_TO_SITEMANAGER] };

            m_Server = server;
            // With a stored user name, the box shows it and is disabled, so OK returns that same
            // name. Otherwise the user types one.
            if (string.IsNullOrEmpty(server.Username))
            {
                textboxUserName.Enabled = true;
                labelUser.Enabled = true;
            }
            else
            {
                textboxUserName.Text = server.Username;
                textboxUserName.Enabled = false;
                labelUser.Enabled = false;
            }
            // Ticked by default, so an OK without touching it sets RememberAskPass to true.
            checkRemember.Checked = true;

            Title = Options.Lang[L.LOGIN_NEED_PASS];

            var labelServer = new Label
            {
                Text = server.Host,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var layout = new DynamicLayout
            {
                Spacing = new Size(40, 10),
                DefaultSpacing = new Size(15, 15),
                Padding = new Padding(20)
            };

            layout.AddSeparateRow(labelServer);
            layout.AddSeparateRow(labelUser, textboxUserName);
            layout.AddSeparateRow(labelPass, textboxPassword);
            layout.AddSeparateRow(checkRemember);

            var OKButton = new Button
            {
                Text = Options.Lang[L.OK],
                ToolTip = "Enter",
                Height = 32,
                Width = 98,
                Image = ImageManager.Yes,
                BackgroundColor = Colors.Transparent,
            };

            var CancelButton = new Button
            {
                Text = Options.Lang[L.CANCEL],
                ToolTip = "Esc",
                Height = 32,
                Width = 98,
                Image = ImageManager.No,
                BackgroundColor = Colors.Transparent,
            };

            OKButton.Click += (sender, args) => OK();
            CancelButton.Click += (sender, args) => Cancel();

            // The text boxes handle Enter and Escape themselves as well as the dialog's OnKeyDown,
            // so the keys act while a box has focus.
            textboxUserName.KeyDown += (sender, args) =>
            {
                if (args.Key == Keys.Enter) OK();
                else if (args.Key == Keys.Escape) Cancel();
            };

            textboxPassword.KeyDown += (sender, args) =>
            {
                if (args.Key == Keys.Enter) OK();
                else if (args.Key == Keys.Escape) Cancel();
            };

            // The null cells on both sides center the two buttons in the row.
            layout.AddSeparateRow(null, OKButton, CancelButton, null);

            Content = layout;
        }

        /// <summary>
        /// Reads the user name box even when it is disabled; in that case it holds server.Username.
        /// Checked.Value relies on the constructor having set the nullable Checked.
        /// </summary>
        void OK()
        {
            PassWord = textboxPassword.Text;
            UserName = textboxUserName.Text;
            m_Server.RememberAskPass = checkRemember.Checked.Value;
            Close();
        }

        /// <summary>
        /// Nulls both properties rather than keeping earlier values, and leaves RememberAskPass on
        /// the server as it was.
        /// </summary>
        void Cancel()
        {
            PassWord = null;
            UserName = null;
            Close();
        }

        /// <summary>
        /// Enter and Escape reach the same OK and Cancel paths as the buttons.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Keys.Enter)
                OK();
            else if (e.Key == Keys.Escape)
                Cancel();
        }
    }
}
