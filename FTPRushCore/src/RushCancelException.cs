using System;

namespace FTPRushCore
{
    /// <summary>
    /// Thrown when the user cancels an action, for example by closing the password prompt.
    /// </summary>
    public class RushCancelException : Exception
    {
    }
}
