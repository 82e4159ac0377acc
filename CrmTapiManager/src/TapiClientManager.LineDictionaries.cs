/*
 * Keeps the shared line collections of TapiClientManager in step and asks the CRM organization
 * service about interface and configuration records. ConnectorLines and TapiLines are used by
 * several threads, so every method here that reads or changes one of them first takes a Monitor
 * lock on that collection object and releases it before returning. RemoveLineTapiConnector drops a
 * line from ConnectorLines under its lock, then releases the lock and sends a tapilineerror action
 * to the user's incall socket. UpdateLineTapiInterface replaces an existing TapiLines entry and
 * returns a text of its clients and calls. The query methods build FetchXML or metadata requests,
 * run them through organizationService and log any exception through WriteLog. They turn each
 * outcome into a bool, and some also set an error flag so a failed query can be told apart from an
 * empty result.
 */
using Torvarix.SysTools;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Web.Services.Protocols;
using System.Threading;
using System.Text;

namespace CrmTapiManager
{
    public partial class TapiClientManager
    {
        #region Verbindungswesen

        /// <summary>
        /// entfernt eine Tapiline aus den ConnectorLines
        /// </summary>
        /// <param name="tapiActionObject"></param>
        /// <returns></returns>
        public bool RemoveLineTapiConnector(TapiAction tapiActionObject)
        {
            // sperren des Objektes, weil mehrere Threads gleichzeitig auf die
            // Collection schreiben könnten
            Monitor.Enter(ConnectorLines);

            // Every path through the second try block, including its catch, assigns result, so it
            // always holds a value at the return.
            bool result;

            // This block only logs the remote endpoint of the line's connector socket; any failure
            // in it is logged or ignored and never stops the removal below.
            try
            {
                // The endpoint is read only when the lookup reports success and the entry actually
                // holds a socket.
                if (GetConnectorLineInfo(tapiActionObject.CurrLinename, "RemoveLineTapiConnector", out ConnectorLineDaten connectorInfo)
                    && connectorInfo.ConnectorSocket != null)
                {
                    // RemoteEndPoint throws ObjectDisposedException on a socket that has already
                    // been closed; the first catch below swallows that case on purpose.
                    string remoteEndpoint = connectorInfo.ConnectorSocket.RemoteEndPoint.ToString();
                    WriteLog(EventLogEntryType.Information,
                        "RemoveLineTapiConnector - GetConnectorLineInfo - Tapiline: " + tapiActionObject.CurrLinename +
                        " - remoteEndpoint: " + remoteEndpoint, 4);
                }
            }
            catch (ObjectDisposedException)
            {
                // wird nicht gebraucht
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error,
                    "RemoveLineTapiConnector - connectorSockets - Exception" + Environment.NewLine +
                    ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }
            
            // Still inside the ConnectorLines lock, so no other thread can add or remove entries
            // between the key check, the removal and the listing of the keys that remain.
            try
            {
                // result becomes true only when an entry was actually removed; a second call for
                // the same line name finds no key and returns false.
                if (ConnectorLines.ContainsKey(tapiActionObject.CurrLinename))
                {
                    ConnectorLines.Remove(tapiActionObject.CurrLinename);

                    WriteLog(EventLogEntryType.Information, "RemoveLineTapiConnector - Tapiline: " + tapiActionObject.CurrLinename + " entfernt");
                    result = true;
                }
                else
                {
                    result = false;
                }

                // Log alle Tapilinenames, die mit dem jetzigen Aufruf von
                // RemoveLineTapiConnector() noch über die ConnectorLines bekannt sind
                if (ConnectorLines.Count > 0)
                {
                    // One line per remaining key; for example, after removing B from the keys A, B
                    // and C, the text lists A and C. When nothing remains, nothing is logged.
                    StringBuilder sb = new StringBuilder();

                    foreach (var key in ConnectorLines.Keys)
                    {
                        sb.AppendLine(key);
                    }

                    WriteLog(EventLogEntryType.Information,
                        "RemoveLineTapiConnector - Alle angemeldeten Tapilines" + Environment.NewLine + sb?.ToString(), 4);
                    // The same list of remaining lines also goes to WriteLogEventTrigger under the
                    // category "general".
                    WriteLogEventTrigger("Alle angemeldeten Tapilines" + Environment.NewLine + sb?.ToString(), string.Empty, "general");
                }
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error,
                    "RemoveLineTapiConnector" + Environment.NewLine +
                    ex.Message + Environment.NewLine);
                // Any exception during removal or logging makes the method report false, even if
                // Remove had already succeeded.
                result = false;
            }

            // The lock is released before the network send below, so sending on the incall socket
            // runs without holding ConnectorLines.
            Monitor.Exit(ConnectorLines);

