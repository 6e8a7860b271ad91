using FTPRushCore.ViewModels;

namespace FTPRushCore
{
    /// <summary>
    /// Lets the core and scripts reach the main window's tabs and panes; the desktop sets one in
    /// Rush.MainWindowHelperImplementation.
    /// </summary>
    public interface IMainWindowHelper
    {
        /// <summary>
        /// The model the first or second pane of the active tab shows, or its server-side model.
        /// </summary>
        FileViewModel GetActiveFirstViewModel();
        FileViewModel GetActiveFirstRemoteViewModel();
        FileViewModel GetActiveSecondViewModel();
        FileViewModel GetActiveSecondRemoteViewModel();
        /// <summary>
        /// The local model of the active pane when it shows the local disk, else of the other
        /// pane when that one does, else of the active pane.
        /// </summary>
        FileViewModel GetActiveLocalFileViewModel();
        /// <summary>
        /// The remote model of the active pane when it shows a server, else of the other pane when
        /// that one does, else of the active pane.
        /// </summary>
        FileViewModel GetActiveRemoteFileViewModel();
        void SetSelectedRow();
        void FirstSwitchToLocal();
        void FirstSwitchToServer();
        void SecondSwitchToLocal();
        void SecondSwitchToServer();
        void ResetQueueState();
        void CloseTab(int index);
        void NewTab();
        void SwitchTab(int index);
        void UpdateOption();
        int GetTabCount();
        int GetActiveTabIndex();
    }
}
