using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushDesktop;
using Xunit;

namespace FTPRush.Tests
{
    /// <summary>
    /// Scripts run by the terminal's real evaluator (Mono.CSharp), started as the command line and
    /// the pipe hand them to MainForm.ProcessArgs, or typed into a terminal window.
    /// </summary>
    public class TerminalTests
    {
        private static string Output(TerminalForm terminal)
        {
            return UI.Run(() => ((TextArea)terminal.Content).Text);
        }

        private static TerminalForm WaitForOutput(Func<TerminalForm> terminal, string text)
        {
            TransferManagerTests.WaitUntil(() => UI.Run(terminal) is TerminalForm form && Output(form).Contains(text));
            return UI.Run(terminal);
        }

        [Fact]
        public void PipeMessageRunsAScriptWithAClassParametersAndWaitsInTheCommandLineTerminal()
        {
            var folder = new TestFolder();
            File.WriteAllText(folder.Folder + "job.cs", @"// greets its parameters
class Greeter
{
    public static string Hello(object who)
    {
        return ""hello "" + who;
    }
}
for (int i = 0; i < args.Length; i++)
{
    Println(Greeter.Hello(args[i]));
}
var start = System.DateTime.Now;
await System.Threading.Tasks.Task.Delay(300);
Println(""waited "" + ((System.DateTime.Now - start).TotalMilliseconds >= 250));
");
            UI.Run(() => MainForm.ProcessArgs("FTPRushPipeMessage\r\n" + folder.Folder + "job.cs\r\none\r\nC:\\two \"2\""));

            var terminal = WaitForOutput(() => TerminalForm.CommandLineTerminalForm, "waited");
            var lines = Output(terminal).Split('\n');
            Assert.Equal(new[] { "hello one", "hello C:\\two \"2\"", "waited True" }, lines.Where(line => line.StartsWith("hello") || line.Contains("waited")).Select(line => line.TrimStart('>')));
            UI.Run(() => terminal.Close());
            Assert.Null(TerminalForm.CommandLineTerminalForm);
        }

        [Fact]
        public void PipeMessageWithHideRunsTheScriptWithoutAWindow()
        {
            var folder = new TestFolder();
            File.WriteAllText(folder.Folder + "hidden.cs", "Println(\"hidden \" + args[0]);\n");
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                UI.Run(() => MainForm.ProcessArgs("FTPRushPipeMessage\r\n-hide\r\n" + folder.Folder + "hidden.cs\r\nx"));
                TransferManagerTests.WaitUntil(() => output.ToString().Contains("hidden x"));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Null(TerminalForm.CommandLineTerminalForm);
        }

        [Fact]
        public void ScriptErrorsPrintTheirMessageInTheTerminal()
        {
            var folder = new TestFolder();
            File.WriteAllText(folder.Folder + "wrong.cs", "Println(\"before\");\nint y = \"text\";\nPrintln(\"after\");\n");
            File.WriteAllText(folder.Folder + "open.cs", "for (int i = 0; i < 2; i++)\n{\n");
            var terminal = UI.Run(() => new TerminalForm());

            UI.Run(() => terminal.LoadRunFile(new[] { folder.Folder + "wrong.cs" }.ToList()));
            UI.Run(() => terminal.LoadRunFile(new[] { folder.Folder + "missing.cs" }.ToList()));
            UI.Run(() => terminal.LoadRunFile(new[] { folder.Folder + "open.cs" }.ToList()));

            var text = Output(terminal);
            Assert.Contains("before\n", text);
            Assert.Contains("error CS0029", text);
            Assert.Contains("after\n", text);
            Assert.Contains("Could not find file \"" + folder.Folder + "missing.cs\"", text);
            Assert.Contains(Options.Lang[L.INVALID_INPUT] + ": for (int i = 0; i < 2; i++)", text);
            UI.Run(() => terminal.Close());
        }

        [Fact]
        public async Task ScriptChangesDirsCreatesAFolderAndTransfersThroughTheActivePanes()
        {
            var folder = new TestFolder();
            var manager = TransferManagerTests.Reset();
            Directory.CreateDirectory(folder.Folder + "local");
            File.WriteAllText(folder.Folder + "local/up.txt", "from local");
            var helper = Rush.MainWindowHelperImplementation;
            Rush.MainWindowHelperImplementation = new MainWindowHelper();
            var form = UI.Run(() => Application.Instance.MainForm = new MainForm(null));
            UI.Run(() => form.Show());
            try
            {
                using (var ftp = LocalServer.Ftp(12350))
                {
                    Directory.CreateDirectory(ftp.Root + "pub");
                    File.WriteAllText(ftp.Root + "pub/down.txt", "from server");
                    var server = new Server { Protocol = ServerProtocol.FTP, Host = "127.0.0.1", Port = ftp.Port, Username = "user", Password = "pass" };
                    await UI.Run(() => Rush.MainWindowHelperImplementation.GetActiveRemoteFileViewModel().Login(server));
                    File.WriteAllText(folder.Folder + "job.cs", @"await Local.ChangeDir(@""" + folder.Folder + @"local"");
await Remote.ChangeDir(""pub"");
await Remote.CreateDir(""made"");
await Remote.ChangeDir(""made"");
Local.UploadFile(""up.txt"");
await Remote.ChangeDir(""/pub"");
Remote.DownloadFile(""down.txt"");
Println(""at "" + Remote.CurrentDir() + "" "" + Remote.FileList().Count + "" "" + Local.CurrentDir());
");
                    var terminal = UI.Run(() => new TerminalForm());
                    UI.Run(() => terminal.LoadRunFile(new[] { folder.Folder + "job.cs" }.ToList()));

                    WaitForOutput(() => terminal, "at /pub/ 3 " + folder.Folder + "local/");
                    TransferManagerTests.WaitUntil(() => manager.GetSuccessfulItems().Count == 2);
                    Assert.Equal("from local", File.ReadAllText(ftp.Root + "pub/made/up.txt"));
                    Assert.Equal("from server", File.ReadAllText(folder.Folder + "local/down.txt"));
                    UI.Run(() => terminal.Close());
                }
            }
            finally
            {
                UI.Run(() =>
                {
                    Application.Instance.MainForm = null;
                    form.Close();
                });
                Rush.MainWindowHelperImplementation = helper;
            }
        }
    }
}
