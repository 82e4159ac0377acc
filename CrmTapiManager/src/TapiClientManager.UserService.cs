/*
 * Runs diagnostics and maintenance against the CRM organization service, as one part of the
 * partial class. The two token-info methods read the security token behind either an
 * OrganizationServiceProxy or a CrmServiceClient. They log its validity window and call
 * Authenticate when fewer than five minutes remain. CheckAllTapiUsers walks every client of every
 * TAPI line and passes each user service to ShowUserServiceTokenInfo. GetUserService builds such a
 * per-user service that impersonates a user id. The remaining methods use the shared
 * organizationService field to read one configuration value or bulk-delete test records with
 * FetchXML queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Services.Protocols;
using System.Net;
using Microsoft.Xrm.Sdk.Client;
using System.Windows.Forms;
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Crm.Sdk.Messages;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Globalization;

/// <summary>
/// Verbindungsmanager fuer die TapiClients, die Administrationsoberflaeche und den CrmService
/// </summary>
namespace CrmTapiManager
{
    public partial class TapiClientManager
    {
        /// <summary>
        /// Sicherheitstoken des Systemanwenders (CRMSystem) anzeigen
        /// </summary>
        public void ShowSystemServiceTokenInfo()
        {
            // The report is gathered in one builder across both try blocks, so a failure in the
            // caller section (logged at the first catch) does not stop the token section from
            // running and appending to the same text.
            StringBuilder sb = new StringBuilder("ShowSystemServiceTokenInfo" + Environment.NewLine);

            try
            {
                // Only the OrganizationServiceProxy branch reports client credentials; a
                // CrmServiceClient contributes just its CallerId, and only when it is non-empty.
                if (organizationService is OrganizationServiceProxy)
                {
                    if (((OrganizationServiceProxy)organizationService).CallerId != Guid.Empty)
                    {
                        sb.AppendLine("CallerId (OrganizationServiceProxy): " + ((OrganizationServiceProxy)organizationService).CallerId.ToString());
                    }

                    if (((OrganizationServiceProxy)organizationService).ClientCredentials != null)
                    {
                        sb.AppendLine("ClientCredentials.UserName: " + ((OrganizationServiceProxy)organizationService).ClientCredentials.UserName.UserName);
                    }
                    else
                    {
                        sb.AppendLine("keine ClientCredentials");
                    }
                }

                if (organizationService is CrmServiceClient && ((CrmServiceClient)organizationService).CallerId != Guid.Empty)
                {
                    sb.AppendLine("CallerId (CrmServiceClient): " + ((CrmServiceClient)organizationService).CallerId.ToString());
                }
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "ShowSystemServiceTokenInfo - CallerId" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }

            // A second try block, so that errors while reading or renewing the token are logged
            // under the "SecurityTokenResponse" label rather than the "CallerId" one.
            try
            {
                if (organizationService != null)
                {
                    if (organizationService is OrganizationServiceProxy)
                    {
                        var securityTokenResponse = ((OrganizationServiceProxy)organizationService).SecurityTokenResponse;

                        if (securityTokenResponse != null)
                        {
                            var securityToken = securityTokenResponse.Token;

                            if (securityToken != null)
                            {
                                sb.AppendLine(" - Token.ValidFrom: " + securityToken.ValidFrom.ToLocalTime().ToString());
                                sb.AppendLine(" - Token.ValidTo: " + securityToken.ValidTo.ToLocalTime().ToString());
                                sb.AppendLine(" - Der Token ist insgesamt " + securityToken.ValidTo.Subtract(securityToken.ValidFrom).TotalHours.ToString() + " Stunden gültig");

                                // Remaining lifetime is ValidTo in local time minus the current
                                // local time; it goes negative once the token has expired, which
                                // still counts as "under 5 minutes" further down.
                                TimeSpan sessionDuration = securityToken.ValidTo.ToLocalTime().Subtract(DateTime.Now.ToLocalTime());
                                sb.AppendLine(" - Der Token ist noch " + Math.Round(sessionDuration.TotalHours, 2).ToString() + " Stunden (" + Math.Round(sessionDuration.TotalMinutes).ToString() + " Minuten) gültig");

                                sb.AppendLine(" - SecurityToken.Type: " + securityToken.GetType().Name);

                                // The rounded minute count chooses the WriteLog overload: when it
                                // is a multiple of 30 (e.g. 119.6 rounds to 120, 120 % 30 == 0)
                                // the report goes out without the extra argument, otherwise (e.g.
                                // 47) with 4. Math.Round rounds halves to even, so 89.5 becomes 90
                                // and also takes the first path.
                                if (int.TryParse(Math.Round(sessionDuration.TotalMinutes).ToString(CultureInfo.InvariantCulture), out int tokenValidInMinutes))
                                {
                                    if (tokenValidInMinutes % 30 == 0)
                                    {
                                        WriteLog(EventLogEntryType.Information, sb.ToString());
                                    }
                                    else
                                    {
                                        WriteLog(EventLogEntryType.Information, sb.ToString(), 4);
                                    }
                                }

                                // Renewal happens after the report was logged, so the logged
                                // figures describe the token before renewal; a failed Authenticate
                                // is logged and not rethrown.
                                if (sessionDuration.TotalMinutes < 5)
                                {
                                    try
                                    {
                                        ((OrganizationServiceProxy)organizationService).Authenticate();

                                        WriteLog(EventLogEntryType.Information, "CrmSystem-Service  - Authenticate - Laufzeit des Tokens wurde verlängert");
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteLog(EventLogEntryType.Error, "CrmSystem-Service  - Authenticate" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                                    }
                                }
                            }
                            else
                            {
                                WriteLog(EventLogEntryType.Error, "ShowSystemServiceTokenInfo - securityToken is null");
                            }
                        }
                    }

                    // Not an else branch: both type checks run independently, so a service that
                    // matched neither adds nothing to the report and logs nothing from this block.
                    if (organizationService is CrmServiceClient)
                    {
                        sb.AppendLine("organizationService is CrmServiceClient");

                        if (((CrmServiceClient)organizationService).OrganizationWebProxyClient != null && ((CrmServiceClient)organizationService).OrganizationWebProxyClient.ChannelFactory != null)
                        {
                            CommunicationState cs = ((CrmServiceClient)organizationService).OrganizationWebProxyClient.ChannelFactory.State;
                            sb.AppendLine("CommunicationState: " + cs.ToString());

                            // The builder is only flushed here when the channel factory is not
                            // Opened; in the Opened case it is logged later at the final WriteLog,
                            // if a token response exists.
                            if (cs != CommunicationState.Opened)
                            {
                                WriteLog(EventLogEntryType.Information, sb.ToString() + Environment.NewLine + "CommunicationState: " + cs.ToString());
                            }
                        }

                        if (((CrmServiceClient)organizationService).OrganizationServiceProxy != null && ((CrmServiceClient)organizationService).OrganizationServiceProxy.SecurityTokenResponse != null)
                        {
                            SecurityTokenResponse securityTokenResponse = ((CrmServiceClient)organizationService).OrganizationServiceProxy.SecurityTokenResponse;

                            var securityToken = securityTokenResponse.Token;

                            if (securityToken != null)
                            {
                                // Compares against UtcNow directly instead of converting to local
                                // time. Authenticate here is not wrapped in its own try, so a
                                // failure jumps to the outer catch and skips the final log of this
                                // branch.
                                if ((securityToken.ValidTo - DateTime.UtcNow).TotalMinutes < 5)
                                {
                                    WriteLog(EventLogEntryType.Information, "ShowSystemServiceTokenInfo - Die Laufzeit des Tokens wird verlängert.");
                                    ((CrmServiceClient)organizationService).OrganizationServiceProxy.Authenticate();
                                    WriteLog(EventLogEntryType.Information, "ShowSystemServiceTokenInfo - Die Laufzeit des Tokens wurde verlängert.");
                                }
                            }

                            if (securityToken != null)
                            {
                                // Strictly greater than 5, so a token with exactly 5 minutes left
                                // is neither renewed above nor reported here.
                                if ((securityToken.ValidTo - DateTime.UtcNow).TotalMinutes > 5)
                                {
                                    sb.AppendLine("ShowSystemServiceTokenInfo - Der Token ist noch " + (securityToken.ValidTo - DateTime.UtcNow).TotalMinutes.ToString() + " Minuten gültig");
                                }
                            }

                            WriteLog(EventLogEntryType.Information, sb.ToString(), 4);
                        }
                    }
                }
                else
                {
                    WriteLog(EventLogEntryType.Error, "ShowSystemServiceTokenInfo - organizationService is null");
                }
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "ShowSystemServiceTokenInfo - SecurityTokenResponse" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Prueft alle Tapi-Benutzer
        /// </summary>
        public void CheckAllTapiUsers()
        {

            // Keys are copied into a list first so the loop works on a fixed snapshot of the line
            // names; each line's client list is still read through the TapiLines indexer on every
            // access.
            List<string> lines = TapiLines.Keys.ToList<string>();

            StringBuilder sb = new StringBuilder("CheckAllTapiUsers - Gesamtanzahl: " + lines.Count.ToString() + Environment.NewLine);

            foreach (string tapiLine in lines)
            {
                // Each user service is checked by ShowUserServiceTokenInfo, which writes its own
                // log entries, so those entries appear before this summary, which is logged only
                // once at the end.
                sb.AppendLine("Tapiline: " + tapiLine + " - Anzahl der Benutzer: " + TapiLines[tapiLine].Clients.Count.ToString());

                // The index i is the client's position in the line's Clients list and is what the
                // summary shows as "Benutzer i".
                for (int i = 0; i < TapiLines[tapiLine].Clients.Count; i++)
                {
                    if (TapiLines[tapiLine].Clients[i].userService != null)
                    {
                        sb.AppendLine("Benutzer " + i.ToString() + " - userService ist vorhanden - Tapiline: " + tapiLine);

                        IOrganizationService userService = TapiLines[tapiLine].Clients[i].userService;
                        // The source text names the line, so each per-user log entry can be traced
                        // back to the TAPI line it came from.
                        ShowUserServiceTokenInfo(userService, "CheckAllTapiUsers - " + tapiLine);
                    }
                    else
                    {
                        sb.AppendLine("Benutzer " + i.ToString() + " - userService ist nicht vorhanden - Tapiline: " + tapiLine);
                    }
                }
            }

            WriteLog(EventLogEntryType.Information, sb.ToString(), 4);
        }

        /// <summary>
        /// Anzeige für Sicherheitstoken prüfen
        /// </summary>
        /// <param name="serviceProxy"></param>
        /// <param name="source"></param>
        public void ShowUserServiceTokenInfo(IOrganizationService serviceProxy, string source)
        {
            // Same token check as the system variant, but for an arbitrary per-user service passed
            // in. The credential block before the try is not guarded, so exceptions thrown there
            // reach the caller; CheckAllTapiUsers does not catch them.
            StringBuilder sb = new StringBuilder("ShowUserServiceTokenInfo - " + source + Environment.NewLine);

            if (serviceProxy is OrganizationServiceProxy)
            {
                if (((OrganizationServiceProxy)serviceProxy).CallerId != Guid.Empty)
                {
                    sb.AppendLine("CallerId: " + ((OrganizationServiceProxy)serviceProxy).CallerId.ToString());
                }

                if (((OrganizationServiceProxy)serviceProxy).ClientCredentials != null)
                {
                    // An empty or null user name is skipped silently here, unlike the system
                    // variant, which always appends the user name line.
                    if (!string.IsNullOrEmpty(((OrganizationServiceProxy)serviceProxy).ClientCredentials.UserName.UserName))
                    {
                        sb.AppendLine("ClientCredentials.UserName: " + ((OrganizationServiceProxy)serviceProxy).ClientCredentials.UserName.UserName);
                    }
                }
                else
                {
                    sb.AppendLine("keine ClientCredentials");
                }
            }

            try
            {
                if (serviceProxy is OrganizationServiceProxy)
                {
                    var securityTokenResponse = ((OrganizationServiceProxy)serviceProxy).SecurityTokenResponse;

                    if (securityTokenResponse != null)
                    {
                        var securityToken = securityTokenResponse.Token;

                        if (securityToken != null)
                        {
                            sb.AppendLine(" - Token.ValidFrom: " + securityToken.ValidFrom.ToLocalTime().ToString());
                            sb.AppendLine(" - Token.ValidTo: " + securityToken.ValidTo.ToLocalTime().ToString());
                            sb.AppendLine(" - Der Token ist insgesamt " + securityToken.ValidTo.Subtract(securityToken.ValidFrom).TotalHours.ToString() + " Stunden gültig");

                            // Remaining lifetime in local time, as in ShowSystemServiceTokenInfo;
                            // for example ValidTo 14:00 and now 13:57 gives 3 minutes and triggers
                            // the renewal below.
                            TimeSpan sessionDuration = securityToken.ValidTo.ToLocalTime().Subtract(DateTime.Now.ToLocalTime());
                            sb.AppendLine(" - Der Token ist noch " + Math.Round(sessionDuration.TotalHours, 2).ToString() + " Stunden (" + Math.Round(sessionDuration.TotalMinutes).ToString() + " Minuten) gültig");

                            sb.AppendLine(" - SecurityToken.Type: " + securityToken.GetType().Name);

                            // Logged before the renewal check and always with 4, unlike the system
                            // variant, which switches on multiples of 30 minutes. A null token
                            // response or token logs nothing at all in this branch.
                            WriteLog(EventLogEntryType.Information, sb.ToString(), 4);

                            if (sessionDuration.TotalMinutes < 5)
                            {
                                try
                                {
                                    ((OrganizationServiceProxy)serviceProxy).Authenticate();

                                    // The success message includes the CallerId, which is the
                                    // impersonated user id set by GetUserService.
                                    WriteLog(EventLogEntryType.Information, "CrmUserService  - Authenticate - Laufzeit des Tokens wurde verlängert - Id: " + ((OrganizationServiceProxy)serviceProxy).CallerId.ToString());
                                }
                                catch (Exception ex)
                                {
                                    WriteLog(EventLogEntryType.Error, "CrmUser-Service  - Authenticate" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                                }
                            }
                        }
                    }
                }

                if (serviceProxy is CrmServiceClient)
                {
                    sb.AppendLine("ShowUserServiceTokenInfo - organizationService is CrmServiceClient");

                    // The token is read through the client's inner OrganizationServiceProxy; if
                    // that proxy or its token response is null, nothing from this branch is
                    // logged, not even the line appended just above.
                    if (((CrmServiceClient)serviceProxy).OrganizationServiceProxy != null && ((CrmServiceClient)serviceProxy).OrganizationServiceProxy.SecurityTokenResponse != null)
                    {
                        SecurityTokenResponse securityTokenResponse = ((CrmServiceClient)serviceProxy).OrganizationServiceProxy.SecurityTokenResponse;

                        var securityToken = securityTokenResponse.Token;

                        if (securityToken != null)
                        {
                            // Renews when under 5 minutes remain by UTC; an exception from
                            // Authenticate goes to the catch at the end of the method and the
                            // report below is not written.
                            if ((securityToken.ValidTo - DateTime.UtcNow).TotalMinutes < 5)
                            {
                                WriteLog(EventLogEntryType.Information, "ShowUserServiceTokenInfo - Die Laufzeit des Tokens wird verlängert.");
                                ((CrmServiceClient)serviceProxy).OrganizationServiceProxy.Authenticate();
                                WriteLog(EventLogEntryType.Information, "ShowUserServiceTokenInfo - Die Laufzeit des Tokens wurde verlängert.");
                            }
                        }

                        if (securityToken != null)
                        {
                            // Strictly greater than 5; the remaining minutes are printed
                            // unrounded, as a full double value.
                            if ((securityToken.ValidTo - DateTime.UtcNow).TotalMinutes > 5)
                            {
                                sb.AppendLine("ShowUserServiceTokenInfo - Der Token ist noch " + (securityToken.ValidTo - DateTime.UtcNow).TotalMinutes.ToString() + " Minuten gültig");
                            }
                        }

                        WriteLog(EventLogEntryType.Information, sb.ToString(), 4);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "ShowUserServiceTokenInfo - SecurityTokenResponse" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Hilfsmethode zur Initialisierung eines OrganizationServiceProxy oder CrmServiceClients
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public IOrganizationService GetUserService(Guid userId)
        {
            // Returns null without logging when userId is Guid.Empty. Otherwise it builds a
            // service impersonating userId and checks it with WhoAmI before returning it.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("GetUserService - userId: " + userId + " - crmType: " + _crmType);

            if (userId != Guid.Empty)
            {
                try
                {
                    IOrganizationService userService = null;

                    // Any type other than "ConnectionString" uses the SOAP proxy, but only when a
                    // service URI is configured; otherwise it falls back to the connection string.
                    // If both are missing, userService stays null and null is returned after
                    // logging.
                    if (_crmType != "ConnectionString" && _serviceUri != null)
                    {
                        ClientCredentials credentials = new ClientCredentials();

                        // If either the user name or the password is missing, the process's
                        // Windows default network credentials are used instead of both configured
                        // values.
                        if (string.IsNullOrEmpty(_username) || string.IsNullOrEmpty(_password))
                        {
                            credentials.Windows.ClientCredential = System.Net.CredentialCache.DefaultNetworkCredentials;
                        }
                        else
                        {
                            credentials.UserName.UserName = _username;
                            credentials.UserName.Password = _password;
                        }

                        // ServicePointManager.SecurityProtocol is process-wide, so setting it to
                        // Tls12 alone also applies to every other connection the process opens
                        // afterwards.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        // The proxy is created with null home realm and null device credentials;
                        // setting CallerId makes every request run as that CRM user under the
                        // configured login.
                        userService = new OrganizationServiceProxy(_serviceUri, null, credentials, null) { CallerId = userId };
                    }
                    else if (!string.IsNullOrEmpty(_connectionString))
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        // The CrmServiceClient connects inside its constructor using the stored
                        // connection string; CallerId impersonates the user as in the proxy
                        // branch.
                        userService = new CrmServiceClient(_connectionString) { CallerId = userId };
                    }

                    if (userService != null)
                    {
                        // WhoAmI is a cheap round trip that proves the connection and
                        // impersonation work before the service is handed out; a failure here ends
                        // in a catch and null is returned.
                        WhoAmIRequest request = new WhoAmIRequest();
                        WhoAmIResponse response = (WhoAmIResponse)userService.Execute(request);

                        if (response != null)
                        {
                            sb.AppendLine("GetUserService - WhoAmIRequest erfolgreich - OrgId: " + response.OrganizationId.ToString());
                        }
                    }

                    // The log is written even when no service could be built, so a null result
                    // still leaves the "userId - crmType" line in the log.
                    WriteLog(EventLogEntryType.Information, sb.ToString());

                    return userService;
                }
                catch (WebException ex)
                {
                    // A WebException is logged with its status and then falls through to the final
                    // return, so the caller also gets null in this case.
                    WriteLog(EventLogEntryType.Error, "GetUserService - WebException" + Environment.NewLine + ex.Message + Environment.NewLine + "Status: " + ex.Status.ToString());
                }
                catch (Exception ex)
                {
                    WriteLog(EventLogEntryType.Error, "GetUserService - Exception: " + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);

                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Liest einen Konfigurationsdatensatz und gibt Text zurueck
        /// </summary>
        /// <param name="name"></param>
        /// <param name="changed"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        private string GetConfigData(string name, out bool changed, out bool error)
        {
            // Returns the donau_value_str text of the matching configuration record, or an empty
            // string. error is true only when the query threw. changed starts true and is cleared
            // by a record that lacks the value or by an error. With no matching records, value
            // stays empty while changed stays true.
            string value = string.Empty;
            changed = true;
            error = false;

            // Fixed lower bound for the modifiedon filter; since its Kind is unspecified,
            // ToUniversalTime treats it as local time before formatting.
            DateTime modifiedon = new DateTime(1990, 1, 1);

            StringBuilder sbFetchXml = new StringBuilder();
            sbFetchXml.Append("<fetch mapping='logical' version='1.0' >");
            sbFetchXml.Append("<entity name='donau_configuration'>");
            sbFetchXml.Append("<filter type='and'>");
            // The query is restricted to one fixed application option value besides the name.
            sbFetchXml.Append("<condition value='946410002' attribute='donau_application_opt' operator='eq' />");
            // The name is XML-escaped so quotes, ampersands or angle brackets in it cannot break
            // the FetchXML attribute value.
            sbFetchXml.Append("<condition value='" + System.Security.SecurityElement.Escape(name) + "' attribute='donau_name' operator='eq' />");
            sbFetchXml.Append("<condition value='" + modifiedon.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "' attribute='modifiedon' operator='ge' />");
            sbFetchXml.Append("</filter>");
            sbFetchXml.Append("<attribute name='donau_value_str' />");
            sbFetchXml.Append("</entity></fetch>");

            try
            {
                QueryBase fetchReadConfigurationDataRequest = new Microsoft.Xrm.Sdk.Query.FetchExpression(sbFetchXml.ToString());

                EntityCollection receivedData = organizationService.RetrieveMultiple(fetchReadConfigurationDataRequest);

                if (receivedData != null)
                {
                    WriteLog(EventLogEntryType.Information, "GetConfigData - Anzahl der Konfigurationsdatensätze: " + receivedData.Entities.Count.ToString() + " - Name: " + name, 5);

                    // When several records match, each one that has the value overwrites the
                    // previous, so the last one in the result order wins.
                    foreach (Entity entity in receivedData.Entities)
                    {
                        if (entity.Attributes.Contains("donau_value_str"))
                        {
                            value = entity.Attributes["donau_value_str"].ToString();
                            WriteLog(EventLogEntryType.Information, "GetConfigData - Telefonfelder für eingehenden Anrufe gelesen - Id: " + entity.Id.ToString() + " - Name: " + name, 5);
                        }
                        else
                        {
                            WriteLog(EventLogEntryType.Information, "GetConfigData - donau_value_str ist nicht verfügbar - Id: " + entity.Id.ToString() + " - Name: " + name, 4);

                            // A record without donau_value_str marks the value as unchanged but
                            // does not reset a value already read from an earlier record.
                            changed = false;
                        }
                    }
                }

                // Logged on every run that did not throw, including when no record matched.
                WriteLog(EventLogEntryType.Information, "GetConfigData - Crm Webservice erfolgreich benutzt - " + name + " ausgelesen", 4);
            }
            catch (FaultException e)
            {
                // FaultException is caught separately to add the inner exception's message and
                // type, which the generic handler below does not report.
                string message = "GetConfigData - FaultException - " + name + " auslesen" + Environment.NewLine + e.Message + Environment.NewLine;

                if (e.InnerException != null)
                {
                    message = message + "InnerException: " + e.InnerException.Message + Environment.NewLine + "InnerExceptionType: " + e.InnerException.GetType().Name;
                }

                WriteLog(EventLogEntryType.Error, message);

                changed = false;
                error = true;
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "GetConfigData - Exception - " + name + " auslesen" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);

                changed = false;
                error = true;
            }

            return value;
        }

        /// <summary>
        /// Debug: Löscht Testdaten in einer Entität
        /// </summary>
        /// <param name="entity"></param>
        public void DeleteTestdaten(string entity)
        {
            // Only account, contact and lead are handled; any other entity name returns before a
            // query is sent. The entity name is placed into the FetchXML unchanged and also builds
            // the primary key attribute name, e.g. "account" + "id" = "accountid".
            StringBuilder sbFetchXml = new StringBuilder();
            sbFetchXml.Append("<fetch mapping='logical' version='1.0' >");
            sbFetchXml.Append("<entity name='" + entity + "'>");
            sbFetchXml.Append("<filter type='and'>");

            switch (entity)
            {
                case "account":
                    // In a LIKE pattern the bracketed underscore is literal, so this matches names
                    // starting with "Test_" such as "Test_123" but not "Tester".
                    sbFetchXml.Append("<condition value='Test[_]%' attribute='name' operator='like' />");
                    break;
                case "contact":
                    sbFetchXml.Append("<condition value='Test[_]%' attribute='lastname' operator='like' />");
                    break;
                case "lead":
                    sbFetchXml.Append("<condition value='Test[_]%' attribute='lastname' operator='like' />");
                    break;
                default:
                    return;
            }

            sbFetchXml.Append("</filter>");
            sbFetchXml.Append("<attribute name='" + entity + "id' />");
            sbFetchXml.Append("</entity></fetch>");

            QueryBase fetchReadTestData = new Microsoft.Xrm.Sdk.Query.FetchExpression(sbFetchXml.ToString());

            EntityCollection receivedData = null;

            // A failed query is logged and leaves receivedData null, which ends the method at the
            // next check before anything is deleted.
            try
            {
                receivedData = organizationService.RetrieveMultiple(fetchReadTestData);

                WriteLog(EventLogEntryType.Information, "DeleteTestdaten - Anzahl: " + receivedData.Entities.Count.ToString());
            }
            catch (SoapException se)
            {
                WriteLog(EventLogEntryType.Error, "DeleteTestdaten - SoapException" + Environment.NewLine + se.Detail.InnerText + Environment.NewLine);
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "DeleteTestdaten - Exception" + Environment.NewLine + ex.Message + Environment.NewLine);
            }

            if (receivedData == null)
            {
                return;
            }

            // A single DeleteRequest is reused; only its Target is replaced on each iteration
            // before it is executed.
            Microsoft.Xrm.Sdk.Messages.DeleteRequest deleteRequest = new Microsoft.Xrm.Sdk.Messages.DeleteRequest();

            // WriteLogEventTrigger is called with the "testdaten" tag for the start message and
            // the progress messages.
            WriteLogEventTrigger(receivedData.Entities.Count.ToString() + " Datensätze werden gelöscht - " + entity, null, "testdaten");

            int deleteCounter = 0;

            foreach (Entity data in receivedData.Entities)
            {
                // Records lacking the primary key attribute are skipped and do not count toward
                // deleteCounter.
                if (data.Attributes.Contains(entity + "id"))
                {
                    Guid guid = new Guid(data.Attributes[entity + "id"].ToString());

                    EntityReference entityReference = new EntityReference(entity, guid);

                    deleteRequest.Target = entityReference;

                    // Deletes run one at a time with no try, so the first failing delete throws
                    // out of the method and leaves the remaining records in place.
                    organizationService.Execute(deleteRequest);

                    deleteCounter++;

                    // Progress every 100 deletions: with 250 records messages appear at 100 and
                    // 200, and no closing message reports the final 250.
                    if ((deleteCounter % 100) == 0)
                    {
                        WriteLogEventTrigger(entity + " - " + deleteCounter.ToString() + " gelöscht", null, "testdaten");
                    }
                }
            }
        }

        /// <summary>
        /// Debug: Löscht Testdaten in tapiinterface
        /// </summary>
        public void DeleteTestlines()
        {
            // Deletes donau_tapiinterface records with config type 4 whose name matches the
            // "Testline_" pattern, using the shared organizationService; query errors are logged
            // and end the method without deleting.
            StringBuilder sbFetchXml = new StringBuilder();
            sbFetchXml.Append("<fetch mapping='logical' version='1.0' >");
            sbFetchXml.Append("<entity name='donau_tapiinterface'>");
            sbFetchXml.Append("<filter type='and'>");
            sbFetchXml.Append("<condition value='4' attribute='donau_configtype' operator='eq' />");
            sbFetchXml.Append("<condition value='Testline_%' attribute='donau_name' operator='like' />");

            sbFetchXml.Append("</filter>");
            // Name and tapiline are requested in the query, but only the record id is read from
            // the results below.
            sbFetchXml.Append("<attribute name='donau_tapiinterfaceid' />");
            sbFetchXml.Append("<attribute name='donau_name' />");
            sbFetchXml.Append("<attribute name='donau_tapiline' />");
            sbFetchXml.Append("</entity></fetch>");

            QueryBase fetchReadTestData = new Microsoft.Xrm.Sdk.Query.FetchExpression(sbFetchXml.ToString());

            EntityCollection receivedData = null;

            try
            {
                receivedData = organizationService.RetrieveMultiple(fetchReadTestData);

                WriteLog(EventLogEntryType.Information, "DeleteTestlines - Anzahl: " + receivedData.Entities.Count.ToString());
            }
            catch (SoapException se)
            {
                WriteLog(EventLogEntryType.Error, "DeleteTestlines - SoapException" + Environment.NewLine + se.Detail.InnerText + Environment.NewLine);
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "DeleteTestlines - Exception" + Environment.NewLine + ex.Message + Environment.NewLine);
            }

            if (receivedData == null)
            {
                return;
            }

            // Unlike DeleteTestdaten, this loop logs no count or progress and uses the Delete
            // shortcut; an exception from any delete ends the loop.
            foreach (Entity data in receivedData.Entities)
            {
                if (data.Attributes.Contains("donau_tapiinterfaceid"))
                {
                    Guid guid = new Guid(data.Attributes["donau_tapiinterfaceid"].ToString());

                    organizationService.Delete("donau_tapiinterface", guid);
                }
            }
        }
    }
}
