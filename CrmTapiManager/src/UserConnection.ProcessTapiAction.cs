/*
 * Handles one message received on a user connection's socket. The raw bytes are turned into a
 * TapiAction, and its Type decides the work: acknowledging test sockets, connector line
 * registration, client requests, call-state events and storing call sockets for clients. The type
 * checks are separate if blocks that run in sequence, not an else-if chain. One message can
 * therefore pass through more than one block, and a block that rewrites Type changes what the
 * later blocks see. Along the way the method writes the connection's SocketArt and SocketStatus
 * labels and _testtime, and it reads and updates the line and client records in _userServer.Daten.
 */
#region

using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;

#endregion

namespace CrmTapiManager
{
    internal partial class UserConnection
    {
        /// <summary>
        /// Startet die Behandlung der von Clients empfangenen TAPI-Nachrichten
        /// </summary>
        /// <param name="parameter">
        /// Socket
        /// empfangene TAPI-Nachricht
        /// </param>
        private void ProcessTapiAction(object parameter)
        {
            // The cast runs outside any try block, so a null or wrongly typed parameter throws
            // here, before anything is logged.
            var progressparameter = (ProcessTapiActionInfo) parameter;
            // brauchen wir! socket ist null, wenn der disconnect empfangen wird!
            var handler = progressparameter.handler;
            // The raw bytes are read only by the TapiAction constructor below; everything after
            // that works on the parsed action.
            var receivebytes = progressparameter.receivebytes;
 
            // This block is only diagnostic. The guard skips the line count and the call-stack
            // dump when the server or its data is not set up, and nothing later depends on this
            // block having run.
            if (_userServer != null && _userServer.Daten != null)
            {
                if (_userServer.Daten.TapiLines != null)
                {
                    WriteLog(EventLogEntryType.Information,
                        "ProcessTapiAction - Anzahl der Tapilines: " + _userServer.Daten.TapiLines.Count.ToString(), 6);
                }
                // ShowCallStack runs whenever Daten exists, even when TapiLines is null and the
                // count entry above was skipped.
                _userServer.Daten.ShowCallStack();
            }

            // Objekt TapiAction erstellen
            TapiAction currTapiAction;
            // A parse failure ends the handling of this message. Both handlers log a FailureAudit
            // entry and return, so nothing is sent back on the socket and none of the blocks below
            // run.
            try
            {
                // The constructor gets the logging flag as well as the bytes, and any exception it
                // throws lands in the two handlers below.
                currTapiAction = new TapiAction(receivebytes, _eventLogLogging);
                WriteLog(EventLogEntryType.Information,
                    "ProcessTapiAction - " + currTapiAction.Type + " empfangen", 5, 7000);
            }
            catch (NullReferenceException nre)
            {
                // A NullReferenceException is reported with its Source, while any other exception
                // is reported with its type name; both paths then stop.
                WriteLog(EventLogEntryType.FailureAudit,
                    "User_Connection - ProcessTapiAction - NullReferenceException" + Environment.NewLine +
                    "TapiActionObject konnte nicht erstellt werden" + Environment.NewLine + nre.Message +
                    Environment.NewLine + "Source: " + nre.Source);
                return;
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.FailureAudit,
                      "User_Connection - ProcessTapiAction" + Environment.NewLine +
                      "TapiActionObject konnte nicht erstellt werden" + Environment.NewLine + ex.Message +
                      Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                return;
            }
            // Zum Einrichten des Testsockets vom TapiEditor zu empfangen
            if (currTapiAction.Type == TapiActionType.inittest)
            {
                // The inittest handshake labels this connection as a test listener before the
                // acknowledgement goes out on the same socket.
                SocketArt = "listenertest";
                WriteLog(EventLogEntryType.Information, "inittest empfangen" + Environment.NewLine, 5);
                // Type is replaced in place so that AckTapiAction sends the ack type back. Every
                // later check in this method then sees inittestack instead of inittest, which is
                // not in the exclusion list of the generic block further down.
                currTapiAction.Type = TapiActionType.inittestack;
                AckTapiAction(currTapiAction, handler);
            }
            // Because the inittest block has already changed Type to inittestack, one message can
            // never pass both this block and the one above.
            if (currTapiAction.Type == TapiActionType.listenertest)
            {
                // SocketStatus is set to connected before the listenertestack reply is sent, so
                // the label changes even if the send fails.
                SocketStatus = "connected";
                currTapiAction.Type = TapiActionType.listenertestack;
                AckTapiAction(currTapiAction, handler);
            }

            // Zum TapiConnector zu empfangen
            if ((currTapiAction.Type == TapiActionType.initconnector) || (currTapiAction.Type == TapiActionType.addline) ||
                (currTapiAction.Type == TapiActionType.removeline) ||
                (currTapiAction.Type == TapiActionType.removealllines) ||
                (currTapiAction.Type == TapiActionType.connectortest) ||
                (currTapiAction.Type == TapiActionType.connectorquit) ||
                (currTapiAction.Type == TapiActionType.outcallerror) ||
                (currTapiAction.Type == TapiActionType.outcalldialerror) ||
                (currTapiAction.Type == TapiActionType.endoutcallerror) ||
                (currTapiAction.Type == TapiActionType.outcallbusy) ||
                (currTapiAction.Type == TapiActionType.outcallsuccess))
            {
                // Each case is reachable only because the enclosing condition lists the same
                // eleven types, so a type added to one list must also be added to the other.
                switch (currTapiAction.Type)
                {
                    case TapiActionType.initconnector:
                        // _testtime is stamped before ProcessInitConnector gets the socket. The
                        // testtool entry is written after processing and records the thread that
                        // did the work.
                        _testtime = DateTime.Now;
                        SocketArt = "connector";
                        ProcessInitConnector(currTapiAction, handler);
                        WriteLogTesttool("initconnector empfangen" + Environment.NewLine + "ThreadId: " + Thread.CurrentThread.ManagedThreadId, "connector");
                        break;
                    case TapiActionType.addline:
                        _testtime = DateTime.Now;
                        // Gesendet appears in the event log only when it is non-empty; the line
                        // name is logged in both cases.
                        if (!string.IsNullOrEmpty(currTapiAction.Gesendet))
                            WriteLog(EventLogEntryType.Information,
                                "addline empfangen - gesendet: " + currTapiAction.Gesendet + Environment.NewLine +
                                "Tapiline: " + currTapiAction.CurrLinename);
                        else
                            WriteLog(EventLogEntryType.Information,
                                "addline empfangen - Tapiline: " + currTapiAction.CurrLinename + Environment.NewLine);
                        // The testtool entry is written before ProcessConnectorAddLine runs, so it
                        // shows up even if that call fails.
                        WriteLogTesttool("addline empfangen - Tapiline: " + currTapiAction.CurrLinename + Environment.NewLine + "ThreadId: " + Thread.CurrentThread.ManagedThreadId, "connector");
                        ProcessConnectorAddLine(currTapiAction, handler);
                        break;
                    case TapiActionType.removealllines:
                        WriteLog(EventLogEntryType.Information,
                            "removealllines empfangen - Endpoint: " + _socketRemoteEndPoint + " - Host: " +
                            currTapiAction.Host);
                        // removealllines passes only the host from the message to its handler, not
                        // the action or the socket. Unlike addline and removeline, it leaves
                        // _testtime unchanged.
                        ProcessConnectorRemoveAllLines(currTapiAction.Host);
                        break;
                    case TapiActionType.removeline:
                        // removeline refreshes _testtime and logs the line name before the action
                        // and socket go to ProcessConnectorRemoveLine.
                        _testtime = DateTime.Now;
                        WriteLog(EventLogEntryType.Information,
                            "removeline empfangen - Tapiline: " + currTapiAction.CurrLinename);
                        WriteLogTesttool("removeline empfangen" + Environment.NewLine + "ThreadId: " + Thread.CurrentThread.ManagedThreadId, "connector");
                        ProcessConnectorRemoveLine(currTapiAction, handler);
                        break;
                    case TapiActionType.connectortest:
                        _testtime = DateTime.Now;
                        // When _connectorTestEnable is false, connectortest is dropped here with
                        // no log entry and no reply, although _testtime has already been refreshed
                        // on the line above.
                        if (_connectorTestEnable)
                        {
                            if (!string.IsNullOrEmpty(currTapiAction.Gesendet))
                                WriteLog(EventLogEntryType.Information,
                                    "connectortest empfangen - gesendet: " + currTapiAction.Gesendet + " - ThreadId: " + Thread.CurrentThread.ManagedThreadId, 5);
                            else
                                WriteLog(EventLogEntryType.Information,
                                    "connectortest empfangen - ThreadId: " + Thread.CurrentThread.ManagedThreadId + Environment.NewLine, 5);
                            // SocketStatus becomes connected before ProcessConnectorTest runs, so
                            // the label holds even if the test handler fails.
                            SocketStatus = "connected";
                            WriteLogTesttool("connectortest empfangen" + Environment.NewLine + "ThreadId: " + Thread.CurrentThread.ManagedThreadId, "connector");
                            ProcessConnectorTest(currTapiAction, handler);
                        }
                        break;
                    case TapiActionType.connectorquit:
                        // connectorquit passes only the socket. The five outcall result cases
                        // below pass only the action and get no socket from here.
                        ProcessConnectorQuit(handler);
                        break;
                    case TapiActionType.outcallerror:
                        ProcessConnectorOutcallError(currTapiAction);
                        break;
                    case TapiActionType.outcalldialerror:
                        ProcessConnectorOutcallDialError(currTapiAction);
                        break;
                    case TapiActionType.endoutcallerror:
                        ProcessConnectorEndOutcallError(currTapiAction);
                        break;
                    case TapiActionType.outcallsuccess:
                        ProcessConnectorOutcallSuccess(currTapiAction);
                        break;
                    case TapiActionType.outcallbusy:
                        ProcessConnectorOutcallBusy(currTapiAction);
                        break;
                }
            }

            // Zum Client zu empfangen
            if ((currTapiAction.Type == TapiActionType.userchange) ||
                (currTapiAction.Type == TapiActionType.newcrmfetch) ||
                (currTapiAction.Type == TapiActionType.diagnose) ||
                (currTapiAction.Type == TapiActionType.inverssearch) ||
                (currTapiAction.Type == TapiActionType.quickuserchange)
                || (currTapiAction.Type == TapiActionType.quickuserchangeinit)
                || (currTapiAction.Type == TapiActionType.incalluseractivedirectoryname)
            )
            {
                // diagnose is accepted by the condition above, but this switch has no case for it,
                // so it does nothing in this block.
                switch (currTapiAction.Type)
                {
                    case TapiActionType.newcrmfetch:
                        // newcrmfetch labels the socket and dumps the stored incall socket info if
                        // the server data exists, or logs that it cannot. It then calls
                        // ProcessNewCrmFetch in both cases.
                        SocketArt = "newcrmfetch";
                        if (_userServer != null && _userServer.Daten != null)
                        {
                            _userServer.Daten.ShowAllIncallSocketInfo("ProcessTapiAction - newcrmfetch");
                        }
                        else
                        {
                            WriteLog(EventLogEntryType.Information,
                                "ShowAllIncallSocketInfo kann nicht ausgeführt werden", 4);
                        }
                        ProcessNewCrmFetch(currTapiAction, handler);
                        break;
                    case TapiActionType.userchange:
                        WriteLog(EventLogEntryType.Information,
                            "ProcessTapiAction - userchange empfangen - Command: " + currTapiAction.Command);
                        // Each client request sets SocketArt to its own name before its handler
                        // gets the socket, so the connection keeps that label even if the handler
                        // throws.
                        SocketArt = "userchange";
                        ProcessUserChange(currTapiAction, handler);
                        break;
                    case TapiActionType.inverssearch:
                        SocketArt = "inverssearch";
                        // inverssearch is labelled and passed on here, and it is also on the
                        // exclusion list below, so the line check does not apply to it.
                        ProcessInverseSearch(currTapiAction, handler);
                        break;
                    case TapiActionType.quickuserchangeinit:
                        // quickuserchangeinit and quickuserchange are not on the exclusion list
                        // below, so after their handlers return they also go through the line
                        // check and can trigger a tapilineerror reply.
                        SocketArt = "quickuserchangeinit";
                        ProcessQuickUserChangeInit(currTapiAction, handler);
                        break;
                    case TapiActionType.quickuserchange:
                        SocketArt = "quickuserchange";
                        ProcessQuickUserChange(currTapiAction, handler);
                        break;
                    case TapiActionType.incalluseractivedirectoryname:
                        SocketArt = "incalluseractivedirectoryname";
                        // The log entry for incalluseractivedirectoryname is written before
                        // ProcessTapiUserActiveDirectoryName runs, and it names the requested
                        // line.
                        WriteLog(EventLogEntryType.Information,
                            "Die Abfrage des Active-Directory-Benutzernamens zu der Tapiline " +
                            currTapiAction.CurrLinename + " wurde vom TAPI-Connector empfangen", 3, 23340);
                        ProcessTapiUserActiveDirectoryName(currTapiAction, handler);
                        break;
                }
            }

            // Ansonsten an den TAPI-Benutzer zeugen
            if ((currTapiAction.Type != TapiActionType.clientquit) && (currTapiAction.Type != TapiActionType.telactquit) &&
                (currTapiAction.Type != TapiActionType.userchange) && (currTapiAction.Type != TapiActionType.userchangeack) &&
                (currTapiAction.Type != TapiActionType.userchangeerror) && (currTapiAction.Type != TapiActionType.newcrmfetch) &&
                (currTapiAction.Type != TapiActionType.diagnose) && (currTapiAction.Type != TapiActionType.diagnosetest) &&
                (currTapiAction.Type != TapiActionType.initconnector) && (currTapiAction.Type != TapiActionType.connectorack) &&
                (currTapiAction.Type != TapiActionType.removelineack) && (currTapiAction.Type != TapiActionType.addlineack) &&
                (currTapiAction.Type != TapiActionType.inverssearch))
            {
                // Every type not on the exclusion list reaches this block. That includes connector
                // types handled above, such as addline and connectortest, and the ack types
                // produced by the test handshake. strphone takes the connector line's caller
                // number when the lookup below succeeds and stays empty otherwise; only the
                // initoutcall log reads it.
                string strphone = string.Empty;
                ConnectorLineDaten connectorLineDaten;

                // Prüfen, ob die Tapiline (aktueller Benutzer) angemeldet ist
                // Wenn nicht: tapilineerror
                if (!string.IsNullOrEmpty(currTapiAction.CurrLinename))
                {
                    // The line check runs only when the message names a line. Messages for
                    // TapiTestline skip the connector registry and are only noted in the test tool
                    // log.
                    if (currTapiAction.CurrLinename != @"TapiTestline")
                    {
                        // Die Tapiline muss die gleiche sein, wie im Datensatz des Benutzers!!!!!
                        // Datensatz des Benutzers aktualisieren. Evtl. CallerNumber überschrieben.
                        if (!_userServer.Daten.GetConnectorLineInfo(currTapiAction.CurrLinename,
                            "ProcessTapiAction - 1(" + currTapiAction.Type + ")", out connectorLineDaten))
                        {
                            // The registered line names are collected only so they can be attached
                            // to the log entry that follows the error reply.
                            var sb = new StringBuilder();
                            sb.AppendLine("vom Connector angemeldete Tapilines - Anzahl: " +
                                          _userServer.Daten.ConnectorLines.Keys.Count);
                            foreach (var zl in _userServer.Daten.ConnectorLines.Keys)
                            {
                                sb.AppendLine(zl);
                            }
                            // incalltest on an unregistered line is not rejected. It refreshes
                            // _testtime, runs ProcessIncallTestExt and continues into the later
                            // blocks, where the incalltest case calls ProcessIncallTestExt a
                            // second time. Every other type gets a tapilineerror reply and
                            // returns.
                            if (currTapiAction.Type != TapiActionType.incalltest)
                            {
                                currTapiAction.AckMsg = "Die Tapiline " + currTapiAction.CurrLinename +
                                                        " wurde vom TapiConnector nicht angemeldet.";
                                // The action object is reused as the reply: AckMsg and Type are
                                // overwritten before sending, so the received type is gone after
                                // this point.
                                currTapiAction.Type = TapiActionType.tapilineerror;
                                // A failed send is logged as an error but does not stop the socket
                                // from being stored on the line's clients below.
                                try
                                {
                                    AckTapiAction(currTapiAction, handler);
                                    WriteLog(EventLogEntryType.Information,
                                        "Die Tapiline " + currTapiAction.CurrLinename +
                                        " wurde vom TapiConnector nicht angemeldet" + Environment.NewLine +
                                        "tapilineerror gesendet" + Environment.NewLine + sb + Environment.NewLine,
                                        6);
                                }
                                catch (Exception ex)
                                {
                                    WriteLog(EventLogEntryType.Error,
                                        "User_Connection - Send tapilineerror" + Environment.NewLine + ex.Message +
                                        Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                                }

                                //Um herauszufinden, welcher Client einen Öffnungstelegramm gesendet hat
                                LineDaten linedaten;

                                // The line is not registered with the connector, but if it is
                                // known in the line data, every client of that line gets this
                                // socket as its incallSocket. A later reply can then reach the
                                // client that sent this message.
                                if (_userServer.Daten.GetLine(currTapiAction.CurrLinename, out linedaten))

                                {
                                    for (var zl = 0; zl < linedaten.Clients.Count; zl++)
                                    {
                                        // Each client entry is copied into a local, changed and
                                        // stored back at the same index; if the entries are value
                                        // types, changing only the local would leave the list as
                                        // it was. The line record is written to the registry once
                                        // per client, each time holding the clients updated so
                                        // far.
                                        var client = linedaten.Clients[zl];
                                        client.incallSocket = handler;
                                        linedaten.Clients[zl] = client;
                                        _userServer.Daten.UpdateLineTapiInterface(currTapiAction.CurrLinename, linedaten,
                                            "ProcessTapiAction");

                                        WriteLog(EventLogEntryType.Information,
                                            "IncallSocket gespeichert" + Environment.NewLine +
                                            "Tapiline: " + currTapiAction.CurrLinename + Environment.NewLine + "UserId: " +
                                            linedaten.Clients[zl].UserID);
                                    }
                                }
                                // This return skips the call-state block and the call-socket block
                                // for every unregistered line, whether or not the line data was
                                // found.
                                return;
                            }
                            else
                            {
                                _testtime = DateTime.Now;
                                WriteLog(EventLogEntryType.Information, "testtime aktualisiert", 6);
                                ProcessIncallTestExt(currTapiAction, handler);
                            }
                        }
                        else
                        {
                            // The caller number is read only by the initoutcall log further down.
                            strphone = connectorLineDaten.CallerNumber;
                            // A missing connector socket is only logged; processing continues with
                            // the caller number that was found.
                            if (connectorLineDaten.ConnectorSocket == null)
                                WriteLog(EventLogEntryType.Information,
                                    "Nachricht empfangen, Type: " + currTapiAction.Type + Environment.NewLine +
                                    "Der Connector-Socket ist nicht verfügbar" + Environment.NewLine +
                                    "CallerNumber: " + strphone);
                        }
                    }
                    else
                    {
                        // For TapiTestline, the registration check and the caller number are
                        // skipped, and strphone stays empty.
                        WriteLogTesttool("TapiTestline angemeldet", "user");
                    }
                }

                // Ankommenden Anruf von Connector empfangen
                // Benutzerdaten aktualisieren, Client-Scoket aktualisieren, einrufdaten bereitstellen, Veröffentlichung von Aktionen der Call-History
                if (currTapiAction.Type == TapiActionType.incall ||
                    currTapiAction.Type == TapiActionType.connected ||
                    currTapiAction.Type == TapiActionType.disconnected || 
                    currTapiAction.Type == TapiActionType.hold || 
                    currTapiAction.Type == TapiActionType.inprogress)
                {
                    // While a TapiEditor test socket exists, each incall also goes to
                    // ProcessConnectorIncallTestline. This happens before the line lookup, so the
                    // test path runs even when the line is unknown, unlicensed or has no valid
                    // client.
                    if ((_userServer.Daten.TapiTestSocket != null) && (currTapiAction.Type == TapiActionType.incall))
                    {
                        ProcessConnectorIncallTestline(currTapiAction);
                    }

                    LineDaten linedaten;

                    // Without line data the event is only logged. With line data, each client of
                    // the line is checked and handled on its own, so an incall on a line with two
                    // qualifying clients runs the incall handler twice.
                    if (_userServer.Daten.GetLine(currTapiAction.CurrLinename, out linedaten))
                    {
                        for (var zl = 0; zl < linedaten.Clients.Count; zl++)
                        {
                            // licensed belongs to the line, not to the client, so it gives the
                            // same answer on every pass. Each failed check writes its own entry
                            // and skips that client: an unlicensed line with three clients writes
                            // three identical entries.
                            if (linedaten.licensed)
                            {
                                // A client without a user id is skipped with a log entry; the
                                // other clients of the line are still checked.
                                if (linedaten.Clients[zl].UserID != Guid.Empty)
                                {
                                    // maxleninternnumber must be zero or more. A negative value
                                    // skips the client and logs that the stored length is
                                    // unusable.
                                    if (linedaten.Clients[zl].telefondaten.maxleninternnumber >= 0)
                                    {
                                        // The earlier lookup does not run for empty line names or
                                        // TapiTestline, so this per-client lookup decides whether
                                        // the event is processed at all. On a line with several
                                        // clients the registry is queried once for each client.
                                        if (_userServer.Daten.GetConnectorLineInfo(currTapiAction.CurrLinename,
                                            "ProcessTapiAction - 2(" + currTapiAction.Type + ")", out connectorLineDaten))
                                        {
                                            switch (currTapiAction.Type)
                                            {
                                                // Each call-state case refreshes _testtime and sets
                                                // SocketStatus to the matching label. Its processing
                                                // runs inside lock (this), so it cannot overlap with
                                                // other code that locks on this same connection
                                                // object.
                                                case TapiActionType.incall:
                                                    // An exception from the incall path is logged, and
                                                    // the loop moves on to the next client. The
                                                    // connected, disconnected, hold and inprogress cases
                                                    // have no such handler, so an exception there leaves
                                                    // the method.
                                                    try
                                                    {
                                                        _testtime = DateTime.Now;
                                                        lock (this)
                                                        {
                                                            // For incall, the status is set inside the lock, so
                                                            // another section that locks on this object cannot
                                                            // run between the label change and
                                                            // ProcessConnectorIncall.
                                                            SocketStatus = "incall";
                                                            if (!string.IsNullOrEmpty(currTapiAction.Gesendet))
                                                                WriteLog(EventLogEntryType.Information,
                                                                    "Incall_Connection" + Environment.NewLine +
                                                                    "Tapiline: " + currTapiAction.CurrLinename +
                                                                    Environment.NewLine +
                                                                    "incall vom TapiConnector empfangen - gesendet: " +
                                                                    currTapiAction.Gesendet + Environment.NewLine, 4);
                                                            else
                                                                WriteLog(EventLogEntryType.Information,
                                                                    "Incall_Connection" + Environment.NewLine +
                                                                    "Tapiline: " + currTapiAction.CurrLinename +
                                                                    Environment.NewLine +
                                                                    "incall vom TapiConnector empfangen" +
                                                                    Environment.NewLine, 4);
                                                            // ProcessConnectorIncall gets the current client
                                                            // entry, so each qualifying client on the line is
                                                            // processed with its own data.
                                                            ProcessConnectorIncall(
                                                                linedaten.Clients[zl], currTapiAction,
                                                                true, false, null);
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        WriteLog(EventLogEntryType.Error,
                                                            "ProcessTapiAction - incall empfangen" + Environment.NewLine +
                                                            ex.Message + Environment.NewLine + "ExceptionType: " +
                                                            ex.GetType().Name);
                                                    }
                                                    break;
                                                case TapiActionType.connected:
                                                    _testtime = DateTime.Now;
                                                    lock (this)
                                                    {
                                                        // Like incall, connected sets its status inside the
                                                        // lock before logging and calling
                                                        // ProcessConnectorConnected with the current client.
                                                        SocketStatus = "incallconnected";                                                        
                                                        if (!string.IsNullOrEmpty(currTapiAction.Gesendet))
                                                            WriteLog(EventLogEntryType.Information,
                                                                "Incall_Connection" + Environment.NewLine + "Tapiline: " +
                                                                currTapiAction.CurrLinename + Environment.NewLine +
                                                                "connected vom TapiConnector empfangen - gesendet: " +
                                                                currTapiAction.Gesendet + Environment.NewLine);
                                                        else
                                                            WriteLog(EventLogEntryType.Information,
                                                                "Incall_Connection" + Environment.NewLine + "Tapiline: " +
                                                                currTapiAction.CurrLinename + Environment.NewLine +
                                                                "connected vom TapiConnector empfangen" +
                                                                Environment.NewLine);
                                                        ProcessConnectorConnected(linedaten.Clients[zl],
                                                            currTapiAction);
                                                    }
                                                    break;
                                                case TapiActionType.disconnected:
                                                    _testtime = DateTime.Now;
                                                    // Unlike incall and connected, disconnected, hold
                                                    // and inprogress set SocketStatus before taking the
                                                    // lock.
                                                    SocketStatus = "disconnected";
                                                    lock (this)
                                                    {
                                                        WriteLog(EventLogEntryType.Information,
                                                            "Incall_Connection" + Environment.NewLine + "Tapiline: " +
                                                            currTapiAction.CurrLinename + Environment.NewLine +
                                                            "disconnected vom TapiConnector empfangen" +
                                                            Environment.NewLine);
                                                        ProcessConnectorDisconnected(linedaten.Clients[zl],
                                                            currTapiAction);
                                                    }
                                                    break;
                                                case TapiActionType.hold:
                                                    _testtime = DateTime.Now;
                                                    SocketStatus = "hold";
                                                    lock (this)
                                                    {
                                                        WriteLog(EventLogEntryType.Information,
                                                            "Incall_Connection" + Environment.NewLine + "Tapiline: " +
                                                            currTapiAction.CurrLinename + Environment.NewLine +
                                                            "hold vom TapiConnector empfangen" + Environment.NewLine, 4);
                                                        // hold and inprogress pass only the action, not the
                                                        // client. With several qualifying clients, their
                                                        // handler runs once per client with the same
                                                        // argument.
                                                        ProcessConnectorHold(currTapiAction);
                                                    }
                                                    break;
                                                case TapiActionType.inprogress:
                                                    _testtime = DateTime.Now;
                                                    SocketStatus = "inprogress";
                                                    lock (this)
                                                    {
                                                        WriteLog(EventLogEntryType.Information,
                                                            "Incall_Connection" + Environment.NewLine + "Tapiline: " +
                                                            currTapiAction.CurrLinename + Environment.NewLine +
                                                            "inprogress vom TapiConnector empfangen" + Environment.NewLine, 4);
                                                        ProcessConnectorInprogress(currTapiAction);
                                                    }
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            // The line passed the earlier check, but the connector
                                            // registration is not found now, so the event is only
                                            // logged for this client.
                                            var zn = currTapiAction.Type + " empfangen - Die Tapiline: " +
                                                     currTapiAction.CurrLinename + " ist nicht angemeldet";
                                            WriteLog(EventLogEntryType.Information, zn, 6);
                                        }
                                    }
                                    else
                                    {
                                        var zn = "Die maximale Länge der internen Nummer aus dem TapiInterface-Datensatz nicht ungültig";
                                        WriteLog(EventLogEntryType.Information, zn, 6);
                                    }
                                }
                                else
                                {
                                    var zn = currTapiAction.Type + " empfangen - Tapiline: " +
                                             currTapiAction.CurrLinename + Environment.NewLine + "keine UserId";
                                    WriteLog(EventLogEntryType.Information, zn, 6);
                                }
                            }
                            else
                            {
                                var zn = "Die Tapiline " + currTapiAction.CurrLinename +
                                         " ist nicht lizensiert - MessageType: " + currTapiAction.Type +
                                         Environment.NewLine;
                                WriteLog(EventLogEntryType.Information, zn, 6);
                            }

                        }
                    }
                    else
                    {
                        WriteLog(EventLogEntryType.Information,
                            currTapiAction.Type + " empfangen" + Environment.NewLine + "Der Tapiline " +
                            currTapiAction.CurrLinename + " wurde kein Tapi-Benutzer zugewiesen.", 4);
                    }
                }
                    // This condition shares no type with the call-state list above, so a message
                    // reaches at most one of the two blocks. The generic block's exclusion list
                    // and the return for unregistered lines still apply first.
                    if (currTapiAction.Type == TapiActionType.initincall ||
                        currTapiAction.Type == TapiActionType.incalltest ||
                        currTapiAction.Type == TapiActionType.initoutcall ||
                        currTapiAction.Type == TapiActionType.outcall ||
                        currTapiAction.Type == TapiActionType.endoutcall ||
                        currTapiAction.Type == TapiActionType.phonecalltest ||
                        currTapiAction.Type == TapiActionType.incallphonecall)
                {
                    switch (currTapiAction.Type)
                    {
                        case TapiActionType.initincall:
                            _testtime = DateTime.Now;
                            // SocketStatus and SocketArt change only when ProcessInitIncallExt
                            // returns true; on false the socket keeps its previous labels.
                            if (ProcessInitIncallExt(currTapiAction, handler))
                            {
                                SocketStatus = "initincall";
                                SocketArt = "incall";
                            }
                            break;
                        case TapiActionType.incalltest:
                            _testtime = DateTime.Now;
                            SocketStatus = "connected";
                            // This runs for incalltest on registered lines, empty line names and
                            // TapiTestline. It also runs on unregistered lines, where
                            // ProcessIncallTestExt has already been called once above.
                            ProcessIncallTestExt(currTapiAction, handler);
                            break;
                        case TapiActionType.incallphonecall:
                            // incallphonecall labels the socket before the lookup, so the labels
                            // change even when the line is not found.
                            SocketStatus = "incallphonecall";
                            SocketArt = "incallphonecall";
                            WriteLog(EventLogEntryType.Information,
                                "incallphonecall empfangen" + Environment.NewLine +
                                "Tapi-BenutzerId: " + currTapiAction.UserId + Environment.NewLine +
                                "Tapiline: " + currTapiAction.CurrLinename +
                                Environment.NewLine + "CallIdentity: "+ currTapiAction.CallIdentity);

                            try
                            {
                                // Storing the call socket for incallphonecall runs under lock
                                // (this). The inner try keeps one failing client from ending the
                                // loop, and the outer try catches failures in the lookup itself.
                                lock (this)
                                {
                                    LineDaten linedaten;

                                    if (_userServer.Daten.GetLine(currTapiAction.CurrLinename, out linedaten))
                                    {
                                        WriteLog(EventLogEntryType.Information,
                                            "incallphonecall empfangen - IncallPhoneCallSocket soll gespeichert werden - Tapiline: " +
                                            currTapiAction.CurrLinename + " - Anzahl der Benutzer für diese Tapiline: " +
                                            linedaten.Clients.Count, 6);
                                        // Every client of the line is visited. The log entry
                                        // records each client's user id next to the sender's
                                        // UserId, but the two are not compared.
                                        for (var ix = 0; ix < linedaten.Clients.Count; ix++)
                                        {
                                            WriteLog(EventLogEntryType.Information,
                                                "incallphonecall empfangen - IncallPhoneCallSocket soll gespeichert werden - Name der Tapiline: " +
                                                linedaten.Clients[ix].Name + " - Tapi-Benutzer: " +
                                                linedaten.Clients[ix].UserID + " - aktueller Benutzer: " +
                                                currTapiAction.UserId, 5);

                                            try
                                            {
                                                // This check depends only on the line and
                                                // CallIdentity, not on the client index, so either
                                                // every client of the line is processed or none is.
                                                // With two clients and a known call id, the registry
                                                // is written twice and ProcessIncallPhonecall runs
                                                // twice.
                                                if (linedaten.Calls.ContainsKey(currTapiAction.CallIdentity))
                                                {
                                                    WriteLog(EventLogEntryType.Information,
                                                    "ProcessTapiAction - IncallPhoneCallSocket wird gespeichert - Name der Tapiline: " +
                                                    linedaten.Clients[ix].Name + " - Tapi-Benutzer: " +
                                                    linedaten.Clients[ix].UserID + " - aktueller Benutzer: " +
                                                    currTapiAction.UserId, 6);
                                                // The socket's state is logged before anything is
                                                // stored. A null handler is logged and still passed
                                                // on to ProcessIncallPhonecall.
                                                if (handler != null)
                                                {
                                                    WriteLog(EventLogEntryType.Information, 
                                                        "ProcessTapiAction - incallphonecall empfangen - zu speichernder Socket - Connected: " + handler.Connected);
                                                }
                                                else
                                                {
                                                    WriteLog(EventLogEntryType.Information, 
                                                        "ProcessTapiAction - incallphonecall empfangen - zu speichernder Socket ist null");
                                                }
                                                // The line record is written back to the registry
                                                // before ProcessIncallPhonecall gets the client
                                                // entry and the socket.
                                                _userServer.Daten.UpdateLineTapiInterface(currTapiAction.CurrLinename,
                                                        linedaten,
                                                        "ProcessTapiAction - incallphonecall");
                                                WriteLog(EventLogEntryType.Information,
                                                    "ProcessTapiAction - Linedaten aktualisiert");
                                                ProcessIncallPhonecall(currTapiAction, linedaten.Clients[ix], handler);
                                            }
                                            }
                                            catch (NullReferenceException nex)
                                            {
                                                WriteLog(EventLogEntryType.Error, "IncallPhonecallSocket speichern - NullReferenceException - Name der Tapiline: " +
                                                    linedaten.Clients[ix].Name + Environment.NewLine + nex.Message +
                                                    Environment.NewLine + "StackTrace: " + nex.StackTrace);
                                            }
                                            catch (Exception ex)
                                            {
                                                WriteLog(EventLogEntryType.Error, "IncallPhonecallSocket speichern - Name der Tapiline: " +
                                                    linedaten.Clients[ix].Name + Environment.NewLine + ex.Message +
                                                    Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                                            }
                                        }
                                    }
                                    else
                                        WriteLog(EventLogEntryType.Information,
                                            "incallphonecall - Die Tapiline " + currTapiAction.CurrLinename +
                                            " ist nicht verfügbar." + Environment.NewLine);
                                }
                            }
                            catch (Exception ex)
                            {
                                WriteLog(EventLogEntryType.Error,
                                      "ProcessTapiAction - incallphonecall empfangen - IncallPhoneCallSocket speichern" +
                                      Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " +
                                      ex.GetType().Name + Environment.NewLine);
                            }


                            break;
                        case TapiActionType.initoutcall:
                            _testtime = DateTime.Now;
                            // initoutcall only labels the socket and logs. The logged caller
                            // number comes from the connector lookup above, or is empty when the
                            // line name was empty or TapiTestline.
                            SocketArt = "outcall";
                            SocketStatus = "initoutcall";
                            WriteLog(EventLogEntryType.Information,
                                "initoutcall empfangen" + Environment.NewLine + "Command: " + currTapiAction.Command +
                                Environment.NewLine + "CallerNumber: " + strphone + Environment.NewLine);
                            break;
                        case TapiActionType.outcall:
                            // The outcall details are gathered in one StringBuilder so they form a
                            // single log entry. Command is added only when it is non-empty.
                            var sboutcall = new StringBuilder();
                            sboutcall.AppendLine("User_Connection - outcall empfangen");
                            sboutcall.AppendLine("Version: " + currTapiAction.PhonecallVersion);
                            sboutcall.AppendLine("Nummer: " + currTapiAction.CalledNumber);
                            sboutcall.AppendLine("Tapiline: " + currTapiAction.CurrLinename);
                            // Linename changes only when the message carries a line name, so an
                            // outcall without one keeps the earlier value.
                            if (!string.IsNullOrEmpty(currTapiAction.CurrLinename)) Linename = currTapiAction.CurrLinename;
                            if (!string.IsNullOrEmpty(currTapiAction.Command))
                                sboutcall.AppendLine("Command: " + currTapiAction.Command);
                            WriteLog(EventLogEntryType.Information, sboutcall.ToString());
                            SocketArt = "outcall";
                            SocketStatus = "outcall";
                            break;
                        case TapiActionType.endoutcall:
                            // endoutcall only writes a log entry and leaves SocketArt and
                            // SocketStatus as they were.
                            WriteLog(EventLogEntryType.Information,
                                "User_Connection - endoutcall empfangen");
                            break;
                        case TapiActionType.phonecalltest:
                            // phonecalltest refreshes _testtime and marks the socket as connected;
                            // this method sends no reply for it.
                            _testtime = DateTime.Now;
                            WriteLog(EventLogEntryType.Information,
                                "outcalltest empfangen" + Environment.NewLine + "Tapiline: " +
                                currTapiAction.CurrLinename + Environment.NewLine + "ThreadId: " +
                                Thread.CurrentThread.ManagedThreadId + Environment.NewLine, 5);
                            SocketStatus = "connected";
                            break;
                        // The enclosing condition lists exactly the seven types that have cases
                        // above, so this default is never reached from here.
                        default:
                            break;
                    }
                }

            }
        }
    }
}
