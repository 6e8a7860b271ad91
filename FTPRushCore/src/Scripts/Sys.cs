using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using FTPRushCore.Settings;

namespace FTPRushCore.Scripts
{
    /// <summary>
    /// What the terminal's evaluator calls to read and run scripts and to print.
    /// </summary>
    public static class Sys
    {
        private delegate string Evaluate(string input, out object result, out bool resultSet);

        /// <summary>
        /// A relative name is taken from the program's working folder.
        /// </summary>
        public static string ReadFile(string filename)
        {
            Rush.VerifyLocalPath(ref filename);
            return File.ReadAllText(filename);
        }

        /// <summary>
        /// Writes to the process console when there is no terminal (a run with -hide).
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
        /// Declares args (C# literals) and feeds the script to the evaluator line by line, each
        /// time a statement or declaration is complete, since one call cannot take a class followed
        /// by statements. A statement that awaits is waited for before the next one runs; the rest
        /// then runs on, and its error is logged. Compile errors go to the evaluator's printer; an
        /// error before the first wait, or a script that ends incomplete, is thrown.
        /// </summary>
        public static void Run(Func<string, bool> run, string input, List<string> args)
        {
            run("object[] args = new object[]{" + string.Join(",", args) + "};");
            var task = Feed(run, input.Split('\n'));
            if (task.IsCompleted)
            {
                task.GetAwaiter().GetResult();
            }
            else
            {
                task.ContinueWith(t => Rush.Log(LogFrom.App, LogLevel.Error, t.Exception.InnerException.Message), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        private static async Task Feed(Func<string, bool> run, string[] lines)
        {
            // The evaluator's Run drops the task of a statement that awaits; its Evaluate hands it
            // back.
            var method = run.Target?.GetType().GetMethod("Evaluate", new[] { typeof(string), typeof(object).MakeByRefType(), typeof(bool).MakeByRefType() });
            var evaluate = method == null ? null : (Evaluate)Delegate.CreateDelegate(typeof(Evaluate), run.Target, method);
            string buffer = string.Empty;
            foreach (var line in lines)
            {
                if (buffer.Trim().Length == 0 && line.TrimStart().StartsWith("//"))
                {
                    continue;
                }
                buffer += line + "\n";
                object result = null;
                if (evaluate == null ? run(buffer) : evaluate(buffer, out result, out _) == null)
                {
                    buffer = string.Empty;
                    if (result is Task task)
                    {
                        await task;
                    }
                }
            }
            if (buffer.Trim().Length > 0)
            {
                throw new ArgumentException(Options.Lang[L.INVALID_INPUT] + ": " + buffer.Trim());
            }
        }
    }
}
