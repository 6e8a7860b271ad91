namespace FTPRushCore.ViewModels
{
    /// <summary>
    /// The column a file list is sorted on and its direction (the field name is spelt as the panes
    /// use it).
    /// </summary>
    public class SortType
    {
        public SortBy sortBy = SortBy.ByName;
        public SortOrder sortOder = SortOrder.Ascending;
    }
}
