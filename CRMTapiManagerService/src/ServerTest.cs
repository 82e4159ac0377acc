/*
 * Watches a TCP listener from the client side. It keeps a test socket to the manager's user port,
 * sends an inittest message, and once that is acknowledged sends a listenertest on every tick of a
 * timer. Every received acknowledgement refreshes a shared timestamp. A second, control timer
 * checks how old that timestamp is and, when it is too old, asks TapiClientManager to restart its
 * listener. Both timers re-read the interval from the registry on each tick. Incoming messages are
 * framed as a 2-byte length followed by the body, and _receiveLen tracks which of the two parts
 * the receive loop is waiting for.
 */
namespace CRMTapiManagerService
{
	using System;
	using System.Diagnostics;
	using System.Net.Sockets;
	using System.Reflection;
	using System.Threading;
	using System.Timers;
	using global::CrmTapiManager;
	using Torvarix.SysTools;
	using Timer = System.Timers.Timer;

	public class ServerTest
	{
		/// <summary>
		/// Fires 10 s earlier than _timer and checks the age of _tListenertest; it is started in
		/// Start and after an inittestack.
		/// </summary>
		private readonly Timer _controlTimer = new System.Timers.Timer();
		/// <summary>
		/// Drives SendListenerTest; it is started only after an inittestack arrives.
		/// </summary>
		private readonly Timer _timer = new System.Timers.Timer();
		private object _eventLogLogging;
		public Socket TapiTestSocket;
		public Socket PolicyTestSocket;
		/// <summary>
		/// Args of the receive that is running; ReceiveMsg disposes them and replaces them for each
		/// new message.
		/// </summary>
		private SocketAsyncEventArgs _initArgs;
		private SocketAsyncEventArgs _policyArgs;

		private SysLog _tapiLog;

		/// <summary>
		/// True while the 2-byte length prefix is expected, false while the body is expected; all
		/// receive callbacks share it.
		/// </summary>
		private bool _receiveLen;
		/// <summary>
		/// Time of the last inittestack or listenertestack, or of construction or Start;
		/// ControlTimerElapsed measures its age.
		/// </summary>
		private DateTime _tListenertest;
		/// <summary>
		/// Retries left after receives that return zero bytes; any data resets it to 10.
		/// </summary>
		private int _testreceiverepeat = 10;
		private int _testpolicyserverrepeat = 10;
		/// <summary>
		/// Interval last applied to the timers, compared on each tick with the registry value; if
		/// the registry holds 30, the first tick resets both periods to 30000 and 20000 ms.
		/// </summary>
		private int _listenertestintervall = 60; // sec
		private TapiClientManager _daten;
		private object _globalConfigParams;
		private CrmTapiManager  _tapiManager;
		/// <summary>
		/// Set by CloseServerTest so that a zero-byte receive no longer re-arms the receive loop.
		/// </summary>
		private bool _stop;
		public bool WebSocketVersion;

		public ServerTest(CrmTapiManager tapiManager, object eventLogLogging)
		{
			// Assembly version 8.1 selects WebSocketVersion, which skips creating
			// PolicyTestSocket.
			if (Assembly.GetExecutingAssembly().GetName().Version.Major == 8 &&
			    Assembly.GetExecutingAssembly().GetName().Version.Minor == 1)
			{
				WebSocketVersion = true;
			}
			else
			{
				WebSocketVersion = false;
			}

			_tapiManager = tapiManager;
			_eventLogLogging = eventLogLogging;
			_tapiLog = new SysLog(_eventLogLogging , "CRM Tapi Interface" , "CRM Tapi Monitoring");

			WriteTestLog(EventLogEntryType.Information , "ServerTest gestartet" + Environment.NewLine);

			// Start replaces this socket with a freshly connected one.
			TapiTestSocket = new Socket(AddressFamily.InterNetwork , SocketType.Stream , ProtocolType.Tcp);
			if (WebSocketVersion == false)
				PolicyTestSocket = new Socket(AddressFamily.InterNetwork , SocketType.Stream , ProtocolType.Tcp);

			// With ListenerTestIntervall 60 the test timer runs every 60000 ms and the control
			// timer every 50000 ms; both stay off until Start or an acknowledgement.
			_timer.Interval = _tapiManager.ListenerTestIntervall * 1000;
			_timer.Enabled = false;
			_timer.Elapsed += TimerElapsed;
			_controlTimer.Interval = (_tapiManager.ListenerTestIntervall - 10) * 1000;
			_controlTimer.Enabled = false;
			_controlTimer.Elapsed += ControlTimerElapsed;

			WriteTestLog(EventLogEntryType.Information , "ServerTest - controlTimer initialisiert" + Environment.NewLine);

			_tListenertest = DateTime.Now;
			WriteTestLog(EventLogEntryType.Information , "t_listenertest auf aktuelle Zeit gesetzt" + Environment.NewLine);

			_stop = false;
		}

