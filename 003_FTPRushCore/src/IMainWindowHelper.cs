namespace FTPRushCore
{
    /// <summary>
    /// Lets the core and scripts reach the main window's tabs and panes; the desktop sets one in
    /// Rush.MainWindowHelperImplementation.
    /// </summary>
    public interface IMainWindowHelper
    {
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
