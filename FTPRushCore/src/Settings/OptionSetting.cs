/*
 * Holds the program's option values, with defaults given by the property initializers. Init
 * replaces each null list and each null TransferRules slot with a new instance, and seeds three
 * local bookmarks only when LocalBookMark is null, so run it before indexing or enumerating those
 * members. Just before serialization, a callback removes from LastConnectServerNameList every name
 * that SiteManager.SiteSetting.GetSiteByFullName no longer resolves, so the written list names
 * only sites that still exist.
 */
using FTPRushCore.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace FTPRushCore.Settings
{
    public class OptionSetting
    {
        public string Lang { get; set; } = "English";
        public int ConnectionTimeOut { get; set; } = 100;
        public int ConnectionRetryNum { get; set; } = 3;
        public int ConnectionDelay { get; set; } = 5;
        public int TransferMaxNum { get; set; } = 2;
        public List<Proxy> ProxyServers { get; set; }
        public int ProxyServerIndex { get; set; }
        public ServerProtocol LastQuickConnectProtocol { get; set; } = ServerProtocol.FTP;
        public int ServerToLocalSpeedLimit { get; set; }
        public int LocalToServerSpeedLimit { get; set; }
        public int ServerToServerSpeedLimit { get; set; }
        public List<string> LastConnectServerNameList { get; set; }
        public int LastQuickConnectProxyServerIndex { get; set; }
        public List<BookMark> LocalBookMark { get; set; }
        public SizeType SizeType { get; set; } = SizeType.Binary;
        public string DefaultLocalFolder { get; set; } = "/";
        public bool SecondIsLocal { get; set; } = true;
        public bool FirstIsLocal { get; set; } = false;
        public bool FirstActive { get; set; } = true;
        public bool ByPassLocalAddress { get; set; } = true;
        public bool UseListCache { get; set; } = true;
        public bool ShowDetailLog { get; set; }
        public bool ShowTimeLog { get; set; }
        public bool LogToFile { get; set; }
        /// <summary>
        /// Evaluated each time an OptionSetting is constructed, so Rush.FileHelper must be usable
        /// by then; "log.log" is appended directly to the returned folder string with no separator
        /// added.
        /// </summary>
        public string LogFileName { get; set; } = Rush.FileHelper.GetDefaultFolder() + "log.log";
        public bool LimitLogFile { get; set; } = false;
        public long LimitLogFileSize { get; set; }
        /// <summary>
        /// Starts as three null slots; Init fills indices 0 to 2 with new TargetExistRule objects,
        /// so the array needs at least three elements when Init runs.
        /// </summary>
        public TargetExistRule[] TransferRules { get; set; } = new TargetExistRule[3];
        public List<RushFileFilter> FileFilters { get; set; }
        public string BookMarkPrefix { get; set; } = "~";
        /// <summary>
        /// Seconds.
        /// </summary>
        public int DataConnectionTimeOut { get; set; } = 100;
        public bool CheckUpdateStartup { get; set; }
        /// <summary>
        /// The default of 512 lies between MinimumTransferBuffer (32) and MaxTransferBuffer (4096),
        /// so the three defaults keep min ≤ default ≤ max.
        /// </summary>
        public int DefaultTransferBuffer { get; set; } = 512;
        public int MaxTransferBuffer { get; set; } = 4096;
        public int MinimumTransferBuffer { get; set; } = 32;
        public bool SSLOnData { get; set; } = true;
        public bool SSLOnFXP { get; set; } = true;
        public bool ProxyOnData { get; set; } = true;
        public bool DirectFXP { get; set; } = true;
        /// <summary>
        /// 0 Auto, 1 LIST, 2 STAT, 3 NLST.
        /// </summary>
        public int FTPListCommand { get; set; }
        /// <summary>
        /// A FluentFTP FtpParser value; 0 is Auto.
        /// </summary>
        public int FTPListParser { get; set; }
        /// <summary>
        /// 0 Auto, 1 PASV, 2 PORT.
        /// </summary>
        public int FTPDataTransferMode { get; set; }
        /// <summary>
        /// A code page; 0 is automatic.
        /// </summary>
        public int FTPCharset { get; set; }
        public List<SFTPKeyFile> SFTPKeyFiles { get; set; }
        /// <summary>
        /// Empty: DropBox and OneDrive sites call the services' own https addresses. Else an
        /// address such as http://127.0.0.1:8080 that takes the place of their scheme, host and
        /// port (the path is kept), to use a replacement server.
        /// </summary>
        public string WebApiAddress { get; set; } = "";

        /// <summary>
        /// Each member is checked on its own and only a null value is replaced, so existing values
        /// survive and a second call changes nothing. For example, a deserialized object with
        /// ProxyServers set but FileFilters null gets a new empty FileFilters list while its
        /// proxies stay as they were.
        /// </summary>
        public void Init()
        {
            if (TransferRules[0] == null)
            {
                TransferRules[0] = new TargetExistRule();
            }
            if (TransferRules[1] == null)
            {
                TransferRules[1] = new TargetExistRule();
            }
            if (TransferRules[2] == null)
            {
                TransferRules[2] = new TargetExistRule();
            }
            // Defaults are added only when the list is null; an empty list stays empty and gets no
            // bookmarks.
            if (LocalBookMark == null)
            {
                LocalBookMark = new List<BookMark>();
                LocalBookMark.Add(new BookMark() { Name = "Desktop", Path = Rush.FormatDir(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)) });
                LocalBookMark.Add(new BookMark() { Name = "Documents", Path = Rush.FormatDir(Environment.GetFolderPath(Environment.SpecialFolder.Personal)) });
                LocalBookMark.Add(new BookMark() { Name = "User", Path = Rush.FormatDir(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) });
            }
            if (ProxyServers == null)
            {
                ProxyServers = new List<Proxy>();
            }
            if (SFTPKeyFiles == null)
            {
                SFTPKeyFiles = new List<SFTPKeyFile>();
            }
            if (FileFilters == null)
            {
                FileFilters = new List<RushFileFilter>();
            }
            if (LastConnectServerNameList == null)
            {
                LastConnectServerNameList = new List<string>();
            }
        }

        /// <summary>
        /// The OnSerializing attribute makes this run just before the object is written. It
        /// enumerates a ToList copy because removing from the list while enumerating it directly
        /// would throw InvalidOperationException. LastConnectServerNameList is used without a null
        /// check, so Init must have run first.
        /// </summary>
        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            foreach (var sr in LastConnectServerNameList.ToList())
            {
                if (SiteManager.SiteSetting.GetSiteByFullName(sr) == null)
                {
                    LastConnectServerNameList.Remove(sr);
                }
            }
        }
    }
}