		/// <summary>
		/// Stops both timers and sets _stop; the test socket itself is left as it is.
		/// </summary>
		public void CloseServerTest()
		{
			TestControlTimerStop();
			TestSocketTimerStop();
			_stop = true;
		}

		/// <summary>
		/// Only informational tracing is gated by ListenerTestLog; error paths call _tapiLog.Log
		/// directly, so they are logged regardless.
		/// </summary>
		private void WriteTestLog(EventLogEntryType type , string msg)
		{
			if (_tapiManager.ListenerTestLog && _tapiLog != null)
			{
				_tapiLog.Log(type , msg);
			}
		}

		private void ControlTimerElapsed(object sender , ElapsedEventArgs e)
		{
			TimeSpan ts = DateTime.Now.Subtract(_tListenertest);
			// With an interval of 60 the listener is restarted once no acknowledgement has arrived
			// for more than 70 s, that is, after roughly one round has gone unanswered.
			if (ts.TotalSeconds > _tapiManager.ListenerTestIntervall + 10)
			{
				WriteTestLog(EventLogEntryType.Warning , "ServerTest - socket_Listener_Thread muss neu gestartet werden" + Environment.NewLine + "Zeitdifferenz: " + ts.TotalSeconds + Environment.NewLine);
				// Both timers stay off after a restart; Start switches the control timer on again and
				// the next inittest acknowledgement in InitArgsCompleted switches on both.
				TestControlTimerStop();
				Thread.Sleep(1000);
				TestSocketTimerStop();
				try
				{
					_daten.NewInitUserSocketAct();
					WriteTestLog(EventLogEntryType.Warning , "socket_Listener_Thread wurde neu gestartet" + Environment.NewLine);
				}
				catch (Exception exception)
				{
					_tapiLog.Log(EventLogEntryType.Error , "ServerTest - controlTimer - Daten.NewInitUserSocketAct" + Environment.NewLine + exception.Message + Environment.NewLine + "ExceptionType: " + exception.GetType().Name + Environment.NewLine);
				}
			}

			// Refreshes ListenerTestIntervall so that the comparison below can pick up a changed
			// registry value.
			_tapiManager.ReadRegistrySocketTestValue();

			// When the interval changed, both timers are restarted with the new periods, keeping
			// the control timer 10 s shorter.
			if (_listenertestintervall != _tapiManager.ListenerTestIntervall)
			{
				_listenertestintervall = _tapiManager.ListenerTestIntervall;
				_timer.Stop();
				_timer.Interval = _tapiManager.ListenerTestIntervall * 1000;
				_timer.Start();
				_controlTimer.Stop();
				_controlTimer.Interval = (_tapiManager.ListenerTestIntervall - 10) * 1000;
				_controlTimer.Start();
			}
		}

