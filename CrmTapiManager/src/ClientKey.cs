/*
 * Value type holding what is kept for one user on a tapiline: identity, organization, CRM service
 * handle, protocol and dataset ids, phone and popup settings, and the incall socket or WebSocket.
 * As a struct, a copy taken from a list or field is independent, so changes must be written back
 * to take effect.
 */
using System;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace CrmTapiManager
{
    public struct ClientKey
    {
        public Guid UserID;
        public string Orgname;
        public string Tapiline;
        public string Name;
        public Microsoft.Xrm.Sdk.IOrganizationService userService;

        public Guid OutcallProtokollId;
        public Guid TapiInterfaceDataSetId;
        public Telefondaten telefondaten;
        public Popupdaten popupdaten;
        public FuzzySearch fuzzysearch;
        public Socket incallSocket;
        public WebSocket incallWebSocket;
        public bool incallReconnected;
        public string incallClient;
        public int protocolExtention;
        public int newDataset;
        public string datasetPhoneNumber;
    }
}
