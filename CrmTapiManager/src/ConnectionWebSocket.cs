/*
 * Handles the text messages that one client WebSocket sends to the TAPI manager.
 * ProcessWSTapiAction parses each message into a TapiAction, records its type and command in
 * SocketArt and SocketStatus, and dispatches it by type to one of the ProcessWS handlers. The
 * handlers read line, client and call state from the shared TapiClientManager in Daten, change
 * entries, store the line back through UpdateLineTapiInterface, and reply with XML text over the
 * same socket when it is open. Outgoing-call messages are also forwarded as byte buffers to the
 * connector Socket of the line, and when a new client takes a line over, the previous client's
 * WebSocket or Socket receives a fault message. The registration and test handlers fill TapiUser,
 * Linenames and IncallVersion, and registration also picks Linename; only these two handlers are
 * awaited by the dispatcher, while the others run as async void or synchronously and log their own
 * failures.
 */
using Torvarix.SysTools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Resources;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;

namespace CrmTapiManager
{
	/// <summary>
	/// Treatment of a client terminating message to the outside 1: 1 connection.
	/// </summary>
	/// 
	/// <remarks>
	/// In the described defaults are the generated client terminating messages. 
	/// The modified sender and receiver information is the language that" is transmitted 1: 1 external 
	/// handed down to the sister application (connection 1: 1)". 
	/// The messages in the 1: 1 connection are defined, apply.
	/// </remarks>
	/// 
	public class ConnectionWebSocket
	{
		/// <summary>
		/// Struct to hold parameters for the ProcessWSTapiAction method.
		/// </summary>
		public struct ProcessWSTapiActionInfo
		{
			/// <summary>
			/// Socket the message arrived on; together with receiveStr it holds the same two values
			/// that ProcessWSTapiAction takes as arguments.
			/// </summary>
			public WebSocket handler;
			/// <summary>
			/// Raw message text, the input that TapiAction parses into a typed message.
			/// </summary>
			public string receiveStr;
		}

		/// <summary>
		/// Logging configuration object handed to SysLog and to every TapiAction created in this
		/// class, so messages built here log through the same settings.
		/// </summary>
		private object _eventLogLogging;
        /// <summary>
        /// Event log writer. Only the constructor that receives a TapiClientManager creates it,
        /// which is why WriteLog and the dispatcher test it for null before use.
        /// </summary>
        private SysLog tapiLog;
        /// <summary>
        /// Set once in each constructor from the local clock.
        /// </summary>
        public DateTime createdTime;
        public DateTime lastReceive;
        /// <summary>
        /// Thread whose state ExitThread inspects and whose managed id the exception paths of
        /// WriteLog pass to the log.
        /// </summary>
        private Thread _currThread;
		private string connectionSource = string.Empty;

		/// <summary>
		/// User id taken from the last initincall or incalltest message. ProcessWSIncallTest
		/// matches the client entries of a line against it.
		/// </summary>
		private Guid TapiUser;
		/// <summary>
		/// Line names assigned to TapiUser, loaded from Daten by initincall and incalltest.
		/// Registration makes the first entry the current Linename.
		/// </summary>
		public List<string> Linenames;

        /// <summary>
        /// Client version of this connection. CheckWSIncallConnectionAsync only fills it from a
        /// message while it is still null, but ProcessWSInitIncall overwrites it on every
        /// initincall before the version check runs.
        /// </summary>
        public Version IncallVersion;

		/// <summary>
		/// Socket that Close shuts down when it is not null.
		/// </summary>
		public WebSocket UserWebSocket;
        /// <summary>
        /// Current line of this connection. Registration sets it to the first of Linenames, and
        /// outcall and incallphonecall set it to the line named in the message; the ack sent by
        /// CheckWSIncallConnectionAsync also carries it.
        /// </summary>
        public string Linename;

        /// <summary>
        /// Label of the last message kind handled. It starts as the message type name and is
        /// replaced by fixed labels such as "incall" or "outcall" in some branches of the
        /// dispatcher.
        /// </summary>
        public string SocketArt = string.Empty;
        /// <summary>
        /// Status label paired with SocketArt. It starts as the message Command and is replaced in
        /// some branches, for example "connected" for incalltest and diagnose.
        /// </summary>
        public string SocketStatus = string.Empty;

        /// <summary>
        /// Shared manager that owns lines, clients, calls, connector sockets, versions and the CRM
        /// services. Every handler looks up and stores line state through it.
        /// </summary>
        public TapiClientManager Daten;

        /// <summary>
        /// Event when closing the connection
        /// </summary>
        public event CloseWebSocketEventHandler CloseWebSocketEvent;
        /// <summary>
        /// Signature for subscribers of CloseWebSocketEvent.
        /// </summary>
        public delegate void CloseWebSocketEventHandler(object source, EventArgs e);
        #region ConnectionWebSocket
        /// <summary>
        /// Initializes a new instance of the ConnectionWebSocket class.
        /// </summary>
        /// <param name="daten"></param>
        /// <param name="eventLogLogging"></param>
        public ConnectionWebSocket(TapiClientManager daten, object eventLogLogging)
        {
            // Stored first because the SysLog created on the next line needs it.
            _eventLogLogging = eventLogLogging;
            // Both text arguments are fixed source names that mark the event log entries written
            // by this class.
            this.tapiLog= new SysLog(this._eventLogLogging, "CRM Tapi Interface", "CRM Tapi Manager");
            Daten = daten;
            this.createdTime = DateTime.Now;
            // createdTime comes from DateTime.Now, which is already local time, so ToLocalTime
            // leaves the value unchanged.
            this.tapiLog.Log(EventLogEntryType.Information, "ConnectionWebSocket - CreatedTime: " + this.createdTime.ToLocalTime().ToString(), 9020, 4);
		}

		/// <summary>
		/// Constructor for the connection to the client for diagnostics
		/// </summary>
		/// <param name="eventLogLogging">Eventlog of configuration content</param>
		public ConnectionWebSocket(object eventLogLogging)
        {
            // This diagnostic constructor sets neither tapiLog nor Daten, so on an instance made
            // this way only the null-guarded logging paths, such as WriteLog, can write anything.
            _eventLogLogging = eventLogLogging;
            this.createdTime = DateTime.Now;
            if (this.tapiLog != null)
                this.tapiLog.Log(EventLogEntryType.Information, "ConnectionWebSocket - CreatedTime: " + this.createdTime.ToLocalTime().ToString(), 9020, 4);
        }

