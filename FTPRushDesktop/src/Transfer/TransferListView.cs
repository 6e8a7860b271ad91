/*
 * Binds a GridView to an observable list of transfer items and keeps it repainted as they change.
 * Columns are added in order with a width share, and headers and widths are later set by position
 * from the same list, so subclasses add every column through AddColumn. Property changes from any
 * thread are merged into one repaint posted to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;

namespace FTPRushDesktop
{
    /// <summary>
    /// A grid over one of TransferManager's lists, with the name, where from and where to, the
    /// size, and the columns a list adds. It follows the list and repaints when an item's progress
    /// changes, from whatever thread that happens on.
    /// </summary>
    public abstract class TransferListView : Panel
    {
        /// <summary>
        /// Header key and width share for each column, in the grid's column order.
        /// </summary>
        private readonly List<Tuple<L, int>> _columns = new List<Tuple<L, int>>();
        /// <summary>
        /// Set while a repaint is posted but not yet run, so a burst of progress updates costs one
        /// Invalidate.
        /// </summary>
        private bool _repaintPending;
        protected GridView gridView;

        protected TransferListView(ObservableCollection<TransferItem> items)
        {
            gridView = new GridView { AllowMultipleSelection = true };
            AddColumn(L.NAME, item => Rush.GetPathLastPart(item.SourceName), 20);
            AddColumn(L.TRANSFER_TO, item => Place(item.SourceServer, item.SourceName) + " → " + Place(item.TargetServer, item.TargetName), 45);
            AddColumn(L.FILE_SIZE, item => item.Size.FormatBytes(), 10);
            gridView.DataStore = items;
            // Items already in the list are hooked here; later additions and removals are hooked
            // and unhooked in OnItemsChanged, so only items in the list repaint this view.
            items.CollectionChanged += OnItemsChanged;
            foreach (var item in items)
            {
                item.PropertyChanged += OnItemChanged;
            }
            Content = gridView;
        }

        /// <summary>
        /// A column whose width is its share of the view's width.
        /// </summary>
        protected void AddColumn(L header, Func<TransferItem, string> text, int share)
        {
            gridView.Columns.Add(new GridColumn { HeaderText = Options.Lang[header], DataCell = new TextBoxCell { Binding = Binding.Delegate(text) } });
            _columns.Add(Tuple.Create(header, share));
        }

        /// <summary>
        /// A local path as it is, a server's path after the server.
        /// </summary>
        private static string Place(Server server, string path)
        {
            // A null server or the local one shows the bare path; any other gets its display text
            // put in front, with nothing between.
            return server == null || Server.Local.IsSameServer(server) ? path : server.DisplayText + path;
        }

        protected IEnumerable<TransferItem> SelectedItems()
        {
            // ToList copies the selection, so callers may change the list while walking the
            // result.
            return gridView.SelectedItems.OfType<TransferItem>().ToList();
        }

        public virtual void SetLanguage()
        {
            for (int i = 0; i < _columns.Count; i++)
            {
                gridView.Columns[i].HeaderText = Options.Lang[_columns[i].Item1];
            }
        }

        public void SetColumnWidth()
        {
            int total = _columns.Sum(column => column.Item2);
            if (Width > 0)
            {
                for (int i = 0; i < _columns.Count; i++)
                {
                    // Width times share over the sum of shares, at least 40: shares 20, 45, 10, 15
                    // and 10 make 100, so at width 800 the name column gets 160 and the status
                    // column 80. Integer division rounds down, and nothing is set before the view
                    // has a width.
                    gridView.Columns[i].Width = Math.Max(40, Width * _columns[i].Item2 / total);
                }
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            SetColumnWidth();
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Either list can be null, for example on Reset, so each falls back to an empty array.
            foreach (TransferItem item in e.OldItems ?? new TransferItem[0])
            {
                item.PropertyChanged -= OnItemChanged;
            }
            foreach (TransferItem item in e.NewItems ?? new TransferItem[0])
            {
                item.PropertyChanged += OnItemChanged;
            }
        }

        private void OnItemChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!_repaintPending)
            {
                // The grid is touched only inside AsyncInvoke, on the UI thread; the flag is
                // cleared just before repainting, so a later change posts a new repaint.
                _repaintPending = true;
                Application.Instance.AsyncInvoke(() =>
                {
                    _repaintPending = false;
                    gridView.Invalidate();
                });
            }
        }
    }
}
