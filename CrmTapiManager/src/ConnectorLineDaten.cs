using System.Net.Sockets;

namespace CrmTapiManager
{
    /// <summary>
    /// data of any active tapiline derived from connector socket
    /// </summary>
    public struct ConnectorLineDaten
    {
        /// <summary>
        /// ConnectorSocket points back to the connector that reported this line.
        /// </summary>
        public Socket ConnectorSocket;
        public string CallerNumber;
        public string ServerIP;
    }
}
