/*
 * Provides a C# scripting console: text typed after a ">" prompt is evaluated by a Mono.CSharp
 * Evaluator, and script output is appended back into the same text area. CreateEval builds each
 * evaluator by preloading assemblies and usings and defining an Eval helper class whose Import and
 * Print members scripts call. It then injects the evaluator itself and the terminal into two
 * script variables by reflecting into the evaluator's private field table. The key handler keeps
 * the caret inside the current input, runs the input on Enter and walks a history list with Up and
 * Down. RunFileWithParam evaluates an Import call with no window, while LoadRunFile types the same
 * call into the window and runs it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using FTPRushCore;
using FTPRushCore.Settings;
using Mono.CSharp;
using System.Reflection;
using FTPRushCore.Scripts;

namespace FTPRushDesktop
{
    public class TerminalForm : Form, ITerminalConsole
    {
        /// <summary>
        /// OnClosed clears this only when it still refers to the form being closed.
        /// </summary>
        public static TerminalForm CommandLineTerminalForm = null;

        private Evaluator _evaluator;
        private TextArea _textArea;
        /// <summary>
        /// Position in the text just after the latest "&gt;"; everything before it is history that
        /// the key handler keeps from being edited.
        /// </summary>
        private int _inputStart = -1;
        private List<string> _inputList = new List<string>();
        /// <summary>
        /// Distance back from the newest history entry: 1 is the newest and 0 means not browsing;
        /// GetHistoryInput clamps it into range.
        /// </summary>
        private int _inputHistory;
        /// <summary>
        /// Set by AddOutput and cleared by AddPrompt, so the first key after script output opens a
        /// fresh prompt.
        /// </summary>
        public bool ChangedFromOutPut { get; set; }

        /// <summary>
        /// Without a form, compiler messages go to the process console and i_terminal is set to
        /// null.
        /// </summary>
        private static Evaluator CreateEval(TerminalForm terminalForm = null)
        {
            ReportPrinter rp;
            if (terminalForm == null)
                rp = new ConsoleReportPrinter();
            else
                rp = new ConsoleReportPrinter(new CustomTextWriter(terminalForm));
            // WarningLevel 0 keeps compiler warnings out of the report.
            var eval = new Evaluator(new CompilerContext(new CompilerSettings { WarningLevel = 0 }, rp));            
            eval.LoadAssembly("FTPRushCore.dll");
            eval.LoadAssembly("Mono.CSharp.dll");
            eval.Run("using FTPRushCore.Scripts");
            eval.Run("using FTPRushCore.Models");
            eval.Run("using FTPRushCore.Settings");
            eval.Run("using Mono.CSharp");
            eval.Run("using System.Collections.Generic");
            // Declared with null so the names exist in the evaluator's field table; their real
            // values are set below through reflection.
            eval.Run("Evaluator g_evaluator = null");
            eval.Run("ITerminalConsole i_terminal = null");
            // Import wraps string arguments as verbatim literals with their quotes doubled, so an
            // argument a"b becomes @"a""b", uses ToString for the others, and then hands the file
            // text and those argument strings to Sys.Run.
            eval.Run(@"public class Eval
            {
                public static void Import(string filename,params object[] args)
                {                    
                    string input = Sys.ReadFile(filename);
                    List<string> paramList = new List<string>();
                    if(args != null)
                    {
                        foreach(var arg in args)
                        {
                            if(arg is string)
                            {
                                paramList.Add(""@\"""" + arg.ToString().Replace(""\"""", ""\""\"""") + ""\"""");
                            }
                            else
                                paramList.Add(arg.ToString());
                        }
                    }  
                    Sys.Run(g_evaluator.Run, input, paramList);
                }
                
                public static void Print(string text)
                {
                    Sys.Print(i_terminal, text);
                }

                public static void Print(object value)
                {
                    Sys.Print(i_terminal, value.ToString());
                }
                
                public static void Println(string text)
                {
                    Sys.Print(i_terminal, text + ""\n"");
                }

                public static void Println(object value)
                {
                    Sys.Print(i_terminal, value.ToString() + ""\n"");
                }
            }");
            // Lets script input call Import, Print and Println unqualified.
            eval.Run("using static Eval;");
            // Reads Evaluator's non-public "fields" dictionary, keyed by script variable name,
            // whose FieldInfo holds that variable's value; this relies on Mono.CSharp internals.
            var readonlyFields = (Dictionary<string, Tuple<FieldSpec, FieldInfo>>)typeof(Evaluator)
                    .GetField("fields", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(eval);
            // Gives Import the evaluator it uses to run imported files.
            readonlyFields["g_evaluator"].Item2.SetValue(eval, eval);
            readonlyFields["i_terminal"].Item2.SetValue(eval, terminalForm);
            return eval;
        }

        public TerminalForm()
        {
            Title = Options.Lang[L.F7_老铁六];
            Command loadCommand = new Command { MenuText = Options.Lang[L.打开] };
            loadCommand.Executed += (sender, e) =>
            {
                OpenFileDialog dialog = new OpenFileDialog();
                if (dialog.ShowDialog(this) == DialogResult.Ok)
                {
                    LoadFile(dialog.FileName);
                }
            };
            Command closeCommand = new Command { MenuText = Options.Lang[L.关闭] };
            closeCommand.Executed += (sender, e) => Close();

            Menu = new MenuBar
            {
                Items =
                {
                    new ButtonMenuItem { Text = Options.Lang[L.文件], Items = { loadCommand, closeCommand } },
                },
            };

            _textArea = new TextArea();
            _textArea.BackgroundColor = Colors.Black;
            _textArea.TextColor = Colors.White;
            _textArea.Width = 700;
            _textArea.Height = 500;
            _textArea.KeyDown += TextArea_KeyDown;
            Content = _textArea;

            _textArea.Append("FTP Rush " + Options.Lang[L.F7_老铁六], false);
            AddPrompt();
            _textArea.Focus();
            // The form is passed in so compiler messages and Print output land in this text area.
            _evaluator = CreateEval(this);
            Owner = Eto.Forms.Application.Instance.MainForm as Form;
        }

        protected override void OnClosed(EventArgs e)
        {
            if (CommandLineTerminalForm == this)
            {
                CommandLineTerminalForm = null;
            }
            // Detaches the terminal from the evaluator so later script output no longer refers to
            // the closed form.
            var readonlyFields = (Dictionary<string, Tuple<FieldSpec, FieldInfo>>)typeof(Evaluator)
                    .GetField("fields", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(_evaluator);
            readonlyFields["i_terminal"].Item2.SetValue(_evaluator, null);
            base.OnClosed(e);
        }

        /// <summary>
        /// Sets the flag so the next key press starts a fresh prompt instead of typing after the
        /// output.
        /// </summary>
        public void AddOutput(string text)
        {
            _textArea.Append(text, true);
            ChangedFromOutPut = true;
        }

        public void Print(string text)
        {
            AddOutput(text);
        }

        /// <summary>
        /// Starts the prompt on its own line, records _inputStart just after "&gt;", moves the
        /// caret there and clears the output flag.
        /// </summary>
        private void AddPrompt()
        {
            if (!_textArea.Text.EndsWith("\n"))
            {
                _textArea.Append("\n", false);
            }
            _textArea.Append(">", false);
            _inputStart = _textArea.Text.Length;
            _textArea.CaretIndex = _textArea.Text.Length;
            ChangedFromOutPut = false;
        }

        /// <summary>
        /// If the caret is not exactly at the input start, for example after typed input or output,
        /// a new prompt line is opened first so the loaded text never merges with partial input.
        /// </summary>
        private void AddText(string txt)
        {
            if (_textArea.CaretIndex != _inputStart)
            {
                AddPrompt();
            }
            _textArea.Append(txt, false);
            _textArea.CaretIndex = _textArea.Text.Length;
        }

        /// <summary>
        /// With history [a, b, c], values 1, 2 and 3 return c, b and a; a further Up gives 4, which
        /// clamps to 3 and returns a again, and Down from 1 to 0 clamps to 1 and returns c. Returns
        /// null only when the history is empty.
        /// </summary>
        private string GetHistoryInput()
        {
            if (_inputList.Count == 0)
            {
                return null;
            }
            if (_inputHistory <= 1)
            {
                _inputHistory = 1;
            }
            if (_inputHistory > _inputList.Count)
            {
                _inputHistory = _inputList.Count;
            }
            return _inputList[_inputList.Count - _inputHistory];
        }

        /// <summary>
        /// Drops only consecutive duplicates: entering x twice stores one entry, but x, y, x stores
        /// three.
        /// </summary>
        private void AddHistoryInput(string txt)
        {
            if (_inputList.Count == 0)
            {
                _inputList.Add(txt);
                return;
            }
            if (_inputList[_inputList.Count-1]!=txt)
            {
                _inputList.Add(txt);
            }
        }

        private void RunInput()
        {
            // Takes everything from _inputStart to the end, including several lines of pasted or
            // loaded text.
            string input = _textArea.Text.Substring(_inputStart, _textArea.Text.Length - _inputStart);
            AddHistoryInput(input);
            // Resets browsing so the next Up starts at the newest entry.
            _inputHistory = 0;
            _textArea.Append("\r\n", false);
            try
            {
                // Runs with an empty argument list; a thrown exception's message is shown inline,
                // and then a new prompt follows either way.
                Sys.Run(_evaluator.Run, input, new List<string>());
            }
            catch (Exception ex)
            {
                _textArea.Append(ex.Message + "\r\n", false);
            }
            AddPrompt();
        }

        private void LoadFile(string filename)
        {
            // Returns silently when VerifyLocalPath rejects the path.
            if (!Rush.VerifyLocalPath(ref filename))
                return;
            try
            {
                using (StreamReader stream = new StreamReader(filename))
                {
                    string txt = stream.ReadToEnd();
                    // The contents are only placed as input; nothing runs until Enter is pressed.
                    AddText(txt);
                }
            }
            catch (Exception err)
            {
                Rush.Log(LogFrom.App, LogLevel.Error, err.Message);
            }
            _textArea.Focus();
        }

        /// <summary>
        /// Escapes backslashes before quotes for a regular string literal, so C:\a"b becomes
        /// C:\\a\"b; escaping quotes first would double the backslashes added for them.
        /// </summary>
        private static string ToLiteral(string value)
        {
            if (value == null)
                return value;
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Builds Import("file","arg1",...) and places it as input; an empty list does nothing.
        /// </summary>
        private void LoadFileWithParam(List<string> paramList)
        {
            if (paramList.Count == 0)
                return;
            string filename = paramList[0];            
            try
            {
                string txt = "Import(\"" + ToLiteral(filename) + "\"";
                // Removes the file name from the caller's list, so the caller sees the list
                // shortened.
                paramList.RemoveAt(0);
                foreach (string param in paramList)
                {
                    txt += ",\"" + ToLiteral(param) + "\"";
                }
                txt += ");";
                AddText(txt);
            }
            catch (Exception err)
            {
                Rush.Log(LogFrom.App, LogLevel.Error, err.Message);
            }
            _textArea.Focus();
        }

        /// <summary>
        /// Builds the same call text as LoadFileWithParam but evaluates it on a new evaluator
        /// without a form; errors are logged rather than shown.
        /// </summary>
        public static void RunFileWithParam(List<string> paramList)
        {
            if (paramList.Count == 0)
                return;
            string filename = paramList[0];
            try
            {
                string txt = "Import(\"" + ToLiteral(filename) + "\"";
                paramList.RemoveAt(0);
                foreach (string param in paramList)
                {
                    txt += ",\"" + ToLiteral(param) + "\"";
                }
                txt += ");";
                Evaluator evaluator = CreateEval();
                evaluator.Run(txt);                
            }
            catch (Exception err)
            {
                Rush.Log(LogFrom.App, LogLevel.Error, err.Message);
            }
        }

        /// <summary>
        /// Places the Import call and runs it immediately as if Enter were pressed; with an empty
        /// list nothing is placed and whatever follows the prompt is run.
        /// </summary>
        public void LoadRunFile(List<string> paramList)
        {
            LoadFileWithParam(paramList);
            RunInput();
        }

        private async void TextArea_KeyDown(object sender, KeyEventArgs e)
        {
            // The first key after script output only reopens the prompt and is swallowed.
            if (ChangedFromOutPut == true)
            {
                AddPrompt();
                e.Handled = true;
                return;
            }
            if (_textArea.CaretIndex >= _inputStart)
            {
                if (_textArea.CaretIndex == _inputStart)
                {
                    // At the input start, Backspace and Left are blocked so the ">" and earlier
                    // text cannot be edited; PageDown is blocked as well.
                    if (e.Key == Keys.Backspace || e.Key == Keys.Left ||
                        e.Key == Keys.PageDown)
                    {
                        e.Handled = true;
                        return;
                    }
                }
                if (e.Key == Keys.Enter)
                {
                    e.Handled = true;
                    RunInput();
                }
                // Replaces the current input with the history entry by cutting the text back to
                // _inputStart and appending the entry.
                if (e.Key == Keys.Up)
                {
                    _inputHistory++;
                    string txt = GetHistoryInput();
                    if (txt != null)
                    {
                        string oldText = _textArea.Text.Substring(0, _inputStart);
                        _textArea.Text = oldText;
                        _textArea.Append(txt, false);
                    }
                    e.Handled = true;
                }
                if (e.Key == Keys.Down)
                {
                    _inputHistory--;
                    string txt = GetHistoryInput();
                    if (txt != null)
                    {
                        string oldText = _textArea.Text.Substring(0, _inputStart);
                        _textArea.Text = oldText;
                        _textArea.Append(txt, false);
                    }
                    e.Handled = true;
                }
            }
            else
            {
                // A key pressed with the caret before the input moves the caret to the end and is
                // swallowed, so that key cannot edit history.
                _textArea.CaretIndex = _textArea.Text.Length;
                e.Handled = true;
            }
        }
    }
}