            // The incall socket is looked up by line name and user id; the client is notified only
            // when a socket is found and is not null.
            if (GetIncallSocket(tapiActionObject.CurrLinename, tapiActionObject.UserId, out Socket incallSocket)
                && incallSocket != null)
            {
                // The action is re-typed to tapilineerror before relaying, so the client receives
                // a line-error notice for this line rather than the original action type.
                tapiActionObject.Type = TapiActionType.tapilineerror;
                try
                {
                    RelayTapiAction(tapiActionObject, incallSocket);
                    WriteLog(EventLogEntryType.Information,
                        "RemoveLineTapiConnector" + Environment.NewLine + "tapilineerror gesendet" + Environment.NewLine, 6);
                }
                catch (SocketException ex)
                {
                    // A connection reset by the peer is not logged as an error; all other socket
                    // error codes are.
                    if (ex.ErrorCode != (int)SocketError.ConnectionReset)
                        WriteLog(EventLogEntryType.Error,
                            "RemoveLineTapiConnector - SocketException" + Environment.NewLine +
                            ex.Message + Environment.NewLine + "ErrorCode: " + ex.ErrorCode);
                }
                catch (ObjectDisposedException)
                {
                    // wird nicht gebraucht
                }
                catch (Exception ex)
                {
                    WriteLog(EventLogEntryType.Error,
                        "RemoveLineTapiConnector - Send" + Environment.NewLine +
                        ex.Message + Environment.NewLine + "ExceptionType: " +
                        ex.GetType().Name + Environment.NewLine);
                }
            }

            // The return value reflects only the removal from ConnectorLines, not whether the
            // tapilineerror notice reached the client.
            return result;
        }

        #endregion Verbindungswesen

        #region Dictionary-Methoden

        // Tapiline aus dem TapiLines-Dictionary entfernen
        public void RemoveAllLines()
        {
            // sperren des Objektes, weil mehrere TCP-Verbindungen die Collection in diesem Thread ändern könnten
            Monitor.Enter(TapiLines);

            // Clears every entry of TapiLines under its lock, which drops all clients and calls
            // held for all lines at once.
            try
            {
                WriteLog(EventLogEntryType.Information, "RemoveAllLines - TapiLines.Clear");
                TapiLines.Clear();
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "RemoveAllLines" + Environment.NewLine +
                    ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }

            Monitor.Exit(TapiLines);
        }

        /// <summary>
        /// Logs one line per client of every TapiLines entry, saying whether its incall socket is
        /// connected or null; the lock keeps the enumeration from failing when another thread
        /// changes the dictionary.
        /// </summary>
        public void ShowAllIncallSocketInfo(string source)
        {
            // sperren des Objektes, weil mehrere TCP-Verbindungen die Collection in diesem Thread ändern könnten
            Monitor.Enter(TapiLines);

            // The source text heads the log entry so the place that asked for the dump can be
            // recognised.
            StringBuilder stringBuilder = new StringBuilder("ShowAllIncallSocketInfo - " + source + Environment.NewLine);
            foreach (KeyValuePair<string, LineDaten> lineDaten in TapiLines)
            {
                // A line with no clients adds nothing to the text.
                foreach (ClientKey clientKey in lineDaten.Value.Clients)
                {
                    // Socket.Connected reports the state as of the last I/O operation, so a peer
                    // that has gone away may still show True here.
                    if (clientKey.incallSocket != null)
                        stringBuilder.AppendLine(
                            "Incall-Socket von Tapiline " + lineDaten.Key + 
                            " - Connected: " +
                            clientKey.incallSocket.Connected);
                    else
                        stringBuilder.AppendLine(
                            "Incall-Socket von Tapiline " + lineDaten.Key + 
                            " ist null");
                }
            }

            WriteLog(EventLogEntryType.Information, stringBuilder.ToString(), 5);

            Monitor.Exit(TapiLines);
        }

        /// <summary>
        /// Same dump as ShowAllIncallSocketInfo, but for one LineDaten only and without taking a
        /// lock; the name comes from each client's Tapiline field rather than a dictionary key, so
        /// the caller must keep lineInfo from changing during the call.
        /// </summary>
        public void ShowIncallSocketInfo(LineDaten lineInfo, string source)
        {
            StringBuilder stringBuilder = new StringBuilder("ShowIncallSocketInfo - " + source + Environment.NewLine);

            foreach (ClientKey clientKey in lineInfo.Clients)
            {
                if (clientKey.incallSocket != null)
                    stringBuilder.AppendLine("Incall-Socket von Tapiline " + clientKey.Tapiline + " - Connected: " + clientKey.incallSocket.Connected);
                else
                    stringBuilder.AppendLine("Incall-Socket von Tapiline " + clientKey.Tapiline + " ist null");
            }
            
            WriteLog(EventLogEntryType.Information, stringBuilder.ToString(), 5);
        }

