/*
 * Handles two call-state events from the TAPI connector for one user connection: a call entering
 * the in-progress state and a call being connected. Both handlers fetch the line's LineDaten
 * through _userServer.Daten.GetLine. They change its Calls collection, which is keyed by the
 * connector's CallIdentity, and its direction, then save the line back with
 * UpdateLineTapiInterface. The in-progress handler registers unknown calls with linestatus
 * "inprogress" and sets the line direction to "inprogress". The connected handler later reads
 * those values to decide whether the event reaches the user's incall client and which Direction it
 * carries. On connect, protocol records are updated on background threads, calls whose caller
 * matches the redirecting number are closed as disconnected, and the event is sent as XML to the
 * call's phone-call web socket and to the incall web socket or plain socket.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Diagnostics;

namespace CrmTapiManager {
    partial class UserConnection {
        /// <summary>
        /// Handles a connected event for userClient's line. It resolves the call by CallIdentity,
        /// falling back to the "outcall" entry, and captures the call's previous linestatus. For
        /// each line client it starts protocol updates and removes redirected calls. It then marks
        /// the call connected, saves the line, and forwards the event enriched with popup settings.
        /// Detail messages are collected in loggingInformationalTextBuilder and written as one
        /// entry at the end. If an exception reaches the outer catch, only its message is logged
        /// and the collected text is not written.
        /// </summary>
        private void ProcessConnectorConnected(ClientKey userClient, TapiAction tapiActionObj) {
            try {
                StringBuilder loggingInformationalTextBuilder = new StringBuilder();
                LineDaten currLine;
                // Without a line entry nothing can be tracked, so the event is only logged and
                // dropped.
                if (!_userServer.Daten.GetLine(tapiActionObj.CurrLinename, out currLine)) {
                    WriteLog(EventLogEntryType.Information, tapiActionObj.Type.ToString() + " empfangen" + Environment.NewLine + "Der Tapiline " + tapiActionObj.CurrLinename + " wurde kein Tapi-Benutzer zugewiesen.");
                    return;
                }

                string currCallKeyString = tapiActionObj.CallIdentity; // Schlüssel für den Call
                // Stays "none" unless the resolved call already carries a linestatus. It is
                // captured before this method sets the status to connected, and it later decides
                // whether the incall client gets the event: only inprogress, incall or hold pass.
                string lastLinestatus = "none";

                loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Anzahl der Calls für die Tapiline " + tapiActionObj.CurrLinename + ": " + currLine.Calls.Count);
                if (currLine.Calls.Count > 0) {
                    loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - aktuelle Calls auf Tapiline " + tapiActionObj.CurrLinename);
                    foreach (TapiCall forCall in currLine.Calls.Values) {
                        loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - TapiCallKey: " + forCall.tapiCallKey);
                    }
                }

                // Used as is when the call is not found. Later checks on its ProtokollId and
                // PhoneCallWebSocket then decide that there is no incoming protocol to update and
                // no phone-call socket to notify.
                TapiCall currentTapiCall = new TapiCall();
                if (currLine.Calls.ContainsKey(currCallKeyString)) {
                    currentTapiCall = currLine.Calls[currCallKeyString];
                    loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Der Call " + currCallKeyString + " ist auf der Tapiline " + tapiActionObj.CurrLinename);
                }
                else if (currLine.Calls.ContainsKey("outcall")) {
                    // A call on the "outcall" key is re-keyed here under the CallIdentity that
                    // arrives with this event. Its linestatus is set to connected before
                    // lastLinestatus is read. An outgoing call resolved this way therefore yields
                    // lastLinestatus "connected" and is not forwarded to the incall client further
                    // down.
                    loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Ein Call für ausgehehende Anrufe ist nicht auf der Tapiline " + tapiActionObj.CurrLinename);
                    currentTapiCall = currLine.Calls["outcall"];
                    currentTapiCall.tapiCallKey = currCallKeyString;
                    currentTapiCall.linestatus = "connected";
                    // The entry is moved under the real CallIdentity, so later events with that
                    // identity find it through the first branch. The branch is only reached when
                    // that key is not yet present.
                    currLine.Calls.Add(currCallKeyString, currentTapiCall);
                    loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Der Call für den ausgehenden Anruf wurde unter der CallIdentity " + currCallKeyString + " gespeichert");
                    currLine.Calls.Remove("outcall");
                    loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Der Call für den ausgehenden Anruf mit dem Key 'outcall' wurde entfernt");
                }
                else {
                    // Neither the identity nor an "outcall" entry is known. Processing continues
                    // with the empty TapiCall and still updates outgoing protocols and runs the
                    // redirect cleanup.
                    loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Der Call " + currCallKeyString + " ist nicht auf der Tapiline " + tapiActionObj.CurrLinename);
                }

                // Summary of the event, written both to the event log and to the test tool log for
                // the client's Tapiline.
                StringBuilder outputText = new StringBuilder();
                outputText.AppendLine("Connector_Action: ProcessConnectorConnected");
                outputText.AppendLine("Tapiline: " + userClient.Tapiline);
                outputText.AppendLine("Name der Tapiline: " + userClient.Name);
                outputText.AppendLine("UserId: " + userClient.UserID.ToString());
                outputText.AppendLine("CallerNumber: " + tapiActionObj.CallerNumber);
                outputText.AppendLine("CalledNumber: " + tapiActionObj.CalledNumber);
                if (!string.IsNullOrEmpty(tapiActionObj.ConnectedIdNumber)) {
                    outputText.AppendLine("ConnectedIdNumber: " + tapiActionObj.ConnectedIdNumber);
                }
                if (!string.IsNullOrEmpty(tapiActionObj.RedirectingIdNumber)) {
                    outputText.AppendLine("RedirectingIdNumber: " + tapiActionObj.RedirectingIdNumber);
                }
                if (!string.IsNullOrEmpty(tapiActionObj.RedirectionIdNumber)) {
                    outputText.AppendLine("RedirectionIdNumber: " + tapiActionObj.RedirectionIdNumber);
                }
                if (!string.IsNullOrEmpty(tapiActionObj.CallIdentity)) {
                    outputText.AppendLine("CallIdentity: " + tapiActionObj.CallIdentity);
                }
                outputText.AppendLine("Organisation: " + userClient.Orgname);
                if (!string.IsNullOrEmpty(currentTapiCall.linestatus)) {
                    outputText.AppendLine("letzter Linestatus: " + currentTapiCall.linestatus);
                }
                // Captured here, before the status is overwritten with connected further down.
                if (!string.IsNullOrEmpty(currentTapiCall.linestatus)) {
                    lastLinestatus = currentTapiCall.linestatus;
                }
                WriteLog(EventLogEntryType.Information, outputText.ToString() + Environment.NewLine);

                WriteLogTesttool(outputText.ToString(), "user", userClient.Tapiline);

                try {
                    // Runs once per client assigned to the line. The redirect cleanup inside also
                    // repeats per client, but calls removed in an earlier pass are no longer
                    // present in later passes.
                    for (int i = 0; i < currLine.Clients.Count; i++) {
                        // Wenn man den Call aus dem Crm gestartet hat, wird der Protokolleintrag beim Starten des ausgehenden Anrufes erzeugt
                        // Das Aktualisieren des Protokolls mit dem connect erfolgt hier weil nur hier die CallIdentity zur Verfügung steht
                        if (currLine.Clients[i].UserID != Guid.Empty && currLine.Clients[i].OutcallProtokollId != Guid.Empty) {
                            loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - UpdateProtokoll für ausgehende Anrufe - Line: " + tapiActionObj.CurrLinename + " - Command: connected");
                            // Each protocol update runs on a new thread through
                            // Daten.UpdateProtocolThread with its own UpdateProtocolParams. This
                            // method therefore does not wait for the write and does not see its
                            // errors.
                            UpdateProtocolParams pp = new UpdateProtocolParams {
                                Linename = tapiActionObj.CurrLinename,
                                Command = "connected",
                                ProtocolId = currLine.Clients[i].OutcallProtokollId,
                                Client = currLine.Clients[i]
                            };
                            Thread updateProtocolThread = new Thread(_userServer.Daten.UpdateProtocolThread);
                            updateProtocolThread.Start(pp);
                        }
                        // Aktualisieren des TAPI-Protokolls wenn der Telefonanruf beantwortet wird.
                        if (currLine.Clients[i].UserID != Guid.Empty && currentTapiCall.ProtokollId != Guid.Empty) {
                            // Marks the current call's incoming protocol as connected. A call
                            // without a ProtokollId, such as an unknown call's empty TapiCall,
                            // only produces the log line in the else branch.
                            loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - UpdateProtokoll für eingehende Anrufe - Line: " + tapiActionObj.CurrLinename + " - Command: connected");
                            UpdateProtocolParams pp = new UpdateProtocolParams {
                                Linename = tapiActionObj.CurrLinename,
                                Command = "connected",
                                ProtocolId = currentTapiCall.ProtokollId,
                                Client = currLine.Clients[i]
                            };
                            Thread updateProtocolThread = new Thread(_userServer.Daten.UpdateProtocolThread);
                            updateProtocolThread.Start(pp);
                        } else {
                            loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Das TAPI-Protokoll für eingehende Anrufe kann nicht aktualisiert werden - Line: " +
                                tapiActionObj.CurrLinename + " - Command: connected - UserId: " + currLine.Clients[i].UserID.ToString() + " - TAPI-PotokollId: " + currentTapiCall.ProtokollId.ToString());
                        }

                        // Scans every call on the line for ones to close. A call qualifies when it
                        // has a ProtokollId, this event's RedirectingIdNumber is non-empty, and
                        // the call's stored TapiAction CallerNumber equals that number. Example:
                        // RedirectingIdNumber "100" closes a stored call whose caller was "100",
                        // while a call from "200" stays.
                        if (currLine.Calls.Count > 0) {
                            // Only keys are collected during the scan. Removal happens after the
                            // foreach ends, so the collection is not changed while its Values are
                            // being enumerated.
                            List<string> ProtocolUpdateList = new List<string>();
                            //Protokollieren
                            //Blick in die Client-Liste, evtl. noch laufende Calls entdecken und mit 'disconnected' schliessen
                            foreach (TapiCall currentCheckedCall in currLine.Calls.Values) {
                                // Each call has its own try, so a failure on one call is logged
                                // and the scan goes on with the next.
                                try {
                                    if (currentCheckedCall.ProtokollId != Guid.Empty) {
                                        StringBuilder updateProtokollLoggingText = new StringBuilder("ProcessConnectorConnected - UpdateProtokoll" + Environment.NewLine);
                                        updateProtokollLoggingText.AppendLine("Protokoll-Id: " + currentCheckedCall.ProtokollId.ToString());
                                        updateProtokollLoggingText.AppendLine("CallIdentity: " + currentCheckedCall.tapiCallKey);
                                        updateProtokollLoggingText.AppendLine("Tapiline: " + tapiActionObj.CurrLinename);
                                        updateProtokollLoggingText.AppendLine("Tapiline von Call: " + currentCheckedCall.TapiAction.CurrLinename);
                                        if (currentCheckedCall.TapiAction != null) {
                                            if (!string.IsNullOrEmpty(currentCheckedCall.TapiAction.CallerNumber)) {
                                                updateProtokollLoggingText.AppendLine("CallerNumber: " + currentCheckedCall.TapiAction.CallerNumber);
                                            }
                                            if (!string.IsNullOrEmpty(currentCheckedCall.TapiAction.CalledNumber)) {
                                                updateProtokollLoggingText.AppendLine("CalledNumber: " + currentCheckedCall.TapiAction.CalledNumber);
                                            }
                                            if (!string.IsNullOrEmpty(tapiActionObj.RedirectingIdNumber)) {
                                                updateProtokollLoggingText.AppendLine("RedirectingIdNumber: " + tapiActionObj.RedirectingIdNumber);
                                                if (currentCheckedCall.TapiAction.CallerNumber == tapiActionObj.RedirectingIdNumber) {
                                                    // Only the key is recorded here. The disconnected
                                                    // protocol update and the removal from the line
                                                    // follow after the scan.
                                                    ProtocolUpdateList.Add(currentCheckedCall.tapiCallKey);
                                                    // Connection beenden
                                                    #region Close Connection

                                                    if (currentCheckedCall.PhoneCallWebSocket != null) {
                                                        updateProtokollLoggingText.AppendLine("Verbindungsende eintragen - currentCheckedCall.IncallPhoneWebCallSocket.State: " + currentCheckedCall.PhoneCallWebSocket.State.ToString());
                                                        updateProtokollLoggingText.AppendLine("Verbindungsende eintragen - currentCheckedCall.IncallPhoneWebCallSocket.HashCode: " + currentCheckedCall.PhoneCallWebSocket.GetHashCode());
                                                        // Das phonecalladdin am Client benachrichtigen
                                                        if (currentCheckedCall.PhoneCallWebSocket.State == WebSocketState.Open) {
                                                            // Only an open socket receives the message; for any
                                                            // other state, just the state and hash code are
                                                            // logged.
                                                            updateProtokollLoggingText.AppendLine("Disconnected an IncallPhoneWebCallSocket schicken");
                                                            TapiAction sendTapiActionObj = new TapiAction(_eventLogLogging);
                                                            sendTapiActionObj.Type = TapiActionType.disconnected;
                                                            string disconnectedInformationString = sendTapiActionObj.GetXmlStr();

                                                            // The disconnected XML goes to the closed call's own
                                                            // phone-call socket, not to the user's incall
                                                            // client.
                                                            WebSocketSendAsync(currentCheckedCall.PhoneCallWebSocket, disconnectedInformationString);
                                                        }
                                                    }

                                                    #endregion
                                                }
                                            }
                                        }

                                        loggingInformationalTextBuilder.AppendLine(updateProtokollLoggingText.ToString());
                                    }
                                    else {
                                        loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - UpdateProtokoll - Die ProtokollId ist leer - CallIdentity: " + currentCheckedCall.tapiCallKey + " - Line: " + tapiActionObj.CurrLinename);
                                    }
                                } catch (Exception ex) {
                                    WriteLog(EventLogEntryType.Error, "ProcessConnectorConnected - UpdateProtokoll: " + ex.Message);
                                }
                            }
                            loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - ProtocolUpdateList.Count: " + ProtocolUpdateList.Count + " - Line: " + tapiActionObj.CurrLinename);
                            // For each collected key, the call's protocol is set to disconnected
                            // on a background thread using the client of the current pass. Its
                            // ProtokollId is then cleared and the call is removed from the line.
                            foreach (string updateKey in ProtocolUpdateList) {
                                TapiCall removeItem = new TapiCall();
                                if (currLine.Calls.ContainsKey(updateKey)) {
                                    removeItem = currLine.Calls[updateKey];
                                    loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Update TAPI-Protokoll - Der Call " + updateKey + " ist auf der Tapiline " + tapiActionObj.CurrLinename);
                                }
                                if (removeItem.ProtokollId != Guid.Empty) {
                                    loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Update TAPI-Protokoll (ProtocolUpdateList) - Tapiline: " + tapiActionObj.CurrLinename);
                                    UpdateProtocolParams pp = new UpdateProtocolParams {
                                        Linename = tapiActionObj.CurrLinename,
                                        Command = "disconnected",
                                        ProtocolId = removeItem.ProtokollId,
                                        Client = currLine.Clients[i]
                                    };
                                    Thread updateProtocolThread = new Thread(_userServer.Daten.UpdateProtocolThread);
                                    updateProtocolThread.Start(pp);
                                    loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Das TapiProtokoll mit der Id " + removeItem.ProtokollId.ToString() + " wurde aktualisiert.");
                                    loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Tapiline: " + tapiActionObj.CurrLinename + " - ProtokollId " + removeItem.ProtokollId.ToString() + " entfernen");
                                    // pp holds its own copy of the Guid value, so clearing it here
                                    // does not change the update already started.
                                    removeItem.ProtokollId = Guid.Empty;
                                }
                                else {
                                    loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - TAPI-Protokoll aus ProtocolUpdateList kann nicht aktualisiert werden. Die ProtokollId ist leer - Tapiline: " + tapiActionObj.CurrLinename);
                                }
                                loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Tapiline: " + tapiActionObj.CurrLinename + " - Call " + updateKey + " entfernen - Anzahl der Calls: " + currLine.Calls.Count + " (ProtocolUpdateList)");
                                // The key is checked again before removal; a missing key just
                                // skips the removal.
                                if (currLine.Calls.ContainsKey(updateKey)) {
                                    currLine.Calls.Remove(updateKey);
                                    loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Call " + updateKey + " entfernt - Anzahl der verbleibenden Calls: " + currLine.Calls.Count + " (ProtocolUpdateList)");
                                }
                            }
                            ProtocolUpdateList.Clear();
                        }
                        else {
                            loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Anzahl der Calls: " + currLine.Calls.Count);
                        }
                    }
                }
                catch (Exception ex) {
                    // A failure anywhere in the client loop ends the remaining passes but not the
                    // method, so the line is still saved below.
                    WriteLog(EventLogEntryType.Error, "connected empfangen - Protokoll" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                }

                // False when the call was unknown, or when it was itself removed in the redirect
                // cleanup above. In that case no connected status is stored.
                if (currLine.Calls.ContainsKey(currCallKeyString)) {
                    currentTapiCall.linestatus = "connected";
                    // Written back under the key, so the line's entry holds the connected status
                    // for later events.
                    currLine.Calls[currCallKeyString] = currentTapiCall;
                    loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Linestatus auf connected - Tapiline: " + tapiActionObj.CurrLinename + " - ConnectorHost: " + connectorHost);
                }
                // Publishes the changed line under its name, including any re-keyed or removed
                // calls.
                _userServer.Daten.UpdateLineTapiInterface(tapiActionObj.CurrLinename, currLine, "ProcessConnectorConnected");

                // The user's popup settings are copied onto the event so they travel in its XML.
                // Numeric settings are formatted with the invariant culture, so the text does not
                // depend on the server's regional settings.
                tapiActionObj.OpenPhonecallAtConnect = userClient.popupdaten.openphonecallatconnect;
                tapiActionObj.OpenPhonecallAndDataset = userClient.popupdaten.openphonecallanddataset;
                tapiActionObj.CreateNewDataSet = userClient.popupdaten.createNewDataset.ToString(CultureInfo.InvariantCulture);
                tapiActionObj.PopupHeight = userClient.popupdaten.popupheight.ToString(CultureInfo.InvariantCulture);
                tapiActionObj.PopupWidth = userClient.popupdaten.popupwidth.ToString(CultureInfo.InvariantCulture);
                tapiActionObj.PopupPosition = userClient.popupdaten.popupposition.ToString(CultureInfo.InvariantCulture);
                tapiActionObj.PopupTimeout = userClient.popupdaten.popuptimeout.ToString(CultureInfo.InvariantCulture);

                WriteLog(EventLogEntryType.Information, "ProcessConnectorConnected" + Environment.NewLine + "PopupTimeout: " + tapiActionObj.PopupTimeout + Environment.NewLine + "PopupPosition: " + tapiActionObj.PopupPosition + Environment.NewLine +
                    "OpenPhonecallAtConnect: " + tapiActionObj.OpenPhonecallAtConnect.ToString() + Environment.NewLine + "OpenPhonecallAndDataSet: " + tapiActionObj.OpenPhonecallAndDataset.ToString(), 3, 1000);

                loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - PopupTimeout: " + tapiActionObj.PopupTimeout + " - PopupPosition: " + tapiActionObj.PopupPosition + " - OpenPhonecallAtConnect: " + tapiActionObj.OpenPhonecallAtConnect.ToString() + " - OpenPhonecallAndDataSet: " + tapiActionObj.OpenPhonecallAndDataset.ToString());

                // The call's own phone-call socket is notified first. A null socket goes to the
                // else branch and is only logged.
                if (currentTapiCall.PhoneCallWebSocket != null) {
                    loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - currentTapiCall.IncallPhoneWebCallSocket Nachricht weiterleiten - State: " + currentTapiCall.PhoneCallWebSocket.State.ToString() + " - Name der Tapiline: " + userClient.Name);
                    if (currentTapiCall.PhoneCallWebSocket.State == WebSocketState.Open) {
                        string protNum = string.Empty;
                        // ConvertIncallNumber turns the raw caller number into a search number;
                        // the protNum it also returns is only logged. A '+' is prefixed and the
                        // result is stored as DatasetPhoneNumber. Example: a search number 4930123
                        // becomes +4930123.
                        string searchNum = _userServer.Daten.ConvertIncallNumber(tapiActionObj.CallerNumber, userClient.telefondaten, false, out protNum);
                        loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - searchNum: " + searchNum);
                        loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - protNum: " + protNum);
                        string newDataSetNum = "+" + searchNum;
                        loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - newDataSetNum: " + newDataSetNum);
                        tapiActionObj.DatasetPhoneNumber = newDataSetNum;

                        // Serialized before Direction is copied below, so this message carries
                        // whatever Direction the event already had.
                        string connectedInformationString = tapiActionObj.GetXmlStr();
                        WebSocketSendAsync(currentTapiCall.PhoneCallWebSocket, connectedInformationString);
                        loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - an IncallPhoneWebCallSocket gesendet" + Environment.NewLine + connectedInformationString);
                    }
                    else {
                        loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - connected empfangen - Die Nachricht kann nicht zum IncallPhoneWebCallSocket weitergeleitet werden - State: " + currentTapiCall.PhoneCallWebSocket.State.ToString());
                    }
                }
                else {
                    loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Nachricht kann nicht zum Telefonanruf weitergeleitet werden weil kein Telefonanruf offen ist an den die Nachricht weitergeleitet werden kann.");
                }

                // Copied only after the phone-call socket message was serialized, so it affects
                // the messages to the incall client. After ProcessConnectorInprogress ran for this
                // line, the value is "inprogress".
                if (!string.IsNullOrEmpty(currLine.direction)) {
                    tapiActionObj.Direction = currLine.direction;
                }

                if (!string.IsNullOrEmpty(lastLinestatus)) {
                    loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Tapiline: " + tapiActionObj.CurrLinename + " - vor der Weiterleitung an den Incall-Client - letzter Linestatus: " + lastLinestatus);
                }
                if (!string.IsNullOrEmpty(tapiActionObj.RedirectingIdNumber)) {
                    loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Tapiline: " + tapiActionObj.CurrLinename + " - vor der Weiterleitung an den Incall-Client - RedirectingNumber: " + tapiActionObj.RedirectingIdNumber);
                }

                // A caller number matched by CheckNoPopup against the user's nopopup data
                // suppresses all forwarding to the incall client.
                if (!CheckNoPopup(tapiActionObj.CallerNumber, userClient.Tapiline, userClient.telefondaten.nopopup)) {
                    // Only a call previously seen as inprogress, incall or hold is forwarded. An
                    // unknown call ("none") and a call already marked connected, such as a
                    // re-keyed outgoing call, are skipped.
                    if (lastLinestatus == "inprogress" || lastLinestatus == "incall" || lastLinestatus == "hold") {
                        // The incall web socket is preferred. The plain socket is used only when
                        // the web socket is missing or not open.
                        if (userClient.incallWebSocket != null && userClient.incallWebSocket.State == WebSocketState.Open) {
                            loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - userClient.incallWebSocket Nachricht weiterleiten - State: " + userClient.incallWebSocket.State.ToString() + " - Name der Tapiline: " + userClient.Name);
                            string protNum = string.Empty;
                            string searchNum = _userServer.Daten.ConvertIncallNumber(tapiActionObj.CallerNumber, userClient.telefondaten, false, out protNum);
                            loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - searchNum: " + searchNum);
                            loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - protNum: " + protNum);
                            string newDataSetNum = "+" + searchNum;
                            loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - newDataSetNum: " + newDataSetNum);
                            tapiActionObj.DatasetPhoneNumber = newDataSetNum;

                            string connectedInformationString = tapiActionObj.GetXmlStr();
                            WebSocketSendAsync(userClient.incallWebSocket, connectedInformationString);
                            loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - an incallWebSocket gesendet" + Environment.NewLine + connectedInformationString);
                        }
                        else if (userClient.incallSocket != null && userClient.incallSocket.Connected) {
                            // Socket state and endpoints are logged together with the relay
                            // attempt.
                            StringBuilder incallSocketInformationText = new StringBuilder("ProcessConnectorConnected - Nachricht soll an incallSocket weitergeleitet werden" + Environment.NewLine);
                            incallSocketInformationText.AppendLine("Connected: " + userClient.incallSocket.Connected.ToString());
                            incallSocketInformationText.AppendLine("IsBound: " + userClient.incallSocket.IsBound.ToString());
                            incallSocketInformationText.AppendLine("LocalEndPoint: " + (userClient.incallSocket.LocalEndPoint != null ? userClient.incallSocket.LocalEndPoint.ToString() : null));
                            incallSocketInformationText.AppendLine("RemoteEndPoint: " + (userClient.incallSocket.RemoteEndPoint != null ? userClient.incallSocket.RemoteEndPoint.ToString() : null));
                            incallSocketInformationText.AppendLine("Handle: " + userClient.incallSocket.Handle.ToString());
                            loggingInformationalTextBuilder.AppendLine(incallSocketInformationText.ToString());
                            
                            // Same number conversion as for the other targets; each branch
                            // computes DatasetPhoneNumber itself.
                            string protNum = string.Empty;
                            string searchNum = _userServer.Daten.ConvertIncallNumber(tapiActionObj.CallerNumber, userClient.telefondaten, false, out protNum);
                            loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - searchNum: " + searchNum);
                            loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - protNum: " + protNum);
                            string newDataSetNum = "+" + searchNum;
                            loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - newDataSetNum: " + newDataSetNum);
                            tapiActionObj.DatasetPhoneNumber = newDataSetNum;

                            // Repeats the direction copy made above, so the value is the same.
                            if (!string.IsNullOrEmpty(currLine.direction)) {
                                tapiActionObj.Direction = currLine.direction;
                            }
                            
                            // RelayTapiAction reports whether the relay succeeded; a failure is
                            // only logged.
                            if (RelayTapiAction(tapiActionObj, userClient.incallSocket)) {
                                loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - connected zum Incall - Socket weitergeleitet - Richtung: " + currLine.direction);
                            } else {
                                loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - connected nicht zum Incall-Socket weitergeleitet - Richtung: " + currLine.direction);
                            }
                        }
                        else {
                            // Neither target is usable, so the states of both are combined into
                            // one text for the log.
                            string ss;
                            if (userClient.incallSocket != null) {
                                ss = "incallSocket ist nicht null - Connected: " + userClient.incallSocket.Connected.ToString();
                            }
                            else {
                                ss = "incallSocket ist null";
                            }
                            if (userClient.incallWebSocket != null) {
                                ss += " - incallWebSocket ist nicht null - State: " + userClient.incallWebSocket.State;
                            }
                            else {
                                ss += " - incallWebSocket ist null";
                            }

                            loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - Nachricht kann nicht zum Incall-Client weitergeleitet werden - Tapiline: " + userClient.Tapiline + " - Name der Tapiline: " + userClient.Name
                                + " - Tapi-Benutzer der Tapiline: " + userClient.UserID.ToString() + " - SocketStatus: " + ss);
                        }
                    }
                    else {
                        loggingInformationalTextBuilder.AppendLine("ProcessConnectorConnected - connected wird nicht zum Incall-Client weitergeleitet  - letzter Linestatus: " + lastLinestatus);
                    }
                }
                // All collected detail text is written here as a single informational entry.
                WriteLog(EventLogEntryType.Information, loggingInformationalTextBuilder.ToString());
            }
            catch (Exception ex) {
                WriteLog(EventLogEntryType.Error, "ProcessConnectorConnected" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
        }

        /// <summary>
        /// Handles an in-progress event. It registers the call on its line if it is new, clears the
        /// line's redirect number for a known call that is not on hold, and sets the line direction
        /// to "inprogress", saving the line each time. A new call is stored with linestatus
        /// "inprogress", which later lets ProcessConnectorConnected forward that call's connect to
        /// the incall client.
        /// </summary>
        private void ProcessConnectorInprogress(TapiAction tapiActionObj) {
            try {
                LineDaten currLine;
                // A line name without a line entry is only logged, and the event is dropped.
                if (!_userServer.Daten.GetLine(tapiActionObj.CurrLinename, out currLine)) {
                    WriteLog(EventLogEntryType.Information, tapiActionObj.Type.ToString() + " empfangen" + Environment.NewLine + "Der Tapiline " + tapiActionObj.CurrLinename + " wurde kein Tapi-Benutzer zugewiesen.");
                    return;
                }
                string currCallKeyString = tapiActionObj.CallIdentity; // Schlüssel für den Call

                WriteLog(EventLogEntryType.Information, "ProcessConnectorInprogress - Anzahl der Calls für die Tapiline " + tapiActionObj.CurrLinename + ": " + currLine.Calls.Count);
                if (currLine.Calls.Count > 0) {
                    var loggingInformationalTextBuilder = new StringBuilder("ProcessConnectorInprogress - aktuelle Calls auf Tapiline " + tapiActionObj.CurrLinename + Environment.NewLine);
                    foreach (TapiCall forCall in currLine.Calls.Values) {
                        loggingInformationalTextBuilder.AppendLine("TapiCallKey: " + forCall.tapiCallKey);
                    }
                    WriteLog(EventLogEntryType.Information, loggingInformationalTextBuilder.ToString());
                }

                TapiCall currentTapiCall = new TapiCall();

                /* Wenn bei einem ausgehenden Anruf das gewählte Telefon besetzt ist trifft Inprogress zweimal ein, einmal für das ausgehende Telefon mit dem Status detected und danach für das 
                 * mit dem Status busy
                 * In diesem Fall wird Inprogress zweimal im Log eingetragen. Der Tapiline-Datensatz darf nicht gelöscht werden, da im zweiten Fall sonst der geknüpfte Tapiline-Datensatz nicht gefunden wird.
                 * 
                 */
                if (currLine.Calls.ContainsKey(currCallKeyString)) {
                    // A known call is reused, not replaced, so its linestatus, ProtokollId and
                    // stored TapiAction are kept across repeated in-progress events.
                    currentTapiCall = currLine.Calls[currCallKeyString];
                    WriteLog(EventLogEntryType.Information, "ProcessConnectorInprogress - Der Call " + currCallKeyString + " ist schon auf der Tapiline " + tapiActionObj.CurrLinename);
                    // lock(this) serializes this block with the other lock(this) blocks of the
                    // same UserConnection instance.
                    lock (this) {
                        // A held call keeps the line's redirect number. For any other status the
                        // line's redirectNumber is cleared and the line is saved.
                        if (currentTapiCall.linestatus != "hold") {
                            currLine.redirectNumber = string.Empty;
                            _userServer.Daten.UpdateLineTapiInterface(tapiActionObj.CurrLinename, currLine, "ProcessConnectorInprogress");
                            WriteLog(EventLogEntryType.Information, "ProcessConnectorInprogress - UpdateLineTapiInterface weil letzter Linestatus: hold");
                        }
                    }
                }

                if (!currLine.Calls.ContainsKey(currCallKeyString)) {
                    // For an unknown identity, a new call is registered with linestatus inprogress
                    // and this event as its TapiAction. The stored CallerNumber is what
                    // ProcessConnectorConnected later compares with a RedirectingIdNumber.
                    WriteLog(EventLogEntryType.Warning, "ProcessConnectorInprogress - Der Call " + currCallKeyString + " ist nicht auf der Tapiline " + tapiActionObj.CurrLinename); // mehrere Telefone werden angerufen
                    TapiCall tapiCall = new TapiCall {
                        linestatus = "inprogress",
                        tapiCallKey = currCallKeyString,
                        TapiAction = tapiActionObj
                    };
                    // currentTapiCall is not pointed at this new entry; the summary below reads
                    // the linestatus from currentTapiCall, not from the added call.
                    currLine.Calls.Add(currCallKeyString, tapiCall);
                    WriteLog(EventLogEntryType.Information, "ProcessConnectorInprogress - Call mit Key " + currCallKeyString + " hinzugefügt");
                }

                StringBuilder outputString = new StringBuilder();
                outputString.AppendLine("User_Connection: ProcessConnectorInprogress");
                // Es kann bei dem Trace zu Events kommen die Clients oder die Tapilines geschlossen werden bzw schwinden.
                // Wir machen sicher, dass beides immer geht
                if (currLine.Clients.Count > 0) {
                    // Only the first client's Tapiline is shown and used for the test tool log. A
                    // line without clients skips both.
                    outputString.AppendLine("Tapiline: " + currLine.Clients[0].Tapiline);
                }
                if (!string.IsNullOrEmpty(tapiActionObj.CallerNumber)) {
                    outputString.AppendLine("CallerNumber: " + tapiActionObj.CallerNumber);
                }
                if (!string.IsNullOrEmpty(tapiActionObj.CalledNumber)) {
                    outputString.AppendLine("CalledNumber: " + tapiActionObj.CalledNumber);
                }
                if (!string.IsNullOrEmpty(tapiActionObj.ConnectedIdNumber)) {
                    outputString.AppendLine("ConnectedIdNumber: " + tapiActionObj.ConnectedIdNumber);
                }
                if (!string.IsNullOrEmpty(tapiActionObj.RedirectingIdNumber)) {
                    outputString.AppendLine("RedirectingIdNumber: " + tapiActionObj.RedirectingIdNumber);
                }
                if (!string.IsNullOrEmpty(tapiActionObj.RedirectionIdNumber)) {
                    outputString.AppendLine("RedirectionIdNumber: " + tapiActionObj.RedirectionIdNumber);
                }
                if (!string.IsNullOrEmpty(tapiActionObj.CallIdentity)) {
                    outputString.AppendLine("CallIdentity: " + tapiActionObj.CallIdentity);
                }
                // Every client assigned to the line is listed with its user id and organisation.
                foreach (ClientKey userClient in currLine.Clients) {
                    outputString.AppendLine("TAPI-Benutzer dieser Tapiline - UserId: " + userClient.UserID.ToString());
                    outputString.AppendLine("Organisation: " + userClient.Orgname);
                }
                if (!string.IsNullOrEmpty(currentTapiCall.linestatus)) {
                    outputString.AppendLine("letzter Linestatus: " + currentTapiCall.linestatus);
                }
                WriteLog(EventLogEntryType.Information, outputString.ToString());
                if (currLine.Clients.Count > 0) {
                    WriteLogTesttool(outputString.ToString(), "user", currLine.Clients[0].Tapiline);
                }

                lock (this) {
                    // Set on every in-progress event, whether the call is new or known.
                    // ProcessConnectorConnected copies it into the outgoing event's Direction.
                    currLine.direction = "inprogress";
                    WriteLog(EventLogEntryType.Information, "ProcessConnectorInprogress" + Environment.NewLine + "Richtung auf inprogress" + Environment.NewLine + "Tapiline: " + tapiActionObj.CurrLinename + Environment.NewLine + "ConnectorHost: " + connectorHost);
                    // Saves the line under its name, including a call added above.
                    _userServer.Daten.UpdateLineTapiInterface(tapiActionObj.CurrLinename, currLine, "ProcessConnectorInprogress");
                    WriteLog(EventLogEntryType.Information, "ProcessConnectorInprogress - UpdateLineTapiInterface ausgeführt");
                }
            }
            catch (Exception ex) {
                WriteLog(EventLogEntryType.Error, "ProcessConnectorInprogress" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
        }
    }
}
