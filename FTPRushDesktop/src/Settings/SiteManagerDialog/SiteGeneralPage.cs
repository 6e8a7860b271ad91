/*
 * Builds the general settings tab for one server: protocol, host, port, encryption, credentials,
 * default local and remote folders, proxy and notes. The constructor creates and aligns the
 * controls, fills the protocol and proxy lists, wires the handlers, lays out the rows and finally
 * loads the server's stored values. SelectProtocol reshapes the form for the chosen protocol and
 * runs again whenever the protocol changes. The _portChanged flag decides whether protocol and
 * encryption changes may overwrite the port with a default. Save writes the controls back to the
 * server, and Check validates the host.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Protocol;
using FTPRushCore.Settings;

namespace FTPRushDesktop.Settings.SiteManagerDialog
{
    internal class SiteGeneralPage : SitePage
    {
        private TextBox textboxHost;
        private Label labelHost;
        private NumericStepper textboxPort;
        private Label labelPort;
        private TextBox textboxUserName;
        private Label labelUser;
        private PasswordBox textboxPassword;
        private Label labelPass;
        private DropDown comboBoxProtocol;
        private Label labelProtocol;
        private CheckBox checkBoxRemeberToken;
        private DropDown comboFTPEncrypt;
        private Label labelFTPEncrypt;
        private TextArea textNotes;
        private Label labelNotes;
        private Label labelLocalDir;
        private Label labelRemoteDir;
        private TextBox textLocalDir;
        private TextBox textRemoteDir;
        private Button buttonBrowse;
        private Label labelProxy;
        private DropDown comboxProxy;

        /// <summary>
        /// True means the port must be left alone. It is cleared once stored values are loaded and
        /// set again whenever the user types into the port box.
        /// </summary>
        private bool _portChanged;
        private Label empty_label;

        public SiteGeneralPage(Server server)
            : base(server)
        {
            textboxHost = new TextBox { Height = SiteManagerDialog.CONTROL_HEIGHT };
            labelHost = new Label { Text = Options.Lang[L.Host] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

            // The range 1 to 65535 covers every valid TCP port, and Save casts the value back to
            // int.
            textboxPort = new NumericStepper { Height = SiteManagerDialog.CONTROL_HEIGHT, MinValue = 1, MaxValue = 65535 };
            labelPort = new Label { Text = Options.Lang[L.Port] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

            textboxUserName = new TextBox { Height = SiteManagerDialog.CONTROL_HEIGHT };
            labelUser = new Label { Text = Options.Lang[L.User] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

            textboxPassword = new PasswordBox { Height = SiteManagerDialog.CONTROL_HEIGHT };
            labelPass = new Label { Text = Options.Lang[L.Password] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

            comboBoxProtocol = new DropDown { Height = SiteManagerDialog.CONTROL_HEIGHT };
            labelProtocol = new Label { Text = Options.Lang[L.ProtocolText] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

            checkBoxRemeberToken = new CheckBox { Text = Options.Lang[L.RememberOAuthToken], Height = SiteManagerDialog.CONTROL_HEIGHT };

            comboFTPEncrypt = new DropDown { Height = SiteManagerDialog.CONTROL_HEIGHT };
            labelFTPEncrypt = new Label { Text = Options.Lang[L.FtpEncSelector] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

            textNotes = new TextArea();
            labelNotes = new Label { Text = Options.Lang[L.Notes] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Top };

            labelLocalDir = new Label { Text = Options.Lang[L.LocalDir] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            labelRemoteDir = new Label { Text = Options.Lang[L.RemoteDir] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            textLocalDir = new TextBox { Height = SiteManagerDialog.CONTROL_HEIGHT };
            textRemoteDir = new TextBox { Height = SiteManagerDialog.CONTROL_HEIGHT };

            buttonBrowse = new Button()
            {
                ToolTip = Options.Lang[L.Browse],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.folder.png").WithSize(24, 24),
                Width = 30,
                Height = SiteManagerDialog.CONTROL_HEIGHT,
                BackgroundColor = SystemColors.ControlBackground,
                ImagePosition = ButtonImagePosition.Overlay
            };

            labelProxy = new Label { Text = Options.Lang[L.ProxySet] + ":", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            comboxProxy = new DropDown { Height = SiteManagerDialog.CONTROL_HEIGHT };

            // Set before any stored value is loaded, so the SelectProtocol call at the end of the
            // constructor keeps the saved port instead of applying a default.
            _portChanged = true;
            empty_label = new Label();

            // Every label is given the widest measured text width, rounded up by Size.Ceiling,
            // plus 5, so the input column lines up. For example, widths 40, 72 and 55 give 72, and
            // each label becomes 77 wide.
            var widestLabel = 0;
            var labels = new[] { labelHost, labelPort, labelUser, labelPass, labelProtocol, labelFTPEncrypt, labelLocalDir, labelRemoteDir, labelProxy, labelNotes };
            foreach (var label in labels)
            {
                widestLabel = Size.Ceiling(label.Font.MeasureString(label.Text)).Width > widestLabel
                    ? Size.Ceiling(label.Font.MeasureString(label.Text)).Width
                    : widestLabel;
            }

            foreach (var label in labels)
            {
                label.Width = widestLabel + 5;
            }

            // Any typed input marks the port as chosen by the user, so later protocol or
            // encryption changes stop resetting it.
            textboxPort.TextInput += (obj, e) => _portChanged = true;

            // Each item's text is the protocol description. No Key is set, so Eto uses the text as
            // the key, which makes SelectedKey the string that GetProtocolFromDescription expects.
            foreach (var protocol in ProtocolHelper.GetDescriptions())
            {
                comboBoxProtocol.Items.Add(new ImageListItem { Text = protocol, Image = ImageManager.GetImage(ProtocolHelper.GetProtocolFromDescription(protocol)) });
            }

            // This is selected before the change handler below is attached, so loading the stored
            // protocol does not trigger SelectProtocol or ReloadData here.
            if (ServerItem != null)
            {
                comboBoxProtocol.SelectedKey = ProtocolHelper.GetProtocolDescription(ServerItem.Protocol);
            }

            // When the user changes the protocol, the form is reshaped and
            // SiteManagerDialog.ReloadData is given the newly chosen protocol.
            comboBoxProtocol.SelectedIndexChanged += (sender, eventArgs) =>
            {
                SelectProtocol();
                SiteManagerDialog.ReloadData(ProtocolHelper.GetProtocolFromDescription(comboBoxProtocol.SelectedKey));
            };

            // Rebuilding the list in SelectProtocol can leave the index at -1, and that case is
            // ignored. Otherwise, unless the user typed a port, index 1 selects the secure
            // default. For FTP that is 990, and every other index, including explicit TLS at 2,
            // gives 21. For WingWeb, HTTPS gives 443 and HTTP gives 80.
            comboFTPEncrypt.SelectedIndexChanged += (sender, eventArgs) =>
            {
                if (comboFTPEncrypt.SelectedIndex == -1) return;

                if (ProtocolHelper.GetProtocolFromDescription(comboBoxProtocol.SelectedKey) == ServerProtocol.FTP)
                {
                    if (!_portChanged)
                    {
                        textboxPort.Value = comboFTPEncrypt.SelectedIndex == 1 ? 990 : 21;
                    }
                }
                else if (ProtocolHelper.GetProtocolFromDescription(comboBoxProtocol.SelectedKey) == ServerProtocol.WingWeb)
                {
                    if (!_portChanged)
                    {
                        textboxPort.Value = comboFTPEncrypt.SelectedIndex == 1 ? 443 : 80;
                    }
                }
            };

            buttonBrowse.Click += (obj, sender) =>
            {
                // A modal folder picker owned by the site manager window. The local path is
                // replaced only when the user confirms with OK, and the chosen folder first passes
                // through Rush.FormatDir.
                var dialog = new SelectFolderDialog();
                if (dialog.ShowDialog(SiteManagerDialog.SiteManagerWindow) == DialogResult.Ok)
                {
                    textLocalDir.Text = Rush.FormatDir(dialog.Directory);
                }
            };

            // Positions in this list matter: 0 means no proxy, 1 means the default proxy, and 2
            // onward follow Options.Setting.ProxyServers in order. The server keeps only the
            // position, in ProxyServerIndex.
            comboxProxy.Items.Add(new ListItem() { Text = Options.Lang[L.DoNoUse] });
            comboxProxy.Items.Add(new ListItem() { Text = Options.Lang[L.Default] });
            foreach (var proxy in Options.Setting.ProxyServers)
            {
                comboxProxy.Items.Add(new ListItem() { Text = proxy.Name });
            }

            // Rows appear top to bottom in this order. The token checkbox sits beside an empty
            // label so that it lines up with the inputs.
            Layout.AddRow(labelProtocol, comboBoxProtocol);
            Layout.AddRow(empty_label, checkBoxRemeberToken);
            Layout.AddRow(labelHost, textboxHost);
            Layout.AddRow(labelPort, textboxPort);
            Layout.AddRow(labelFTPEncrypt, comboFTPEncrypt);
            Layout.AddRow(labelUser, textboxUserName);
            Layout.AddRow(labelPass, textboxPassword);
            // In the local folder row, the text box takes the spare width and the browse button
            // keeps its fixed width of 30 beside it.
            var localDir = new DynamicLayout() { DefaultSpacing = new Size(-1, 0) };
            localDir.BeginHorizontal();
            localDir.Add(textLocalDir, true);
            localDir.Add(buttonBrowse, false);
            localDir.EndHorizontal();
            Layout.AddRow(labelLocalDir, localDir);
            Layout.AddRow(labelRemoteDir, textRemoteDir);
            Layout.AddRow(labelProxy, comboxProxy);
            Layout.AddRow(labelNotes, textNotes);

            if (ServerItem != null)
            {
                // A stale index falls back to 0 (no proxy) and is written straight into the server
                // object. For example, with two proxies the list holds four items, so a stored 4
                // becomes 0.
                if (ServerItem.ProxyServerIndex >= comboxProxy.Items.Count || ServerItem.ProxyServerIndex < 0)
                {
                    ServerItem.ProxyServerIndex = 0;
                }

                textboxHost.Text = ServerItem.Host;
                textboxPort.Value = ServerItem.Port;
                textboxUserName.Text = ServerItem.Username;
                textboxPassword.Text = ServerItem.Password;
                textNotes.Text = ServerItem.Notes;
                textLocalDir.Text = ServerItem.DefaultLocalPath;
                textRemoteDir.Text = ServerItem.DefaultRemotePath;
                comboxProxy.SelectedIndex = ServerItem.ProxyServerIndex;
                checkBoxRemeberToken.Checked = ServerItem.SaveToken;

                // This runs while _portChanged is still true, so the stored port survives.
                // Clearing the flag afterwards lets later protocol or encryption changes apply
                // default ports until the user types one.
                SelectProtocol();
                _portChanged = false;
            }
        }

        /// <summary>
        /// Copies every field back to the server; encryption is saved only for FTP and WingWeb, so
        /// other protocols keep their stored values.
        /// </summary>
        public override void Save()
        {
            if (ServerItem != null)
            {
                ServerItem.Host = textboxHost.Text;
                ServerItem.Port = (int)textboxPort.Value;
                ServerItem.Username = textboxUserName.Text;
                ServerItem.Password = textboxPassword.Text;
                ServerItem.Notes = textNotes.Text;
                ServerItem.DefaultLocalPath = textLocalDir.Text;
                ServerItem.DefaultRemotePath = textRemoteDir.Text;
                ServerItem.ProxyServerIndex = comboxProxy.SelectedIndex;
                ServerItem.SaveToken = checkBoxRemeberToken.Checked.Value;

                ServerItem.Protocol = ProtocolHelper.GetProtocolFromDescription(comboBoxProtocol.SelectedKey);

                if (ServerItem.Protocol == ServerProtocol.FTP)
                {
                    // The item at position i must stand for the FTPEnryptMode value i, the same
                    // mapping SelectProtocol relies on when it preselects the stored mode.
                    ServerItem.FTPEnryptMode = (FTPEnryptMode)comboFTPEncrypt.SelectedIndex;
                }
                else if (ServerItem.Protocol == ServerProtocol.WingWeb)
                {
                    // Index 1 (HTTPS) stores true and index 0 (HTTP) stores false.
                    ServerItem.UseHTTPS = comboFTPEncrypt.SelectedIndex != 0;
                }
            }
        }

        /// <summary>
        /// Does nothing without a server or a selected protocol. For FTP (three modes) or WingWeb
        /// (HTTP, HTTPS), the encryption row is rebuilt and preselected from the server's stored
        /// setting, not from the previous choice in the list. Every other protocol hides that row.
        /// </summary>
        private void SelectProtocol()
        {
            if (ServerItem == null || comboBoxProtocol.SelectedKey == null)
            {
                return;
            }

            var protocol = ProtocolHelper.GetProtocolFromDescription(comboBoxProtocol.SelectedKey);

            if (protocol == ServerProtocol.FTP)
            {
                labelFTPEncrypt.Visible = true;
                comboFTPEncrypt.Visible = true;
                comboFTPEncrypt.Items.Clear();
                comboFTPEncrypt.Items.Add(new ListItem { Text = Options.Lang[L.PlainFTP] });
                comboFTPEncrypt.Items.Add(new ListItem { Text = Options.Lang[L.ImplicitFtpOverTls] });
                comboFTPEncrypt.Items.Add(new ListItem { Text = Options.Lang[L.ExplicitFtpOverTls] });
                comboFTPEncrypt.SelectedIndex = (int)ServerItem.FTPEnryptMode;
                if (!_portChanged)
                {
                    // Only a stored FtpOverTLS mode gets 990, and any other stored mode gets 21.
                    // SFTP below gets 22 under the same rule.
                    textboxPort.Value = ServerItem.FTPEnryptMode == FTPEnryptMode.FtpOverTLS ? 990 : 21;
                }
            }
            else if (protocol == ServerProtocol.WingWeb)
            {
                labelFTPEncrypt.Visible = true;
                comboFTPEncrypt.Visible = true;
                comboFTPEncrypt.Items.Clear();
                comboFTPEncrypt.Items.Add(new ListItem { Text = "HTTP" });
                comboFTPEncrypt.Items.Add(new ListItem { Text = "HTTPS" });
                comboFTPEncrypt.SelectedIndex = ServerItem.UseHTTPS ? 1 : 0;
                if (!_portChanged)
                {
                    textboxPort.Value = !ServerItem.UseHTTPS ? 80 : 443;
                }
            }
            else
            {
                labelFTPEncrypt.Visible = false;
                comboFTPEncrypt.Visible = false;

                if (protocol == ServerProtocol.SFTP && !_portChanged)
                {
                    textboxPort.Value = 22;
                }
            }

            // This chain runs independently of the one above. Google Drive reuses the user and
            // password boxes for an Id and a Secret. OneDrive, Yandex and DropBox hide host, port
            // and credentials and show the token checkbox instead. Every other protocol shows the
            // standard fields and restores the User and Password captions that the Google Drive
            // branch may have replaced.
            if (protocol == ServerProtocol.GoogleDrive)
            {
                labelHost.Visible = false;
                textboxHost.Visible = false;
                labelPort.Visible = false;
                textboxPort.Visible = false;
                labelUser.Visible = true;
                labelPass.Visible = true;
                textboxUserName.Visible = true;
                textboxPassword.Visible = true;
                checkBoxRemeberToken.Visible = false;
                labelUser.Text = Options.Lang[L.Id] + ":";
                labelPass.Text = Options.Lang[L.Secret] + ":";
            }
            else if (protocol == ServerProtocol.OneDrive ||
                protocol == ServerProtocol.Yandex ||
                protocol == ServerProtocol.DropBox)
            {
                labelHost.Visible = false;
                textboxHost.Visible = false;
                labelPort.Visible = false;
                textboxPort.Visible = false;
                labelUser.Visible = false;
                labelPass.Visible = false;
                textboxUserName.Visible = false;
                textboxPassword.Visible = false;
                checkBoxRemeberToken.Visible = true;
            }
            else
            {
                labelHost.Visible = true;
                textboxHost.Visible = true;
                labelPort.Visible = true;
                textboxPort.Visible = true;
                labelUser.Visible = true;
                labelPass.Visible = true;
                textboxUserName.Visible = true;
                textboxPassword.Visible = true;
                checkBoxRemeberToken.Visible = false;
                labelUser.Text = Options.Lang[L.User] + ":";
                labelPass.Text = Options.Lang[L.Password] + ":";
            }
        }

        /// <summary>
        /// Host is required only for FTP, SFTP and WingWeb; whitespace alone passes because only the
        /// empty string is rejected.
        /// </summary>
        public bool Check()
        {
            // Reads the protocol currently chosen in the list, not the protocol stored on the
            // server.
            var protcol = ProtocolHelper.GetProtocolFromDescription(comboBoxProtocol.SelectedKey);
            if (protcol == ServerProtocol.FTP ||
                protcol == ServerProtocol.SFTP ||
                protcol == ServerProtocol.WingWeb)
            {
                if (textboxHost.Text == string.Empty)
                {
                    // The error box is owned by the site manager window, and returning false makes
                    // SiteDetails.Check fail too.
                    MessageBox.Show(SiteManagerDialog.SiteManagerWindow, Options.Lang[L.PleaseInputHost], MessageBoxType.Error);
                    return false;
                }
            }

            return true;
        }
    }
}
