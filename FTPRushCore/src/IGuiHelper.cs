using System;
using System.Threading.Tasks;
using FTPRushCore.Models;

namespace FTPRushCore
{
    /// <summary>
    /// What the core asks of the user interface; the desktop sets one in
    /// Rush.GuiHelperImplementation.
    /// </summary>
    public interface IGuiHelper
    {
        void ShowToast(string msg);
        void Quit();
        int ColorFromRGB(int r, int g, int b);
        void ResizeImage(string filepath, float width, float height, RushFileInfo item);
        void ResetFileList(string dir, Server serverItem);
        /// <summary>
        /// Null means the user cancelled.
        /// </summary>
        string GetNewFileName(string oldname);
        Task ConnectServer(Server serverItem);
        Task<AskRet> AskFileExistAction(RushFileInfo source, RushFileInfo target);
        /// <summary>
        /// Asks for the user name and password of a server; null items mean the user cancelled.
        /// </summary>
        Task<Tuple<string, string>> AskPassWord(Server server);
        void ReportError(string msg);
    }
}
