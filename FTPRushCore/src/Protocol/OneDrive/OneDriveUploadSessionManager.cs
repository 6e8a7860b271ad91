using System;
using System.Collections.Generic;

namespace FTPRushCore.Protocol.OneDrive
{
    /// <summary>
    /// Process-wide store of open upload sessions, keyed by target path, so a transfer can resume
    /// on a later attempt; the server tells how far a session got. The dictionary has no locking.
    /// </summary>
    class OneDriveUploadSessionManager
    {
        class OneDriveSession
        {
            public string Url { get; set; }
            public DateTime ExpirationTime { get; set; }
        }

        static Dictionary<string, OneDriveSession> _sessionDict = new Dictionary<string, OneDriveSession>();

        /// <summary>
        /// Returns null when no session exists for the path.
        /// </summary>
        public static string GetUrl(string filename)
        {
            return SessionExist(filename) ? _sessionDict[filename].Url : null;
        }

        /// <summary>
        /// Replaces any session for the same path.
        /// </summary>
        public static void AddUrl(string filename, string url, DateTime expirationTime)
        {
            _sessionDict[filename] = new OneDriveSession { Url = url, ExpirationTime = expirationTime };
        }

        /// <summary>
        /// Has no effect when no session exists for the path.
        /// </summary>
        public static void UpdateTime(string filename, DateTime expirationTime)
        {
            if (SessionExist(filename))
            {
                _sessionDict[filename].ExpirationTime = expirationTime;
            }
        }

        public static void RemoveSession(string filename)
        {
            _sessionDict.Remove(filename);
        }

        public static bool SessionExist(string filename)
        {
            return _sessionDict.ContainsKey(filename);
        }
    }
}
