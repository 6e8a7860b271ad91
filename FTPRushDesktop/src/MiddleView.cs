/*
 * Hosts two file panes side by side in a splitter, under a thin highlight strip, and is the single
 * point through which the form reaches them. The constructor wires both panes' remote view models
 * to this class. Connect and action notifications are re-raised as this view's own events, with
 * itself as sender. A local-path request from either pane moves both panes' local view models.
 * Login routing and the connection and active-pane queries read the panes' remote view models
 * directly.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Models;
using System;
using System.Threading.Tasks;

namespace FTPRushDesktop
{
    public class MiddleView : Panel
    {
        public Splitter splitter;

        private FileView _firstView;
        private FileView _secondView;

        public event EventHandler<bool> ConnectEvent;

        public event EventHandler<bool> ActionEvent;

        public MiddleView()
        {
            splitter = new Splitter();
            // The second argument is true only for the first pane, and the mode each pane starts
            // in comes from the saved settings.
            _firstView = new FileView(this, true);
            _firstView.SetLocalMode(FTPRushCore.Settings.Options.Setting.FirstIsLocal);
            splitter.Panel1 = _firstView;

            _secondView = new FileView(this, false);
            _secondView.SetLocalMode(FTPRushCore.Settings.Options.Setting.SecondIsLocal);
            splitter.Panel2 = _secondView;

            splitter.FixedPanel = SplitterFixedPanel.None;

            // Each handler is attached to both panes, so the re-raised events do not say which
            // pane fired them.
            GetFirstView().GetRemoteViewModel().ConnectEvent += OnConnectEvent;
            GetSecondView().GetRemoteViewModel().ConnectEvent += OnConnectEvent;

            GetFirstView().GetRemoteViewModel().SetLocalPathEvent += OnSetLocalPathEvent;
            GetSecondView().GetRemoteViewModel().SetLocalPathEvent += OnSetLocalPathEvent;

            GetFirstView().GetRemoteViewModel().ActionEvent += OnActionEvent;
            GetSecondView().GetRemoteViewModel().ActionEvent += OnActionEvent;

            // When a main form already exists, this new view copies the first pane's size and the
            // divider position from the currently active view, so it opens with the same layout;
            // the cast assumes the main form is a MainForm.
            MainForm frm = (MainForm)Eto.Forms.Application.Instance.MainForm;
            if (frm != null)
            {
                GetFirstView().Width = frm.GetActiveMiddleView().GetFirstView().Width;
                GetFirstView().Height = frm.GetActiveMiddleView().GetFirstView().Height;
                this.splitter.Position = frm.GetActiveMiddleView().GetFirstView().Width;
            }

            Panel topControl = new Panel();
            topControl.BackgroundColor = SystemColors.Highlight;
            topControl.Height = 3;
            TableLayout topLayout = new TableLayout();
            topLayout.Rows.Add(new TableRow(new TableCell(topControl, false)));

            topLayout.Rows.Add(new TableRow(new TableCell(this.splitter, false)));
            Content = topLayout;
        }

        private void OnSetLocalPathEvent(object sender, string localPath)
        {
            // Both panes follow the path, not just the one whose view model raised it.
            _firstView.GetLocalViewModel().ChangeDir(localPath);
            _secondView.GetLocalViewModel().ChangeDir(localPath);
        }

        private void OnConnectEvent(object sender, bool connected)
        {
            ConnectEvent?.Invoke(this, connected);
        }

        private void OnActionEvent(object sender, bool action)
        {
            ActionEvent?.Invoke(this, action);
        }

        public FileView GetFirstView()
        {
            return _firstView;
        }

        public FileView GetSecondView()
        {
            return _secondView;
        }

        /// <summary>
        /// Falls back to the second pane whenever the first is not flagged active, including when
        /// neither is.
        /// </summary>
        public FileView GetActiveView()
        {
            if (_firstView.Active)
                return _firstView;
            else
                return _secondView;
        }

        public void SaveFileViewColumnWidth()
        {
            _firstView.SaveFileViewColumnWidth();
            _secondView.SaveFileViewColumnWidth();
        }

        public void UpdateBothView()
        {
            _firstView.Invalidate();
            _secondView.Invalidate();
        }

        public bool BothViewConnected()
        {
            // A pane counts as in use if it is connected or still busy with an action, so both
            // must be in one of those states for true.
            if ((_firstView.GetRemoteViewModel().IsConnected || _firstView.GetRemoteViewModel().IsActioning)
                && (_secondView.GetRemoteViewModel().IsConnected || _secondView.GetRemoteViewModel().IsActioning))
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// 如果两边查看器都没连接就连活动页，
        /// 如果只有一个已经连接则连二个
        /// </summary>
        /// <param name="serverItem"></param>
        /// <returns></returns>
        public async Task Login(Server serverItem)
        {
            // The active pane is tried first; if it is connected or busy, the other pane is
            // switched to remote mode, made active and logged in; if both are in use the call does
            // nothing.
            FileView curr = GetActiveView();
            if (!curr.GetRemoteViewModel().IsConnected && !curr.GetRemoteViewModel().IsActioning)
            {
                curr.SetLocalMode(false);
                await curr.GetRemoteViewModel().Login(serverItem);
            }
            else if (!curr.GetOtherView().GetRemoteViewModel().IsConnected && !curr.GetOtherView().GetRemoteViewModel().IsActioning)
            {
                curr.GetOtherView().SetLocalMode(false);
                curr.GetOtherView().SetCurrentActive();
                await curr.GetOtherView().GetRemoteViewModel().Login(serverItem);
            }
        }

        public async Task Close()
        {
            await _firstView.GetRemoteViewModel().Close();
            await _secondView.GetRemoteViewModel().Close();
        }

        /// <summary>
        /// The local directory is taken from the first pane, and the remote directory and server
        /// from the second, whatever mode each pane is currently in.
        /// </summary>
        public string GetCurrentLocalDir()
        {
            return _firstView.GetViewModel().CurrentDir;
        }

        public string GetCurrentRemoteDir()
        {
            return _secondView.GetViewModel().CurrentDir;
        }

        public Server GetCurrentServer()
        {
            return _secondView.GetViewModel().Server;
        }

        public bool IsConnect()
        {
            // Unlike BothViewConnected, only IsConnected is checked, so a pane that is only
            // actioning does not count; one connected pane is enough for true.
            if (GetFirstView().GetRemoteViewModel().IsConnected == false &&
                GetSecondView().GetRemoteViewModel().IsConnected == false)
            {
                return false;
            }

            return true;
        }
    }
}
