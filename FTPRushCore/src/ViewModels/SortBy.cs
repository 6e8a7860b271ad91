/*
 * Declares four sort keys, ByName through ByType, numbered zero to three.
 */
using FTPRushCore.Settings;

namespace FTPRushCore.ViewModels
{
    public enum SortBy
    {
        ByName,
        BySize,
        ByDate,
        ByType
    }
}
