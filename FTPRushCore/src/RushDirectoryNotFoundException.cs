using System;

namespace FTPRushCore
{
    /// <summary>
    /// Thrown when a folder to list does not exist on the server.
    /// </summary>
    public class RushDirectoryNotFoundException : Exception
    {
    }
}
