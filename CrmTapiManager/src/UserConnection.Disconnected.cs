/*
 * Handles connector events that put a call on hold or end it, plus two connector requests: looking
 * up the Active Directory account name of a line's user and triggering a refresh of the CRM phone
 * numbers. The hold and disconnect handlers both fetch the line's LineDaten through
 * _userServer.Daten.GetLine and look up the call by CallIdentity in lineDaten.Calls. They then
 * change call and line fields and hand the line back through UpdateLineTapiInterface. The
 * disconnect handler also starts CRM protocol updates on separate threads and forwards the event
 * XML over the call's WebSocket through WebSocketSendAsync, which the caller does not wait for.
 * The two request handlers turn the received TapiAction into an acknowledgement and send it back
 * on the same socket through AckTapiAction, and every handler catches and logs its own exceptions
 * instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace CrmTapiManager
{
    internal partial class UserConnection
    {
        /// <summary>
        /// Marks a call as held. It stores the connected number as the line's redirect number, sets
        /// the call's linestatus and the line's direction to "hold", and writes the line back.
        /// </summary>
        private void ProcessConnectorHold(TapiAction tapiActionObj)
        {
            try
            {
                LineDaten lineDaten;
                // A failed GetLine is logged as a line with no assigned TAPI user, and the method
                // returns without changing any state.
                if (!_userServer.Daten.GetLine(tapiActionObj.CurrLinename, out lineDaten))
                {
                    WriteLog(EventLogEntryType.Information, tapiActionObj.Type + " empfangen" + Environment.NewLine + "Der Tapiline " + tapiActionObj.CurrLinename + " wurde kein Tapi-Benutzer zugewiesen.");
                    return;
                }

                var currentCallId = tapiActionObj.CallIdentity;

                // Diagnostics about the calls on the line are gathered here and written as a
                // single log entry after the redirect step.
                var strbuildLine = new StringBuilder();
                strbuildLine.AppendLine("ProcessConnectorHold - Anzahl der Calls für die Tapiline " + tapiActionObj.CurrLinename + ": " + lineDaten.Calls.Count);
                if (lineDaten.Calls.Count > 0)
                {
                    var builder = new StringBuilder("ProcessConnectorHold - aktuelle Calls auf Tapiline " + tapiActionObj.CurrLinename + Environment.NewLine);
                    foreach (var c in lineDaten.Calls.Values)
                    { builder.AppendLine("TapiCallKey: " + c.tapiCallKey); }
                    strbuildLine.AppendLine(builder.ToString());
                }

                // An unknown call is only logged as a warning and processing continues. The line
                // still gets its redirect number and the "hold" direction below; only the per-call
                // status change is skipped.
                if (!lineDaten.Calls.ContainsKey(currentCallId))
                {
                    WriteLog(EventLogEntryType.Warning, "ProcessConnectorHold - Der Call " + currentCallId + " ist nicht auf der Tapiline " + tapiActionObj.CurrLinename);
                    strbuildLine.AppendLine("ProcessConnectorHold - Der Call " + currentCallId + " ist nicht auf der Tapiline " + tapiActionObj.CurrLinename);
                }

                // A fresh TapiCall is used when the call is missing, so the later linestatus check
                // and log work on an empty object instead of needing a separate not-found path.
                var currentTapiCall = new TapiCall();
                if (lineDaten.Calls.ContainsKey(currentCallId))
                {
                    currentTapiCall = lineDaten.Calls[currentCallId];
                    strbuildLine.AppendLine("ProcessConnectorHold - Der Call " + currentCallId + " ist auf der Tapiline " + tapiActionObj.CurrLinename);
                }
                    

                // RedirectingNumber in LineDate, wenn vorhanden, ohne zuvor den redirectNumber stimmt nicht
                if (!string.IsNullOrEmpty(tapiActionObj.ConnectedIdNumber))
                {
                    // The connected number is stored and written back right away, so the redirect
                    // number is already updated if a later step throws.
                    lineDaten.redirectNumber = tapiActionObj.ConnectedIdNumber;
                    _userServer.Daten.UpdateLineTapiInterface(tapiActionObj.CurrLinename, lineDaten, "ProcessConnectorHold");
                    strbuildLine.AppendLine("ProcessConnectorHold - UpdateLineTapiInterface - RedirectNumber: " + lineDaten.redirectNumber);
                }

                WriteLog(EventLogEntryType.Information, strbuildLine.ToString());

                var strbuild = new StringBuilder();

                strbuild.AppendLine("User_Connection: ProcessConnectorHold");
                // Clients[0] is read only when the list is non-empty. With several clients, only
                // the first one's Tapiline is logged and used as the test-tool target.
                if (lineDaten.Clients.Count > 0)
                {
                    strbuild.AppendLine("Tapiline: " + lineDaten.Clients[0].Tapiline);
                }
                strbuild.AppendLine("CallerNumber: " + tapiActionObj.CallerNumber);
                strbuild.AppendLine("CalledNumber: " + tapiActionObj.CalledNumber);
                if (!string.IsNullOrEmpty(tapiActionObj.ConnectedIdNumber))
                    strbuild.AppendLine("ConnectedIdNumber: " + tapiActionObj.ConnectedIdNumber);
                if (!string.IsNullOrEmpty(tapiActionObj.RedirectingIdNumber))
                    strbuild.AppendLine("RedirectingIdNumber: " + tapiActionObj.RedirectingIdNumber);
                if (!string.IsNullOrEmpty(tapiActionObj.RedirectionIdNumber))
                    strbuild.AppendLine("RedirectionIdNumber: " + tapiActionObj.RedirectionIdNumber);
                if (!string.IsNullOrEmpty(tapiActionObj.CallIdentity))
                    strbuild.AppendLine("CallIdentity: " + tapiActionObj.CallIdentity);
                foreach (var cl in lineDaten.Clients)
                {
                    strbuild.AppendLine("TAPI-Benutzer dieser Tapiline - UserId: " + cl.UserID);
                    strbuild.AppendLine("Organisation: " + cl.Orgname);
                }
                if (!string.IsNullOrEmpty(currentTapiCall.linestatus))
                    strbuild.AppendLine("letzter Linestatus: " + currentTapiCall.linestatus);

                WriteLog(EventLogEntryType.Information, strbuild.ToString());
                if (lineDaten.Clients.Count > 0)
                {
                    WriteLogTesttool(strbuild.ToString(), "user", lineDaten.Clients[0].Tapiline);
                }

                // Direction becomes "hold" whether or not the call was found; the call's
                // linestatus changes only for a known call.
                lineDaten.direction = "hold";
                if (lineDaten.Calls.ContainsKey(currentCallId))
                {
                    currentTapiCall.linestatus = "hold";
                    // Storing the object back under its key makes the status change visible in
                    // Calls whether or not reading from the dictionary gave a copy.
                    lineDaten.Calls[currentCallId] = currentTapiCall;
                    WriteLog(EventLogEntryType.Information, "ProcessConnectorHold - Tapiline: " + tapiActionObj.CurrLinename + Environment.NewLine + "Linestatus auf hold gesetzt" + Environment.NewLine + "ConnectorHost: " + connectorHost);
                }

                // This write-back carries both the direction and the call status. The earlier
                // write-back ran only when a connected number arrived and covered only
                // redirectNumber.
                _userServer.Daten.UpdateLineTapiInterface(tapiActionObj.CurrLinename, lineDaten, "ProcessConnectorHold");
            }
            catch (Exception exp)
            {
                // Only the message and exception type name are logged; the hold state may be
                // partly applied if the failure came after the redirect write-back.
                var excTxt = "ProcessConnectorHold" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name + Environment.NewLine;
                WriteLog(EventLogEntryType.Error, excTxt);
            }
        }

        /// <summary>
        /// Ends a call on a line. It works out which Calls entry the event belongs to and starts
        /// the CRM protocol updates for outgoing and incoming calls. It then removes the call,
        /// clears direction and redirect number, and forwards the event XML to the call's
        /// WebSocket. userClient supplies the names used in the summary log and the test-tool
        /// target.
        /// </summary>
        private void ProcessConnectorDisconnected(ClientKey userClient, TapiAction tapiActionObj)
        {
            try
            {
                var strbuild = new StringBuilder();

                LineDaten lineDaten;

                if (!_userServer.Daten.GetLine(tapiActionObj.CurrLinename, out lineDaten))
                {
                    WriteLog(EventLogEntryType.Information, "ProcessConnectorDisconnected - " + tapiActionObj.Type + " empfangen" + Environment.NewLine + "Der Tapiline " + tapiActionObj.CurrLinename + " wurde kein Tapi-Benutzer zugewiesen.");
                    return;
                }

                // CallIdentity is the key into lineDaten.Calls; the branches below decide how that
                // key is matched: directly, through the "outcall" entry, or by the Test prefix.
                var currentCallId = tapiActionObj.CallIdentity;

                strbuild.AppendLine("ProcessConnectorDisconnected - Anzahl der Calls für die Tapiline " + tapiActionObj.CurrLinename + ": " + lineDaten.Calls.Count);
                if (lineDaten.Calls.Count > 0)
                {
                    strbuild.AppendLine("ProcessConnectorDisconnected - aktuelle Calls auf Tapiline " + tapiActionObj.CurrLinename);
                    foreach (var c in lineDaten.Calls.Values)
                    { strbuild.AppendLine("ProcessConnectorDisconnected - TapiCallKey: " + c.tapiCallKey); }
                }
                
                // This object is used as-is when the call cannot be matched, so the later
                // protocol, status and WebSocket steps act on an empty call.
                var currentTapiCall = new TapiCall();

                // Anrufe für eingehende und aktive Anrufe
                if (lineDaten.Calls.ContainsKey(currentCallId))
                {
                    currentTapiCall = lineDaten.Calls[currentCallId];
                    
                    strbuild.AppendLine("ProcessConnectorDisconnected - Der Call " + currentCallId + " ist auf der Tapiline " + tapiActionObj.CurrLinename);
                }
                // weist diesem Anruf die tapiCallKey zu
                else if (lineDaten.Calls.ContainsKey("outcall"))
                {
                    // An outgoing call is kept under the fixed key "outcall" until its identity is
                    // known. Here that entry is moved to CallIdentity so the steps below treat it
                    // like any other call. Example: Calls = {"outcall"} and CallIdentity "42" give
                    // Calls = {"42"} with tapiCallKey "42".
                    strbuild.AppendLine("ProcessConnectorDisconnected - Ein Call für ausgehehende Anrufe ist nicht auf der Tapiline " + tapiActionObj.CurrLinename);

                    currentTapiCall = lineDaten.Calls["outcall"];
                    currentTapiCall.tapiCallKey = currentCallId;
                    // This status is what the summary log reports as the last line status. The
                    // entry itself is removed later in the client loop when the line has at least
                    // one client.
                    currentTapiCall.linestatus = "connected";
                    // Add comes before Remove. Add cannot collide here because this branch runs
                    // only when CallIdentity is not already a key.
                    lineDaten.Calls.Add(currentCallId, currentTapiCall);
                    strbuild.AppendLine("ProcessConnectorDisconnected - Der Call für den ausgehenden Anruf wurde unter der CallIdentity " + currentCallId + " gespeichert");
                    lineDaten.Calls.Remove("outcall");
                    strbuild.AppendLine("ProcessConnectorDisconnected - Der Call für den ausgehenden Anruf mit dem Key 'outcall' wurde entfernt");                    
                }
                //Test
                else if (currentCallId.StartsWith("Test"))                
                {
                    // Reached only when neither CallIdentity nor "outcall" is a key and
                    // CallIdentity starts with "Test". In that case every call on the line is
                    // ended, not just one.
                    WriteLog(EventLogEntryType.Information, "ConnectorAction - ProcessConnectorDisconnected - alle Calls auf dieser Tapiline beenden - Anzahl der Calls: " + lineDaten.Calls.Count);
                    try
                    {
                        // Keys are copied to a list first, so removal happens only after the
                        // enumeration of Values has finished and the collection is never changed
                        // while it is being iterated.
                        var itemsKeys = lineDaten.Calls.Keys.ToList();
                        foreach (var call in lineDaten.Calls.Values)
                        {
                            WriteLog(EventLogEntryType.Information, "ConnectorAction - ProcessConnectorDisconnected - alle Calls auf dieser Tapiline beenden - tapiCallKey: " + call.tapiCallKey);

                            string strXml;

                            // Each call with an open WebSocket receives the same disconnected XML;
                            // closed or missing sockets are only logged.
                            if (call.PhoneCallWebSocket != null)
                            {
                                WriteLog(EventLogEntryType.Information, "ConnectorAction - ProcessConnectorDisconnected - currentTapiCall.IncallPhoneWebCallSocket Nachricht weiterleiten - State: " + call.PhoneCallWebSocket.State + " - Name der Tapiline: " + userClient.Name + " - CallIdentity: " + call.tapiCallKey);
                                if (call.PhoneCallWebSocket.State == System.Net.WebSockets.WebSocketState.Open)
                                {
                                    strXml = tapiActionObj.GetXmlStr();
                                    WebSocketSendAsync(call.PhoneCallWebSocket, strXml);
                                    WriteLog(EventLogEntryType.Information, "ConnectorAction - ProcessConnectorDisconnected - an testCall gesendet" + Environment.NewLine + strXml + Environment.NewLine + "TapiCallKey: " + call.tapiCallKey);
                                }
                                else
                                {
                                    WriteLog(EventLogEntryType.Information, "ConnectorAction - ProcessConnectorDisconnected" + Environment.NewLine + "disconnected empfangen - Die Nachricht kann nicht zum IncallPhoneWebCallSocket weitergeleitet werden - State: " + call.PhoneCallWebSocket.State);
                                }
                            }
                            else
                            {
                                WriteLog(EventLogEntryType.Information, "ConnectorAction - ProcessConnectorDisconnected" + Environment.NewLine + "Nachricht kann nicht zum Telefonanruf weitergeleitet werden weil kein Telefonanruf offen ist an den die Nachricht weitergeleitet werden kann" + Environment.NewLine + "Tapiline: " + userClient.Tapiline + " - Name der Tapiline: " + userClient.Name + " - Tapi-Benutzer der Tapiline: " + userClient.UserID);
                            }
                        }
                        foreach (var callkey in itemsKeys)
                        {
                            WriteLog(EventLogEntryType.Information, "ProcessConnectorDisconnected - Call " + callkey + " entfernen - Anzahl der Calls: " + lineDaten.Calls.Count);
                            if (lineDaten.Calls.ContainsKey(callkey))
                            {
                                lineDaten.Calls.Remove(callkey);
                                WriteLog(EventLogEntryType.Information, "ProcessConnectorDisconnected - Call " + callkey + " entfernt" + Environment.NewLine + "Anzahl der Calls: " + lineDaten.Calls.Count);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in the Test branch is logged and does not stop the summary log
                        // or the client loop below. In that case currentTapiCall stays the empty
                        // one.
                        WriteLog(EventLogEntryType.Error, "ConnectorAction - ProcessConnectorDisconnected - alle Calls auf dieser Tapiline beenden - Exception" + Environment.NewLine + ex.Message);
                    }
                }

                else
                {
                    strbuild.AppendLine("ProcessConnectorDisconnected - Der Call " + currentCallId + " ist nicht auf der Tapiline " + tapiActionObj.CurrLinename);
                }

                var strbuildInfo = new StringBuilder();
                // The summary takes Tapiline, name and organisation from userClient, but it lists
                // the UserId of every client in lineDaten.
                strbuildInfo.AppendLine("Connector_Action: ProcessConnectorDisconnected");
                strbuildInfo.AppendLine("Tapiline: " + userClient.Tapiline);
                strbuildInfo.AppendLine("Name der Tapiline: " + userClient.Name);
                strbuildInfo.AppendLine("UserId: " + userClient.UserID);
                strbuildInfo.AppendLine("CallerNumber: " + tapiActionObj.CallerNumber);
                strbuildInfo.AppendLine("CalledNumber: " + tapiActionObj.CalledNumber);
                if (!String.IsNullOrEmpty(tapiActionObj.ConnectedIdNumber))
                    strbuildInfo.AppendLine("ConnectedIdNumber: " + tapiActionObj.ConnectedIdNumber);
                if (!String.IsNullOrEmpty(tapiActionObj.RedirectingIdNumber))
                    strbuildInfo.AppendLine("RedirectingIdNumber: " + tapiActionObj.RedirectingIdNumber);
                if (!String.IsNullOrEmpty(tapiActionObj.RedirectionIdNumber))
                    strbuildInfo.AppendLine("RedirectionIdNumber: " + tapiActionObj.RedirectionIdNumber);
                if (!String.IsNullOrEmpty(tapiActionObj.CallIdentity))
                    strbuildInfo.AppendLine("CallIdentity: " + tapiActionObj.CallIdentity);
                foreach (var cl in lineDaten.Clients)
                { strbuildInfo.AppendLine("TAPI-Benutzer dieser Tapiline - UserId: " + cl.UserID); }
                if (!String.IsNullOrEmpty(userClient.Orgname))
                    strbuildInfo.AppendLine("Organisation: " + userClient.Orgname);
                if (!String.IsNullOrEmpty(currentTapiCall.linestatus))
                    strbuildInfo.AppendLine("letzter Linestatus: " + currentTapiCall.linestatus);

                WriteLog(EventLogEntryType.Information, strbuildInfo.ToString());
                WriteLogTesttool(strbuildInfo.ToString(), "user", userClient.Tapiline);

                // AKTUALISIEREN Telefonanruf in Microsoft Dynamics 365 for phone and tablets
                try
                {
                    // Each client on the line gets both protocol checks. The outgoing and incoming
                    // cases are independent, so one client can start both updates.
                    for (int i = 0; i < lineDaten.Clients.Count; i++)
                    {
                        // An outgoing protocol is updated only when the client has both a user and
                        // an OutcallProtokollId.
                        if (lineDaten.Clients[i].UserID != Guid.Empty && lineDaten.Clients[i].OutcallProtokollId != Guid.Empty)
                        {
                            // Aktualisieren des Telefonanrufs für ausgehenden Anrufe
                            var updateProtocolParams = new UpdateProtocolParams
                            {
                                Linename = tapiActionObj.CurrLinename,
                                Command = "disconnected",
                                ProtocolId = lineDaten.Clients[i].OutcallProtokollId,
                                Client = lineDaten.Clients[i]
                            };
                            // UpdateProtocolThread runs on a new thread that is never joined. This
                            // method carries on while the CRM update is still running, and
                            // failures on that thread do not reach the catch here.
                            var protocolThread = new Thread(_userServer.Daten.UpdateProtocolThread);
                            protocolThread.Start(updateProtocolParams);
                            // Es wird nur ein Protokolleitrag erstellt, bei mehreren gleichzeitigen Clients
                            var client = lineDaten.Clients[i];
                            var protocolId = client.OutcallProtokollId;
                            // Clearing OutcallProtokollId and storing the client back keeps a
                            // later disconnect from updating the same outgoing protocol again.
                            client.OutcallProtokollId = Guid.Empty;
                            lineDaten.Clients[i] = client;
                            lineDaten.direction = String.Empty;
                            _userServer.Daten.UpdateLineTapiInterface(tapiActionObj.CurrLinename, lineDaten, "ProcessConnectorDisconnected - Richtung und Protokoll-ID für ausgehende Anrufe entfernt");

                            strbuild.AppendLine("ProcessConnectorDisconnected - Tapiline: " + tapiActionObj.CurrLinename + " - ProtokollId " + protocolId + " und Richtung(ausgehend) gelöscht");
                        }

                        // The incoming case uses the call's ProtokollId. Because that id is
                        // cleared right after the thread starts, only the first client with a user
                        // starts the update. Later clients fall into the else branch and log that
                        // logging is not possible.
                        if (lineDaten.Clients[i].UserID != Guid.Empty && currentTapiCall.ProtokollId != Guid.Empty)
                        {
                            // Aktualisieren des Telefonanrufs für eingehende Anrufe
                            UpdateProtocolParams updateProtocolParams;
                            updateProtocolParams = new UpdateProtocolParams();
                            updateProtocolParams.Linename = tapiActionObj.CurrLinename;
                            updateProtocolParams.Command = "disconnected";
                            updateProtocolParams.ProtocolId = currentTapiCall.ProtokollId;
                            updateProtocolParams.Client = lineDaten.Clients[i];
                            var protocolThread = new Thread(_userServer.Daten.UpdateProtocolThread);
                            protocolThread.Start(updateProtocolParams);
                            var protocolId = currentTapiCall.ProtokollId;
                            currentTapiCall.ProtokollId = Guid.Empty;

                            strbuild.AppendLine("ProcessConnectorDisconnected - Tapiline: " + tapiActionObj.CurrLinename + " - ProtokollId " + protocolId + " entfernt - CallIdentity: " + currentTapiCall.tapiCallKey);
                        }
                        else
                        {
                            // Reached when the client has no user or the call has no ProtokollId,
                            // including one already cleared for an earlier client. The details
                            // below show which of the two was missing.
                            strbuild.AppendLine("ProcessConnectorDisconnected - disconnected empfangen - Protokollieren ist nicht möglich");
                            if (lineDaten.Clients[i].UserID != Guid.Empty)
                            {
                                strbuild.AppendLine("ProcessConnectorDisconnected - UserId: " + lineDaten.Clients[i].UserID);
                            }

                            if (currentTapiCall.ProtokollId != Guid.Empty)
                            {
                                strbuild.AppendLine("ProcessConnectorDisconnected - ProtokollId: " + currentTapiCall.ProtokollId);
                            }

                            if (!string.IsNullOrEmpty(lineDaten.Clients[i].Name))
                            {
                                strbuild.AppendLine("ProcessConnectorDisconnected - Name der Tapiline: " + lineDaten.Clients[i].Name);
                            }

                            if (!string.IsNullOrEmpty(currentTapiCall.tapiCallKey))
                            {
                                strbuild.AppendLine("ProcessConnectorDisconnected - CallIdentity: " + currentTapiCall.tapiCallKey);
                            }

                        }
                        // entfernt den Call
                        if (lineDaten.Calls.ContainsKey(currentCallId))
                        {
                            // Removal sits inside the client loop, so only the first iteration
                            // finds the key. If the line has no clients, the call stays in Calls.
                            lineDaten.Calls.Remove(currentCallId);
                            strbuild.AppendLine("ProcessConnectorDisconnected - Call " + currentCallId + " entfernt - Anzahl der verbleibenden Calls: " + lineDaten.Calls.Count);
                        }
                            

                        // Direction is cleared and the line is written back on every iteration,
                        // not once after the loop.
                        lineDaten.direction = String.Empty;
                        _userServer.Daten.UpdateLineTapiInterface(tapiActionObj.CurrLinename, lineDaten, "ProcessConnectorDisconnected - Richtung und Call-Identfikation entfernt");
                    }
                }
                
                catch (Exception exp)
                {
                    // A failure for any client ends the whole loop, but the redirect reset and
                    // WebSocket forwarding below still run.
                    WriteLog(EventLogEntryType.Error, "ProcessConnectorDisconnected - disconnected empfangen - Protokoll" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                }

                // lock(this) serialises this block with any other code that locks the same
                // UserConnection instance. The redirect reset, the WebSocket send and the
                // direction copy all happen inside it.
                lock (this)
                {
                    // The redirect number that the hold handler set from the connected number is
                    // cleared once the call ends.
                    lineDaten.redirectNumber = String.Empty;
                    _userServer.Daten.UpdateLineTapiInterface(tapiActionObj.CurrLinename, lineDaten, "ProcessConnectorDisconnected - Richtung entfernt");
                    
                    if (currentTapiCall.PhoneCallWebSocket != null)
                    {
                        strbuild.AppendLine("ProcessConnectorDisconnected - currentTapiCall.IncallPhoneWebCallSocket Nachricht weiterleiten - State: " + currentTapiCall.PhoneCallWebSocket.State + " - Name der Tapiline: " + userClient.Name + " - CallIdentity: " + currentTapiCall.tapiCallKey);
                        // direktes Weiterleitung von Nachrichten vom Connector, die sofort gesendet werden müssen
                        if (currentTapiCall.PhoneCallWebSocket.State == System.Net.WebSockets.WebSocketState.Open)
                        {
                            // Only an open socket gets the XML. The send is started here and
                            // finishes later, so the log line below means the send was started,
                            // not that it was delivered.
                            string strXml = tapiActionObj.GetXmlStr();
                            WebSocketSendAsync(currentTapiCall.PhoneCallWebSocket, strXml);
                            strbuild.AppendLine("ProcessConnectorDisconnected - an IncallPhoneWebCallSocket gesendet" + Environment.NewLine + strXml);
                        }
                        else
                        {
                            strbuild.AppendLine("ProcessConnectorDisconnected - disconnected empfangen - Die Nachricht kann nicht zum IncallPhoneWebCallSocket weitergeleitet werden - State: " + currentTapiCall.PhoneCallWebSocket.State);
                        }
                    }
                    else
                    {
                        strbuild.AppendLine("ProcessConnectorDisconnected" + Environment.NewLine + "Nachricht kann nicht zum Telefonanruf weitergeleitet werden weil kein Telefonanruf offen ist an den die Nachricht weitergeleitet werden kann.");
                    }
                        

                    // Direction was cleared on every loop iteration, so it can be non-empty here
                    // only when the line had no clients or the loop stopped on an exception. Only
                    // then is the line's direction copied into the action object.
                    if (!String.IsNullOrEmpty(lineDaten.direction))
                    {
                        tapiActionObj.Direction = lineDaten.direction;
                    }
                }

                // All diagnostics of the disconnect are written as one entry at the end, so an
                // exception in the outer try loses the text collected so far.
                WriteLog(EventLogEntryType.Information, strbuild.ToString());
            }
            catch (Exception exp)
            {
                var excTxt = "TapiConnector_Connection - ProcessConnectorDisconnected" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name + Environment.NewLine;
                WriteLog(EventLogEntryType.Error, excTxt);
            }
        }

        /// <summary>
        /// Because this is async void, callers can neither await it nor see its errors, so every
        /// exception from SendAsync is caught and logged here. The message goes out as one complete
        /// UTF-8 text frame with no cancellation.
        /// </summary>
        private async void WebSocketSendAsync(System.Net.WebSockets.WebSocket handler, string message)
        {
            try
            {
                await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), System.Net.WebSockets.WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
            }
            catch (Exception exp)
            {
                WriteLog(EventLogEntryType.Error, "WebSocketSendAsync" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
            }
        }
        /// <summary>
        /// Replies to the connector with the account part of the domain name of the TAPI user
        /// assigned to the line. An acknowledgement is sent whenever handler is non-null, even when
        /// no name was found; in that case ActiveDirectoryName is empty.
        /// </summary>
        private void ProcessTapiUserActiveDirectoryName(TapiAction tapiActionObject, Socket handler)
        {
            try
            {
                // Guid.Empty means no user was found for the line; the name lookup is then skipped
                // and accountName stays empty.
                Guid tapiUserId = _userServer.Daten.GetTapiUserFromLine(tapiActionObject.CurrLinename);
                WriteLog(EventLogEntryType.Information, "ProcessTapiUserDomainName - Tapiline: " + tapiActionObject.CurrLinename + " - TapiUserId: " + tapiUserId + " - CallIdentity: " + tapiActionObject.CallIdentity);
                var accountName = String.Empty;
                
                if (tapiUserId != Guid.Empty)
                {
                    var activeDirectoryName = _userServer.Daten.GetTapiUserDomainName(tapiUserId);
                    var splitName = activeDirectoryName.Split(new char[] { '\\' });
                    if (splitName.Length == 2)
                    {
                        accountName = splitName[1];
                    }
                    WriteLog(EventLogEntryType.Information, "ProcessTapiUserDomainName - TapiUserId: " + tapiUserId + " - ActiveDirectoryName: " + accountName);
                }

                if (handler != null)
                {
                    // The received action is reused as the reply by switching its Type to the
                    // acknowledgement type and filling in the name.
                    tapiActionObject.Type = TapiActionType.incalluseractivedirectorynameack;
                    tapiActionObject.ActiveDirectoryName = accountName;
                    // Both branches send the same acknowledgement; they differ only in log level
                    // and log text.
                    if (!String.IsNullOrEmpty(accountName))
                    {
                        try
                        {
                            AckTapiAction(tapiActionObject, handler);
                            WriteLog(EventLogEntryType.Information, "Der Active-Directory-Benutzername '" + accountName + "' wurde zum TAPI-Connector geschickt", 3, 23370);
                        }
                        catch (Exception exc)
                        {
                            WriteLog(EventLogEntryType.Error, "Der Active-Directory-Benutzername '" + accountName + "' wurde nicht zum TAPI-Connector geschickt" + Environment.NewLine + exc.Message + Environment.NewLine + "ExceptionType: " + exc.GetType().Name, 0, 23380);
                        }
                    }
                    else
                    {
                        try
                        {
                            AckTapiAction(tapiActionObject, handler);
                            WriteLog(EventLogEntryType.Warning, "Der Active-Directory-Benutzername zu der Tapiline " + tapiActionObject.CurrLinename + " ist nicht verfügbar. Es wurde eine leere Nachticht wurde zum TAPI-Connector geschickt", 3, 23370);
                        }
                        catch (Exception exc)
                        {
                            WriteLog(EventLogEntryType.Error, "Der Active-Directory-Benutzername zu der Tapiline " + tapiActionObject.CurrLinename + " ist nicht verfügbar. Es wurde keine leere Nachticht wurde zum TAPI-Connector geschickt" + Environment.NewLine + exc.Message + Environment.NewLine + "ExceptionType: " + exc.GetType().Name, 0, 23380);
                        }
                    }
                }

            }
            catch (Exception exp)
            {
                WriteLog(EventLogEntryType.Error, "ProcessTapiUserDomainName - Exception - " + exp.Message + " - ExceptionType: " + exp.GetType().Name);
            }
        }
        
        /// <summary>
        /// Handles a request to refresh the CRM phone numbers. It answers the requester with a
        /// status text and, when no refresh is running, stops and restarts the phone number refresh
        /// timer.
        /// </summary>
        private void ProcessNewCrmFetch(TapiAction tapiActionObject, Socket handler)
        {
            try
            {
                WriteLog(EventLogEntryType.Information, "ProcessNewCrmFetch - Type: " + tapiActionObject.Type + " - Command: " + tapiActionObject.Command);

                // The action is turned into the acknowledgement before AckMsg is chosen, so the
                // reply type is the same for every outcome.
                tapiActionObject.Type = TapiActionType.newcrmfetchinitack;
                //Die Telephonnummern werden gerade schon aktualisiert
                if (Interlocked.CompareExchange(ref _userServer.Daten.AnzahlUpdates, 0, 0) != 0)
                {
                    // CompareExchange with value and comparand both 0 reads AnzahlUpdates
                    // atomically without changing it. A non-zero count means an update is already
                    // running, and only this message is returned.
                    tapiActionObject.AckMsg = "Das Aktualisieren der Telefonnummern ist schon gestartet";
                }
                else
                {
                    // The two commands differ only in whether FetchStatus or InitFetchStatus is
                    // appended. Any other command leaves AckMsg as it arrived.
                    if (tapiActionObject.Command == "newcrmfetch")
                    {
                        tapiActionObject.AckMsg = "Aktualisieren der Telefonnummern wird durchgeführt" + Environment.NewLine;
                        //wenn das anfängliche Aktualisieren der Telefonnummmern noch nicht durchgeführt wurde, ist das Fetchtime noch nicht gesetzt
                        if (!string.IsNullOrEmpty(_userServer.Daten.FetchInfoTime))
                        {
                            // With FetchInfoTime set, an expected-duration line is placed before
                            // the status text.
                            tapiActionObject.AckMsg += Environment.NewLine + "voraussichtliche Dauer: " + _userServer.Daten.FetchInfoTime + Environment.NewLine + _userServer.Daten.FetchStatus;
                        }
                        else
                        {
                            tapiActionObject.AckMsg += Environment.NewLine + _userServer.Daten.FetchStatus;
                        }
                        
                    }
                    else if (tapiActionObject.Command == "newcrmfetchtrace")
                    {
                        tapiActionObject.AckMsg = "Aktualisieren der Telefonnummern wird durchgeführt" + Environment.NewLine;
                        //wenn das anfängliche Aktualisieren der Telefonnummmern noch nicht durchgeführt wurde, ist das Fetchtime noch nicht gesetzt
                        if (!string.IsNullOrEmpty(_userServer.Daten.FetchInfoTime))
                        {
                            tapiActionObject.AckMsg += Environment.NewLine + "voraussichtliche Dauer: " + _userServer.Daten.FetchInfoTime + Environment.NewLine + _userServer.Daten.InitFetchStatus;
                        }
                        else
                        {
                            tapiActionObject.AckMsg += Environment.NewLine + _userServer.Daten.InitFetchStatus;
                        }
                    }
                } 

                // Without a handler no reply is sent, but the refresh below can still be started.
                if (handler != null)
                {
                    try
                    {
                        AckTapiAction(tapiActionObject, handler);
                    }
                    catch (Exception exc)
                    {
                        WriteLog(EventLogEntryType.Error, "Feature_Action - ProcessNewCrmFetch: Send newcrmfetchack zum Silverlight-Incall" + Environment.NewLine + exc.Message + Environment.NewLine + "ExceptionType: " + exc.GetType().Name + Environment.NewLine);
                    }
                }

                // The counter is read again instead of reusing the first result, so a refresh that
                // started after the reply was built is seen here and is not restarted.
                if (Interlocked.CompareExchange(ref _userServer.Daten.AnzahlUpdates, 0, 0) != 0)
                {
                    WriteLog(EventLogEntryType.Information, "Aktualisieren der internen Tabelle nicht durchführen");
                }
                else
                {
                    WriteLog(EventLogEntryType.Information, "Aktualisieren der internen Tabelle durchführen - AnzahlUpdates: " + _userServer.Daten.AnzahlUpdates);

                    // Stopping before starting resets the refresh timer for this request instead
                    // of adding a second running timer start.
                    _userServer.Daten.StopTelephonnumberRefreshTimerAct();
                    _userServer.Daten.StartTelephonnumberRefreshTimerAct();
                }
                
            }
            catch (Exception exc)
            {
                // A failure here is only logged; the requester may then have received no
                // acknowledgement and the timer may not have been restarted.
                WriteLog(EventLogEntryType.Error, "Feature_Action - ProcessNewCrmFetch" + Environment.NewLine + exc.Message + Environment.NewLine + "ExceptionType: " + exc.GetType().Name + Environment.NewLine);
            }
        }
    }
}
