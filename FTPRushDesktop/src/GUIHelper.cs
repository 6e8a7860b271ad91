/*
 * Adapts the IGuiHelper interface to Eto.Forms so that core code can reach the desktop UI. Several
 * members take the application's main window, cast it to MainForm, and either pass the work on to
 * it or open a modal dialog, then copy the dialog's results back to the caller. Password prompts
 * and error boxes are run on the UI thread through Eto's invoke calls.
 */
using System;
using System.Threading.Tasks;
using FTPRushCore;
using FTPRushCore.Models;
using Eto.Drawing;
using Eto.Forms;

namespace FTPRushDesktop
{
    public class GUIHelper : IGuiHelper
    {
        public void ShowToast(string msg)
        {
        }
        public void Quit()
        {
            Application.Instance.Quit();
        }
        /// <summary>
        /// Converts the three channels to Eto's Color and back, giving the core one packed ARGB
        /// integer.
        /// </summary>
        public int ColorFromRGB(int r, int g, int b)
        {
            return Color.FromArgb(r, g, b).ToArgb();
        }

        public void ResizeImage(string filepath, float width, float height, RushFileInfo item)
        {
        }
        public async void ResetFileList(string dir, Server serverItem)
        {
            // The cast throws InvalidCastException when the main form is not a MainForm.
            MainForm mainForm = (MainForm)Application.Instance.MainForm;
            await mainForm.ResetFileList(dir, serverItem);
        }
        public string GetNewFileName(string oldname)
        {
            MainForm mainForm = (MainForm)Application.Instance.MainForm;
            NewNameDialog dlg = new NewNameDialog(oldname);
            // ShowModal blocks until the dialog closes, so NewName already holds the user's entry
            // when it is read.
            dlg.ShowModal(mainForm);
            return dlg.NewName;
        }
        public async Task ConnectServer(Server serverItem)
        {
            MainForm mainForm = (MainForm)Application.Instance.MainForm;
            await mainForm.ConnectServer(serverItem);
        }
        public async Task<AskRet> AskFileExistAction(RushFileInfo source, RushFileInfo target)
        {
            AskRet ret = new AskRet();
            MainForm mainForm = (MainForm)Application.Instance.MainForm;
            AskActionDialog dlg = new AskActionDialog(source, target);
            await dlg.ShowModalAsync();
            // Both choices are read only after the awaited dialog has closed.
            ret.Always = dlg.AlwaysAction;
            ret.TaskExist = dlg.ExistAction;
            return ret;
        }

        /// <summary>
        /// Shows AskPassDialog on the UI thread; a cancelled prompt gives null user and password.
        /// </summary>
        public Task<Tuple<string, string>> AskPassWord(Server server)
        {
            // The returned task completes once the modal prompt closes on the UI thread.
            return Application.Instance.InvokeAsync(() =>
            {
                AskPassDialog dlg = new AskPassDialog(server);
                dlg.ShowModal(Application.Instance.MainForm);
                return Tuple.Create(dlg.UserName, dlg.PassWord);
            });
        }

        public void ReportError(string msg)
        {
            // AsyncInvoke queues the box without waiting, so calling threads are not blocked.
            Application.Instance.AsyncInvoke(() => MessageBox.Show(Application.Instance.MainForm, msg, MessageBoxType.Error));
        }
    }
}
