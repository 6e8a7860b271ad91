using System;

namespace FTPRushCore
{
    /// <summary>
    /// One log line as Rush.logevent hands it on. LogType is settable so the log pane can pad it.
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public string LogType { get; set; }
        public string LogMsg { get; }
        public LogLevel LogLevel { get; }

        public LogEventArgs(string logType, string logMsg, LogLevel logLevel)
        {
            LogType = logType;
            LogMsg = logMsg;
            LogLevel = logLevel;
        }
    }
}
