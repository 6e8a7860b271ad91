using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FTPRushCore.Scripts
{
    /// <summary>
    /// What the terminal's script evaluator calls: reading a script file, running a script and
    /// printing.
    /// </summary>
    public static class Sys
    {
        /// <summary>
        /// A relative name is taken from the working folder.
        /// </summary>
        public static string ReadFile(string filename)
        {
            Rush.VerifyLocalPath(ref filename);
            return File.ReadAllText(filename);
        }

        /// <summary>
        /// Without a terminal (a run with no window) the text goes to the process console.
        /// </summary>
        public static void Print(ITerminalConsole terminal, string text)
        {
            if (terminal == null)
            {
                Console.Write(text);
            }
            else
            {
                terminal.Print(text);
            }
        }

        /// <summary>
        /// Declares the parameters, C# literals, as args, then hands the script to run line by
        /// line. run returns false while a statement is incomplete, so lines are gathered until it
        /// takes them; one call cannot hold a class followed by statements.
        /// </summary>
        public static void Run(Func<string, bool> run, string input, List<string> paramList)
        {
            run("object[] args = new object[] {" + string.Join(",", paramList) + "};");
            var buffer = new StringBuilder();
            foreach (var line in input.Split('\n'))
            {
                buffer.Append(line).Append('\n');
                if (run(buffer.ToString()))
                {
                    buffer.Clear();
                }
            }
        }
    }
}