        // Den Clientsocket für die neuen Anrufe aus der Struktur holen
        private Socket GetIncallSocket(string tapiline, Guid userId)
        {
            // sperren des Objektes, weil mehrere Threads gleichzeitig auf die Collection schreiben könnten
            Monitor.Enter(TapiLines);

            // der Incallsocket wird abhängig von 
            // der Tapiline und der UserID herausgesucht
            Socket incallSocket = null;
            // An unknown line name leaves incallSocket null, and that null is returned.
            if (TapiLines.ContainsKey(tapiline))
            {
                LineDaten lineInfo = TapiLines[tapiline];
                // The client list is scanned in order; if several clients share the same user id,
                // the first match wins.
                for (int i = 0; i < lineInfo.Clients.Count; i++)
                {
                    if (lineInfo.Clients[i].UserID == userId)
                    {
                        // The stored socket may itself be null, so a found client can still yield
                        // null.
                        incallSocket = lineInfo.Clients[i].incallSocket;
                        break;
                    }
                }
            }

            // The lock is released before the return, and the socket is handed back without being
            // checked for an open connection.
            Monitor.Exit(TapiLines);

            return incallSocket;
        }

        // Das Dictionary mit den Tapilines besitzt eine Liste mit den Clients.
        // Die Anrufe der einzelnen Telefone werden in einem eigenen Dictionary gespeichert,
        // das in die die Telefoninfos aufgenommen wird.
        // lineInfo = the information of the line to be updated
        // info = text for log
        // result = <string> text information of the changed dataset
        public string UpdateLineTapiInterface(string linename, LineDaten lineInfo, string info)
        {
            // result stays empty unless the line exists and its log text has been built.
            string result = string.Empty;
            // lockTaken tells the catch block whether the lock is held, so it releases the lock
            // only when Monitor.Enter has actually succeeded.
            bool lockTaken = false;

            try
            {
                // sperren des Objektes, weil mehrere TCP-Verbindungen die Collection in diesem Thread ändern könnten
                Monitor.Enter(TapiLines);
                lockTaken = true;

                StringBuilder sb = new StringBuilder();

                // die vorhandene Leitungsinformation im Dictionary wird aktualisiert;
                // den neuen Anruf in das Dictionary aufnehmen
                if (TapiLines.ContainsKey(linename))
                {
                    // The whole entry is replaced by the passed object; a line name that is not
                    // yet in TapiLines is never added here, only warned about below.
                    TapiLines[linename] = lineInfo;

                    sb.AppendLine("UpdateLineTapiInterface - Linename: " + linename + " - Anzahl der Tapi-Benutzer für diese Tapiline: " +
                                  lineInfo.Clients.Count);

                    // Only clients whose Tapiline differs from linename are listed; for example,
                    // with line A holding clients of A and B, only B appears.
                    foreach (ClientKey client in lineInfo.Clients)
                    {
                        if (client.Tapiline != linename)
                            sb.AppendLine("UpdateLineTapiInterface - Tapiline: " + client.Tapiline);
                    }

                    // Calls may be null, in which case no call count or call list is written.
                    if (lineInfo.Calls != null)
                    {
                        sb.AppendLine("UpdateLineTapiInterface - Anzahl der Calls auf dieser Tapiline: " +
                                      lineInfo.Calls.Count);

                        if (lineInfo.Calls.Count > 0)
                        {
                            // Each call is listed by its key, with its ProtokollId added only when
                            // that id has been set.
                            foreach (TapiCall tapiCall in lineInfo.Calls.Values)
                            {
                                if (tapiCall.ProtokollId != Guid.Empty)
                                    sb.AppendLine("UpdateLineTapiInterface - CallIdentity: " + tapiCall.tapiCallKey +
                                                  " - ProtokollId: " + tapiCall.ProtokollId);
                                else
                                    sb.AppendLine("UpdateLineTapiInterface - CallIdentity: " + tapiCall.tapiCallKey);
                            }
                        }
                    }

                    if (!String.IsNullOrEmpty(info))
                        sb.AppendLine("UpdateLineTapiInterface - " + info);

                    WriteLog(EventLogEntryType.Information, sb.ToString(), 3);

                    // The returned text is exactly what was logged, so a caller can reuse it
                    // without building it again.
                    result = sb.ToString();
                }
                else
                {
                    WriteLog(EventLogEntryType.Warning, "UpdateLineTapiInterface - Die Tapiline " + linename + " ist im Dictionary nicht enthalten");
                }

                // The lock is released and the flag cleared before returning, so an exception
                // after this point cannot make the catch block exit the lock a second time.
                Monitor.Exit(TapiLines);
                lockTaken = false;

                return result;

            }
            catch (Exception ex)
            {
                if (lockTaken)
                    Monitor.Exit(TapiLines);

                WriteLog(EventLogEntryType.Error, "UpdateLineTapiInterface - Exception: " +
                    ex.Message + Environment.NewLine + " - ExceptionType: " +
                    ex.GetType().Name + Environment.NewLine + "Linename: " + linename);
                // After an exception, the caller gets whatever result held at that moment, which
                // is empty unless the failure came after the text was built.
                return result;
            }
        }


