/*
 * A proxy from the options' list, chosen for a site by Server.GetProxy.
 */
namespace FTPRushCore.Models
{
    public class Proxy
    {
        public string Name { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Web requests pass Username and Password only to an HTTP proxy.
        /// </summary>
        public ProxyType Type { get; set; }
    }
}
