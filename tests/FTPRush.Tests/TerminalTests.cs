/*
 * Runs scripts through the terminal the way the program does: a pipe message handed to
 * MainForm.ProcessArgs, a message sent to the Pipe server, a hidden run that writes to the
 * console, files loaded into an open TerminalForm, and a script that drives two file panes. A pipe
 * message is a set of lines split by CRLF: the FTPRushPipeMessage header, an optional -hide, the
 * script path, then one line per argument, which the script sees in args. Scripts finish in the
 * background, so the tests poll with TransferManagerTests.WaitUntil and read the terminal text
 * through UI.Run on the UI thread.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Threading.Tasks;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushCore.ViewModels;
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
            // The terminal's content is a TextArea, and it is read on the UI thread.
            return UI.Run(() => ((TextArea)terminal.Content).Text);
        }

        /// <summary>
        /// The form is passed as a function because the command-line terminal may not exist yet
        /// when polling starts; the method waits until the form exists and shows the text, then
        /// returns it.
        /// </summary>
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
            // The second argument keeps its backslash, space and quotes exactly, since each line
            // is one argument.
            UI.Run(() => MainForm.ProcessArgs("FTPRushPipeMessage\r\n" + folder.Folder + "job.cs\r\none\r\nC:\\two \"2\""));

            var terminal = WaitForOutput(() => TerminalForm.CommandLineTerminalForm, "waited");
            var lines = Output(terminal).Split('\n');
            // A leading '>' is stripped, and only the greeting and waited lines are compared;
            // "waited True" shows the await held the script for at least 250 of its 300 ms.
            Assert.Equal(new[] { "hello one", "hello C:\\two \"2\"", "waited True" }, lines.Where(line => line.StartsWith("hello") || line.Contains("waited")).Select(line => line.TrimStart('>')));
            UI.Run(() => terminal.Close());
            // Closing the command-line terminal clears CommandLineTerminalForm.
            Assert.Null(TerminalForm.CommandLineTerminalForm);
        }

        [Fact]
        public void PipeServerTakesAProbeAndThenAMessage()
        {
            var folder = new TestFolder();
            File.WriteAllText(folder.Folder + "piped.cs", "Println(\"piped \" + args[0]);\n");
            // A listener left running by a failure would keep the test host from ending.
            ((System.Threading.Thread)typeof(Pipe).GetField("server", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).IsBackground = true;
            // The program's application is up before a message comes.
            UI.Run(() => Pipe.StartServer());
            try
            {
                // A probe lets go of the listener's single slot at once, so the message after it
                // is read.
                TransferManagerTests.WaitUntil(Pipe.PipeExist);
                // SendMessage returns true once the server has taken the message, and the script
                // then runs in the command-line terminal just as with ProcessArgs.
                Assert.True(Pipe.SendMessage("FTPRushPipeMessage\r\n" + folder.Folder + "piped.cs\r\nx"));
                var terminal = WaitForOutput(() => TerminalForm.CommandLineTerminalForm, "piped x");
                UI.Run(() => terminal.Close());
            }
            finally
            {
                // Stopping in finally ends the listener even when an assertion fails.
                Pipe.StopServer();
            }
        }

        [Fact]
        public void PipeMessageWithHideRunsTheScriptWithoutAWindow()
        {
            var folder = new TestFolder();
            File.WriteAllText(folder.Folder + "hidden.cs", "Println(\"hidden \" + args[0]);\n");
            // Console.Out is process-wide, so it is captured in a StringWriter and restored in
            // finally.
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
            // With -hide, no command-line terminal is ever made.
            Assert.Null(TerminalForm.CommandLineTerminalForm);
        }

        [Fact]
        public void ScriptErrorsPrintTheirMessageInTheTerminal()
        {
            var folder = new TestFolder();
            // wrong.cs has a type error in its middle line only, and open.cs ends inside an
            // unclosed block.
            File.WriteAllText(folder.Folder + "wrong.cs", "Println(\"before\");\nint y = \"text\";\nPrintln(\"after\");\n");
            File.WriteAllText(folder.Folder + "open.cs", "for (int i = 0; i < 2; i++)\n{\n");
            // All three files run in one terminal, so a failure in one must not stop the ones
            // after it.
            var terminal = UI.Run(() => new TerminalForm());

            UI.Run(() => terminal.LoadRunFile(new[] { folder.Folder + "wrong.cs" }.ToList()));
            UI.Run(() => terminal.LoadRunFile(new[] { folder.Folder + "missing.cs" }.ToList()));
            UI.Run(() => terminal.LoadRunFile(new[] { folder.Folder + "open.cs" }.ToList()));

            var text = Output(terminal);
            // Lines run one at a time: the bad line reports error CS0029 while the lines before
            // and after it still run.
            Assert.Contains("before\n", text);
            Assert.Contains("error CS0029", text);
            Assert.Contains("after\n", text);
            // A missing file prints the file-not-found message with the path in quotes.
            Assert.Contains("Could not find file \"" + folder.Folder + "missing.cs\"", text);
            // An unclosed block is reported as invalid input, followed by its first line.
            Assert.Contains(Options.Lang[L.INVALID_INPUT] + ": for (int i = 0; i < 2; i++)", text);
            UI.Run(() => terminal.Close());
        }

        /// <summary>
        /// The two panes a script reaches, as the main window hands them on.
        /// </summary>
        private class Panes : IMainWindowHelper
        {
            /// <summary>
            /// A script's Local and Remote reach these two view models; every other getter returns
            /// one of them, null or a fixed value, with one tab at index 0, and the switch and tab
            /// calls do nothing.
            /// </summary>
            public FileViewModel Local { get; } = new FileViewModel(true, false);
            public FileViewModel Remote { get; } = new FileViewModel(false, true);
            public FileViewModel GetActiveLocalFileViewModel() => Local;
            public FileViewModel GetActiveRemoteFileViewModel() => Remote;
            public FileViewModel GetActiveFirstViewModel() => Remote;
            public FileViewModel GetActiveFirstRemoteViewModel() => Remote;
            public FileViewModel GetActiveSecondViewModel() => Local;
            public FileViewModel GetActiveSecondRemoteViewModel() => null;
            public void SetSelectedRow() { }
            public void FirstSwitchToLocal() { }
            public void FirstSwitchToServer() { }
            public void SecondSwitchToLocal() { }
            public void SecondSwitchToServer() { }
            public void ResetQueueState() { }
            public void CloseTab(int index) { }
            public void NewTab() { }
            public void SwitchTab(int index) { }
            public void UpdateOption() { }
            public int GetTabCount() => 1;
            public int GetActiveTabIndex() => 0;
        }

        [Fact]
        public async Task HiddenScriptChangesDirsCreatesAFolderAndTransfersThroughThePanes()
        {
            var folder = new TestFolder();
            var manager = TransferManagerTests.Reset();
            Rush.Initialize(DeviceOS.Linux, ProgramType.FreeMobile);
            Directory.CreateDirectory(folder.Folder + "local");
            File.WriteAllText(folder.Folder + "local/up.txt", "from local");
            var helper = Rush.MainWindowHelperImplementation;
            var panes = new Panes();
            // MainWindowHelperImplementation is static, so the real helper is kept and put back in
            // finally.
            Rush.MainWindowHelperImplementation = panes;
            // Local.Open hands the file to the desktop's opener: the stand-in on PATH logs it.
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", WebServers.Stubs + "webservers/browser:" + path);
            Environment.SetEnvironmentVariable("XDG_OPEN_LOG", folder.Folder + "opened.txt");
            try
            {
                using (var ftp = LocalServer.Ftp())
                {
                    Directory.CreateDirectory(ftp.Root + "pub");
                    File.WriteAllText(ftp.Root + "pub/down.txt", "from server");
                    // Remote is logged in before the script runs; the script only moves between
                    // directories on it.
                    await panes.Remote.Login(new Server { Protocol = ServerProtocol.FTP, Host = "127.0.0.1", Port = ftp.Port, Username = "user", Password = "pass" });
                    File.WriteAllText(folder.Folder + "job.cs", @"await Local.ChangeDir((string)args[0]);
await Remote.ChangeDir(""pub"");
await Remote.CreateDir(""made"");
await Remote.ChangeDir(""made"");
Local.UploadFile(""up.txt"");
await Remote.ChangeDir(""/pub"");
Remote.DownloadFile(""down.txt"");
Local.Open(""up.txt"");
Println(""at "" + Remote.CurrentDir() + "" "" + Remote.FileList().Count);
");
                    // The first list item is the script and the rest are its args; the call
                    // returns before the transfers end, so the test waits for two successful
                    // items.
                    TerminalForm.RunFileWithParam(new[] { folder.Folder + "job.cs", folder.Folder + "local" }.ToList());

                    TransferManagerTests.WaitUntil(() => manager.GetSuccessfulItems().Count == 2);
                    // The upload was queued while Remote was in /pub/made/, so it lands there even
                    // though the script then moved Remote back to /pub.
                    Assert.Equal("from local", File.ReadAllText(ftp.Root + "pub/made/up.txt"));
                    Assert.Equal("from server", File.ReadAllText(folder.Folder + "local/down.txt"));
                    Assert.Equal("/pub/", panes.Remote.CurrentDir);
                    // Both current directories end with a slash, and the local one is formatted
                    // from args[0].
                    Assert.Equal(folder.Folder + "local/", panes.Local.CurrentDir);
                    TransferManagerTests.WaitUntil(() => File.Exists(folder.Folder + "opened.txt"));
                    // The opener on PATH wrote the full path of up.txt, joined from Local's
                    // current directory, followed by a newline.
                    Assert.Equal(folder.Folder + "local/up.txt\n", File.ReadAllText(folder.Folder + "opened.txt"));
                }
            }
            finally
            {
                Rush.MainWindowHelperImplementation = helper;
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("XDG_OPEN_LOG", null);
            }
        }
    }
}
