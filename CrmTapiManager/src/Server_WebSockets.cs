/*
 * Accepts TAPI web socket clients, reads each client's messages and hands every complete text
 * message to a new ConnectionWebSocket, which processes it against the shared TapiClientManager.
 * The constructor creates the TAPIWebSocket listener, subscribes
 * TapiWebSocket_NewClientAcceptedEvent to its new-client event and starts a ten-minute timer. Each
 * timer tick logs a snapshot of the lines, clients and calls held by the manager. Messages written
 * through WriteLog go to SysLog and also to the manager's diagnostic and event-trigger outputs.
 * Close stops the timer and shuts down registered connection threads, while CloseTest asks the
 * listener itself to close.
 */
using Torvarix.SysTools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Timers;

namespace CrmTapiManager
{
	public class UserStateObject
	{
		public Socket Worksocket;
		public byte[] Buffer;

		public UserStateObject()
		{
			Worksocket = null;
			Buffer = null;
		}
	}

	public class Server_WebSockets
	{
		/// <summary>
		/// Keeps a worker thread together with the connection it serves, so Close can close the
		/// connection before aborting the thread.
		/// </summary>
		private struct ConnectionWebSocketThread
		{
			public Thread thread;
			public ConnectionWebSocket webSocketConnection;

			public ConnectionWebSocketThread(Thread t, ConnectionWebSocket wsc)
			{
				thread = t;
				webSocketConnection = wsc;
			}
		}

		private object _eventLogLogging;
		/// <summary>
		/// Size in bytes of each receive chunk; a longer message is assembled from several
		/// ReceiveAsync calls.
		/// </summary>
		private const int bufferSize = 16384;
		private SysLog tapiLog;
		public TapiClientManager Daten;
		/// <summary>
		/// Walked by Close, which closes each entry's connection and then aborts its thread.
		/// </summary>
		private List<ConnectionWebSocketThread> _tapiConnectionWebSocketThreadList = new List<ConnectionWebSocketThread>();
		private System.Timers.Timer _threadTimer;
		private Guid TapiUser;
		public List<string> Linenames;
		public Version IncallVersion;
		public string Linename;

		/// <summary>
		/// Set only after the listener was created without error and the timer started, so
		/// CloseTest does nothing when construction failed.
		/// </summary>
		private TAPIWebSocket tapiWebSocketTest;
		public int _tapiWebSocketPort;
		public string _certificateThumbprint;
		public string SocketArt = string.Empty;
		public string SocketStatus = string.Empty;

		/// <summary>
		/// error is true when the listener reports an error or anything here throws, and false only
		/// once the handler is attached and the timer runs.
		/// </summary>
		public Server_WebSockets(TapiClientManager daten, int tapiWebSocketPort, string certificateThumbprint, object eventLogLogging, out bool error)
		{
			_eventLogLogging = eventLogLogging;
			_tapiWebSocketPort = tapiWebSocketPort;
			_certificateThumbprint = certificateThumbprint;
			tapiLog = new Torvarix.SysTools.SysLog(_eventLogLogging, "CRM Tapi Interface", "CRM Tapi Manager");

			Daten = daten;
			if (Daten != null && Daten.TapiLines != null)
			{
				WriteLog(EventLogEntryType.Information,
					"Server_WebSockets - Anzahl der Tapilines: " + Daten.TapiLines.Count.ToString()
				);
			}

			try
			{
				TAPIWebSocket tapiWebSocketServer = new TAPIWebSocket(tapiWebSocketPort, certificateThumbprint, _eventLogLogging, out error);
					
				// On a listener error, return at once: no handler is attached, no timer starts and
				// tapiWebSocketTest stays null.
				if(error)
				{
					return;
				}
				tapiWebSocketServer.NewClientAcceptedEvent += new TAPIWebSocket.NewClientAcceptedEventHandler(TapiWebSocket_NewClientAcceptedEvent);
				error = false;

				#region thread timer
				_threadTimer = new System.Timers.Timer();
				_threadTimer.Elapsed += new ElapsedEventHandler(threadTimerElapsed);
				// 600000 ms is ten minutes between snapshots; the timer repeats because AutoReset
				// keeps its default.
				_threadTimer.Interval = 600000d;

				if (!_threadTimer.Enabled)
				{
					_threadTimer.Enabled = true;
				}
				_threadTimer.Start();
				WriteLog(EventLogEntryType.Information, "ShowAllWebSocketConnections - Timer gestartet");
				#endregion

				tapiWebSocketTest = tapiWebSocketServer;
			}
			catch (Exception ex)
			{
				WriteLog(EventLogEntryType.Error, "Server_WebSockets - Start WebSocket initialisieren Exception - " +
					ex.Message + " - ExceptionType: " + ex.GetType().Name);
                error = true;
			}
		}