        /// <summary>
        /// Protokolliert eine Nachricht in das Eventlog
        /// </summary>
        /// <param name="type">Typ der Eventnachricht</param>
        /// <param name="msg">Eventnachricht</param>
        void WriteLog(EventLogEntryType type, string msg)
        {
            // Writes msg to the event log when tapiLog exists and mirrors it to Daten as a
            // diagnose message and as a log event trigger of kind "general". A null or empty
            // message produces no output at all.
            try
            {
                if (!String.IsNullOrEmpty(msg) && msg.Length > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(msg);
                    if (this.tapiLog != null)
                        this.tapiLog.Log(type, sb.ToString());
                    // Daten is null for instances made by the diagnostic constructor; then the
                    // event log is the only target.
                    if (this.Daten != null)
                    {
                        this.Daten.WriteDiagnoseMessage(msg);
                        this.Daten.WriteLogEventTrigger(msg, string.Empty, "general");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while logging is reported once more to the event log and not rethrown,
                // so the caller continues as if the entry had been written.
                if (this.tapiLog != null)
                    this.tapiLog.Log(EventLogEntryType.FailureAudit, "WriteLog - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine, this._currThread.ManagedThreadId);
            }
        }

        /// <summary>
        /// Same as the two-argument overload, except that the level is passed through to SysLog
        /// together with an event id of 0.
        /// </summary>
        void WriteLog(EventLogEntryType type, string msg, int level)
        {
            try
            {
                if (!String.IsNullOrEmpty(msg) && msg.Length > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(msg);
                    if (this.tapiLog != null)
                        this.tapiLog.Log(type, sb.ToString(), 0, level);
                    if (this.Daten != null)
                    {
                        this.Daten.WriteDiagnoseMessage(msg);
                        this.Daten.WriteLogEventTrigger(msg, string.Empty, "general");
                    }
                }
            }
            catch (Exception ex)
            {
                if (this.tapiLog != null)
                    this.tapiLog.Log(EventLogEntryType.FailureAudit, "WriteLog - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine, this._currThread.ManagedThreadId);
            }
        }


        #region Process_Action_Tapi

        /// <summary>
        /// Entry point for one received text message. Returns true when the type belongs to one of
        /// the three handled groups, and false when Daten is missing, parsing fails, or the type
        /// falls in none of the groups, such as clientquit or connectorack.
        /// </summary>
        public async Task<bool> ProcessWSTapiAction(WebSocket handler, string receiveStr)
        {
            // Never changed below; it is only returned for types that reach the end without
            // matching a group.
            bool retVal = false;
            // Without the manager no handler can look up lines or users, so the message is only
            // logged and dropped.
            if (this.Daten == null)
            {
                if (this.tapiLog != null)
                    this.tapiLog.Log(EventLogEntryType.Warning, 
                        "ProcessWSTapiAction - Empfangen" + Environment.NewLine + receiveStr + "TapiClientManager nicht vorhanden-> return", 9999, 1);
                return false;
            }

            // The raw text is logged before parsing, so malformed messages still appear in the
            // log.
            tapiLog.Log(EventLogEntryType.Information, "ProcessWSTapiAction - Empfangen" + Environment.NewLine + receiveStr, 9000, 5);
            TapiAction tapiActionObject;
            try
            {
                // TapiAction parses the XML text. Any exception here ends processing with false; a
                // NullReferenceException is logged under its own heading, every other exception
                // with its type name.
                tapiActionObject = new TapiAction(receiveStr, this._eventLogLogging);
                this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSTapiAction - " + tapiActionObject.Type.ToString() + " empfangen", 9000, 5);
            }
            catch(NullReferenceException nEx)
            {
                this.tapiLog.Log(EventLogEntryType.FailureAudit, "ProcessWSTapiAction - NullReferenceException" + Environment.NewLine +
                    "TapiActionObject konnte nicht erstellt werden" + Environment.NewLine + nEx.Message + Environment.NewLine + "Source: " + nEx.Source);
                return false;
            }
            catch (Exception ex)
            {
                this.tapiLog.Log(EventLogEntryType.FailureAudit, "ProcessWSTapiAction" + Environment.NewLine + 
                    "TapiActionObject konnte nicht erstellt werden" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                return false;
            }

			// Defaults taken from the message; the branches below overwrite them with their own
			// labels where they set one.
			this.SocketArt = tapiActionObject.Type.ToString();
			this.SocketStatus = tapiActionObject.Command;

			// Client registration group. Both handlers are awaited, so this method returns only
			// after their replies were sent or the sends failed.
			if (tapiActionObject.Type == TapiActionType.initincall || tapiActionObject.Type == TapiActionType.incalltest)
            {
                switch (tapiActionObject.Type)
                {
                    case TapiActionType.initincall:
                        // SocketArt and SocketStatus become "incall" and "initincall" only when
                        // registration returned true; on false they keep the type and command set
                        // above.
                        if (await this.ProcessWSInitIncall(tapiActionObject, handler))
                        {
                            this.SocketStatus = "initincall";
                            this.SocketArt = "incall";
                        }
                        break;
                    case TapiActionType.incalltest:
                        // Set before the test runs, so the status stays "connected" even if the
                        // test fails.
                        this.SocketStatus = "connected";
                        if (await this.ProcessWSIncallTest(tapiActionObject, handler))
                            this.tapiLog.Log(EventLogEntryType.Information,
                                "ProcessWSTapiAction - incalltest verarbeitet - Tapiline: " + tapiActionObject.CurrLinename, 0, 4);
                        else
                            this.tapiLog.Log(EventLogEntryType.Warning,
                            "ProcessWSTapiAction - incalltest nicht verarbeitet - Tapiline: " + tapiActionObject.CurrLinename);
                        break;
                }
                // Returns true even when the handler reported failure; such failures show only in
                // the log.
                return true;
            }

            // Phone-call group: every type not excluded by this list lands here, so a type that
            // belongs to no other group reaches the default case of this switch.
            if (tapiActionObject.Type != TapiActionType.clientquit && tapiActionObject.Type != TapiActionType.telactquit
                && tapiActionObject.Type != TapiActionType.userchange && tapiActionObject.Type != TapiActionType.userchangeack && tapiActionObject.Type != TapiActionType.userchangeerror
                && tapiActionObject.Type != TapiActionType.newcrmfetch && tapiActionObject.Type != TapiActionType.diagnose && tapiActionObject.Type != TapiActionType.diagnosetest
                && tapiActionObject.Type != TapiActionType.initconnector && tapiActionObject.Type != TapiActionType.connectorack
                && tapiActionObject.Type != TapiActionType.removelineack && tapiActionObject.Type != TapiActionType.addlineack
                && tapiActionObject.Type != TapiActionType.inverssearch
                && tapiActionObject.Type != TapiActionType.quickuserchange && tapiActionObject.Type != TapiActionType.quickuserchangeinit)
            {
                // Connector data for the message's line; both stay empty when the line was not
                // announced by a connector.
                Socket connectorSocket = null;
                string callerNumber = string.Empty;
                ConnectorLineDaten connectorDaten;
                // When the connector does not know the line, processing continues with a null
                // connector socket and an empty caller number.
                if (!this.Daten.GetConnectorLineInfo(tapiActionObject.CurrLinename, "ProcessWSTapiAction", out connectorDaten))
                {
					StringBuilder sb = new StringBuilder();
					sb.AppendLine("vom Connector angemeldete Tapilines - Anzahl: " + this.Daten.ConnectorLines.Keys.Count.ToString());
                    foreach (string line in this.Daten.ConnectorLines.Keys)
                        sb.AppendLine(line);
				}
                else
                {
                    // The caller number is the connector's number for this line; ProcessWSOutcall
                    // puts it into the message before the protocol entry is written.
                    callerNumber = connectorDaten.CallerNumber;
                    connectorSocket = connectorDaten.ConnectorSocket;
                    if (connectorSocket == null)
                        this.tapiLog.Log(EventLogEntryType.Information,
                            "Nachricht empfangen, Type: " + tapiActionObject.Type.ToString() + Environment.NewLine +
                            "Der Connector-Socket ist nicht verfügbar" + Environment.NewLine +
                            "CallerNumber: " + callerNumber);
                }

                switch (tapiActionObject.Type)
                {
                    case TapiActionType.outcall:
                        // An empty line name in the message leaves the connection's current
                        // Linename as it was.
                        if (!String.IsNullOrEmpty(tapiActionObject.CurrLinename))
                            this.Linename = tapiActionObject.CurrLinename;

						this.SocketArt = "outcall";
						this.SocketStatus = "outcall";
                        // Only outcall checks the connector socket here; endoutcall is handed the
                        // socket whether or not it is null.
                        if (connectorSocket != null)
                            ProcessWSOutcall(tapiActionObject, handler,  callerNumber, connectorSocket);
                        else
                            this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSTapiAction" + Environment.NewLine + "Der Connector-Socket ist null. Die Nachricht kann nicht weitergeschickt werden" +
                                Environment.NewLine + "MessageType: " + tapiActionObject.Type.ToString() + Environment.NewLine, 6);
                        break;
                    case TapiActionType.endoutcall:
                        // Forwards the end of the call to the connector; no reply goes back over
                        // the WebSocket.
                        ProcessWSEndOutcall(tapiActionObject, handler, connectorSocket);
                        break;
                    case TapiActionType.endoutcallerror:
                        // endoutcallerror gets no further processing; it is only logged with its
                        // line.
                        this.tapiLog.Log(EventLogEntryType.Warning, "endoutcallerror empfangen" + Environment.NewLine + "Tapiline: " + tapiActionObject.CurrLinename);
                        break;
                    case TapiActionType.incallphonecall:
						this.SocketStatus = "incallphonecall";
						this.SocketArt = "incallphonecall";
						// Runs synchronously and links this socket to the incoming call, answering
						// with incallphonecallack.
						ProcessWSIncallPhonecall(tapiActionObject, handler);
                        break;
                    case TapiActionType.phonecalltest:
                        // Async void like the other unawaited handlers, so its ack may reach the
                        // client after this method has returned.
                        ProcessWSPhonecallTest(tapiActionObject, handler);
                        break;
                    default:
                        // Any other type that was not excluded above ends here; WriteLog records
                        // it and also forwards the text to Daten.
                        this.WriteLog(EventLogEntryType.Information, "ProcessWSTapiAction - default - " + tapiActionObject.Type.ToString() + " empfangen");
                        break;
                }
                return true;
            }

            // Feature group: diagnostics, phone number refresh, reverse search and line switching.
            // None of these handlers is awaited, so true is returned as soon as each has started.
            if (tapiActionObject.Type == TapiActionType.userchange || tapiActionObject.Type == TapiActionType.newcrmfetch || tapiActionObject.Type == TapiActionType.diagnose
                || tapiActionObject.Type == TapiActionType.inverssearch
                || tapiActionObject.Type == TapiActionType.quickuserchange || tapiActionObject.Type == TapiActionType.quickuserchangeinit)
            {
                switch (tapiActionObject.Type)
                {
                    case TapiActionType.diagnose:
                        this.SocketArt = "diagnose";
						// Besides the ack, this makes the socket the manager's diagnose socket and
						// streams the manager state to it.
						ProcessWSDiagnose(tapiActionObject, handler);
                        break;
                    case TapiActionType.newcrmfetch:
						this.SocketArt = "newcrmfetch";
						// Logs the incall socket state of all lines before the refresh request is
						// answered.
						if (this.Daten != null)
							this.Daten.ShowAllIncallSocketInfo("ProcessTapiAction - newcrmfetch");
						else
							this.tapiLog.Log(EventLogEntryType.Information, "ShowAllIncallSocketInfo kann nicht ausgeführt werden");
						ProcessWSNewCrmFetch(tapiActionObject, handler);
                        break;
                    case TapiActionType.inverssearch:
						this.SocketArt = "inverssearch";
						// Runs synchronously up to the handoff to Daten.SearchNumberFunktion,
						// which performs the number search.
						ProcessWSInverseSearch(tapiActionObject, handler);
                        break;
                    case TapiActionType.quickuserchangeinit:
						this.SocketStatus = "quickuserchangeinit";
						this.SocketArt = "quickuserchangeinit";
						// Replies with the lines the user has rights to switch to.
						ProcessWSQuickUserChangeInit(tapiActionObject, handler);
                        break;
                    case TapiActionType.quickuserchange:
						this.SocketStatus = "quickuserchange";
						this.SocketArt = "quickuserchange";
						// Moves the user's data set from the current line to the new one and
						// reloads both data sets.
						ProcessWSQuickUserChange(tapiActionObject, handler);
                        break;
                    case TapiActionType.userchange:
						this.SocketStatus = "userchange";
						this.SocketArt = "userchange";
						// Only the command userchangeall gets any processing or reply.
						ProcessWSUserChange(tapiActionObject, handler);
                        break;
                    default:
                        this.WriteLog(EventLogEntryType.Information, "ProcessWSTapiAction - Features - default - " + tapiActionObject.Type.ToString() + " empfangen");
                        break;
                }
                return true;

			}
			// Reached for clientquit, telactquit, userchangeack, userchangeerror, diagnosetest,
			// initconnector, connectorack, removelineack and addlineack, which this method does
			// not handle.
			return retVal;
        }

        private async Task<string> CheckWSIncallConnectionAsync(TapiAction tapiActionObject, WebSocket webSocket, bool test)
        {
            string errorMsg = string.Empty;
            try
            {
                // Takes the message's version only when the connection has none; a stored version
                // is not replaced here.
                if (this.IncallVersion == null)
                {
                    if (tapiActionObject.IncallVersion != null)
                        this.IncallVersion = tapiActionObject.IncallVersion;
                    else
                        return "IncallVersion == null";
                }
                // An unknown manager version also fails the check, with a text naming the
                // condition that was not met.
                if (this.Daten != null && this.Daten.ManagerVersionObj != null)
                {
                    Version managerVersObj = this.Daten.ManagerVersionObj;
                    string info = string.Empty;
                    // info stays empty unless both versions exist, which the comparison below also
                    // requires.
                    if (this.IncallVersion != null && managerVersObj != null)
                        info = "CheckWSIncallConnection - IncallVersion: " + this.IncallVersion + " - ManagerVersion: " + managerVersObj;
                    if (managerVersObj != null && this.IncallVersion != null)
                    {
                        if (managerVersObj.Major == this.IncallVersion.Major && managerVersObj.Minor == this.IncallVersion.Minor)
                        {
                            if (!test)
                            {
								// The ack uses this.Linename as it stands; ProcessWSInitIncall
								// calls this before it picks the first line, so on a first
								// registration the ack carries whatever Linename held before.
								TapiAction ackMsg = new TapiAction(_eventLogLogging);
								ackMsg.Type = TapiActionType.ack;
								ackMsg.CurrLinename = this.Linename;
								string message = ackMsg.GetXmlStr();
                                if (webSocket != null)
                                {
                                    if (webSocket.State == WebSocketState.Open)
                                        await webSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);
                                }
                            }

                            this.tapiLog.Log(EventLogEntryType.Information, info, 9020, 4);
                        }
                        else
                        {
                            this.tapiLog.Log(EventLogEntryType.Error, 
                                "Die Versionen von Incall-Client und TapiManager stimmen nicht überein." + Environment.NewLine +
                                "TapiIncall-Version: " + this.IncallVersion + Environment.NewLine +
                                "TapiManager-Version: " + managerVersObj + Environment.NewLine);
                            // Callers send this text back to the client as the AckMsg of a
                            // tapilineerror reply.
                            errorMsg = "Die Versionen von Incall-Client und TapiManager stimmen nicht überein";
                        }
                    }
                    else
                        errorMsg = "managerVersObj != null && IncallVersion != null";
                }
                else
                    errorMsg = "Daten != null && Daten.ManagerVersionObj != null";
            }
            catch (Exception ex)
            {
                string message = "CheckWSIncallConnection" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine;
                this.tapiLog.Log(EventLogEntryType.Error, message);
                // An exception surfaces as a non-empty error text, so callers treat it like a
                // failed version check.
                errorMsg = ex.Message;
            }
            return errorMsg;
        }

        /// <summary>
        /// Registers the sending client for incoming calls on all lines of the user. Organisation
        /// and version are checked first, each answered with an error reply and false on failure;
        /// then each line gets this socket stored on the user's client entry where the takeover
        /// rules allow it. One reply goes out whose type is ready, fault or tapilineerror and whose
        /// AckMsg collects one text line per outcome, and the method returns true once it was
        /// built.
        /// </summary>
        public async Task<bool> ProcessWSInitIncall(TapiAction tapiActionObject, WebSocket handler)
        {
            try
            {
                // Collects a trace of the whole registration, logged once just before the reply;
                // early returns discard it.
                StringBuilder sb_wsInitIncall = new StringBuilder();
                if (tapiActionObject == null)
                {
                    this.tapiLog.Log(EventLogEntryType.Warning, "ProcessWSInitIncall - tapiActionObject nicht verfügbar");
                    return false;
                }

                if (handler != null)
                    sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Type: " + tapiActionObject.Type.ToString() + " - WebSocketClient.State: " + handler.State.ToString());
                else
                {
                    this.tapiLog.Log(EventLogEntryType.Error, "ProcessWSInitIncall - WebSocketClient ist null");
                    return false;
                }

                // Stored before any check, so even a failed registration changes TapiUser.
                this.TapiUser = tapiActionObject.UserId;
                if (this.Daten != null)
                {
                    // Linenames is replaced on every initincall; the rest of this method iterates
                    // it.
                    this.Linenames = this.Daten.GetLinesFromUser(tapiActionObject.UserId, "ProcessWSInitIncall");
                    sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Anzahl der Tapilines: " + this.Linenames.Count.ToString());
                }
                else
                {
                    this.tapiLog.Log(EventLogEntryType.Warning, "ProcessWSInitIncall - Daten nicht verfügbar - UserId: " + this.TapiUser.ToString());
                    return false;
                }

                // Set before the version check, so CheckWSIncallConnectionAsync compares the
                // version of this very message.
                this.IncallVersion = tapiActionObject.IncallVersion;
                sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Incall-Version: " + tapiActionObject.IncallVersion);

                try
                {
                    string msg = string.Empty;
                    // A missing manager organisation is treated like a mismatch below.
                    if (!string.IsNullOrEmpty(this.Daten.OrgUniqueName))
                    {
                        sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Organisation TapiManager: " + this.Daten.OrgUniqueName + " - Organisation Benutzer: " + tapiActionObject.Organisation);
                        // Compared case-insensitively by lowering both names, so "Sales" and
                        // "sales" match.
                        if (this.Daten.OrgUniqueName.ToLower() != tapiActionObject.Organisation.ToLower())
                        {
                            msg = "Die TapiManager-Organisation " + this.Daten.OrgUniqueName + Environment.NewLine + "stimmt nicht mit der Organisation des Benutzers " +
                                tapiActionObject.Organisation + " überein";
                            this.tapiLog.Log(EventLogEntryType.Warning, msg + Environment.NewLine);
                        }
                    }
                    else
                    {
                        msg = "Die Crm-Organisation ist nicht verfügbar";
                        this.tapiLog.Log(EventLogEntryType.Warning, msg + Environment.NewLine);
                    }
                    // Any non-empty msg means a mismatch or a missing manager organisation; the
                    // client receives a fault with a fixed text and registration stops.
                    if (!string.IsNullOrEmpty(msg))
                    {
                        tapiActionObject.Type = TapiActionType.fault;
                        // The same fixed text is sent when the manager has no organisation at all.
                        tapiActionObject.AckMsg = "Die CRM Organisation des Benutzers stimmt nicht mit der Organisation des TAPI Managers überein";
                        string fonMsg = tapiActionObject.GetXmlStr();
                        this.tapiLog.Log(EventLogEntryType.Warning, fonMsg);
                        if (handler != null)
                        {
                            if (handler.State == WebSocketState.Open)
                                await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(fonMsg)), WebSocketMessageType.Text, true, CancellationToken.None);
                        }
                        this.WriteLog(EventLogEntryType.Information, "ProcessWSInitIncall - Organisation prüfen - return false");
                        return false;
                    }
                }
                catch (Exception orgEx)
                {
                    this.tapiLog.Log(EventLogEntryType.Error, "ProcessWSInitIncall - Organisation prüfen - Exception: " + orgEx.Message + " - ExceptionType: " + orgEx.GetType().Name);
                    return false;
                }

                try
                {
                    // test is false, so a matching version also sends an ack over the socket
                    // before the registration reply.
                    string errorMsg = await this.CheckWSIncallConnectionAsync(tapiActionObject, handler, false);
                    if (!string.IsNullOrEmpty(errorMsg))
                    {
                        // The received message object is reused as the reply: its type and AckMsg
                        // are overwritten and it is serialized again.
                        tapiActionObject.Type = TapiActionType.tapilineerror;
                        tapiActionObject.AckMsg = errorMsg;
                        string message = tapiActionObject.GetXmlStr();
                        this.tapiLog.Log(EventLogEntryType.Error, message);
                        if (handler != null)
                        {
                            if (handler.State == WebSocketState.Open)
                                await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);
                        }
                        this.WriteLog(EventLogEntryType.Error, "ProcessWSInitIncall - Version prüfen - return false - ErrorMsg: " + errorMsg);
                        return false;
                    }
                }
                catch (Exception check)
                {
                    this.tapiLog.Log(EventLogEntryType.Error, "ProcessWSInitIncall - Version prüfen - Exception: " + check.Message + " - ExceptionType: " + check.GetType().Name);
                    return false;
                }

                // An unspecified registration mode counts as "auto", which decides whether a web
                // client may take a line from a form or outlook client below.
                if (string.IsNullOrEmpty(tapiActionObject.Registration))
                    tapiActionObject.Registration = "auto";
                // The reply lists all lines of the user; each Lines entry receives only its name
                // here.
                tapiActionObject.CurrLinenames = this.Linenames;
                tapiActionObject.Lines = new TapiAction.TapiLine[this.Linenames.Count];
                for (int i = 0; i < this.Linenames.Count; i++)
                    tapiActionObject.Lines[i].Linename = this.Linenames[i];
                // With no lines, Linename keeps its previous value and the loop below does
                // nothing, so the reply goes out as fault with an empty AckMsg.
                if (this.Linenames != null && this.Linenames.Count > 0)
                {
                    this.Linename = this.Linenames[0];
                    tapiActionObject.CurrLinename = Linename;
                }
                else
                    this.tapiLog.Log(EventLogEntryType.Warning, "ProcessWSInitIncall - Der Benutzer mit der UserId " + this.TapiUser.ToString() + " hat keine Tapiline");

                sb_wsInitIncall.AppendLine("ProcessWSInitIncall - CurrLinename: " + tapiActionObject.CurrLinename);
                sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Command: " + tapiActionObject.Command);
                sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Registration: " + tapiActionObject.Registration);
                sb_wsInitIncall.AppendLine("ProcessWSInitIncall - UserId: " + tapiActionObject.UserId);
                sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Organisation: " + tapiActionObject.Organisation);
                sb_wsInitIncall.AppendLine("ProcessWSInitIncall - IncallClient: " + tapiActionObject.IncallClient);

                // The user's CRM service is stored on the client entry together with the socket;
                // without it registration stops before any line is touched.
                IOrganizationService userservice = this.Daten.GetUserService(tapiActionObject.UserId);
                if (userservice == null)
                {
                    this.tapiLog.Log(EventLogEntryType.Warning, 
                        "ProcessWSInitIncall - Der User-Service für den Benutzer mit der Tapiline " + tapiActionObject.CurrLinename + " ist nicht verfügbar" + Environment.NewLine);
                    return false;
                }

                // Default reply type. Each branch below overwrites it, so the last line or client
                // processed decides the final type: with lines A registered as ready and B unknown
                // as fault, the reply is fault; in the order B, A it is ready.
                tapiActionObject.Type = TapiActionType.fault;
                StringBuilder ackMsg = new StringBuilder();

                // Each line is handled on its own; AckMsg text lines accumulate across all of
                // them.
                foreach (string tline in Linenames)
                {
                    LineDaten lines;
                    // A line the manager does not know yet triggers a reload of the tapi interface
                    // data, after which it is looked up again.
                    if (!Daten.GetLine(tline, out lines))
                    {
                        try
                        {
                            bool datenPruefen, hatMarkierteDaten, datenZurueckgeschickt;
                            string linename;
                            // Captured one second before the fetch starts and stored as the last
                            // successful fetch time only when FetchTapiInterface reports
                            // datenPruefen as false.
                            DateTime dateTime = DateTime.Now.AddSeconds(-1);
                            string message = this.Daten.FetchTapiInterface(false, tapiActionObject.CurrDatasetId, true, out datenPruefen, out linename, out hatMarkierteDaten, out datenZurueckgeschickt);
                            if (!datenPruefen)
                                this.Daten.DateTimeFetchTapiInterfaceSucessModified = dateTime;
                            if (((!string.IsNullOrEmpty(message)) && (!string.IsNullOrEmpty(linename))))
                                this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSInitIncall - Benutzerdaten neu ausgelesen" + Environment.NewLine + message + Environment.NewLine + "Tapiline: " + linename + Environment.NewLine);
                        }
                        catch (Exception fEx)
                        {
                            this.tapiLog.Log(EventLogEntryType.Error, "ProcessWSInitIncall - Benutzerdatensätze neu auslesen - Exception: " + fEx.Message + " - ExceptionType: " + fEx.GetType().Name);
                            // A failed reload ends the whole registration with false and no reply.
                            return false;
                        }
                    }

                    if (Daten.GetLine(tline, out lines))
                    {
                        try
                        {
                            sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Anzahl der Clients: " + lines.Clients.Count.ToString());
                            for (int l = 0; l < lines.Clients.Count; l++)
                            {
                                string oldClient = string.Empty;
                                string newClient = string.Empty;
                                // Maps the client kinds "form", "outlook" and "web" to display
                                // names for the texts; any other kind leaves the name empty.
                                if (lines.Clients[l].incallClient == "form")
                                    oldClient = "CrmTapiNotifier";
                                else if (lines.Clients[l].incallClient == "outlook")
                                    oldClient = "CrmTapiOutlookClient";
                                else if (lines.Clients[l].incallClient == "web")
                                    oldClient = "WebClient";
                                if (tapiActionObject.IncallClient == "form")
                                    newClient = "CrmTapiNotifier";
                                else if (tapiActionObject.IncallClient == "outlook")
                                    newClient = "CrmTapiOutlookClient";
                                else if (tapiActionObject.IncallClient == "web")
                                    newClient = "WebClient";

                                // Only the entry of this user for this line is changed; a line
                                // with no entry for this user changes neither the reply type nor
                                // AckMsg.
                                if (lines.Clients[l].UserID == tapiActionObject.UserId && lines.Clients[l].Tapiline == tline)
                                {
                                    if (tline != lines.Clients[l].Tapiline)
                                        sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Tapiline: " + tline + " - Lineinfo-Tapiline: " + lines.Clients[l].Tapiline);
                                    // Only licensed lines get a client registered; an unlicensed
                                    // line yields tapilineerror in the else branch further down.
                                    if (lines.licensed)
                                    {
                                        // The line is marked incoming before checking whether
                                        // another client holds it.
                                        lines.direction = "incall";
                                        this.Daten.UpdateLineTapiInterface(tline, lines, "ProcessWSInitIncall - Richtung auf eingehend gesetzt");
                                        sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Tapiline: " + tline + " - Richtung auf eingehend gesetzt");

                                        if (lines.Clients[l].incallWebSocket == null)
                                            sb_wsInitIncall.AppendLine("ProcessWSInitIncall - incallWebSocket ist null");
                                        else
                                            sb_wsInitIncall.AppendLine("ProcessWSInitIncall - incallWebSocket ist nicht null");
                                        if (lines.Clients[l].incallSocket == null)
                                            sb_wsInitIncall.AppendLine("ProcessWSInitIncall - incallSocket ist null");
                                        else
                                            sb_wsInitIncall.AppendLine("ProcessWSInitIncall - incallSocket ist nicht null");

                                        // A line counts as free when no WebSocket client is open
                                        // and no raw Socket client is connected; a stored but
                                        // closed socket does not block registration.
                                        if ((lines.Clients[l].incallWebSocket == null || (lines.Clients[l].incallWebSocket != null && lines.Clients[l].incallWebSocket.State != WebSocketState.Open))
                                            && (lines.Clients[l].incallSocket == null || (lines.Clients[l].incallSocket != null && !lines.Clients[l].incallSocket.Connected)))
                                        {
                                            sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Auf der Tapiline " + tline + " ist noch kein Client angemeldet.");

                                            tapiActionObject.Type = TapiActionType.ready;

                                            // The entry is read, changed and written back into
                                            // Clients, then the whole line is stored through
                                            // UpdateLineTapiInterface; the same pattern is used
                                            // wherever a client or call entry changes in this
                                            // class.
                                            ClientKey key = lines.Clients[l];
                                            key.incallWebSocket = handler;
                                            key.userService = userservice;
                                            key.incallClient = tapiActionObject.IncallClient;
                                            lines.Clients[l] = key;
                                            Daten.UpdateLineTapiInterface(tline, lines, "ProcessWSInitIncall - IncallWebSocket und UserService gespeichert");
                                            sb_wsInitIncall.AppendLine("ProcessWSInitIncall - IncallWebSocket und UserService gespeichert");

                                            // Reads the line back only to trace which clients now
                                            // hold a WebSocket.
                                            LineDaten lineinfo1;
                                            if (Daten.GetLine(tline, out lineinfo1))
                                            {
                                                StringBuilder sb = new StringBuilder();
                                                sb.AppendLine("ProcessWSInitIncall - CheckLineInfo - Tapiline: " + tline + " - Anzahl der Clients: " + lineinfo1.Clients.Count.ToString());
                                                foreach (ClientKey client in lineinfo1.Clients)
                                                {
                                                    if (client.incallWebSocket != null)
                                                        sb.AppendLine("ProcessWSInitIncall - CheckLineInfo - IncallWebSocket ist nicht null - HashCode: " + client.incallWebSocket.GetHashCode().ToString());
                                                    else
                                                        sb.AppendLine("ProcessWSInitIncall - CheckLineInfo - IncallWebSocket ist null");
                                                }
                                                sb_wsInitIncall.Append(sb.ToString());
                                            }
                                            else
                                                this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSInitIncall - CheckLineInfo - Die Tapiline " + tline + " ist nicht verfügbar.");
                                        }
                                        else
                                        {
                                            // Takeover rules when a client is connected: a null
                                            // kind or a web client is replaced by any new client;
                                            // an empty kind aborts with false; form or outlook
                                            // replaces form or outlook; web replaces form or
                                            // outlook only with Registration "manuell" and is
                                            // refused with "auto". Other combinations leave the
                                            // entry and the reply type unchanged.
                                            sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Auf der Tapiline " + tline + " ist schon ein Client angemeldet.");
                                            // An entry with an empty client kind cannot be
                                            // classified, so registration ends with false and no
                                            // registration reply.
                                            if (lines.Clients[l].incallClient == string.Empty)
                                            {
                                                this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSInitIncall - angemeldeter IncallClient kann nicht identifiziert werden.");
                                                return false;
                                            }

                                            if (string.IsNullOrEmpty(lines.Clients[l].incallClient) || lines.Clients[l].incallClient == "web")
                                            {
                                                sb_wsInitIncall.AppendLine("ProcessWSInitIncall - webclient ist angemeldet - Verbindung übernehmen - neue Tapiline: " + tline);

                                                string faultmsg = "Der Benutzer mit der Tapiline " + tline + " hat sich über den " + newClient + " angemeldet";
                                                if (lines.Clients[l].incallWebSocket != null)
                                                {
                                                    // Hash codes tell whether the stored socket is the
                                                    // one this message came on; when they are equal, no
                                                    // fault is sent to it.
                                                    if (handler.GetHashCode() != lines.Clients[l].incallWebSocket.GetHashCode())
                                                    {
                                                        sb_wsInitIncall.AppendLine("ProcessWSInitIncall - alter HashCode: " + lines.Clients[l].incallWebSocket.GetHashCode().ToString() + " - neuer HashCode: " + handler.GetHashCode().ToString());
                                                        sb_wsInitIncall.AppendLine("ProcessWSInitIncall - SendFaultToOldWebSocket an incallWebSocket");
                                                        // Not awaited; the old client receives a fault with
                                                        // command "connect" naming the client that took
                                                        // over.
                                                        this.SendFaultToOldWebSocket("connect", tline, faultmsg, lines.Clients[l].incallWebSocket);
                                                    }
                                                }
                                                if (lines.Clients[l].incallSocket != null)
                                                {
                                                    sb_wsInitIncall.AppendLine("ProcessWSInitIncall - SendFaultToOldWebSocket an incallSocket");
                                                    this.SendfaultToOldSocket("connect", tline, faultmsg, lines.Clients[l].incallSocket);
                                                }
                                                // Blocks the calling thread for 100 ms after the
                                                // fault sends were started; the WebSocket send runs
                                                // asynchronously and is not awaited.
                                                Thread.Sleep(100);

                                                sb_wsInitIncall.AppendLine("ProcessWSInitIncall - webclient ist angemeldet - Verbindung übernehmem - ready an neuen Client");
                                                tapiActionObject.Type = TapiActionType.ready;

                                                ackMsg.AppendLine("Der Benutzer mit der Tapiline " + tline + " hat sich über den " + newClient + " angemeldet");
                                                sb_wsInitIncall.AppendLine("ProcessWSInitIncall - " + faultmsg + " - alter Client: " + oldClient + " - Registration: " + tapiActionObject.Registration);

                                                ClientKey key = lines.Clients[l];
                                                key.incallWebSocket = handler;
                                                // The raw socket of the old client stays on the
                                                // entry, and incallReconnected marks the entry as
                                                // taken over.
                                                key.incallSocket = lines.Clients[l].incallSocket;
                                                key.incallReconnected = true;
                                                key.incallClient = tapiActionObject.IncallClient;
                                                lines.Clients[l] = key;
                                                Daten.UpdateLineTapiInterface(tline, lines, "ProcessWSInitIncall - alten IncallSocket mit neuem IncallSocket ersetzt");
                                                sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Incall-Socket aktualisiert - Tapiline: " + tline);
                                            }
                                            else
                                            {
                                                if (tapiActionObject.IncallClient == "form" || tapiActionObject.IncallClient == "outlook")
                                                {
                                                    if (lines.Clients[l].incallClient == "form" || lines.Clients[l].incallClient == "outlook")
                                                    {
                                                        sb_wsInitIncall.AppendLine("ProcessWSInitIncall - CrmTapiNotifier oder CrmTapiOutlookClient will übernehmem - Verbindung übernehmen");
                                                        string faultmsg = "Der Benutzer mit der Tapiline " + tline + " hat sich über den " + newClient + " angemeldet";
                                                        // Both calls accept a null or closed target and then
                                                        // send nothing, so no null check is needed here.
                                                        this.SendFaultToOldWebSocket("connect", tline, faultmsg, lines.Clients[l].incallWebSocket);
                                                        this.SendfaultToOldSocket("connect", tline, faultmsg, lines.Clients[l].incallSocket);

                                                        tapiActionObject.Type = TapiActionType.ready;

                                                        ackMsg.AppendLine("Der Benutzer mit der Tapiline " + tline + " hat sich über den " + newClient + " angemeldet");
                                                        sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Der Benutzer mit der Tapiline " + this.Linename + " hat sich über den " + newClient + " angemeldet - alter Client: " + lines.Clients[l].incallClient + " - Registration: " + tapiActionObject.Registration);

                                                        ClientKey key = lines.Clients[l];
                                                        key.incallWebSocket = handler;
                                                        key.incallSocket = lines.Clients[l].incallSocket;
                                                        key.incallReconnected = true;
                                                        key.incallClient = tapiActionObject.IncallClient;
                                                        lines.Clients[l] = key;
                                                        Daten.UpdateLineTapiInterface(tline, lines, "ProcessWSInitIncall - alten IncallSocket mit neuem IncallSocket ersetzt");
                                                        sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Incall-Socket aktualisiert - Tapiline: " + tline);
                                                    }
                                                }
                                                else if ((lines.Clients[l].incallClient == "form" || lines.Clients[l].incallClient == "outlook") && tapiActionObject.IncallClient == "web")
                                                {
                                                    sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Registration prüfen ... ");
                                                    // A manual web registration takes the line over; an
                                                    // automatic one leaves the desktop client in place
                                                    // and is refused.
                                                    if (tapiActionObject.Registration == "manuell")
                                                    {
                                                        sb_wsInitIncall.AppendLine("ProcessWSInitIncall - TapiNotifier oder Outlook-Client ist angemeldet, manueller Web-Client will übernehmen - Verbindung übernehmen");
                                                        tapiActionObject.Type = TapiActionType.ready;

                                                        ackMsg.AppendLine("Der Benutzer mit der Tapiline " + tline + " hat sich über den " + newClient + " angemeldet");
                                                        sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Der Benutzer mit der Tapiline " + tline + " hat sich über den " + newClient + " angemeldet" + Environment.NewLine + "alter Client: " + lines.Clients[l].incallClient + " - Registration: " + tapiActionObject.Registration);
                                                        string faultmsg = "Der Benutzer mit der Tapiline " + tline + " hat sich über den " + newClient + " angemeldet";
                                                        this.SendFaultToOldWebSocket("connect", tline, faultmsg, lines.Clients[l].incallWebSocket);
                                                        this.SendfaultToOldSocket("connect", tline, faultmsg, lines.Clients[l].incallSocket);

                                                        ClientKey key = lines.Clients[l];
                                                        key.incallWebSocket = handler;
                                                        key.incallSocket = lines.Clients[l].incallSocket;
                                                        key.incallReconnected = true;
                                                        key.incallClient = tapiActionObject.IncallClient;
                                                        lines.Clients[l] = key;
                                                        Daten.UpdateLineTapiInterface(tline, lines, "ProcessWSInitIncall - alten IncallSocket mit neuem IncallSocket ersetzt");
                                                        sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Incall-Socket aktualisiert - Tapiline: " + tline);
                                                    }
                                                    else if (tapiActionObject.Registration == "auto")
                                                    {
                                                        sb_wsInitIncall.AppendLine("ProcessWSInitIncall - TapiNotifier oder Outlook-Client ist angemeldet, automatischer webclient will übernehmen - Verbindung nicht übernehmen");
                                                        tapiActionObject.Type = TapiActionType.fault;

                                                        string faultmsg = "Der Benutzer ist schon über den " + oldClient + " angemeldet";
                                                        // The Contains check keeps the refusal text from
                                                        // repeating when several lines refuse for the same
                                                        // existing client kind.
                                                        if (!ackMsg.ToString().Contains(faultmsg))
                                                            ackMsg.AppendLine(faultmsg);
                                                        sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Der Benutzer ist schon über den " + oldClient + " angemeldet");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Unlicensed line: the client is told to reconnect, yet
                                        // this socket is still stored on its entry, with the
                                        // reconnected flag cleared.
                                        tapiActionObject.Type = TapiActionType.tapilineerror;
                                        tapiActionObject.Command = "reconnect";
                                        ackMsg.AppendLine("Die Tapiline " + tline + " wurde nicht lizensiert");
                                        this.tapiLog.Log(EventLogEntryType.FailureAudit, "Die Tapiline " + tline + " wurde nicht lizensiert" + Environment.NewLine);

                                        ClientKey key = lines.Clients[l];
                                        key.incallWebSocket = handler;
                                        key.incallReconnected = false;
                                        lines.Clients[l] = key;
                                        Daten.UpdateLineTapiInterface(tline, lines, "ProcessWSInitIncall - IncallSocket gespeichert");
                                    }
                                }
                                else
                                    sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Tapiline: " + tline + " - Lineinfo-Tapiline: " + lines.Clients[l].Tapiline);

                            }
                        }
                        catch (System.IO.IOException syEx1)
                        {
                            this.tapiLog.Log(EventLogEntryType.Error, "ProcessWSInitIncall - IncallClient anmelden - IOException: " + syEx1.Message);
                            // An IOException skips to the next line instead of ending the
                            // registration.
                            continue;
                        }
                        catch (Exception syEx)
                        {
                            this.tapiLog.Log(EventLogEntryType.Error, "ProcessWSInitIncall - IncallClient anmelden - Exception: " + syEx.Message + " - ExceptionType: " + syEx.GetType().Name);
                            // Any other exception ends registration with false; the reply is never
                            // sent.
                            return false;
                        }
                    }
                    else
                    {
                        // The line is still unknown after the reload; the reply asks the client to
                        // reconnect and names this line as current.
                        tapiActionObject.Type = TapiActionType.fault;
                        tapiActionObject.CurrLinename = tline;
                        tapiActionObject.Command = "reconnect";
                        ackMsg.AppendLine("Die Tapiline " + tline + " ist nicht verfügbar");
                    }
                }
                // All per-line texts go out together in one AckMsg.
                tapiActionObject.AckMsg = ackMsg.ToString();
                string xml = tapiActionObject.GetXmlStr();
                sb_wsInitIncall.AppendLine("ProcessWSInitIncall - Senden" + Environment.NewLine + xml);
                this.tapiLog.Log(EventLogEntryType.Information, sb_wsInitIncall.ToString(), 5000, 3);
                if (handler != null)
                {
                    // The reply is sent only on an open socket, but the method returns true either
                    // way.
                    if (handler.State == WebSocketState.Open)
                        await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(xml)), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                return true;
            }
            catch (Exception ex)
            {
                this.tapiLog.Log(EventLogEntryType.Error, "ProcessWSInitIncall - Exception: " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
                return false;
            }
        }
		/// <summary>
		/// Versendet eine Warnung an einen alten Client
		/// </summary>
		/// <param name="command">Kommando</param>
		/// <param name="tapiline">Die Tapiline für die Nachricht</param>
		/// <param name="ackMsg">Die Nachricht</param>
		/// <param name="webSocket">Der WebSocket für den Versand</param>
		private async void SendFaultToOldWebSocket(string command, string tapiline, string ackMsg, WebSocket webSocket)
        {
			// Builds a fault message with the given command, line and text. The method is async
			// void, so callers cannot await it; a send exception is caught and logged here, and
			// nothing is sent when the socket is null or not open.
			TapiAction faultAction = new TapiAction(_eventLogLogging);
			faultAction.Type = TapiActionType.fault;
			faultAction.Command = command;
			faultAction.CurrLinename = tapiline;
			faultAction.AckMsg = ackMsg;
			string faultXml = faultAction.GetXmlStr();
            if (webSocket != null)
            {
                if (webSocket.State == WebSocketState.Open)
                {
                    this.tapiLog.Log(EventLogEntryType.Information, "SendFaultToOldWebSocket - Message:" + Environment.NewLine + faultXml);
                    try
                    {
                        await webSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(faultXml)), WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        this.tapiLog.Log(EventLogEntryType.Error, "SendFaultToOldWebSocket - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                    }
                }
            }
        }

        /// <summary>
        /// Counterpart for clients connected over a raw Socket: the fault is serialized with
        /// TapiAction.GetBuffer and written in one synchronous Send. A null or disconnected socket
        /// is skipped silently.
        /// </summary>
        private void SendfaultToOldSocket(string command, string tapiline, string ackMsg, Socket socket)
        {
            if (socket == null)
                return;
            if (!socket.Connected)
                return;

            TapiAction ackMessage = new TapiAction(_eventLogLogging);
            ackMessage.Type = TapiActionType.fault;
            ackMessage.Command = command;
            ackMessage.CurrLinename = tapiline;
            ackMessage.AckMsg = ackMsg;
            try
            {
                byte[] buffer = ackMessage.GetBuffer();
                // The send buffer is sized to exactly the message, so a 412-byte fault sets it to
                // 412.
                socket.SendBufferSize = buffer.Length;
                socket.Send(buffer);
                this.WriteLog(EventLogEntryType.Information, "SendfaultToOldSocket - gesendet - Länge: " + buffer.Length.ToString());
            }
            catch (SocketException sEx)
            {
                // The two error codes listed are dropped without logging; any other
                // SocketException is logged as a warning, and other exceptions as errors.
                if (sEx.ErrorCode != 10054 && sEx.ErrorCode != 10053)
                {
                    string message = "TapiConnector_Connection - SendfaultToOldSocket - SocketException" + Environment.NewLine + "ErrorCode: " + sEx.ErrorCode.ToString() + Environment.NewLine + sEx.Message;
                    this.WriteLog(EventLogEntryType.Warning, message);
                }
            }
            catch (Exception ex)
            {
                string message = "AckTapiAction - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name;
                this.WriteLog(EventLogEntryType.Error, message);
            }
        }

        /// <summary>
        /// Answers a client's line test: after a version check without ack, it reloads the user's
        /// lines and replies whether each line was announced by the connector and is licensed.
        /// Returns false only when the version check fails, Daten is missing or an exception
        /// occurs; every other outcome, including a fault sent to the client, returns true.
        /// </summary>
        private async Task<bool> ProcessWSIncallTest(TapiAction tapiActionObject, WebSocket handler)
        {
            try
            {
                StringBuilder sb_wsIncallTest = new StringBuilder();
                // test is true, so a matching version sends no ack; a mismatch is answered with
                // tapilineerror and ends the test.
                string errorMsg = await this.CheckWSIncallConnectionAsync(tapiActionObject, handler, true);
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    tapiActionObject.Type = TapiActionType.tapilineerror;
                    tapiActionObject.AckMsg = errorMsg;
                    string xml = tapiActionObject.GetXmlStr();
                    if (handler != null)
                    {
                        if (handler.State == WebSocketState.Open)
                            await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(xml)), WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                    return false;
                }

                // TapiUser and Linenames are refreshed on each test, as on registration.
                this.TapiUser = tapiActionObject.UserId;
                if (this.Daten != null)
                {
                    this.Linenames = this.Daten.GetLinesFromUser(tapiActionObject.UserId, "ProcessWSIncallTest");
                    sb_wsIncallTest.AppendLine("ProcessWSIncallTest - Anzahl der Tapilines: " + this.Linenames.Count.ToString());
                }
                else
                {
                    this.tapiLog.Log(EventLogEntryType.Warning, "ProcessWSIncallTest - Daten nicht verfügbar");
                    return false;
                }

                if (this.Linenames != null && this.Linenames.Count > 0)
                {
                    // A user with exactly one line whose name differs from the line in the message
                    // gets a fault with the text "Tapiline fault", and the test ends.
                    if (this.Linenames.Count == 1 && this.Linenames[0] != tapiActionObject.CurrLinename)
                    {
                        this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSIncallTest - CurrLinename: " + tapiActionObject.CurrLinename + " - TapiLine: " + this.Linenames[0]);
                        tapiActionObject.Type = TapiActionType.fault;
                        tapiActionObject.AckMsg = "Tapiline fault";
                        string fonackMsg = tapiActionObject.GetXmlStr();
                        if (handler != null)
                        {
                            if (handler.State == WebSocketState.Open)
                            {
                                this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSIncallTest - Senden" + Environment.NewLine + fonackMsg, 0, 3);
                                await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(fonackMsg)), WebSocketMessageType.Text, true, CancellationToken.None);
                            }
                        }
                        return true;
                    }

                    // Multi-line path, also taken for a single line that matches the message.
                    sb_wsIncallTest.AppendLine("ProcessWSIncallTest - mehrere Tapilines ...");
                    StringBuilder telecomLines = new StringBuilder();
                    foreach (string tline in this.Linenames)
                    {
                        sb_wsIncallTest.AppendLine("ProcessWSIncallTest - Tapiline: " + tline + " - Command: " + tapiActionObject.Command);
                        if (!this.Daten.IsConnectorLine(tline))
                        {
                            sb_wsIncallTest.AppendLine("ProcessWSIncallTest - Die Tapiline " + tline + " wurde nicht vom TapiConnector angemeldet.");
                            telecomLines.AppendLine("Tapiline " + tline + " wurde vom TapiConnector nicht angemeldet.");
                            // incalltestack wins over errors: once any line has a licensed entry
                            // of the user, the type stays incalltestack. Lines A unannounced and B
                            // licensed give tapilineerror then incalltestack, and in the order B,
                            // A incalltestack is kept. If all lines are announced but none has an
                            // entry of this user, the type stays incalltest as received.
                            if (tapiActionObject.Type != TapiActionType.incalltestack)
                                tapiActionObject.Type = TapiActionType.tapilineerror;
                        }
                        else
                        {
                            sb_wsIncallTest.AppendLine("ProcessWSIncallTest - Die Tapiline " + tline + " wurde vom TapiConnector angemeldet.");
                            LineDaten lines;
                            if (this.Daten.GetLine(tline, out lines))
                            {
                                for (int l = 0; l < lines.Clients.Count; l++)
                                {
                                    // Only the entry belonging to TapiUser is examined; a line
                                    // without such an entry adds no text to the reply.
                                    if (lines.Clients[l].UserID == this.TapiUser)
                                    {
                                        if (lines.licensed)
                                        {
                                            tapiActionObject.Type = TapiActionType.incalltestack;
                                            telecomLines.AppendLine("Tapiline " + tline + " wurde angemeldet und lizensiert");
                                        }
                                        else
                                        {
                                            if (tapiActionObject.Type != TapiActionType.incalltestack)
                                                tapiActionObject.Type = TapiActionType.tapilineerror;
                                            // Command becomes reconnect even when another line has
                                            // already set incalltestack.
                                            tapiActionObject.Command = "reconnect";
                                            telecomLines.AppendLine("Tapiline " + tline + " wurde nicht lizensiert");
                                            sb_wsIncallTest.AppendLine("ProcessWSIncallTest - Die Tapiline " + tline + " wurde nicht lizensiert");
                                        }

                                        LineDaten lineinfo1;
                                        // With these commands the test also stores this socket as
                                        // the user's incall WebSocket on the line.
                                        if (tapiActionObject.Command == "newincallfetch" || tapiActionObject.Command == "quickuserchangeack")
                                        {
                                            try
                                            {
                                                this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSIncallTest - Incall-Socket speichern - Command: " + tapiActionObject.Command, 2233, 3);
                                                ClientKey key = lines.Clients[l];
                                                key.incallWebSocket = handler;
                                                lines.Clients[l] = key;
                                                this.Daten.UpdateLineTapiInterface(tline, lines, "ProcessWSIncallTest - IncallSocket gespeichert");
                                                this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSIncallTest - IncallWebSocket gespeichert", 2233, 3);
                                            }
                                            catch (Exception sEx)
                                            {
                                                this.tapiLog.Log(EventLogEntryType.Error, "ProcessWSIncallTest - IncallWebSocket speichern - Exception - " + sEx.Message + " - ExceptionType: " + sEx.GetType().Name, 8898, 0);
                                            }
                                        }

                                        if (this.Daten.GetLine(tline, out lineinfo1))
                                        {
                                            StringBuilder sb = new StringBuilder();
                                            sb.AppendLine("ProcessWSIncallTest - CheckLineInfo - Tapiline: " + tline + " - Anzahl der  Clients: " + lineinfo1.Clients.Count.ToString() + " - Command: " + tapiActionObject.Command);
                                            // Set when a client on the line has no WebSocket, the
                                            // command is "incall" and the line has exactly one
                                            // client; that single client then receives this
                                            // socket.
                                            bool takeIncallSocket = false;
                                            foreach (ClientKey client in lineinfo1.Clients)
                                            {
                                                if (client.incallWebSocket != null)
                                                    sb.AppendLine("IncallWebSocket ist nicht null - HashCode: " + client.incallWebSocket.GetHashCode().ToString());
                                                else
                                                {
                                                    sb.AppendLine("IncallWebSocket ist null");
                                                    if (tapiActionObject.Command == "incall" && lineinfo1.Clients.Count == 1)
                                                        takeIncallSocket = true;
                                                }
                                            }

                                            if (takeIncallSocket)
                                            {
                                                sb.AppendLine("IncallWebSocket neu setzen");
                                                if (tapiActionObject.Command == "incall" && lineinfo1.Clients.Count == 1)
                                                {
                                                    ClientKey key = lineinfo1.Clients[0];
                                                    key.incallWebSocket = handler;
                                                    lineinfo1.Clients[0] = key;
                                                    this.Daten.UpdateLineTapiInterface(tline, lineinfo1, "ProcessWSIncallTest - IncallWebSocket gespeichert");
                                                }
                                                this.tapiLog.Log(EventLogEntryType.Information, sb.ToString());
                                            }
                                            else
                                                this.tapiLog.Log(EventLogEntryType.Information, sb.ToString(), 0, 4);
                                        }
                                        else
                                            this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSIncallTest - CheckLineInfo - Die Tapiline " + tline + " ist nicht verfügbar");
                                    }
                                }
                            }
                        }
                    }
                    // One reply covers all lines; AckMsg holds one text line per line checked.
                    tapiActionObject.AckMsg = telecomLines.ToString();
                    string ackMsg = tapiActionObject.GetXmlStr();
                    if (handler != null)
                    {
                        if (handler.State == WebSocketState.Open)
                        {
                            sb_wsIncallTest.AppendLine("ProcessWSIncallTest - Senden" + Environment.NewLine + ackMsg);
                            await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(ackMsg)), WebSocketMessageType.Text, true, CancellationToken.None);
                        }
                    }
                }
                else
                {
                    // Reached when the user has no lines; it falls back to the Linename this
                    // connection already holds, for example from an earlier initincall.
                    sb_wsIncallTest.AppendLine("ProcessWSIncallTest - nur eine Tapiline ...");
                    // Without a stored Linename nothing is sent and only a log entry is written.
                    if (!string.IsNullOrEmpty(this.Linename))
                    {
                        // The stored line must have been announced by the connector; otherwise the
                        // client gets tapilineerror naming that line.
                        if(!this.Daten.IsConnectorLine(this.Linename))
                        {
                            sb_wsIncallTest.AppendLine("ProcessWSIncallTest - Die Tapiline " + tapiActionObject.CurrLinename + " wurde nicht vom TapiConnector angemeldet.");
                            tapiActionObject.Type = TapiActionType.tapilineerror;
                            tapiActionObject.AckMsg = "Tapiline " + this.Linename + " wurde vom TapiConnector nicht angemeldet.";
                            string fonackMsg = tapiActionObject.GetXmlStr();
                            if (handler != null)
                            {
                                if (handler.State == WebSocketState.Open)
                                    await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(fonackMsg)), WebSocketMessageType.Text, true, CancellationToken.None);
                            }
                        }
                        else
                        {
                            sb_wsIncallTest.AppendLine("ProcessWSIncallTest - Die Tapiline " + tapiActionObject.CurrLinename + " wurde vom TapiConnector angemeldet.");
                            LineDaten lineinfo;
                            if (this.Daten.GetLine(this.Linename, out lineinfo))
                            {
                                for (int l = 0; l < lineinfo.Clients.Count; l++)
                                {
                                    if (lineinfo.Clients[l].UserID == this.TapiUser)
                                    {
                                        // Unlike the multi-line path, each matching client entry
                                        // gets its own reply here.
                                        if (lineinfo.licensed)
                                        {
                                            tapiActionObject.Type = TapiActionType.incalltestack;
                                            string fonackMsg = tapiActionObject.GetXmlStr();
                                            if (handler != null)
                                            {
                                                if (handler.State == WebSocketState.Open)
                                                    await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(fonackMsg)), WebSocketMessageType.Text, true, CancellationToken.None);
                                            }
                                        }
                                        else
                                        {
                                            tapiActionObject.Type = TapiActionType.tapilineerror;
                                            tapiActionObject.Command = "reconnect";
                                            tapiActionObject.AckMsg = "Tapiline " + lineinfo.Clients[l].Tapiline + " wurde nicht lizensiert";
                                            string fonackMsg = tapiActionObject.GetXmlStr();
                                            if (handler != null)
                                            {
                                                if (handler.State == WebSocketState.Open)
                                                    await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(fonackMsg)),WebSocketMessageType.Text, true, CancellationToken.None);
                                            }
                                            this.tapiLog.Log(EventLogEntryType.Warning, "ProcessWSIncallTest - Die Tapiline " + lineinfo.Clients[l].Tapiline + " wurde nicht lizensiert" + Environment.NewLine +
                                                "Linename: " + this.Linename + " - " + tapiActionObject.CurrLinename);

                                            // The socket is stored on the entry even though the
                                            // line is unlicensed.
                                            ClientKey key = lineinfo.Clients[l];
                                            key.incallWebSocket = handler;
                                            lineinfo.Clients[l] = key;
                                            this.Daten.UpdateLineTapiInterface(Linename, lineinfo, "ProcessWSIncallTest - IncallWebSocket gespeichert");
                                        }

                                        // Same socket store as in the multi-line path; for an
                                        // unlicensed line the entry is then written a second time.
                                        if (tapiActionObject.Command == "newincallfetch" || tapiActionObject.Command == "quickuserchangeack")
                                        {
                                            try
                                            {
                                                ClientKey key = lineinfo.Clients[l];
                                                key.incallWebSocket = handler;
                                                lineinfo.Clients[l] = key;
                                                this.Daten.UpdateLineTapiInterface(Linename, lineinfo, "ProcessWSIncallTest - IncallWebSocket gespeichert");
                                                this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSIncallTest - IncallWebSocket gespeichert", 2233, 3);
                                            }
                                            catch (Exception sEx)
                                            {
                                                this.tapiLog.Log(EventLogEntryType.Error,
                                                    "ProcessWSIncallTest - IncallWebSocket speichern - Exception - " + sEx.Message + " - ExceptionType: " + sEx.GetType().Name, 8899, 0);
                                            }
                                        }

                                        LineDaten lineinfo1;
                                        if (this.Daten.GetLine(this.Linename, out lineinfo1))
                                        {
                                            StringBuilder sb = new StringBuilder();
                                            sb.AppendLine("ProcessWSIncallTest - CheckLineInfo - Tapiline: " + Linename + " - Anzahl der  Clients: " + lineinfo1.Clients.Count.ToString() + " - Command: " + tapiActionObject.Command);
                                            bool takeIncallSocket = false;
                                            foreach (ClientKey client in lineinfo1.Clients)
                                            {
                                                if (client.incallWebSocket != null)
                                                    sb.AppendLine("IncallWebSocket ist nicht null - HashCode: " + client.incallWebSocket.GetHashCode().ToString());
                                                else
                                                {
                                                    sb.AppendLine("IncallWebSocket ist null");
                                                    if (tapiActionObject.Command == "incall" && lineinfo1.Clients.Count == 1)
                                                        takeIncallSocket = true;
                                                }
                                            }
                                            if (takeIncallSocket)
                                            {
                                                sb.AppendLine("IncallWebSocket neu setzen");
                                                if (tapiActionObject.Command == "incall" && lineinfo1.Clients.Count == 1)
                                                {
                                                    ClientKey key = lineinfo1.Clients[0];
                                                    key.incallWebSocket = handler;
                                                    lineinfo1.Clients[0] = key;
                                                    this.Daten.UpdateLineTapiInterface(this.Linename, lineinfo1, "ProcessWSIncallTest - IncallWebSocket gespeichert");
                                                }
                                                this.tapiLog.Log(EventLogEntryType.Information, sb.ToString());
                                            }
                                            else
                                                this.tapiLog.Log(EventLogEntryType.Information, sb.ToString(), 0, 4);
                                        }
                                        else
                                            this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSIncallTest - CheckLineInfo - Die Tapiline " + Linename + " ist nicht verfügbar");
                                    }
                                }
                            }
                        }
                    }
                    else
                        this.tapiLog.Log(EventLogEntryType.Information, "ProcessIncallTest - Es ist keine Tapiline vorhanden");
                }
                // The trace is logged only on paths that reach this point; the early returns skip
                // it.
                this.tapiLog.Log(EventLogEntryType.Information, sb_wsIncallTest.ToString(), 0, 4);
                return true;
            }
            catch (Exception ex)
            {
                this.tapiLog.Log(EventLogEntryType.Error, "ProcessWSIncallTest - Exception: " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Weiterleiten des Telefonats an den TapiConnector
        /// </summary>
        /// <param name="tapiActionObject">aktuelle Daten</param>
        /// <calledby>ProcessWSTapiAction</calledby>
        private async void ProcessWSOutcall(TapiAction tapiActionObject, WebSocket handler, string callerNumber, Socket connectorSocket)
		{
			// Starts an outgoing call requested by a client. After version and organisation checks
			// it marks the line outgoing, forwards the message to the connector, records an
			// "outcall" TapiCall with this socket and, unless protocolling is off for the number,
			// creates a phone call protocol in CRM. Only a version mismatch is answered over the
			// WebSocket.
			StringBuilder sb_outcall = new StringBuilder();
			sb_outcall.AppendLine("ProcessWSOutcall");
			sb_outcall.AppendLine("Version: " + tapiActionObject.PhonecallVersion);
			sb_outcall.AppendLine("angerufene Nummer: " + tapiActionObject.CalledNumber);
			sb_outcall.AppendLine("Nummer des Anrufenden: " + callerNumber);
			sb_outcall.AppendLine("Tapiline: " + tapiActionObject.CurrLinename);
			if (!string.IsNullOrEmpty(tapiActionObject.Command))
				sb_outcall.AppendLine("Command: " + tapiActionObject.Command);
			tapiLog.Log(EventLogEntryType.Information, sb_outcall.ToString());

			string errorMsg;
            // A check that failed through an exception leaves errorMsg empty, so the method
            // returns without any reply.
            if (!this.CheckWSPhonecallConnection(tapiActionObject.PhonecallVersion, out errorMsg))
            {
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    tapiActionObject.Type = TapiActionType.outcallerror;
                    tapiActionObject.AckMsg = errorMsg;
                    string xml = tapiActionObject.GetXmlStr();
                    if (handler != null)
                    {
                        if (handler.State == WebSocketState.Open)
                            await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(xml)), WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                }
                return;
            }

            // An organisation mismatch or a missing manager organisation stops the call with only
            // a log entry and no reply.
            if (!string.IsNullOrEmpty(this.Daten.OrgUniqueName))
            {
                // Compared case-insensitively, as in registration.
                if (this.Daten.OrgUniqueName.ToLower() != tapiActionObject.Organisation.ToLower())
                {
                    string msg = "ProcessWSOutcall - Die TapiManager-Organisation " + this.Daten.OrgUniqueName + " stimmt nicht mit der Organisation des Benutzers " + tapiActionObject.Organisation + " überein";
                    this.tapiLog.Log(EventLogEntryType.Warning, msg);
                    return;
                }
            }
            else
            {
                this.tapiLog.Log(EventLogEntryType.Warning, "ProcessWSOutcall - Die Crm-Organisation ist nicht verfügbar" + Environment.NewLine);
                return;
            }

            string message = "ProcessWSOutcall: outcall empfangen" + Environment.NewLine + "Tapiline: "
                + tapiActionObject.CurrLinename + " - Nummer: " + tapiActionObject.CalledNumber + Environment.NewLine + "UserId: " + tapiActionObject.UserId;
            this.tapiLog.Log(EventLogEntryType.Information, message);

            LineDaten lines;
            if (this.Daten.GetLine(tapiActionObject.CurrLinename, out lines))
            {
                for (int l = 0; l < lines.Clients.Count; l++)
                {
                    // Each entry of the user on a licensed line runs the whole sequence below,
                    // including the forward to the connector.
                    if (lines.Clients[l].UserID == tapiActionObject.UserId && lines.licensed)
                    {
                        lines.direction = "outcall";
                        Daten.UpdateLineTapiInterface(tapiActionObject.CurrLinename, lines, "ProcessOutcall");
                        this.tapiLog.Log(EventLogEntryType.Information, "ProcessOutcall - Tapiline: " + tapiActionObject.CurrLinename + Environment.NewLine + "Richtung auf ausgehend gesetzt" + Environment.NewLine);

                        if (connectorSocket != null)
                        {
                            try
                            {
                                // The message is forwarded as the byte array from GetBuffer over
                                // the connector Socket, not as the XML text used on WebSockets.
                                connectorSocket.Send(tapiActionObject.GetBuffer());
                                this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSOutcall: outcall zum TapiConnector weitergeschickt" + Environment.NewLine);
                            }
                            catch (SocketException sEx)
                            {
                                this.tapiLog.Log(EventLogEntryType.Error,
                                        "ProcessWSOutcall - SocketException" + Environment.NewLine + "Send outcall zum Connector" + Environment.NewLine + sEx.Message + Environment.NewLine + "Errorcode: " + sEx.ErrorCode + Environment.NewLine);
                            }
                            catch (Exception ex)
                            {
                                this.tapiLog.Log(EventLogEntryType.Error,
                                    "ProcessWSOutcall - Exception" + Environment.NewLine + "Send outcall zum Connector" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                            }
                        }
                        else
                            this.tapiLog.Log(EventLogEntryType.Warning, "ProcessWSOutcall" + Environment.NewLine + "Die Nachricht kann nicht zum TapiConnector weitergeleitet werden" + Environment.NewLine);

                        // Only one outgoing call per line is tracked, under the fixed key
                        // "outcall"; a second outcall while it exists keeps the first call and its
                        // socket.
                        if (!lines.Calls.ContainsKey("outcall"))
                        {
                            TapiCall call = new TapiCall
                            {
                                linestatus = "outcall",
                                tapiCallKey = "outcall",
                                TapiAction = tapiActionObject,
								PhoneCallWebSocket = handler
							};
                            lines.Calls.Add("outcall", call);
                            this.WriteLog(EventLogEntryType.Information, "ProcessWSOutcall" + Environment.NewLine + "TapiCall für ausgehenden Anruf wurde erstellt");
                        }
                        else
                            this.WriteLog(EventLogEntryType.Warning, "Ein Websocket für einen ausgehenden Anruf ist schon vorhanden");
                        Daten.UpdateLineTapiInterface(tapiActionObject.CurrLinename, lines, "ProcessWSOutcall");

                        // The connector's number for this line becomes the caller number of the
                        // protocol.
                        tapiActionObject.CallerNumber = callerNumber;
                        // GetNoProtocol decides from the client's noprotocol setting, the called
                        // number and the line whether the protocol is skipped.
                        if (!Daten.GetNoProtocol(lines.Clients[l].telefondaten.noprotocol, tapiActionObject.CalledNumber, tapiActionObject.CurrLinename))
                        {
                            // The number stored in the protocol is derived from the called number
                            // and the client's prefixamt setting.
                            string outcallNumber = Daten.GetOutcallProtNumber(tapiActionObject.CalledNumber, lines.Clients[l].telefondaten.prefixamt);
                            ClientKey userClientKey = lines.Clients[l];
                            TapiProtocolFoundEntities protocolParams = new TapiProtocolFoundEntities();
                            // OutcallTypeCode selects the entity the protocol links to: 1 account,
                            // 2 contact, 4 lead; any other code links none.
                            switch (tapiActionObject.OutcallTypeCode)
                            {
                                case 1:
                                    this.WriteLog(EventLogEntryType.Information, "Outcall-Entity: account");
                                    protocolParams.AccountId = tapiActionObject.OutcallEntityId;
                                    break;
                                case 2:
                                    this.WriteLog(EventLogEntryType.Information, "Outcall-Entity: contact");
                                    protocolParams.ContactId = tapiActionObject.OutcallEntityId;
                                    try
                                    {
                                        IOrganizationService service = userClientKey.userService;
                                        ColumnSet cols = new ColumnSet("parentcustomerid");
                                        // For a contact, its parent customer is read through the
                                        // user's CRM service; if that is an account, the protocol
                                        // links the account as well.
                                        Entity contact = service.Retrieve("contact", tapiActionObject.OutcallEntityId, cols);
                                        if (contact.Contains("parentcustomerid") && ((EntityReference)contact.Attributes["parentcustomerid"]).LogicalName == "account")
                                        {
                                            this.WriteLog(EventLogEntryType.Information, "Outcall-Entity: account - parentcustomer from contact");
                                            protocolParams.AccountId = ((EntityReference)contact.Attributes["parentcustomerid"]).Id;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed parent lookup is logged and the protocol is
                                        // still created with the contact only.
                                        this.WriteLog(EventLogEntryType.Error, "ProcessWSOutcall - parentcustomer from contact" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                                    }
                                    break;
                                case 4:
                                    this.WriteLog(EventLogEntryType.Information, "Outcall-Entity: lead");
                                    protocolParams.LeadId = tapiActionObject.OutcallEntityId;
                                    break;
                            }
                            // The id of the created phone call is kept on the client entry as
                            // OutcallProtokollId and stored with the line.
                            Guid phonecallId = Daten.NewProtocol(tapiActionObject, lines.Clients[l], outcallNumber, "out", protocolParams);
                            userClientKey.OutcallProtokollId = phonecallId;
                            lines.Clients[l] = userClientKey;
                            Daten.UpdateLineTapiInterface(tapiActionObject.CurrLinename, lines, "ProcessWSOutcall");
                        }
                    }
                }
            }
        }

        private async void ProcessWSPhonecallTest(TapiAction tapiActionObject, WebSocket handler)
        {
            // A null socket ends the test after logging; otherwise the message is answered as
            // phonecalltestack.
            if (handler != null)
                this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSPhonecallTest - Tapiline: " + tapiActionObject.CurrLinename + " - Tapi-Benutzer: " + tapiActionObject.UserId.ToString() + " - WebSocket.State: " + handler.State.ToString(), 0, 4);
            else
            {
                this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSPhonecallTest - Tapiline: " + tapiActionObject.CurrLinename + " - Tapi-Benutzer: " + tapiActionObject.UserId.ToString() + " - Socket == null", 0, 4);
                return;
            }
            
            tapiActionObject.Type = TapiActionType.phonecalltestack;
            LineDaten lineinfo;
            if (this.Daten.GetLine(tapiActionObject.CurrLinename, out lineinfo))
            {
                for (int i = 0; i < lineinfo.Clients.Count; i++)
                {
                    if (lineinfo.Clients[i].UserID == tapiActionObject.UserId && lineinfo.licensed)
                    {
                        // When the call identity is known on the line, this socket becomes the
                        // call's phone-call socket.
                        if (lineinfo.Calls.ContainsKey(tapiActionObject.CallIdentity))
                        {
                            TapiCall call = lineinfo.Calls[tapiActionObject.CallIdentity];
                            call.PhoneCallWebSocket = handler;
                            lineinfo.Calls[tapiActionObject.CallIdentity] = call;
                            this.WriteLog(EventLogEntryType.Information, "ProcessWSPhonecallTest - CallIdentity: " + tapiActionObject.CallIdentity + " - PhoneCallWebSocket aktualisiert");
                        }
                        // The line is stored and the ack sent once per matching client entry, even
                        // when the call identity is unknown.
                        this.Daten.UpdateLineTapiInterface(tapiActionObject.CurrLinename, lineinfo, "ProcessWSPhonecallTest");
                        string xmlStr = tapiActionObject.GetXmlStr();
                        if (handler != null)
                        {
							if (handler.State == WebSocketState.Open)
							{
								await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(xmlStr)), WebSocketMessageType.Text, true, CancellationToken.None);
								this.tapiLog.Log(EventLogEntryType.Information, xmlStr + Environment.NewLine + "zurückgeschickt", 0, 4);
							}
						}
                    }
                }
            }
        }

        private void ProcessWSEndOutcall(TapiAction tapiActionObject, WebSocket handler, Socket connectorSocket)
        {
            // Forwards endoutcall to the connector once per entry of the user on a licensed line.
            // The TapiCall stored under "outcall" and the line direction are not changed here, and
            // no reply goes to the WebSocket.
            this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSEndOutcall: endoutcall empfangen" + Environment.NewLine + "Tapiline: " + tapiActionObject.CurrLinename +
                Environment.NewLine + "CallerNumber: " + tapiActionObject.CallerNumber + " - CalledNumber: " + tapiActionObject.CalledNumber + Environment.NewLine + "UserId: " + tapiActionObject.UserId);
            LineDaten lines;
            if (this.Daten.GetLine(tapiActionObject.CurrLinename, out lines))
            {
                for (int l = 0; l < lines.Clients.Count; l++)
                {
                    if (lines.Clients[l].UserID == tapiActionObject.UserId && lines.licensed)
                    {
                        try
                        {
                            // Send failures, including a missing connector socket, end in the
                            // catch below and are only logged.
                            connectorSocket.Send(tapiActionObject.GetBuffer());
                            this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSEndOutcall: endoutcall zum TapiConnector weitergeschickt" + Environment.NewLine);
                        }
                        catch (Exception ex)
                        {
                            this.tapiLog.Log(EventLogEntryType.Error,
                                    "ProcessWSEndOutcall" + Environment.NewLine + "Send endoutcall zum Connector" + Environment.NewLine + ex.Message + Environment.NewLine);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same major and minor rule as the incall check, applied to the version carried by outcall
        /// messages: 3.2.5 against 3.2.0 passes, 3.3 against 3.2 fails with a text. Exceptions, for
        /// example from a null version, give false with errorMsg left empty.
        /// </summary>
        private bool CheckWSPhonecallConnection(Version phonecallVersion, out string errorMsg)
        {
            errorMsg = string.Empty;
            try
            {
                Version managerVersObj = this.Daten.ManagerVersionObj;
                string info = "CheckWSPhonecallConnection" + Environment.NewLine + "callVersion: " + phonecallVersion + Environment.NewLine + "ManagerVersion: " + managerVersObj;
                if (managerVersObj.Major == phonecallVersion.Major && managerVersObj.Minor == phonecallVersion.Minor)
                    this.tapiLog.Log(EventLogEntryType.Information, info + Environment.NewLine);
                else
                {
                    this.tapiLog.Log(EventLogEntryType.Error, "Die Versionen von Outcall-Client und TapiManager stimmen nicht überein." + Environment.NewLine +
                        "Phonecall-Version: " + phonecallVersion + Environment.NewLine +
                        "TapiManager-Version: " + managerVersObj + Environment.NewLine);
                    errorMsg = "Die Versionen von Outcall-Client und TapiManager stimmen nicht überein";
                    return false;
                }
            }
            catch (Exception ex)
            {
                string message = "CheckWSPhonecallConnection" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine;
                this.tapiLog.Log(EventLogEntryType.Error, message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Links this socket to an incoming call for every entry of the message's user on the line.
        /// The lock on this instance serializes concurrent calls on one connection, but
        /// ProcessWSIncallPhonecallExt is async void, so each call holds the lock only until its
        /// first await and finishes outside it.
        /// </summary>
        private void ProcessWSIncallPhonecall(TapiAction tapiActionObject, WebSocket handler)
        {
            try
            {
                if (handler != null)
                    this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSIncallPhonecall - WebSocketClient.State: " + handler.State.ToString());
                lock (this)
                {
                    LineDaten lines;
                    if (this.Daten.GetLine(tapiActionObject.CurrLinename, out lines))
                    {
                        for (int l = 0; l < lines.Clients.Count; l++)
                        {
                            this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSIncallPhonecall - incallphonecall empfangen - IncallPhoneCallWebSocket soll gespeichert werden - Name der Tapiline: "
                                + lines.Clients[l].Name + " - Tapi-Benutzer: " + lines.Clients[l].UserID + " - aktueller Benutzer: " + tapiActionObject.UserId);
                            // An exception from one entry is logged and the loop moves on to the
                            // next entry.
                            try
                            {
                                if (lines.Clients[l].UserID == tapiActionObject.UserId)
                                {
                                    this.ProcessWSIncallPhonecallExt(tapiActionObject, lines.Clients[l], handler);
                                }
                            }
                            catch (NullReferenceException nEx)
                            {
                                this.tapiLog.Log(EventLogEntryType.Error, "ProcessWSIncallPhonecall - IncallPhonecallSocket speichern - NullReferenceException - Name der Tapiline: "
                                    + lines.Clients[l].Name + Environment.NewLine + nEx.Message + Environment.NewLine + "StackTrace: " + nEx.StackTrace);
                            }
                            catch (Exception ex)
                            {
                                this.tapiLog.Log(EventLogEntryType.Error, "ProcessWSIncallPhonecall - IncallPhonecallSocket speichern - Name der Tapiline: "
                                    + lines.Clients[l].Name + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                            }
                        }
                    }
                    else
                        this.tapiLog.Log(EventLogEntryType.Information, "incallphonecall - Die Tapiline " + tapiActionObject.CurrLinename + " ist nicht verfügbar." + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                this.tapiLog.Log(EventLogEntryType.Error, "ProcessTapiAction - incallphonecall empfangen - IncallPhoneCallSocket speichern"
                    + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
        }


        private async void ProcessWSIncallPhonecallExt(TapiAction tapiActionObject, ClientKey userKey, WebSocket socket)
        {
            // Reads the line again by the message's line name and works only on licensed lines;
            // userKey serves only the log texts.
            this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSIncallPhonecallExt" + Environment.NewLine +
                "Name der Tapiline: " + userKey.Name + Environment.NewLine + "CallIdentity: " + tapiActionObject.CallIdentity);
            // The connection's current line becomes the call's line.
            this.Linename = tapiActionObject.CurrLinename;
            LineDaten lineinfo;
            if (this.Daten.GetLine(this.Linename, out lineinfo))
            {
                if(lineinfo.licensed)
                {
                    // When the call identity is known, the call's socket is replaced and its line
                    // status copied into the reply.
                    if (!String.IsNullOrEmpty(tapiActionObject.CallIdentity) && lineinfo.Calls.ContainsKey(tapiActionObject.CallIdentity))
                    {
                        TapiCall telefonat = lineinfo.Calls[tapiActionObject.CallIdentity];
                        telefonat.PhoneCallWebSocket = socket;
                        this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSIncallPhonecallExt - CallIdentity: " + tapiActionObject.CallIdentity + " - IncallPhoneWebCallSocket gespeichert");
                        tapiActionObject.LineStatus = telefonat.linestatus;
                        lineinfo.Calls[tapiActionObject.CallIdentity] = telefonat;
                        this.Daten.UpdateLineTapiInterface(tapiActionObject.CurrLinename, lineinfo, "ProcessWSIncallPhonecallExt");
                    }
                    // The ack is sent even when the call identity was not found; the line status
                    // is then whatever the message carried.
                    if (socket != null)
                    {
                        tapiActionObject.Type = TapiActionType.incallphonecallack;
                        // Direction reflects the line's current state, for example "incall" after
                        // registration or "outcall" after an outgoing call.
                        tapiActionObject.Direction = lineinfo.direction;
                        if (lineinfo.Calls != null)
                        {
                            // Traces every call on the line, with its protocol id when one exists.
                            StringBuilder sb = new StringBuilder("ProcessWSIncallPhonecallExt - Anzahl der Calls: " + lineinfo.Calls.Count.ToString() + Environment.NewLine);
                            foreach (string key in lineinfo.Calls.Keys)
                                sb.AppendLine("TapiCall.Key: " + key);
                            sb.AppendLine();
                            foreach (TapiCall value in lineinfo.Calls.Values)
                            {
                                sb.AppendLine("Tapiline von Call: " + value.TapiAction.CurrLinename);
                                sb.AppendLine("Linestatus: " + value.linestatus);
                                if (value.ProtokollId != Guid.Empty)
                                    sb.AppendLine("ProtokollId: " + value.ProtokollId);
                            }
                            this.tapiLog.Log(EventLogEntryType.Information, sb.ToString());
                        }

                        try
                        {
                            if (socket.State == WebSocketState.Open)
                            {
                                string xmlMsg = tapiActionObject.GetXmlStr();
                                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(xmlMsg)), WebSocketMessageType.Text, true, CancellationToken.None);
                                this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSIncallPhonecallExt - incallphonecallack an IncallPhoneCallSocket geschickt" + Environment.NewLine +
                                    "Type: " + tapiActionObject.Type.ToString() + Environment.NewLine + "Richtung: " + lineinfo.direction + Environment.NewLine + "Linestatus: " + tapiActionObject.LineStatus + Environment.NewLine + "Name der Tapiline: " + userKey.Name + Environment.NewLine + xmlMsg);
                            }
                        }
                        catch (Exception ex)
                        {
                            string message = "ProcessWSIncallPhonecallExt" + Environment.NewLine + "Send Info an IncallSocket" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name;
                            this.tapiLog.Log(EventLogEntryType.Error, message);
                        }
                    }
                }
            }
        }

        private async void ProcessWSNewCrmFetch(TapiAction tapiActionObject, WebSocket handler)
        {
            try
            {
                // Answers a request to refresh the phone number table and restarts the refresh
                // timer when no update is running; the reply type is newcrmfetchinitack in both
                // cases.
                this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSNewCrmFetch - Type: " + tapiActionObject.Type.ToString() + " - Command: " + tapiActionObject.Command);
                tapiActionObject.Type = TapiActionType.newcrmfetchinitack;
                // CompareExchange with 0 and 0 reads AnzahlUpdates atomically without changing it;
                // a non-zero value means an update is already running.
                if (Interlocked.CompareExchange(ref this.Daten.AnzahlUpdates, 0, 0) != 0)
                {
                    // LCID 1031 selects the German texts; any other LCID gets English.
                    if (tapiActionObject.LCID == 1031)
                        tapiActionObject.AckMsg = "Das Aktualisieren der Telefonnummern ist schon gestartet.";
                    else
                        tapiActionObject.AckMsg = "Updating the phone numbers has already started.";
                }
                else
                {
                    if (tapiActionObject.LCID == 1031)
                        tapiActionObject.AckMsg = "Ergebnis der letzten Aktualisierung der Telefonnummern:" + Environment.NewLine;
                    else
                        tapiActionObject.AckMsg = "Result of the last update of the telephone numbers:" + Environment.NewLine;
                    // newcrmfetch reports FetchStatus and newcrmfetchtrace reports
                    // InitFetchStatus; the estimated duration is added only when FetchInfoTime is
                    // set. Any other command gets just the header line.
                    if (tapiActionObject.Command == "newcrmfetch")
                    {
                        if (!string.IsNullOrEmpty(this.Daten.FetchInfoTime))
                        {
                            if (tapiActionObject.LCID == 1031)
                                tapiActionObject.AckMsg += Environment.NewLine + "voraussichtliche Dauer: " + this.Daten.FetchInfoTime + Environment.NewLine + this.Daten.FetchStatus;
                            else
                                tapiActionObject.AckMsg += Environment.NewLine + "estimated duration: " + this.Daten.FetchInfoTime + Environment.NewLine + this.Daten.FetchStatus;
                        }
                        else
                            tapiActionObject.AckMsg += Environment.NewLine + this.Daten.FetchStatus;
                    }
                    else if (tapiActionObject.Command == "newcrmfetchtrace")
                    {
                        if (!string.IsNullOrEmpty(this.Daten.FetchInfoTime))
                        {
                            if (tapiActionObject.LCID == 1031)
                                tapiActionObject.AckMsg += Environment.NewLine + "voraussichtliche Dauer: " + this.Daten.FetchInfoTime + Environment.NewLine + this.Daten.InitFetchStatus;
                            else
                                tapiActionObject.AckMsg += Environment.NewLine + "estimated duration: " + this.Daten.FetchInfoTime + Environment.NewLine + this.Daten.InitFetchStatus;
                        }
                        else
                            tapiActionObject.AckMsg += Environment.NewLine + this.Daten.InitFetchStatus;
                    }
                }
                this.tapiLog.Log(EventLogEntryType.Information,
                    "ProcessWSNewCrmFetch - LCID: " + tapiActionObject.LCID + " - AckMsg:" + Environment.NewLine + tapiActionObject.AckMsg + Environment.NewLine + "Daten.LCID: " + this.Daten.LCID);
                if (handler != null)
                {
                    try
                    {
						string xmlMsg = tapiActionObject.GetXmlStr();
						if (handler.State == WebSocketState.Open)
                            await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(xmlMsg)), WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        this.tapiLog.Log(EventLogEntryType.Error, 
                            "Feature_Action - ProcessNewCrmFetch: Send newcrmfetchack zum Silverlight-Incall" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                    }
                }
                // Read again because an update may have started while the reply was sent; the
                // refresh is restarted only if the counter is still zero.
                if (Interlocked.CompareExchange(ref this.Daten.AnzahlUpdates, 0, 0) != 0)
                {
                    this.tapiLog.Log(EventLogEntryType.Information, "Aktualisieren der internen Tabelle nicht durchführen");
                    return;
                }
                else
                {
                    this.tapiLog.Log(EventLogEntryType.Information, "Aktualisieren der internen Tabelle durchführen - AnzahlUpdates: " + this.Daten.AnzahlUpdates + " - LCID: " + tapiActionObject.LCID);
                    // The request's language is stored in Daten before the timer is touched.
                    this.Daten.LCID = tapiActionObject.LCID;
                    // The timer is stopped before it is started again.
                    this.Daten.StopTelephonnumberRefreshTimerAct();
                    this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSNewCrmFetch - StopTelephonnumberRefreshTimerAct");
                    this.Daten.StartTelephonnumberRefreshTimerAct();
                    this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSNewCrmFetch - StartTelephonnumberRefreshTimerAct");
                }
            }
            catch (Exception ex)
            {
                this.tapiLog.Log(EventLogEntryType.Error, "ProcessWSNewCrmFetch" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
        }

        private void ProcessWSInverseSearch(TapiAction tapiActionObject, WebSocket handler)
        {
            // Runs a reverse lookup of the caller number in the message. The line comes from the
            // message or, when that is empty, from the user's first line, which is then written
            // into the message so ProcessWSConnectorInverse finds it.
            this.tapiLog.Log(EventLogEntryType.Information, "ProcessInverseSearch - CurrLinename: " + tapiActionObject.CurrLinename, 4);
            LineDaten lines;
            Popupdaten userClientPopup;
            // Returns the user's first line and the popup settings of that user's client.
            string firstTapiline = this.Daten.GetLineFromUser(tapiActionObject.UserId, out userClientPopup);
            this.tapiLog.Log(EventLogEntryType.Information, "ProcessInverseSearch - PopupSize: " + userClientPopup.popupwidth + "x" + userClientPopup.popupheight, 4);
            if (string.IsNullOrEmpty(tapiActionObject.CurrLinename))
            {
                if (!string.IsNullOrEmpty(firstTapiline))
                    tapiActionObject.CurrLinename = firstTapiline;
            }
            else
                firstTapiline = tapiActionObject.CurrLinename;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ProcessInverseSearch - Type: " + tapiActionObject.Type.ToString());
            sb.AppendLine("UserId: " + tapiActionObject.UserId);
            sb.AppendLine("Tapiline: " + firstTapiline);
            sb.AppendLine("Inverssuche nach Nummer " + tapiActionObject.CallerNumber);
            this.tapiLog.Log(EventLogEntryType.Information, sb.ToString());

            // Each entry on the line is checked; the search runs for entries of this user on a
            // licensed line whose maximum internal number length is not negative.
            if (this.Daten.GetLine(firstTapiline, out lines))
            {
                for (int l = 0; l < lines.Clients.Count; l++)
                {
                    if (lines.licensed)
                    {
                        if (lines.Clients[l].UserID == tapiActionObject.UserId)
                        {
                            if (lines.Clients[l].telefondaten.maxleninternnumber >= 0)
                                ProcessWSConnectorInverse(lines.Clients[l], tapiActionObject, false, true, handler);
                            else
                            {
                                string message = "Inverssuche: " + "Die maximale Länge " + lines.Clients[l].telefondaten.maxleninternnumber + " der internen Nummer aus dem TapiInterface-Datensatz ist ungültig";
                                this.tapiLog.Log(EventLogEntryType.Warning, message);
                            }
                        }
                        else
                        {
                            string message = "Inverssuche:" + tapiActionObject.Type.ToString() + " empfangen - Tapiline: " + tapiActionObject.CurrLinename + Environment.NewLine +
                                "ist keinem Benutzer zugeordnet";
                            // Logged for every entry of another user, so a line shared by several
                            // users logs this once per other user.
                            this.tapiLog.Log(EventLogEntryType.Information, message, 6);
                        }
                    }
                    else
                    {
						string message = "Inverssuche: " + "Die Tapiline " + tapiActionObject.CurrLinename + " ist nicht lizensiert - MessageType: " + tapiActionObject.Type.ToString() + Environment.NewLine;
						this.tapiLog.Log(EventLogEntryType.Information, message, 6);
					}
				}
            }
        }

        private async void ProcessWSQuickUserChangeInit(TapiAction tapiActionObject, WebSocket handler)
        {
            // Replies to a line-switch request with the lines the user has rights to, capped at
            // 128 entries chosen by line name, as the XML built by GetBufferWSQuickUserChange.
            this.tapiLog.Log(EventLogEntryType.Information, 
                "ProcessWSQuickUserChangeInit" + Environment.NewLine + "UserId: " + tapiActionObject.UserId + Environment.NewLine + "Organisation: " + tapiActionObject.Organisation + Environment.NewLine);
            SortedList szList = ProcessWSFetchTapiUser(tapiActionObject.UserId);
            // A failed query returns null and is answered with an empty list.
            if (szList == null)
                szList = new SortedList();
            SortedList szListLimit = new SortedList();
            // Cap: the line names are sorted and, for each of the first 128 names, every interface
            // id carrying that name is copied over; with 200 entries, those with the 128
            // alphabetically first names are kept.
            if (szList.Count > 128)
            {
                List<string> tapilines = szList.Values.Cast<string>().ToList();
                tapilines.Sort();
                for (int i = 0; i < 128; i++)
                {
                    // Scans all entries for each of the 128 names, so the work grows as 128 times
                    // the list size.
                    foreach (string tapiInterface in szList.Keys)
                    if (tapilines[i] == szList[tapiInterface].ToString() && !szListLimit.ContainsKey(tapiInterface))
                        szListLimit.Add(tapiInterface, tapilines[i]);
                }
                szList = szListLimit;
            }

            StringBuilder msg = new StringBuilder();
            foreach (string szval in szList.Values)
                msg.AppendLine(szval);
            this.tapiLog.Log(EventLogEntryType.Information, msg.ToString());
            if (handler != null)
            {
                try
                {
                    if (handler.State == WebSocketState.Open)
                    {
                        string xmlMsg = GetBufferWSQuickUserChange(szList);
                        this.tapiLog.Log(EventLogEntryType.Information, "ProcessWSQuickUserChangeInit - sendMessage" + Environment.NewLine + xmlMsg);
                        await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(xmlMsg)), WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                }
                catch (Exception ex)
                {
                    this.tapiLog.Log(EventLogEntryType.Error,
                        "ProcessQuickUserChangeInit Send - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                }
            }
        }


        private SortedList ProcessWSFetchTapiUser(Guid userId)
        {
            // Keys are interface ids without braces, values are line names; SortedList keeps the
            // keys sorted, which is the order the reply lists them.
            SortedList szList = new SortedList();
            StringBuilder freigaben = new StringBuilder();
            try
            {
                IOrganizationService userService = this.Daten.GetUserService(userId);

                // Fetch of the interface records of one fixed config type, outer-joined to their
                // shares, to the user each share names and to the members of each shared team;
                // only shares with a non-zero access mask are joined, and rows come back ordered
                // by line name.
                QueryBase q1 = new FetchExpression("<fetch mapping='logical' version='1.0' ><entity name='donau_tapiinterface'><link-entity alias='POA' link-type='outer' from='objectid' name='principalobjectaccess'><attribute name='accessrightsmask' /><link-entity alias='SYU' link-type='outer' to='principalid' name='systemuser'><attribute name='systemuserid' /></link-entity><filter type='and' ><condition value='0' attribute='accessrightsmask' operator='ne' /></filter><link-entity link-type='outer' to='principalid' alias='TEAM' name='team'><link-entity link-type='outer' alias='TM' from='teamid' name='teammembership'><attribute name='systemuserid' /></link-entity></link-entity></link-entity><attribute name='donau_tapiline' /><attribute name='donau_tapiinterfaceid' /><filter ><condition value='4' attribute='donau_configtype' operator='eq' /></filter><order descending='0' attribute='donau_tapiline' /></entity></fetch>");

                // Runs through the service that Daten returns for this user.
                EntityCollection szCol = userService.RetrieveMultiple(q1);
                if (szCol != null)
                {
                    // szId and tapiline live outside the loop, so a row missing either attribute
                    // reuses the previous row's value.
                    string szId = string.Empty;
                    string tapiline = string.Empty;
                    // Because of the outer joins one interface record can come back once per share
                    // and per team member; the ContainsKey check below keeps one entry per id.
                    foreach (Entity szEn in szCol.Entities)
                    {
                        string accessrightsmask = string.Empty;
                        Guid sysuserID = Guid.Empty;
                        Guid teamID = Guid.Empty;
                        if (szEn.Attributes.Contains("donau_tapiinterfaceid"))
                        {
                            szId = szEn.Attributes["donau_tapiinterfaceid"].ToString();
                        }
                        // Leading and trailing braces are removed so the key is the bare GUID
                        // text.
                        if (szId.StartsWith("{"))
                            szId = szId.TrimStart("{".ToCharArray());
                        if (szId.EndsWith("}"))
                            szId = szId.TrimEnd("}".ToCharArray());
                        if (szEn.Attributes.Contains("donau_tapiline"))
                        {
                            tapiline = szEn.Attributes["donau_tapiline"].ToString();
                        }
                        if (szEn.Attributes.Contains("POA.accessrightsmask"))
                        {
                            accessrightsmask = ((AliasedValue)szEn.Attributes["POA.accessrightsmask"]).Value.ToString();
                        }
                        if (szEn.Attributes.Contains("SYU.systemuserid"))
                        {
                            sysuserID = new Guid(((AliasedValue)szEn.Attributes["SYU.systemuserid"]).Value.ToString());
                        }
                        if (szEn.Attributes.Contains("TM.systemuserid"))
                        {
                            // teamID holds a team member's user id from the team membership join,
                            // which is why it is compared with userId below.
                            teamID = new Guid(((AliasedValue)szEn.Attributes["TM.systemuserid"]).Value.ToString());
                        }
                        
                        try
                        {
                            if (!string.IsNullOrEmpty(accessrightsmask))
                            {
                                freigaben.Append("Tapiline: " + tapiline + "; - Maske: " + accessrightsmask);
                                if (sysuserID != Guid.Empty)
                                    freigaben.Append("; - User: " + sysuserID);
                                if (teamID != Guid.Empty)
                                    freigaben.Append("; - Team: " + teamID);
                                freigaben.AppendLine();
                                int mask;
                                // Only masks that parse as integers and have the bit with value 2
                                // set count; a mask of 3 or 6 qualifies, 1 or 4 does not.
                                if (int.TryParse(accessrightsmask, out mask))
                                {
                                    if ((mask & 2) == 2)
                                    {
                                        // A line is available when the share names the user
                                        // directly or names a team the user belongs to.
                                        if (sysuserID.Equals(userId) || teamID.Equals(userId))
                                        {
                                            if (!szList.ContainsKey(szId))
                                                szList.Add(szId, tapiline);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            this.tapiLog.Log(EventLogEntryType.Error,
                                "ProcessWSFetchTapiUser - Freigaben auswerten" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.tapiLog.Log(EventLogEntryType.Error, "ProcessWSFetchTapiUser - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                // Any failure of the query returns null, which the caller turns into an empty
                // list.
                return null;
            }
            this.tapiLog.Log(EventLogEntryType.Information,
                "ProcessWSFetchTapiUser - Freigaben - aktueller User: " + userId + Environment.NewLine + freigaben, 5);
            return szList;
        }

        private string GetBufferWSQuickUserChange(SortedList list)
        {
            // Builds the quickuserchangeinitack reply: a tapiaction element named
            // quickuserchangeinitack holding a quickuserchange element with one availableLine
            // entry (tapiinterfaceid, tapiline) per list entry, in key order.
            StringBuilder sb = new StringBuilder();
            StringBuilder sb2 = new StringBuilder();
            System.IO.TextWriter tw = new System.IO.StringWriter(sb2);
            System.Xml.XmlTextWriter xmltw = new System.Xml.XmlTextWriter(tw);

            // Formatting None writes the whole document on a single line.
            xmltw.Formatting = System.Xml.Formatting.None;
            xmltw.WriteStartDocument();
            xmltw.WriteStartElement("tapiaction");
            xmltw.WriteStartAttribute("name");
            xmltw.WriteString("quickuserchangeinitack");
            xmltw.WriteEndAttribute();

            xmltw.WriteStartElement("quickuserchange");
            int anzWSQuickUserChange = 0;
            foreach (string key in list.Keys)
            {
                xmltw.WriteStartElement("availableLine");
                xmltw.WriteStartElement("tapiinterfaceid");
                xmltw.WriteString(key);
                xmltw.WriteEndElement();
                xmltw.WriteStartElement("tapiline");
                xmltw.WriteString(list[key].ToString());
                sb.AppendLine(list[key].ToString());
                xmltw.WriteEndElement();
                xmltw.WriteEndElement();
                anzWSQuickUserChange++;
                // The size check runs after an entry is written, so the text can pass 65000
                // characters by one entry before the loop stops; the closing elements below are
                // written either way.
                if (sb2.ToString().Length > 65000)
                    break;
            }
            xmltw.WriteEndElement();
            xmltw.WriteEndElement();
            xmltw.WriteEndDocument();
            // The byte array serves only to log the UTF-8 size; the string itself is returned.
            byte[] buffer = new UTF8Encoding().GetBytes(sb2.ToString());
            this.tapiLog.Log(EventLogEntryType.Information, "getBufferQuickUserChange" + Environment.NewLine + "Länge der Nachricht: " + buffer.Length + " bytes" + Environment.NewLine +
                "Anzahl der verfügbaren Tapilines: " + anzWSQuickUserChange + Environment.NewLine + "verfügbare Tapilines" + Environment.NewLine + sb + Environment.NewLine);
            return sb2.ToString();
        }

        private async void ProcessWSQuickUserChange(TapiAction tapiActionObject, WebSocket handler)
        {
            // Switches the user's data set from the current line to the new one, reloads both data
            // sets and acknowledges with quickuserchangeack, echoing the message fields.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ProcessQuickUserChange");
            sb.AppendLine("neue Tapiline: " + tapiActionObject.NewLinename);
            sb.AppendLine("neue DatasetId: " + tapiActionObject.NewDatasetId);
            sb.AppendLine("alte Tapiline: " + tapiActionObject.CurrLinename);
            sb.AppendLine("alte DatasetId: " + tapiActionObject.CurrDatasetId);
            sb.AppendLine("BenutzerId: " + tapiActionObject.UserId);
            this.WriteLog(EventLogEntryType.Information, sb.ToString());

            try
            {
                // The data set change comes first; both reloads below run after it.
                Daten.Update_TapiInterface_UserDataSet(tapiActionObject);
                bool datenPruefen, hatMarkierteDaten, datenZurueckgeschickt;
                string linename;

                DateTime dateTime = DateTime.Now.AddSeconds(-1);
                // The old data set is reloaded first, then the new one; each reload stores its
                // start time minus one second when datenPruefen is false.
                string result = this.Daten.FetchTapiInterface(false, tapiActionObject.CurrDatasetId, true, out datenPruefen, out linename, out hatMarkierteDaten, out datenZurueckgeschickt);
                if (!datenPruefen)
                    this.Daten.DateTimeFetchTapiInterfaceSucessModified = dateTime;
                this.WriteLog(EventLogEntryType.Information, result);


                dateTime = DateTime.Now.AddSeconds(-1);
                result = this.Daten.FetchTapiInterface(false, tapiActionObject.NewDatasetId, true, out datenPruefen, out linename, out hatMarkierteDaten, out datenZurueckgeschickt);
                if (!datenPruefen)
                    this.Daten.DateTimeFetchTapiInterfaceSucessModified = dateTime;
                this.WriteLog(EventLogEntryType.Information, result);

                tapiActionObject.Type = TapiActionType.quickuserchangeack;
                if (handler != null)
                {
                    try
                    {
						string xmlMsg = tapiActionObject.GetXmlStr();
						if (handler.State == WebSocketState.Open)
                            await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(xmlMsg)), WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        this.tapiLog.Log(EventLogEntryType.Error,
                            "Feature_Action - ProcessWSQuickUserChange: Send quickuserchangeack zum Client" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in the update or in either reload ends the method without a reply.
                this.WriteLog(EventLogEntryType.Error,
                    "ProcessWSQuickUserChange" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
        }

        private async void ProcessWSUserChange(TapiAction tapiActionObject, WebSocket handler)
        {
            // Only userchangeall is handled: all interface data is reloaded, with Guid.Empty as
            // data set id and the first flag true, and the result text goes back as userchangeack;
            // other commands get no reply.
            if (tapiActionObject.Command == "userchangeall")
            {
                bool datenZurueckgeschickt, hatMarkierteDaten, datenPruefen;
                string linename;
                // Start time minus one second, stored as the last successful fetch time only when
                // datenPruefen is false.
                DateTime dateTime = DateTime.Now.AddSeconds(-1);
                string result = Daten.FetchTapiInterface(true, Guid.Empty, true, out datenPruefen, out linename, out hatMarkierteDaten, out datenZurueckgeschickt);
                if (!datenPruefen)
                    Daten.DateTimeFetchTapiInterfaceSucessModified = dateTime;
                if (!string.IsNullOrEmpty(result))
                    this.WriteLog(EventLogEntryType.Information, "ProcessWSUserChange" + Environment.NewLine + "userchangeall: " + result + " - zurückgeschicken" + Environment.NewLine, 4);

                tapiActionObject.Type = TapiActionType.userchangeack;
                tapiActionObject.AckMsg = result;
                if (handler != null)
                {
                    try
                    {
                        string message = tapiActionObject.GetXmlStr();
                        this.WriteLog(EventLogEntryType.Information, "ProcessWSUserChange" + Environment.NewLine + message + Environment.NewLine + "zurückschicken", 4);
						if (handler.State == WebSocketState.Open)
						{
							await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);
							this.WriteLog(EventLogEntryType.Information, "ProcessWSUserChange" + Environment.NewLine + message + Environment.NewLine + "zurückgeschickt", 4);
                        }
                    }
					catch (Exception ex)
                    {
                        this.tapiLog.Log(EventLogEntryType.Error, 
                            "Feature_Action - ProcessWSUserChange: Send userchangeack zum Client" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                    }
                }
            }
        }

        /// <summary>
        /// Bereitet den Suchparameter für die Rückwärtssuche vor
        /// </summary>
        /// <param name="userClient">gefundener Benutzerclient</param>
        /// <param name="tapiActionObj">Inverssuche-Message</param>
        /// <param name="protocol">Has an outgoing phone call the call when incoming call put a protocol</param>
        /// <param name="inverse">Inverse search was done</param>
        private void ProcessWSConnectorInverse(ClientKey userClient, TapiAction tapiActionObj, bool protocol, bool inverse, WebSocket inverseSearchSocket)
        {
            // Prepares the number search and hands it to Daten.SearchNumberFunktion, logging how
            // many seconds the handoff took.
            try
            {
                LineDaten lines;
                // Looked up by the message's line rather than through userClient, so the message
                // must carry a line name.
                if (!this.Daten.GetLine(tapiActionObj.CurrLinename, out lines))
                {
                    this.tapiLog.Log(EventLogEntryType.Information, tapiActionObj.Type.ToString() + " empfangen" + Environment.NewLine
                        + "Der Tapiline " + tapiActionObj.CurrLinename + " wurde kein Tapi-Benutzer zugewiesen.");
                    return;
                }

                string protNumber;
                // ConvertIncallNumber returns the number to search for and, through protNumber,
                // the number to record in a protocol.
                string callerNumber = this.Daten.ConvertIncallNumber(tapiActionObj.CallerNumber, userClient.telefondaten, inverse, out protNumber);
                // With protocol true the caller number becomes the protocol number; with false, as
                // in reverse search, it stays as received.
                string protnumber = protocol ? protNumber : tapiActionObj.CallerNumber;
                tapiActionObj.CallerNumber = protnumber;

                // An empty search number skips the search without any reply.
                if (!string.IsNullOrEmpty(callerNumber) && callerNumber != "")
                {
                    DateTime startTime = DateTime.Now;

                    // Popup values are formatted with the invariant culture so the strings do not
                    // depend on the server's regional settings.
                    tapiActionObj.PopupHeight = userClient.popupdaten.popupheight.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    tapiActionObj.PopupWidth = userClient.popupdaten.popupwidth.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    tapiActionObj.PopupPosition = userClient.popupdaten.popupposition.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    NumberSearchParams mo = new NumberSearchParams()
                    {
                        TapiActionObject = tapiActionObj,
                        Inverse = inverse,
                        Protocol = protocol,
                        ProtNumber = protNumber,
                        FoundNumber = protnumber,
                        SearchNumber = callerNumber,
                        LineInfo = lines,
                        UserClient = userClient,
                        InverseSearchSocket= inverseSearchSocket
                    };
                    // The socket travels inside NumberSearchParams; this method sends nothing
                    // itself.
                    this.Daten.SearchNumberFunktion(mo);
                    TimeSpan verarbeitungsdauer = DateTime.Now.Subtract(startTime);
                    this.tapiLog.Log(EventLogEntryType.Information, "Gesamtdauer der Verarbeitung der eingehenden Telefonnummer: " + verarbeitungsdauer.TotalSeconds + " Sekunden");
                }
            }
            catch (Exception ex)
            {
                this.tapiLog.Log(EventLogEntryType.Error, "ProcessWSConnectorInverse - Exception - " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
            }
        }

        private async void ProcessWSDiagnose(TapiAction tapiActionObject, WebSocket handler)
        {
            // Answers a diagnose request with diagnoseack and then streams the manager state to
            // the same socket.
            this.WriteLog(System.Diagnostics.EventLogEntryType.Information, "Diagnose TapiManager gestartet - " + this.Daten.LizenzStatus);
            tapiActionObject.Type = TapiActionType.diagnoseack;
            if (handler != null)
            {
                try
                {
					string fonMsg = tapiActionObject.GetXmlStr();
                    this.WriteLog(System.Diagnostics.EventLogEntryType.Information, "ProcessWSDiagnose" + Environment.NewLine + fonMsg + Environment.NewLine + "zurückschicken");
					if (handler.State == WebSocketState.Open)
                    {
                        await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(fonMsg)), WebSocketMessageType.Text, true, CancellationToken.None);
                        this.WriteLog(System.Diagnostics.EventLogEntryType.Information, "ProcessWSDiagnose" + Environment.NewLine + fonMsg + Environment.NewLine + "zurückgeschickt");
                    }
                }
                catch (Exception ex)
                {
                    this.tapiLog.Log(EventLogEntryType.Error, 
                        "Feature_Action - ProcessWSDiagnose: Send diagnoseack zum Client" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                }
                // This socket becomes the manager's diagnose socket even when the ack could not be
                // sent.
                this.Daten.DiagnoseWebSocket = handler;
                this.SocketStatus = "connected";
            }

            // The state is sent only while the socket is still open.
            if (handler != null && handler.State == WebSocketState.Open)
                this.SendWSDiagnoseInfo(handler);
            else
                this.WriteLog(System.Diagnostics.EventLogEntryType.Information, "Diagnose Socket geschlossen" + Environment.NewLine);
        }

        private void SendWSDiagnoseInfo(WebSocket diagnoseSocket)
        {
            // Sends the manager state in four passes over the sorted connector keys and line keys,
            // each entry through Daten.SetDiagnoseMessage with a category; two empty messages with
            // the categories "clear2" and "clear3" come first.
            this.Daten.SetDiagnoseMessage(diagnoseSocket, string.Empty, "clear2");
            this.Daten.SetDiagnoseMessage(diagnoseSocket, string.Empty, "clear3");

            List<string> conSockList = this.Daten.ConnectorLines.Keys.ToList();
            conSockList.Sort();
            List<string> tapiAccList = this.Daten.TapiLines.Keys.ToList();
            tapiAccList.Sort();
            // Pass one: connector keys without a line whose text before the first colon parses as
            // an IP address are listed as connectors with the manager's connector version.
            foreach (string line in conSockList)
            {
                if (!this.Daten.TapiLines.ContainsKey(line))
                {
                    try
                    {
                        IPAddress ip;
                        if (IPAddress.TryParse(line.Split(':')[0], out ip))
                            this.Daten.SetDiagnoseMessage(diagnoseSocket, "TapiConnector " + this.Daten.ConnectorVersion + " von " + line + Environment.NewLine, "tapiConnectorLines");
                    }
                    catch (Exception ex)
                    {
                        this.WriteLog(System.Diagnostics.EventLogEntryType.Information, "Send DiagnoseInfo" + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                    }
                }
            }
            // Pauses between passes block the calling thread for 100 ms each.
            Thread.Sleep(100);
            // Pass two: one entry per client of every line, with the line's license state and how
            // the client is connected.
            foreach (string line in tapiAccList)
            {
                try
                {
                    for (int k = 0; k < this.Daten.TapiLines[line].Clients.Count; k++)
                    {
                        // Licensing belongs to the line, so all clients of a line show the same
                        // state.
                        string clientInfo = this.Daten.TapiLines[line].licensed ? "lizensiert" : "nicht lizensiert";
                        string clientConnect = "nicht verbunden";
                        if (this.Daten.TapiLines[line].Clients != null && this.Daten.TapiLines[line].Clients.Count > 0)
                        {
                            // An open WebSocket wins over a connected raw socket; a raw socket
                            // whose client kind is neither outlook nor form still shows as not
                            // connected.
                            if (this.Daten.TapiLines[line].Clients[k].incallWebSocket != null && this.Daten.TapiLines[line].Clients[k].incallWebSocket.State == WebSocketState.Open)
                                clientConnect = "CRM TAPI Web-Client";
                            else if (this.Daten.TapiLines[line].Clients[k].incallSocket != null && this.Daten.TapiLines[line].Clients[k].incallSocket.Connected)
                            {
                                if (this.Daten.TapiLines[line].Clients[k].incallClient == "outlook")
                                    clientConnect = "CRM TAPI Outlook";
                                else if (this.Daten.TapiLines[line].Clients[k].incallClient == "form")
                                    clientConnect = "CRM TAPI Notifier";
                            }
                        }
                        this.Daten.SetDiagnoseMessage(diagnoseSocket, this.Daten.TapiLines[line].Clients[k].Name + " - " + clientInfo + Environment.NewLine +
                            " - Telefonie-Überwachung: " + clientConnect + Environment.NewLine, "tapiInterfaceLines");
                    }
                }
                catch (Exception ex)
                {
                    this.WriteLog(System.Diagnostics.EventLogEntryType.Information, "Send DiagnoseInfo" + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                }
            }
            Thread.Sleep(100);
            // Pass three: connector keys that are also lines, with their client count and how many
            // clients are licensed.
            foreach (string line in conSockList)
            {
                if (this.Daten.TapiLines.ContainsKey(line))
                {
                    try
                    {
                        StringBuilder info = new StringBuilder();
                        info.Append(line + " - " + this.Daten.TapiLines[line].Clients.Count + " Benutzer");
                        int isLicensed = 0;
                        for (int k = 0; k < this.Daten.TapiLines[line].Clients.Count; k++)
                        {
                            // Because licensed belongs to the line, the count is all clients or
                            // none: a licensed line with 3 clients gives "(3 mal lizensiert)", an
                            // unlicensed one "(0 mal lizensiert)".
                            if (this.Daten.TapiLines[line].licensed)
                                isLicensed++;
                        }
                        info.Append(" (" + isLicensed + " mal lizensiert)");
                        this.Daten.SetDiagnoseMessage(diagnoseSocket, info.ToString(), "tapiConnectorLines");
                    }
                    catch (Exception ex)
                    {
                        this.WriteLog(System.Diagnostics.EventLogEntryType.Information,
                            "Send DiagnoseInfo" + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                    }
                }
            }
            // A single space entry separates pass three from pass four in the connector category.
            this.Daten.SetDiagnoseMessage(diagnoseSocket, " ", "tapiConnectorLines");
            // Pass four: connector keys without a line whose prefix is not an IP address, reported
            // as having no user.
            foreach (string line in conSockList)
            {
                if (!this.Daten.TapiLines.ContainsKey(line))
                {
                    try
                    {
                        IPAddress ip;
                        if (!IPAddress.TryParse(line.Split(':')[0], out ip))
                            this.Daten.SetDiagnoseMessage(diagnoseSocket, line + " - kein Benutzer", "tapiConnectorLines");
                    }
                    catch (Exception ex)
                    {
                        this.WriteLog(System.Diagnostics.EventLogEntryType.Information,
                            "Send DiagnoseInfo" + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                    }
                }
            }
            // The license status with the number of licenses still available comes last.
            string licenseInfo = this.Daten.LizenzStatus + " - noch " + this.Daten.GetAvailableLicenses() + " Lizenzen verfügbar";
            this.Daten.SetDiagnoseMessage(diagnoseSocket, licenseInfo, "license");
        }
        #endregion Process_Action_Tapi
        #endregion ConnectionWebSocket
        #region Close
        /// <summary>
        /// Close the external 1: 1 connection.
        /// </summary>
        public void Close()
        {
            // Shuts UserWebSocket when it is set; errors are logged, not thrown.
            this.WriteLog(EventLogEntryType.Information, "ConnectionWebSocket - Close");
            try
            {
                if (this.UserWebSocket != null)
                    CloseWebSocket(ref this.UserWebSocket);
            }
            catch (Exception e)
            {
                this.WriteLog(EventLogEntryType.Error, "ConnectionWebSocket - Close - " + e.Message + " - ExceptionType: " + e.GetType().Name);
            }
        }

        /// <summary>
        /// Desire of the actual client doing.
        /// </summary>
        private void ExitThread()
        {

            // Calls Abort only when the thread is not alive and no abort is pending; in every
            // other state it only logs the thread state.
            try
            {
                if (!this._currThread.IsAlive && this._currThread.ThreadState != System.Threading.ThreadState.AbortRequested)
                {
                    this._currThread.Abort();
                    this.tapiLog.Log(EventLogEntryType.Information, "ExitThread - ThreadID: " + this._currThread.ManagedThreadId + " - Abort erfolgreich" + Environment.NewLine +
                        "ThreadState: " + this._currThread.ThreadState + Environment.NewLine + "isAlive: " + this._currThread.IsAlive, 9000, 4);
                }
                else
                {
                    this.tapiLog.Log(EventLogEntryType.Information, "ExitThread - ThreadID: " + this._currThread.ManagedThreadId + " - Abort nicht ausgeführt" + Environment.NewLine +
                        "ThreadState: " + this._currThread.ThreadState + Environment.NewLine + "isAlive: " + this._currThread.IsAlive, 9000, 6);
                }
            }
            catch (ThreadAbortException abEx)
            {
                string message = "ExitThread:Abort - ThreadAbortException" + Environment.NewLine + abEx.Message + Environment.NewLine;
                this.tapiLog.Log(EventLogEntryType.Information, message, 6);
                // ResetAbort cancels the abort for the current thread, so the ThreadAbortException
                // stops here once caught.
                Thread.ResetAbort();
                this.tapiLog.Log(EventLogEntryType.Information, "ResetAbort aufgerufen" + Environment.NewLine);
            }
            catch (Exception ex)
            {
                string message = "ExitThread:Abort" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine;
                this.tapiLog.Log(EventLogEntryType.Error, message);
            }
        }

        /// <summary>
        /// Close the external client connection.
        /// </summary>
        /// <param name="webSocket">specified client WebSocket.</param>
        private void CloseWebSocket(ref WebSocket webSocket)
        {
            // CloseAsync is started but not awaited, so the log entry below only means the close
            // was requested.
            if (webSocket != null)
            {
                // The client receives the close status EndpointUnavailable with a fixed reason
                // text.
                webSocket.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "Client was closed", CancellationToken.None);
                this.WriteLog(EventLogEntryType.Information, "CloseWebSocket - Der WebSocket wurde  geschlossen");
            }
        }
        #endregion Close
    }
}