        #endregion

        #region Abfragen in CRM-Datenbank

        // Prüfung, ob der Suchname gesetzt ist.
        private bool IsConfigDataSet(string name, out bool error)
        {
            // error stays false on success and when the service is missing; only a thrown
            // exception sets it.
            error = false;

            // wenn das Attribut donau_tapiline in der FetchXML abgefragt wird, gibt es eine CRM-Exception
            string fetchXml = "<fetch mapping='logical' version='1.0'>" +
                              "<entity name='donau_configuration'>" +
                              "<attribute name='donau_name' />" +
                              "<filter>" +
                              "<condition attribute='donau_name' operator='like' value='" + SecurityElement.Escape(name) + "' />" +
                              "</filter>" +
                              "</entity></fetch>";

            // The name is passed through SecurityElement.Escape so quotes or angle brackets cannot
            // break the FetchXML attribute; because the operator is like, % or _ in the name still
            // act as wildcards.
            EntityCollection dataCollection;
            try
            {
                // With no service the method returns false and leaves error false, the same
                // outcome as a query that finds nothing.
                if (organizationService != null)
                {
                    QueryBase queryBase = new FetchExpression(fetchXml); ;
                    dataCollection = organizationService.RetrieveMultiple(queryBase);
                }
                else
                {
                    WriteLog(EventLogEntryType.Warning, "isConfigDataSet - CrmService ist null - " + name + " auslesen");
                    return false;
                }
            }
            catch (FaultException ex)
            {
                string logText =
                    "IsConfigDataSet - FaultException - " + name + Environment.NewLine +
                    ex.Message + Environment.NewLine;

                // The inner exception is appended when present, since a FaultException's own
                // message may not say what failed underneath.
                if (ex.InnerException != null)
                {
                    logText = logText + "InnerException: " + ex.InnerException.Message + Environment.NewLine +
                              "InnerExceptionType: " + ex.InnerException.GetType().Name;
                }

                WriteLog(EventLogEntryType.Error, logText);

                // Every catch sets error and returns false, so callers must check error to tell a
                // failed query from a missing record.
                error = true;
                return false;
            }
            catch (SoapException ex)
            {
                WriteLog(EventLogEntryType.Error,
                    "isConfigDataSet - SoapException - " + name + Environment.NewLine +
                    ex.Message + Environment.NewLine + "Detail: " + ex.Detail.InnerXml);

                error = true;
                return false;
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error,
                    "isConfigDataSet - Exception - " + name + Environment.NewLine +
                    ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);

                error = true;
                return false;
            }

            // true as soon as at least one configuration record matches the name; the number of
            // matches is not reported.
            if (dataCollection != null && dataCollection.Entities.Count > 0)
            {
                return true;
            }

