/*
 * Handles the messages a TAPI connector sends over its socket, using the shared store in
 * _userServer.Daten. ProcessInitConnector and ProcessConnectorTest compare the manager and
 * connector versions and answer through AckTapiAction, or through SendErrorMessage, which relays
 * an error action. The add-line and remove-line handlers change the shared ConnectorLines
 * collection, whose line keys start with "host:". The outcall handlers only look up the line and
 * log. CloseConnectorSocket shuts down, disconnects and closes the socket in that order, then
 * calls ExitThread.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CrmTapiManager
{
	internal partial class UserConnection
	{
		/// <summary>
		/// Handed to the constructor of each TapiAction built in this file.
		/// </summary>
		private object _eventLogLogging;
		/// <summary>
		/// Log used directly by the line-removal paths instead of WriteLog.
		/// </summary>
		private Torvarix.SysTools.SysLog _tapiLog;
		private ManagerUsers _userServer;
		private string _threadName;
		/// <summary>
		/// Set to the current time only after AckTapiAction's Send returns without throwing.
		/// </summary>
		private DateTime _testtime;
		public string Linename;
		public List<string> Linenames;
		public Version IncallVersion;
		private Guid TapiUser;
		/// <summary>
		/// The text before the first colon is used as the host key when lines are removed; the full
		/// string goes into CheckTapiConnector and the connector-test reply.
		/// </summary>
		private string _socketRemoteEndPoint;
		private Thread _currThread;
		private LineDaten _currLineInfo;
		public Socket UserSocket;
		private bool _receiveLength;
		private bool _connectorTestEnable;
		public StringBuilder SbBackgroundThreads;
		public DateTime LastReceive;
		public DateTime Created;
		public string SocketArt;
		public string SocketStatus;

		/// <summary>
		/// Registers the endpoint, builds the connector data from the socket, checks versions and
		/// acks. On a mismatch or a failed check, an error action is relayed back instead.
		/// </summary>
		private void ProcessInitConnector(TapiAction tapiActionObject, Socket s)
		{
			string errorMsg;
			// The out value is discarded.
			_userServer.Daten.CheckTapiConnector(_socketRemoteEndPoint, s, out var _);
			ConnectorDaten connectorInfo = tapiActionObject.SetConnectorDaten(s);
			WriteLog(EventLogEntryType.Information, "ProcessInitConnector - ConnectorThread gestartet - Host: " + connectorInfo.ConnectorHost + " - Version: " + connectorInfo.ConnectorVersion);
			// Stored before the compatibility check, so a rejected connector's version is still
			// recorded in the shared data.
			_userServer.Daten.ConnectorVersion = connectorInfo.ConnectorVersion;
			if (CheckConnectorConnection(connectorInfo, s, out errorMsg))
			{
				return;
			}
			WriteLog(EventLogEntryType.FailureAudit, "CheckConnectorConnection fehlgeschlagen" + Environment.NewLine + "ErrorMessage: " + errorMsg + Environment.NewLine);
			// SendErrorMessage closes the socket and calls ExitThread when the relay throws.
			SendErrorMessage(s, errorMsg);
		}

		private bool CheckConnectorConnection(ConnectorDaten connectorInfo, Socket s, out string errorMsg)
		{
			bool flag = false;
			errorMsg = string.Empty;
			try
			{
				TapiAction tapiAction = new TapiAction(_eventLogLogging);
				Version managerVersionObj = _userServer.Daten.ManagerVersionObj;
				string logMsg = "Connector_Action - CheckConnectorConnection" + Environment.NewLine + "ConnectorVersion: " + connectorInfo.ConnectorVersion + Environment.NewLine + "ManagerVersion: " + managerVersionObj;
				if (managerVersionObj.Major == connectorInfo.ConnectorVersion.Major && managerVersionObj.Minor == connectorInfo.ConnectorVersion.Minor)
				{
					tapiAction.Type = TapiActionType.connectorack;
					// Reads the socket's own RemoteEndPoint. If this throws, control reaches the
					// outer catch, where errorMsg stays empty.
					tapiAction.ConnectorRemoteEndPoint = s.RemoteEndPoint.ToString();
					try
					{
						AckTapiAction(tapiAction, s);
						logMsg = logMsg + Environment.NewLine + "ConnectorHost: " + connectorInfo.ConnectorHost + Environment.NewLine + "connectorack gesendet";
						// connectorHost is assigned only after the ack is sent.
						// RemoveConnectorHost later uses it as the "host:" prefix.
						connectorHost = connectorInfo.ConnectorHost;
						flag = true;
					}
					catch (Exception ex)
					{
						// connectorHost here still holds its value from before this call, because
						// the assignment comes after the send.
						string str = "Connector_Action:CheckConnectorConnection - connectorack konnte nicht gesendet werden" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + "ConnectorHost: " + connectorHost;
						WriteLog(EventLogEntryType.Error, str + Environment.NewLine);
						errorMsg = str;
						flag = false;
					}
					// Logged after the inner try/catch, whether or not the ack step threw.
					WriteLog(EventLogEntryType.Information, logMsg);
				}
				else
				{
					WriteLog(EventLogEntryType.Error, "Die Versionen von TapiConnector und TapiManager stimmen nicht überein." + Environment.NewLine + "TapiConnector-Version: " + connectorInfo.ConnectorVersion + Environment.NewLine + "TapiManager-Version: " + managerVersionObj);
					errorMsg = "Die Version des TapiManagers " + managerVersionObj + " stimmt nicht mit der Version des TapiConnectors " + connectorInfo.ConnectorVersion + " überein";
				}
			}
			catch (Exception ex)
			{
				// errorMsg is left empty here, so the caller relays an error with an empty
				// message.
				WriteLog(EventLogEntryType.Error, "Connector_Action - CheckConnectorConnection" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
				flag = false;
			}
			return flag;
		}

		/// <summary>
		/// Sends an error-typed action carrying errMsg. A throwing relay leads to a full close of
		/// the connector socket.
		/// </summary>
		private void SendErrorMessage(Socket s, string errMsg)
		{
			try
			{
				TapiAction tapiActionObject = new TapiAction(_eventLogLogging)
				{
					Type = TapiActionType.error,
					ErrorMsg = errMsg
				};
				try
				{
					RelayTapiAction(tapiActionObject, s);
				}
				catch (Exception ex1)
				{
					string str = "Connector_Action:SendErrorMessage - SendError! closing Connection" + Environment.NewLine + ex1.Message + Environment.NewLine;
					WriteLog(EventLogEntryType.Error, str);
					CloseConnectorSocket(ref s);
				}
			}
			catch (Exception ex2)
			{
				string str = "Connector_Action - SendErrorMessage" + Environment.NewLine + ex2.Message + Environment.NewLine + "ExceptionType: " + ex2.GetType().Name + Environment.NewLine;
				WriteLog(EventLogEntryType.Error, str);
			}
		}

		/// <summary>
		/// Drops every line key that starts with host + ":" while holding the monitor on
		/// ConnectorLines, then logs what remains. With host "pc1", the key "pc1:201" matches but
		/// "pc10:201" does not, because the colon is part of the prefix.
		/// </summary>
		private void RemoveAllConnectorLines(string host, string endpoint)
		{
			int num = 0;
			StringBuilder sb3;
			// Returns before taking the lock when the collection is empty.
			if (_userServer.Daten.ConnectorLines.Count <= 0)
				return;
			_tapiLog.Log(EventLogEntryType.Information, "RemoveAllConnectorLines - alle Tapilines von " + host + " abmelden - endpoint: " + endpoint);
			sb3 = new StringBuilder("RemoveAllConnectorLines - alle zu entfernende Tapilines" + Environment.NewLine);
			List<string> values = new List<string>();
			Monitor.Enter(_userServer.Daten.ConnectorLines);
			StringBuilder sb;
			// Matching keys are collected first and removed in a separate pass, so the collection
			// is not changed while its Keys are enumerated.
			foreach (string key in _userServer.Daten.ConnectorLines.Keys)
			{
				if (key.StartsWith(host + ":"))
				{
					sb3.AppendLine(key);
					values.Add(key);
				}
			}

			if (values.Count > 0)
				_tapiLog.Log(EventLogEntryType.Information, sb3.ToString());
			sb = new StringBuilder("RemoveAllConnectorLines" + Environment.NewLine);
			foreach (string current in values)
			{
				if (_userServer.Daten.ConnectorLines.ContainsKey(current))
				{
					_userServer.Daten.ConnectorLines.Remove(current);
					sb.AppendLine("Tapiline " + current + " wurde entfernt");
				}
			}
			_tapiLog.Log(EventLogEntryType.Information, sb.ToString());
			// Second scan is diagnostic only: it counts and logs any keys with the host prefix
			// still present after the removal pass.
			num = 0;
			if (_userServer.Daten.ConnectorLines.Count > 0)
			{
				StringBuilder sb2 = new StringBuilder("RemoveAllConnectorLines - noch angemeldete Tapilines" + Environment.NewLine);
				foreach (string key in _userServer.Daten.ConnectorLines.Keys)
				{
					if (key.StartsWith(host + ":"))
					{
						num++;
						sb2.AppendLine(key);
					}
				}
				if (num > 0)
				{
					_tapiLog.Log(EventLogEntryType.Information, "Es sind noch " + num + " Tapilines vom TapiConnector angemeldet");
					_tapiLog.Log(EventLogEntryType.Information, sb2.ToString());
				}
				// The bare endpoint key is removed only inside this branch, that is, when entries
				// remain after the line removals.
				if (_userServer.Daten.ConnectorLines.ContainsKey(endpoint))
				{
					_userServer.Daten.ConnectorLines.Remove(endpoint);
					_tapiLog.Log(EventLogEntryType.Information, "RemoveAllConnectorLines - Endpoint " + endpoint + " entfernt");
				}
				if (_userServer.Daten.ConnectorLines.Count > 0)
				{
					StringBuilder sb4 = new StringBuilder("RemoveAllConnectorLines - noch angemeldete Tapilines: " + Environment.NewLine);
					foreach (string key in _userServer.Daten.ConnectorLines.Keys)
					{
						// Only keys containing a colon are listed as lines, so bare host entries
						// are left out of this log.
						if (key.Contains(":"))
						{
							sb4.AppendLine(key);
						}
					}
					_tapiLog.Log(EventLogEntryType.Information, sb4.ToString());
				}
				else
				{
					_tapiLog.Log(EventLogEntryType.Information, "RemoveAllConnectorLines - Es sind keine Tapilines mehr angemeldet");
				}
			}
			Monitor.Exit(_userServer.Daten.ConnectorLines);

		}

		/// <summary>
		/// Removes the bare host-endpoint entry only once no key with the connectorHost + ":"
		/// prefix is left. Otherwise it only logs the remaining line keys. Example: after the last
		/// "pc1:201" line is gone, the "pc1" entry is removed.
		/// </summary>
		private void RemoveConnectorHost(string hostEndpoint)
		{
			try
			{
				WriteLog(EventLogEntryType.Information, "RemoveConnectorHost - Host: " + connectorHost + " - hostEndpoint: " + hostEndpoint + " - Anzahl: " + _userServer.Daten.ConnectorLines.Count);
				bool flag = true;
				foreach (string key in _userServer.Daten.ConnectorLines.Keys)
				{
					if (key.StartsWith(connectorHost + ":"))
					{
						flag = false;
						break;
					}
				}
				if (flag)
				{
					if (_userServer.Daten.ConnectorLines.ContainsKey(hostEndpoint))
					{
						_userServer.Daten.ConnectorLines.Remove(hostEndpoint);
						WriteLog(EventLogEntryType.Information, "RemoveConnectorHost - Connector-Host: " + hostEndpoint + " entfernt");
					}
				}
				else
				{
					StringBuilder stringBuilder = new StringBuilder();
					foreach (string key in _userServer.Daten.ConnectorLines.Keys)
					{
						if (key.Contains(":"))
						{
							stringBuilder.AppendLine(key);
						}
					}
					WriteLogTesttool("Alle angemeldeten Tapilines" + Environment.NewLine + stringBuilder, "general");
					WriteLog(EventLogEntryType.Information, "RemoveConnectorHost - Alle angemeldeten Tapilines" + Environment.NewLine + stringBuilder);
				}
			}
			catch (Exception ex)
			{
				WriteLog(EventLogEntryType.Error, "RemoveConnectorHost" + Environment.NewLine + "hostEndpoint: " + hostEndpoint + " entfernen" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
			}
		}

		/// <summary>
		/// Each of Shutdown, Disconnect and Close has its own try, so a failure in one does not
		/// skip the next. Shutdown and Disconnect run only while Connected; Close runs for any
		/// non-null socket. ExitThread follows unless an exception reaches the outer catch.
		/// </summary>
		private void CloseConnectorSocket(ref Socket s)
		{
			WriteLogTesttool("CloseConnectorSocket" + Environment.NewLine + "ThreadId: " + Thread.CurrentThread.ManagedThreadId + Environment.NewLine + "State: " + Thread.CurrentThread.ThreadState, "connector");
			try
			{
				if (s != null && s.Connected)
				{
					try
					{
						s.Shutdown(SocketShutdown.Both);
						WriteLog(EventLogEntryType.Information, "CloseConnectorSocket - Shutdown erfolgreich");
					}
					catch (SocketException ex1)
					{
						string str = "Connector_Action:CloseConnectorSocket:Shutdown - SocketException: " + ex1.Message + Environment.NewLine + "ErrorCode: " + ex1.ErrorCode + Environment.NewLine;
						WriteLog(EventLogEntryType.Error, str);
					}
					catch (Exception ex)
					{
						string str = "Connector_Action:CloseConnectorSocket:Shutdown - Exception: " + ex.Message + Environment.NewLine;
						WriteLog(EventLogEntryType.Error, str);
					}
					try
					{
						// With false, the socket cannot be reused after disconnecting.
						s.Disconnect(false);
						WriteLog(EventLogEntryType.Information, "CloseConnectorSocket - Disconnect erfolgreich");
					}
					catch (Exception ex)
					{
						string str = "Connector_Action:CloseConnectorSocket:Disconnect - Exception: " + ex.Message + Environment.NewLine;
						WriteLog(EventLogEntryType.Error, str);
					}
				}
				if (s != null)
				{
					try
					{
						s.Close();
						// The ref parameter nulls only the caller's variable. The callers here
						// pass their own parameter, so other holders of the socket keep their
						// reference.
						s = null;
						WriteLog(EventLogEntryType.Information, "CloseConnectorSocket - Close erfolgreich");
					}
					catch (Exception ex)
					{
						string str = "Connector_Action - CloseConnectorSocket: Close()" + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + ex.Message + Environment.NewLine;
						WriteLog(EventLogEntryType.Error, str);
					}
				}
				ExitThread();
			}
			catch (ObjectDisposedException ex)
			{
				WriteLog(EventLogEntryType.Information, "CloseConnectorSocket - ObjectDisposedException - " + ex.Message, 6);
			}
			catch (Exception ex)
			{
				WriteLog(EventLogEntryType.Error, "CloseConnectorSocket(Socket s)" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
			}
		}

		/// <summary>
		/// Sends the action synchronously and returns the byte count Send reports. It returns 0
		/// when the socket is null or not connected, or when the send throws; no exception leaves
		/// this method.
		/// </summary>
		public int AckTapiAction(TapiAction tapiActionObject, Socket socket)
		{
			int num = 0;
			try
			{
				if (socket == null || !socket.Connected)
					return 0;
				try
				{
					byte[] buffer = tapiActionObject.GetBuffer();
					// The send buffer is sized to exactly this message before sending.
					socket.SendBufferSize = buffer.Length;
					num = socket.Send(buffer);
					WriteLog(EventLogEntryType.Information, "AckTapiAction - " + tapiActionObject.Type + " gesendet - Länge: " + buffer.Length, 5);
					_testtime = DateTime.Now;
				}
				catch (SocketException ex)
				{
					if (tapiActionObject.Type != TapiActionType.incalluseractivedirectorynameack)
					{
						// Winsock 10054 (connection reset) and 10053 (connection aborted) are
						// dropped without logging for ordinary message types.
						if (ex.ErrorCode != 10054 && ex.ErrorCode != 10053)
						{
							string str = "AckTapiAction - SocketException" + Environment.NewLine + "ErrorCode: " + ex.ErrorCode + Environment.NewLine + ex.Message;
							WriteLog(EventLogEntryType.Information, str, 5);
						}
					}
					else
					{
						string str = "AckTapiAction - SocketException" + Environment.NewLine + "ErrorCode: " + ex.ErrorCode + Environment.NewLine + ex.Message;
						WriteLog(EventLogEntryType.Error, str + Environment.NewLine + "MessageType: " + tapiActionObject.Type + Environment.NewLine + "Der Active - Directory - Benutzername '" + tapiActionObject.ActiveDirectoryName + "' wurde nicht zum TAPI - Connector geschickt", 0, 23380);
					}
				}
				catch (Exception ex)
				{
					if (tapiActionObject.Type != TapiActionType.incalluseractivedirectorynameack)
					{
						string str = "AckTapiAction - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine;
						WriteLog(EventLogEntryType.Error, str + Environment.NewLine + "MessageType: " + tapiActionObject.Type);
					}
					else
					{
						string str = "AckTapiAction - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine;
						WriteLog(EventLogEntryType.Error, str + Environment.NewLine + "MessageType: " + tapiActionObject.Type + Environment.NewLine + "Der Active - Directory - Benutzername '" + tapiActionObject.ActiveDirectoryName + "' wurde nicht zum TAPI - Connector geschickt", 0, 23380);
					}
				}
			}
			catch (Exception ex)
			{
				string str = "TapiConnector_Connection - AckTapiAction" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine;
				WriteLog(EventLogEntryType.Error, str);
			}
			return num;
		}

		/// <summary>
		/// Starts an asynchronous send of the whole array. msg must be non-null, because its length
		/// is read before the try.
		/// </summary>
		public void SendAsyncXml(byte[] msg, Socket socket)
		{
			WriteLog(EventLogEntryType.Information, "Nachricht senden - Länge: " + msg.Length + Environment.NewLine);
			try
			{
				if (socket != null)
				{
					SocketAsyncEventArgs e = new SocketAsyncEventArgs();
					e.SetBuffer(msg, 0, msg.Length);
					e.UserToken = socket;
					e.Completed += SendArgsCompleted;
					// When SendAsync returns false, the send finished synchronously and Completed
					// is not raised, so the handler is called directly.
					if (!socket.SendAsync(e))
						SendArgsCompleted(null, e);
				}
			}
			catch (Exception ex)
			{
				WriteLog(EventLogEntryType.Error, "SendAsyncXml - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
			}
		}

		private void SendArgsCompleted(object sender, SocketAsyncEventArgs e)
		{
			// Buffer.Length equals msg.Length, since SetBuffer covered the whole array.
			WriteLog(EventLogEntryType.Information, "SendArgsCompleted - LastOperation: " + e.LastOperation + Environment.NewLine + " - SocketError: " + e.SocketError + Environment.NewLine + "Länge der Nachricht: " + e.Buffer.Length + " bytes");
		}

		/// <summary>
		/// Returns true only when Send returns without throwing. A null socket returns false
		/// silently; an unconnected one is logged and returns false.
		/// </summary>
		private bool RelayTapiAction(TapiAction tapiActionObject, Socket socket)
		{
			bool sent = false;
			if (socket != null)
			{
				if (socket.Connected)
				{
					try
					{
						byte[] buffer = tapiActionObject.GetBuffer();
						// Decodes the buffer as UTF-8 from offset 2 for the log, leaving out the
						// first two bytes.
						string stringXml = new UTF8Encoding().GetString(buffer, 2, buffer.Length - 2);
						socket.SendBufferSize = buffer.Length;
						socket.Send(buffer);
						WriteLog(EventLogEntryType.Information, "RelayTapiAction - Länge: " + buffer.Length + " - Type: " + tapiActionObject.Type + Environment.NewLine + stringXml, 4);
						sent = true;
					}
					catch (ObjectDisposedException ex)
					{
						WriteLog(EventLogEntryType.Warning, "RelayTapiAction - ObjectDisposedException" + Environment.NewLine + ex.Message + Environment.NewLine + "Tapiline: " + tapiActionObject.CurrLinename);
					}
					catch (SocketException ex)
					{
						// Every SocketException closes the socket; error code 10054 changes only
						// the log text.
						if (ex.ErrorCode != 10054)
						{
							string str = "Connector_Action:RelayTapiAction - SocketException";
							str = str + Environment.NewLine + "Tapiline: " + tapiActionObject.CurrLinename;
							str = str + Environment.NewLine + "SocketException - ErrorCode: " + ex.ErrorCode;
							str = str + Environment.NewLine + "ErrorMessage: " + ex.Message;
							str = str + Environment.NewLine + "Messagetype: " + tapiActionObject.Type;
							WriteLog(EventLogEntryType.Information, str + Environment.NewLine, 4);
							CloseSocket(ref socket, "relayTapiActionSocket");
						}
						else
						{
							WriteLog(EventLogEntryType.Information, "Connector_Action:RelayTapiAction - SocketException" + Environment.NewLine + ex.Message + Environment.NewLine + "Errorcode: " + ex.ErrorCode, 4);
							CloseSocket(ref socket, "relayTapiActionSocket");
						}
					}
					catch (Exception ex)
					{
						string str = "Connector_Action:RelayTapiAction - Exception";
						str = str + Environment.NewLine + "Tapiline: " + tapiActionObject.CurrLinename;
						str = str + Environment.NewLine + "ErrorMessage: " + ex.Message;
						str = str + Environment.NewLine + "Messagetype: " + tapiActionObject.Type;
						WriteLog(EventLogEntryType.Error, str + Environment.NewLine);
						CloseSocket(ref socket, "relayTapiActionSocket");
					}
				}
				else
				{
					WriteLog(EventLogEntryType.Information, "RelayTapiAction - Der Socket ist nicht verbunden - Tapiline: " + tapiActionObject.CurrLinename + " - Type: " + tapiActionObject.Type);
				}
			}
			return sent;
		}

		/// <summary>
		/// Uses the same Major/Minor rule as the init handshake, but reads the version from the
		/// action itself. It rewrites the incoming object into either connectortestack or error and
		/// sends it back. The socket stays open in both cases.
		/// </summary>
		private void ProcessConnectorTest(TapiAction tapiActionObject, Socket s)
		{
			Version managerVersionObj = _userServer.Daten.ManagerVersionObj;
			WriteLog(EventLogEntryType.Information, "ProcessConnectorTest - TapiManagerVersion: " + managerVersionObj + " - TapiConnectorVersion: " + tapiActionObject.ConnectorVersion, 5);
			if (managerVersionObj.Major == tapiActionObject.ConnectorVersion.Major && managerVersionObj.Minor == tapiActionObject.ConnectorVersion.Minor)
			{
				tapiActionObject.Type = TapiActionType.connectortestack;
				tapiActionObject.ConnectorRemoteEndPoint = _socketRemoteEndPoint;
				AckTapiAction(tapiActionObject, s);
			}
			else
			{
				tapiActionObject.Type = TapiActionType.error;
				tapiActionObject.ErrorMsg = "Die Version des TapiManagers " + managerVersionObj + " stimmt nicht mit der Version des TapiConnectors " + tapiActionObject.ConnectorVersion + " überein";
				tapiActionObject.ConnectorRemoteEndPoint = _socketRemoteEndPoint;
				WriteLog(EventLogEntryType.Error, tapiActionObject.ErrorMsg);
				AckTapiAction(tapiActionObject, s);
			}
		}

		/// <summary>
		/// Closing here also calls ExitThread, which ends this connector's handling.
		/// </summary>
		private void ProcessConnectorQuit(Socket s)
		{
			WriteLog(EventLogEntryType.Information, "connectorquit empfangen" + Environment.NewLine);
			CloseConnectorSocket(ref s);
		}

		/// <summary>
		/// When registering one line fails, the connector gets addlineerror and then the whole
		/// connector socket is closed.
		/// </summary>
		private void ProcessConnectorAddLine(TapiAction tapiActionObject, Socket s)
		{
			if (_userServer.Daten.AddLineTapiConnector(tapiActionObject, s))
			{
				tapiActionObject.Type = TapiActionType.addlineack;
				AckTapiAction(tapiActionObject, s);
			}
			else
			{
				WriteLog(EventLogEntryType.Warning, "Das Anmelden der Tapiline " + tapiActionObject.CurrLinename + " vom Tapi-Connector ist fehlgeschlagen");
				tapiActionObject.Type = TapiActionType.addlineerror;
				AckTapiAction(tapiActionObject, s);
				CloseConnectorSocket(ref s);
			}
		}

		/// <summary>
		/// Both branches reply with removelineack, so the connector cannot tell success from
		/// failure. Cleanup of the host entry runs either way.
		/// </summary>
		private void ProcessConnectorRemoveLine(TapiAction tapiActionObject, Socket s)
		{
			if (_userServer.Daten.RemoveLineTapiConnector(tapiActionObject))
			{
				WriteLog(EventLogEntryType.Information, "Connector_Action: removeline erfolgreich - Tapiline: " + tapiActionObject.CurrLinename, 4);
				tapiActionObject.Type = TapiActionType.removelineack;
				AckTapiAction(tapiActionObject, s);
			}
			else
			{
				_tapiLog.Log(EventLogEntryType.Information, "TapiConnector_Connection: removeline fehlgeschlagen - Tapiline: " + tapiActionObject.CurrLinename);
				tapiActionObject.Type = TapiActionType.removelineack;
				AckTapiAction(tapiActionObject, s);
			}
			// An endpoint of "pc1:50000" gives "pc1". Without a colon, Split returns the whole
			// string.
			string host = _socketRemoteEndPoint.Split(':')[0];
			RemoveConnectorHost(host);
		}

		/// <summary>
		/// The host argument is the prefix for the line keys. The host part of this socket's
		/// endpoint names the bare entry to drop.
		/// </summary>
		private void ProcessConnectorRemoveAllLines(string host)
		{
			string endpoint = _socketRemoteEndPoint.Split(':')[0];
			RemoveAllConnectorLines(host, endpoint);
		}

		private void ProcessConnectorOutcallSuccess(TapiAction tapiActionObject)
		{
			// A null action is ignored without logging.
			if (tapiActionObject == null)
				return;
			string xmlStr = tapiActionObject.GetXmlStr();
			WriteLog(EventLogEntryType.Information, "Antwort vom TapiConnector - outcallsuccess empfangen" + Environment.NewLine + xmlStr);
			// The lookup result is discarded.
			_userServer.Daten.GetLine(tapiActionObject.CurrLinename, out LineDaten _);
		}

		private void ProcessConnectorOutcallBusy(TapiAction tapiActionObject)
		{
			WriteLog(EventLogEntryType.Information, "ProcessConnectorOutcallBusy" + Environment.NewLine + "Antwort vom TapiConnector - outcallbusy empfangen" + Environment.NewLine + "Tapiline: " + tapiActionObject.CurrLinename + Environment.NewLine);
			if (_userServer.Daten.GetLine(tapiActionObject.CurrLinename, out var tapiLine))
			{
				WriteLog(EventLogEntryType.Information, "Die Tapiline " + tapiActionObject.CurrLinename + " ist angemeldet");
				for (int index = 0; index < tapiLine.Clients.Count; ++index)
				{
					if (tapiLine.licensed)
						WriteLog(EventLogEntryType.Information, "Die Tapiline " + tapiActionObject.CurrLinename + " ist lizensiert");
					else
						WriteLog(EventLogEntryType.Information, "Die Tapiline " + tapiActionObject.CurrLinename + " ist nicht lizensiert", 6);
				}
			}
			else
			{
				WriteLog(EventLogEntryType.Information, "Die Tapiline " + tapiActionObject.CurrLinename + " ist nicht angemeldet", 6);
			}
		}

		/// <summary>
		/// Same checks as the busy handler, but unlicensed and unregistered lines are logged as
		/// warnings.
		/// </summary>
		private void ProcessConnectorOutcallDialError(TapiAction tapiActionObject)
		{
			WriteLog(EventLogEntryType.Information, "ProcessConnectorOutcallDialError" + Environment.NewLine + "Antwort vom TapiConnector - " + tapiActionObject.Type + " empfangen" + Environment.NewLine + "Tapiline: " + tapiActionObject.CurrLinename + Environment.NewLine);
			if (_userServer.Daten.GetLine(tapiActionObject.CurrLinename, out var tapiLine))
			{
				WriteLog(EventLogEntryType.Information, "Die Tapiline " + tapiActionObject.CurrLinename + " ist angemeldet");
				for (int index = 0; index < tapiLine.Clients.Count; ++index)
				{
					if (tapiLine.licensed)
						WriteLog(EventLogEntryType.Information, "Die Tapiline " + tapiActionObject.CurrLinename + " ist lizensiert");
					else
						WriteLog(EventLogEntryType.Warning, "Die Tapiline " + tapiActionObject.CurrLinename + " ist nicht lizensiert");
				}
			}
			else
			{
				WriteLog(EventLogEntryType.Warning, "Die Tapiline " + tapiActionObject.CurrLinename + " ist nicht angemeldet");
			}
		}

		/// <summary>
		/// Logs its own header, then reuses the dial-error checks, so two entries are written.
		/// </summary>
		private void ProcessConnectorOutcallError(TapiAction tapiActionObject)
		{
			WriteLog(EventLogEntryType.Information, "ProcessConnectorOutcallError" + Environment.NewLine + "Antwort vom TapiConnector - outcallerror empfangen" + Environment.NewLine);
			ProcessConnectorOutcallDialError(tapiActionObject);
		}

		/// <summary>
		/// Logs its own header and then hands over to the dial-error handler, like the
		/// outcall-error handler.
		/// </summary>
		private void ProcessConnectorEndOutcallError(TapiAction tapiActionObject)
		{
			WriteLog(EventLogEntryType.Information, "ProcessConnectorEndOutcallError" + Environment.NewLine + "Antwort vom TapiConnector - endoutcallerror empfangen" + Environment.NewLine);
			ProcessConnectorOutcallDialError(tapiActionObject);
		}

		/// <summary>
		/// Forwards the action only while a test socket is set. On a failed send, RelayTapiAction
		/// calls CloseSocket on its own parameter, so TapiTestSocket itself is not reassigned here.
		/// </summary>
		private void ProcessConnectorIncallTestline(TapiAction tapiActionObj)
		{
			try
			{
				if (_userServer.Daten.TapiTestSocket != null)
				{
					WriteLogTesttool("ProcessConnectorIncallTestline - Weiterleitung zum Testsocket", "user");
					RelayTapiAction(tapiActionObj, _userServer.Daten.TapiTestSocket);
					WriteLogTesttool("ProcessConnectorIncallTestline - Nachricht zum Testsocket weitergeleitet", "user");
				}
			}
			catch (Exception ex)
			{
				WriteLogTesttool("Weiterleitung zum Testsocket" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine, "user");
			}
		}
	}
}