		/// <summary>
		/// Each tick sends one listenertest; the reply is handled by the receive loop and not here,
		/// and exceptions are logged so the timer keeps running.
		/// </summary>
		private void TimerElapsed(object sender , ElapsedEventArgs e)
		{
			try
			{
				WriteTestLog(EventLogEntryType.Information , "---------------------------------------------------------" + Environment.NewLine + "ServerTest - Test ausloesen");
				SendListenerTest();
			}
			catch (Exception exception)
			{
				_tapiLog.Log(EventLogEntryType.Error , "ServerTest - TimerElapsed" + Environment.NewLine + exception.Message + Environment.NewLine + "ExceptionType: " + exception.GetType().Name + Environment.NewLine);
			}

			_tapiManager.ReadRegistrySocketTestValue();

			if (_listenertestintervall != _tapiManager.ListenerTestIntervall)
			{
				_listenertestintervall = _tapiManager.ListenerTestIntervall;
				_timer.Stop();
				_timer.Interval = _tapiManager.ListenerTestIntervall * 1000;
				_timer.Start();
				_controlTimer.Stop();
				_controlTimer.Interval = (_tapiManager.ListenerTestIntervall - 10) * 1000;
				_controlTimer.Start();
			}
		}

		/// <summary>
		/// configParams must be a ConfigParams, because the cast throws otherwise; its Daten is
		/// kept for the listener restart in ControlTimerElapsed.
		/// </summary>
		public void Start(object configParams)
		{
			_globalConfigParams = configParams;
			ConfigParams cp = (ConfigParams)configParams;
			_daten = cp.Daten;

			WriteTestLog(EventLogEntryType.Information, "ServerTest - Testsocket aufbauen: " + Environment.NewLine + "Servername: " + cp.ManagerHostName + Environment.NewLine + "Port: " + cp.UserPort + Environment.NewLine);

			// Resetting the timestamp keeps the control timer from seeing an age left over from an
			// earlier connection.
			_tListenertest = DateTime.Now;
			WriteTestLog(EventLogEntryType.Information, "ServerTest - Testsocket aufbauen - t_listenertest auf aktuelle Zeit gesetzt" + Environment.NewLine);

			// A still connected old socket is shut down and closed before it is replaced.
			if (TapiTestSocket != null && TapiTestSocket.Connected)
			{
				try
				{
					TapiTestSocket.Shutdown(SocketShutdown.Both);
					TapiTestSocket.Disconnect(false);
					TapiTestSocket.Close();
				}
				catch (Exception exception)
				{
					_tapiLog.Log(EventLogEntryType.Error, "Testsocket schliessen" + Environment.NewLine + exception.Message + Environment.NewLine + "ExceptionType: " + exception.GetType().Name);
				}
			}
			TapiTestSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// The control timer runs even if the connect below fails, so the missing
			// acknowledgement eventually leads to a listener restart.
			TestControlTimerStart();
			try
			{
				// 600000 ms is a 10-minute send timeout.
				TapiTestSocket.SendTimeout = 600000;
				TapiTestSocket.Connect(cp.ManagerHostName, cp.UserPort);
				WriteTestLog(EventLogEntryType.Information,
					"TestSocket wurde aufgebaut" + Environment.NewLine + DateTime.Now.ToLocalTime().ToString("o") + Environment.NewLine);

				// The receive loop is armed before inittest is sent, so InitArgsCompleted handles
				// the inittestack.
				ReceiveMsg();

				TapiAction tAction = new TapiAction(_eventLogLogging)
				{
					Type = TapiActionType.inittest,
					DateTime = DateTime.Now.ToLocalTime().ToString("o")
				};

				try
				{
					byte[] sendPayload = tAction.GetBuffer();
					// The send buffer is sized to exactly one framed message.
					TapiTestSocket.SendBufferSize = sendPayload.Length;
					int count = TapiTestSocket.Send(sendPayload);
					WriteTestLog(EventLogEntryType.Information,
						"TestSocket - inittest gesendet - " + count + " bytes gesendet" + Environment.NewLine + DateTime.Now.ToLocalTime() + Environment.NewLine);
				}
				catch (SocketException socketException)
				{
					//10058 - Der Socket wurde geschlossen
					//10054 - An existing connection was forcibly closed by the remote host
					//10053 - An established connection was aborted by the software in your host machine
					if (socketException.ErrorCode != 10058 &&
					    socketException.ErrorCode != 10054 &&
					    socketException.ErrorCode != 10053)
					{
						_tapiLog.Log(EventLogEntryType.Information,
							"Send inittest - SocketException" + Environment.NewLine + socketException.Message + Environment.NewLine + "ErrorCode: " + socketException.ErrorCode + Environment.NewLine);
					}
				}
				catch (Exception exception)
				{
					_tapiLog.Log(EventLogEntryType.Error, "Send inittest" + Environment.NewLine + exception.Message + Environment.NewLine + "ExceptionType: " + exception.GetType().Name + Environment.NewLine);
				}
			}
			catch (Exception exception)
			{
				_tapiLog.Log(EventLogEntryType.Error, "Testsocket aufbauen" + Environment.NewLine + exception.Message + Environment.NewLine + "ExceptionType: " + exception.GetType()?.ToString() + Environment.NewLine);
			}
		}

