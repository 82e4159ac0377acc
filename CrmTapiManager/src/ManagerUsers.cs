/*
 * Accepts TCP connections on one endpoint, runs each connection on its own thread, and regularly
 * sweeps those threads to drop dead or idle connections. Start binds and listens, then blocks in
 * an accept loop. For each accepted socket it creates a UserConnection, runs its ShakeHands on a
 * new thread, and adds the pair to _tapiConnectionThreadList under lock(this). The first accepted
 * connection starts a 60-second timer whose ticks run ShowAllThreads, which takes the same lock,
 * removes finished threads whose connection is aborted or idle beyond two minutes, and reports the
 * rest to the event log and to TapiClientManager. Close sets _closing, stops the timer, closes and
 * aborts every connection thread and closes the listen socket, which lets the accept loop end.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Timers;
using Torvarix.SysTools;

namespace CrmTapiManager
{
    /// <summary>
    /// Holds the listener socket, the list of connection threads, and the timer that sweeps that
    /// list.
    /// </summary>
    public class ManagerUsers
    {
        /// <summary>
        /// Pairs a connection thread with the UserConnection whose ShakeHands it runs. Because this
        /// is a struct, reading _tapiConnectionThreadList[i] yields a copy, so a changed entry has
        /// to be written back as a whole new value, as SetConnectionThreadInfo does, rather than by
        /// assigning a field of the indexed element.
        /// </summary>
        struct ConnectionThread
        {
            /// <summary>
            /// The thread running ShakeHands. Its ManagedThreadId is the key
            /// SetConnectionThreadInfo matches on, and ShowAllThreads reads its IsAlive and
            /// ThreadState to decide whether the entry may be removed.
            /// </summary>
            public Thread Thread;
            /// <summary>
            /// Per-connection state read by the sweep: LastReceive for idle time, SocketArt and
            /// SocketStatus for special cases, and the connector or incall host for messages.
            /// </summary>
            public UserConnection ConnectionUser;

            public ConnectionThread(Thread t, UserConnection uc)
            {
                Thread = t;
                ConnectionUser = uc;
            }
        }

        /// <summary>
        /// Receives diagnostic output. WriteLogTesttool forwards to its WriteLogEventTrigger,
        /// ShowAllThreads sends the thread summary to WriteDiagnoseMessage, and Start calls
        /// NewInitUserSocketAct when the listen socket cannot be recreated. Those last two calls
        /// are made only when it is not null.
        /// </summary>
        public TapiClientManager Daten;

        /// <summary>
        /// Wird in der Klasse vom Server gehalten:
        /// System.Threading.Thread und 
        /// im Kontext des Threads die UserconnectionDaten
        /// </summary>
        private List<ConnectionThread> _tapiConnectionThreadList = new List<ConnectionThread>();

        /// <summary>
        /// Idle limit of two minutes (hours 0, minutes 2, seconds 0). An entry whose last receive
        /// lies further back than this becomes a removal candidate in ShowAllThreads. For example,
        /// 3 minutes since LastReceive makes TimeSpan.Compare return 1, while 90 seconds returns
        /// -1.
        /// </summary>
        private TimeSpan _threadAbordTimeSpan = new TimeSpan(0,2,0);

        /// <summary>
        /// List count seen at the previous sweep. When the new count differs, ShowAllThreads sets
        /// logging, so the summary is written even if the list has meanwhile become empty.
        /// </summary>
        private int _currThreadcount;

        /// <summary>
        /// Opaque logging setting, handed on unchanged to SysLog and to every UserConnection
        /// created in Start.
        /// </summary>
        private object _eventLogLogging;

#pragma warning disable IDE1006 // Benennungsstile
        public int ConnectedSockets = 0;
#pragma warning restore IDE1006 // Benennungsstile

        /// <summary>
        /// Created and bound in Start and recreated there when it is null. Close shuts it, which
        /// makes a blocking Accept in Start throw so the loop gets back to its _closing check.
        /// </summary>
        private Socket _listenSocket = null;
        /// <summary>
        /// Start appends the listen socket here once per call that gets past binding, so repeated
        /// Start calls grow it by one each.
        /// </summary>
        private ArrayList _listenList = null;
        /// <summary>
        /// Exit flag of the accept loop. Start resets it; Close sets it, and so does an
        /// InvalidOperationException from Accept. It is also checked right after Accept returns, so
        /// a socket accepted during shutdown gets no thread.
        /// </summary>
        private bool _closing = false;
        /// <summary>
        /// Periodic sweep timer. It stays idle from construction until Start accepts the first
        /// connection, and Close stops it.
        /// </summary>
        private System.Timers.Timer _threadTimer;
        /// <summary>
        /// Event-log writer for all messages of this class; built in the constructor before
        /// anything else can log.
        /// </summary>
        private SysLog _tapiLog;

        /// <summary>
        /// Konstruktor
        /// </summary>
        public ManagerUsers(TapiClientManager daten, object eventLogLogging)
        {
            // Kept because Start passes it to every UserConnection it creates, not only to the
            // logger below.
            _eventLogLogging = eventLogLogging;
            _tapiLog = new SysLog(_eventLogLogging, "CRM Tapi Interface", "CRM Tapi Manager");
            _listenList = new ArrayList();
            Daten = daten;
            // Created disabled; Start enables it once a connection exists, so no sweep runs before
            // there is something in the list.
            _threadTimer = new System.Timers.Timer();
            // ShowAllThreads is the only work done per tick. With no SynchronizingObject set, the
            // handler runs on a thread-pool thread, which is why the sweep and the accept loop
            // share lock(this).
            _threadTimer.Elapsed += new ElapsedEventHandler(ThreadTimerElapsed);
            // 60000 milliseconds gives one sweep per minute once the timer is enabled.
            _threadTimer.Interval = 60000;
        }

        /// <summary>
        /// nach Aktion im User wird die Beschreibung
        /// der Connexion hier aktualisiert und in die
        /// Threadserssionliste gespeichert. 
        /// Übergabe des ConnexionDate - hier ist ja nur 
        /// eine Referenz
        /// </summary>
        public void SetConnectionThreadInfo(int id, StringBuilder sb)
        {
            // Linear scan over all entries. Every entry whose thread id equals id is rewritten. An
            // id with no entry changes nothing, for example a thread that Start has already
            // started but not yet added to the list. No lock is taken here.
            for (int i = 0; i < _tapiConnectionThreadList.Count; i++)
            {
                // Matches on the managed thread id, which is unique among live threads of the
                // process.
                if (id == _tapiConnectionThreadList[i].Thread.ManagedThreadId)
                {
                    // den Thread sichern - muss aber aktualisiert werden - Änderung, wenn Verbindung aufgebaut wurde
                    Thread t = _tapiConnectionThreadList[i].Thread;
                    // das User-Serssion-Object und durch eine neuen Eintrag ersetzen

                    UserConnection s = _tapiConnectionThreadList[i].ConnectionUser;
                    // Stores a fresh struct built from the thread and connection just read,
                    // replacing the copy at index i in the list.
                    _tapiConnectionThreadList[i] = new ConnectionThread(t, s);

                }
            }
        }
        /// <summary>
        /// Thread zur Überprüfung der Threads beim Anmelden des Users
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ThreadTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Each tick runs one full sweep. Ticks can overlap if a sweep takes longer than the
            // interval; a second sweep then writes its first log line and waits on lock(this) for
            // the list walk.
            ShowAllThreads();
        }
        /// <summary>
        /// Alle Threads ausgeben
        /// </summary>
        private void ShowAllThreads()
        {
            // Failures for a single entry are caught inside the loop. This outer try only catches
            // failures outside it, such as in the first log call or in the final output calls.
            try
            {
                // Id of the entry being processed, kept outside the loop's try so the catch blocks
                // can report which thread failed.
                int localThreadId = 0;
                // Collects one readable line per kept entry; at the end it goes to the event log
                // and to Daten.
                StringBuilder sbLogThreadlist = new StringBuilder();
                // Collects a short block for every entry that gets through the loop body; it is
                // sent to the "threadlist" target.
                StringBuilder logMsg = new StringBuilder();
                // Gate for the final summary. It is set when the count changed, and again whenever
                // an entry reaches either the removal branch or the keep branch.
                bool logging = false;
                // Count taken before the lock, so it can differ from the list walked inside the
                // lock if Start adds an entry in between.
                int cnt = _tapiConnectionThreadList.Count;
                _tapiLog.Log(EventLogEntryType.Information, "ShowAllThreads - Threads ausgeben" + Environment.NewLine +
                    "Anzahl-alt: " + _currThreadcount.ToString() + Environment.NewLine +
                    "Anzahl-neu: " + cnt.ToString(), 6100, 5);
                // For example, 3 entries at the previous tick and 4 now turn logging on; 3 and 3
                // leave it to the per-entry branches.
                if (cnt != _currThreadcount)
                {
                    logging = true;
                }
                _currThreadcount = _tapiConnectionThreadList.Count;
                // Same lock object Start uses when appending, so no entry is added while the list
                // is walked, and indices shift only through this method's own RemoveAt.
                lock (this)
                {
                    for (int i = 0; i < _tapiConnectionThreadList.Count; i++)
                    {
                        try
                        {
                            // Copy of the struct. Removal below is done by index, not through this
                            // copy.
                            ConnectionThread ct = _tapiConnectionThreadList[i];
                            localThreadId = ct.Thread.ManagedThreadId;
                            // Idle time since the connection last received data, recomputed per
                            // entry with the current clock. The comparison below gives 1 when it
                            // exceeds the two-minute limit; for example, 150 s against 120 s gives
                            // 1.
                            var tsrec = DateTime.Now - ct.ConnectionUser.LastReceive;
                            // ergibt das einen Unterschied oder nicht?
                            int delta = TimeSpan.Compare(tsrec, _threadAbordTimeSpan);
                            // delta = 1, wenn der Vergleichszeitraum größer als der Schwellzeitraum ist und damit der Thread unnutz, jedoch nicht beendet ist
                            // delta = -1, wenn der Vergleichszeitraum kleiner als der Schwellzeitraum ist
                            string clientHost = string.Empty;
                            string dataSocketArt = ct.ConnectionUser.SocketArt;
                            string dataSocketStatus = ct.ConnectionUser.SocketStatus;
                            string dataLinename = ct.ConnectionUser.Linename;
                            // Host chosen for messages: the connector host first, else the incall
                            // host, else an empty string. The same order later decides which
                            // removal notice is sent.
                            if (!string.IsNullOrEmpty(ct.ConnectionUser.connectorHost))
                            {
                                clientHost = ct.ConnectionUser.connectorHost;
                            }
                            else if (!string.IsNullOrEmpty(ct.ConnectionUser.IncallHost))
                            {
                                clientHost = ct.ConnectionUser.IncallHost;
                            }
                            // Diagnose connections ignore idle time. A connected socket sets delta
                            // to 0 so the entry is kept; a disconnected one sets delta to 1,
                            // making it a removal candidate even if data arrived seconds ago.
                            if (dataSocketArt == "diagnose")
                            {
                                if (ct.ConnectionUser.UserSocket.Connected)
                                {
                                    delta = 0;
                                }
                                else
                                {
                                    delta = 1;
                                }
                            }
                            try
                            {
                                // A connection without a socket is closed at once and marked
                                // "aborted" in the local status string, so it falls into the
                                // removal branch below. The UserConnection's own SocketStatus
                                // property is not changed here.
                                if (ct.ConnectionUser.UserSocket == null)
                                {
                                    _tapiLog.Log(EventLogEntryType.Information,
                                        "Das Socket-Objekt von diesem Thread ist null" + Environment.NewLine +
                                        "Der Thread " + ct.Thread.Name + " wird beendet" + Environment.NewLine +
                                        "SocketArt: " + ct.ConnectionUser.SocketArt, 6110);
                                    // wenn der Socket null ist, dann beenden
                                    ct.ConnectionUser.Close(dataSocketArt);
                                    dataSocketStatus = "aborted";
                                }
                            }
                            catch (Exception e)
                            {
                                // A failing Close is only logged; the entry still goes through the
                                // removal decision with whatever status was read.
                                _tapiLog.Log(EventLogEntryType.Error, "Der Socket ist nicht verbunden - Close fehlgeschlagen" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine, 6999);
                            }
                            // Removal candidate when the connection was aborted or has been idle
                            // past the limit. For example, status "connected" with 150 s since the
                            // last receive gives delta 1 and enters this branch.
                            if ((dataSocketStatus == "aborted") || (delta > 0))
                            {

                                try
                                {
                                    _tapiLog.Log(EventLogEntryType.Information, "Thread beenden und aus Liste enfernen - ID: " + ct.Thread.ManagedThreadId.ToString() + Environment.NewLine +
                                        "ThreadState: " + ct.Thread.ThreadState.ToString() + Environment.NewLine +
                                        "isAlive: " + ct.Thread.IsAlive.ToString() + Environment.NewLine +
                                        "socketStatus: " + dataSocketStatus + Environment.NewLine +
                                        "SocketArt: " + dataSocketArt + Environment.NewLine +
                                        "letzter Empfang vor " + Math.Round(tsrec.TotalMinutes, 2).ToString() + " Minuten", 6120);
                                    // Only a thread that is no longer alive and not already asked
                                    // to abort is closed and removed. A candidate whose thread
                                    // still runs, for example one blocked in a receive, stays in
                                    // the list, is only logged below, and is checked again on the
                                    // next tick.
                                    if (!ct.Thread.IsAlive && ct.Thread.ThreadState != System.Threading.ThreadState.AbortRequested)
                                    {
                                        // Connection closed first, then the thread aborted, then
                                        // the entry removed, so the removal notices below refer to
                                        // a connection already shut.
                                        ct.ConnectionUser.Close(dataSocketArt);
                                        ct.Thread.Abort();
                                        WriteLogTesttool("Thread beendet - ID: " + ct.Thread.ManagedThreadId.ToString() + Environment.NewLine, "general");
                                        // RemoveAt followed by i-- makes the element that slid
                                        // into slot i the next one visited. For example, removing
                                        // index 2 of 5 moves the old index 3 to 2, and the loop's
                                        // i++ brings i back to 2.
                                        _tapiConnectionThreadList.RemoveAt(i);
                                        i--;
                                        WriteLogTesttool("Thread aus Liste enfernt - ID: " + ct.Thread.ManagedThreadId.ToString() + Environment.NewLine +
                                            "ClientHost: " + clientHost + Environment.NewLine, "general");
                                        _tapiLog.Log(EventLogEntryType.Information, "Thread beendet und aus Liste enfernt - ThreadId: " + ct.Thread.ManagedThreadId.ToString() +
                                            " - ClientHost: " + clientHost, 6130);
                                        // die Mitteilung freigeben
                                        if (!string.IsNullOrEmpty(ct.ConnectionUser.connectorHost))
                                        {
                                            // Announces the end of this host to the monitoring
                                            // output: connector connections send "removeconnector"
                                            // and incall connections send "removeuser". An entry
                                            // with neither host sends no notice.
                                            WriteLogTesttool(string.Empty, clientHost, "removeconnector");
                                        }
                                        else if (!string.IsNullOrEmpty(ct.ConnectionUser.IncallHost))
                                        {
                                            WriteLogTesttool(string.Empty, clientHost, "removeuser");
                                        }
                                    }
                                    else
                                    {
                                        // Candidate kept because its thread is still alive or
                                        // already has an abort requested; its state is logged for
                                        // inspection.
                                        _tapiLog.Log(EventLogEntryType.Information, "Thread nicht beendet und nicht aus Liste enfernt - ID: " + ct.Thread.ManagedThreadId.ToString() + Environment.NewLine +
                                            "Threadname: " + ct.Thread.Name + Environment.NewLine +
                                            "ThreadState: " + ct.Thread.ThreadState.ToString() + Environment.NewLine +
                                            "isAlive: " + ct.Thread.IsAlive.ToString(), 6200, 5);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failure while ending a thread is logged with the
                                    // remembered id. The continue skips both logging=true and the
                                    // logMsg block for this element.
                                    string err = "Threadliste durchgehen - Thread beenden - Exception" + Environment.NewLine +
                                        "ThreadId: " + localThreadId.ToString() + Environment.NewLine +
                                        e.Message + Environment.NewLine +
                                        "ExceptionType:" + e.GetType().Name + Environment.NewLine;

                                    _tapiLog.Log(EventLogEntryType.Error, err, 6999);
                                    WriteLogTesttool(err, "general");
                                    continue;
                                }
                                // After any removal attempt that did not throw, the summary is
                                // written, even if nothing new was added to it.
                                logging = true;
                            }
                            else
                            {
                                // Kept entries always enable the summary, so the count check above
                                // mainly matters when the list is empty or every entry failed.
                                logging = true;
                                // Entries with SocketArt "listenertest" are kept but left out of
                                // the summary. The logging part of this condition is always true
                                // here, since the line above just set it.
                                if (logging && dataSocketArt != "listenertest")
                                {
                                    try
                                    {
                                        // One of four line variants is chosen: with or without a
                                        // Tapi line name, and with the socket's Connected state
                                        // only when a socket exists.
                                        if (string.IsNullOrEmpty(dataLinename))
                                        {
                                            if (ct.ConnectionUser.UserSocket != null)
                                            {
                                                sbLogThreadlist.Append("Thread aktiv - ThreadId: " + localThreadId.ToString() + " - Name: " + ct.Thread.Name + " - erzeugt: " + ct.ConnectionUser.Created.ToLocalTime().ToString() + " - letzter Empfang: " + ct.ConnectionUser.LastReceive.ToLocalTime().ToString() + " - ClientHost: " + clientHost + " - SocketArt: " + dataSocketArt + " - SocketStatus: " + dataSocketStatus + " - Connected: " + ct.ConnectionUser.UserSocket.Connected.ToString());
                                            }
                                            else
                                            {
                                                sbLogThreadlist.Append("Thread aktiv - ThreadId: " + localThreadId.ToString() + " - Name: " + ct.Thread.Name + " - erzeugt: " + ct.ConnectionUser.Created.ToLocalTime().ToString() + " - letzter Empfang: " + ct.ConnectionUser.LastReceive.ToLocalTime().ToString() + " - ClientHost: " + clientHost + " - SocketArt: " + dataSocketArt + " - SocketStatus: " + dataSocketStatus);
                                            }
                                        }
                                        else if (ct.ConnectionUser.UserSocket != null)
                                        {
                                            sbLogThreadlist.Append("Thread aktiv - ThreadId: " + localThreadId.ToString() + " - Name: " + ct.Thread.Name + " - erzeugt: " + ct.ConnectionUser.Created.ToLocalTime().ToString() + " - letzter Empfang: " + ct.ConnectionUser.LastReceive.ToLocalTime().ToString() + " - ClientHost: " + clientHost + " - SocketArt: " + dataSocketArt + " - SocketStatus: " + dataSocketStatus + " - Tapiline: " + dataLinename + " - Connected: " + ct.ConnectionUser.UserSocket.Connected.ToString());
                                        }
                                        else
                                        {
                                            sbLogThreadlist.Append("Thread aktiv - ThreadId: " + localThreadId.ToString() + " - Name: " + ct.Thread.Name + " - erzeugt: " + ct.ConnectionUser.Created.ToLocalTime().ToString() + " - letzter Empfang: " + ct.ConnectionUser.LastReceive.ToLocalTime().ToString() + " - ClientHost: " + clientHost + " - SocketArt: " + dataSocketArt + " - SocketStatus: " + dataSocketStatus + " - Tapiline: " + dataLinename);
                                        }
                                        // ThreadState is appended unless the thread has stopped.
                                        // Both variants end with the idle time in seconds rounded
                                        // to three decimals, so 12.34567 s becomes 12.346.
                                        if (ct.Thread.ThreadState != System.Threading.ThreadState.Stopped)
                                        {
                                            sbLogThreadlist.Append(" - ThreadState: " + ct.Thread.ThreadState.ToString() + " - letzter Empfang vor " + Math.Round(tsrec.TotalSeconds, 3).ToString() + " Sekunden" + Environment.NewLine);
                                        }
                                        else
                                        {
                                            sbLogThreadlist.Append(" - letzter Empfang vor " + Math.Round(tsrec.TotalSeconds, 3).ToString() + " Sekunden" + Environment.NewLine);
                                        }

                                    }
                                    catch (NullReferenceException nulle)
                                    {
                                        // A NullReferenceException from a partly filled connection
                                        // only drops this entry's summary line; the logMsg step
                                        // below still runs for it.
                                        _tapiLog.Log(EventLogEntryType.Error, "Threadinformationen sammeln - NullReferenceException" + Environment.NewLine +
                                            nulle.Message + Environment.NewLine +
                                            "StackTrace: " + nulle.StackTrace + Environment.NewLine
                                            );
                                    }
                                    catch (Exception e)
                                    {
                                        _tapiLog.Log(EventLogEntryType.Error, "Threadinformationen sammeln" + Environment.NewLine +
                                            e.Message + Environment.NewLine +
                                            "ExceptionType: " + e.GetType().Name + Environment.NewLine);
                                    }
                                }
                            }
                            // Added for every entry that reaches this point, including ones just
                            // removed, so the threadlist output also shows dropped connections
                            // with their unrounded idle seconds.
                            logMsg.AppendLine("Threadname: " + ct.Thread.Name + Environment.NewLine +
                                "ID: " + ct.Thread.ManagedThreadId.ToString() + Environment.NewLine +
                                "letzer Empfang: " + ct.ConnectionUser.LastReceive.ToLocalTime().ToString() + Environment.NewLine +
                                "Zeitdifferenz seit dem letzem Empfang: " + tsrec.TotalSeconds.ToString() + " Sekunden" + Environment.NewLine
                                );
                        }
                        catch (Exception e)
                        {
                            // Any other failure for one entry is logged, and the loop goes on with
                            // the next index.
                            string err = "Threadliste durchgehen - Exception" + Environment.NewLine +
                                "ThreadId: " + localThreadId.ToString() + Environment.NewLine +
                                e.Message + Environment.NewLine +
                                "ExceptionType:" + e.GetType().Name + Environment.NewLine;

                            _tapiLog.Log(EventLogEntryType.Error, err);
                            WriteLogTesttool(err, "general");
                        }
                    }
                }
                // Sent to the "threadlist" target after the lock is released, on every tick, even
                // when logMsg is empty.
                WriteLogTesttool(logMsg.ToString() + Environment.NewLine, "threadlist");
                if (logging)
                {
                    // The summary goes to the event log and, when Daten is set, to its diagnose
                    // output as the same text.
                    _tapiLog.Log(EventLogEntryType.Information, sbLogThreadlist.ToString(), 6300, 4);
                    if (Daten != null)
                    {
                        Daten.WriteDiagnoseMessage(sbLogThreadlist.ToString());
                    }
                }
            }
            catch (NullReferenceException nre)
            {
                // Catches a NullReferenceException raised outside the per-entry handling, for
                // example when Daten is null in WriteLogTesttool.
                _tapiLog.Log(EventLogEntryType.Error, "Server_User - timer_Elapsed - NullReferenceException" + Environment.NewLine +
                    nre.Message + Environment.NewLine +
                    "StackTrace: " + nre.StackTrace + Environment.NewLine, Thread.CurrentThread.ManagedThreadId);
            }
            catch (Exception e)
            {
                _tapiLog.Log(EventLogEntryType.Error, "Server_User - timer_Elapsed" + Environment.NewLine +
                    e.Message + Environment.NewLine +
                    "ExceptionType: " + e.GetType().Name + Environment.NewLine, Thread.CurrentThread.ManagedThreadId);
            }
        }
        //
        public void Start(object localEndPoint)
        {
            // Runs the listener until Close or a fatal error. The object parameter fits
            // ParameterizedThreadStart and must hold an IPEndPoint; any other type fails the cast
            // below and ends Start in the outer catch with only a log entry.
            try
            {
                // Last connection thread started. The abort and start exception handlers in the
                // loop report its state.
                Thread threadConnection = null;
                // bei Details siee http://msdn.microsoft.com/de-de/library/system.net.sockets.socket.socket.aspx
                _closing = false;
                // The address family is taken from the endpoint, so IPv4 and IPv6 endpoints both
                // get a matching TCP socket.
                _listenSocket = new Socket(((IPEndPoint)localEndPoint).AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                //
                // der Socket wird an eine IP-Adresse und einen Port gebunden.
                //
                var listenEndPoint = (IPEndPoint)localEndPoint;
                try
                {
                    // Bind has to come before Listen. A failure here is only logged, and the
                    // socket stays unbound for the check further down.
                    _listenSocket.Bind(listenEndPoint);
                    _tapiLog.Log(EventLogEntryType.Information, "ManagerUsers - Start - Bind erfolgreich" + Environment.NewLine +
                        "isBound: " + _listenSocket.IsBound + Environment.NewLine +
                        "Connected: " + _listenSocket.Connected, System.Threading.Thread.CurrentThread.ManagedThreadId, 4);
                }
                catch (SocketException e)
                {
                    _tapiLog.Log(EventLogEntryType.Warning, "ManagerUsers - Start - Bind fehlgeschlagen - SocketException" + Environment.NewLine +
                        e.Message + Environment.NewLine +
                        "ErrorCode: " + e.ErrorCode.ToString() + Environment.NewLine, System.Threading.Thread.CurrentThread.ManagedThreadId);

                    // wenn bereit ein Socket-Listener auf diesen Port hört, liegt ein Fehler 10048 vom Typ SocketException vor
                    if (e.ErrorCode == 10048)
                    {
                        // The socket was just created, so the null test passes; this block only
                        // logs the socket's state for the port-in-use case.
                        try
                        {
                            if (_listenSocket != null)
                            {
                                _tapiLog.Log(EventLogEntryType.Information, "ManagerUsers - Start - Listener-Socket.Connected: " + _listenSocket.Connected.ToString());

                                if (_listenSocket.Connected == true)
                                {
                                    _tapiLog.Log(EventLogEntryType.Information, "ManagerUsers - Start - Listener-Socket bereits verbunden" + Environment.NewLine +
                                        "RemoteEndpoint: " + _listenSocket.RemoteEndPoint?.ToString() + Environment.NewLine);
                                }
                            }
                            else
                            {
                                _tapiLog.Log(EventLogEntryType.Information, "ManagerUsers - Start - Listener-Socket: null");
                            }
                        }
                        catch (Exception ex)
                        {
                            _tapiLog.Log(EventLogEntryType.Error, "ManagerUsers - Start - zeige verbundenen Socket" + Environment.NewLine +
                                ex.Message
                                );
                        }
                    }
                }
                catch (Exception e)
                {
                    _tapiLog.Log(EventLogEntryType.Error, "ManagerUsers - Start - Bind fehlgeschlagen" + Environment.NewLine +
                        "ExceptionType: " + e.GetType().Name + Environment.NewLine +
                        e.Message, System.Threading.Thread.CurrentThread.ManagedThreadId);
                }
                //
                // Nach dem Binden muss ein Listen-Befehl
                // mit der Anzahl der Verbindungsaufrufe
                // erzeugt werden.
                try
                {
                    // Requests a queue of 100 pending connections that wait until Accept takes
                    // them. A failure is only logged, and the bound check below decides whether to
                    // retry.
                    _listenSocket.Listen(100);
                    _tapiLog.Log(EventLogEntryType.Information, "ManagerUsers - Start - Listen erfolgreich" + Environment.NewLine +
                            "localEndPoint: " + localEndPoint?.ToString() + Environment.NewLine +
                            "Listen-Backlog: " + 100.ToString() + Environment.NewLine
                            , System.Threading.Thread.CurrentThread.ManagedThreadId, 4);
                }
                catch (SocketException e)
                {
                    _tapiLog.Log(EventLogEntryType.Warning, "ManagerUsers - Start - Listen fehlgeschlagen - SocketException" + Environment.NewLine +
                        e.Message + Environment.NewLine +
                        "ErrorCode: " + e.ErrorCode.ToString() + Environment.NewLine +
                        "isBound: " + _listenSocket.IsBound + Environment.NewLine +
                        "Connected: " + _listenSocket.Connected
                        , System.Threading.Thread.CurrentThread.ManagedThreadId);
                }
                catch (Exception e)
                {
                    _tapiLog.Log(EventLogEntryType.Error, "ManagerUsers - Start - Server_Users.Start - Listen fehlgeschlagen" + Environment.NewLine +
                        "ExceptionType: " + e.GetType().Name + Environment.NewLine +
                        e.Message + Environment.NewLine +
                        "isBound: " + _listenSocket.IsBound + Environment.NewLine
                        , System.Threading.Thread.CurrentThread.ManagedThreadId);
                }
                //
                // wenn der Listener beim Shutdown-Aufruf nicht gebunden ist, dann wird hier ein neuer Socket manuell gebunden und ab in den Empfangsprozess
                if (_listenSocket.IsBound == false)
                {
                    //
                    // der Socket wird an eine IP-Adresse und einen Port gebunden.
                    //
                    _tapiLog.Log(System.Diagnostics.EventLogEntryType.Warning, "ManagerUsers - Start - Der Listener-Socket ist nicht gebunden - Bind wird erneut aufgerufen" + Environment.NewLine);
                    //
                    try
                    {
                        // Only the bound state is checked before retrying. If Bind worked but
                        // Listen failed, this is skipped and the loop is entered; Accept then
                        // throws InvalidOperationException, which sets _closing and ends the loop.
                        // A failure of this second Bind or Listen returns from Start without
                        // accepting anything.
                        _listenSocket.Bind(listenEndPoint);
                        _tapiLog.Log(System.Diagnostics.EventLogEntryType.Information, "ManagerUsers - Start - erneutes Bind erfolgreich");
                        //
                        // Nach dem Binden muss ein Listen-Befehl
                        // mit der Anzahl der Verbindungsaufrufe
                        // erzeugt werden.
                        _listenSocket.Listen(100);
                        _tapiLog.Log(System.Diagnostics.EventLogEntryType.Information, "ManagerUsers - Start - erneutes Listen erfolgreich" + Environment.NewLine +
                            "localEndPoint: " + localEndPoint?.ToString());

                    }
                    catch (SocketException e)
                    {
                        _tapiLog.Log(System.Diagnostics.EventLogEntryType.Warning, "ManagerUsers - Start - erneutes Bind/Listen fehlgeschlagen - SocketException" + Environment.NewLine +
                                e.Message + Environment.NewLine +
                                "ErrorCode: " + e.ErrorCode.ToString() + Environment.NewLine +
                                "Socket-Listener-Thread wird abgebrochen."
                            );
                        return;
                    }
                    catch (Exception e)
                    {
                        _tapiLog.Log(System.Diagnostics.EventLogEntryType.Error, "ManagerUsers - Start - erneutes Bind/Listen fehlgeschlagen" + Environment.NewLine +
                            "ExceptionType: " + e.GetType().Name + Environment.NewLine +
                            e.Message + Environment.NewLine +
                            "Socket-Listener-Thread wird abgebrochen.");
                        return;
                    }
                }
                try
                {
                    // Registered only after binding worked or was retried successfully; the early
                    // returns above skip this.
                    _listenList.Add(_listenSocket);
                    _tapiLog.Log(System.Diagnostics.EventLogEntryType.Information, "ManagerUsers - Start - ListenSocket zu listenList hinzugefügt" + Environment.NewLine +
                        "Anzahl der ListenSockets: " + _listenList.Count.ToString());
                }
                catch (Exception e)
                {
                    _tapiLog.Log(System.Diagnostics.EventLogEntryType.Error, "ManagerUsers - Start - listenSocket zu listenList hinzufügen" + Environment.NewLine +
                        e.Message + Environment.NewLine +
                        "ExceptionType: " + e.GetType().Name + Environment.NewLine);
                }
                //
                // _closing wird OnClose gesetzt
                //
                while (!_closing)
                {
                    // Schleife überprüfen und ggf. IstBinden
                    try
                    {
                        // Each pass of the loop accepts at most one connection. The loop ends when
                        // _closing is true at the top of a pass, or through break after a failed
                        // rebind.
                        if (_listenSocket != null)
                        {
                            // A listen socket that is not bound, for example one just recreated in
                            // the null branch below, is bound and set listening again after a 100
                            // ms pause. A failure ends the loop via break.
                            if (_listenSocket.IsBound == false)
                            {
                                _tapiLog.Log(System.Diagnostics.EventLogEntryType.Warning, "ManagerUsers - Start - Der Listener-Socket ist nicht gebunden - Bind wird nach 100 Millisekunden erneut aufgerufen" + Environment.NewLine);
                                //
                                Thread.Sleep(100);
                                try
                                {
                                    _listenSocket.Bind(listenEndPoint);
                                    _tapiLog.Log(System.Diagnostics.EventLogEntryType.Information, "ManagerUsers - Start - erneutes Bind erfolgreich");
                                    //
                                    // Nach dem Binden muss ein Listen-Befehl
                                    // mit der Anzahl der Verbindungsaufrufe
                                    // erzeugt werden.
                                    _listenSocket.Listen(100);
                                    _tapiLog.Log(System.Diagnostics.EventLogEntryType.Information, "ManagerUsers - Start - erneutes Listen erfolgreich" + Environment.NewLine +
                                        "localEndPoint: " + localEndPoint?.ToString());

                                }
                                catch (SocketException e)
                                {
                                    _tapiLog.Log(System.Diagnostics.EventLogEntryType.Warning, "ManagerUsers - Start - erneutes Bind/Listen fehlgeschlagen - SocketException" + Environment.NewLine +
                                            e.Message + Environment.NewLine +
                                            "ErrorCode: " + e.ErrorCode.ToString()
                                        );
                                    break;
                                }
                                catch (Exception e)
                                {
                                    _tapiLog.Log(System.Diagnostics.EventLogEntryType.Error, "ManagerUsers - Start - erneutes Bind/Listen fehlgeschlagen" + Environment.NewLine +
                                        "ExceptionType: " + e.GetType().Name + Environment.NewLine +
                                        e.Message);
                                    break;
                                }
                            }
                            else
                            {
                                //
                                // alle anstehenden Verbindungen werden ergändzt, maximal jedoch die
                                // Anzahl wie oben definiert.
                                //
                                _tapiLog.Log(System.Diagnostics.EventLogEntryType.Information, "++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++" + Environment.NewLine +
                                    "ManagerUsers - Start - Bereit zum Akzeptieren einer neuen Socketverbindung");
                            }
                            //
                            Socket connectionSocket = _listenSocket.Accept();
                            //
                            if (!_closing)
                            {
                                // Reached after the blocking Accept returned. _closing is checked
                                // again because Close may have run while this thread waited; in
                                // that case the accepted socket gets no thread.
                                StringBuilder sbEventLogging = new StringBuilder();
                                // The "o" format gives an ISO 8601 round-trip timestamp, so
                                // entries from different connections sort in time order.
                                sbEventLogging.AppendLine("===========================================================" + Environment.NewLine +
                                            "ManagerUsers - Start - ConnectionSocket Accept - " + DateTime.Now.ToLocalTime().ToString("o"));
                                sbEventLogging.AppendLine("Type: " + connectionSocket.SocketType.ToString());
                                sbEventLogging.AppendLine("Connected: " + connectionSocket.Connected.ToString());
                                sbEventLogging.AppendLine("Blocking: " + connectionSocket.Blocking.ToString());
                                if (connectionSocket.LocalEndPoint != null)
                                { 
                                    sbEventLogging.AppendLine("LocalEndpoint: " + connectionSocket.LocalEndPoint?.ToString());
                                }
                                if (connectionSocket.RemoteEndPoint != null)
                                {
                                    sbEventLogging.AppendLine("RemoteEndPoint: " + connectionSocket.RemoteEndPoint?.ToString());
                                }
                                _tapiLog.Log(EventLogEntryType.Information, sbEventLogging.ToString(), System.Threading.Thread.CurrentThread.ManagedThreadId, 4);
                                // prüfen, ob das Socket gültig ist
                                if (connectionSocket.RemoteEndPoint is null == false)
                                {
                                    //
                                    // wer verbindet sich nun mit dem Server?
                                    //
                                    string remoteAddress = connectionSocket.RemoteEndPoint.ToString();
                                    // Only sockets with a remote endpoint reach here; one without
                                    // gets no connection thread and is only logged above.
                                    string localSocket = string.Empty;
                                    if ((connectionSocket != null) && (connectionSocket.LocalEndPoint is null == false))
                                    { 
                                        localSocket = connectionSocket.LocalEndPoint.ToString();
                                    }
#pragma warning disable CA2000 // Verwerfen Sie Objekte, bevor Bereich verloren geht
                                    // Each connection gets its own UserConnection, which is handed
                                    // this manager and the logging setting.
                                    UserConnection uc = new UserConnection(this, this._eventLogLogging);
#pragma warning restore CA2000 // Verwerfen Sie Objekte, bevor Bereich verloren geht
                                    // ShakeHands is the thread body; Start(connectionSocket) below
                                    // hands it the accepted socket as its object argument.
                                    Thread thrdTapiConnectionThread = new Thread(uc.ShakeHands);
                                    // The name combines the current time and the remote endpoint,
                                    // and the sweep's log lines show it to identify the
                                    // connection.
                                    thrdTapiConnectionThread.Name = "TapiConnectionThread " + DateTime.Now.ToString() + " " + remoteAddress;
                                    threadConnection = thrdTapiConnectionThread;
                                    threadConnection.Start(connectionSocket);
                                    // The entry is built only after the thread is already running,
                                    // so until the add below a lookup by this thread's id in
                                    // SetConnectionThreadInfo finds nothing.
                                    ConnectionThread ct = new ConnectionThread(threadConnection, uc);
                                    try
                                    {
                                        // Same lock as the sweep, so the add never happens in the
                                        // middle of a list walk with RemoveAt.
                                        lock (this)
                                        {
                                            _tapiConnectionThreadList.Add(ct);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        _tapiLog.Log(EventLogEntryType.Error, "ManagerUsers - Start - Thread zu tapiConnectionThreadList hinzufuegen" + Environment.NewLine +
                                            e.Message + Environment.NewLine +
                                            "ExceptionType: " + e.GetType().Name + Environment.NewLine
                                            );
                                    }
                                    // bei geöffneter Verbindung wird der Timer gestartet, um in bestimmten Zeitabständen abzuprüfen, ob alle Threads noch laufen
                                    if (!_threadTimer.Enabled)
                                    {
                                        // The first tick comes 60 seconds after the first accepted
                                        // connection; later connections find the timer already
                                        // enabled.
                                        _threadTimer.Enabled = true;
                                    }
                                    _threadTimer.Start();
                                    string msg = "ConnectionThread gestartet" + Environment.NewLine +
                                        "Name: " + threadConnection.Name + Environment.NewLine +
                                        "ThreadId: " + threadConnection.ManagedThreadId.ToString() + Environment.NewLine +
                                        "RemoteEndPoint: " + remoteAddress + Environment.NewLine +
                                        "LocalEndpoint: " + localSocket
                                        ;
                                    _tapiLog.Log(EventLogEntryType.Information, "ManagerUsers - Start - " + msg);
                                }
                            }
                        }
                        //
                        // wenn das Listen-Socket null ist, dann neu initialisieren
                        else if (!_closing)
                        {
                            // A null listen socket is replaced by a fresh unbound one; the next
                            // pass sees IsBound false, then binds and listens again. If creating
                            // it fails, Daten is told through NewInitUserSocketAct and Start
                            // returns.
                            _tapiLog.Log(EventLogEntryType.Warning, "ManagerUsers - Start - Der ListenerSocket ist null - wird neu initialisiert");
                            try
                            {
                                _listenSocket = new Socket(((IPEndPoint)localEndPoint).AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                            }
                            catch (Exception e)
                            {
                                _tapiLog.Log(EventLogEntryType.Error, "Listener Socket neu initialisieren" + Environment.NewLine +
                                    e.Message + Environment.NewLine +
                                    "ExceptionType: " + e.GetType().Name);
                                if (Daten != null)
                                {
                                    Daten.NewInitUserSocketAct();
                                }
                                return;
                            }
                        }
                    }
                    catch (ThreadAbortException tae)
                    {
                        // On .NET Framework a caught ThreadAbortException is raised again at the
                        // end of this catch. It therefore reaches the outer handler, which
                        // swallows it before the runtime raises it once more and ends the thread.
                        // threadConnection here is the last connection thread started, not the
                        // aborted one, and its state only decides whether to log.
                        if (threadConnection != null)
                        {
                            if ((threadConnection.ThreadState != System.Threading.ThreadState.Stopped) && (threadConnection.ThreadState != System.Threading.ThreadState.Aborted))
                            {
                                _tapiLog.Log(EventLogEntryType.Error, "ManagerUsers - Start - Accept - ThreadAbortException" + Environment.NewLine +
                                    tae.Message + Environment.NewLine +
                                    "ThreadState: " + threadConnection.ThreadState.ToString()
                                    );
                            }
                        }
                    }
                    catch (ThreadStartException tse)
                    {
                        // Logged only once a connection thread exists; a start failure before the
                        // first accepted connection passes silently.
                        if (threadConnection != null)
                        {
                            // wenn schon gestartet
                            _tapiLog.Log(EventLogEntryType.Error, "ManagerUsers - Start - Accept - ThreadStartException" + Environment.NewLine +
                                tse.Message + Environment.NewLine +
                                "ThreadState: " + threadConnection.ThreadState.ToString()
                                );
                        }
                    }
                    catch (ObjectDisposedException e)
                    {
                        // Accept throws this when the socket has already been closed, for example
                        // by Close; after logging, the loop condition sees _closing.
                        _tapiLog.Log(EventLogEntryType.Error, "ManagerUsers - Start - Accept - ObjectDisposedException" + Environment.NewLine +
                            e.Message + Environment.NewLine
                            );
                    }
                    catch (SocketException e)
                    {
                        // While shutting down, or for error code 10004, the exception is not
                        // logged. The loop then checks _closing and either ends or calls Accept
                        // again.
                        if ((_closing == false) && (e.ErrorCode != 10004))
                        {
                            _tapiLog.Log(EventLogEntryType.Warning, "ManagerUsers - Start - Accept - SocketException" + Environment.NewLine +
                                e.Message + Environment.NewLine +
                                "ErrorCode: " + e.ErrorCode.ToString()
                                );
                        }
                    }
                    catch (NullReferenceException e)
                    {
                        _tapiLog.Log(EventLogEntryType.Error, "ManagerUsers - Start - Accept - NullReferenceException" + Environment.NewLine +
                            e.Message + Environment.NewLine +
                            "StackTrace: " + e.StackTrace + Environment.NewLine
                            );
                    }
                    catch (InvalidOperationException e)
                    {
                        // Accept throws this when the socket is not listening. The loop is stopped
                        // by setting _closing, since the next Accept would fail the same way.
                        _tapiLog.Log(EventLogEntryType.Error, "ManagerUsers - Start - Accept - InvalidOperationException" + Environment.NewLine +
                            e.Message + Environment.NewLine +
                            "StackTrace: " + e.StackTrace + Environment.NewLine +
                            "_closing auf true"
                            );
                        _closing = true;
                    }
                    catch (Exception e)
                    {
                        // Any other error is logged, and the loop goes on with the next Accept.
                        _tapiLog.Log(EventLogEntryType.Error, "ManagerUsers - Start - Accept" + Environment.NewLine +
                            e.Message + Environment.NewLine +
                            "ExceptionType: " + e.GetType().Name + Environment.NewLine
                            );
                    }
                }

                // Reached when the loop ends through _closing or through a break after a failed
                // rebind.
                _tapiLog.Log(EventLogEntryType.Information, "ManagerUsers - Start - Listener beendet", 0, 4);
            }
            catch (ThreadAbortException)
            {
                // dann ist es Normal
            }
            catch (Exception e)
            {
                // Catches failures outside the loop, such as an endpoint argument that is not an
                // IPEndPoint.
                _tapiLog.Log(EventLogEntryType.Error, "ManagerUsers - Start" + Environment.NewLine +
                    e.Message + Environment.NewLine +
                    "ExceptionType: " + e.GetType().Name + Environment.NewLine
                );
            }
        }
        #region WriteLogTesttool
        private void WriteLogTesttool(string msg, string target)
        {
            // Forwards to Daten with an empty host. target is passed through as given: "general",
            // "threadlist" and "threads" are the values used in this class.
            this.Daten.WriteLogEventTrigger(msg, string.Empty, target);
        }
        private void WriteLogTesttool(string msg, string host, string target)
        {
            // Host-specific variant, used for the "removeconnector" and "removeuser" notices sent
            // when an entry is removed.
            this.Daten.WriteLogEventTrigger(msg, host, target);
        }
        #endregion
        /// <summary>
        /// Socketobjekt Test zuweisen
        /// </summary>
        /// <param name="value"></param>
        public void SetTest(bool value)
        {
            // Applies the value to every connection through SetConnectorTest. The list is
            // enumerated without lock(this), and any exception stops the loop at that entry and is
            // reported only to the "threads" target.
            try
            {
                foreach (ConnectionThread t in this._tapiConnectionThreadList)
                {
                    t.ConnectionUser.SetConnectorTest(value);
                }
            }
            catch (Exception e)
            {
                WriteLogTesttool("SetTest - " + e.Message, "threads");
            }
        }

        /// <summary>
        /// Lauschprozess schließen
        /// </summary>
        public bool Close()
        {
            // Set first, so that when Accept in Start throws or returns, the loop stops instead of
            // accepting again.
            _closing = true;
#pragma warning disable CA1303 // Literale als lokalisierte Parameter an Methodenaufrufe übergeben
            _tapiLog.Log(EventLogEntryType.Information, "Server_Users.Close: _closing auf true");
#pragma warning restore CA1303 // Literale als lokalisierte Parameter an Methodenaufrufe übergeben
            // Ends true if any of Shutdown, Disconnect or Close of the listen socket succeeded;
            // the outer catches reset it to false.
            bool retval = false;
            // Stops further sweeps, so the timer does not remove entries while the loop below
            // walks the list.
            _threadTimer.Stop();
            try
            {
                StringBuilder sb = new StringBuilder();
                // Every entry is closed and its thread aborted. A failure in Abort is logged per
                // thread and the loop goes on; the entries stay in the list afterwards.
                for (int i = 0; i < _tapiConnectionThreadList.Count; i++)
                {
                    ConnectionThread ct = _tapiConnectionThreadList[i];
                    string socketArt = ct.ConnectionUser.SocketArt;
                    sb.AppendLine("Thread: " + ct.Thread.Name + " beenden - ThreadState: " + ct.Thread.ThreadState.ToString() + " - SocketStatus: " + ct.ConnectionUser.SocketStatus +
                        " - SocketArt: " + ct.ConnectionUser.SocketArt);
                    // nur dann, wenn ein ConnectionUser-Objekt gefunden und gefüllt wurde.
                    if (ct.ConnectionUser != null)
                    {
                        // Passes the SocketArt read above, so Close sees the same kind that was
                        // logged for this entry.
                        ct.ConnectionUser.Close(socketArt);
                    }
                    try
                    {
                        ct.Thread.Abort();
                        sb.AppendLine("Thread beendet");
                    }
                    catch (Exception e)
                    {
                        _tapiLog.Log(EventLogEntryType.Error, "Server_Users - Thread beenden" + Environment.NewLine +
                            e.Message + Environment.NewLine +
                            "ExceptionType: " + e.GetType().Name
                            );
                    }

                }
                // One event-log entry lists all threads handled, with their state before shutdown.
                _tapiLog.Log(EventLogEntryType.Information, "Server_User.Close" + Environment.NewLine + sb.ToString());
            }
            catch (ThreadAbortException tae)
            {
                // wenn der Thread abgebrochen wird, liegt hier "Fehler" vor, kann aber ignoriert werden.
                _tapiLog.Log(EventLogEntryType.Error, "Server_Users - alle Threads beenden" + Environment.NewLine +
                    "ThreadAbortException" + Environment.NewLine +
                    tae.Message);
            }
            catch (Exception e)
            {
                _tapiLog.Log(EventLogEntryType.Error, "Server_Users - alle Threads beenden" + Environment.NewLine +
                    e.Message + Environment.NewLine +
                    "ExceptionType: " + e.GetType().Name
                    );
            }
            try
            {
                // A listening socket normally reports Connected false, so for it Shutdown and
                // Disconnect are skipped and only the Close below runs.
                if (_listenSocket != null && _listenSocket.Connected)
                {
                    _tapiLog.Log(EventLogEntryType.Information, "Server_Users - Close - listenSocket.Connected: " + _listenSocket.Connected.ToString());

                    try
                    {
                        // Shutdown before Disconnect: both are tried independently, and each
                        // success alone sets retval.
                        _listenSocket.Shutdown(SocketShutdown.Both);
                        _tapiLog.Log(EventLogEntryType.Information, "Server_Users - listenSocket - Schutdown erfolgreich");
                        retval = true;
                    }
                    catch (SocketException sockex)
                    {
                        _tapiLog.Log(EventLogEntryType.Error, "Server_Users - Close Shutdown - SocketException" + Environment.NewLine +
                            sockex.Message + Environment.NewLine +
                            "ErrorCode: " + sockex.ErrorCode.ToString(), Thread.CurrentThread.ManagedThreadId
                        );
                        
                    }
                    catch (Exception e)
                    {
                        _tapiLog.Log(EventLogEntryType.Error, "Server_Users - Close Shutdown" + Environment.NewLine +
                            e.Message + Environment.NewLine +
                            "ExceptionType: " + e.GetType().Name + Environment.NewLine
                            , Thread.CurrentThread.ManagedThreadId);
                    }

                    try
                    {
                        _listenSocket.Disconnect(false);
                        _tapiLog.Log(EventLogEntryType.Information, "Server_Users - listenSocket - Disconnect erfolgreich");
                        retval = true;
                    }
                    catch (SocketException sockex)
                    {
                        _tapiLog.Log(EventLogEntryType.Error, "Server_Users - Close Disconnect - SocketException" + Environment.NewLine +
                            sockex.Message + Environment.NewLine +
                            "ErrorCode: " + sockex.ErrorCode.ToString(), Thread.CurrentThread.ManagedThreadId
                        );
                        
                    }
                    catch (Exception e)
                    {
                        _tapiLog.Log(EventLogEntryType.Error, "Server_Users - Close Disconnect" + Environment.NewLine +
                            e.Message + Environment.NewLine +
                            "ExceptionType: " + e.GetType().Name + Environment.NewLine
                            , Thread.CurrentThread.ManagedThreadId);
                    }
                }

                if (_listenSocket != null)
                {
                    try
                    {
                        // Closing the listen socket is what releases a blocking Accept in Start,
                        // which then throws and lets the loop read _closing.
                        _listenSocket.Close();
                        _tapiLog.Log(EventLogEntryType.Information, "Server_Users - listenSocket - Close erfolgreich");
                        retval = true;
                    }
                    catch (Exception e)
                    {
                        _tapiLog.Log(EventLogEntryType.Error, "Server_Users - Close" + Environment.NewLine +
                            e.Message + Environment.NewLine
                            , Thread.CurrentThread.ManagedThreadId);
                    }
                }

            }
            catch (NullReferenceException nre)
            {
                _tapiLog.Log(EventLogEntryType.Error, "Server_Users - Close - NullReferenceException" + Environment.NewLine +
                    nre.Message + Environment.NewLine +
                    "StackTrace: " + nre.StackTrace + Environment.NewLine
                    );
                retval = false;
            }
            catch (Exception e)
            {
                _tapiLog.Log(EventLogEntryType.Error, "Server_Users - Close" + Environment.NewLine +
                    e.Message + Environment.NewLine +
                    "ExceptionType: " + e.GetType().Name + Environment.NewLine
                    , Thread.CurrentThread.ManagedThreadId);
                retval = false;
            }
            // True means at least one step on the listen socket succeeded; failures in closing
            // connection threads do not change it.
            return retval;
        }
    }
}
