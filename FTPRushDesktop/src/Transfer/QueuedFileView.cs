/*
 * Shows TransferManager's queue in the shared transfer grid, adds progress and state columns, and
 * drives the queue through a context menu. Delete and Reset act only on items still waiting, work
 * on the collection GetQueueItems returns, and end in ResetQueueState, which the menu also runs as
 * it opens, so the enabled commands and the process/stop label match the queue and selection at
 * that moment. Import and export pick a file and pass it to TransferManager, logging rather than
 * throwing on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;

namespace FTPRushDesktop
{
    /// <summary>
    /// The transfer queue, with each item's progress, speed and state, and a context menu to
    /// delete or reset items, import or export the queue, and process or stop it.
    /// </summary>
    public class QueuedFileView : TransferListView
    {
        private readonly ButtonMenuItem _deleteSelectedCommand, _deleteAllCommand, _resetSelectedCommand, _resetAllCommand, _importCommand, _exportCommand, _processCommand;

        public QueuedFileView() : base(TransferManager.Instance().GetQueueItems())
        {
            // Only running items show progress: a Percent of 0.425 and a Speed of 1536.7 give
            // "42%", then 1536 formatted by FormatSpeed and "/s"; the cast cuts rather than
            // rounds, and other states leave the cell empty.
            AddColumn(L.PROGRESS, item => item.TransferState == TransferState.Running ? $"{(int)(item.Percent * 100)}%  {((long)item.Speed).FormatSpeed()}/s" : string.Empty, 15);
            AddColumn(L.STATUS, item => item.TransferState.ToString(), 10);

            _deleteSelectedCommand = new ButtonMenuItem((s, e) => Delete(SelectedItems()));
            _deleteAllCommand = new ButtonMenuItem((s, e) => Delete(TransferManager.Instance().GetQueueItems()));
            _resetSelectedCommand = new ButtonMenuItem((s, e) => Reset(SelectedItems()));
            _resetAllCommand = new ButtonMenuItem((s, e) => Reset(TransferManager.Instance().GetQueueItems()));
            _importCommand = new ButtonMenuItem((s, e) => ImportQueue());
            _exportCommand = new ButtonMenuItem((s, e) => ExportQueue());
            // One item both starts and stops the queue, chosen by IsActive at click time.
            _processCommand = new ButtonMenuItem((s, e) =>
            {
                if (TransferManager.Instance().IsActive)
                {
                    TransferManager.Instance().StopProcess();
                }
                else
                {
                    TransferManager.Instance().StartProcess();
                }
            });
            var menu = new ContextMenu(_processCommand, new SeparatorMenuItem(), _deleteSelectedCommand, _deleteAllCommand, _resetSelectedCommand, _resetAllCommand, new SeparatorMenuItem(), _importCommand, _exportCommand);
            // This view does not follow selection changes, so the enabled states are worked out
            // here each time the menu opens.
            menu.Opening += (s, e) => ResetQueueState();
            gridView.ContextMenu = menu;
            SetLanguage();
        }

        public override void SetLanguage()
        {
            base.SetLanguage();
            _deleteSelectedCommand.Text = Options.Lang[L.MENU_DELETE_SELECTED];
            _deleteAllCommand.Text = Options.Lang[L.MENU_DELETE_ALL];
            _resetSelectedCommand.Text = Options.Lang[L.MENU_RESET_SELECTED];
            _resetAllCommand.Text = Options.Lang[L.MENU_RESET_ALL];
            _importCommand.Text = Options.Lang[L.MENU_IMPORT_QUEUE];
            _exportCommand.Text = Options.Lang[L.MENU_EXPORT_QUEUE];
            _processCommand.Text = Options.Lang[TransferManager.Instance().IsActive ? L.MENU_STOP_QUEUE : L.MENU_PROCESS_QUEUE];
        }

        /// <summary>
        /// Repaints the list and enables the commands that the queue's state allows.
        /// </summary>
        public void ResetQueueState()
        {
            var queue = TransferManager.Instance().GetQueueItems();
            bool selected = SelectedItems().Any();
            _deleteSelectedCommand.Enabled = _resetSelectedCommand.Enabled = selected;
            // With an empty queue only import stays enabled; the selected-item commands need one
            // selected row, even if none of those rows is waiting.
            _deleteAllCommand.Enabled = _resetAllCommand.Enabled = _exportCommand.Enabled = _processCommand.Enabled = queue.Count > 0;
            _processCommand.Text = Options.Lang[TransferManager.Instance().IsActive ? L.MENU_STOP_QUEUE : L.MENU_PROCESS_QUEUE];
            gridView.Invalidate();
        }

        /// <summary>
        /// Removes the items that wait in the queue; those being sent or retried stay.
        /// </summary>
        private void Delete(IEnumerable<TransferItem> items)
        {
            var queue = TransferManager.Instance().GetQueueItems();
            // ToList takes a snapshot first, because for Delete All items is the queue itself, and
            // removing from it while Where still reads it would change the collection under
            // enumeration.
            foreach (var item in items.Where(item => item.TransferState == TransferState.Queue).ToList())
            {
                queue.Remove(item);
            }
            ResetQueueState();
        }

        /// <summary>
        /// Puts the items that wait in the queue back to the start, to be sent again in full.
        /// </summary>
        private void Reset(IEnumerable<TransferItem> items)
        {
            // Only the progress fields are cleared, in place; the state is already Queue, and no
            // snapshot is needed since the queue itself does not change.
            foreach (var item in items.Where(item => item.TransferState == TransferState.Queue))
            {
                item.Transfered = 0;
                item.Percent = 0;
                item.Message = null;
            }
            ResetQueueState();
        }

        public void ImportQueue()
        {
            // queue.json is only the suggested name; the filter offers JSON files.
            var dialog = new OpenFileDialog { FileName = "queue.json" };
            dialog.Filters.Add(new FileFilter("JSON files", "json"));
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                // FileName is read after the dialog closes with OK, when it holds the chosen path.
                Run(() => TransferManager.Instance().ImportQueue(dialog.FileName));
            }
        }

        public void ExportQueue()
        {
            var dialog = new SaveFileDialog { FileName = "queue.json" };
            dialog.Filters.Add(new FileFilter("JSON files", "json"));
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                Run(() => TransferManager.Instance().ExportQueue(dialog.FileName));
            }
        }

        /// <summary>
        /// A file that cannot be read or written is logged.
        /// </summary>
        private static void Run(Action action)
        {
            // Any exception, not only a file error, is caught and logged with just its message, so
            // a failed import or export never leaves this menu handler.
            try
            {
                action();
            }
            catch (Exception e)
            {
                Rush.Log(LogFrom.App, LogLevel.Error, e.Message);
            }
        }
    }
}
