/*
 * Text writer that sends everything written to it to a TerminalForm's AddOutput, so console-style
 * output appears in that form.
 */
using System.IO;
using System.Text;

/// <summary>
/// 用于重定向
/// </summary>
class CustomTextWriter : TextWriter
{
    private FTPRushDesktop.TerminalForm _terminalForm;

    public CustomTextWriter(FTPRushDesktop.TerminalForm terminalForm)
    {
        _terminalForm = terminalForm;
    }

    public override void Write(char value)
    {
        // TextWriter overloads not overridden here fall back to this method, which makes one
        // AddOutput call per character.
        _terminalForm.AddOutput(value.ToString());
    }

    public override void Write(string value)
    {
        _terminalForm.AddOutput(value);
    }

    public override void WriteLine(string value)
    {
        // Always appends \n, whatever NewLine is set to.
        _terminalForm.AddOutput(value + "\n");
    }

    public override Encoding Encoding => Encoding.Default;
}
