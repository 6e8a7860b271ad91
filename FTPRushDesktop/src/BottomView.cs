/*
 * Bottom panel holding four tabbed lists for queued, successful, failed and skipped transfers,
 * with each tab title showing its current item count. A 100 ms timer polls the TransferManager
 * singleton and rewrites the titles on the UI thread. SetLanguage resets the titles and passes the
 * language change on to each list. Resizing the panel recomputes the queued list's column widths.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using System;

namespace FTPRushDesktop
{
    public class BottomView : Panel
    {
        private QueuedFileView _queuedFileView;
        private FailedTransferView _failedTransferView;
        private SuccessfulTransferView _successfulTransferView;
        private SkippedTransferView _skippedTransferView;

        /// <summary>
        /// The interval is in milliseconds. The constructor enables the timer and nothing in this
        /// class stops it, so titles refresh about ten times a second.
        /// </summary>
        private System.Timers.Timer _Timer = new System.Timers.Timer(100);

        private TabControl tabControl;

        public BottomView()
        {
            tabControl = new TabControl();
            tabControl.TabPosition = DockPosition.Bottom;

            _queuedFileView = new QueuedFileView();

            _failedTransferView = new FailedTransferView();
            _successfulTransferView = new SuccessfulTransferView();
            _skippedTransferView = new SkippedTransferView();

            // Pages are added in the order queued, successful, failed, skipped, and the
            // index-based title updates in OnTimerEvent and SetLanguage depend on exactly this
            // order.
            tabControl.Pages.Add(new TabPage() { Text = Options.Lang[L.Queued_files], Image = Bitmap.FromResource("FTPRushDesktop.Images.queue_transfer.png").WithSize(16, 16), Content = _queuedFileView });
            tabControl.Pages.Add(new TabPage() { Text = Options.Lang[L.Successful_transfers], Image = Bitmap.FromResource("FTPRushDesktop.Images.queue_success.png").WithSize(16, 16), Content = _successfulTransferView });
            tabControl.Pages.Add(new TabPage() { Text = Options.Lang[L.Failed_transfers], Image = Bitmap.FromResource("FTPRushDesktop.Images.queue_fail.png").WithSize(16, 16), Content = _failedTransferView });
            tabControl.Pages.Add(new TabPage() { Text = Options.Lang[L.Skip_transfers], Image = Bitmap.FromResource("FTPRushDesktop.Images.queue_skip.png").WithSize(16, 16), Content = _skippedTransferView });

            Content = tabControl;

            // This must run after the pages and views exist, because it writes Pages[0] to
            // Pages[3] and calls SetLanguage on all four views.
            SetLanguage();

            _Timer.Elapsed += OnTimerEvent;
            _Timer.Enabled = true;
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the title changes are
        /// posted to the UI thread with AsyncInvoke rather than made on the controls directly.
        /// </summary>
        private void OnTimerEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            Application.Instance.AsyncInvoke(() =>
            {
                // An empty list shows the bare localized title, and otherwise the count is
                // appended in brackets; three queued items give the queued title followed by "
                // (3)".
                if (TransferManager.Instance().GetQueueItems().Count == 0)
                    tabControl.Pages[0].Text = Options.Lang[L.Queued_files];
                else
                    tabControl.Pages[0].Text = $"{Options.Lang[L.Queued_files]} ({TransferManager.Instance().GetQueueItems().Count})";

                if (TransferManager.Instance().GetSuccessfulItems().Count == 0)
                    tabControl.Pages[1].Text = Options.Lang[L.Successful_transfers];
                else
                    tabControl.Pages[1].Text = $"{Options.Lang[L.Successful_transfers]} ({TransferManager.Instance().GetSuccessfulItems().Count})";

                if (TransferManager.Instance().GetFailedItems().Count == 0)
                    tabControl.Pages[2].Text = Options.Lang[L.Failed_transfers];
                else
                    tabControl.Pages[2].Text = $"{Options.Lang[L.Failed_transfers]} ({TransferManager.Instance().GetFailedItems().Count})";

                if (TransferManager.Instance().GetSkippedItems().Count == 0)
                    tabControl.Pages[3].Text = Options.Lang[L.Skip_transfers];
                else
                    tabControl.Pages[3].Text = $"{Options.Lang[L.Skip_transfers]} ({TransferManager.Instance().GetSkippedItems().Count})";
            });
        }

        /// <summary>
        /// Titles set here carry no counts, and the next timer tick adds them back for any list
        /// that is not empty.
        /// </summary>
        public void SetLanguage()
        {
            tabControl.Pages[0].Text = Options.Lang[L.Queued_files];
            tabControl.Pages[1].Text = Options.Lang[L.Successful_transfers];
            tabControl.Pages[2].Text = Options.Lang[L.Failed_transfers];
            tabControl.Pages[3].Text = Options.Lang[L.Skip_transfers];

            _queuedFileView.SetLanguage();
            _failedTransferView.SetLanguage();
            _successfulTransferView.SetLanguage();
            _skippedTransferView.SetLanguage();
        }

        /// <summary>
        /// Gives callers direct access to the queued list, the same instance shown on the first
        /// tab.
        /// </summary>
        public QueuedFileView GetQueuedFileView()
        {
            return _queuedFileView;
        }

        public void ResetQueueState()
        {
            _queuedFileView.ResetQueueState();
        }

        /// <summary>
        /// Only the queued list adjusts its column widths when the panel is resized.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            _queuedFileView.SetColumnWidth();
        }
    }
}
