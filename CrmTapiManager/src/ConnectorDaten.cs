using System;
using System.Net.Sockets;

namespace CrmTapiManager
{
    /// <summary>
    /// data derived from tapi connector by socket
    /// </summary>
    public struct ConnectorDaten
    {
        /// <summary>
        /// One record per connector connection, tied to its socket.
        /// </summary>
        public Socket Socket;
        public string ConnectorHost;
        public Version ConnectorVersion;
    }
}
