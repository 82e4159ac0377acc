/*
 * Registers incall clients on a user's TAPI lines and answers incall test requests that arrive
 * over plain sockets. ProcessInitIncallExt reads the user's lines from _userServer.Daten and
 * rejects organisation mismatches and connection errors. It then walks each line's client entries,
 * decides whether the new socket takes over, writes the changed entry back with
 * UpdateLineTapiInterface and sends one collected acknowledgement. On a takeover,
 * SendFaultToOldWebSocket and SendfaultToOldSocket push a fault action to the displaced
 * connection. ProcessIncallTest reads the Linename and TapiUser fields that ProcessInitIncallExt
 * fills, so it reports on the line chosen by the latest init call.
 */
using Microsoft.Xrm.Sdk;

using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CrmTapiManager
{
    internal partial class UserConnection
    {
        /// <summary>
        /// Verarbeitet die Registrationsaktionen der IncallClients
        /// Ruft aus den Benutzerdaten die Clients ab, die für die ermittelte Tapileitung angemeldet sind
        /// Untersheidet die angemeldeten und die aktuell neu anzumeldenden Clients anhand der Parameter "incallClient" und "registration"
        /// Führt folgende Definitionen / Hinweise:
        /// An einer Tapileitung kann eig nur ein Client angemeldet werden
        /// Clienttypen:
        /// CrmTapiNotifier oder CrmTapiOutlookClient (Formclient): ist startclient (registration = auto)
        /// WebClient requestclient (wird vom Browser gestartet, registration = manuell)
        /// </summary>
        /// <returns>bool: success</returns>
        private bool ProcessInitIncallExt(TapiAction tapiActionObject, Socket handler)
        {
            // The method returns false on every early exit and on any exception. It returns true
            // once the acknowledgement step is reached, even when the collected result is a fault,
            // for example an automatic web client refused on a line held by a form client. status
            // names the branch reached last. It is passed to SendfaultToOldSocket for its log text
            // and printed when a NullReferenceException is caught, so it shows how far the client
            // loop got.
            string status = "start";
            try
            {
                // A missing socket ends the call before any field is touched, so everything below
                // can write to handler and acknowledge over it.
                if (handler != null)
                {
                    WriteLog(EventLogEntryType.Information,
                        "ProcessInitIncallExt - Type: "
                        + tapiActionObject.Type.ToString());
                }
                else
                {
                    WriteLog(EventLogEntryType.Error,
                        "ProcessInitIncallExt - WebSocketClient ist null");
                    return false;
                }

                // TapiUser is stored before any check can fail, so it stays set even when this
                // call later returns false. ProcessIncallTest matches client entries against it.
                TapiUser = tapiActionObject.UserId;

                string tapiLinename = string.Empty;
                Popupdaten popupdaten;

                if (_userServer.Daten != null)
                {
                    // Linenames holds every line assigned to the user and drives both the Lines
                    // array in the response and the main loop below. GetLineFromUser separately
                    // yields the user's own line and the popup settings through popupdaten.
                    Linenames = _userServer.Daten.GetLinesFromUser(tapiActionObject.UserId, "ProcessInitIncallExt");

                    // popupdaten is assigned only by this call. The else branch returns, so the
                    // value is always set before the open-phonecall setting is read below.
                    tapiLinename = _userServer.Daten.GetLineFromUser(tapiActionObject.UserId, out popupdaten);
                    WriteLog(EventLogEntryType.Information,
                        "ProcessInitIncallExt - Tapiline From User: " + tapiLinename);
                }
                else
                {
                    // Without user data nothing can be resolved, so the call stops without
                    // acknowledging and the client gets no reply.
                    WriteLog(EventLogEntryType.Warning,
                       "ProcessInitIncallExt - Daten nicht verfügbar");
                    return false;
                }

                // The open-phonecall setting is copied now and returned to the client further down
                // as an invariant-culture string.
                int OpenPhonecall = popupdaten.openphonecall;

                // A line name sent by the client wins over the one stored for the user. For
                // example, CurrLinename "" with a stored line "L1" gives Linename "L1", while
                // CurrLinename "L2" gives "L2" whatever is stored.
                Linename = string.IsNullOrEmpty(tapiActionObject.CurrLinename)
                    ? tapiLinename
                    : tapiActionObject.CurrLinename;

                // IncallVersion is only remembered on the instance here; this method does not read
                // it again.
                IncallVersion = tapiActionObject.IncallVersion;

                // An empty line name is only logged. Processing continues, and the loop below
                // still runs over Linenames.
                if (string.IsNullOrEmpty(Linename))
                {
                    WriteLog(EventLogEntryType.Information,
                            "Für den Nutzer mit der Id "
                            + tapiActionObject.UserId.ToString()
                            + " wurde keine Tapiline gefunden"
                            + Environment.NewLine, 6);
                }

                // faultMsg stays empty only when the manager has an organisation and it equals the
                // request's organisation, ignoring case.
                string faultMsg = string.Empty;

                // The organisation check has two levels: the exact comparison only logs, and the
                // case-insensitive one decides. "OrgA" against "orga" produces a warning but no
                // fault, whereas "OrgA" against "OrgB" sets faultMsg. A null Organisation in the
                // request makes ToLower throw, which lands in the NullReferenceException handler
                // and returns false.
                if (!string.IsNullOrEmpty(_userServer.Daten.OrgUniqueName))
                {
                    if (_userServer.Daten.OrgUniqueName != tapiActionObject.Organisation)
                    {
                        WriteLog(EventLogEntryType.Warning,
                                "ProcessInitIncallExt - Organisation TapiManager: "
                                + _userServer.Daten.OrgUniqueName
                                + " - Organisation Benutzer: "
                                + tapiActionObject.Organisation);
                    }
                    if (_userServer.Daten.OrgUniqueName.ToLower() != tapiActionObject.Organisation.ToLower())
                    {
                        faultMsg =
                            "Die TapiManager-Organisation " + _userServer.Daten.OrgUniqueName + Environment.NewLine
                            + "stimmt nicht mit der Organisation des Benutzers "
                            + tapiActionObject.Organisation + " überein";

                        WriteLog(EventLogEntryType.Warning, faultMsg + Environment.NewLine);
                    }
                }
                else
                {
                    // A missing organisation on the manager side is treated like a mismatch.
                    faultMsg = "Die Crm-Organisation ist nicht verfügbar";
                    WriteLog(EventLogEntryType.Warning,
                        faultMsg + Environment.NewLine);
                }

                // faultMsg only feeds the log; the client always receives the fixed mismatch text,
                // also when the organisation was merely unavailable. The fault is acknowledged
                // only while the socket is still connected, and the call returns false either way.
                if (!string.IsNullOrEmpty(faultMsg))
                {
                    tapiActionObject.Type = TapiActionType.fault;
                    tapiActionObject.AckMsg = "Die CRM Organisation des Benutzers stimmt"
                            + " nicht mit der Organisation des TAPI Managers überein";
                    if (handler != null && handler.Connected)
                    {
                        AckTapiAction(tapiActionObject, handler);
                    }
                    return false;
                }

                // CheckIncallConnection has two outcomes that matter here. A false result ends the
                // call without any reply. A true result with a non-empty tapilineError is sent
                // back as a tapilineerror action.
                if (!CheckIncallConnection(handler, false, out string tapilineError))
                {
                    return false;
                };

                if (!string.IsNullOrEmpty(tapilineError))
                {
                    tapiActionObject.Type = TapiActionType.tapilineerror;
                    tapiActionObject.AckMsg = tapilineError;
                    if (handler != null && handler.Connected)
                    {
                        AckTapiAction(tapiActionObject, handler);
                    }
                    return false;
                }

                // From here the request object becomes the response. It gets the resolved line,
                // the popup setting, the full list of line names and, if the client sent none, the
                // registration mode "auto", which the web-client branch below compares against
                // "manuell" and "auto".
                tapiActionObject.CurrLinename = Linename;

                // The integer is formatted with the invariant culture, so the text does not depend
                // on the server's regional settings.
                tapiActionObject.OpenPhonecall = OpenPhonecall.ToString(CultureInfo.InvariantCulture);

                if (string.IsNullOrEmpty(tapiActionObject.Registration))
                {
                    tapiActionObject.Registration = "auto";
                }

                tapiActionObject.CurrLinenames = Linenames;

                // Creates one TapiLine per line name, in the same order as Linenames. A null
                // Linenames would throw here and be reported through the NullReferenceException
                // handler with status "start".
                tapiActionObject.Lines = new TapiAction.TapiLine[Linenames.Count];
                for (int i = 0; i < Linenames.Count; i++)
                {
                    tapiActionObject.Lines[i].Linename = Linenames[i];
                }

                // Writes one multi-line log entry summarising the request after the defaults were
                // applied.
                StringBuilder sb = new StringBuilder();

                sb.AppendLine("ProcessInitIncallExt");
                sb.AppendLine("Tapiline: " + tapiActionObject.CurrLinename);
                sb.AppendLine("Command: " + tapiActionObject.Command);
                sb.AppendLine("Registration: " + tapiActionObject.Registration);
                sb.AppendLine("UserId: " + tapiActionObject.UserId);
                sb.AppendLine("Organisation: " + tapiActionObject.Organisation);
                sb.AppendLine("IncallClient: " + tapiActionObject.IncallClient);
                WriteLog(EventLogEntryType.Information, sb.ToString());

                // The user's organization service is fetched once before the loop. It is stored
                // into a client entry only in the branch where no client is connected yet. Without
                // it the call returns false and sends no reply.
                IOrganizationService userService = _userServer.Daten.GetUserService(tapiActionObject.UserId);

                if (userService == null)
                {
                    WriteLog(EventLogEntryType.Warning,
                        "ProcessInitIncallExt - Der User-Service für den Benutzer mit der"
                        + " Tapiline " + tapiActionObject.CurrLinename +
                        " ist nicht verfügbar"
                        + Environment.NewLine);
                    return false;
                }

                // Purely diagnostic: logs how many lines the user has and each of their names.
                if (Linenames != null && Linenames.Count > 0)
                {
                    WriteLog(EventLogEntryType.Information,
                        "ProcessInitIncallExt - Anzahl der Tapilines: " + Linenames.Count);
                    foreach (string ln in Linenames)
                    {
                        WriteLog(EventLogEntryType.Information,
                            "ProcessInitIncallExt - Linename: " + ln);
                    }
                }

                // Collects one text line per processed line or client entry, including successful
                // takeovers, and becomes AckMsg after the loop. For a user with lines L1 and L2,
                // where L1 is taken over and L2 is missing, the message holds two lines in that
                // order.
                StringBuilder faultBuilder = new StringBuilder();

                foreach (string actLinename in Linenames)
                {
                    // When the line is not in the cached data, the TAPI interface is fetched again
                    // and the next GetLine call repeats the lookup. The timestamp taken before the
                    // fetch is written into DateTimeFetchTapiInterfaceSucessModified only after a
                    // fetch without error. For a fetch started at t, the property then holds t
                    // minus one second; after a failed fetch it is not set here.
                    if (!_userServer.Daten.GetLine(actLinename, out LineDaten actLinedaten))
                    {
                        DateTime restoreDateTimeFetchTapiInterfaceSucessModified = DateTime.Now.AddSeconds(-1);
                        string statusMsg = _userServer.Daten.FetchTapiInterface(false,
                                                tapiActionObject.CurrDatasetId,
                                                true,
                                                out bool fetchError,
                                                out string reFetchedTapiline,
                                                out bool licenseAvailable,
                                                out bool licensed);

                        if (!fetchError)
                        {
                            _userServer.Daten.DateTimeFetchTapiInterfaceSucessModified =
                                restoreDateTimeFetchTapiInterfaceSucessModified;
                        }

                        // The refetch is logged only when it returned both a status text and a
                        // line name.
                        if (!string.IsNullOrEmpty(statusMsg) && !string.IsNullOrEmpty(reFetchedTapiline))
                        {
                            WriteLog(EventLogEntryType.Information,
                                                  $"Benutzerdaten neu ausgelesen{Environment.NewLine}" +
                                                  $"{statusMsg}{Environment.NewLine}Tapiline: {reFetchedTapiline}");
                        }
                    }

                    // This second lookup decides. A line still missing after the refetch goes to
                    // the else branch at the end of the loop body and is reported as a fault.
                    if (_userServer.Daten.GetLine(actLinename, out LineDaten linedaten))
                    {
                        WriteLog(EventLogEntryType.Information,
                            "ProcessInitIncallExt - Tapiline: " + actLinename);
                        // alle Clients abrufen, die an dieser Tapileitung registriert sind
                        for (int i = 0; i < linedaten.Clients.Count; i++)
                        {
                            // Both names are display names built from short client codes. "form",
                            // "outlook" and "web" map to fixed names, and any other code,
                            // including empty or null, is used as it stands. incallClientName
                            // describes the client already stored on the entry; actionClientName
                            // describes the client sending this request.
                            string incallClientName = string.Empty;
                            string actionClientName = string.Empty;
                            if (linedaten.Clients[i].incallClient == "form")
                            {
                                incallClientName = "CrmTapiNotifier";
                            }
                            else if (linedaten.Clients[i].incallClient == "outlook")
                            {
                                incallClientName = "CrmTapiOutlookClient";
                            }
                            else if (linedaten.Clients[i].incallClient == "web")
                            {
                                incallClientName = "WebClient";
                            }
                            else
                            {
                                incallClientName = linedaten.Clients[i].incallClient;
                            }
                            // An empty stored code is logged as "leer", so the log still shows
                            // that the entry had no client type.
                            if (!string.IsNullOrEmpty(incallClientName))
                            {
                                WriteLog(EventLogEntryType.Information,
                                    "ProcessInitIncallExt - incallClientName: " + incallClientName);
                            }
                            else
                            {
                                WriteLog(EventLogEntryType.Information,
                                    "ProcessInitIncallExt - incallClientName: leer");
                            }
                            // actionClientName depends only on the request, so every entry
                            // recomputes the same value. It ends up in the messages of each
                            // takeover.
                            if (tapiActionObject.IncallClient == "form")
                            {
                                actionClientName = "CrmTapiNotifier";
                            }
                            else if (tapiActionObject.IncallClient == "outlook")
                            {
                                actionClientName = "CrmTapiOutlookClient";
                            }
                            else if (tapiActionObject.IncallClient == "web")
                            {
                                actionClientName = "WebClient";
                            }
                            else
                            {
                                actionClientName = tapiActionObject.IncallClient;
                            }
                            WriteLog(EventLogEntryType.Information,
                                "ProcessInitIncallExt - actionClientName: " + actionClientName);
                            // die passende User- und Tapiline suchen
                            if (linedaten.Clients[i].UserID == tapiActionObject.UserId
                                && linedaten.Clients[i].Tapiline == actLinename)
                            {
                                // Only entries with the requesting user's id on the current line
                                // get here; entries for other users or lines are only logged in
                                // the else branch. For a licensed line the direction is set to
                                // "incall" and saved at once, before any client decision. It
                                // therefore stays saved even if the call returns false a few steps
                                // later.
                                if (linedaten.licensed)
                                {
                                    status = "licensed";
                                    // Richtung auf incall setzen
                                    linedaten.direction = "incall";
                                    _userServer.Daten.UpdateLineTapiInterface(actLinename,
                                        linedaten,
                                        "ProcessInitIncallExt - Richtung auf incall");
                                    WriteLog(EventLogEntryType.Information,
                                        "ProcessInitIncallExt - Tapiline: "
                                        + actLinename + " - Richtung auf eingehend gesetzt", 4);
                                    // The new socket is stored straight away only when neither
                                    // stored connection is usable: the WebSocket is null or not
                                    // Open, and the Socket is null or not connected. An Open
                                    // WebSocket alone, or a connected Socket alone, sends the
                                    // entry on to the takeover rules below. For example, a null
                                    // WebSocket with a disconnected Socket ends here, while a null
                                    // WebSocket with a connected Socket does not.
                                    if ((linedaten.Clients[i].incallWebSocket == null)
                                        || (linedaten.Clients[i].incallWebSocket != null
                                          && linedaten.Clients[i].incallWebSocket.State != WebSocketState.Open))
                                    {
                                        if ((linedaten.Clients[i].incallSocket == null) ||
                                            (linedaten.Clients[i].incallSocket != null &&
                                            !linedaten.Clients[i].incallSocket.Connected))
                                        {
                                            // Nothing is taken over here, yet the response becomes
                                            // ready and the message tells the user that no client
                                            // was registered yet.
                                            status = "auf dieser Tapiline ist noch kein Client angemeldet"
                                                + " oder der vorhandene Socket ist nicht verbunden";
                                            tapiActionObject.Type = TapiActionType.ready;
                                            // faultBuilder gets this note even though the outcome
                                            // is a successful registration.
                                            faultBuilder.AppendLine("Auf der Tapiline " + actLinename
                                                + " ist noch kein Client angemeldet");
                                            WriteLog(EventLogEntryType.Information,
                                                "ProcessInitIncallExt - Auf der Tapiline "
                                                + actLinename + " ist noch kein Client angemeldet");
                                            // die übergebenen Daten in die Linedaten schreiben
                                            ClientKey tempClient = linedaten.Clients[i];
                                            // The entry is read into a local, changed and written
                                            // back to the same index. The whole LineDaten is then
                                            // passed to UpdateLineTapiInterface, so the stored
                                            // line sees the new socket, service and client code.
                                            // This branch leaves incallReconnected unchanged,
                                            // unlike the takeover branches.
                                            tempClient.incallSocket = handler;
                                            tempClient.userService = userService;
                                            tempClient.incallClient = tapiActionObject.IncallClient;
                                            linedaten.Clients[i] = tempClient;
                                            _userServer.Daten.UpdateLineTapiInterface(actLinename,
                                                linedaten,
                                                "ProcessInitIncallExt - IncallSocket und UserService gespeichert");
                                            // Moves on to the next client entry and skips the
                                            // takeover rules below for this one.
                                            continue;
                                        }
                                    }

                                    // falls in einem App-Client der NEU-Button gedrückt wird,
                                    // darf keine zweite Anmeldung direkt erfolgen
                                    // außer bei form- oder outlook-client
                                    if (linedaten.Clients[i].incallClient == string.Empty)
                                    {
                                        // Only an empty string stops here; a null code passes this
                                        // test and is handled by the web branch below. The return
                                        // leaves without an acknowledgement, while the direction
                                        // change and any entries already saved for earlier lines
                                        // stay saved.
                                        WriteLog(EventLogEntryType.Information,
                                            "ProcessInitIncallExt - angemeldeter IncallClient kann nicht identifiziert werden");
                                        return false;
                                    }

                                    // falls der alte Client ein webclient war, der sich über die Hauptseite
                                    // sowohl verbinden (handler != null),
                                    // oder nur anmelden (handler == null) möchte
                                    // soll immer der neue webclient den incall wieder an
                                    // übernehmen. Die alte Anmeldung wird beendet
                                    if (string.IsNullOrEmpty(linedaten.Clients[i].incallClient)
                                        || (linedaten.Clients[i].incallClient == "web"))
                                    {
                                        // A stored web client, or an entry whose code is null, is
                                        // replaced by the new client whatever its type and
                                        // registration mode. Both old connections get the same
                                        // takeover text before the entry is rewritten.
                                        status = "webclient ist angemeldet"
                                            + " - Verbindung übernehmen";

                                        if (handler != null && linedaten.Clients[i].incallWebSocket != null)
                                        {
                                            // Only logs. With both connections present, the hash
                                            // codes show whether the stored WebSocket is the
                                            // handler itself.
                                            WriteLog(EventLogEntryType.Information,
                                                "ProcessInitIncallExt - webclient ist angemeldet"
                                                + " - Verbindung übernehmen"
                                                + Environment.NewLine
                                                + "handler.HashCode: " + handler.GetHashCode()
                                                + Environment.NewLine + "gespeicherter WebSocket.Hashcode: "
                                                + linedaten.Clients[i].incallWebSocket.GetHashCode()
                                                + Environment.NewLine + "alte Tapiline: "
                                                + linedaten.Clients[i].Tapiline);
                                        }

                                        WriteLog(EventLogEntryType.Information,
                                            "neue Tapiline: " + actLinename);

                                        // faultBuilder2 is the text sent to the displaced
                                        // connection, and it is also the line added to the
                                        // response.
                                        string faultBuilder2 =
                                            "Der Benutzer mit der Tapiline " + actLinename
                                                + " hat sich über den "
                                                + actionClientName
                                                + " angemeldet";

                                        // alten Websocket auf fault setzen
                                        if (handler != null && linedaten.Clients[i].incallWebSocket != null &&
                                            handler.GetHashCode() !=
                                             linedaten.Clients[i].incallWebSocket.GetHashCode())
                                        {
                                            // The old WebSocket is notified only when its hash
                                            // code differs from the handler's.
                                            // SendFaultToOldWebSocket itself does nothing unless
                                            // the WebSocket is Open.
                                            SendFaultToOldWebSocket("connect", actLinename, faultBuilder2,
                                                linedaten.Clients[i].incallWebSocket);
                                        }

                                        // und auch den alten Socket (falls das Format des alten Sockets noch abgefragt wird)
                                        // auf fault setzen
                                        SendfaultToOldSocket("connect", actLinename, faultBuilder2,
                                            linedaten.Clients[i].incallSocket, status);

                                        // The old Socket was handed to SendfaultToOldSocket
                                        // without a check, because that method returns at once
                                        // when the socket is null or disconnected. The thread then
                                        // blocks for 100 ms between the fault messages and the
                                        // takeover of the entry.
                                        Thread.Sleep(100);
                                        // The new client gets ready together with the takeover
                                        // text.
                                        tapiActionObject.Type = TapiActionType.ready;
                                        faultBuilder.AppendLine(faultBuilder2);
                                        if (!string.IsNullOrEmpty(incallClientName))
                                        {
                                            WriteLog(EventLogEntryType.Information,
                                                faultBuilder2 +
                                                    " - alter Client: " + incallClientName
                                                + " - Registration: "
                                                + tapiActionObject.Registration);
                                        }
                                        else
                                        {
                                            WriteLog(EventLogEntryType.Information,
                                                faultBuilder2
                                                + " - Registration: "
                                                + tapiActionObject.Registration);
                                        }
                                        // die übergebenen Daten in die Linedaten schreiben
                                        ClientKey tempClient = linedaten.Clients[i];
                                        // The entry now points to the new socket and client code,
                                        // and incallReconnected is set to true to mark the
                                        // takeover.
                                        tempClient.incallSocket = handler;
                                        tempClient.incallReconnected = true;
                                        tempClient.incallClient = tapiActionObject.IncallClient;
                                        linedaten.Clients[i] = tempClient;
                                        _userServer.Daten.UpdateLineTapiInterface(actLinename,
                                            linedaten,
                                            "ProcessInitIncallExt - alten IncallSocket mit neuem IncallSocket ersetzt");

                                        // Confirms in the log that the entry on this line now uses
                                        // the new socket.
                                        WriteLog(EventLogEntryType.Information,
                                            "ProcessInitIncallExt - Incall-Socket aktualisiert"
                                            + " - Tapiline: " + actLinename);
                                    }
                                    else
                                    {
                                        // falls formclient oder outlookclient und incallclient soll übernehmen
                                        // soll immer der neue incall übernehmen.
                                        // Die alte Anmeldung wird beendet
                                        if (tapiActionObject.IncallClient == "form" ||
                                            tapiActionObject.IncallClient == "outlook")
                                        {
                                            // Form or outlook replacing form or outlook is always
                                            // accepted, whatever the registration mode, and ends
                                            // with continue. A form or outlook request against any
                                            // other stored code falls past this block. Because the
                                            // next block needs a web request, such an entry stays
                                            // unchanged and sets no response type.
                                            if (linedaten.Clients[i].incallClient == "form"
                                                || linedaten.Clients[i].incallClient == "outlook")
                                            {
                                                status = "CrmTapiNotifier oder CrmTapiOutlookClient"
                                                    + " will übernehmem - Verbindung übernehmen";
                                                WriteLog(EventLogEntryType.Information,
                                                    "CrmTapiNotifier oder CrmTapiOutlookClient"
                                                    + " will übernehmem - Verbindung übernehmen");

                                                string faultBuilder2 = "Der Benutzer mit der Tapiline "
                                                                       + actLinename
                                                                       + " hat sich über den "
                                                                       + actionClientName
                                                                       + " angemeldet";

                                                // Unlike the web branch, this one notifies the old
                                                // WebSocket without comparing hash codes.
                                                SendFaultToOldWebSocket("connect", actLinename,
                                                    faultBuilder2, linedaten.Clients[i].incallWebSocket);

                                                // und auch den alten Socket (falls das Format des alten Sockets noch abgefragt wird)
                                                // auf fault setzen
                                                SendfaultToOldSocket("connect", actLinename,
                                                    faultBuilder2,
                                                    linedaten.Clients[i].incallSocket, status);

                                                // The response text repeats faultBuilder2. The log
                                                // below names Linename, the line resolved from the
                                                // request, rather than the line of this loop pass.
                                                tapiActionObject.Type = TapiActionType.ready;
                                                faultBuilder.AppendLine("Der Benutzer mit der Tapiline "
                                                    + actLinename
                                                    + " hat sich über den "
                                                    + actionClientName
                                                    + " angemeldet");
                                                WriteLog(EventLogEntryType.Information,
                                                    "Der Benutzer mit der Tapiline "
                                                    + Linename + " hat sich über den "
                                                    + actionClientName
                                                    + " angemeldet" + Environment.NewLine
                                                    + "alter Client: "
                                                    + linedaten.Clients[i].incallClient + " - Registration: "
                                                    + tapiActionObject.Registration);
                                                // die übergebenen Daten in die Linedaten schreiben
                                                ClientKey tempClient = linedaten.Clients[i];
                                                // Same write-back as in the web branch: new socket,
                                                // incallReconnected true and new client code,
                                                // followed by UpdateLineTapiInterface.
                                                tempClient.incallSocket = handler;
                                                tempClient.incallReconnected = true;
                                                tempClient.incallClient = tapiActionObject.IncallClient;
                                                linedaten.Clients[i] = tempClient;
                                                _userServer.Daten.UpdateLineTapiInterface(actLinename,
                                                    linedaten,
                                                    "ProcessInitIncallExt - alten IncallSocket mit neuem IncallSocket ersetzt");

                                                WriteLog(EventLogEntryType.Information,
                                                    "ProcessInitIncallExt - Incall-Socket aktualisiert"
                                                    + " - Tapiline: " + actLinename);

                                                // Skips the web-client rules below, since this entry
                                                // has already been taken over.
                                                continue;
                                            }
                                        }

                                        // falls auf einer Tapiline bereits ein formclient oder ourlookclient angemeldet
                                        // ist und sich ein WebClient anmelden möchte
                                        if ((linedaten.Clients[i].incallClient == "form"
                                             || linedaten.Clients[i].incallClient == "outlook")
                                            && tapiActionObject.IncallClient == "web")
                                        {
                                            // falls es eine manuelle Anmeldung ist, muss im WebClient
                                            // die Verbindung an jedem Fall an den WebClient übergeben werden
                                            if (tapiActionObject.Registration == "manuell")
                                            {
                                                // A web client meeting a stored form or outlook
                                                // client is decided by the registration mode.
                                                // "manuell" takes the line over, "auto" is refused,
                                                // and any other value leaves both the entry and the
                                                // response type unchanged. An empty mode was turned
                                                // into "auto" above, so a web request without a mode
                                                // is refused.
                                                status =
                                                    "formclient oder outlookclient ist angemeldet,"
                                                    + " manueller webclient will übernehmen"
                                                    + " - Verbindung übernehmen";
                                                WriteLog(EventLogEntryType.Information,
                                                    "formclient oder outlookclient ist angemeldet,"
                                                    + " manueller webclient will übernehmen"
                                                    + " - Verbindung übernehmen");

                                                // Here the response type and text are set before the
                                                // old connections are told, the reverse of the web
                                                // branch. Both old connections receive the same text
                                                // that the new client gets.
                                                tapiActionObject.Type = TapiActionType.ready;

                                                faultBuilder.AppendLine("Der Benutzer mit der Tapiline "
                                                    + actLinename
                                                    + " hat sich über den "
                                                    + actionClientName
                                                    + " angemeldet");
                                                WriteLog(EventLogEntryType.Information,
                                                    "Der Benutzer mit der Tapiline "
                                                    + actLinename + " hat sich über den "
                                                    + actionClientName
                                                    + " angemeldet" + Environment.NewLine
                                                    + "alter Client: "
                                                    + linedaten.Clients[i].incallClient + " - Registration: "
                                                    + tapiActionObject.Registration);

                                                string faultBuilder2 =
                                                    "Der Benutzer mit der Tapiline " + actLinename
                                                                                     + " hat sich über den "
                                                                                     + actionClientName
                                                                                     + " angemeldet";

                                                SendFaultToOldWebSocket("connect", actLinename,
                                                    faultBuilder2, linedaten.Clients[i].incallWebSocket);

                                                // und auch den alten Socket (falls das Format des alten Sockets noch abgefragt wird)
                                                // auf fault setzen
                                                SendfaultToOldSocket("connect", actLinename,
                                                    faultBuilder2,
                                                    linedaten.Clients[i].incallSocket, status);

                                                // die übergebenen Daten in die Linedaten schreiben
                                                ClientKey tempClient = linedaten.Clients[i];
                                                // Writes back the new socket, the reconnect flag and
                                                // the web client code, as in the other takeover
                                                // branches.
                                                tempClient.incallSocket = handler;
                                                tempClient.incallReconnected = true;
                                                tempClient.incallClient = tapiActionObject.IncallClient;
                                                linedaten.Clients[i] = tempClient;
                                                _userServer.Daten.UpdateLineTapiInterface(actLinename,
                                                    linedaten,
                                                    "ProcessInitIncallExt - alten IncallSocket mit neuem IncallSocket ersetzt");

                                                WriteLog(EventLogEntryType.Information,
                                                    "ProcessInitIncallExt - Incall-Socket aktualisiert"
                                                    + " - Tapiline: " + actLinename);
                                            }
                                            else if (tapiActionObject.Registration == "auto")
                                            {
                                                status =
                                                    "formclient oder outlookclient ist angemeldet,"
                                                    + " automatischer webclient will übernehmen"
                                                    + " - Verbindung nicht übernehmen";
                                                WriteLog(EventLogEntryType.Information,
                                                    "formclient oder outlookclient ist angemeldet,"
                                                    + " automatischer webclient will übernehmen"
                                                    + " - Verbindung nicht übernehmen");

                                                // A refused automatic web client gets a fault naming
                                                // the client already registered, and the stored
                                                // entry is not changed. The loop keeps running, so a
                                                // later entry or line can overwrite Type; the last
                                                // assignment in the loop is what the client
                                                // receives.
                                                tapiActionObject.Type = TapiActionType.fault;
                                                faultBuilder.AppendLine("Der Benutzer ist schon über den "
                                                    + incallClientName + " angemeldet");
                                                WriteLog(EventLogEntryType.Information,
                                                    "Der Benutzer ist schon über den "
                                                    + incallClientName + " angemeldet");
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // An unlicensed line yields tapilineerror with the reconnect
                                    // command. The requesting socket is still stored on the entry
                                    // with incallReconnected false, while the stored client code
                                    // stays as it was.
                                    status = "nicht licensed";
                                    tapiActionObject.Type = TapiActionType.tapilineerror;
                                    tapiActionObject.Command = "reconnect";
                                    faultBuilder.AppendLine("Die Tapiline "
                                        + actLinename + " wurde nicht lizensiert");
                                    WriteLog(EventLogEntryType.FailureAudit,
                                        "Die Tapiline "
                                        + actLinename + " wurde nicht lizensiert" + Environment.NewLine);

                                    // die übergebenen Daten in die Linedaten schreiben
                                    ClientKey tempClient = linedaten.Clients[i];
                                    tempClient.incallSocket = handler;
                                    tempClient.incallReconnected = false;
                                    linedaten.Clients[i] = tempClient;
                                    _userServer.Daten.UpdateLineTapiInterface(actLinename,
                                                    linedaten,
                                                    "ProcessInitIncallExt - IncallSocket gespeichert");
                                }
                            }
                            else
                            {
                                // Entries that do not match are only logged, with the current line
                                // and the entry's own line.
                                WriteLog(EventLogEntryType.Information,
                                    "ProcessInitIncallExt - "
                                    + actLinename + " - " + linedaten.Clients[i].Tapiline);
                            }
                        }
                    }
                    else
                    {
                        // A line still unknown after the refetch turns the response into a fault
                        // with reconnect. CurrLinename is replaced by that line, so the client
                        // sees the missing line instead of the resolved Linename; a later line can
                        // overwrite both again.
                        tapiActionObject.Type = TapiActionType.fault;
                        tapiActionObject.CurrLinename = actLinename;
                        tapiActionObject.Command = "reconnect";
                        faultBuilder.AppendLine("Die Tapiline " + actLinename +
                                                " ist nicht verfügbar");
                    }
                }

                // All collected lines become the acknowledgement text. If no line was missing and
                // no entry matched the user, faultBuilder is empty and Type stays as the client
                // sent it.
                tapiActionObject.AckMsg = faultBuilder.ToString();

                // The reply is sent only while the socket is connected; the method still returns
                // true when it is not.
                if (handler != null && handler.Connected)
                {
                    AckTapiAction(tapiActionObject, handler);
                }

            }
            catch (NullReferenceException ex)
            {
                // The log includes the stack trace and the last status, which narrows down the
                // branch that hit the null.
                WriteLog(EventLogEntryType.Error,
                    "ProcessInitIncallExt - NullReferenceException: " + ex.Message + Environment.NewLine +
                    "StackTrace: " + ex.StackTrace + Environment.NewLine + "Status: " + status);
                return false;
            }
            catch (Exception ex)
            {
                // Other exceptions are logged without stack trace or status. Neither handler sends
                // a reply.
                WriteLog(EventLogEntryType.Error,
                    "ProcessInitIncallExt - Exception: " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
                return false;
            }
            return true;
        }

        /// <summary>
        /// schickt dem jetzt angemeldeten, aktuellen WebClient ein fault ins socket
        /// </summary>
        private void SendFaultToOldWebSocket(string command, string tapiline, string ackMsg, WebSocket webSocket)
        {
            // Builds a standalone fault action with the command, line and message and serialises
            // it as XML for the WebSocket. Nothing is sent or logged when the WebSocket is null or
            // not Open, so callers can pass the stored field without checking it.
            TapiAction tapiActionObject = new TapiAction(_eventLogLogging)
            {
                Type = TapiActionType.fault,
                Command = command,
                CurrLinename = tapiline,
                AckMsg = ackMsg
            };

            string xmlStr = tapiActionObject.GetXmlStr();

            if (webSocket != null && webSocket.State == WebSocketState.Open)
            {
                WriteLog(EventLogEntryType.Information,
                    "SendFaultToOldWebSocket" + Environment.NewLine + xmlStr);
                // The XML is logged before it is handed to WebSocketSendAsync.
                WebSocketSendAsync(webSocket, xmlStr);
            }
        }

        /// <summary>
        /// schickt dem jetzt angemeldeten, aktuellen Client ein fault ins socket
        /// </summary>
        private void SendfaultToOldSocket(string command, string tapiline, string ackMsg, Socket socket, string status)
        {
            // A null or disconnected socket is skipped without logging, which lets the takeover
            // branches call this for every entry.
            if (socket == null || !socket.Connected)
            {
                return;
            }

            // Same fault action as for the WebSocket, but sent as the byte buffer from GetBuffer
            // instead of an XML string.
            TapiAction tapiActionObject = new TapiAction(_eventLogLogging)
            {
                Type = TapiActionType.fault,
                Command = command,
                CurrLinename = tapiline,
                AckMsg = ackMsg
            };

            try
            {
                byte[] buffer = tapiActionObject.GetBuffer();
                // The send buffer size is set to the message length before the synchronous Send; a
                // 512-byte message makes the socket's send buffer 512 bytes.
                socket.SendBufferSize = buffer.Length;
                socket.Send(buffer);

                // Only a completed Send is logged, together with its byte count.
                WriteLog(EventLogEntryType.Information,
                    "SendfaultToOldSocket -  gesendet - Länge: " + buffer.Length);
            }

            catch (SocketException ex)
            {
                // SocketExceptions with these two error codes are dropped without a log entry. Any
                // other code is logged as a warning together with the caller's status text. No
                // exception leaves this method.
                if (ex.ErrorCode != 10054 && ex.ErrorCode != 10053)
                {
                    string faultBuilder = "TapiConnector_Connection - SendfaultToOldSocket - SocketException" +
                                          Environment.NewLine + "ErrorCode: " + ex.ErrorCode + Environment.NewLine +
                                          ex.Message + Environment.NewLine + status;
                    WriteLog(EventLogEntryType.Warning, faultBuilder);
                }
            }
            catch (Exception ex)
            {
                // Other exceptions are logged as errors together with the caller's status text.
                string faultBuilder = "AckTapiAction - Exception" +
                                      Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " +
                                      ex.GetType().Name + Environment.NewLine + status;
                WriteLog(EventLogEntryType.Error, faultBuilder);
            }
        }

        /// <summary>
        /// Ermittelt die IncallClients der aktuell über den TapiConnector angemeldenten Tapileitungen
        /// </summary>
        private void ProcessIncallTest(TapiAction tapiActionObject, Socket handler)
        {
            // Replies over handler with incalltestack when Linename is a licensed connector line,
            // and with tapilineerror otherwise. Without a socket it only logs and returns, since
            // there is no channel for a reply.
            if (handler != null)
            {
                WriteLog(EventLogEntryType.Information,
                    "ProcessIncallTest - Tapiline: " + tapiActionObject.CurrLinename
                                                     + " - Socket.Connected: " + handler.Connected, 5);
            }
            else
            {
                WriteLog(EventLogEntryType.Information,
                    "ProcessIncallTest - Tapiline: " + tapiActionObject.CurrLinename + " - Socket == null");
                return;
            }

            // Called with true here, unlike the init path. As there, false ends the call without a
            // reply, and a non-empty tapilineError is sent back as tapilineerror, with send
            // failures caught and logged locally.
            if (!CheckIncallConnection(handler, true, out string tapilineError))
            {
                return;
            };

            if (!string.IsNullOrEmpty(tapilineError))
            {
                tapiActionObject.Type = TapiActionType.tapilineerror;
                tapiActionObject.AckMsg = tapilineError;
                if (handler != null && handler.Connected)
                {
                    try
                    {
                        AckTapiAction(tapiActionObject, handler);
                    }
                    catch (SocketException ex)
                    {
                        WriteLog(EventLogEntryType.Warning,
                            "Incall_Action - ProcessInitIncall init-ready"
                            + Environment.NewLine
                            + "IncallSocket==null - SocketException"
                            + Environment.NewLine
                            + ex.Message + Environment.NewLine
                            + "ErrorCode: " + ex.ErrorCode
                            + Environment.NewLine);
                    }
                    catch (Exception ex)
                    {
                        WriteLog(EventLogEntryType.Error,
                            "Incall_Action - ProcessInitIncall init-ready"
                            + " - IncallSocket==null"
                            + Environment.NewLine
                            + ex.Message + Environment.NewLine
                            + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                    }
                }

                return;
            }

            try
            {
                // Linename is the instance field set by the last ProcessInitIncallExt call, not
                // the CurrLinename of this request. An empty value only produces a log entry and
                // no reply.
                if (!string.IsNullOrEmpty(Linename))
                {
                    // A line not registered by the connector gets tapilineerror. Before that, the
                    // connector's line keys that contain a colon are listed in the log, and the
                    // list is written only when at least one such key exists.
                    if (!_userServer.Daten.IsConnectorLine(Linename))
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("vom Connector angemeldete Tapilines");
                        bool show = false;
                        foreach (string tapiline in _userServer.Daten.ConnectorLines.Keys)
                        {
                            if (tapiline.Contains(":"))
                            {
                                sb.AppendLine(tapiline);
                                show = true;
                            }
                        }

                        if (show)
                        {
                            WriteLog(EventLogEntryType.Information, sb.ToString());
                        }

                        tapiActionObject.Type = TapiActionType.tapilineerror;
                        tapiActionObject.AckMsg = "Die Tapiline " + Linename
                                                                  + " wurde vom TapiConnector nicht angemeldet.";
                        // The remote end point of the test socket is added to the reply. If
                        // reading it throws, the outer handlers log the exception and no reply is
                        // sent.
                        tapiActionObject.IncallRemoteEndPoint = handler.RemoteEndPoint.ToString();
                        if (handler.Connected)
                        {
                            try
                            {
                                AckTapiAction(tapiActionObject, handler);
                                WriteLog(EventLogEntryType.Information,
                                    "ProcessIncallTest - Die Tapiline " + Linename
                                                                        +
                                                                        "  wurde vom TapiConnector nicht angemeldet - tapilineerror zurückgeschickt",
                                    4);
                            }
                            catch (Exception ex)
                            {
                                WriteLog(EventLogEntryType.Error,
                                    "ProcessIncallTest" + Environment.NewLine
                                    + "Send tapilineerror zum IncallClient"
                                    + Environment.NewLine + ex.Message + Environment.NewLine
                                    + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                                // A failed send closes the test socket through CloseSocket.
                                CloseSocket(ref handler, "incallTestSocket");
                            }
                        }
                    }
                    else
                    {
                        WriteLog(EventLogEntryType.Information,
                            "ProcessIncallTest - Die Tapiline "
                            + tapiActionObject.CurrLinename + " wurde vom TapiConnector angemeldet.", 6);

                        // For a connector line, every entry whose UserID equals TapiUser is
                        // answered. Unlike the init path, the entry's Tapiline is not compared, so
                        // two matching entries produce two replies on the same socket. A line
                        // missing from the data produces no reply at all.
                        if (_userServer.Daten.GetLine(Linename, out LineDaten linedaten))
                        {
                            for (int i = 0; i < linedaten.Clients.Count; i++)
                            {
                                if (linedaten.Clients[i].UserID == TapiUser)
                                {
                                    StringBuilder sb = new StringBuilder("ProcessIncallTest" + Environment.NewLine);
                                    // Only logs the stored socket's state; it does not affect the
                                    // reply.
                                    if (linedaten.Clients[i].incallSocket != null)
                                    {
                                        sb.AppendLine("Incall-Socket für Tapiline "
                                                      + tapiActionObject.CurrLinename
                                                      + " - Verbunden: "
                                                      + linedaten.Clients[i].incallSocket.Connected);
                                    }
                                    else
                                    {
                                        sb.AppendLine("kein Incall-Socket für Tapiline "
                                             + tapiActionObject.CurrLinename);
                                    }

                                    WriteLog(EventLogEntryType.Information, sb.ToString(), 4);

                                    if (linedaten.licensed)
                                    {
                                        // A licensed line is answered with incalltestack. A
                                        // SocketException or any other failure during the send
                                        // closes the test socket.
                                        tapiActionObject.Type = TapiActionType.incalltestack;
                                        if (handler != null && handler.Connected)
                                        {
                                            try
                                            {
                                                AckTapiAction(tapiActionObject, handler);
                                                WriteLog(EventLogEntryType.Information,
                                                    "ProcessIncallTest - incalltestack zurückgeschickt"
                                                    + " - Tapiline: " + Linename + Environment.NewLine +
                                                    "Tapi-Benutzer: " + linedaten.Clients[i].UserID +
                                                    " - Name der Tapiline: "
                                                    + linedaten.Clients[i].Name, 4);
                                            }
                                            catch (SocketException ex)
                                            {
                                                WriteLog(EventLogEntryType.Warning,
                                                    "Incall_Action - ProcessIncallTest"
                                                    + Environment.NewLine
                                                    + "Send incalltestack zum IncallClient"
                                                    + " - SocketException"
                                                    + Environment.NewLine
                                                    + ex.Message + Environment.NewLine
                                                    + "ErrorCode: " + ex.ErrorCode
                                                    + Environment.NewLine);
                                                CloseSocket(ref handler, "incallTestSocket");
                                            }
                                            catch (Exception ex)
                                            {
                                                WriteLog(EventLogEntryType.Error,
                                                    "Incall_Action - ProcessIncallTest"
                                                    + Environment.NewLine
                                                    + "Send incalltestack zum IncallClient"
                                                    + Environment.NewLine
                                                    + ex.Message + Environment.NewLine
                                                    + "ExceptionType: " + ex.GetType().Name);
                                                CloseSocket(ref handler, "incallTestSocket");
                                            }
                                        }
                                        else
                                        {
                                            // When handler is no longer connected, the
                                            // acknowledgement is only logged as not sendable.
                                            WriteLog(EventLogEntryType.Information,
                                                "ProcessIncallTest - " + tapiActionObject.Type.ToString() +
                                                " kann nicht gesendet werden" + Environment.NewLine
                                                + "Tapiline: " + tapiActionObject.CurrLinename);
                                        }
                                    }
                                    else
                                    {
                                        // An unlicensed line gets tapilineerror with reconnect,
                                        // and the text names the entry's own line. The reply is
                                        // attempted before the handler is stored on the entry.
                                        tapiActionObject.Type = TapiActionType.tapilineerror;
                                        tapiActionObject.Command = "reconnect";
                                        tapiActionObject.AckMsg = "Die Tapiline " + linedaten.Clients[i].Tapiline +
                                                                  " wurde nicht lizensiert";
                                        if (handler != null && handler.Connected)
                                        {
                                            try
                                            {
                                                AckTapiAction(tapiActionObject, handler);
                                                WriteLog(EventLogEntryType.Information,
                                                    "Die Tapiline " + linedaten.Clients[i].Tapiline +
                                                    " wurde nicht lizensiert - tapilineerror zurückgeschickt");
                                            }
                                            catch (Exception ex)
                                            {
                                                WriteLog(EventLogEntryType.Error,
                                                    "Incall_Action - ProcessIncallTest" + Environment.NewLine
                                                    + "Send tapilineerror zum IncallClient"
                                                    + Environment.NewLine + ex.Message + Environment.NewLine
                                                    + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                                                CloseSocket(ref handler, "incallTestSocket");
                                            }
                                        }

                                        // The warning is written whether or not the reply could be
                                        // sent. It shows both Linename and the request's
                                        // CurrLinename, since the two can differ.
                                        WriteLog(EventLogEntryType.Warning,
                                            "ProcessIncallTest - Die Tapiline " + linedaten.Clients[i].Tapiline +
                                            " wurde nicht lizensiert" + Environment.NewLine +
                                            "Linename: " + Linename + " - " + tapiActionObject.CurrLinename);

                                        // die übergebenen Daten in die Linedaten schreiben
                                        ClientKey tempClient = linedaten.Clients[i];
                                        // The test socket replaces the stored incall socket and is
                                        // saved via UpdateLineTapiInterface under Linename, even
                                        // if the send above failed.
                                        tempClient.incallSocket = handler;
                                        linedaten.Clients[i] = tempClient;
                                        _userServer.Daten.UpdateLineTapiInterface(Linename,
                                                        linedaten,
                                                        "ProcessIncallTest - IncallSocket gespeichert");
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    WriteLog(EventLogEntryType.Information,
                        "ProcessIncallTest - Es ist keine Tapiline vorhanden");
                }
            }
            catch (ObjectDisposedException ex)
            {
                // A socket disposed during the test is logged only as information, and every other
                // exception as an error. Neither handler sends a reply.
                WriteLog(EventLogEntryType.Information,
                    "Incall_Action - ProcessIncallTest - ObjectDisposedException"
                    + Environment.NewLine + ex.Message, 6);
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error,
                    "Incall_Action - ProcessIncallTest" + Environment.NewLine
                    + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
        }
    }
}
