namespace FTPRushCore.Scripts
{
    /// <summary>
    /// A window that shows a script's output; the desktop's terminal implements it.
    /// </summary>
    public interface ITerminalConsole
    {
        void AddOutput(string text);
        void Print(string text);
    }
}