		/// <summary>
		/// Starts reading a new message: it switches back to the length phase and issues a 2-byte
		/// receive on fresh args.
		/// </summary>
		private void ReceiveMsg()
		{
			_receiveLen = true;

			try
			{
				try
				{
					if (_initArgs != null)
					{
						_initArgs.Dispose();
						WriteTestLog(EventLogEntryType.Information, "ServerTest - _initArgs.Dispose erfolgreich");
					}
				}
				catch (Exception exception)
				{
					_tapiLog.Log(EventLogEntryType.Error, "_initArgs.Dispose() - Exception" + Environment.NewLine + exception.Message + Environment.NewLine + "ExceptionType: " + exception.GetType().Name);
				}

				_initArgs = new SocketAsyncEventArgs();
				_initArgs.SetBuffer(new Byte[2] , 0 , 2);
				_initArgs.UserToken = TapiTestSocket;
				_initArgs.Completed += InitArgsCompleted;
				// A false return means the receive completed synchronously and Completed will not
				// be raised, so the handler is called directly.
				if (!TapiTestSocket.ReceiveAsync(_initArgs))
				{
					InitArgsCompleted(null , _initArgs);
				}
			}
			catch (Exception exception)
			{
				_tapiLog.Log(EventLogEntryType.Error, "ReceiveMsg" + Environment.NewLine + exception.Message + Environment.NewLine + "ExceptionType: " + exception.GetType().Name + Environment.NewLine);
			}
		}

