// Stand-in for the Dynamics CRM client of Microsoft.Xrm.Tooling.Connector (the CRM server can't run here):
// only the members the project calls. It works on an organisation kept in an XML file (see OrganizationStore)
// that the connection string names: "AuthType=OAuth;Url=http://127.0.0.1/torvarix;Username=...;OrganizationFile=<path>".
using System;
using System.Data.Common;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;

namespace Microsoft.Xrm.Tooling.Connector
{
    public enum AuthenticationType
    {
        AD = 0,
        Live = 1,
        IFD = 2,
        Claims = 3,
        Office365 = 4,
        OAuth = 5,
        Certificate = 6,
        ClientSecret = 7,
        ExternalTokenManagement = 99,
        InvalidConnection = -1,
    }

    public class CrmServiceClient : IOrganizationService
    {
        private readonly OrganizationStore _store;
        private readonly Guid _connectedUserId;

        public CrmServiceClient(string crmConnectionString)
        {
            ActiveAuthenticationType = AuthenticationType.InvalidConnection;
            try
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = crmConnectionString };
                // OrganizationFile is a key only this stub reads; the real client connects to the
                // server at Url and has no such key.
                string file = builder.ContainsKey("OrganizationFile") ? (string)builder["OrganizationFile"] : null;
                if (string.IsNullOrEmpty(file))
                {
                    LastCrmError = "Unable to Login to Dynamics CRM: the connection string names no OrganizationFile";
                    return;
                }
                _store = OrganizationStore.Open(file);
                if (builder.ContainsKey("Url"))
                    CrmConnectOrgUriActual = new Uri((string)builder["Url"]);
                if (builder.ContainsKey("AuthType"))
                    ActiveAuthenticationType = (AuthenticationType)Enum.Parse(typeof(AuthenticationType), (string)builder["AuthType"], true);
                // No password is read or checked here; any enabled user named in Username is
                // logged in.
                OAuthUserId = builder.ContainsKey("Username") ? (string)builder["Username"] : null;
                _connectedUserId = _store.FindUser(OAuthUserId);
                if (_connectedUserId == Guid.Empty)
                {
                    LastCrmError = "Unable to Login to Dynamics CRM: no enabled user " + OAuthUserId;
                    _store = null;
                    return;
                }
                ConnectedOrgUniqueName = _store.UniqueName;
            }
            catch (Exception ex)
            {
                LastCrmError = "Unable to Login to Dynamics CRM: " + ex.Message;
                _store = null;
            }
        }

        public string LastCrmError { get; private set; } = string.Empty;
        public Uri CrmConnectOrgUriActual { get; private set; }
        public AuthenticationType ActiveAuthenticationType { get; private set; }
        public string OAuthUserId { get; private set; }
        public string ConnectedOrgUniqueName { get; private set; }
        public bool IsReady => _store != null;

        /// <summary>The acting user; Guid.Empty acts as the connected user.</summary>
        public Guid CallerId { get; set; }

        /// <summary>No web service channel behind the stand-in.</summary>
        public OrganizationWebProxyClient OrganizationWebProxyClient => null;
        /// <summary>
        /// Both channel properties are null here; the real client fills the one it connected
        /// through.
        /// </summary>
        public OrganizationServiceProxy OrganizationServiceProxy => null;

        private OrganizationStore Store => _store ?? throw new InvalidOperationException("CrmServiceClient is not connected: " + LastCrmError);
        private Guid Actor => CallerId != Guid.Empty ? CallerId : _connectedUserId;

        public Guid Create(Entity entity) => Store.Create(entity, Actor);
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) => Store.Retrieve(entityName, id, columnSet);
        public void Update(Entity entity) => Store.Update(entity, Actor);
        public void Delete(string entityName, Guid id) => Store.Delete(entityName, id);
        public OrganizationResponse Execute(OrganizationRequest request) => Store.Execute(request, Actor);
        public EntityCollection RetrieveMultiple(QueryBase query) => Store.RetrieveMultiple(query);

        /// <summary>
        /// Associate and Disassociate throw a fault here; the real client links or unlinks the
        /// records.
        /// </summary>
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
            => throw OrganizationStore.NotSupported("Associate");

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
            => throw OrganizationStore.NotSupported("Disassociate");
    }
}
