/*
 * Value type carrying the connection settings: listening and WebSocket ports, manager host, CRM
 * organization, credentials, CRM type, service URL or connection string, and a reference back to
 * the TapiClientManager.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Timers;

namespace CrmTapiManager
{
    /// <summary>
    /// static instanzierte Übermittlung der Verbindungsparameter
    /// </summary>
    public struct ConfigParams
    {
        public int UserPort;
        public int WebSocketPort;
        public string ManagerHostName;
        public string OrgUniqueName;
        public string Username;
        public string Password;
        public string CrmType;
        public Uri CrmServiceUrl;
        public string ConnectionString;
        public TapiClientManager Daten;
    }
}
