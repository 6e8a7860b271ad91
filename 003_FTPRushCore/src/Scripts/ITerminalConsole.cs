namespace FTPRushCore.Scripts
{
    /// <summary>
    /// A console that scripts print to; the desktop's terminal window implements it.
    /// </summary>
    public interface ITerminalConsole
    {
        void Print(string text);
    }
}
