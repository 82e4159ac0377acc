using System.Net.Sockets;

namespace CrmTapiManager
{
    /// <summary>
    /// outgoing call data derived from popup
    /// </summary>
    public struct OutcallDaten
    {
        /// <summary>
        /// Socket is the popup connection that asked for the call.
        /// </summary>
        public Socket Socket;
        public string Linename;
        public string Number;
        public string Command;
    }
}
