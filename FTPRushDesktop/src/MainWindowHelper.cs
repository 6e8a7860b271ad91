/*
 * Forwards calls from script and core code to the main window, fetching
 * Application.Instance.MainForm again on every call instead of caching it. Pane members go through
 * the active middle view to its first, second or active FileView. Tab members work on the form's
 * tab control. Nothing is stored here, so each result reflects the window as it is at call time.
 * The Switch methods change a pane's local mode, which in turn changes which pane the
 * GetActiveLocal and GetActiveRemote lookups pick.
 */
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Settings;
using FTPRushCore.ViewModels;

namespace FTPRushDesktop
{
    /// <summary>
    /// Lets script and core code reach the active tab's panes through MainForm. Every member except
    /// ResetQueueState assumes MainForm is a MainForm and throws if it is not.
    /// </summary>
    public class MainWindowHelper : IMainWindowHelper
    {
        public FileViewModel GetActiveFirstViewModel()
        {
            // "First" and "Second" are the two panes of the active middle view; the Remote
            // variants return that pane's server-side view model.
            return (Application.Instance.MainForm as MainForm).GetActiveMiddleView().GetFirstView().GetViewModel();
        }

        public FileViewModel GetActiveFirstRemoteViewModel()
        {
            return (Application.Instance.MainForm as MainForm).GetActiveMiddleView().GetFirstView().GetRemoteViewModel();
        }

        public FileViewModel GetActiveSecondViewModel()
        {
            return (Application.Instance.MainForm as MainForm).GetActiveMiddleView().GetSecondView().GetViewModel();
        }

        public FileViewModel GetActiveSecondRemoteViewModel()
        {
            return (Application.Instance.MainForm as MainForm).GetActiveMiddleView().GetSecondView().GetRemoteViewModel();
        }

        public FileViewModel GetActiveLocalFileViewModel()
        {
            FileView view = (Application.Instance.MainForm as MainForm).GetActiveMiddleView().GetActiveView();
            // Keeps the active view unless it is remote while the other pane is local, and only
            // then takes the other pane. With both panes remote, the active view's local view
            // model is still returned.
            return (view.IsLocalMode() || !view.GetOtherView().IsLocalMode() ? view : view.GetOtherView()).GetLocalViewModel();
        }

        public FileViewModel GetActiveRemoteFileViewModel()
        {
            FileView view = (Application.Instance.MainForm as MainForm).GetActiveMiddleView().GetActiveView();
            // The mirror of the local lookup: it switches to the other pane only when the active
            // view is local and the other is remote. With both panes local, the active view's
            // remote view model is returned.
            return (!view.IsLocalMode() || view.GetOtherView().IsLocalMode() ? view : view.GetOtherView()).GetRemoteViewModel();
        }

        public void SetSelectedRow()
        {
            (Application.Instance.MainForm as MainForm).GetActiveMiddleView().GetActiveView().SetSelectedRow();
        }

        /// <summary>
        /// Sets the first pane's mode flag, which decides how the active-local and active-remote
        /// lookups above choose a pane.
        /// </summary>
        public void FirstSwitchToLocal()
        {
            (Application.Instance.MainForm as MainForm).GetActiveMiddleView().GetFirstView().SetLocalMode(true);
        }

        public void FirstSwitchToServer()
        {
            (Application.Instance.MainForm as MainForm).GetActiveMiddleView().GetFirstView().SetLocalMode(false);
        }

        public void SecondSwitchToLocal()
        {
            (Application.Instance.MainForm as MainForm).GetActiveMiddleView().GetSecondView().SetLocalMode(true);
        }

        public void SecondSwitchToServer()
        {
            (Application.Instance.MainForm as MainForm).GetActiveMiddleView().GetSecondView().SetLocalMode(false);
        }

        /// <summary>
        /// Tolerates a missing MainForm, e.g. during startup or shutdown, and then does nothing.
        /// </summary>
        public void ResetQueueState()
        {
            var mf = Application.Instance.MainForm as MainForm;
            if (mf != null)
                mf.ResetQueueState();
        }

        public void CloseTab(int index)
        {
            (Application.Instance.MainForm as MainForm).CloseTab(index);
        }

        public void NewTab()
        {
            (Application.Instance.MainForm as MainForm).NewTab();
        }

        /// <summary>
        /// Out-of-range indexes are logged as a warning and ignored instead of throwing.
        /// </summary>
        public void SwitchTab(int index)
        {
            var mf = Application.Instance.MainForm as MainForm;
            // Valid indexes run from 0 to Count - 1, so with 3 tabs an index of 3 or -1 is logged
            // and ignored. A null MainForm still throws here, because mf is not checked.
            if (index >= mf.tabControl.Pages.Count || index < 0)
            {
                Rush.Log(LogFrom.Core, LogLevel.Warn, $"{Options.Lang[L.Invalid_index]}: {index}");
                return;
            }
            mf.tabControl.SelectedIndex = index;
        }

        public void UpdateOption()
        {
            (Application.Instance.MainForm as MainForm).UpdateOption();
        }

        public int GetTabCount()
        {
            // Counts every page of the tab control, and CloseTab and NewTab change this number.
            return (Application.Instance.MainForm as MainForm).tabControl.Pages.Count;
        }

        public int GetActiveTabIndex()
        {
            return (Application.Instance.MainForm as MainForm).tabControl.SelectedIndex;
        }
    }
}
