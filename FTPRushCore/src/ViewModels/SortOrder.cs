/*
 * Declares two sort directions; Ascending is zero, so it is the default value.
 */
using FTPRushCore.Settings;

namespace FTPRushCore.ViewModels
{
    public enum SortOrder
    {
        Ascending,
        Descending
    }
}