		/// <summary>
		/// Handles every receive completion; by _receiveLen and by how full the buffer is, it
		/// continues a partial read, turns a length prefix into a body receive, or parses a
		/// finished message.
		/// </summary>
		private void InitArgsCompleted(object sender , SocketAsyncEventArgs e)
		{
			// Zero bytes means the peer closed or nothing was read; that case goes to the retry
			// path below.
			if (e.BytesTransferred > 0)
			{
				_testreceiverepeat = 10;

				if (e.SocketError == SocketError.Success && e.LastOperation == SocketAsyncOperation.Receive)
				{
					if (e.BytesTransferred > 0)
					{
						// Konzept fuer die Datenuebertragung zwischen WebServer und TapiServer
						// erster Durchlauf erwartet die Laenge der Msg mit 2 byte
						// zweiter Durchlauf erwartet die Nachricht mit der im ersten Durchlauf ermittelten Laenge
						// dann wieder erster Durchlauf unendlich oft.....
						// normalerweise gibt es keinen Abbruch da immer Daten vom User kommen
						int received = e.Offset + e.BytesTransferred;
						// Partial read: for a 50-byte body of which 20 arrived, restArgs reads the
						// remaining 30 bytes into offset 20 of the same buffer, and its completion
						// sees 20 + 30 = 50 and moves on.
						if (received < e.Buffer.Length)
						{
							// The rest is read with new args into the same buffer, because e is
							// disposed below while its receive may still be pending.
							try
							{
								SocketAsyncEventArgs restArgs = new SocketAsyncEventArgs();
								restArgs.SetBuffer(e.Buffer, received, e.Buffer.Length - received);
								restArgs.UserToken = TapiTestSocket;
								restArgs.Completed += InitArgsCompleted;
								if (!TapiTestSocket.ReceiveAsync(restArgs))
								{
									InitArgsCompleted(null, restArgs);
								}
							}
							catch (Exception exception)
							{
								_tapiLog.Log(EventLogEntryType.Error, "ServerTest - initArgs_Completed - Rest der Nachricht lesen" + Environment.NewLine + exception.Message + Environment.NewLine + "ExceptionType: " + exception.GetType().Name);
							}
						}
						else if (_receiveLen == true)
						{
							try
							{
								// Tools.ByteToInt decodes the 2-byte prefix; only a positive
								// length replaces the 2-byte buffer with one of that size.
								int len = Tools.ByteToInt(e.Buffer);

								if (len > 0)
								{
									e.SetBuffer(new byte[len] , 0 , len);
								}

								_receiveLen = false;
								if (!TapiTestSocket.ReceiveAsync(e))
								{
									InitArgsCompleted(null , e);
								}
							}
							catch (ObjectDisposedException exception)
							{
								_tapiLog.Log(EventLogEntryType.Error, "ServerTest - initArgs_Completed - ObjectDisposedException - Laenge der Nachricht lesen" + Environment.NewLine + exception.Message);
								return;
							}
							catch (Exception exception)
							{
								_tapiLog.Log(EventLogEntryType.Error, "ServerTest - initArgs_Completed - Laenge der Nachricht lesen" + Environment.NewLine + exception.Message + Environment.NewLine + "ExceptionType: " + exception.GetType().Name);
							}
						}
						else
						{
							// Only a body longer than 2 bytes is parsed as a TapiAction and
							// followed by the next receive.
							if (e.Buffer.Length > 2)
							{
								_receiveLen = true;
								TapiAction tapiAction = new TapiAction(e.Buffer, _eventLogLogging);

								try
								{
									if (tapiAction.Type == TapiActionType.inittestack)
									{
										WriteTestLog(EventLogEntryType.Information, "ServerTest - inittestack empfangen" + Environment.NewLine);
										_tListenertest = DateTime.Now;
										WriteTestLog(EventLogEntryType.Information, "inittestack empfangen - t_listenertest auf aktuelle Zeit gesetzt" + Environment.NewLine + "gesendet: " + tapiAction.DateTime + Environment.NewLine + "aktuell: " + DateTime.Now.ToLocalTime().ToString("o"));
										// Only the inittest acknowledgement starts the test timer; a
										// listenertest acknowledgement only moves the timestamp.
										TestSocketTimerStart();
										TestControlTimerStart();
									}
								}
								catch (Exception exception)
								{
									_tapiLog.Log(EventLogEntryType.Error, "ServerTest - Start Timer" + Environment.NewLine + exception.Message + "ExceptionType: " + exception.GetType().Name + Environment.NewLine);
								}

								// A listenertestack only refreshes the timestamp, which keeps the
								// control timer from restarting the listener.
								if (tapiAction.Type == TapiActionType.listenertestack)
								{
									WriteTestLog(EventLogEntryType.Information, "ServerTest - listenertestack empfangen" + Environment.NewLine);
									_tListenertest = DateTime.Now;
								}
								try
								{
									// Arms the receive for the next length prefix, which keeps the
									// loop going for as long as messages arrive.
									ReceiveMsg();
								}
								catch (Exception exception)
								{
									_tapiLog.Log(EventLogEntryType.Error, "ServerTest - nächste Nachricht empfangen" + Environment.NewLine + exception.Message + Environment.NewLine + "ExceptionType: " + exception.GetType().Name + Environment.NewLine);
								}
							}
						}
					}
				}
				else
				{
					// A failed or non-receive completion is only traced.
					WriteTestLog(EventLogEntryType.Information, "ServerTest - InitArgsCompleted" + Environment.NewLine + "LastOperation: " + e.LastOperation + Environment.NewLine + "SocketError: " + e.SocketError + Environment.NewLine + "BytesTransferred: " + e.BytesTransferred);
				}

				e.Dispose();
				return;
			}

			// Starting from 10, nine consecutive zero-byte completions re-arm the receive, and the
			// tenth brings the counter to 0 and ends the loop.
			if (_stop == false)
			{
				_testreceiverepeat--;

				if (_testreceiverepeat > 0)
				{
					WriteTestLog(EventLogEntryType.Information, "ServerTest - Empfangen neu starten - repeat: " + _testreceiverepeat + Environment.NewLine);
					ReceiveMsg();
				}
			}

			e.Dispose();
		}
		private void TestSocketTimerStart()
		{
			WriteTestLog(EventLogEntryType.Information, "ServerTest - TestSocketTimerStart" + Environment.NewLine);

			// The Enabled check keeps repeated inittestack messages from starting the test timer
			// again.
			if (_timer.Enabled == false)
			{
				_timer.Start();

				WriteTestLog(EventLogEntryType.Information, "ServerTest - Timer aktiviert" + Environment.NewLine);
			}
		}