		/// <summary>
		/// Serves one client for the life of its socket, one message per pass of the outer loop.
		/// Handling ends on a Close frame, on a non-text message, on a failed or throwing action,
		/// or when the socket leaves the Open state. functionStatus is rewritten before each step,
		/// so the catch and finally logs show the last step reached.
		/// </summary>
		private async void TapiWebSocket_NewClientAcceptedEvent(TAPIWebSocket sender, NewClientAcceptedEventArgs args)
		{
			string functionStatus = "Start - ThreadState: " + Thread.CurrentThread.ThreadState.ToString();
			StringBuilder sb_NewClientAcceptedEvent = new StringBuilder();
			try
			{
				functionStatus = "try start - ThreadState: " + Thread.CurrentThread.ThreadState.ToString();
				#region Wenn args.ClientSocket nicht vorhanden, return
				if (args.ClientSocket == null)
				{
					tapiLog.Log(EventLogEntryType.Information,
						"NewClientAcceptedEvent - ClientSocket ist null -> return",9990, 2);
					return;
				}
				if (args.ClientSocket != null &&
					args.ClientSocket.State == WebSocketState.Aborted)
				{
					tapiLog.Log(EventLogEntryType.Information,
						"NewClientAcceptedEvent - ClientSocket Status ist Aborted -> return", 9990, 2);
					return;
				}
				#endregion

				functionStatus = "#1 - ThreadState: " + Thread.CurrentThread.ThreadState.ToString();
				sb_NewClientAcceptedEvent.AppendLine("NewClientAcceptedEvent - ClientSocket.State: " + args.ClientSocket.State.ToString() +
					" - WebSocket.HashCode: " + args.ClientSocket.GetHashCode().ToString());

				functionStatus = "#2 - ThreadState: " + Thread.CurrentThread.ThreadState.ToString();
				WebSocketReceiveResult response = null;

				// sb_receivingData collects the trace of one message and is logged only after that
				// message has been handled.
				while (args.ClientSocket.State == WebSocketState.Open)
				{
					StringBuilder sb_receivingData = new StringBuilder(); ;
					functionStatus = "WebSocketState:Open - ThreadState: " + Thread.CurrentThread.ThreadState.ToString();

					using (var ms = new MemoryStream())
					{
						functionStatus = "Using start MemoryStream - ThreadState: " + Thread.CurrentThread.ThreadState.ToString();
						// Chunks are appended to ms until EndOfMessage; for example, a 40000-byte
						// text message takes at least three receives (16384 + 16384 + 7232 bytes).
						var temporaryBuffer = new byte[bufferSize];
						#region
						sb_receivingData.AppendLine("NewClientAcceptedEvent - Receiving Data ...");
						do
						{
							functionStatus = "vor ReceiveAsync - ThreadState: " + Thread.CurrentThread.ThreadState.ToString() +
								" - WebSocketState: " + args.ClientSocket.State.ToString();

							if (args.ClientSocket.State == WebSocketState.Open)
							{
								response = await args.ClientSocket.ReceiveAsync(new ArraySegment<byte>(temporaryBuffer), CancellationToken.None);

								functionStatus = "nach ReceiveAsync - ThreadState: " + Thread.CurrentThread.ThreadState.ToString();
								sb_receivingData.AppendLine("NewClientAcceptedEvent - ReceivedMessageType: " + response.MessageType.ToString());

								// Every text chunk replaces the client's idle timer with a fresh
								// one-shot timer of 300000 ms (five minutes), so it fires only
								// after five minutes without text. The old timer is stopped and
								// disposed first, so it cannot fire as well.
								if (response.MessageType == WebSocketMessageType.Text)
								{
									//falls vorhanden Websocket Clienttimer stoppen lösschen und neu setzen
									if (args.clientTimer != null)
									{
										args.clientTimer.Stop();
                                        args.clientTimer.Close();
										args.clientTimer.Dispose();
										sb_receivingData.AppendLine("NewClientAcceptedEvent - vorhandenen Timer gestoppt");
									}
									args.clientTimer = new System.Timers.Timer(300000);
									args.clientTimer.AutoReset = false;
									args.clientTimer.Elapsed += args.ClientTimer_Elapsed;
                                    args._lastReceive = DateTime.Now;
									args.clientTimer.Start();

									sb_receivingData.AppendLine("NewClientAcceptedEvent - Timer neu gestartet - _lastReceive neu gesetzt");
								}
								// Only response.Count bytes of the buffer are valid, so only these
								// are copied.
								ms.Write(temporaryBuffer, 0, response.Count);
							}
						} while (args.ClientSocket.State == WebSocketState.Open && !response.EndOfMessage);

						// Rewind first, because writing left the position at the end; StreamReader
						// decodes the bytes as UTF-8 by default.
						ms.Position = 0;
						using (var sr = new StreamReader(ms))
						{
							var text = sr.ReadToEnd();

							functionStatus = "vor evtl. Schliessen - ThreadState: " + Thread.CurrentThread.ThreadState.ToString();

							// For a Close frame, stop the idle timer and, if the socket still
							// allows it, send one last text message and finish the close handshake
							// with the client's own status and description. Every path through
							// this block leaves the outer while loop.
							if (response.MessageType == WebSocketMessageType.Close)
							{
								#region
								sb_NewClientAcceptedEvent.AppendLine("NewClientAcceptedEvent - response.MessageType: Close - RemoteEndPoint: " + args.EndPoint?.ToString() +
									" - ConnectionStartTime: " + args.ConnectonStartTime.ToLocalTime().ToString() +
									" - CloseStatus: " + response.CloseStatus.Value.ToString() +
									" - CloseStatusDescription: " + response.CloseStatusDescription);

								if (args.clientTimer != null)
								{
									args.clientTimer.Stop();
                                    args.clientTimer.Close();
									args.clientTimer.Dispose();
									sb_NewClientAcceptedEvent.AppendLine("NewClientAcceptedEvent - vorhandenen Timer gestoppt - RemoteEndPoint: " + args.EndPoint?.ToString() +
										 " - WebSocket-Status: " + args.ClientSocket.State.ToString());
								}
								if (args.ClientSocket.State == WebSocketState.CloseReceived ||
									args.ClientSocket.State == WebSocketState.Open)
								{
									try
									{
										var buffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes("last send before close"));
										await args.ClientSocket.SendAsync(buffer, WebSocketMessageType.Text, true, CancellationToken.None);

										sb_NewClientAcceptedEvent.AppendLine("NewClientAcceptedEvent - 'last send before close' gesendet - RemoteEndPoint: " + args.EndPoint?.ToString());
										await args.ClientSocket.CloseAsync(response.CloseStatus.Value, response.CloseStatusDescription, CancellationToken.None);
										sb_NewClientAcceptedEvent.AppendLine("NewClientAcceptedEvent - Verbindung wurde geschlossen - RemoteEndPoint: " + args.EndPoint?.ToString());
                                        break;
									}
									catch (Exception ex)
									{
										tapiLog.Log(EventLogEntryType.Error, "NewClientAcceptedEvent - Exception - 'last send before close and close' " +
											ex.Message + " - ExceptionType: " + ex.GetType().Name);
                                        break;
									}
								}
								#endregion
                                break;
							}

							functionStatus = "nach evtl. Schliessen - ThreadState: " + Thread.CurrentThread.ThreadState.ToString();

							// Any other non-text message, such as binary, is not processed and
							// ends the loop for this client.
							if (response.MessageType != WebSocketMessageType.Text)
							{
								#region
								tapiLog.Log(EventLogEntryType.Information,
									"NewClientAcceptedEvent - response.MessageType ungleich 'Text' " + Environment.NewLine +
									"ReceivedMessageType: " + response.MessageType.ToString(), 9990, 3);
								break;
								#endregion
							}

							sb_receivingData.AppendLine("NewClientAcceptedEvent - Received: " + text + Environment.NewLine + " - WebSocket.HashCode: " + args.ClientSocket.GetHashCode().ToString());

							// A new ConnectionWebSocket is made for every text message, and it
							// gets the shared TapiClientManager when one exists.
							ConnectionWebSocket wsc;
							if (Daten != null)
							{
								if (Daten.TapiLines != null)
								{
									tapiLog.Log(EventLogEntryType.Information,
										"NewClientAcceptedEvent - Anzahl der Tapilines: " + Daten.TapiLines.Count.ToString(), 9020, 5);
								}
								wsc = new ConnectionWebSocket(Daten, _eventLogLogging);
								tapiLog.Log(EventLogEntryType.Information,
									"NewClientAcceptedEvent - ConnectionWebSocket mit Daten erstellt", 9020, 5);
							}
							else
							{
								wsc = new ConnectionWebSocket(_eventLogLogging);
								tapiLog.Log(EventLogEntryType.Information,
									"NewClientAcceptedEvent - ConnectionWebSocket ohne Daten erstellt", 9020, 5);
							}

							functionStatus = "vor ProcessWSTapiAction - ThreadState: " + Thread.CurrentThread.ThreadState.ToString();
							try
							{
								if (args.ClientSocket != null)
								{
									// A false result aborts the socket and ends the loop, and so
									// does an exception from the action.
									if (!await wsc.ProcessWSTapiAction(args.ClientSocket, text))
									{
										tapiLog.Log(EventLogEntryType.Information,
											"NewClientAcceptedEvent - nach ProcessWSTapiAction - WebSocket.Abort - RemoteEndPoint: " + args.EndPoint?.ToString(), 9099, 3);
										args.ClientSocket.Abort();
										break;
									}
								}
								functionStatus = "Using ende MemoryStream - ThreadState: " + Thread.CurrentThread.ThreadState.ToString();
							}
							catch (Exception ex)
							{
								tapiLog.Log(EventLogEntryType.Information,
									"NewClientAcceptedEvent - Exception - ProcessWSTapiAction - " + ex.Message + " - ExceptionType: " + ex.GetType().Name, 9999, 3);
								args.ClientSocket.Abort();
								break;
							}
							// Reached only by messages that were passed on; every break above
							// skips this log entry.
							tapiLog.Log(EventLogEntryType.Information, sb_receivingData.ToString(), 9020, 4);
						}
						#endregion
					}
				}
				functionStatus = "try ende - ThreadState: " + Thread.CurrentThread.ThreadState.ToString();
				sb_NewClientAcceptedEvent.AppendLine("NewClientAcceptedEvent - Ende - WebSocket.State: " + args.ClientSocket.State.ToString());
			}
			catch (WebSocketException wExc)
			{
				// Socket failures are logged as warnings with the error code and the last
				// functionStatus, adding the inner exception when there is one.
				if (wExc.InnerException != null)
				{
					tapiLog.Log(EventLogEntryType.Warning,
						"NewClientAcceptedEvent - WebSocketException - " + wExc.Message +
						Environment.NewLine + "InnerException: " + wExc.InnerException.Message + " - InnerExceptionType: " + wExc.InnerException.GetType().Name +
						Environment.NewLine + "ErrorCode: " + wExc.ErrorCode.ToString() +
						Environment.NewLine + "FunktionStatus: " + functionStatus, 9999, 0);
				}
				else
				{
					tapiLog.Log(EventLogEntryType.Warning,
						"NewClientAcceptedEvent - WebSocketException - " + wExc.Message +
						Environment.NewLine + "ErrorCode: " + wExc.ErrorCode.ToString() +
						Environment.NewLine + "FunktionStatus: " + functionStatus, 9999, 0);
				}
			}
			catch (Exception ex)
			{
				// Any other exception is logged as an error; neither catch rethrows, so nothing
				// escapes this async void handler.
				if (ex.InnerException != null)
				{
					tapiLog.Log(EventLogEntryType.Error,
						"NewClientAcceptedEvent - " + ex.Message + " - ExceptionType: " + ex.GetType().Name +
						Environment.NewLine + "InnerException: " + ex.InnerException.Message +
						Environment.NewLine + "FunktionStatus: " + functionStatus, 9999, 0);
				}
				else
				{
					tapiLog.Log(EventLogEntryType.Error,
						"NewClientAcceptedEvent - " + ex.Message + " - ExceptionType: " + ex.GetType().Name +
						Environment.NewLine + "FunktionStatus: " + functionStatus, 9999, 0);
				}
			}
			finally
			{
				// The null-conditional accesses keep finally from throwing. The summary is logged
				// after this block, which the early returns for a null or aborted socket skip.
				sb_NewClientAcceptedEvent.AppendLine("NewClientAcceptedEvent - Finally - WebSocket.State: " + args.ClientSocket?.State.ToString() +
					" - WebSocket.HashCode: " + args.ClientSocket?.GetHashCode().ToString() +
					" - RemoteEndPoint: " + args.EndPoint?.ToString() +
					" - ConnectionStartTime: " + args.ConnectonStartTime.ToLocalTime().ToString() +
					" - FunktionStatus: " + functionStatus);
			}
			tapiLog.Log(EventLogEntryType.Information, sb_NewClientAcceptedEvent.ToString(), 9020, 3);
		}

