/*
 * Inputs for one phone number search: the action, flags for inverse search, protocol and popup
 * suppression, the numbers involved, line and client data, and the sockets to answer on.
 */
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Timers;

namespace CrmTapiManager
{
    public struct NumberSearchParams
    {
        public TapiAction TapiActionObject;
        public bool Inverse;
        public bool Protocol;
        public bool NoPopup;
        public string FoundNumber;
        public string SearchNumber;
        public string ProtNumber;
        public LineDaten LineInfo;
        public ClientKey UserClient;
        public Socket RelaySocket;
        public WebSocket InverseSearchSocket;
    }
}
