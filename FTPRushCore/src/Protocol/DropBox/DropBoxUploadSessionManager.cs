/*
 * Keeps upload-session state for large uploads in memory, keyed by target file name, so a later
 * attempt at the same target can resume. The dictionary is static, so every service instance in
 * the process shares it, and entries live until they are removed or the process ends.
 */
using System;
using System.Collections.Generic;

namespace FTPRushCore.Protocol.DropBox
{
    class DropBoxSession
    {
        public string ID
        { get; set; }

        public long Transfered
        { get; set; }

        public DateTime CreateTime
        { get; set; }
    }

    class DropBoxUploadSessionManager
    {
        static Dictionary<string, DropBoxSession> _sessionDict = new Dictionary<string, DropBoxSession>();

        /// <summary>
        /// Unknown names give null from GetID and 0 from GetTransfered, and SetTransfered ignores
        /// them, so an offset is tracked only after AddID.
        /// </summary>
        public static string GetID(string filename)
        {
            if (_sessionDict.ContainsKey(filename))
            {
                return _sessionDict[filename].ID;
            }
            return null;
        }

        public static void AddID(string filename, string id)
        {
            DropBoxSession session = new DropBoxSession();
            session.ID = id;
            session.CreateTime = DateTime.Now;
            // Assigning through the indexer replaces any existing session for the name, with
            // Transfered starting at 0.
            _sessionDict[filename] = session;
        }
        public static void SetTransfered(string filename, long transfered)
        {
            if (_sessionDict.ContainsKey(filename))
            {
                _sessionDict[filename].Transfered = transfered;
            }
        }

        public static long GetTransfered(string filename)
        {
            if (_sessionDict.ContainsKey(filename))
            {
                return _sessionDict[filename].Transfered;
            }
            return 0;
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
