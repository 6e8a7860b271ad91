using System.Collections.Generic;
using System.Linq;
using FTPRushCore.Settings;
using Newtonsoft.Json;

namespace FTPRushCore.Models
{
    /// <summary>
    /// A server and its per-site settings, stored in the sites file.
    /// </summary>
    public class Server
    {
        /// <summary>
        /// Stands for the local file system wherever a server is expected.
        /// </summary>
        public static Server Local { get; } = new Server();

        public ServerProtocol Protocol { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public FTPEnryptMode FTPEnryptMode { get; set; }
        public bool UseHTTPS { get; set; }
        public LoginType LoginType { get; set; }
        /// <summary>
        /// 0 is no proxy, 1 the default proxy of the options, and n from 2 on the options' proxy
        /// n - 2.
        /// </summary>
        public int ProxyServerIndex { get; set; }
        public string Notes { get; set; }
        public string DefaultLocalPath { get; set; }
        public string DefaultRemotePath { get; set; }
        public bool SaveToken { get; set; }
        /// <summary>
        /// An OAuth site's refresh token; written to the sites file only when SaveToken says so.
        /// </summary>
        public string RefreshToken { get; set; }
        public bool ShouldSerializeRefreshToken() => SaveToken;
        public bool RememberAskPass { get; set; }
        public bool FastUDPMode { get; set; }
        public List<BookMark> BookMarks { get; set; } = new List<BookMark>();
        public List<RushFileFilter> FileFilters { get; set; } = new List<RushFileFilter>();
        public bool IncludeGlobalFileFilter { get; set; } = true;
        public bool OverwriteGlobalFileExistRules { get; set; }
        /// <summary>
        /// Indexed by TargetType: to local, from local, server to server.
        /// </summary>
        public TargetExistRule[] TargetExistRules { get; set; } = { new TargetExistRule(), new TargetExistRule(), new TargetExistRule() };

        [JsonIgnore]
        public string DisplayText => string.IsNullOrEmpty(Host)
            ? Protocol.ToString()
            : (string.IsNullOrEmpty(Username) ? "" : Username + "@") + Host + ":" + Port;

        /// <summary>
        /// The same protocol, host, port and user; false for null.
        /// </summary>
        public bool IsSameServer(Server other)
        {
            return other != null && Protocol == other.Protocol && Host == other.Host && Port == other.Port && Username == other.Username;
        }

        /// <summary>
        /// The proxy ProxyServerIndex chooses, or null for a direct connection. The options'
        /// default index counts 0 as no proxy and n as proxy n - 1.
        /// </summary>
        public Proxy GetProxy()
        {
            int index = ProxyServerIndex == 1 ? Options.Setting.ProxyServerIndex : ProxyServerIndex - 1;
            return index > 0 ? Options.Setting.ProxyServers.ElementAtOrDefault(index - 1) : null;
        }
    }
}