		private void TestSocketTimerStop()
		{
			if (_timer.Enabled == true)
			{
				_timer.Enabled = false;
			}
		}

		private void TestControlTimerStart()
		{
			WriteTestLog(EventLogEntryType.Information, "ServerTest - TestControlTimerStart" + Environment.NewLine);

			if (_controlTimer.Enabled == false)
			{
				_controlTimer.Start();
				WriteTestLog(EventLogEntryType.Information, "ServerTest - ControlTimer aktiviert" + Environment.NewLine);
			}
		}

		private void TestControlTimerStop()
		{
			if (_controlTimer.Enabled == true)
			{
				_controlTimer.Enabled = false;
			}
		}

		/// <summary>
		/// Builds a listenertest stamped with the local time in round-trip format and sends it on
		/// the test socket. Socket errors 10058, 10054 and 10053 are not logged, and all others are
		/// caught and logged.
		/// </summary>
		private void SendListenerTest()
		{
			TapiAction tAction = new TapiAction(_eventLogLogging)
			{
				Type = TapiActionType.listenertest,
				DateTime = DateTime.Now.ToLocalTime().ToString("o")
			};

			try
			{
				byte[] sendPayload = tAction.GetBuffer();
				TapiTestSocket.SendBufferSize = sendPayload.Length;
				TapiTestSocket.Send(sendPayload);
				WriteTestLog(EventLogEntryType.Information, "SendListenerTest - Send listenertest erfolgreich");
			}
			catch (SocketException socketException)
			{
				//10058 - Der Socket wurde geschlossen
				//10054 - An existing connection was forcibly closed by the remote host
				//10053 - An established connection was aborted by the software in your host machine
				if (socketException.ErrorCode != 10058 &&
					socketException.ErrorCode != 10054 &&
					socketException.ErrorCode != 10053)
				{
					_tapiLog.Log(EventLogEntryType.Information, "SendListenerTest - Send listenertest - SocketException" + Environment.NewLine + socketException.Message + Environment.NewLine + "ErrorCode: " + socketException.ErrorCode);
				}
			}
			catch (Exception exception)
			{
				_tapiLog.Log(EventLogEntryType.Error, "SendListenerTest - Send listenertest" + Environment.NewLine + exception.Message + Environment.NewLine + "ExceptionType: " + exception.GetType().Name + Environment.NewLine);
			}
		}
	}
}
