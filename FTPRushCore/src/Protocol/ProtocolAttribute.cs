using System;
using FTPRushCore.Models;

namespace FTPRushCore.Protocol
{
    /// <summary>
    /// Tags a service class with the protocol it serves and the name the protocol lists show.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ProtocolAttribute : Attribute
    {
        public string Description { get; }
        public ServerProtocol Protocol { get; }

        public ProtocolAttribute(string description, ServerProtocol protocol)
        {
            Description = description;
            Protocol = protocol;
        }
    }
}
