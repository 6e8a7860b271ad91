/*
 * Main window of a file-transfer client. Its content is a quick-connect toolbar, a log area, a tab
 * strip of MiddleView pages with two file views each, a transfer BottomView and a status bar. The
 * constructor creates the controls, subscribes OnLog to Rush.logevent, builds content and then the
 * menu, opens the first tab, starts a 500 ms timer that refreshes the status bar from
 * TransferManager, and restores the saved window layout. Layout values in
 * DesktopOptions.DesktopSettings are read in SetWindowSize and written back in OnClosed; a stored
 * 0 means "unset", and OnSizeChanged then derives splitter positions from the window size. Menu
 * commands act on the file view returned by GetActiveView, and SetCommandState enables them to
 * match that view. Connections go through ConnectServer, which opens a new tab when both sides of
 * the current tab are already connected.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Protocol;
using FTPRushCore.Scripts;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushCore.ViewModels;
using FTPRushDesktop.Settings;
using FTPRushDesktop.Settings.OptionDialog;
using FTPRushDesktop.Settings.SiteManagerDialog;
using Command = Eto.Forms.Command;
using TextAlignment = Eto.Forms.TextAlignment;
using VerticalAlignment = Eto.Forms.VerticalAlignment;

namespace FTPRushDesktop
{
    /// <summary>
    /// Keeps at least one tab page at all times: CloseTab refuses to remove the last page, and a
    /// lone page is marked not closable so its close button is hidden.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Height in pixels shared by the quick-connect inputs and the connect buttons: 30 on
        /// Linux, 25 elsewhere; set once in the constructor.
        /// </summary>
        private readonly int _controlHeight;
        /// <summary>
        /// Menu check items that mirror whether the log area and the transfer view are visible;
        /// OnLogViewClick and OnTransferViewClick keep them in step with the matching toolbar
        /// toggle buttons.
        /// </summary>
        private CheckCommand _logViewCommand;
        private CheckCommand _transferViewCommand;

        private Button _siteButton, _optionButton, _refreshButton, _terminalButton;
        private Button _connectButton, _triangleButton;
        private ToggleButton _logButton, _transferButton;
        private TextBox _hostText, _userText;
        private PasswordBox _passText;
        private NumericStepper _portText;
        private DropDown _comboBoxProtocol, _comboFTPEncrypt, _comboxProxy;
        private Label _emptyLabel1, _emptyLabel2;
        private Label _protocolLable, _enctyptLabel, _proxyLabel;
        private Label _hostLabel, _userLabel, _passLabel, _portLabel;
        /// <summary>
        /// splitter1 puts the tab control above the transfer BottomView; splitter3 puts the log
        /// text area above splitter1.
        /// </summary>
        private Splitter splitter1;
        private Splitter splitter3;
        private RichTextArea _textArea;
        private BottomView _bottomView;
        private TableLayout layout;
        private Label _label_status_server_local, _label_status_local_server, _label_status_server_server;
        private ImageView _speed_server_local, _speed_local_server, _speed_server_server;
        private Label _label_status_info;

        /// <summary>
        /// Outer drawable around the toolbar stack; its visibility follows the ShowToolbar setting
        /// and the View menu toggle.
        /// </summary>
        private Drawable _toolbar;
        public DocumentControl tabControl;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so its handler queues every
        /// UI update through AsyncInvoke.
        /// </summary>
        private System.Timers.Timer _updateTimer;
        /// <summary>
        /// Process-wide start time, set in the constructor; the status bar's running time is
        /// measured from it.
        /// </summary>
        internal static DateTime _startTime;
        /// <summary>
        /// Last text appended to the log; OnLog checks whether it ends in a newline to decide if a
        /// non-Info entry needs one in front. Starting at "\n" means the first entry never gets an
        /// extra leading newline.
        /// </summary>
        private string _lastLogMsg;

        /// <summary>
        /// Menu items rebuilt by GenerateMenu each time it runs; SetCommandState enables and
        /// disables them, and relabels _switchCommand, for the active file view.
        /// </summary>
        private ButtonMenuItem _closeTabCommand,
            _switchCommand, _reconnectCommand, _disconnectCommand, _cancelCommand, _transferCommand, _queueCommand,
            _markUnmarkCommand, _unMarkAllCommand, _selectMarkedCommand, _selectAllCommand,
            _openCommand, _createDirCommand, _renameCommand, _deleteCommand, _commandCommand,
            _deleteSelQueueCommand, _deleteAllQueueCommand, _resetSelQueueCommand, _resetAllQueueCommand, _importQueueCommand, _exportQueueCommand;

        /// <summary>
        /// Popup of recently used sites, rebuilt from scratch on every ReConnect call.
        /// </summary>
        private ContextMenu _reconnectMenu;
        // What the menu last built hangs on the transfer manager, let go when it is rebuilt.
        private CheckCommand _queueProcessCommand;
        /// <summary>
        /// Removing this handler with -= before a new one is added keeps repeated menu builds from
        /// stacking subscriptions; on the first build it is null and the removal does nothing.
        /// </summary>
        private System.ComponentModel.PropertyChangedEventHandler _transferActionChanged;


        /// <summary>
        /// Starts without command-line arguments, so ProcessArgs is skipped.
        /// </summary>
        public MainForm() : this(null) { }

        /// <summary>
        /// Order matters here: the controls must exist before GenerateContent places them,
        /// GenerateMenu reads _textArea and _bottomView visibility set by GenerateContent, and
        /// SetWindowSize goes through GetActiveMiddleView, so it runs only after NewTab has added a
        /// page.
        /// </summary>
        public MainForm(string args)
        {
            _emptyLabel1 = new Label {Width = 5};
            _emptyLabel2 = new Label {Width = 5};
            // Each label text starts with three spaces to give room after the preceding control;
            // ResetLanguage rebuilds the same format.
            _protocolLable = new Label {Text = "   " + Options.Lang[L.Protocol] + ":"};
            _enctyptLabel = new Label {Text = "   " + Options.Lang[L.Encrypt] + ":"};
            _proxyLabel = new Label {Text = "   " + Options.Lang[L.ProxyServer] + ":"};
            _hostLabel = new Label {Text = "   " + Options.Lang[L.Host] + ":"};
            _userLabel = new Label {Text = "   " + Options.Lang[L.Username] + ":"};
            _passLabel = new Label {Text = "   " + Options.Lang[L.Password] + ":"};
            _portLabel = new Label {Text = "   " + Options.Lang[L.Port] + ":"};

            layout = new TableLayout
            {
            };
            _label_status_server_local = new Label();
            _label_status_local_server = new Label();
            _label_status_server_server = new Label();
            _speed_server_local = new ImageView();
            _speed_local_server = new ImageView();
            _speed_server_server = new ImageView();
            _label_status_info = new Label();
            // Ticks every 500 ms; the Elapsed handler is attached and the timer enabled only after
            // the first tab exists.
            _updateTimer = new System.Timers.Timer(500);
            _startTime = DateTime.Now;
            _lastLogMsg = "\n";
            // Linux gets taller inputs (30 instead of 25); the same platform split decides the
            // saved form height in OnClosed.
            if (Rush.DeviceOS == DeviceOS.Linux)
            {
                _controlHeight = 30;
            }
            else
            {
                _controlHeight = 25;
            }

            _hostText = new TextBox {Height = _controlHeight, Width = 130};
            _userText = new TextBox {Height = _controlHeight, Width = 100};
            _passText = new PasswordBox {Height = _controlHeight, Width = 100};
            // Port stepper limited to the valid TCP port range 1–65535, so a typed 0 or 70000
            // cannot reach the Server built in QuickConnectServer.
            _portText = new NumericStepper {Height = _controlHeight, Width = 70, MinValue = 1, MaxValue = 65535};
            _comboBoxProtocol = new DropDown {Height = _controlHeight, Width = 200};
            _comboFTPEncrypt = new DropDown {Height = _controlHeight};
            _comboxProxy = new DropDown {Height = _controlHeight};

            Title = "FTP Rush";
            Style = "MainWindow";

            // Log events from the core are routed to OnLog, which queues its UI work on the UI
            // thread.
            Rush.logevent += OnLog;

            GenerateContent();
            // GenerateMenu runs before the first NewTab, so the menu items that SetCommandState
            // touches exist once a tab is selected.
            GenerateMenu();

            NewTab();
            _updateTimer.Elapsed += OnUpdateTimerEvent;
            _updateTimer.Enabled = true;

            if (args != null)
            {
                ProcessArgs(args);
            }

            SetWindowSize();
        }

        /// <summary>
        /// Parses a CRLF-separated message whose first line must be a fixed marker and whose
        /// remaining lines are arguments. Example: "&lt;marker&gt;\r\n-hide\r\nrun.txt" gives hide
        /// = true and the argument list ["run.txt"], which is run without opening a terminal
        /// window. A message with fewer than two lines, or with a different first line, is ignored.
        /// </summary>
        public static void ProcessArgs(string args)
        {
            // RemoveEmptyEntries drops blank lines, so consecutive CRLFs never produce empty
            // arguments.
            string[] argArray = args.Split(new string[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries);
            if (argArray.Length < 2) return;
            if (argArray[0] != "FTPRushPipeMessage") return;
            var argsList = new List<string>();
            for (int i = 1; i < argArray.Length; i++)
            {
                argsList.Add(argArray[i]);
            }

            bool hide = false;

            // Only the first "-hide" is removed; any other element stays in the list and is passed
            // on.
            if (argsList.Contains("-hide"))
            {
                hide = true;
                argsList.Remove("-hide");
            }

            // A message carrying nothing but "-hide" has nothing to run, so it stops here.
            if (argsList.Count() == 0)
                return;
            // The work is queued to the UI thread, so this static method can be called from any
            // thread.
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                if (hide)
                {
                    TerminalForm.RunFileWithParam(argsList);
                }
                else
                {
                    // Visible runs share one command-line terminal window: it is created and
                    // stored on the first request, and later requests load their files into the
                    // same window.
                    if (TerminalForm.CommandLineTerminalForm == null)
                    {
                        var terminalForm = new TerminalForm();
                        terminalForm.Show();
                        TerminalForm.CommandLineTerminalForm = terminalForm;
                        terminalForm.LoadRunFile(argsList);
                    }
                    else
                    {
                        TerminalForm.CommandLineTerminalForm.LoadRunFile(argsList);
                    }
                }
            });
        }

        /// <summary>
        /// Returns the first other process that has the current process's name, or null when this
        /// is the only one.
        /// </summary>
        public static Process RunningInstance()
        {
            var current = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(current.ProcessName);
            foreach (Process process in processes)
            {
                if (process.Id != current.Id)
                {
                    return process;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs on every resize: each layout value still 0 in the settings is recomputed from the
        /// window size. Example: for a 1000×800 window the active tab's file splitter goes to 500,
        /// the log splitter to 160 and the file/transfer splitter to 400. Once a value is saved as
        /// nonzero, the splitter keeps its own position.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (DesktopOptions.DesktopSettings.LocalFileViewWidth == 0)
                GetActiveMiddleView().splitter.Position = Size.Width / 2;
            if (DesktopOptions.DesktopSettings.LogWindowHeight == 0)
                splitter3.Position = Size.Height / 5;
            if (DesktopOptions.DesktopSettings.FileViewHeight == 0)
                splitter1.Position = Size.Height / 2;
        }

        /// <summary>
        /// Saves the layout and closes every tab's view. Column widths and the left pane width come
        /// from the active tab only. The visibility flags record whether the log and transfer views
        /// were open, so the next start restores them.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            GetActiveMiddleView().SaveFileViewColumnWidth();
            // The first file view's width is stored as the file splitter position that
            // SetWindowSize restores.
            DesktopOptions.DesktopSettings.LocalFileViewWidth = GetActiveMiddleView().GetFirstView().Width;
            // Every page's MiddleView is closed, not only the selected one.
            foreach (DocumentPage page in tabControl.Pages)
            {
                ((MiddleView) page.Content).Close();
            }

            DesktopOptions.DesktopSettings.LogWindowHeight = _textArea.Height;
            DesktopOptions.DesktopSettings.FileViewHeight = splitter1.Position;
            DesktopOptions.DesktopSettings.MainFormLocaltion = Location;
            DesktopOptions.DesktopSettings.MainFormMaximized = WindowState == WindowState.Maximized;
            DesktopOptions.DesktopSettings.ShowLogWindow = _textArea.Visible;
            DesktopOptions.DesktopSettings.ShowTransferWindow = _bottomView.Visible;
            if (Rush.DeviceOS == DeviceOS.Linux)
            {
                // On Linux 28 pixels are taken off the stored height; a window 800 high is saved
                // as 772, and SetWindowSize applies that value as it is.
                DesktopOptions.DesktopSettings.MainFormSize = new Size(Size.Width, Size.Height - 28);
            }
            else
            {
                DesktopOptions.DesktopSettings.MainFormSize = Size;
            }

            DesktopOptions.DesktopSettings.BackgroundColor = _textArea.BackgroundColor;
            // The collected settings are written out before the base close runs.
            DesktopOptions.SaveOption();

            base.OnClosed(e);
            // On macOS the application is quit explicitly once the main window has closed.
            if (Rush.DeviceOS == DeviceOS.MacOS)
            {
                Eto.Forms.Application.Instance.Quit();
            }
        }

        /// <summary>
        /// Runs on a timer thread; all reads and UI writes are queued to the UI thread.
        /// RefreshSpeed is called first so the three speed values read afterwards are current. Each
        /// direction's icon shows the "available" image while its speed is above 0 and the
        /// "unavailable" image otherwise.
        /// </summary>
        private void OnUpdateTimerEvent(System.Object source, ElapsedEventArgs e)
        {
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                TransferManager.Instance().RefreshSpeed();

                var lSize1 = TransferManager.Instance().Server_Local_Size;
                var iFileNum1 = TransferManager.Instance().Server_Local_File;
                // Appends "/s" to whatever FormatSpeed produces for the current speed value.
                string sSpeed1 = String.Format("{0}/s", TransferManager.Instance().Server_Local_Speed.FormatSpeed());

                var lSize2 = TransferManager.Instance().Local_Server_Size;
                var iFileNum2 = TransferManager.Instance().Local_Server_File;
                string sSpeed2 = String.Format("{0}/s", TransferManager.Instance().Local_Server_Speed.FormatSpeed());

                var lSize3 = TransferManager.Instance().Server_Server_Size;
                var iFileNum3 = TransferManager.Instance().Server_Server_File;
                string sSpeed3 = String.Format("{0}/s", TransferManager.Instance().Server_Server_Speed.FormatSpeed());
                if (TransferManager.Instance().Server_Local_Speed > 0)
                {
                    _speed_server_local.Image = Eto.Drawing.Bitmap.FromResource("FTPRushDesktop.Images.speed_available.png").WithSize(16, 16);
                }
                else
                {
                    _speed_server_local.Image = Eto.Drawing.Bitmap.FromResource("FTPRushDesktop.Images.speed_unavailable.png").WithSize(16, 16);
                }

                if (TransferManager.Instance().Local_Server_Speed > 0)
                {
                    _speed_local_server.Image = Eto.Drawing.Bitmap.FromResource("FTPRushDesktop.Images.speed_available.png").WithSize(16, 16);
                }
                else
                {
                    _speed_local_server.Image = Eto.Drawing.Bitmap.FromResource("FTPRushDesktop.Images.speed_unavailable.png").WithSize(16, 16);
                }

                if (TransferManager.Instance().Server_Server_Speed > 0)
                {
                    _speed_server_server.Image = Eto.Drawing.Bitmap.FromResource("FTPRushDesktop.Images.speed_available.png").WithSize(16, 16);
                }
                else
                {
                    _speed_server_server.Image = Eto.Drawing.Bitmap.FromResource("FTPRushDesktop.Images.speed_unavailable.png").WithSize(16, 16);
                }


                // Each cell reads direction, then file count, formatted size and speed, padded
                // with trailing spaces so the text does not touch the cell border.
                _label_status_server_local.Text = String.Format("{0} : {1}: {2}  {3}: {4}  {5}: {6}      ",
                    Options.Lang[L.Upload], Options.Lang[L.FileNumber], iFileNum1, Options.Lang[L.Size], lSize1.FormatBytes(), Options.Lang[L.Speed], sSpeed1);
                _label_status_local_server.Text = String.Format("{0} : {1}: {2}  {3}: {4}  {5}: {6}      ",
                    Options.Lang[L.Download], Options.Lang[L.FileNumber], iFileNum2, Options.Lang[L.Size], lSize2.FormatBytes(), Options.Lang[L.Speed], sSpeed2);
                _label_status_server_server.Text = String.Format("{0} : {1}: {2}  {3}: {4}  {5}: {6}      ",
                    Options.Lang[L.ServerToServer], Options.Lang[L.FileNumber], iFileNum3, Options.Lang[L.Size], lSize3.FormatBytes(), Options.Lang[L.Speed], sSpeed3);

                // The uptime in whole seconds, with the days first from one day on: a run of 25
                // hours displays as 1.01:00:00.
                _label_status_info.Text =
                    $"{Options.Lang[L.SiteTitle]}: {SiteManager.SiteSetting.GetSiteCount()}\t{Options.Lang[L.Running]}: {TimeSpan.FromSeconds((int)(DateTime.Now - _startTime).TotalSeconds)}";
            });
        }

        /// <summary>
        /// Retitles the tab whose content raised the event. With both sides connected the title is
        /// "first ⇄ second" with the first server's icon; with one side connected it shows that
        /// server; with neither it falls back to the not-connected text and icon. Pages whose
        /// content is not the sender are skipped.
        /// </summary>
        private void OnConnectEvent(Object sender, bool connected)
        {
            MiddleView mView = (MiddleView) sender;
            foreach (DocumentPage page in tabControl.Pages)
            {
                if (((MiddleView) page.Content) != mView) continue;
                if (mView.GetFirstView().GetRemoteViewModel().IsConnected &&
                    mView.GetSecondView().GetRemoteViewModel().IsConnected)
                {
                    page.Image = ImageManager.GetImage(mView.GetFirstView().GetRemoteViewModel().Server);
                    page.Text = mView.GetFirstView().GetRemoteViewModel().Server.DisplayText + " ⇄ " + mView.GetSecondView().GetRemoteViewModel().Server.DisplayText;
                }
                else if (mView.GetFirstView().GetRemoteViewModel().IsConnected)
                {
                    page.Image = ImageManager.GetImage(mView.GetFirstView().GetRemoteViewModel().Server);
                    page.Text = mView.GetFirstView().GetRemoteViewModel().Server.DisplayText;
                }
                else if (mView.GetSecondView().GetRemoteViewModel().IsConnected)
                {
                    page.Image = ImageManager.GetImage(mView.GetSecondView().GetRemoteViewModel().Server);
                    page.Text = mView.GetSecondView().GetRemoteViewModel().Server.DisplayText;
                }
                else
                {
                    page.Text = Options.Lang[L.NotConnect];
                    page.Image = Eto.Drawing.Bitmap.FromResource("FTPRushDesktop.Images.not_connect.png");
                }
            }
        }

        /// <summary>
        /// Builds the tab strip's context menu. Texts are re-read from Options.Lang each time the
        /// menu opens, so a language change shows up without rebuilding it. With a single tab all
        /// close items are disabled; with the last tab selected only "close right" is disabled.
        /// </summary>
        private ContextMenu CreateTabMenu()
        {
            // create menu
            ContextMenu menu = new ContextMenu();
            var newtabMenu = new ButtonMenuItem() {Text = Options.Lang[L.NewTab]};
            newtabMenu.Click += (s, e) => { NewTab(); };


            var closeMenu = new ButtonMenuItem() {Text = Options.Lang[L.Close]};
            closeMenu.Click += OnCloseTab;
            var closeOtherMenu = new ButtonMenuItem() {Text = Options.Lang[L.CloseOhters]};
            closeOtherMenu.Click += (s, e) =>
            {
                DocumentPage curPage = tabControl.SelectedPage;
                // The page list is copied with ToList because CloseTab removes pages during the
                // loop; the index is looked up again for each page because every removal shifts
                // the ones after it.
                foreach (DocumentPage page in tabControl.Pages.ToList())
                {
                    if (page != curPage)
                    {
                        CloseTab(tabControl.Pages.IndexOf(page));
                    }
                }
            };
            var closeRightMenu = new ButtonMenuItem() {Text = Options.Lang[L.CloseRight]};
            closeRightMenu.Click += (s, e) =>
            {
                int index = tabControl.SelectedIndex;
                // Closes from the end until the selected tab is last. Example: 5 pages with index
                // 1 selected closes pages 4, 3 and 2, leaving 2 pages.
                while (tabControl.Pages.Count() > index + 1)
                {
                    int lastIndex = tabControl.Pages.Count() - 1;
                    CloseTab(lastIndex);
                }
            };
            menu.Items.Add(newtabMenu);
            menu.Items.Add(closeMenu);
            menu.Items.Add(closeOtherMenu);
            menu.Items.Add(closeRightMenu);
            menu.Opening += (s, e) =>
            {
                closeMenu.Enabled = true;
                closeOtherMenu.Enabled = true;
                closeRightMenu.Enabled = true;
                newtabMenu.Text = Options.Lang[L.NewTab];
                closeMenu.Text = Options.Lang[L.Close];
                closeOtherMenu.Text = Options.Lang[L.CloseOhters];
                closeRightMenu.Text = Options.Lang[L.CloseRight];
                if (tabControl.SelectedIndex == 0 && tabControl.Pages.Count() == 1)
                {
                    closeMenu.Enabled = false;
                    closeOtherMenu.Enabled = false;
                    closeRightMenu.Enabled = false;
                }
                else if (tabControl.SelectedIndex == tabControl.Pages.Count() - 1)
                {
                    closeRightMenu.Enabled = false;
                }
            };
            return menu;
        }

        /// <summary>
        /// Applies the saved log font; if building the Font throws, the text area falls back to the
        /// 12-point system default. The saved background colour is applied in either case. Used
        /// both at startup and after options change.
        /// </summary>
        private void SetTextAreaFont()
        {
            try
            {
                this._textArea.Font = new Font(DesktopOptions.DesktopSettings.FontFamily, DesktopOptions.DesktopSettings.FontSize,
                    DesktopOptions.DesktopSettings.FontStyle, DesktopOptions.DesktopSettings.FontDecoration);
            }
            catch (Exception e)
            {
                this._textArea.Font = SystemFonts.Default(12);
            }

            _textArea.BackgroundColor = DesktopOptions.DesktopSettings.BackgroundColor;
        }

        /// <summary>
        /// Rebuilds the proxy list: "no proxy", then "last proxy", then each configured proxy in
        /// order, so proxy k ends up at index k + 2. A saved index past the end falls back to 0;
        /// for example, a saved 4 with one proxy configured (3 items) selects "no proxy".
        /// </summary>
        private void SetQuickProxy()
        {
            _comboxProxy.Items.Clear();
            _comboxProxy.Items.Add(new ListItem() {Text = Options.Lang[L.NoProxy]});
            _comboxProxy.Items.Add(new ListItem() {Text = Options.Lang[L.LastProxy]});
            foreach (Proxy proxy in Options.Setting.ProxyServers)
            {
                _comboxProxy.Items.Add(new ListItem() {Text = proxy.Name});
            }

            if (Options.Setting.LastQuickConnectProxyServerIndex < _comboxProxy.Items.Count)
            {
                _comboxProxy.SelectedIndex = Options.Setting.LastQuickConnectProxyServerIndex;
            }
            else
            {
                _comboxProxy.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Builds the control tree. Rows from top to bottom are the toolbar, splitter3 (log above
        /// splitter1, which holds tabs above the transfer view) and the status bar. It must run
        /// before NewTab, because NewTab adds pages to tabControl.
        /// </summary>
        private void GenerateContent()
        {
            _textArea = new RichTextArea();
            splitter1 = new Splitter();
            splitter1.Orientation = Orientation.Vertical;

            tabControl = new DocumentControl();
            // Closing a tab from its own button ends in the same handler that CloseTab calls after
            // removing a page.
            tabControl.PageClosed += TabControl_PageClosed;
            tabControl.MouseDoubleClick += TabControl_PageDoubleClicked;
            tabControl.ContextMenu = CreateTabMenu();
            tabControl.SelectedIndexChanged += TabControl_SelectedIndexChanged;

            splitter1.Panel1 = tabControl;
            _bottomView = new BottomView();
            splitter1.Panel2 = _bottomView;

            splitter3 = new Splitter();
            splitter3.Orientation = Orientation.Vertical;
            splitter3.Panel1 = _textArea;
            // The log is read-only; text enters only through OnLog and the context menu's clear
            // action.
            _textArea.ReadOnly = true;


            SetTextAreaFont();

            splitter3.Panel2 = splitter1;

            _label_status_server_local.Height = 20;
            _label_status_local_server.Height = 20;
            _label_status_server_server.Height = 20;


            // Vertical centering of the status labels is set only on Windows.
            if (Rush.DeviceOS == DeviceOS.Windows)
            {
                _label_status_server_local.VerticalAlignment = VerticalAlignment.Center;
                _label_status_local_server.VerticalAlignment = VerticalAlignment.Center;
                _label_status_server_server.VerticalAlignment = VerticalAlignment.Center;
            }

            _label_status_server_local.TextColor = Eto.Drawing.SystemColors.ControlText;
            _label_status_local_server.TextColor = Eto.Drawing.SystemColors.ControlText;
            _label_status_server_server.TextColor = Eto.Drawing.SystemColors.ControlText;
            _label_status_server_local.BackgroundColor = Eto.Drawing.SystemColors.ControlBackground;
            _label_status_local_server.BackgroundColor = Eto.Drawing.SystemColors.ControlBackground;
            _label_status_server_server.BackgroundColor = Eto.Drawing.SystemColors.ControlBackground;
            _speed_server_local.Image = Eto.Drawing.Bitmap.FromResource("FTPRushDesktop.Images.speed_unavailable.png").WithSize(16, 16);
            _speed_local_server.Image = Eto.Drawing.Bitmap.FromResource("FTPRushDesktop.Images.speed_unavailable.png").WithSize(16, 16);
            _speed_server_server.Image = Eto.Drawing.Bitmap.FromResource("FTPRushDesktop.Images.speed_unavailable.png").WithSize(16, 16);

            // Each status cell is an outer drawable with a 1-pixel padding on a dark gray
            // background, which draws a border around an inner drawable with the control
            // background and a 5-pixel left inset.
            var status_server_local = new Drawable()
            {
                Content = new Drawable()
                {
                    Padding = new Eto.Drawing.Padding(5, 0, 0, 0),
                    BackgroundColor = Eto.Drawing.SystemColors.ControlBackground,
                    Content = new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 0,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Items = {_speed_server_local, _label_status_server_local}
                    }
                },
                Padding = 1,
                BackgroundColor = Eto.Drawing.Colors.DarkGray,
            };
            var status_local_server = new Drawable()
            {
                Content = new Drawable()
                {
                    Padding = new Eto.Drawing.Padding(5, 0, 0, 0),
                    BackgroundColor = Eto.Drawing.SystemColors.ControlBackground,
                    Content = new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 0,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Items = {_speed_local_server, _label_status_local_server}
                    }
                },
                Padding = 1,
                BackgroundColor = Eto.Drawing.Colors.DarkGray,
            };
            var status_server_server = new Drawable()
            {
                Content = new Drawable()
                {
                    Padding = new Eto.Drawing.Padding(5, 0, 0, 0),
                    BackgroundColor = Eto.Drawing.SystemColors.ControlBackground,
                    Content = new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 0,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Items = {_speed_server_server, _label_status_server_server}
                    }
                },
                Padding = 1,
                BackgroundColor = Eto.Drawing.Colors.DarkGray,
            };

            // In this cell the leading null item acts as an expanding spacer, pushing the info
            // label to the right edge.
            var status_info = new Drawable()
            {
                Content = new Drawable()
                {
                    Padding = new Eto.Drawing.Padding(5, 0, 0, 0),
                    BackgroundColor = Eto.Drawing.SystemColors.ControlBackground,
                    Content = new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 0,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = HorizontalAlignment.Right,
                        Items = {null, _label_status_info}
                    }
                },
                Padding = 1,
                BackgroundColor = Eto.Drawing.Colors.DarkGray,
            };

            _label_status_info.TextAlignment = TextAlignment.Right;
            var bottom_status_layout = new DynamicLayout
            {
                Spacing = new Eto.Drawing.Size(2, 2)
            };
            // All four status cells share a single row with 2-pixel spacing.
            bottom_status_layout.AddRow(status_server_local, status_local_server, status_server_server, status_info);

            _siteButton = new Button
            {
                ToolTip = Options.Lang[L.SiteManager],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.site.png").WithSize(32, 32),
                Width = 32,
                Height = 32,
                BackgroundColor = Colors.Transparent,
                Style = "flat",
            };
            _siteButton.Click += OnSiteManagerClick;
            _optionButton = new Button
            {
                ToolTip = Options.Lang[L.Option],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.setting.png").WithSize(32, 32),
                Width = 32,
                Height = 32,
                BackgroundColor = Colors.Transparent,
                Style = "flat",
            };
            _optionButton.Click += OnSettingClick;
            _refreshButton = new Button
            {
                ToolTip = Options.Lang[L.Refresh],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.refresh.png").WithSize(32, 32),
                Width = 32,
                Height = 32,
                BackgroundColor = Colors.Transparent,
                Style = "flat",
            };
            _refreshButton.Click += OnRefreshClick;

            _logButton = new ToggleButton
            {
                ToolTip = Options.Lang[L.ShowLog],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.log.png").WithSize(32, 32),
                Width = 32,
                Height = 32,
                BackgroundColor = Colors.Transparent,
                Style = "flat",
            };
            _logButton.Click += OnLogViewClick;
            // Both toggle buttons start from the saved visibility, the same values applied to the
            // views at the end of this method.
            _logButton.Checked = DesktopOptions.DesktopSettings.ShowLogWindow;

            _transferButton = new ToggleButton
            {
                ToolTip = Options.Lang[L.ShowTransfer],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.transfer.png").WithSize(32, 32),
                Width = 32,
                Height = 32,
                BackgroundColor = Colors.Transparent,
                Style = "flat",
            };
            _transferButton.Click += OnTransferViewClick;
            _transferButton.Checked = DesktopOptions.DesktopSettings.ShowTransferWindow;

            _terminalButton = new Button
            {
                ToolTip = Options.Lang[L.Terminal],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.terminal.png").WithSize(32, 32),
                Width = 32,
                Height = 32,
                BackgroundColor = Colors.Transparent,
                Style = "flat",
            };
            _terminalButton.Click += OnTerminalClick;
            _connectButton = new Button
            {
                ToolTip = Options.Lang[L.Quickconnect],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.reconnect.png").WithSize(32, 32),
                Width = _controlHeight,
                Height = _controlHeight,
                BackgroundColor = Colors.Transparent,
                Style = "flat",
            };

            // Narrow button beside quick connect that opens the recent-sites popup built by
            // ReConnect.
            _triangleButton = new Button
            {
                ToolTip = Options.Lang[L.Reconnect],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.triangle.png"),
                Width = 16,
                Height = _controlHeight,
                BackgroundColor = Colors.Transparent,
                Style = "flat",
            };
            // Pressing Enter in any quick-connect field, list included, connects as if the connect
            // button were clicked.
            _hostText.KeyDown += QuickConnect_KeyDown;
            _userText.KeyDown += QuickConnect_KeyDown;

            _passText.KeyDown += QuickConnect_KeyDown;
            _portText.KeyDown += QuickConnect_KeyDown;

            _comboBoxProtocol.KeyDown += QuickConnect_KeyDown;
            _comboxProxy.KeyDown += QuickConnect_KeyDown;
            _comboFTPEncrypt.KeyDown += QuickConnect_KeyDown;

            _connectButton.Click += (s, e) => { QuickConnectServer(); };
            _triangleButton.Click += (s, e) => { ReConnect(); };

            // This handler is attached before the protocol list is filled, so setting SelectedKey
            // below runs SelectProtocol and sets up the encryption list and the port for the saved
            // protocol.
            _comboBoxProtocol.SelectedIndexChanged += (sender, eventArgs) => { SelectProtocol(); };

            foreach (var strTemp in ProtocolHelper.GetDescriptions())
            {
                _comboBoxProtocol.Items.Add(new ImageListItem()
                    {Text = strTemp, Image = ImageManager.GetImage(ProtocolHelper.GetProtocolFromDescription(strTemp))});
            }

            // Items are matched by their key, which for these items is the description text they
            // were created with.
            _comboBoxProtocol.SelectedKey = ProtocolHelper.GetProtocolDescription(Options.Setting.LastQuickConnectProtocol);

            _comboxProxy.Items.Add(new ListItem() {Text = Options.Lang[L.NoProxy]});
            _comboxProxy.Items.Add(new ListItem() {Text = Options.Lang[L.LastProxy]});
            foreach (Proxy proxy in Options.Setting.ProxyServers)
            {
                _comboxProxy.Items.Add(new ListItem() {Text = proxy.Name});
            }

            // The change handler is attached only after this assignment, so the initial selection
            // is not written back to the settings.
            _comboxProxy.SelectedIndex = Options.Setting.LastQuickConnectProxyServerIndex;
            _comboxProxy.SelectedIndexChanged += (s, e) =>
            {
                // An index of -1 (no selection) is ignored, so it never overwrites the remembered
                // proxy.
                if (_comboxProxy.SelectedIndex != -1)
                {
                    Options.Setting.LastQuickConnectProxyServerIndex = _comboxProxy.SelectedIndex;
                }
            };

            // Picking an encryption mode resets the port to that mode's default: for FTP, index 1
            // gives 990 and any other index 21; for the web protocol, index 1 gives 443 and index
            // 0 gives 80. An index of -1, with no item selected, is ignored.
            _comboFTPEncrypt.SelectedIndexChanged += (sender, eventArgs) =>
            {
                if (_comboFTPEncrypt.SelectedIndex == -1)
                {
                    return;
                }

                if (ProtocolHelper.GetProtocolFromDescription(_comboBoxProtocol.SelectedKey) == ServerProtocol.FTP)
                {
                    _portText.Value = _comboFTPEncrypt.SelectedIndex == 1 ? 990 : 21;
                }
                else if (ProtocolHelper.GetProtocolFromDescription(_comboBoxProtocol.SelectedKey) == ServerProtocol.WingWeb)
                {
                    _portText.Value = _comboFTPEncrypt.SelectedIndex == 1 ? 443 : 80;
                }
            };

            // Toolbar buttons followed by the quick-connect fields in input order; the trailing
            // null is an expanding spacer that keeps everything left-aligned.
            var toolbar = new StackLayout()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    _siteButton,
                    _optionButton,
                    _refreshButton,
                    _logButton,
                    _transferButton,
                    _terminalButton,
                    _emptyLabel1,
                    _proxyLabel,
                    _comboxProxy,
                    _protocolLable,
                    _comboBoxProtocol,
                    _enctyptLabel,
                    _comboFTPEncrypt,
                    _hostLabel,
                    _hostText,
                    _userLabel,
                    _userText,
                    _passLabel,
                    _passText,
                    _portLabel,
                    _portText,
                    _emptyLabel2,
                    _connectButton,
                    _triangleButton,
                    null
                }
            };

            // Same 1-pixel dark gray border technique as the status cells.
            _toolbar = new Drawable()
            {
                Content = new Drawable()
                {
                    BackgroundColor = Eto.Drawing.SystemColors.ControlBackground,

                    Content = toolbar,
                },
                Padding = 1,
                BackgroundColor = Eto.Drawing.Colors.DarkGray,
            };

            layout.Padding = 3;
            layout.Rows.Add(new TableRow(new TableCell(_toolbar, false)));
            // Only the middle row scales, so extra window height goes to the log and file area
            // while the toolbar and status bar keep their natural height.
            layout.Rows.Add(new TableRow() {ScaleHeight = true, Cells = {new TableCell(splitter3, false)}});
            layout.Rows.Add(new TableRow(new TableCell(bottom_status_layout, false)));
            // add it all to the form

            this.Content = layout;
            splitter1.Panel2.Focus();
            Icon = Eto.Drawing.Icon.FromResource("FTPRushDesktop.Images.logo.ico");
            _textArea.Focus();
            splitter1.FixedPanel = SplitterFixedPanel.None;
            splitter3.FixedPanel = SplitterFixedPanel.None;

            // Visibility is restored from the settings saved by OnClosed.
            _textArea.Visible = DesktopOptions.DesktopSettings.ShowLogWindow;
            _bottomView.Visible = DesktopOptions.DesktopSettings.ShowTransferWindow;
            _toolbar.Visible = DesktopOptions.DesktopSettings.ShowToolbar;
        }

        private void TabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetCommandState();
        }

        /// <summary>
        /// Moves focus off the current field and then starts a quick connect.
        /// </summary>
        private void QuickConnect_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Keys.Enter)
            {
                _connectButton.Focus();

                _portText.Focus();
                QuickConnectServer();
            }
        }

        /// <summary>
        /// Builds a Server from the quick-connect fields and connects with it. The host is required
        /// only while its field is shown, since some protocols hide it. The result is checked
        /// against the quick-connect history. A new entry is inserted at index 0, so the newest
        /// entry comes first. The Task returned by ConnectServer is not awaited here.
        /// </summary>
        private void QuickConnectServer()
        {
            if (_hostText.Visible)
            {
                if (_hostText.Text == string.Empty)
                {
                    Eto.Forms.MessageBox.Show(Options.Lang[L.HostEmpty], MessageBoxType.Information);
                    return;
                }
            }

            var viewItem = new Server()
            {
                ProxyServerIndex = _comboxProxy.SelectedIndex,
                Protocol = ProtocolHelper.GetProtocolFromDescription(_comboBoxProtocol.SelectedKey),
                Username = _userText.Text,
                Password = _passText.Text,
                Port = (int) _portText.Value,
                Host = _hostText.Text,
            };
            if (viewItem.Protocol == ServerProtocol.FTP)
            {
                // The list index is cast straight to the enum, which depends on the enum's numeric
                // values following the item order Normal, Implicit, Explicit set up in
                // SelectProtocol.
                viewItem.FTPEnryptMode = (FTPEnryptMode) _comboFTPEncrypt.SelectedIndex;
            }
            else if (viewItem.Protocol == ServerProtocol.WingWeb)
            {
                // Index 0 is HTTP; any other selected index turns HTTPS on.
                viewItem.UseHTTPS = _comboFTPEncrypt.SelectedIndex != 0;
            }

            bool bFound = false;
            // Entries are matched by display text. On a match, the stored server receives the new
            // password, proxy, protocol and encryption and is used from then on; bFound is set
            // when a match is found.
            foreach (var viewModelChild in SiteManager.SiteSetting.QuickConnectItem.Children)
            {
                if (viewItem.DisplayText == viewModelChild.Name)
                {
                    viewModelChild.Server.Password = viewItem.Password;
                    viewModelChild.Server.ProxyServerIndex = viewItem.ProxyServerIndex;
                    viewModelChild.Server.Protocol = viewItem.Protocol;
                    viewModelChild.Server.FTPEnryptMode = viewItem.FTPEnryptMode;
                    viewModelChild.Server.UseHTTPS = viewItem.UseHTTPS;
                    viewItem = viewModelChild.Server;

                    bFound = true;
                    break;
                }
            }

            if (!bFound)
            {
                // New entries go to the front of the history, ahead of older ones.
                SiteManager.SiteSetting.QuickConnectItem.Children.Insert(0,
                    new SiteItem()
                    {
                        Server = viewItem,
                        Name = viewItem.DisplayText
                    });
            }


            ConnectServer(viewItem);
        }

        /// <summary>
        /// Remembers the chosen protocol and adapts the toolbar to it. FTP and the web protocol
        /// show an encryption list and reset the port to 21 and 80. SFTP hides encryption and sets
        /// port 22; other protocols hide encryption and leave the port alone. The host, user and
        /// password fields are then shown or hidden per protocol group. Returns early while nothing
        /// is selected.
        /// </summary>
        private void SelectProtocol()
        {
            if (_comboBoxProtocol.SelectedKey == null)
            {
                return;
            }

            var protocol = ProtocolHelper.GetProtocolFromDescription(_comboBoxProtocol.SelectedKey);
            Options.Setting.LastQuickConnectProtocol = protocol;
            if (protocol == ServerProtocol.FTP)
            {
                _enctyptLabel.Visible = true;
                _comboFTPEncrypt.Visible = true;
                _comboFTPEncrypt.Items.Clear();
                _comboFTPEncrypt.Items.Add(new ListItem() {Text = Options.Lang[L.FTPNormal]});
                _comboFTPEncrypt.Items.Add(new ListItem() {Text = Options.Lang[L.FTPImplicitSSLTLS]});
                _comboFTPEncrypt.Items.Add(new ListItem() {Text = Options.Lang[L.FTPExplicitSSLTLS]});
                // Selecting index 0 also runs the encryption change handler, which sets the same
                // default port assigned on the next line.
                _comboFTPEncrypt.SelectedIndex = 0;
                _portText.Value = 21;
            }
            else if (protocol == ServerProtocol.WingWeb)
            {
                _enctyptLabel.Visible = true;
                _comboFTPEncrypt.Visible = true;
                _comboFTPEncrypt.Items.Clear();
                _comboFTPEncrypt.Items.Add(new ListItem() {Text = "HTTP"});
                _comboFTPEncrypt.Items.Add(new ListItem() {Text = "HTTPS"});
                _comboFTPEncrypt.SelectedIndex = 0;
                _portText.Value = 80;
            }
            else
            {
                _enctyptLabel.Visible = false;
                _comboFTPEncrypt.Visible = false;
                if (protocol == ServerProtocol.SFTP)
                {
                    _portText.Value = 22;
                }
            }

            // For this protocol only the user and password fields stay visible, relabeled as email
            // and API token; the generic branch below restores the normal labels.
            if (protocol == ServerProtocol.WindowsExplorer)
            {
                _hostLabel.Visible = false;
                _hostText.Visible = false;
                _portLabel.Visible = false;
                _portText.Visible = false;
                _userLabel.Visible = true;
                _passLabel.Visible = true;
                _userText.Visible = true;
                _passText.Visible = true;
                _userLabel.Text = "   " + Options.Lang[L.Email] + ":";
                _passLabel.Text = "   " + Options.Lang[L.ApiToken] + ":";
            }
            else if (protocol == ServerProtocol.USB || protocol == ServerProtocol.AWSS3 || protocol == ServerProtocol.WebDav ||
                protocol == ServerProtocol.DropBox || protocol == ServerProtocol.OneDrive)
            {
                _hostLabel.Visible = false;
                _hostText.Visible = false;
                _portLabel.Visible = false;
                _portText.Visible = false;
                _userLabel.Visible = false;
                _userText.Visible = false;
                _passLabel.Visible = false;
                _passText.Visible = false;
            }
            else
            {
                _hostLabel.Visible = true;
                _hostText.Visible = true;
                _portLabel.Visible = true;
                _portText.Visible = true;
                _userLabel.Visible = true;
                _userText.Visible = true;
                _passLabel.Visible = true;
                _passText.Visible = true;
                _userLabel.Text = "   " + Options.Lang[L.Username] + ":";
                _passLabel.Text = "   " + Options.Lang[L.Password] + ":";
            }
        }


        /// <summary>
        /// Double-clicking the tab area opens the site manager with the active side's server
        /// preselected, then connects to whatever server the dialog returns, if any.
        /// </summary>
        private async void TabControl_PageDoubleClicked(object sender, MouseEventArgs e)
        {
            SiteManagerDialog siteManagerDialog = new SiteManagerDialog();
            // Index 0 when the first file view of the active tab has focus, 1 otherwise.
            var index = GetActiveMiddleView().GetActiveView() == GetActiveMiddleView().GetFirstView() ? 0 : 1;
            if (index == 1)
            {
                siteManagerDialog.SelectServer(GetActiveMiddleView().GetSecondView().GetRemoteViewModel().Server);
            }
            else if (index == 0)
            {
                siteManagerDialog.SelectServer(GetActiveMiddleView().GetFirstView().GetRemoteViewModel().Server);
            }

            siteManagerDialog.ShowModal();
            if (null != siteManagerDialog.ServerItemConnect)
            {
                await ConnectServer(siteManagerDialog.ServerItemConnect);
            }
        }

        /// <summary>
        /// Releases the closed page's view. When a single page remains it is made non-closable, so
        /// the last tab cannot be closed from its button.
        /// </summary>
        private void TabControl_PageClosed(object sender, DocumentPageEventArgs e)
        {
            ((MiddleView) e.Page.Content).Close();
            if (tabControl.Pages.Count == 1)
            {
                tabControl.Pages[0].Closable = false;
            }
        }

        /// <summary>
        /// Restores the saved location and size, then each splitter whose saved value is nonzero.
        /// On Linux the file/transfer splitter always goes to half the height and ignores the saved
        /// value. The left pane width applies only to the active tab. Maximizing comes last, after
        /// the normal size has been set.
        /// </summary>
        public void SetWindowSize()
        {
            this.Location = DesktopOptions.DesktopSettings.MainFormLocaltion;

            this.Size = DesktopOptions.DesktopSettings.MainFormSize;

            if (DesktopOptions.DesktopSettings.LogWindowHeight != 0)
                splitter3.Position = DesktopOptions.DesktopSettings.LogWindowHeight;
            if (Rush.DeviceOS == DeviceOS.Linux)
            {
                splitter1.Position = Size.Height / 2;
            }
            else if (DesktopOptions.DesktopSettings.FileViewHeight != 0)
            {
                splitter1.Position = DesktopOptions.DesktopSettings.FileViewHeight;
            }

            if (DesktopOptions.DesktopSettings.LocalFileViewWidth != 0)
                GetActiveMiddleView().splitter.Position = DesktopOptions.DesktopSettings.LocalFileViewWidth;
            if (DesktopOptions.DesktopSettings.MainFormMaximized)
            {
                Maximize();
            }
        }

        /// <summary>
        /// May be raised from any thread; the formatting and appending run on the UI thread.
        /// Entries that have a type get the type padded and a tab before the message; non-Info
        /// entries with a type are also placed on a line of their own. Entries without a type are
        /// appended as they are.
        /// </summary>
        private void OnLog(object sender, LogEventArgs logEventArgs)
        {
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                string logText;
                if (!string.IsNullOrEmpty(logEventArgs.LogType))
                {
                    // Pads the type with spaces one at a time until it measures at least 300 wide
                    // in the log font, so messages line up after the tab.
                    while (_textArea.Font.MeasureString(logEventArgs.LogType).Width < 300)
                    {
                        logEventArgs.LogType += " ";
                    }

                    logText = logEventArgs.LogType + "\t" + logEventArgs.LogMsg;
                    if (logEventArgs.LogLevel != LogLevel.Info)
                    {
                        // Starts a new line only if the previous text did not already end one, so
                        // two non-Info entries in a row are not separated by a blank line.
                        if (!_lastLogMsg.EndsWith("\n"))
                        {
                            logText = "\n" + logText;
                        }

                        logText += "\n";
                    }
                }
                else
                {
                    logText = logEventArgs.LogMsg;
                }

                _lastLogMsg = logText;
                Color logColor;

                // Response, Status and Command have their own colours; every other level takes
                // ErrorColor.
                switch (logEventArgs.LogLevel)
                {
                    case LogLevel.Response:
                        logColor = DesktopOptions.DesktopSettings.ResponseColor;
                        break;
                    case LogLevel.Status:
                        logColor = DesktopOptions.DesktopSettings.StatusColor;
                        break;
                    case LogLevel.Command:
                        logColor = DesktopOptions.DesktopSettings.CommandColor;
                        break;
                    default:
                        logColor = DesktopOptions.DesktopSettings.ErrorColor;
                        break;
                }

                // On Windows the colour range runs from the old text length to the new last
                // character.
                if (Rush.DeviceOS == DeviceOS.Windows)
                {
                    int s = _textArea.Text.Length;
                    _textArea.Append(logText, true);
                    _textArea.Buffer.SetForeground(new Eto.Forms.Range<int>(s, _textArea.Text.Length - 1), logColor);
                }
                else
                {
                    // Elsewhere the log is cleared once it passes 30000 characters, leaving a
                    // single newline.
                    if (_textArea.Text.Length > 30000)
                    {
                        _textArea.Buffer.Clear();
                        _textArea.Append("\n");
                    }

                    // The range starts one character before the append point, clamped to 0 for
                    // empty text. Example: with 100 characters and a 20-character entry it colours
                    // 99..119.
                    int start = _textArea.Text.Length - 1;
                    if (start < 0)
                    {
                        start = 0;
                    }

                    _textArea.Append(logText, true);
                    int end = _textArea.Text.Length - 1;
                    _textArea.Buffer.SetForeground(new Eto.Forms.Range<int>(start, end), logColor);
                }
            });
        }

        /// <summary>
        /// Opens the site manager modally and connects to the server it returns, if any.
        /// </summary>
        private async void OnSiteManagerClick(object sender, EventArgs args)
        {
            SiteManagerDialog siteManagerDialog = new SiteManagerDialog();
            siteManagerDialog.ShowModal();
            if (null != siteManagerDialog.ServerItemConnect)
            {
                await ConnectServer(siteManagerDialog.ServerItemConnect);
            }
        }

        private void OnNewTabClick(object sender, EventArgs e)
        {
            NewTab();
        }

        /// <summary>
        /// Ignored when only one tab is open.
        /// </summary>
        private void OnCloseTab(object sender, EventArgs args)
        {
            if (tabControl.Pages.Count > 1)
            {
                CloseTab(tabControl.SelectedIndex);
            }
        }


        private void OnSettingClick(object sender, EventArgs args)
        {
            OptionsDialog optionDialog = new OptionsDialog();
            optionDialog.ShowModal();
        }

        /// <summary>
        /// Re-applies changed options: the log font and background, the proxy list, and both file
        /// views on every tab.
        /// </summary>
        public void UpdateOption()
        {
            SetTextAreaFont();
            SetQuickProxy();
            foreach (var page in tabControl.Pages)
            {
                ((MiddleView) page.Content).UpdateBothView();
            }
        }

        private void OnRefreshClick(object sender, EventArgs args)
        {
            // Both sides of the active tab are refreshed, not only the focused one.
            GetActiveMiddleView().GetFirstView().GetViewModel().Refresh();
            GetActiveMiddleView().GetSecondView().GetViewModel().Refresh();
        }

        /// <summary>
        /// Toggles the log and syncs its menu check and toolbar button. When shown, the log
        /// splitter goes to a quarter of the window height (200 for a window 800 high).
        /// OnSizeChanged is then called to re-derive any splitter that has no saved position.
        /// </summary>
        private void OnLogViewClick(object sender, EventArgs args)
        {
            _textArea.Visible = !_textArea.Visible;
            _logViewCommand.Checked = _textArea.Visible;
            _logButton.Checked = _textArea.Visible;
            if (_textArea.Visible)
            {
                splitter3.Position = Height / 4;
            }

            OnSizeChanged(new EventArgs());

            //fix bottom view position
            Height = Height + 1;
            Height = Height - 1;
        }

        /// <summary>
        /// Toggles the transfer view and syncs its menu check and toolbar button. When shown, the
        /// file/transfer splitter goes to half of the height below the log splitter: a window 800
        /// high with the log splitter at 200 gives 300.
        /// </summary>
        private void OnTransferViewClick(object sender, EventArgs args)
        {
            _bottomView.Visible = !_bottomView.Visible;
            _transferViewCommand.Checked = _bottomView.Visible;
            _transferButton.Checked = _bottomView.Visible;
            if (_bottomView.Visible)
            {
                splitter1.Position = (Height - splitter3.Position) / 2;
            }
            OnSizeChanged(new EventArgs());

            //fix bottom view position
            Height = Height + 1;
            Height = Height - 1;
        }

        /// <summary>
        /// Each click opens a separate terminal window, independent of the shared command-line one.
        /// </summary>
        private void OnTerminalClick(object sender, EventArgs args)
        {
            TerminalForm terminalForm = new TerminalForm();
            terminalForm.Show();
        }

        /// <summary>
        /// Opens the online help page in the system's default handler.
        /// </summary>
        private void OnDocumentClick(object sender, EventArgs args)
        {
            Eto.Forms.Application.Instance.Open("https://www.jalsabex.com/help/ftprush");
        }

        /// <summary>
        /// A null server is ignored. When both sides of the active tab are already connected, a new
        /// tab is opened and selected first, so the login goes to the new tab's view.
        /// </summary>
        public async Task ConnectServer(Server serverItem)
        {
            if (serverItem != null)
            {
                if (GetActiveMiddleView().BothViewConnected())
                    NewTab();
                //need a delay to wait tab content loaded
                await Task.Delay(10);
                await GetActiveMiddleView().Login(serverItem);
            }
        }

        /// <summary>
        /// Every page receives a MiddleView in NewTab, so the cast holds for any selected page.
        /// </summary>
        public MiddleView GetActiveMiddleView()
        {
            return (MiddleView) tabControl.Pages[tabControl.SelectedIndex].Content;
        }

        public FileView GetActiveView()
        {
            return GetActiveMiddleView().GetActiveView();
        }

        /// <summary>
        /// Re-translates every text the window owns. Rebuilding the protocol list and reselecting
        /// the saved protocol runs SelectProtocol again, which resets the port to that protocol's
        /// default and restores the label texts it owns. Tab titles are reset only for disconnected
        /// tabs; connected tabs keep their server names.
        /// </summary>
        public void ResetLanguage()
        {
            _protocolLable.Text = "   " + Options.Lang[L.Protocol] + ":";
            _enctyptLabel.Text = "   " + Options.Lang[L.Encrypt] + ":";
            _proxyLabel.Text = "   " + Options.Lang[L.ProxyServer] + ":";
            _hostLabel.Text = "   " + Options.Lang[L.Host] + ":";
            _userLabel.Text = "   " + Options.Lang[L.Username] + ":";
            _passLabel.Text = "   " + Options.Lang[L.Password] + ":";
            _portLabel.Text = "   " + Options.Lang[L.Port] + ":";
            _siteButton.ToolTip = Options.Lang[L.SiteManagerToolbar];
            _optionButton.ToolTip = Options.Lang[L.OptionsToolbar];
            _refreshButton.ToolTip = Options.Lang[L.Refresh];
            _terminalButton.ToolTip = Options.Lang[L.TerminalToolbar];
            _connectButton.ToolTip = Options.Lang[L.Quickconnect];
            _triangleButton.ToolTip = Options.Lang[L.Reconnect];
            _logButton.ToolTip = Options.Lang[L.ShowLog];
            _transferButton.ToolTip = Options.Lang[L.ShowTransfer];
            _comboBoxProtocol.Items.Clear();
            foreach (var strTemp in ProtocolHelper.GetDescriptions())
            {
                _comboBoxProtocol.Items.Add(new ImageListItem()
                    {Text = strTemp, Image = ImageManager.GetImage(ProtocolHelper.GetProtocolFromDescription(strTemp))});
            }

            _comboBoxProtocol.SelectedKey = ProtocolHelper.GetProtocolDescription(Options.Setting.LastQuickConnectProtocol);

            SetQuickProxy();
            foreach (DocumentPage page in tabControl.Pages)
            {
                MiddleView mView = (MiddleView) page.Content;
                mView.GetFirstView().SetLanguage();
                mView.GetSecondView().SetLanguage();
                if (!mView.IsConnect()) page.Text = Options.Lang[L.NotConnect];
            }

            _bottomView.SetLanguage();
        }

        public void ResetQueueState()
        {
            _bottomView.ResetQueueState();
        }

        /// <summary>
        /// Re-lists every view model, across all tabs and both sides (local and remote), whose
        /// server matches serverItem and whose current directory equals dir exactly. The listings
        /// are awaited one after another.
        /// </summary>
        public async Task ResetFileList(string dir, Server serverItem)
        {
            foreach (DocumentPage page in tabControl.Pages)
            {
                var modelList = new List<FileViewModel>();
                MiddleView mView = (MiddleView) page.Content;
                modelList.Add(mView.GetFirstView().GetLocalViewModel());
                modelList.Add(mView.GetFirstView().GetRemoteViewModel());
                modelList.Add(mView.GetSecondView().GetLocalViewModel());
                modelList.Add(mView.GetSecondView().GetRemoteViewModel());
                foreach (var viewModel in modelList)
                {
                    if (!serverItem.IsSameServer(viewModel.Server)) continue;
                    if (dir != viewModel.CurrentDir) continue;

                    await viewModel.ListDir();
                }
            }
        }

        /// <summary>
        /// Adds a not-connected page with a fresh MiddleView and selects it. With more than one
        /// page every page becomes closable; with just one, that page is not closable.
        /// </summary>
        public void NewTab()
        {
            MiddleView mView = new MiddleView();
            mView.ConnectEvent += OnConnectEvent;
            tabControl.Pages.Add(new DocumentPage()
            {
                Text = Options.Lang[L.NotConnect],Image= Eto.Drawing.Bitmap.FromResource("FTPRushDesktop.Images.not_connect.png"), Content = mView
            });
       
            if (tabControl.Pages.Count > 1)
            {
                foreach (DocumentPage page in tabControl.Pages)
                {
                    page.Closable = true;
                }
            }
            else
            {
                tabControl.Pages[0].Closable = false;
            }

            // Selecting the new page makes it the target of GetActiveMiddleView, which
            // ConnectServer relies on right after calling this.
            tabControl.SelectedIndex = tabControl.Pages.Count - 1;
        }

        /// <summary>
        /// Closes the remote connection of whichever file view is active.
        /// </summary>
        private void Disconnect()
        {
            GetActiveView().GetRemoteViewModel().Close();
        }

        /// <summary>
        /// Cancels the current action of the active view's model.
        /// </summary>
        private void Cancel()
        {
            GetActiveView().GetViewModel().CancelCurrentAction();
        }

        /// <summary>
        /// Builds a popup of recent sites, taking the stored list in reverse so the last stored
        /// name comes first. Names that no longer resolve to a site with a server are skipped. The
        /// popup is shown only if at least one entry remains.
        /// </summary>
        private void ReConnect()
        {
            _reconnectMenu = new ContextMenu();
            foreach (var siteNameFull in Options.Setting.LastConnectServerNameList.AsEnumerable().Reverse())
            {
                var siteItem = SiteManager.SiteSetting.GetSiteByFullName(siteNameFull);
                if (siteItem != null && siteItem.Server != null)
                {
                    var menuItem = new ButtonMenuItem();
                    menuItem.Text = siteItem.Name;
                    menuItem.Image = ImageManager.GetImage_Small(siteItem.Server);
                    // Each handler captures its own siteItem, since a foreach variable is fresh on
                    // every pass.
                    menuItem.Click += async (s, e) =>
                    {
                        await ConnectServer(siteItem.Server);
                    };
                    _reconnectMenu.Items.Add(menuItem);
                }
            }

            if (_reconnectMenu.Items.Count > 0)
            {
                _reconnectMenu.Show(this);
            }
        }

        /// <summary>
        /// Rejects an out-of-range index or an attempt to close the only tab, logging the failure
        /// with the index. Example: with one page, CloseTab(0) logs and returns.
        /// </summary>
        public void CloseTab(int index)
        {
            if (index < 0 || index >= tabControl.Pages.Count || tabControl.Pages.Count == 1)
            {
                Rush.Log(LogFrom.Local, LogLevel.Error, $"{Options.Lang[L.CloseFailed]}: {index}");
                return;
            }

            var page = tabControl.Pages[index];
            tabControl.Pages.RemoveAt(index);
            // The closed-page handler is called directly so the removed view is closed and the
            // closable flags are updated.
            TabControl_PageClosed(tabControl, new DocumentPageEventArgs(page));
            tabControl.Invalidate();
        }

        /// <summary>
        /// Builds the whole menu bar and the log context menu. It runs again on each language
        /// change, so it first releases the queue binding and the TransferManager handler from the
        /// previous build. Fields such as _closeTabCommand are replaced on every run.
        /// </summary>
        private void GenerateMenu()
        {
            
            // CommonModifier is Ctrl on Windows and Linux and Cmd on macOS, so these shortcuts
            // follow each platform.
            _closeTabCommand = new ButtonMenuItem() {Text = Options.Lang[L.Close], Shortcut = Eto.Forms.Application.Instance.CommonModifier | Keys.W};
            _switchCommand = new ButtonMenuItem() {Text = Options.Lang[L.SwitchToFileSystem], Shortcut = Keys.F4};
            _reconnectCommand = new ButtonMenuItem() {Text = Options.Lang[L.Reconnect], Shortcut = Keys.F6};
            _disconnectCommand = new ButtonMenuItem() {Text = Options.Lang[L.Disconnect], Shortcut = Keys.F7};
            _cancelCommand = new ButtonMenuItem() {Text = Options.Lang[L.Cancel], Shortcut = Keys.F8};
            _transferCommand = new ButtonMenuItem() {Text = Options.Lang[L.Transfer]};
            _queueCommand = new ButtonMenuItem() {Text = Options.Lang[L.AddToQueue]};
            _markUnmarkCommand = new ButtonMenuItem() {Text = Options.Lang[L.MarkUnmark], Shortcut = Keys.Space};
            _unMarkAllCommand = new ButtonMenuItem() {Text = Options.Lang[L.UnMarkAll], Shortcut = Keys.Shift | Keys.U | Application.Instance.CommonModifier};
            _selectMarkedCommand = new ButtonMenuItem()
            {
                Text = Options.Lang[L.SelectMarked], Shortcut = Keys.Shift | Keys.S | Application.Instance.CommonModifier
            };
            _selectAllCommand = new ButtonMenuItem() {Text = Options.Lang[L.SelectAll]};
            _openCommand = new ButtonMenuItem() {Text = Options.Lang[L.Open]};
            _createDirCommand = new ButtonMenuItem() {Text = Options.Lang[L.CreateDir]};
            _renameCommand = new ButtonMenuItem() {Text = Options.Lang[L.Rename]};
            _deleteCommand = new ButtonMenuItem() {Text = Options.Lang[L.Delete]};
            _commandCommand = new ButtonMenuItem() {Text = Options.Lang[L.Command]};
            _deleteSelQueueCommand = new ButtonMenuItem() {Text = Options.Lang[L.Delete]};
            _deleteAllQueueCommand = new ButtonMenuItem() {Text = Options.Lang[L.Delete]};
            _resetSelQueueCommand = new ButtonMenuItem() {Text = Options.Lang[L.Delete]};
            _resetAllQueueCommand = new ButtonMenuItem() {Text = Options.Lang[L.Delete]};
            _importQueueCommand = new ButtonMenuItem() {Text = Options.Lang[L.Delete]};
            _exportQueueCommand = new ButtonMenuItem() {Text = Options.Lang[L.Delete]};
            var newTabCommand = new Command() {MenuText = Options.Lang[L.NewTab], Shortcut = Application.Instance.CommonModifier | Keys.N};
            newTabCommand.Executed += OnNewTabClick;


            _closeTabCommand.Text = Options.Lang[L.Close];
            _closeTabCommand.Click += OnCloseTab;
            _switchCommand.Click += (s, e) => { GetActiveView().Switch(); };
            _reconnectCommand.Text = Options.Lang[L.Reconnect];
            _reconnectCommand.Click += (s, e) => { ReConnect(); };
            // Menu item states are recomputed through SetCommandState each time the menu validates
            // this item.
            _reconnectCommand.Validate += Menu_Command_Validate;
            var importQueueCommand = new Command() {MenuText = Options.Lang[L.Import]};
            importQueueCommand.Executed += (sender, e) => { _bottomView.GetQueuedFileView().ImportQueue(); };
            var importSiteCommand = new Command() {MenuText = Options.Lang[L.ImportSite], Shortcut = Application.Instance.CommonModifier | Keys.I};
            importSiteCommand.Executed += (sender, e) =>
            {
                // Offers site.json as the default name and imports only if the dialog is
                // confirmed.
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filters.Add(new FileFilter("JSON files", "json"));
                openFileDialog.FileName = "site.json";
                if (openFileDialog.ShowDialog(this) == DialogResult.Ok)
                {
                    SiteManager.Import(openFileDialog.FileName);
                }
            };


            _disconnectCommand.Text = Options.Lang[L.Disconnect];
            _disconnectCommand.Click += (s, e) => { Disconnect(); };
            _cancelCommand.Text = Options.Lang[L.Cancel];
            _cancelCommand.Click += (s, e) => { Cancel(); };
            _transferCommand.Text = Options.Lang[L.Transfer];
            _transferCommand.Click += (s, e) => { GetActiveView().TransferSelectedItem(null, false); };
            _queueCommand.Text = Options.Lang[L.AddToQueue];
            _queueCommand.Click += (s, e) => { GetActiveView().TransferSelectedItem(null, true); };
            _markUnmarkCommand.Text = Options.Lang[L.MarkUnmark];
            _markUnmarkCommand.Click += (s, e) => { GetActiveView().MarkUnMark(); };
            _unMarkAllCommand.Text = Options.Lang[L.UnMarkAll];
            _unMarkAllCommand.Click += (s, e) => { GetActiveView().UnMarkAll(); };
            _selectMarkedCommand.Text = Options.Lang[L.SelectMarked];
            _selectMarkedCommand.Click += (s, e) => { GetActiveView().SelectMarked(); };
            _selectAllCommand.Text = Options.Lang[L.SelectAll];
            _selectAllCommand.Click += (s, e) => { GetActiveView().SelectAll(); };
            _openCommand.Text = Options.Lang[L.Open];
            _openCommand.Click += (s, e) => { GetActiveView().OpenSelected(); };
            _createDirCommand.Text = Options.Lang[L.CreateDir];
            _createDirCommand.Click += (s, e) => { GetActiveView().CreateDir(); };
            _renameCommand.Text = Options.Lang[L.Rename];
            _renameCommand.Click += (s, e) => { GetActiveView().StartEdit(); };
            _deleteCommand.Text = Options.Lang[L.Delete];
            _deleteCommand.Click += (s, e) => { GetActiveView().DeleteSelected(); };
            _commandCommand.Text = Options.Lang[L.Command];
            _commandCommand.Click += (s, e) => { GetActiveView().EnterCommand(); };
            var exportQueueCommand = new Command() {MenuText = Options.Lang[L.Export]};
            exportQueueCommand.Executed += (sender, e) => { _bottomView.GetQueuedFileView().ExportQueue(); };
            var exportSiteCommand = new Command() {MenuText = Options.Lang[L.ExportSite], Shortcut = Application.Instance.CommonModifier | Keys.E};
            exportSiteCommand.Executed += (sender, e) =>
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filters.Add(new FileFilter("JSON files", "json"));
                saveFileDialog.FileName = "site.json";
                if (saveFileDialog.ShowDialog(this) == DialogResult.Ok)
                {
                    // The current site tree is copied into the export settings before they are
                    // written.
                    SiteManager.SiteSettingExport.RootItem = SiteManager.SiteSetting.RootItem;
                    SiteManager.Export(saveFileDialog.FileName);
                }
            };

            var Command_Quit = new Command
            {
                MenuText = Options.Lang[L.Quit],
                Shortcut = Application.Instance.CommonModifier | Keys.Q
            };
            Command_Quit.Executed += (sender, e) => { Application.Instance.Quit(); };

            var siteMangerCommand = new Command()
            {
                MenuText = Options.Lang[L.SiteManager], Image = Bitmap.FromResource("FTPRushDesktop.Images.site.png"),
                Shortcut = Application.Instance.CommonModifier | Keys.S
            };
            siteMangerCommand.Executed += OnSiteManagerClick;

            var Command_Document = new Command {MenuText = Options.Lang[L.OnlineHelp], Shortcut = Keys.F1};
            Command_Document.Executed += OnDocumentClick;
            var Command_Forum = new Command {MenuText = Options.Lang[L.Forum]};
            Command_Forum.Executed += (s, e) => { Eto.Forms.Application.Instance.Open("https://bbs.jalsabex.com/viewforum.php?f=18"); };
            var Command_HomePage = new Command {MenuText = Options.Lang[L.Feedback]};
            Command_HomePage.Executed += (s, e) => { Rush.OpenFile("https://www.jalsabex.com/contacts.htm"); };

            var Command_About = new Command {MenuText = Options.Lang[L.AboutUs]};
            Command_About.Executed += (sender, e) =>
            {
                new AboutDialog().ShowModal(this);
            };
            var settingCommand = new Command()
                {MenuText = Options.Lang[L.Option], Image = Bitmap.FromResource("FTPRushDesktop.Images.setting.png"), Shortcut = Application.Instance.CommonModifier | Keys.O};
            settingCommand.Executed += OnSettingClick;

            var terminalCommand = new Command()
            {
                MenuText = Options.Lang[L.Terminal], Image = Bitmap.FromResource("FTPRushDesktop.Images.terminal.png"), Shortcut = Keys.F9
            };
            terminalCommand.Executed += OnTerminalClick;

            // The previous build's check command is unbound so the old item no longer follows
            // TransferManager.
            _queueProcessCommand?.Bindings.Unbind();
            var Command_QueueProcess = _queueProcessCommand = new CheckCommand() {MenuText = Options.Lang[L.ProcessQueue], Shortcut = Application.Instance.CommonModifier | Keys.P};
            // Acts as a start/stop switch: any active transfer stops processing, otherwise
            // processing starts.
            Command_QueueProcess.Executed += (sender, e) =>
            {
                if (TransferManager.Instance().GetActiveTransfer() > 0)
                {
                    TransferManager.Instance().StopProcess();
                }
                else
                {
                    TransferManager.Instance().StartProcess();
                }
            };
            // One-way bindings: the check mark follows IsActive and the item is enabled only while
            // HasQueueItem is true.
            Command_QueueProcess.Bind(c => c.Checked, TransferManager.Instance(), t => t.IsActive, DualBindingMode.OneWay);
            Command_QueueProcess.Bind(c => c.Enabled, TransferManager.Instance(), t => t.HasQueueItem, DualBindingMode.OneWay);
            
            var _refreshCommand = new Command
            {
                MenuText = Options.Lang[L.Refresh],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.refresh.png"),
                Shortcut = Keys.F5
            };
            _refreshCommand.Executed += OnRefreshClick;

            var toolbarViewCommand = new CheckCommand() {MenuText = Options.Lang[L.ToolbarView], Checked = DesktopOptions.DesktopSettings.ShowToolbar};
            // Flips the toolbar and stores the new state right away, so it is saved along with the
            // other settings.
            toolbarViewCommand.Executed += (sender, e) =>
            {
                if (_toolbar.Visible)
                {
                    toolbarViewCommand.Checked = false;
                    DesktopOptions.DesktopSettings.ShowToolbar = false;
                    _toolbar.Visible = false;
                }
                else
                {
                    toolbarViewCommand.Checked = true;
                    DesktopOptions.DesktopSettings.ShowToolbar = true;
                    _toolbar.Visible = true;
                }
            };
            _logViewCommand = new CheckCommand() {MenuText = Options.Lang[L.ShowLog], Checked = _textArea.Visible};
            _logViewCommand.Executed += OnLogViewClick;
            _transferViewCommand = new CheckCommand() {MenuText = Options.Lang[L.ShowTransfer], Checked = _bottomView.Visible};
            _transferViewCommand.Executed += OnTransferViewClick;

            var menu_server_local = new ButtonMenuItem()
            {
                Text = Options.Lang[L.ServerToLocalAction]
            };
            var menu_local_server = new ButtonMenuItem()
            {
                Text = Options.Lang[L.LocalToServerAction]
            };
            var menu_server_server = new ButtonMenuItem()
            {
                Text = Options.Lang[L.ServerToServerAction]
            };
            // Three groups of six radio items, one group per transfer direction. Each group's
            // first item is the controller for the rest, so only one item per group is checked.
            // Initial checks come from the current TransferManager action.
            var menu_server_local_setting = new RadioMenuItem()
            {
                Text = Options.Lang[L.Setting],
                Checked = TransferManager.Instance().ServerToLocalAction == TargetExist.Setting

            };
            
            var menu_server_local_ask = new RadioMenuItem(menu_server_local_setting)
            {
                Text = Options.Lang[L.Ask],
                Checked = TransferManager.Instance().ServerToLocalAction == TargetExist.Ask
            };
            var menu_server_local_overwrite = new RadioMenuItem(menu_server_local_setting)
            {
                Text = Options.Lang[L.Overwrite],
                Checked = TransferManager.Instance().ServerToLocalAction == TargetExist.Overwrite
            };
            var menu_server_local_resume = new RadioMenuItem(menu_server_local_setting)
            {
                Text = Options.Lang[L.Resume],
                Checked = TransferManager.Instance().ServerToLocalAction == TargetExist.Resume
            };
            var menu_server_local_rename = new RadioMenuItem(menu_server_local_setting)
            {
                Text = Options.Lang[L.Rename],
                Checked = TransferManager.Instance().ServerToLocalAction == TargetExist.Rename
            };
            var menu_server_local_skip = new RadioMenuItem(menu_server_local_setting)
            {
                Text = Options.Lang[L.Skip],
                Checked = TransferManager.Instance().ServerToLocalAction == TargetExist.Skip
            };
            var menu_local_server_setting = new RadioMenuItem()
            {
                Text = Options.Lang[L.Setting],
                Checked = TransferManager.Instance().LocalToServerAction == TargetExist.Setting
            };
            var menu_local_server_ask = new RadioMenuItem(menu_local_server_setting)
            {
                Text = Options.Lang[L.Ask],
                Checked = TransferManager.Instance().LocalToServerAction == TargetExist.Ask
            };
            var menu_local_server_overwrite = new RadioMenuItem(menu_local_server_setting)
            {
                Text = Options.Lang[L.Overwrite],
                Checked = TransferManager.Instance().LocalToServerAction == TargetExist.Overwrite
            };
            var menu_local_server_resume = new RadioMenuItem(menu_local_server_setting)
            {
                Text = Options.Lang[L.Resume],
                Checked = TransferManager.Instance().LocalToServerAction == TargetExist.Resume
            };
            var menu_local_server_rename = new RadioMenuItem(menu_local_server_setting)
            {
                Text = Options.Lang[L.Rename],
                Checked = TransferManager.Instance().LocalToServerAction == TargetExist.Rename
            };
            var menu_local_server_skip = new RadioMenuItem(menu_local_server_setting)
            {
                Text = Options.Lang[L.Skip],
                Checked = TransferManager.Instance().LocalToServerAction == TargetExist.Skip
            };
            var menu_server_server_setting = new RadioMenuItem()
            {
                Text = Options.Lang[L.Setting],
                Checked = TransferManager.Instance().ServerToServerAction == TargetExist.Setting
            };
            var menu_server_server_ask = new RadioMenuItem(menu_server_server_setting)
            {
                Text = Options.Lang[L.Ask],
                Checked = TransferManager.Instance().ServerToServerAction == TargetExist.Ask
            };
            var menu_server_server_overwrite = new RadioMenuItem(menu_server_server_setting)
            {
                Text = Options.Lang[L.Overwrite],
                Checked = TransferManager.Instance().ServerToServerAction == TargetExist.Overwrite
            };
            var menu_server_server_resume = new RadioMenuItem(menu_server_server_setting)
            {
                Text = Options.Lang[L.Resume],
                Checked = TransferManager.Instance().ServerToServerAction == TargetExist.Resume
            };
            var menu_server_server_rename = new RadioMenuItem(menu_server_server_setting)
            {
                Text = Options.Lang[L.Rename],
                Checked = TransferManager.Instance().ServerToServerAction == TargetExist.Rename
            };
            var menu_server_server_skip = new RadioMenuItem(menu_server_server_setting)
            {
                Text = Options.Lang[L.Skip],
                Checked = TransferManager.Instance().ServerToServerAction == TargetExist.Skip
            };
            TransferManager.Instance().PropertyChanged -= _transferActionChanged;
            // Refreshes the radio checks when TransferManager reports a change to one of the three
            // actions. The property names are matched as strings, so they must match the property
            // names exactly.
            TransferManager.Instance().PropertyChanged += _transferActionChanged = (sender, e) =>
            {
                if (e.PropertyName == "ServerToLocalAction")
                {
                    menu_server_local_setting.Checked = TransferManager.Instance().ServerToLocalAction == TargetExist.Setting;
                    menu_server_local_ask.Checked = TransferManager.Instance().ServerToLocalAction == TargetExist.Ask;
                    menu_server_local_overwrite.Checked = TransferManager.Instance().ServerToLocalAction == TargetExist.Overwrite;
                    menu_server_local_resume.Checked = TransferManager.Instance().ServerToLocalAction == TargetExist.Resume;
                    menu_server_local_rename.Checked = TransferManager.Instance().ServerToLocalAction == TargetExist.Rename;
                    menu_server_local_skip.Checked = TransferManager.Instance().ServerToLocalAction == TargetExist.Skip;
                }

                if (e.PropertyName == "LocalToServerAction")
                {
                    menu_local_server_setting.Checked = TransferManager.Instance().LocalToServerAction == TargetExist.Setting;
                    menu_local_server_ask.Checked = TransferManager.Instance().LocalToServerAction == TargetExist.Ask;
                    menu_local_server_overwrite.Checked = TransferManager.Instance().LocalToServerAction == TargetExist.Overwrite;
                    menu_local_server_resume.Checked = TransferManager.Instance().LocalToServerAction == TargetExist.Resume;
                    menu_local_server_rename.Checked = TransferManager.Instance().LocalToServerAction == TargetExist.Rename;
                    menu_local_server_skip.Checked = TransferManager.Instance().LocalToServerAction == TargetExist.Skip;
                }

                if (e.PropertyName == "ServerToServerAction")
                {
                    menu_server_server_setting.Checked = TransferManager.Instance().ServerToServerAction == TargetExist.Setting;
                    menu_server_server_ask.Checked = TransferManager.Instance().ServerToServerAction == TargetExist.Ask;
                    menu_server_server_overwrite.Checked = TransferManager.Instance().ServerToServerAction == TargetExist.Overwrite;
                    menu_server_server_resume.Checked = TransferManager.Instance().ServerToServerAction == TargetExist.Resume;
                    menu_server_server_rename.Checked = TransferManager.Instance().ServerToServerAction == TargetExist.Rename;
                    menu_server_server_skip.Checked = TransferManager.Instance().ServerToServerAction == TargetExist.Skip;
                }
            };
            // Each radio click writes its action to TransferManager for that direction.
            menu_server_local_setting.Click += (sender, e) =>
            {
                TransferManager.Instance().ServerToLocalAction = TargetExist.Setting;
            };
            menu_server_local_ask.Click += (sender, e) =>
            {
                TransferManager.Instance().ServerToLocalAction = TargetExist.Ask;
            };
            menu_server_local_overwrite.Click += (sender, e) =>
            {
                TransferManager.Instance().ServerToLocalAction = TargetExist.Overwrite;
            };
            menu_server_local_resume.Click += (sender, e) =>
            {
                TransferManager.Instance().ServerToLocalAction = TargetExist.Resume;
            };
            menu_server_local_rename.Click += (sender, e) =>
            {
                TransferManager.Instance().ServerToLocalAction = TargetExist.Rename;
            };
            menu_server_local_skip.Click += (sender, e) =>
            {
                TransferManager.Instance().ServerToLocalAction = TargetExist.Skip;
            };

            menu_local_server_setting.Click += (sender, e) =>
            {
                TransferManager.Instance().LocalToServerAction = TargetExist.Setting;
            };
            menu_local_server_ask.Click += (sender, e) =>
            {
                TransferManager.Instance().LocalToServerAction = TargetExist.Ask;
            };
            menu_local_server_overwrite.Click += (sender, e) =>
            {
                TransferManager.Instance().LocalToServerAction = TargetExist.Overwrite;
            };
            menu_local_server_resume.Click += (sender, e) =>
            {
                TransferManager.Instance().LocalToServerAction = TargetExist.Resume;
            };
            menu_local_server_rename.Click += (sender, e) =>
            {
                TransferManager.Instance().LocalToServerAction = TargetExist.Rename;
            };
            menu_local_server_skip.Click += (sender, e) =>
            {
                TransferManager.Instance().LocalToServerAction = TargetExist.Skip;
            };
            menu_server_server_setting.Click += (sender, e) =>
            {
                TransferManager.Instance().ServerToServerAction = TargetExist.Setting;
            };
            menu_server_server_ask.Click += (sender, e) =>
            {
                TransferManager.Instance().ServerToServerAction = TargetExist.Ask;
            };
            menu_server_server_overwrite.Click += (sender, e) =>
            {
                TransferManager.Instance().ServerToServerAction = TargetExist.Overwrite;
            };
            menu_server_server_resume.Click += (sender, e) =>
            {
                TransferManager.Instance().ServerToServerAction = TargetExist.Resume;
            };
            menu_server_server_rename.Click += (sender, e) =>
            {
                TransferManager.Instance().ServerToServerAction = TargetExist.Rename;
            };
            menu_server_server_skip.Click += (sender, e) =>
            {
                TransferManager.Instance().ServerToServerAction = TargetExist.Skip;
            };
            menu_server_local.Items.Add(menu_server_local_setting);
            menu_server_local.Items.Add(menu_server_local_ask);
            menu_server_local.Items.Add(menu_server_local_overwrite);
            menu_server_local.Items.Add(menu_server_local_resume);
            menu_server_local.Items.Add(menu_server_local_rename);
            menu_server_local.Items.Add(menu_server_local_skip);
            
            menu_local_server.Items.Add(menu_local_server_setting);
            menu_local_server.Items.Add(menu_local_server_ask);
            menu_local_server.Items.Add(menu_local_server_overwrite);
            menu_local_server.Items.Add(menu_local_server_resume);
            menu_local_server.Items.Add(menu_local_server_rename);
            menu_local_server.Items.Add(menu_local_server_skip);
            
            menu_server_server.Items.Add(menu_server_server_setting);
            menu_server_server.Items.Add(menu_server_server_ask);
            menu_server_server.Items.Add(menu_server_server_overwrite);
            menu_server_server.Items.Add(menu_server_server_resume);
            menu_server_server.Items.Add(menu_server_server_rename);
            menu_server_server.Items.Add(menu_server_server_skip);
            
            var menuLanguage = new ButtonMenuItem() {Text = Options.Lang[L.Language]};

            // The first language item becomes the controller for all the others, so only one is
            // checked.
            RadioCommand langCommand = null;

// check available languages
            foreach (string strLang in Options.LangList)
            {
                var langMenu = new RadioCommand() {MenuText = strLang, Controller = langCommand};
                if (langCommand == null) langCommand = langMenu;

                if (strLang == Options.Setting.Lang)
                {
// check it if we need to
                    langMenu.Checked = true;
                }

                // Picking a language loads it, re-translates the window and rebuilds this menu so
                // every item shows the new texts.
                langMenu.Executed += (sender, e) =>
                {
                    Options.LoadLang(strLang);
                    ResetLanguage();
                    GenerateMenu();
                };
                // Inserting at index 0 lists the languages in reverse LangList order.
                menuLanguage.Items.Add(langMenu, 0);
            }


            // IncludeSystemItems is None, so only the items below appear in the menu bar.
            Menu = new MenuBar
            {
                IncludeSystemItems = MenuBarSystemItems.None,
                Items =
                {
                    // File submenu
                    new ButtonMenuItem
                    {
                        Text = Options.Lang[L.File],
                        Items =
                        {
                             siteMangerCommand,newTabCommand,_closeTabCommand,importSiteCommand,exportSiteCommand,Command_Quit
                          
                        }
                    },
                    new ButtonMenuItem
                    {
                        Text = Options.Lang[L.Option],
                        Items =
                        {
                            settingCommand,menuLanguage

                        }
                    },
                    new ButtonMenuItem
                    {
                        Text = Options.Lang[L.View],
                        Items =
                        {
                            _refreshCommand,terminalCommand,toolbarViewCommand,_logViewCommand,_transferViewCommand
                        }
                    },
                    new ButtonMenuItem
                    {
                        Text = Options.Lang[L.Edit],
                        Items =
                        {
                            _markUnmarkCommand, _unMarkAllCommand, _selectMarkedCommand, _selectAllCommand,_openCommand,_createDirCommand,_renameCommand
                            ,_deleteCommand

                        }
                    },
                    new ButtonMenuItem
                    {
                        Text = Options.Lang[L.Action],
                        Items =
                        {
                            _switchCommand,
                            _reconnectCommand,
                            _disconnectCommand,_cancelCommand,_transferCommand,_queueCommand, _commandCommand
                        }
                    },

                    new ButtonMenuItem
                    {
                        Text = Options.Lang[L.Queue],
                        Items =
                        {
                           Command_QueueProcess,
                            menu_server_local, menu_local_server, menu_server_server,
                            importQueueCommand,
                            exportQueueCommand
                        }
                    },
                    new ButtonMenuItem
                    {
                        Text = Options.Lang[L.Help],
                        Items =
                        {
                            Command_Document,Command_Forum,Command_HomePage,Command_About
                        }
                    }
                },
           
            };


//context menu for text area
            var menuCopy = new ButtonMenuItem();
            // Copies only the selected log text to the clipboard.
            menuCopy.Click += async (s,e)=>Clipboard.Instance.Text=_textArea.SelectedText;
    
           
            var menuClear = new ButtonMenuItem();
             // Clearing leaves a single newline, the same state the 30000-character reset in OnLog
             // leaves behind.
             menuClear.Click += async (s,e) =>
             {
                 _textArea.Buffer.Clear();
                 _textArea.Append("\n");
             };
          
              
            var detailCheckMenu = new CheckMenuItem();
            // Flips the detailed-log setting; the item's initial check comes from that setting
            // below.
            detailCheckMenu.Click += async (s,e)=>    
             {
             Options.Setting.ShowDetailLog=!Options.Setting.ShowDetailLog;
             };
            
            ContextMenu logListMenu = new ContextMenu();
            logListMenu.Items.Add(menuCopy);
            logListMenu.Items.Add(menuClear);
            logListMenu.Items.Add(detailCheckMenu);
         
            menuCopy.Text=Options.Lang[L.CopyToClipboard];
            menuClear.Text=Options.Lang[L.Clear];
            detailCheckMenu.Text=Options.Lang[L.ShowDetailLog];
            detailCheckMenu.Checked = Options.Setting.ShowDetailLog;
           
            _textArea.ContextMenu=logListMenu;
        }
                          


        /// <summary>
        /// Recomputes every command's state from the active file view. While an action runs,
        /// switch, disconnect and reconnect are disabled and cancel is enabled. When idle, cancel
        /// is disabled, disconnect requires a connection, and reconnect requires no connection and
        /// a non-local view. The AllowEdit check near the end sets rename last, so its result
        /// replaces the rename state set in the action branch.
        /// </summary>
        public void SetCommandState()
        {
            // Closing from the menu is available only when more than one tab exists, matching
            // CloseTab's refusal to remove the last one.
            _closeTabCommand.Enabled = tabControl.Pages.Count > 1;
            if (GetActiveView().AllowMarkUnmark())
            {
                _markUnmarkCommand.Enabled = true;
            }
            else
            {
                _markUnmarkCommand.Enabled = false;
            }

            if (GetActiveView().AllowUnmarkAll())
            {
                _unMarkAllCommand.Enabled = true;
            }
            else
            {
                _unMarkAllCommand.Enabled = false;
            }

            if (GetActiveView().AllowSelectMarked())
            {
                _selectMarkedCommand.Enabled = true;
            }
            else
            {
                _selectMarkedCommand.Enabled = false;
            }

            // The switch item is labeled for the side it would switch to.
            if (GetActiveView().IsLocalMode())
            {
                _switchCommand.Text = Options.Lang[L.SwitchToRemote];
            }
            else
            {
                _switchCommand.Text = Options.Lang[L.SwitchToFileSystem];
            }

            if (GetActiveView().GetViewModel().IsActioning)
            {
                _switchCommand.Enabled = false;
                _disconnectCommand.Enabled = false;
                _reconnectCommand.Enabled = false;
                _renameCommand.Enabled = false;
                _cancelCommand.Enabled = true;
            }
            else
            {
                _switchCommand.Enabled = true;
                _cancelCommand.Enabled = false;
                if (GetActiveView().GetRemoteViewModel().IsConnected)
                {
                    _disconnectCommand.Enabled = true;
                    _reconnectCommand.Enabled = false;
                }
                else
                {
                    _disconnectCommand.Enabled = false;
                    if (GetActiveView().IsLocalMode())
                    {
                        _reconnectCommand.Enabled = false;
                    }
                    else
                    {
                        _reconnectCommand.Enabled = true;
                    }
                }
            }

            // Transfer and queue are enabled together and swap to their disabled icons together.
            if (GetActiveView().AllowTransfer())
            {
                _transferCommand.Enabled = true;
                _transferCommand.Image = ImageManager.Transfer;
                _queueCommand.Enabled = true;
                _queueCommand.Image = ImageManager.Queue;
            }
            else
            {
                _transferCommand.Enabled = false;
                _transferCommand.Image = ImageManager.Transfer_Disable;
                _queueCommand.Enabled = false;
                _queueCommand.Image = ImageManager.Queue_Disable;
            }

            if (GetActiveView().AllowEdit())
            {
                _renameCommand.Enabled = true;
                _deleteCommand.Enabled = true;
            }
            else
            {
                _renameCommand.Enabled = false;
                _deleteCommand.Enabled = false;
            }

            if (GetActiveView().AllowCreateDir())
            {
                _createDirCommand.Enabled = true;
            }
            else
            {
                _createDirCommand.Enabled = false;
            }

            if (GetActiveView().AllowOpen())
            {
                _openCommand.Enabled = true;
            }
            else
            {
                _openCommand.Enabled = false;
            }

            if (GetActiveView().AllowCommand())
            {
                _commandCommand.Enabled = true;
            }
            else
            {
                _commandCommand.Enabled = false;
            }
        }

        private void Menu_Queue_Validate(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Refreshes command states whenever the reconnect item validates. On macOS, while
        /// reconnect is enabled, it also rebuilds that item's submenu with recent sites, in the
        /// same order and with the same filtering as the ReConnect popup.
        /// </summary>
        private void Menu_Command_Validate(object sender, EventArgs e)
        {
            SetCommandState();
            if (Rush.DeviceOS == DeviceOS.MacOS && _reconnectCommand.Enabled)
            {
                // The submenu is cleared first so entries from earlier validations do not pile up.
                _reconnectCommand.Items.Clear();
                foreach (var siteNameFull in Options.Setting.LastConnectServerNameList.AsEnumerable().Reverse())
                {
                    var siteItem = SiteManager.SiteSetting.GetSiteByFullName(siteNameFull);
                    if (siteItem != null && siteItem.Server != null)
                    {
                        var menuItem = new ButtonMenuItem();
                        menuItem.Text = siteItem.Name;
                        menuItem.Image = ImageManager.GetImage_Small(siteItem.Server);
                        menuItem.Click += async (s, e1) =>
                        {
                            await ConnectServer(siteItem.Server);
                        };
                        _reconnectCommand.Items.Add(menuItem);
                    }
                }
            }
        }
    }
}
