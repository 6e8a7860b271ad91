using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FTPRushCore.Models;

namespace FTPRushCore.Protocol
{
    /// <summary>
    /// The protocols the program has a service class for, found by their [Protocol] tags, in
    /// ServerProtocol order.
    /// </summary>
    public static class ProtocolHelper
    {
        private static readonly List<Tuple<ProtocolAttribute, Type>> _services = typeof(ProtocolHelper).Assembly.GetTypes()
            .Select(type => Tuple.Create(type.GetCustomAttribute<ProtocolAttribute>(), type))
            .Where(service => service.Item1 != null)
            .OrderBy(service => service.Item1.Protocol)
            .ToList();

        public static IEnumerable<string> GetDescriptions()
        {
            return _services.Select(service => service.Item1.Description);
        }

        public static ServerProtocol GetProtocolFromDescription(string description)
        {
            return _services.FirstOrDefault(service => service.Item1.Description == description)?.Item1.Protocol ?? default(ServerProtocol);
        }

        /// <summary>
        /// Null when the program has no service for the protocol.
        /// </summary>
        public static string GetProtocolDescription(ServerProtocol protocol)
        {
            return _services.FirstOrDefault(service => service.Item1.Protocol == protocol)?.Item1.Description;
        }

        /// <summary>
        /// The service class that serves the protocol, or null.
        /// </summary>
        public static Type GetClientType(ServerProtocol protocol)
        {
            return _services.FirstOrDefault(service => service.Item1.Protocol == protocol)?.Item2;
        }

        /// <summary>
        /// A new, not yet logged in client for the server: LocalService for Server.Local (or a
        /// server equal to it), else the protocol's service. Null when the protocol has none.
        /// </summary>
        public static AbstractClient CreateClient(Server server)
        {
            if (Server.Local.IsSameServer(server))
            {
                return new LocalService();
            }
            var type = GetClientType(server.Protocol);
            return type == null ? null : (AbstractClient)Activator.CreateInstance(type);
        }
    }
}