            return false;
        }

        // Prüfung, ob der Tapilinename als UserDataSet geführt wird
        private bool isUserDataSet(string tapiline)
        {

            // wenn das Attribut donau_tapiline in der FetchXML abgefragt wird, gibt es eine CRM-Exception
            string fetchXml = "<fetch mapping='logical' version='1.0' >" +
                              "<entity name='donau_tapiinterface'>" +
                              "<filter type='and' >" +
                              "<condition value='4' attribute='donau_configtype' operator='like' />" +
                              "<condition value='" + SecurityElement.Escape(tapiline) + "' attribute='donau_tapiline' operator='eq' />" +
                              "</filter></entity></fetch>";

            // The query asks for TapiInterface records of config type 4 whose line attribute
            // equals the escaped line name exactly.
            EntityCollection dataCollection;
            try
            {

                QueryBase queryBase = new FetchExpression(fetchXml);
                // organizationService is not checked for null here; a missing service throws,
                // lands in the general catch and yields true.
                dataCollection = organizationService.RetrieveMultiple(queryBase);
            }
            catch (MessageSecurityException ex)
            {
                string logText = ex.Message;
                if (ex.InnerException != null
                    && !String.IsNullOrEmpty(ex.InnerException.Message))
                    logText = logText + Environment.NewLine + ex.InnerException.Message;

                WriteLog(EventLogEntryType.Error, "isUserDataSet - MessageSecurityException" +
                    Environment.NewLine + logText + Environment.NewLine + "Tapiline: " + tapiline);

                // Every failure returns true, the same value as a found record, so a failed query
                // cannot be told apart from an existing one.
                return true;
            }

            catch (SoapException ex)
            {
                WriteLog(EventLogEntryType.Error, "isUserDataSet - SoapException" +
                    Environment.NewLine + ex.Message + Environment.NewLine + "Detail: " + ex.Detail.InnerXml +
                    Environment.NewLine + "Tapiline: " + tapiline);

                return true;
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "isUserDataSet - Exception" +
                    Environment.NewLine + ex.Message + Environment.NewLine +
                    "ExceptionType: " + ex.GetType().Name + Environment.NewLine + "Tapiline: " + tapiline);

                return true;
            }

            // false only when the query succeeded and returned no matching record.
            if (dataCollection != null && dataCollection.Entities.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Queries TapiInterface records of the given config type and reports the match count and
        /// the first record's id. A failed query returns true with error set, count 0 and an empty
        /// id. Found records return true with count set, and an empty result returns false.
        /// </summary>
        public bool IsDataSet(int configType, out int count, out Guid dataSetId, out bool error)
        {
            // The out values are set before the query so every return path, including each catch,
            // leaves defined values.
            count = 0;
            dataSetId = Guid.Empty;
            error = false;

            // wenn das Attribut donau_tapiline in der FetchXML abgefragt wird, gibt es eine CRM-Exception
            string fetchXml = "<fetch mapping='logical' version='1.0' >" +
                              "<entity name='donau_tapiinterface'>" +
                              "<filter type='and' >" +
                              "<condition value='" + configType +
                              "' attribute='donau_configtype' operator='like' />" +
                              "</filter>" +
                              "</entity>" +
                              "</fetch>";

            EntityCollection dataCollection;
            try
            {
                QueryBase queryBase = new FetchExpression(fetchXml);
                dataCollection = organizationService.RetrieveMultiple(queryBase);
                // count is set right after the query, so it holds the number of matches even
                // though only the first record's id is returned.
                count = dataCollection.Entities.Count;
            }
            catch (SoapException ex)
            {
                WriteLog(EventLogEntryType.Error, "isDataSet - SoapException" +
                    Environment.NewLine + ex.Detail.InnerXml +
                    Environment.NewLine + ex.Message + Environment.NewLine);

                error = true;

                // Each catch returns true with error set; callers must read error before treating
                // true as "record exists".
                return true;
            }
            catch (WebException ex)
            {
                WriteLog(EventLogEntryType.Error, "isDataSet - WebException" +
                    Environment.NewLine + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace +
                    Environment.NewLine + fetchXml + Environment.NewLine);

                error = true;

                return true;
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "isDataSet - Exception" +
                    Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " +
                    ex.GetType().Name + Environment.NewLine);

                error = true;

                return true;
            }

            if (dataCollection != null && dataCollection.Entities.Count > 0)
            {
                // The first returned record supplies the id; for example, with three matches count
                // is 3 and dataSetId is the id of whichever record the service returned first.
                if (dataCollection.Entities[0].Contains("donau_tapiinterfaceid"))
                {
                    // The attribute value is turned into a Guid via its string form; a record
                    // without that attribute leaves dataSetId empty while still returning true.
                    dataSetId = new Guid(dataCollection.Entities[0].Attributes["donau_tapiinterfaceid"].ToString());
                }

                return true;
            }

            if (dataCollection != null && dataCollection.Entities.Count == 0)
            {
                return false;
            }

            return true;
        }

        // ist die TapiInterface-Entität beim CRM-Server angemeldet?
        public bool IsTapiInterfaceEntityAvailable()
        {
            // Stays false when the service is missing or the metadata request throws.
            bool available = false;

            var entityRequest = new RetrieveEntityRequest
            {
                LogicalName = "donau_tapiinterface"
            };

            try
            {
                // A null service returns false without writing any log entry.
                if (organizationService != null)
                {
                    // Only success matters; the response to the metadata request is discarded, and
                    // a missing entity surfaces as an exception in the catches below.
                    organizationService.Execute(entityRequest);
                    available = true;
                }
            }
            catch (SoapException ex)
            {
                WriteLog(EventLogEntryType.Error, "IsTapiInterfaceEntityAvailable - Die TapiInterface-Entität ist nicht erreichbar - SoapException" + Environment.NewLine +
                    ex.Message + Environment.NewLine);
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "IsTapiInterfaceEntityAvailable - Die TapiInterface-Entität ist nicht erreichbar" + Environment.NewLine +
                    ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }

            return available;
        }

        // ist in CRM die DonauConfig-Entität beim CRM-Server angemeldet bzw. erreichbar
        public bool IsDonauConfigEntityAvailable(string quelle)
        {
            // Set to true only when a RetrieveEntityRequest for the configuration entity returns a
            // non-null response.
            bool available = false;

            // The same metadata request is sent in each branch below, after any authentication
            // handling.
            RetrieveEntityRequest entity = new RetrieveEntityRequest
            {
                LogicalName = "donau_configuration"
            };

            // The outer catches handle failures from the WhoAmI call, from the IsAuthenticated
            // check and from the request in the authenticated branch; the other branches catch
            // their own errors.
            try {

                // instantiate a WhoAmIRequest object.
                WhoAmIRequest req = new WhoAmIRequest();

                // execute the request
                var response = (WhoAmIResponse)organizationService.Execute(req);

                WriteLog(EventLogEntryType.Information, "IsDonauConfigEntityAvailable - WhoAmIRequest ausgeführt - UserId: " + response.UserId, 5);

                if (organizationService != null)
                {
                    // Only an OrganizationServiceProxy exposes IsAuthenticated and Authenticate;
                    // any other service type goes straight to the request.
                    if (organizationService is Microsoft.Xrm.Sdk.Client.OrganizationServiceProxy)
                    {
                        if (((Microsoft.Xrm.Sdk.Client.OrganizationServiceProxy)organizationService).IsAuthenticated)
                        {
                            WriteLog(EventLogEntryType.Information, "IsDonauConfigEntityAvailable - Erreichbarkeit der Konfigurationsentität testen - Der CRM-System-Service ist authentifiziert", 4);

                            // Failures here are not caught locally, so they reach the outer
                            // catches, which log them with the source text.
                            OrganizationResponse organisationResponse = organizationService.Execute(entity);
                            if (organisationResponse != null)
                            {
                                WriteLog(EventLogEntryType.Information, "IsDonauConfigEntityAvailable - " + quelle +
                                    " - organisationResponse.Results.Count: " + organisationResponse.Results.Count +
                                    " - Name: " + organisationResponse.ResponseName, 5);
                                available = true;
                            }
                        }
                        else
                        {
                            WriteLog(EventLogEntryType.Information, "IsDonauConfigEntityAvailable - Erreichbarkeit der Konfigurationsentität testen - Der CRM-System-Service ist nicht authentifiziert");
                            try
                            {
                                ((Microsoft.Xrm.Sdk.Client.OrganizationServiceProxy)organizationService).Authenticate();

                                WriteLog(EventLogEntryType.Information, "IsDonauConfigEntityAvailable - Service wurde authentifiziert");

                                OrganizationResponse organisationResponse = organizationService.Execute(entity);
                                WriteLog(EventLogEntryType.Information, "IsDonauConfigEntityAvailable - entityRequest auf TorvarixKonfiguration ausgeführt", 5);
                                if (organisationResponse != null)
                                {
                                    WriteLog(EventLogEntryType.Information, "IsDonauConfigEntityAvailable - " + quelle +
                                        " - organisationResponse.Results.Count: " + organisationResponse.Results.Count +
                                        " - Name: " + organisationResponse.ResponseName, 5);
                                    available = true;
                                }
                            }
                            catch (FaultException ex)
                            {
                                WriteLog(EventLogEntryType.Error, "IsDonauConfigEntityAvailable - Versuch den CRM-System-Service zu authentifizieren und die Konfigurationsentität zu erreichen - FaultException" + Environment.NewLine +
                                    ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "Quelle: " + quelle);
                            }
                            catch (NotSupportedException ex)
                            {
                                WriteLog(EventLogEntryType.Error, "IsDonauConfigEntityAvailable - Versuch den CRM-System-Service zu authentifizieren und die Konfigurationsentität zu erreichen - NotSupportedException" + Environment.NewLine +
                                    ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "Quelle: " + quelle);
                            }
                            catch (Exception ex)
                            {
                                WriteLog(EventLogEntryType.Error, "IsDonauConfigEntityAvailable - Versuch den CRM-System-Service zu authentifizieren und die Konfigurationsentität zu erreichen" + Environment.NewLine +
                                    ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + "Quelle: " + quelle);
                            }
                        }
                    }
                    else
                    {

                        // For a service that is not a proxy, the request is sent without any
                        // authentication check.
                        try
                        {
                            OrganizationResponse organisationResponse = organizationService.Execute(entity);
                            WriteLog(EventLogEntryType.Information, "IsDonauConfigEntityAvailable - entityRequest auf TorvarixKonfiguration ausgeführt", 5);
                            if (organisationResponse != null)
                            {
                                WriteLog(EventLogEntryType.Information, "IsDonauConfigEntityAvailable - " + quelle +
                                    " - organisationResponse.Results.Count: " + organisationResponse.Results.Count +
                                    " - Name: " + organisationResponse.ResponseName, 5);
                                available = true;
                            }
                        }
                        catch (FaultException ex)
                        {
                            WriteLog(EventLogEntryType.Error, "IsDonauConfigEntityAvailable - Versuch die Konfigurationsentität zu erreichen - FaultException" + Environment.NewLine +
                                ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "Quelle: " + quelle);
                        }
                        catch (NotSupportedException ex)
                        {
                            WriteLog(EventLogEntryType.Error, "IsDonauConfigEntityAvailable - Versuch den die Konfigurationsentität zu erreichen - NotSupportedException" + Environment.NewLine +
                                ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "Quelle: " + quelle);
                        }
                        catch (Exception ex)
                        {
                            WriteLog(EventLogEntryType.Error, "IsDonauConfigEntityAvailable - Versuch die Konfigurationsentität zu erreichen" + Environment.NewLine +
                                ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + "Quelle: " + quelle);
                        }
                    }
                }
            }
            catch (FaultException ex)
            {
                // The log text includes the inner exception only when one exists, and always
                // includes the fault's reason.
                if (ex.InnerException != null)
                {
                    string errMsg = "Die Konfigurationsentität ist nicht erreichbar - FaultException" + Environment.NewLine +
                        ex.Message + Environment.NewLine +
                        "InnerException: " + ex.InnerException.Message + Environment.NewLine +
                        "InnerExceptionType: " + ex.InnerException.GetType().Name + Environment.NewLine +
                        "Reason: " + ex.Reason + Environment.NewLine +
                        "Quelle: " + quelle;
                    WriteLog(EventLogEntryType.Error, "IsDonauConfigEntityAvailable - " + errMsg);
                }
                else
                {
                    string errMsg = "Die Konfigurationsentität ist nicht erreichbar - FaultException" + Environment.NewLine +
                            ex.Message + Environment.NewLine +
                            "Reason: " + ex.Reason + Environment.NewLine +
                            "Quelle: " + quelle;
                    WriteLog(EventLogEntryType.Error, "IsDonauConfigEntityAvailable - " + errMsg);
                }
            }
            catch (MessageSecurityException ex)
            {
                // The log states how long the CRM service has been running since _crmServiceStart,
                // formatted with TimeSpan's "G" format.
                TimeSpan diff = DateTime.Now.Subtract(_crmServiceStart);

                if (ex.InnerException != null)
                {
                    string errMsg = "Die Konfigurationsentität ist nicht erreichbar - MessageSecurityException" + Environment.NewLine +
                    ex.Message + Environment.NewLine +
                    "InnerException: " + ex.InnerException.Message + Environment.NewLine +
                    "InnerExceptionType: " + ex.InnerException.GetType().Name + Environment.NewLine +
                    " - Laufzeit des CRM-Services: " + diff.ToString("G") + Environment.NewLine +
                    "Quelle: " + quelle;

                    // The type name is compared as a string, so only a plain FaultException
                    // matches here; a generic FaultException has a different runtime name and is
                    // not matched.
                    if (ex.InnerException.GetType().Name == "FaultException")
                    {
                        try
                        {
                            // The cast and the Reason lookup are wrapped so that a failure while
                            // reading them cannot replace the original error being logged.
                            errMsg = errMsg + Environment.NewLine + " - FaultException - Reason: " + ((FaultException)ex.InnerException).Reason;
                        }
                        catch (Exception)
                        {

                        }
                    }

                    WriteLog(EventLogEntryType.Error, "IsDonauConfigEntityAvailable - " + errMsg);
                }
                else
                {
                    WriteLog(EventLogEntryType.Error, "IsDonauConfigEntityAvailable - Die Konfigurationsentität ist nicht erreichbar - MessageSecurityException" + Environment.NewLine +
                        ex.Message + Environment.NewLine +
                        " - Laufzeit des CRM-Services: " + diff.ToString("G") + Environment.NewLine +
                        "Quelle: " + quelle);
                }
            }
            catch (NotSupportedException ex)
            {
                TimeSpan diff = DateTime.Now.Subtract(_crmServiceStart);

                WriteLog(EventLogEntryType.Error, "IsDonauConfigEntityAvailable - Die Konfigurationsentität ist nicht erreichbar - NotSupportedException" + Environment.NewLine +
                ex.Message + Environment.NewLine +
                " - Laufzeit des CRM-Services: " + diff.ToString("G") + Environment.NewLine +
                "Quelle: " + quelle);
            }
            catch (SoapException ex)
            {
                WriteLog(EventLogEntryType.Error, "IsDonauConfigEntityAvailable - Die Konfigurationsentität ist nicht erreichbar - SoapException" + Environment.NewLine +
                    ex.Message + Environment.NewLine + "Quelle: " + quelle);
            }
            catch (CommunicationException ex)
            {
                WriteLog(EventLogEntryType.Error, "IsDonauConfigEntityAvailable - Die Konfigurationsentität ist nicht erreichbar - CommunicationException" + Environment.NewLine +
                    ex.Message + Environment.NewLine + "Quelle: " + quelle);
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "IsDonauConfigEntityAvailable - Die Konfigurationsentität ist nicht erreichbar" + Environment.NewLine +
                    ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine +
                    "Quelle: " + quelle);
            }

            // false on every error path; the reason has already been written to the log.
            return available;
        }

        #endregion

        #region neu anlegen

        /// <summary>
        /// legt einen neuen Telefonbenutzerinformation in der IdcrInterface-Entität an
        /// </summary>
        /// <param name="tapiline"></param>
        /// <param name="parent"></param>
        public void NewUserDataSet(string tapiline, Guid parent)
        {
            try
            {
                // A new in-memory TapiInterface entity; nothing reaches the server until Create is
                // called below.
                Entity idcrInterface = new Entity("donau_tapiinterface");

                // die alten Felder
                idcrInterface.Attributes["donau_name"] = tapiline;
                // The line name is stored both as the record name and as the line attribute that
                // isUserDataSet filters on with an exact match.
                idcrInterface.Attributes["donau_tapiline"] = tapiline;
                // Config type 4 is the same value that isUserDataSet queries for, so a record
                // created here is found by that check.
                idcrInterface.Attributes["donau_configtype"] = new OptionSetValue(4);

                try
                {
                    // Assigning null to an attribute clears that field in the created record
                    // rather than omitting it.
                    idcrInterface.Attributes["donau_fuzzysearch"] = null;
                }
                catch (SoapException exs)
                {
                    WriteLog(EventLogEntryType.Information, "NewUserDataSet - neuen Benutzerdatensatz anlegen - donau_fuzzysearch DBNull setzen" + Environment.NewLine +
                        exs.Message + Environment.NewLine + "Details: " + exs.Detail.InnerXml + Environment.NewLine, 6);
                }
                catch (Exception exe)
                {
                    WriteLog(EventLogEntryType.Information, "NewUserDataSet - neuen Benutzerdatensatz anlegen - donau_fuzzysearch DBNull setzen" + Environment.NewLine +
                        exe.Message + Environment.NewLine + "ExceptionType: " + exe.GetType().Name, 6);
                }

                try
                {
                    // The open-phone-call option is set to a fixed option value, and the two
                    // related options are cleared for the new record.
                    idcrInterface.Attributes["donau_openphonecall"] = new OptionSetValue(946410001);
                    idcrInterface.Attributes["donau_openphonecallanddataset"] = null;
                    idcrInterface.Attributes["donau_openphonecallatconnect"] = null;
                }
                catch (Exception exs68)
                {
                    WriteLog(EventLogEntryType.Warning, "Feld - neuer Telefonanruf auf true setzen" + Environment.NewLine +
                        exs68.Message + "ExceptionType: " + exs68.GetType()?.ToString());
                }

                // bei den Childs muß der Parent bekannt sein
                if (parent != Guid.Empty)
                    idcrInterface.Attributes["donau_parentid"] = new EntityReference("donau_tapiinterface", parent);


                try
                {
                    // When the service is missing, nothing is created and nothing is logged.
                    if (organizationService != null)
                    {
                        // Create returns the id of the new record; the method itself returns
                        // nothing, so callers cannot read that id.
                        var result = organizationService.Create(idcrInterface);

                        WriteLog(EventLogEntryType.Information,
                            "neuen Benutzerdatensatz in der Entität TapiInterface angelegt" + Environment.NewLine +
                            "Tapiline: " + tapiline + Environment.NewLine);

                    }
                }
                catch (Exception ex)
                {
                    // A failed create is logged but not rethrown, so the caller cannot tell from
                    // this method whether the record exists.
                    WriteLog(EventLogEntryType.Error,
                        "neuen Benutzerdatensatz in der Entität TapiInterface anlegen" + Environment.NewLine +
                        ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                }
            
            }
            catch (SoapException exss)
            {
                // Errors outside the inner try blocks end up in these outer catches, which only
                // log them.
                WriteLog(EventLogEntryType.Error, "NewTapiInterfaceUserDataSet - SoapException" + Environment.NewLine +
                    exss.Message + Environment.NewLine + "Details: " + exss.Detail.InnerXml);
            }
            catch (Exception exe)
            {
                WriteLog(EventLogEntryType.Error, "NewTapiInterfaceUserDataSet" + Environment.NewLine + "ExceptionType: " +
                    exe.GetType().Name + Environment.NewLine + exe.Message);
            }

        }

        #endregion
    }
}
