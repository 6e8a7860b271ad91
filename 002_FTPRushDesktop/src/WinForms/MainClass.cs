using FTPRushCore;

namespace FTPRushDesktop.WinForms
{
    static class MainClass
    {
        static void Main(string[] args)
        {
            Rush.FileHelper = new FileHelper();
            Rush.Initialize(DeviceOS.Linux, ProgramType.FreeMobile);
            // One instance runs: a later start hands its arguments to it and ends. A message, unlike
            // the probe of PipeExist, leaves the listener nothing unread to report.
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
