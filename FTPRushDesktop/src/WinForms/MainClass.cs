using System;
using System.IO;
using FTPRushCore;

namespace FTPRushDesktop.WinForms
{
    static class MainClass
    {
        static void Main(string[] args)
        {
            Rush.FileHelper = new FileHelper();
            Rush.Initialize(DeviceOS.Linux, ProgramType.FreeMobile);
            // One instance runs: a later start hands its arguments to it and ends. The script file
            // (the first argument but -hide) is made absolute here, as that instance's working
            // folder may be another.
            int file = Array.FindIndex(args, arg => arg != "-hide");
            if (file >= 0)
            {
                args[file] = Path.GetFullPath(args[file]);
            }
            string message = args.Length > 0 ? "FTPRushPipeMessage\r\n" + string.Join("\r\n", args) : null;
            if (Pipe.SendMessage(message ?? "FTPRushPipeMessage"))
            {
                return;
            }
            Pipe.StartServer();
            Rush.GuiHelperImplementation = new GUIHelper();
            Rush.MainWindowHelperImplementation = new MainWindowHelper();
            new RushApplication(Eto.Platforms.WinForms).Run(new MainForm(message));
            // The pipe's listener would keep the process alive.
            Pipe.StopServer();
        }
    }
}
