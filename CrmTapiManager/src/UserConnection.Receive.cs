/*
 * Runs the receiving side of one client TCP connection, along with the logging and line-state
 * upkeep around it. ShakeHands takes the accepted socket, records the remote host and starts
 * Receive on a new thread. Receive alternates between reading a 2-byte length prefix and reading a
 * message body of that length. The shared _receiveLength flag says which of the two the next call
 * does, and each step starts the following step on a fresh thread. Each complete body goes to
 * ProcessTapiAction on its own thread while the next length read starts. Read failures and bad
 * lengths call ResetIncallClient, which probes or resets the incall state of the current
 * Tapiline's clients.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Torvarix.SysTools;

namespace CrmTapiManager
{
    partial class UserConnection
    {
        #region Felddefinitionen

        /// <summary>
        /// Host of a connector connection. When it is set and IncallHost is empty, WriteLog(type,
        /// msg) sends its extra trigger under the "connector" target. WriteLogTesttool with a line
        /// name uses it first as the source label.
        /// </summary>
        public string connectorHost = string.Empty;
        /// <summary>
        /// Host part of the client's remote endpoint, set by ShakeHands. When it is set and
        /// connectorHost is empty, WriteLog(type, msg) adds a "user" trigger, and both
        /// WriteLogTesttool overloads use it in their source label. When both hosts are set,
        /// neither extra trigger is written.
        /// </summary>
        public string IncallHost = string.Empty;
        #endregion

        #region Initialisierung

        /// <summary>
        /// Sets the connection to its pre-handshake state. The thread name captured here belongs to
        /// the creating thread, and ShakeHands replaces it with the name of the thread that runs
        /// the handshake. _eventLogLogging is kept because ResetIncallClient also passes it to the
        /// TapiAction objects it builds. _tapiLog must exist before any WriteLog call.
        /// </summary>
        public UserConnection(ManagerUsers userServer, object eventLogLogging)
        {
            this._eventLogLogging = eventLogLogging;
            _threadName = Thread.CurrentThread.Name;

            _tapiLog = new SysLog(_eventLogLogging, @"CRM Tapi Interface", @"CRM Tapi Manager");

            this._userServer = userServer;

            // An empty Linename leaves ResetIncallClient and the single-line incall test with no
            // line to act on until one is assigned.
            Linename = string.Empty;
            SocketArt = "undefined";
            SocketStatus = "init";

            _currLineInfo = new LineDaten();

            // Connector testing starts enabled; SetConnectorTest switches it.
            _connectorTestEnable = true;

            SbBackgroundThreads = new StringBuilder();

            // LastReceive holds the creation time until Receive records the first complete message
            // body.
            LastReceive = DateTime.Now;
            Created = DateTime.Now;
            _testtime = DateTime.Now;
        }
        #endregion

        #region Socketpflege

        /// <summary>
        /// Reports whether the peer still holds the connection. Poll with SelectRead is true when
        /// data is waiting or when the connection was closed or reset. With no bytes available,
        /// true can only mean closure, so that pair returns false. Example: the peer closed and
        /// nothing is buffered, so Poll is true, Available is 0 and the result is false. A null
        /// socket or a SocketException also counts as not connected.
        /// </summary>
        public bool IsConnected()
        {
            // Reads the field once so the checks below work on one socket even if another thread
            // replaces UserSocket meanwhile.
            var socket = UserSocket;

            if (socket == null)
                return false;

            try
            {
                // Waits at most one microsecond, so the check does not block the caller.
                bool part1 = socket.Poll(1, SelectMode.SelectRead);
                bool part2 = (socket.Available == 0);

                if ((part1 && part2))
                    return false;
                else
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Switches the connector test flag that the constructor sets to true.
        /// </summary>
        public void SetConnectorTest(bool value)
        {
            _connectorTestEnable = value;
        }

        /// <summary>
        /// Passes the field by ref so CloseSocket can change UserSocket itself, not a local copy. A
        /// null socket returns at once. Any exception is logged and not rethrown, so callers can
        /// close without their own try block.
        /// </summary>
        public void Close(string sockArt)
        {
            try
            {
                if (UserSocket == null)
                    return;

                CloseSocket(ref UserSocket, sockArt);
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "User_Connection - Close - Sockets schließen" + Environment.NewLine +
                     ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                
            }
        }
        #endregion

        #region Logging
        /// <summary>
        /// Writes msg with a trailing newline straight to the event log with the given event ID and
        /// level. It adds no thread, host or user prefix and produces no diagnose message or log
        /// trigger. Null or empty messages are dropped. A failure while logging is reported as
        /// FailureAudit and not rethrown.
        /// </summary>
        void WriteLog(EventLogEntryType type, string msg, int level, int eventID)
        {
            try
            {
                if (!string.IsNullOrEmpty(msg) && msg.Length > 0)
                {
                    if (type == EventLogEntryType.Information)
                    {
                        _tapiLog.Log(type, msg + Environment.NewLine, eventID, level);
                    }
                    else
                    {
                        _tapiLog.Log(type, msg + Environment.NewLine, eventID, level);
                    }
                }
            }
            catch (Exception ex)
            {
                 _tapiLog.Log(EventLogEntryType.FailureAudit,
                              @"WriteLog - Exception" + Environment.NewLine +
                              ex.Message + Environment.NewLine + @"ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
        }

        /// <summary>
        /// Main logging path: prefixes msg with the thread name, host and TapiUser where each is
        /// set, writes it to the event log, then passes the bare msg to the user server's diagnose
        /// output and a "general" log trigger. Example: IncallHost "hostA", an empty connectorHost
        /// and a set TapiUser add a second trigger with source "hostA - &lt;user guid&gt;" under
        /// "user".
        /// </summary>
        void WriteLog(EventLogEntryType type, string msg)
        {
            try
            {
                if (!string.IsNullOrEmpty(msg) && msg.Length > 0)
                {
                    var completeMsg = new StringBuilder();
                    if (!string.IsNullOrEmpty(_threadName))
                    {
                        completeMsg.Append(@" - Threadname: " + _threadName);
                    }

                    if (!string.IsNullOrEmpty(IncallHost))
                    {
                        completeMsg.Append(@" - Host: " + IncallHost);
                    }

                    if (TapiUser != Guid.Empty)
                    {
                        completeMsg.Append(@" - TapiUser: " + TapiUser.ToString());
                    }
                    completeMsg.AppendLine();
                    completeMsg.Append(msg);
                    _tapiLog.Log(type, completeMsg.ToString());
                    // The diagnose output and triggers get msg without the prefix; only the event
                    // log entry carries it.
                    _userServer.Daten.WriteDiagnoseMessage(msg);
                    _userServer.Daten.WriteLogEventTrigger(msg, string.Empty, @"general");

                    // An extra trigger needs exactly one of the two hosts set. With both set or
                    // both empty, only the general trigger is written.
                    if (!string.IsNullOrEmpty(IncallHost) && string.IsNullOrEmpty(connectorHost))
                    {
                        if (TapiUser != Guid.Empty)
                            _userServer.Daten.WriteLogEventTrigger(msg, IncallHost + @" - " + TapiUser, @"user");
                        else
                            _userServer.Daten.WriteLogEventTrigger(msg, IncallHost, @"user");

                    }
                    if (string.IsNullOrEmpty(IncallHost) && !string.IsNullOrEmpty(connectorHost))
                    {
                        _userServer.Daten.WriteLogEventTrigger(msg, connectorHost, @"connector");
                    }
                }
            }
            catch (Exception ex)
            {
                // The fallback entry carries the managed ID of the thread stored by ShakeHands.
                _tapiLog.Log(EventLogEntryType.FailureAudit,
                             @"WriteLog - Exception" + Environment.NewLine +
                              ex.Message + Environment.NewLine + @"ExceptionType: " + ex.GetType().Name + Environment.NewLine, _currThread.ManagedThreadId);
            }
        }

        /// <summary>
        /// Uses the same prefix as WriteLog(type, msg) and logs with event ID 0 and the given
        /// level. Information entries go to the event log only. Any other type also reaches the
        /// diagnose output and the "general" trigger, but never the user or connector triggers.
        /// </summary>
        void WriteLog(EventLogEntryType type, string msg, int level)
        {
            try
            {
                if (!string.IsNullOrEmpty(msg) && msg.Length > 0)
                {
                    var completeMsg = new StringBuilder();
                    if (!string.IsNullOrEmpty(_threadName))
                    {
                        completeMsg.Append(@" - Threadname: " + _threadName);
                    }

                    if (!string.IsNullOrEmpty(IncallHost))
                    {
                        completeMsg.Append(@" - Host: " + IncallHost);
                    }

                    if (TapiUser != Guid.Empty)
                    {
                        completeMsg.Append(@" - TapiUser: " + TapiUser.ToString());
                    }

                    completeMsg.AppendLine();
                    completeMsg.Append(msg);

                    if (type == EventLogEntryType.Information)
                    {
                        _tapiLog.Log(type, completeMsg.ToString(), 0, level);
                    }
                    else
                    {
                        _tapiLog.Log(type, completeMsg.ToString(), 0, level);
                        _userServer.Daten.WriteDiagnoseMessage(msg);
                        _userServer.Daten.WriteLogEventTrigger(msg, string.Empty, @"general");

                    }
                }
            }
            catch (Exception ex)
            {
                _tapiLog.Log(EventLogEntryType.FailureAudit,
                             @"WriteLog - Exception" + Environment.NewLine +
                              ex.Message + Environment.NewLine + @"ExceptionType: " + ex.GetType().Name + Environment.NewLine, _currThread.ManagedThreadId);
            }
        }

        /// <summary>
        /// Sends msg to the user server's log trigger under the caller's target, using IncallHost
        /// as the source, plus " - " and TapiUser when a user is set. Nothing is written to the
        /// event log unless the trigger call fails.
        /// </summary>
        void WriteLogTesttool(string msg, string target)
        {
            try
            {
                if (TapiUser != Guid.Empty)
                    _userServer.Daten.WriteLogEventTrigger(msg, IncallHost + @" - " + TapiUser, target);
                else
                    _userServer.Daten.WriteLogEventTrigger(msg, IncallHost, target);
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error,
                         @"WriteLogTesttool" + Environment.NewLine + ex.Message + Environment.NewLine + @"ExceptionType: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Builds the source label from the first non-empty value of connectorHost, IncallHost and
        /// the remote endpoint text. It then appends the line name, or the current managed thread
        /// ID when no line name is given. Example: an empty connectorHost, IncallHost "hostA" and
        /// an empty linename on thread 17 give "hostA - 17".
        /// </summary>
        void WriteLogTesttool(string msg, string target, string linename)
        {
            try
            {
                string start;
                if (!string.IsNullOrEmpty(connectorHost))
                    start = connectorHost;
                else if (!string.IsNullOrEmpty(IncallHost))
                    start = IncallHost;
                else
                    start = _socketRemoteEndPoint;

                // Formatted with the invariant culture so the ID text does not depend on the
                // machine's culture settings.
                string currentThreadID = Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture);
                
                if (!string.IsNullOrEmpty(linename))
                    _userServer.Daten.WriteLogEventTrigger(msg, start + " - " + linename, target);
                else
                    _userServer.Daten.WriteLogEventTrigger(msg, start + " - " + currentThreadID, target);
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error,
                         @"WriteLogTesttool" + Environment.NewLine + ex.Message + Environment.NewLine + @"ExceptionType: " + ex.GetType().Name);
            }
        }
        #endregion

        #region Connector-Behandlung
        /// <summary>
        /// Logs the state of the thread stored by ShakeHands and calls Abort on it only when the
        /// condition below holds; otherwise it logs that no abort was made. The informational
        /// entries use event ID 8000 with levels 4 to 6, and other failures are logged as errors
        /// without rethrowing.
        /// </summary>
        void ExitThread()
        {
            try
            {
                WriteLog(EventLogEntryType.Information,
                         @"ExitThread - ThreadID: " + _currThread.ManagedThreadId + @" - isAlive vor Abort: " +
                         _currThread.IsAlive + Environment.NewLine +
                         @"ThreadState: " + _currThread.ThreadState, 5, 8000);

                if ((_currThread.IsAlive == false) && (_currThread.ThreadState != System.Threading.ThreadState.AbortRequested))
                {
                    _currThread.Abort();
                    WriteLog(EventLogEntryType.Information,
                             @"ExitThread - ThreadID: " + _currThread.ManagedThreadId + @" - Abort erfolgreich" + Environment.NewLine +
                             @"ThreadState: " + _currThread.ThreadState + Environment.NewLine +
                             @"isAlive: " + _currThread.IsAlive, 4, 8000);
                }
                else
                {
                    WriteLog(EventLogEntryType.Information,
                             @"ExitThread - ThreadID: " + _currThread.ManagedThreadId + @" - Abort nicht ausgeführt" + Environment.NewLine +
                             @"ThreadState: " + _currThread.ThreadState + Environment.NewLine +
                             @"isAlive: " + _currThread.IsAlive, 6, 8000);
                }
            }
            catch (ThreadAbortException taex)
            {
                string errMsg = @"ExitThread:Abort - ThreadAbortException" + Environment.NewLine + taex.Message + Environment.NewLine;

                WriteLog(EventLogEntryType.Information,
                         errMsg, 6, 8000);
                // ResetAbort cancels the pending abort of the current thread, so execution goes on
                // after this catch instead of the exception being raised again at its end.
                Thread.ResetAbort();
                WriteLog(EventLogEntryType.Information,
                         @"ResetAbort aufgerufen" + Environment.NewLine, 5, 8000);
            }
            catch (Exception ex)
            {
                string errMsg = @"ExitThread:Abort" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine;
                WriteLog(EventLogEntryType.Error, errMsg);
            }
        }

        /// <summary>
        /// Entry point for an accepted client socket. It stores the calling thread and its name for
        /// ExitThread and log prefixes, takes the remote endpoint as the host and starts the first
        /// Receive for a 2-byte length. _receiveLength is set to true before that start so the
        /// first Receive reads a length, not a body.
        /// </summary>
        public void ShakeHands(object clientSocket)
        {
            _currThread = Thread.CurrentThread;
            _threadName = Thread.CurrentThread.Name;
            _receiveLength = true;

            try
            {
                var socket = (Socket)clientSocket;
                // The endpoint text is kept for log labels; WriteLogTesttool falls back to it when
                // no host is known.
                _socketRemoteEndPoint = socket.RemoteEndPoint.ToString();
                UserSocket = socket;

                string result = string.Empty;
                try
                {
                    WriteLog(EventLogEntryType.Information,
                    @"User_Connection - ShakeHands" + Environment.NewLine +
                    @"socketRemoteEndPoint: " + _socketRemoteEndPoint + Environment.NewLine +
                    @"Threadname: " + _threadName);

                    // Keeps the part before the first colon as the host. Example: "hostA:51234"
                    // gives "hostA". If that part is empty, the full endpoint text is kept
                    // instead.
                    result = _socketRemoteEndPoint.Split(':')[0];
                    IncallHost = (!string.IsNullOrEmpty(result)) ? result : _socketRemoteEndPoint;
                }
                catch (SocketException sexc)
                {
                    WriteLog(EventLogEntryType.Warning,
                         @"User_Connection - ShakeHands - GetHostName - SocketException" + Environment.NewLine +
                         sexc.Message + Environment.NewLine +
                         @"ErrorCode: " + sexc.ErrorCode + Environment.NewLine +
                         @"Threadname: " + _threadName + Environment.NewLine +
                         @"Der RemoteEndpoint: " + _socketRemoteEndPoint + @" kann nicht aufgelöst werden");
                    // Falls back to whatever result holds, which is the empty string if the split
                    // had not run yet.
                    IncallHost = result;
                }
                catch (Exception exc)
                {
                    WriteLog(EventLogEntryType.Warning,
                         @"User_Connection - ShakeHands - GetHostName" + Environment.NewLine +
                         exc.Message + Environment.NewLine + @"ExceptionType: " + exc.GetType().Name + Environment.NewLine +
                         @"Threadname: " + _threadName + Environment.NewLine +
                         @"Der RemoteEndpoint: " + _socketRemoteEndPoint + @" kann nicht aufgelöst werden");
                    IncallHost = result;
                }
                // Every exchange starts with a 2-byte length prefix; Receive reads exactly this
                // many bytes in its length branch.
                var recv = new ReceiveInfo
                {
                    handler = socket,
                    length = 2
                };

                // Receive blocks on the socket, so it runs on its own thread and ShakeHands
                // returns right after the start.
                var thread = new Thread(Receive);
                thread.Start(recv);

                WriteLog(EventLogEntryType.Information,
                         @"User_Connection - ShakeHands - Empfang gestartet", 4, 7000);
            }
            catch (ThreadAbortException atex)
            {
                try
                {
                    // If building this entry fails, for example while reading TargetSite.Name, the
                    // inner catch logs the abort with that failure's message instead.
                    WriteLog(EventLogEntryType.Information,
                         @"User_Connection - ShakeHands - ThreadAbortException" + Environment.NewLine +
                         atex.Message + Environment.NewLine + @"TargetSite: " + atex.TargetSite.Name + Environment.NewLine, 6);
                }
                catch (Exception exc)
                {
                    WriteLog(EventLogEntryType.Information,
                         @"User_Connection - ShakeHands - ThreadAbortException" + Environment.NewLine +
                         atex.Message + Environment.NewLine + @"TargetException: " + exc.Message, 6);
                }
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, @"User_Connection - ShakeHands" + Environment.NewLine +
                        ex.Message + Environment.NewLine + @"ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
        }

        /// <summary>
        /// One step of the read loop, chosen by _receiveLength. The length branch reads recv.length
        /// bytes, decodes them and starts a new Receive for a body of that size. The body branch
        /// reads the body, hands it to ProcessTapiAction on its own thread and starts a new Receive
        /// for the next 2-byte length. Each branch flips the flag before reading, so the thread it
        /// starts takes the other branch. Ending without starting a successor stops reading on this
        /// connection.
        /// </summary>
        void Receive(object receiveParams)
        {
            var recv = (ReceiveInfo)receiveParams;
            var handler = recv.handler;
            int length = recv.length;

            try
            {
                if (_receiveLength)
                {
                    // Flipped before the read so the Receive started below for the body takes the
                    // else branch.
                    _receiveLength = false;
                    byte[] receiveBytes;
                    receiveBytes = new byte[length];
                    if (handler == null)
                        return;
                    if (handler.Connected)
                    {
                        try
                        {
                            // Blocks until both length bytes arrive or the peer closes.
                            ReceiveFull(handler, receiveBytes);
                            WriteLog(EventLogEntryType.Information,
                                @"Receive - Länge gelesen", 5, 7210);
                        }
                        catch (SocketException sexc)
                        {
                            // 10054 is the Winsock code for a connection reset by the peer and
                            // 10004 for an interrupted blocking call. These two are logged only
                            // while IsConnected still reports the socket open, so an ordinary
                            // client disconnect leaves no warning. Either way this thread ends
                            // without a successor and no reset is made.
                            if ((sexc.ErrorCode != 10054 && sexc.ErrorCode != 10004) || IsConnected())
                                WriteLog(EventLogEntryType.Warning,
                                @"Receive - Länge auslesen - SocketException" + Environment.NewLine +
                                        sexc.Message + Environment.NewLine + @"ErrorCode: " + sexc.ErrorCode, 1, 7999);
                            return;
                        }
                        catch (Exception ex)
                        {
                            WriteLog(EventLogEntryType.Error,
                                @"Receive - Exception - Receive - Länge auslesen" + Environment.NewLine +
                                ex.Message + Environment.NewLine + @"ExceptionType: " + ex.GetType().Name + Environment.NewLine, 0, 7999);
                            return;
                        }
                    }
                    else
                    {
                        // A socket that no longer reports Connected ends the loop without a log
                        // entry.
                        return;
                    }

                    // Tools.ByteToInt turns the prefix bytes into the body length.
                    int nextLength = Tools.ByteToInt(receiveBytes);
                    WriteLog(EventLogEntryType.Information,
                             @"Receive - Länge der nachsten Nachricht: " + nextLength, 5, 7215);
                    // Only a length above 2 starts a body read. Example: a prefix that decodes to
                    // 40 starts a Receive for 40 bytes. A prefix that decodes to 2 or less,
                    // negatives included, starts nothing and resets the line's incall clients
                    // instead, which ends reading on this connection.
                    if (nextLength > 2)
                    {
                        var recv2 = new ReceiveInfo
                        {
                            handler = handler,
                            length = nextLength
                        };

                        var thread = new Thread(Receive);
                        thread.Start(recv2);
                        WriteLog(EventLogEntryType.Information,
                                 @"User_Connection - Receive - Inhalt lesen gestartet", 5, 7200);
                    }
                    else
                    {
                        ResetIncallClient(@"Receive - Länge der nachsten Nachricht: " + nextLength);
                    }
                }
                else
                {
                    // Flipped back before reading so the Receive started at the end of this branch
                    // reads a length prefix.
                    _receiveLength = true;

                    byte[] receiveBytes = new byte[length];
                    // Unlike in the length branch, a SocketException from this read is not caught
                    // locally. It reaches the outer handlers, which log it and reset the incall
                    // clients.
                    if (handler != null && handler.Connected)
                    {
                        ReceiveFull(handler, receiveBytes);
                        WriteLog(EventLogEntryType.Information,
                                 @"Receive - Nachricht gelesen", 5, 7220);
                    }
                    else
                    {
                        return;
                    }
                    // Updated only after a complete body, not after a length prefix.
                    LastReceive = DateTime.Now;

                    try
                    {
                        var actionInfo = new ProcessTapiActionInfo
                                         {
                                             handler =  handler,
                                             receivebytes = receiveBytes
                                         };
                        // Processing runs on its own thread so the next length read can start
                        // without waiting for it. The handler and the body bytes travel in the
                        // ProcessTapiActionInfo object.
                        var threadprocAction = new Thread(ProcessTapiAction);
                        threadprocAction.Start(actionInfo);
                    }
                    catch (SocketException sexc)
                    {
                        WriteLog(EventLogEntryType.Warning,
                                     @"Receive - SocketException - Verarbeitung der empfangenen Nachricht in eigenem Thread" + Environment.NewLine +
                                     sexc.Message + Environment.NewLine + @"ErrorCode: " + sexc.ErrorCode, 1, 7999);
                        // A failure to start processing resets the incall clients, but the next
                        // length read below is still started.
                        ResetIncallClient(@"Receive - SocketException");
                    }
                    catch (Exception ex)
                    {
                        WriteLog(EventLogEntryType.Error,
                                     @"Receive - Exception - Verarbeitung der empfangenen Nachricht in eigenem Thread" + Environment.NewLine +
                                     ex.Message + Environment.NewLine + @"ExceptionType: " + ex.GetType().Name + Environment.NewLine, 0, 7999);
                        ResetIncallClient(@"Receive - Exception");
                    }
                    try
                    {
                        WriteLog(EventLogEntryType.Information,
                                 @"Receive - Länge der nächsten Nachricht", 5, 7220);

                        // A fresh 2-byte request; the body length is not reused.
                        var recv3 = new ReceiveInfo
                        {
                            handler = handler,
                            length = 2
                        };

                        var thr = new Thread(Receive);
                        thr.Start(recv3);
                        WriteLog(EventLogEntryType.Information,
                                 @"User_Connection - Receive - Länge der nächsten Nachricht Empfang gestartet", 5, 7231);

                    }
                    catch (ThreadAbortException)
                    {
                        ResetIncallClient(@"Receive - ThreadAbortException");
                    }
                    catch (SocketException sexc)
                    {
                        WriteLog(EventLogEntryType.Information,
                                 @"Receive - SocketException - Länge der nächsten Nachricht lesen" + Environment.NewLine +
                                 sexc.Message + Environment.NewLine + @"ErrorCode: " + sexc.ErrorCode, 5, 7999);
                        ResetIncallClient(@"Receive - SocketException");
                    }
                    catch (Exception ex)
                    {
                        WriteLog(EventLogEntryType.Error,
                                 @"Receive - Exception - Länge der nächsen Nachricht lesen" + Environment.NewLine +
                                 ex.Message + Environment.NewLine + @"Type: " + ex.GetType().Name, 0, 7999);
                        ResetIncallClient(@"Receive - Exception");
                    }

                }
            }
            catch (ThreadAbortException)
            {
                // An abort of this thread, or a failure from either read that escaped the inner
                // handlers, resets the incall clients of the current line. No further Receive is
                // started, so the connection is no longer read.
                ResetIncallClient(@"Receive - ThreadAbortException");
            }
            catch (SocketException sexc)
            {
                WriteLog(EventLogEntryType.Warning, @"Receive - SocketException" + Environment.NewLine +
                                                  sexc.Message + Environment.NewLine + @"ErrorCode: " + sexc.ErrorCode);
                ResetIncallClient(@"Receive - SocketException");
            }
            catch (ObjectDisposedException exa)
            {
                WriteLog(EventLogEntryType.Warning, @"Receive - ObjectDisposedException - " + exa.Message);
                ResetIncallClient("Receive - ObjectDisposedException");
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, @"Receive - Exception" + Environment.NewLine +
                        ex.Message + Environment.NewLine + @"Type: " + ex.GetType().Name);
                ResetIncallClient(@"Receive - Exception");
            }
        }

        /// <summary>
        /// TCP may deliver the bytes in parts, so the read goes on until the buffer is full or the
        /// peer has closed.
        /// </summary>
        static void ReceiveFull(Socket handler, byte[] buffer)
        {
            // read counts the bytes stored so far, and each call asks only for the part still
            // missing. Example: a 40-byte buffer filled by calls returning 25 and 15 ends with
            // read at 40. A call returning 0 means the peer closed. The loop then stops with the
            // rest of the buffer not written and returns without an error.
            int read = 0, count;
            do
            {
                count = handler.Receive(buffer, read, buffer.Length - read, SocketFlags.None);
                read += count;
            } while (count > 0 && read < buffer.Length);
        }

        /// <summary>
        /// Answers an incall test from a client. CheckIncallConnection decides first whether to go
        /// on, and a Tapiline error it reports is acknowledged as tapilineerror. With a Linenames
        /// list, the replies for all lines are gathered into one acknowledgement; with only
        /// Linename, the line is answered directly. With neither, a log entry is written and no
        /// reply is sent. Acks go out only while the handler reports Connected.
        /// </summary>
        void ProcessIncallTestExt(TapiAction tapiActionObject, Socket handler)
        {
            try
            {
                string tapilineError;
                if (!CheckIncallConnection(handler, true, out tapilineError))
                    return;

                if (!string.IsNullOrEmpty(tapilineError))
                {
                    tapiActionObject.Type = TapiActionType.tapilineerror;
                    tapiActionObject.AckMsg = tapilineError;
                    if (handler != null && handler.Connected)
                        AckTapiAction(tapiActionObject, handler);
                    return;
                }
                
                // In the multi-line case, Type is overwritten per line, so the last line that sets
                // it decides the type of the single ack while AckMsg lists every line. Example:
                // line A unlicensed, then line B licensed, gives Type incalltestack with both
                // lines' texts, and Command stays "reconnect" from A. A connector line with no
                // client of this TapiUser adds no text and leaves Type as it was.
                if (Linenames != null && Linenames.Count > 0)
                {
                    var value = new StringBuilder();
                    foreach (var linename in Linenames)
                    {
                        if (!_userServer.Daten.IsConnectorLine(linename))
                        {
                            WriteLog(EventLogEntryType.Information,
                                     @"ProcessIncallTestExt - Die Tapiline " + linename + " wurde nicht vom TapiConnector angemeldet.", 4);
                            value.AppendLine("Tapiline " + linename + " wurde vom TapiConnector nicht angemeldet.");
                            tapiActionObject.Type = TapiActionType.tapilineerror;
                        }
                        else
                        {
                            WriteLog(EventLogEntryType.Information,
                                     @"ProcessIncallTestExt - Die Tapiline " + linename + " wurde vom TapiConnector angemeldet.", 4);
                            LineDaten lineinfo;
                            if (_userServer.Daten.GetLine(linename, out lineinfo))
                            {
                                // Only clients of this connection's TapiUser are looked at; other
                                // users on the same line are left alone.
                                for (int j = 0; j < lineinfo.Clients.Count; j++)
                                {
                                    if (lineinfo.Clients[j].UserID == TapiUser)
                                    {
                                        if (lineinfo.licensed)
                                        {
                                            tapiActionObject.Type = TapiActionType.incalltestack;
                                            value.AppendLine("Tapiline " + linename + " wurde angemeldet und lizensiert");
                                        }
                                        else
                                        {
                                            tapiActionObject.Type = TapiActionType.tapilineerror;
                                            tapiActionObject.Command = @"reconnect";
                                            value.AppendLine("Tapiline " + linename + " wurde nicht lizensiert");
                                            WriteLog(EventLogEntryType.Warning,
                                                     @"ProcessIncallTestExt - Die Tapiline " + linename +
                                                     " wurde nicht lizensiert", 4);
                                            // The unlicensed client's entry gets this handler as
                                            // its incall socket and is written back into Clients
                                            // before the whole line goes to
                                            // UpdateLineTapiInterface. ResetIncallClient later
                                            // probes that stored socket.
                                            ClientKey clientKey = lineinfo.Clients[j];
                                            clientKey.incallSocket = handler;
                                            lineinfo.Clients[j] = clientKey;
                                            _userServer.Daten.UpdateLineTapiInterface(linename, lineinfo, @"ProcessIncallTestExt - IncallSocket gespeichert");
                                        }
                                    }
                                }
                            }
                        }

                        
                    }
                    tapiActionObject.AckMsg = value.ToString();
                    if (handler != null && handler.Connected)
                        AckTapiAction(tapiActionObject, handler);
                }

                else if (!string.IsNullOrEmpty(Linename))
                {
                    // In the single-line case, each matching client of this TapiUser triggers its
                    // own ack, so two matching entries send two replies. A connector line without
                    // a matching client sends none.
                    if (!_userServer.Daten.IsConnectorLine(Linename))
                    {
                        WriteLog(EventLogEntryType.Information,
                         @"ProcessIncallTestExt - Die Tapiline " + tapiActionObject.CurrLinename + @" wurde nicht vom TapiConnector angemeldet. - ProcessIncallTestExt", 4);
                        tapiActionObject.Type = TapiActionType.tapilineerror;
                        tapiActionObject.AckMsg = "Tapiline " + Linename + " wurde vom TapiConnector nicht angemeldet.";
                        if (handler != null && handler.Connected)
                            AckTapiAction(tapiActionObject, handler);
                    }

                    else
                    {
                        WriteLog(EventLogEntryType.Information,
                                 @"ProcessIncallTestExt - Die Tapiline " + tapiActionObject.CurrLinename + @" wurde vom TapiConnector angemeldet.", 4);
                        LineDaten lineinfo;
                        if (_userServer.Daten.GetLine(Linename, out lineinfo))
                        {
                            for (int j = 0; j < lineinfo.Clients.Count; j++)
                            {
                                if (lineinfo.Clients[j].UserID == TapiUser)
                                {
                                    if (lineinfo.licensed)
                                    {
                                        tapiActionObject.Type = TapiActionType.incalltestack;
                                        if (handler != null && handler.Connected)
                                            AckTapiAction(tapiActionObject, handler);
                                    }
                                    else
                                    {
                                        tapiActionObject.Type = TapiActionType.tapilineerror;
                                        tapiActionObject.Command = "reconnect";
                                        tapiActionObject.AckMsg = "Tapiline " + lineinfo.Clients[j].Tapiline + " wurde nicht lizensiert";
                                        if (handler != null && handler.Connected)
                                            AckTapiAction(tapiActionObject, handler);
                                        WriteLog(EventLogEntryType.Warning,
                                                 @"ProcessIncallTestExt - Die Tapiline " + lineinfo.Clients[j].Tapiline + @" wurde nicht lizensiert" + Environment.NewLine +
                                                 @"Linename: " + Linename + @" - " + tapiActionObject.CurrLinename);
                                        // As in the list case, the handler is stored as the
                                        // client's incall socket, here after the reconnect ack has
                                        // been sent.
                                        ClientKey clientKey = lineinfo.Clients[j];
                                        clientKey.incallSocket = handler;
                                        lineinfo.Clients[j] = clientKey;
                                        _userServer.Daten.UpdateLineTapiInterface(Linename, lineinfo, @"ProcessIncallTestExt - IncallSocket gespeichert");
                                    }
                                }
                            }
                        }
                    }
                }

                else
                {
                    // No line is known, so nothing is acknowledged and the client gets no reply to
                    // its test.
                    WriteLog(EventLogEntryType.Information,
                         @"ProcessIncallTestExt - Es ist keine Tapiline vorhanden");
                }
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error,
                         @"ProcessIncallTestExt - Exception: " + ex.Message);
            }

        }
        #endregion

        /// <summary>
        /// Called when the connection stops being read. For each client of the current Linename, it
        /// either probes a connected incall socket by sending an incalltestack ack or, when there
        /// is no connected socket, resets incallClient to "web". When Linename is empty or the line
        /// is unknown, only the log entry is written. Exceptions are logged and not rethrown.
        /// </summary>
        void ResetIncallClient(string quelle)
        {
            WriteLog(EventLogEntryType.Information,
                     @"ResetIncallClient - Quelle: " + quelle, 5, 7666);
            try
            {
                if (!string.IsNullOrEmpty(Linename))
                {
                    WriteLog(EventLogEntryType.Information,
                             @"User_Connection - ResetIncallClient - incallClient von Tapiline " + Linename + @" zurücksetzen - Quelle: " + quelle);

                    // The lock on this connection keeps concurrent resets from this instance's
                    // threads from interleaving their read-modify-write of the line data.
                    lock (this)
                    {
                        LineDaten lineinfo;
                        // The ContainsKey check guards GetLine; if either check fails, the line is
                        // skipped without a log entry.
                        if (_userServer.Daten.TapiLines.ContainsKey(Linename))
                            if (_userServer.Daten.GetLine(Linename, out lineinfo))
                                for (int j = 0; j < lineinfo.Clients.Count; j++)
                                {
                                    // A successful probe leaves the client unchanged, whatever its
                                    // incallClient value.
                                    if (lineinfo.Clients[j].incallSocket != null && lineinfo.Clients[j].incallSocket.Connected)
                                    {
                                        try
                                        {
                                            var tapiActionObject = new TapiAction(_eventLogLogging)
                                                                {
                                                                    Type = TapiActionType.incalltestack
                                                                };
                                            AckTapiAction(tapiActionObject, lineinfo.Clients[j].incallSocket);
                                        }
                                        catch (Exception exb)
                                        {
                                            WriteLog(EventLogEntryType.Error,
                                                     @"ResetIncallClient - Testen des Sockets von Tapiline " + Linename +
                                                     @" ist fehlgeschlagen" + Environment.NewLine +
                                                     exb.Message + Environment.NewLine + @"ExceptionType: " + exb.GetType().Name, 0, 7699);
                                            // A failed send marks the socket dead. incallClient
                                            // falls back to "web" unless it is already "web" or
                                            // empty, and the socket is closed.
                                            string incallClient = lineinfo.Clients[j].incallClient;

                                            var ck = lineinfo.Clients[j];

                                            if (!string.IsNullOrEmpty(incallClient) && incallClient != "web")
                                            {
                                                ck.incallClient = "web";
                                                WriteLog(EventLogEntryType.Information,
                                                        @"ResetIncallClient - incallClient von Tapiline " + lineinfo.Clients[j].Name + " von " + incallClient + " auf web zurückgesetzt");
                                            }

                                            // Closed through a local variable because a list
                                            // element cannot be passed by ref. The value
                                            // CloseSocket leaves in it is stored back into the
                                            // entry.
                                            var sock = lineinfo.Clients[j].incallSocket;
                                            CloseSocket(ref sock, "ResetIncallClient - incallSocket");
                                            ck.incallSocket = sock;
                                            lineinfo.Clients[j] = ck;

                                            // Written back even when incallClient was already
                                            // "web", so the closed socket reaches the stored line
                                            // data.
                                            _userServer.Daten.UpdateLineTapiInterface(Linename, lineinfo,
                                                                                      @"ResetIncallClient - verbunden - Name der Tapiline: " +
                                                                                      lineinfo.Clients[j].Name);
                                        }
                                    }
                                    else
                                    {
                                        // With no live incall socket, only the incallClient value
                                        // is reset, and entries that are already "web" or empty
                                        // cause no update.
                                        string incallClient = lineinfo.Clients[j].incallClient;
                                        if (!string.IsNullOrEmpty(incallClient) && incallClient != "web")
                                        {
                                            var ck = lineinfo.Clients[j];
                                            ck.incallClient = "web";
                                            lineinfo.Clients[j] = ck;

                                            _userServer.Daten.UpdateLineTapiInterface(Linename, lineinfo,
                                                                                      @"ResetIncallClient - nicht verbunden - Name der Tapiline: " +
                                                                                      lineinfo.Clients[j].Name);
                                            WriteLog(EventLogEntryType.Information,
                                                    @"ResetIncallClient - incallClient von Tapiline " + lineinfo.Clients[j].Name + " von " + incallClient + " auf web zurückgesetzt", 3, 7670);
                                        }
                                    }
                                }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error,
                         @"ResetIncallClient" + Environment.NewLine +
                         ex.Message + Environment.NewLine + @"ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
        }
    }
}