		/// <summary>
		/// Sends a non-empty message to the event log and, when a manager is set, to its diagnostic
		/// output and to its log event trigger under the category general. A null or empty message
		/// writes nothing, and a failure while writing is caught and logged as FailureAudit.
		/// </summary>
		private void WriteLog(EventLogEntryType type, string msg)
		{
			try
			{
				if (!string.IsNullOrEmpty(msg) && 0 < msg.Length)
				{
					StringBuilder sb = new StringBuilder();
					sb.Append(msg);

					if (null != tapiLog)
					{
						tapiLog.Log(type, sb.ToString());
					}
					if (Daten != null)
					{
						Daten.WriteDiagnoseMessage(msg);
						Daten.WriteLogEventTrigger(msg, string.Empty, "general");
					}
				}
			}
			catch (Exception ex)
			{
				if (null != tapiLog)
				{
					tapiLog.Log(EventLogEntryType.FailureAudit, "WriteLog - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
				}
			}
		}

		/// <summary>
		/// Same as the overload above, except that level is passed on to the SysLog call.
		/// </summary>
		private void WriteLog(EventLogEntryType type, string msg, int level)
		{
			try
			{
				if (!string.IsNullOrEmpty(msg) && 0 < msg.Length)
				{
					StringBuilder sb = new StringBuilder();
					sb.Append(msg);

					if (null != tapiLog)
					{
						tapiLog.Log(type, sb.ToString(),0,level);
					}
					if (Daten != null)
					{
						Daten.WriteDiagnoseMessage(msg);
						Daten.WriteLogEventTrigger(msg, string.Empty, "general");
					}
				}
			}
			catch (Exception ex)
			{
				if (null != tapiLog)
				{
					tapiLog.Log(EventLogEntryType.FailureAudit, "WriteLog - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
				}
			}
		}

		public struct ProcessWSTapiActionInfo
		{
			public WebSocket handler;
			public string receiveStr;
		}

		/// <summary>
		/// Raised on a thread-pool thread every ten minutes while the timer is enabled.
		/// </summary>
		private void threadTimerElapsed(object sender, ElapsedEventArgs e)
		{
			ShowAllWebSocketConnections();
		}

		private void ShowAllWebSocketConnections()
		{
			if (Daten != null)
			{
				if (Daten.TapiLines != null && Daten.TapiLines.Count > 0)
				{
					StringBuilder sbTapiLines = new StringBuilder();
					foreach (KeyValuePair<string, LineDaten> kvp in Daten.TapiLines)
					{
						StringBuilder sb = new StringBuilder();
						try
						{
							if (kvp.Value.Clients.Count > 0)
							{
								foreach (ClientKey ck in kvp.Value.Clients)
								{
									// The line name is appended once for each client with an
									// unclosed web socket or a plain socket, so a line with two
									// such clients shows it twice.
									if ((ck.incallWebSocket != null && ck.incallWebSocket.State != WebSocketState.Closed) || ck.incallSocket != null)
									{
										sb.Append("Linename: " + kvp.Key);
									}
									if (ck.incallWebSocket != null && ck.incallWebSocket.State != WebSocketState.Closed)
									{
										sb.Append(" - TapiWebClient-State: " + ck.incallWebSocket.State.ToString());
									}
									if (ck.incallSocket != null)
									{
										sb.Append(" - TapiNotifierOrOutlookClient-Connected: " + ck.incallSocket.Connected.ToString());
									}
								}
							}
							// If no client wrote the line name, the calls still need it as a
							// header.
							if (kvp.Value.Calls.Count > 0)
							{
								if (string.IsNullOrEmpty(sb.ToString()))
								{
									sb.Append("Linename: " + kvp.Key);
								}
								sb.Append(" - Calls-Count: " + kvp.Value.Calls.Count.ToString());

								foreach (KeyValuePair<string, TapiCall> kvp1 in kvp.Value.Calls)
								{
									if (kvp1.Value.PhoneCallWebSocket != null)
									{
										sb.Append(" - CallIdentity: " + kvp1.Key + " - LineStatus: " + kvp1.Value.linestatus + " - PhoneCallWebSocket.State: " + kvp1.Value.PhoneCallWebSocket.State.ToString());
									}
									else
									{
										sb.Append(" - CallIdentity: " + kvp1.Key + " - LineStatus: " + kvp1.Value.linestatus);
									}
								}
							}
						}
						catch (Exception sbExc)
						{
							// A failure on one line is logged along with the text gathered for
							// earlier lines. Whatever this line had gathered is still appended
							// below, and the loop goes on with the next line.
							WriteLog(EventLogEntryType.Error, "ShowAllPhonecallWebSocket - Exception - foreach kvp - " + sbExc.Message + " - ExceptionType: " + sbExc.GetType().Name + Environment.NewLine + sbTapiLines);
						}
						if (!string.IsNullOrEmpty(sb.ToString()))
						{
							sbTapiLines.AppendLine(sb.ToString());
						}
					}
					if (!string.IsNullOrEmpty(sbTapiLines.ToString()))
					{
						// Trim drops leading and trailing newline characters, so the entry does
						// not end in a blank line.
						WriteLog(EventLogEntryType.Information, "ShowAllWebSocketConnections:" + 
							Environment.NewLine + sbTapiLines.ToString().Trim(Environment.NewLine.ToCharArray()));
					}
				}
				else
				{
					WriteLog(EventLogEntryType.Warning, "ShowAllSockets - Es haben sich keine TAPI-Benutzer angemeldet");
				}
			}
			else
			{
				WriteLog(EventLogEntryType.Warning, "ShowAllPhonecallWebSocket - Es stehen keine Daten von angemeldeten TAPI-Benutzern zur Verfügung");
			}
		}

		/// <summary>
		/// Asks the listener to close only when it exists, a port is set and a certificate
		/// thumbprint is given.
		/// </summary>
		public void CloseTest()
		{
			if (tapiWebSocketTest != null && _tapiWebSocketPort != 0 && !string.IsNullOrEmpty(_certificateThumbprint))
			{
				tapiWebSocketTest.CloseWebSocket(_tapiWebSocketPort, _certificateThumbprint, _eventLogLogging);
			}
		}

		/// <summary>
		/// Stops the snapshot timer first so no new snapshot starts, then closes each registered
		/// connection before aborting its thread. A thread abort that throws is logged and the loop
		/// goes on; any other exception ends Close and is logged.
		/// </summary>
		public void Close()
		{
			try
			{
				if (_threadTimer != null)
				{
					_threadTimer.Stop();
					WriteLog(EventLogEntryType.Information, "Server_WebSockets - Close: Timer gestoppt");
				}

				//alle threads zum schliessen markieren
				WriteLog(EventLogEntryType.Information,
					"Server_WebSockets - Close" + Environment.NewLine +
					"Anzahl der WebSocket-Threads: " + _tapiConnectionWebSocketThreadList.Count.ToString());

				lock (this)
				{
					for (int i = 0; i < _tapiConnectionWebSocketThreadList.Count; ++i)
					{
						ConnectionWebSocketThread lt = _tapiConnectionWebSocketThreadList[i];
						if (lt.webSocketConnection != null)
						{
							lt.webSocketConnection.Close();
							WriteLog(EventLogEntryType.Information, "webSocketConnection - Close");
						}
						//kill thread if it's still running
						try
						{
							lt.thread.Abort();
							WriteLog(EventLogEntryType.Information, "Server_WebSocket - Thread beendet");
						}
						catch (Exception tabex)
						{
							WriteLog(EventLogEntryType.Error, "Server_WebSocket - Thread beenden" +
								Environment.NewLine + tabex.Message + Environment.NewLine + "ExceptionType: " + tabex.GetType().Name);
						}
					}
				}
			}
			catch (Exception ex)
			{
				WriteLog(EventLogEntryType.Error, "Server_WebSocket - Close - " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
			}
		}
	}
}
