/*
 * Provides an IFilePicker whose PickFile ignores the location and returns an empty string without
 * awaiting anything.
 */
using FTPRushCore;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;


namespace FTPRushDesktop.Wpf
{
    public class FilePicker : IFilePicker
    {
        public async Task<string> PickFile(string location)
        {
            return string.Empty;
        }
    }
}
