using System.Collections.Concurrent;
using System.Collections.Generic;
using FTPRushCore.Models;

namespace FTPRushCore.Cache
{
    /// <summary>
    /// Listings kept per server and folder while Options.Setting.UseListCache is on. A folder is
    /// the same with or without its trailing "/". Storing an empty list makes the next reader ask
    /// the server again.
    /// </summary>
    public class DirectoryCache
    {
        private static readonly DirectoryCache _instance = new DirectoryCache();
        private readonly ConcurrentDictionary<string, List<RushFileInfo>> _lists = new ConcurrentDictionary<string, List<RushFileInfo>>();

        public static DirectoryCache Instance()
        {
            return _instance;
        }

        private static string Key(string remotePath, Server server)
        {
            return server?.Protocol + "://" + server?.Username + "@" + server?.Host + ":" + server?.Port + "/" + remotePath.TrimEnd('/');
        }

        /// <summary>
        /// Null when the folder is not cached.
        /// </summary>
        public List<RushFileInfo> GetCahceList(string remotePath, Server server)
        {
            List<RushFileInfo> list;
            return _lists.TryGetValue(Key(remotePath, server), out list) ? list : null;
        }

        public void AddCacheList(string remotePath, List<RushFileInfo> list, Server server)
        {
            _lists[Key(remotePath, server)] = list;
        }
    }
}
