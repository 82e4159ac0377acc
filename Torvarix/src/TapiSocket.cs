/*
 * Keeps a TCP client connection to a TAPI manager and exchanges length-prefixed XML messages with
 * it. Connect opens an IPv4 socket, sends an Initconnector message through SendXml, and starts the
 * receive chain with ReceiveXml. Each outgoing XML frame is built by GetBytes, which turns a
 * TapiCom into XML, and GetBytes2, which adds a 2-byte big-endian length prefix. Incoming frames
 * are read by InitArgsCompleted, which switches between reading the 2-byte length and reading that
 * many payload bytes, guided by the shared ReceiveLenght flag. It turns the XML into a TapiCom
 * with Init and hands it to subscribers through CallProcessTapiAct. Send failures call Reconnect,
 * which closes the socket with SocketClose and runs Connect again, while Exit closes for good and
 * clears SocketReconnect.
 */
using Torvarix.SysTools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.IO;

namespace Torvarix
{
	/// <summary>
	/// One instance owns one socket at a time. Connect replaces TapiSocketObject with a new Socket,
	/// so code still holding the old reference sees a closed socket after Reconnect.
	/// </summary>
	public class TapiSocket
	{

		/// <summary>
		/// Null until Connect runs, and null again after Exit. Connect assigns a new socket on
		/// every call, including calls made from Reconnect.
		/// </summary>
		public Socket TapiSocketObject;
		public SysLog TapiLog;

		/// <summary>
		/// Server and ServerPort are set by the constructor only when server is non-null and port
		/// is non-zero; otherwise they keep their defaults and Connect cannot reach a manager.
		/// </summary>
		public int ServerPort;
		public string Server;
		/// <summary>
		/// Copied into the host element of every outgoing message by SendXml and SendXmlExtended.
		/// </summary>
		public string Host;
		public string Version = string.Empty;
		/// <summary>
		/// True while the receive chain expects the 2-byte length header, false while it reads the
		/// payload. Connect resets it to true so a new socket always starts with a header read.
		/// </summary>
		public bool ReceiveLenght;
		public string ManagerRemoteEndPoint = null;

		/// <summary>
		/// A struct field reused by both send methods. Each call overwrites its members in place
		/// before serializing, so a member that is not reassigned keeps its value from the previous
		/// send, for example LineCount when linecount is 0.
		/// </summary>
		TapiCom _tapiComObj;

		public DateTime Testack;

		/// <summary>
		/// Only stores settings and creates the log; no socket is opened until Connect. When server
		/// is null or port is 0, the connection fields stay at their defaults and a FailureAudit
		/// entry records the given values.
		/// </summary>
		public TapiSocket(object eventLogLogging, string server, int port, string version, string host)
		{
			this.TapiLog = new SysLog(eventLogLogging, "CRM Tapi Interface", "CRM Tapi Connector");

			ReceiveLenght = true;
			// Starts true, so sends that find the socket not connected try to reconnect until Exit
			// clears it.
			SocketReconnect = true;

			if (server != null && port != 0)
			{
				try
				{
					Version = version;
					ServerPort = port;
					Server = server;
					Host = host;
				}
				catch (SocketException ex1)
				{
					TapiLog.Log(EventLogEntryType.Error, "TapiSocket-Konstruktor " + ex1.Message + System.Environment.NewLine + "ErrorCode: " + ex1.ErrorCode.ToString() + System.Environment.NewLine);
				}
				catch (Exception e)
				{
					TapiLog.Log(EventLogEntryType.Error, "TapiSocket-Konstruktor " + e.Message + System.Environment.NewLine );
				}
			}
			else
			{
				TapiLog.Log(EventLogEntryType.FailureAudit, "TapiSocket-Konstruktor server:" + server + " - Port: " + port);
			}
		}

		/// <summary>
		/// At finalization, a socket that is still connected is closed, and any error is written to
		/// the log instead of being thrown.
		/// </summary>
		~TapiSocket()
		{
			try
			{
				if (TapiSocketObject != null && TapiSocketObject.Connected)
				{
					TapiSocketObject.Close();
				}
			}
			catch (Exception e)
			{
				TapiLog.Log(EventLogEntryType.Error, "TapiSocket - Destruktor" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);
			}
		}

		#region "Events"

		public event SetTestackTimeHandler SetTestackTimeEvent;
		public delegate void SetTestackTimeHandler(object source, EventArgs e);

		/// <summary>
		/// The handler is copied to a local before the null check, so a subscriber removed on
		/// another thread between the check and the call cannot lead to a null invocation. The
		/// other On methods below follow the same pattern.
		/// </summary>
		public void OnSetTestackTimeEvent(EventArgs e)
		{
			var eventHandler = SetTestackTimeEvent;
			if (eventHandler != null)
			{
				eventHandler(this, e);
			}
		}

		public event CallProcessTapiActionHandler CallProcessTapiAction;
		/// <summary>
		/// Handlers return whether the message was processed. With several subscribers, the
		/// multicast call yields only the last handler's return value to CallProcessTapiAct.
		/// </summary>
		public delegate bool CallProcessTapiActionHandler(object source, CallProcessTapiActionEventArgs e);

		public event CallStartTapiSdkHandler CallStartTapiSdk;
		public delegate void CallStartTapiSdkHandler(object source, EventArgs e);

		public void OnCallStartTapiSdk(EventArgs e)
		{
			var eventHandler = CallStartTapiSdk;
			if (eventHandler != null)
			{
				eventHandler(this, e);
			}
		}
		public event CallUnregisterLineEventHandler CallUnregisterLine;
		public delegate void CallUnregisterLineEventHandler(object source, CallUnregisterLineEventArgs e);

		public void OnCallUnregisterLine(CallUnregisterLineEventArgs e)
		{
			var eventHandler = CallUnregisterLine;
			if (eventHandler != null)
			{
				eventHandler(this, e);
			}
		}


		/// <summary>
		/// Receives human-readable status texts passed through WriteSocketMsg, such as send
		/// results, received frames and reconnect notices.
		/// </summary>
		public event WriteSocketMsgEventHandler WriteSockMsg;
		public delegate void WriteSocketMsgEventHandler(object source, WriteSocketMsgEventArgs e);

		public event SocketIsConnectedHandler SocketIsConnected;

		public delegate void SocketIsConnectedHandler(object source, EventArgs e);

		public void OnSocketIsConnected(EventArgs e)
		{
			var eventHandler = SocketIsConnected;
			if (eventHandler != null)
			{
				eventHandler(this, e);
			}
		}

		public event TimerStartEventHandler TimerStart;

		public delegate void TimerStartEventHandler(object source, EventArgs e);

		public void OnTimerStart(EventArgs e)
		{
			var eventHandler = TimerStart;
			if (eventHandler != null)
			{
				eventHandler(this, e);
			}
		}

		public event TimerStopEventHandler TimerStop;

		public delegate void TimerStopEventHandler(object source, EventArgs e);

		public void OnTimerStop(EventArgs e)
		{
			var eventHandler = TimerStop;
			if (eventHandler != null)
			{
				eventHandler(this, e);
			}
		}

		#endregion

		#region "Socket-Verbindungsaufbau"

		/// <summary>
		/// Reads a big-endian 16-bit length with the first byte high and the second low: {0x01,
		/// 0x2C} gives 256 + 44 = 300. An empty array yields 0, which the receive chain treats as
		/// no payload.
		/// </summary>
		public static int MakeIntFromByte2(byte[] b)
		{
			if (b.Length > 0)
			{
				return b[0] << 8 | b[1];
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Inverse of MakeIntFromByte2: 300 gives {0x01, 0x2C}. Only the low 16 bits survive the
		/// byte casts, so 65536 encodes as {0x00, 0x00}, and a frame's payload has to stay below
		/// 65536 bytes to be read back correctly.
		/// </summary>
		public static byte[] MakeByte2FromInt(int i)
		{
			byte[] b = new byte[2];
			b[0] = (byte)(i >> 8);
			b[1] = (byte)i;
			return b;
		}

		//prepare bytes to send
		public static byte[] GetBytes2(byte[] msg)
		{
			// The frame is the two length bytes followed by the payload, so a 300-byte message
			// becomes 302 bytes starting with 0x01 0x2C.
			byte[] wholemsg = new byte[msg.Length + 2];
			TapiSocket.MakeByte2FromInt(msg.Length).CopyTo(wholemsg, 0);
			msg.CopyTo(wholemsg, 2);
			return wholemsg;
		}

		/// <summary>
		/// Serializes a TapiCom into one tapiaction element whose name attribute is the MsgType
		/// member name. It returns the UTF-8 bytes and gives the same text through msgStr for
		/// logging. Version, error and line are left out when null, and the number, endpoint and
		/// call identity elements are left out when null or empty. The gesendet, host and linecount
		/// elements are always written.
		/// </summary>
		public byte[] GetBytes(TapiSocket.TapiCom obj, out string msgStr)
		{
			System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();
			StringBuilder XMLString = new StringBuilder();

			try
			{
				StringWriter stringWriter = new StringWriter(XMLString);
				// Formatting.None puts no whitespace between elements, so the whole message is a
				// single line of text.
				XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter) { Formatting = Formatting.None };
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("tapiaction");

				//attribute
				xmlWriter.WriteStartAttribute("name");
				xmlWriter.WriteString(obj.Type.ToString());
				xmlWriter.WriteEndAttribute();

				xmlWriter.WriteStartElement("gesendet");
				// Local send time with milliseconds, for example 14:03:07.125.
				xmlWriter.WriteString(DateTime.Now.ToString("HH:mm:ss.fff"));
				xmlWriter.WriteEndElement();

				//Host
				xmlWriter.WriteStartElement("host");

				if (obj.Type.ToString() != "quit")
				{
					xmlWriter.WriteString(obj.Host);
				}
				xmlWriter.WriteEndElement();

				if (obj.Version != null)
				{
					xmlWriter.WriteStartElement("version");
					xmlWriter.WriteString(obj.Version);
					xmlWriter.WriteEndElement();
				}

				if (obj.ErrorMessage != null)
				{
					xmlWriter.WriteStartElement("error");
					xmlWriter.WriteString(obj.ErrorMessage);
					xmlWriter.WriteEndElement();
				}

				if (obj.Line != null)
				{
					xmlWriter.WriteStartElement("line");
					xmlWriter.WriteString(obj.Line);
					xmlWriter.WriteEndElement();
				}

				xmlWriter.WriteStartElement("linecount");
				// The invariant culture keeps the count as plain digits whatever the machine's
				// culture settings are.
				xmlWriter.WriteString(obj.LineCount.ToString(CultureInfo.InvariantCulture));
				xmlWriter.WriteEndElement();

				if (!string.IsNullOrEmpty(obj.CallerNumber))
				{
					xmlWriter.WriteStartElement("callerNumber");
					xmlWriter.WriteString(obj.CallerNumber);
					xmlWriter.WriteEndElement();
				}

				if (!string.IsNullOrEmpty(obj.CalledNumber))
				{
					xmlWriter.WriteStartElement("calledNumber");
					xmlWriter.WriteString(obj.CalledNumber);
					xmlWriter.WriteEndElement();
				}

				if (!string.IsNullOrEmpty(obj.ConnectedIdNumber))
				{
					xmlWriter.WriteStartElement("connectedIdNumber");
					xmlWriter.WriteString(obj.ConnectedIdNumber);
					xmlWriter.WriteEndElement();
				}

				if (!string.IsNullOrEmpty(obj.RedirectingIdNumber))
				{
					xmlWriter.WriteStartElement("redirectingIdNumber");
					xmlWriter.WriteString(obj.RedirectingIdNumber);
					xmlWriter.WriteEndElement();
				}

				if (!string.IsNullOrEmpty(obj.RedirectionIdNumber))
				{
					xmlWriter.WriteStartElement("redirectionIdNumber");
					xmlWriter.WriteString(obj.RedirectionIdNumber);
					xmlWriter.WriteEndElement();
				}

				if (!string.IsNullOrEmpty(obj.SocketRemoteEndPoint))
				{
					xmlWriter.WriteStartElement("connectorRemoteEndPoint");
					xmlWriter.WriteString(obj.SocketRemoteEndPoint);
					xmlWriter.WriteEndElement();
				}

				//CallIdentity
				if (!string.IsNullOrEmpty(obj.CallIdentity))
				{
					xmlWriter.WriteStartElement("callIdentity");
					xmlWriter.WriteString(obj.CallIdentity);
					xmlWriter.WriteEndElement();
				}

				// Closes tapiaction; WriteEndDocument then closes anything still open and ends the
				// document.
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
				xmlWriter.Close();

				stringWriter.Close();
				stringWriter.Dispose();
			}
			catch (Exception e)
			{
				this.TapiLog.Log(EventLogEntryType.Error, "TapiSocket - GetBytes" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);
			}

			// If serialization threw part way, the text written so far is still returned, so the
			// caller can send an incomplete document.
			msgStr = XMLString.ToString();

			return enc.GetBytes(XMLString.ToString());

		}

		/// <summary>
		/// Creates a fresh IPv4 TCP socket on every call and connects by server name and port,
		/// blocking until it succeeds or throws. It then sends Initconnector with Version and
		/// starts the receive chain, but the chain is only started when that send succeeded. Every
		/// failure is logged, reported through WriteSocketMsg and returned as false.
		/// </summary>
		public bool Connect()
		{
			try
			{
				TapiSocketObject = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				TapiSocketObject.Connect(Server, ServerPort);
				TapiLog.Log(EventLogEntryType.Information, "TapiSocketObject.Connect" + System.Environment.NewLine + "Server: " + Server + " - Port: " + ServerPort.ToString(), 10410);
				// Resets the receive state so the first read on the new socket is taken as a
				// length header.
				ReceiveLenght = true;

				// Passing linecount 0 leaves LineCount in _tapiComObj at the value from the
				// previous send.
				if (SendXml(MsgType.Initconnector, Version, null, null, null, null, 0))
				{
					TapiLog.Log(EventLogEntryType.Information, "TapiSocket: Connect() - initconnector gesendet" + System.Environment.NewLine + "Version: " + Version + System.Environment.NewLine, 10420);
					WriteSocketMsg("initconnector gesendet");
					// ReceiveXml returns at once after posting the first read; messages arrive
					// later through InitArgsCompleted on socket completion callbacks.
					ReceiveXml();
					return true;
				}
				else
				{
					TapiLog.Log(EventLogEntryType.Warning, "Connect - initconnector konnte nicht gesendet werden" + System.Environment.NewLine, 10400);
					return false;
				}
			}
			catch (SocketException ex1)
			{
				string msg = "SocketException - Connect" + System.Environment.NewLine + "Der Tapi-Connector konnte sich nicht am Tapi-Manager anmelden." + System.Environment.NewLine + ex1.Message + System.Environment.NewLine + "ServerName: " + Server + System.Environment.NewLine + "Port: " + ServerPort.ToString();
				TapiLog.Log(EventLogEntryType.Error, msg + System.Environment.NewLine, 10400);
				WriteSocketMsg(msg);
				return false;
			}
			catch (Exception e)
			{
				string msg = "Exception - Connect" + System.Environment.NewLine + "Der Tapi-Connector konnte sich nicht am Tapi-Manager anmelden." + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType() + System.Environment.NewLine;
				msg = msg + "Server: " + Server + System.Environment.NewLine;
				TapiLog.Log(EventLogEntryType.Error, msg + System.Environment.NewLine, 10400);
				WriteSocketMsg(msg);
				return false;
			}
		}

		/// <summary>
		/// Sends a plain-text probe, framed like XML messages but without XML, that reads "Test - "
		/// plus the current local time. It returns true only when the socket exists, reports
		/// Connected, and the blocking Send did not throw; a failure is reported but triggers no
		/// reconnect.
		/// </summary>
		public bool Test()
		{
			bool returnValue = false;
			string Format = "";
			if (DateTimeFormatInfo.CurrentInfo != null)
			{
				Format = DateTimeFormatInfo.CurrentInfo.FullDateTimePattern;
			}

			//' set milliseconds to 6 digits
			Format = Regex.Replace(Format, "(:ss|:s)", "$1.ffffff");
			string str = "Test - ";
			string test = str + DateTime.Now.ToLocalTime().ToString(Format);
			System.Text.UTF8Encoding v = new System.Text.UTF8Encoding();
			byte[] ack = v.GetBytes(test);
			byte[] msg = TapiSocket.GetBytes2(ack);

			if (this.TapiSocketObject != null)
			{
				WriteSocketMsg("Socket verbunden: " + TapiSocketObject.Connected.ToString());
				if (TapiSocketObject.Connected)
				{
					try
					{
						// The send buffer is sized to exactly this frame, as in the synchronous
						// path of SendXmlExtended.
						TapiSocketObject.SendBufferSize = msg.Length;
						TapiSocketObject.Send(msg);
						WriteSocketMsg(test + " gesendet");
						returnValue = true;
					}
					catch (SocketException ex1)
					{
						WriteSocketMsg("Test senden - SocketException" + System.Environment.NewLine + ex1.Message + System.Environment.NewLine + "ErrorCode: " + ex1.ErrorCode.ToString());
					}
					catch (Exception e)
					{
						WriteSocketMsg("Test senden" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name);
					}
				}
			}
			return returnValue;

		}

		/// <summary>
		/// Shuts down both directions, disconnects without allowing reuse, and then closes the
		/// socket whenever it exists, even after a failed shutdown. It returns true only when the
		/// graceful steps ran on a connected socket. Unlike Exit, the field stays set and
		/// SocketReconnect is unchanged, so a later send that finds the socket not connected may
		/// reconnect.
		/// </summary>
		public bool Disconnect()
		{
			bool returnValue = false;
			this.TapiLog.Log(EventLogEntryType.SuccessAudit, "TapiSocket - Disconnect aufgerufen");
			WriteSocketMsg("TapiSocket - Disconnect aufgerufen");

			if (this.TapiSocketObject != null && TapiSocketObject.Connected)
			{
				try
				{
					TapiSocketObject.Shutdown(SocketShutdown.Both);
					WriteSocketMsg("TapiSocket - Disconnect - Shutdown erfolgreich");
					TapiSocketObject.Disconnect(false);
					WriteSocketMsg("TapiSocket - Disconnect - Disconnect(false) erfolgreich");
					this.TapiLog.Log(EventLogEntryType.SuccessAudit, "TapiSocket - Disconnected erfolgreich");
					returnValue = true;

				}
				catch (Exception e)
				{
					this.TapiLog.Log(EventLogEntryType.Error, "TapiSocket.Disconect:" + System.Environment.NewLine + e.Message + System.Environment.NewLine);
				}
			}
			if (this.TapiSocketObject != null)
			{
				this.TapiSocketObject.Close();
			}

			return returnValue;

		}

		/// <summary>
		/// Runs the same shutdown, disconnect and close steps as Disconnect, then sets
		/// TapiSocketObject to null and SocketReconnect to false. Afterwards, SendXml and
		/// SendXmlExtended take their not-connected branch and no longer start a reconnect from
		/// there.
		/// </summary>
		public void Exit()
		{
			try
			{
				if (this.TapiSocketObject != null && this.TapiSocketObject.Connected)
				{
					try
					{
						TapiSocketObject.Shutdown(SocketShutdown.Both);
						TapiSocketObject.Disconnect(false);
						this.TapiLog.Log(EventLogEntryType.Information, "TapiSocket - Shutdown und Disconnect ausgeführt");
					}
					catch (Exception e)
					{
						this.TapiLog.Log(EventLogEntryType.Error, "TapiSocket - Shutdown - Disconnect " + e.Message);
					}
				}

				if (this.TapiSocketObject != null)
				{
					this.TapiSocketObject.Close();
					this.TapiLog.Log(EventLogEntryType.Information, "TapiSocket - Close ausgeführt");
					this.TapiSocketObject = null;
				}

				this.SocketReconnect = false;

			}
			catch (Exception e)
			{
				this.TapiLog.Log(EventLogEntryType.Error, "TapiSocket - Exit" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name);
			}
		}

		#endregion

		#region "Kommunikation mit TAPI Manager"

		//Sending XML Message
		public bool SendXml(TapiSocket.MsgType mtype, string version, string linename, string callernumber, string callednumber, string errorMsg, int linecount)
		{
			// Fills the shared _tapiComObj, serializes and frames it, and starts an asynchronous
			// send through SendAsyncXml. The connected, redirect and call identity fields are
			// cleared, so GetBytes leaves them out. True means the send was started, not that the
			// manager received it. On any exception it calls Reconnect and returns false without
			// resending the message, even when the reconnect succeeds.
			bool returnValue = false;

			try
			{
				if (this.TapiSocketObject != null && this.TapiSocketObject.Connected)
				{
					try
					{
						this._tapiComObj.Type = mtype;
						this._tapiComObj.Version = version;
						this._tapiComObj.Host = this.Host;
						this._tapiComObj.ErrorMessage = errorMsg;
						this._tapiComObj.CallerNumber = callernumber;
						this._tapiComObj.CalledNumber = callednumber;
						this._tapiComObj.Line = linename;
						this._tapiComObj.ConnectedIdNumber = string.Empty;
						this._tapiComObj.RedirectingIdNumber = string.Empty;
						this._tapiComObj.RedirectionIdNumber = string.Empty;
						this._tapiComObj.CallIdentity = string.Empty;

						// A count of 0 or below keeps the LineCount of the previous send. Connect
						// relies on this when it passes 0.
						if (linecount > 0)
						{
							this._tapiComObj.LineCount = linecount;
						}

						string outMsg;
						byte[] msg = TapiSocket.GetBytes2(this.GetBytes(this._tapiComObj, out outMsg));
						if (msg != null)
						{
							if (SendAsyncXml(msg))
							{
								// Only Active Directory name queries get an extra information
								// entry containing the full XML text.
								if (mtype == TapiSocket.MsgType.incalluseractivedirectoryname)
								{
									this.TapiLog.Log(EventLogEntryType.Information, "Die Abfrage des Active-Directory-Benutzernamens wurde an den TAPI Manager gesendet" + System.Environment.NewLine + outMsg, 23310);
								}
								returnValue = true;
							}
							else
							{
								this.TapiLog.Log(EventLogEntryType.Warning, "SendXml - Senden fehlgeschlagen" + System.Environment.NewLine + "Type: " + mtype.ToString() + System.Environment.NewLine, 10700);
							}
						}
						else
						{
							this.TapiLog.Log(EventLogEntryType.Warning, "Es ist keine Nachricht zum Senden vorhanden" + System.Environment.NewLine + "Type: " + mtype.ToString() + System.Environment.NewLine, 10700);
						}
					}
					catch (SocketException ex1)
					{
						if (mtype == TapiSocket.MsgType.incalluseractivedirectoryname)
						{
							this.TapiLog.Log(EventLogEntryType.Error, "Die Abfrage des Active-Directory-Benutzernamens konnte nicht an den TAPI Manager gesendet werden - SocketException" + System.Environment.NewLine + ex1.Message + " - ErrorCode: " + ex1.ErrorCode.ToString(), 23320);
						}
						string msg = "SendXML - Tapiline:" + linename + System.Environment.NewLine + "Typ: " + mtype.ToString() + System.Environment.NewLine + "SocketException - sendXML" + System.Environment.NewLine + ex1.Message;
						this.TapiLog.Log(EventLogEntryType.Error, msg + System.Environment.NewLine, 10700);
						WriteSocketMsg(msg);

						if (Reconnect())
						{
							this.TapiLog.Log(EventLogEntryType.Information, "SendXML - Reconnect nach SocketException erfolgreich"+ Environment.NewLine + "Type: " + mtype.ToString() + Environment.NewLine + "Tapiline: " + linename + Environment.NewLine + "Nummer: " + callernumber + Environment.NewLine, 10390);
						}
						return false;
					}
					catch (Exception e)
					{
						if (mtype == TapiSocket.MsgType.incalluseractivedirectoryname)
						{
							this.TapiLog.Log(EventLogEntryType.Error, "Die Abfrage des Active-Directory-Benutzernamens konnte nicht an den TAPI Manager gesendet werden" + System.Environment.NewLine + e.Message, 23320);
						}

						string msg = "SendXML - Tapiline:" + linename + System.Environment.NewLine + "Typ: " + mtype.ToString() + System.Environment.NewLine + "Exception - sendXML" + System.Environment.NewLine + e.Message;
						this.TapiLog.Log(EventLogEntryType.Error, msg + System.Environment.NewLine, 10700);
						WriteSocketMsg(msg);

						if (Reconnect())
						{
							this.TapiLog.Log(EventLogEntryType.Information, "SendXML - Reconnect nach " + e.GetType().Name + " erfolgreich" + Environment.NewLine + "Type: " + mtype.ToString() + Environment.NewLine + "Tapiline: " + linename + Environment.NewLine + "Nummer: " + callernumber + Environment.NewLine, 10390);
						}
						return false;
					}
				}
				else
				{
					this.TapiLog.Log(EventLogEntryType.Warning, "SendXML - Der Socket ist nicht verbunden" + System.Environment.NewLine + "Type: " + mtype.ToString(), 10700);
					// SocketReconnect is checked only in this not-connected branch. The exception
					// branches above and below call Reconnect regardless of it.
					if (this.SocketReconnect)
					{
						if (Reconnect())
						{
							this.TapiLog.Log(EventLogEntryType.Information, "SendXML - Der Socket war nicht verbunden - Reconnect", 10700);
						}
					}
					return false;
				}
			}
			catch (Exception e)
			{
				this.TapiLog.Log(EventLogEntryType.Error, "SendXML - Exception: Type: " + e.GetType().Name + System.Environment.NewLine + e.Message + System.Environment.NewLine, 10700);
				if (this.Reconnect())
				{
					this.TapiLog.Log(EventLogEntryType.Information, "SendXML - Reconnect erfolgreich" + System.Environment.NewLine, 10390);
				}
				return false;
			}
			return returnValue;

		}

		// Sending XML Message - with additional parameters
		public bool SendXmlExtended(bool async, MsgType mtype, string connectorVersion, string linename, string callernumber, string callednumber, string errorMsg, string connectedidnumber, string redirectingidnumber, string redirectionidnumber, string callIdentity, out string outMsgStr)
		{
			// Works like SendXml, but sets every id field and the call identity from the
			// arguments. It never touches LineCount, so the value last set through SendXml goes
			// out again. The caller chooses between a blocking Send and SendAsyncXml. outMsgStr
			// receives the XML as soon as it is built, so it is available even when the send then
			// fails; it stays empty when the socket is not connected.
			bool returnValue = false;

			outMsgStr = string.Empty;

			try
			{
				if (this.TapiSocketObject != null && this.TapiSocketObject.Connected)
				{
					try
					{
						this._tapiComObj.Type = mtype;
						this._tapiComObj.Version = connectorVersion;
						this._tapiComObj.Host = this.Host;
						this._tapiComObj.ErrorMessage = errorMsg;
						this._tapiComObj.CallerNumber = callernumber;
						this._tapiComObj.CalledNumber = callednumber;
						this._tapiComObj.Line = linename;
						this._tapiComObj.ConnectedIdNumber = connectedidnumber;
						this._tapiComObj.RedirectingIdNumber = redirectingidnumber;
						this._tapiComObj.RedirectionIdNumber = redirectionidnumber;
						this._tapiComObj.CallIdentity = callIdentity;

						string outMsg;

						byte[] B = this.GetBytes(this._tapiComObj, out outMsg);

						outMsgStr = outMsg;

						byte[] msg = TapiSocket.GetBytes2(B);
						if (msg != null)
						{
							if (!async)
							{

								// Blocking path: the byte count returned by Send is logged, and
								// the result is true once Send returns without throwing.
								this.TapiSocketObject.SendBufferSize = msg.Length;
								int sent = this.TapiSocketObject.Send(msg);
								this.TapiLog.Log(EventLogEntryType.Information, sent + " bytes synchron gesendet" + System.Environment.NewLine + @"Type: " + mtype, 0, 5);
								if (mtype == TapiSocket.MsgType.incalluseractivedirectoryname)
								{
									this.TapiLog.Log(EventLogEntryType.Information, "Die Abfrage des Active-Directory-Benutzernamens wurde an den TAPI Manager gesendet" + System.Environment.NewLine + outMsg, 23310);
								}

								returnValue = true;

							}
							else
							{
								// When SendAsyncXml returns false, the result stays false and no
								// reconnect is started, unlike the exception paths.
								if (this.SendAsyncXml(msg))
								{
									this.TapiLog.Log(EventLogEntryType.Information, msg.Length + " bytes asynchron gesendet" + System.Environment.NewLine + @"Type: " + mtype, 0, 5);
									if (mtype == TapiSocket.MsgType.incalluseractivedirectoryname)
									{
										this.TapiLog.Log(EventLogEntryType.Information, "Die Abfrage des Active-Directory-Benutzernamens wurde an den TAPI Manager gesendet" + System.Environment.NewLine + outMsg, 23310);
									}
									returnValue = true;
								}
							}
						}
						else
						{
							this.TapiLog.Log(EventLogEntryType.Warning, "Es ist keine Nachricht zum Senden vorhanden" + System.Environment.NewLine + "Type: " + mtype.ToString());
						}
					}
					catch (SocketException ex1)
					{
						if (mtype == TapiSocket.MsgType.incalluseractivedirectoryname)
						{
							this.TapiLog.Log(EventLogEntryType.Error, "Die Abfrage des Active-Directory-Benutzernamens konnte nicht an den TAPI Manager gesendet werden - SocketException" + System.Environment.NewLine + ex1.Message + " - ErrorCode: " + ex1.ErrorCode.ToString(), 23320);
						}

						string msg = "SendXMLExtended - Tapiline:" + linename + System.Environment.NewLine + "Typ: " + mtype.ToString() + System.Environment.NewLine + "SocketException - sendXML" + System.Environment.NewLine + ex1.Message;
						this.TapiLog.Log(EventLogEntryType.Error, msg + System.Environment.NewLine);
						WriteSocketMsg(msg);

						if (Reconnect())
						{
							this.TapiLog.Log(EventLogEntryType.Information, "SendXML - Reconnect nach SocketException erfolgreich" + System.Environment.NewLine + "Type: " + mtype.ToString() + System.Environment.NewLine + "Tapiline: " + linename + System.Environment.NewLine + "Nummer: " + callernumber);
						}
						return false;
					}
					catch (Exception e)
					{
						if (mtype == TapiSocket.MsgType.incalluseractivedirectoryname)
						{
							this.TapiLog.Log(EventLogEntryType.Error, "Die Abfrage des Active-Directory-Benutzernamens konnte nicht an den TAPI Manager gesendet werden" + System.Environment.NewLine + e.Message, 23320);
						}
						string msg = "SendXMLExtended - Tapiline:" + linename + System.Environment.NewLine + "Typ: " + mtype.ToString() + System.Environment.NewLine + "Exception - sendXML" + System.Environment.NewLine + e.Message;
						this.TapiLog.Log(EventLogEntryType.Error, msg + System.Environment.NewLine);
						WriteSocketMsg(msg);

						if (Reconnect())
						{
							this.TapiLog.Log(EventLogEntryType.Information, "SendXML - Reconnect nach " + e.GetType().Name + " erfolgreich" + Environment.NewLine + "Type: " + mtype.ToString() + Environment.NewLine + "Tapiline: " + linename + Environment.NewLine + "Nummer: " + callernumber + Environment.NewLine);
						}
						return false;
					}
				}
				else
				{
					this.TapiLog.Log(EventLogEntryType.Information, "SendXMLExtended - Die Verbindung zum TAPI-Manager ist unterbrochen" + Environment.NewLine + "Type: " + mtype.ToString());

					if (this.SocketReconnect)
					{
						if (Reconnect())
						{
							this.TapiLog.Log(EventLogEntryType.Information, "SendXMLExtended - Der Socket war nicht verbunden - Reconnect erfolgreich");
						}

					}
					return false;
				}
			}
			catch (Exception e)
			{
				this.TapiLog.Log(EventLogEntryType.Error, "SendXMLExtended - Exception: Type: " + e.GetType().Name + Environment.NewLine + e.Message + Environment.NewLine);

				if (this.Reconnect())
				{
					this.TapiLog.Log(EventLogEntryType.Information, "SendXMLExtended - Reconnect erfolgreich" + Environment.NewLine);
				}
				return false;
			}
			return returnValue;

		}

		/// <summary>
		/// Set true by the constructor and false only by Exit. It is read only where a send finds
		/// the socket not connected.
		/// </summary>
		public bool SocketReconnect;

		/// <summary>
		/// Tears down the current socket with SocketClose and then runs Connect even when closing
		/// failed. It returns true only when Connect succeeded, which includes sending
		/// Initconnector and starting a new receive chain on the new socket.
		/// </summary>
		public bool Reconnect()
		{
			bool returnValue = false;
			try
			{
				WriteSocketMsg("Reconnect aufgerufen");
				this.TapiLog.Log(EventLogEntryType.Warning, "Reconnect aufgerufen" + System.Environment.NewLine);
				if (!this.SocketClose())
				{
					this.TapiLog.Log(EventLogEntryType.Error, "Reconnect - SocketClose fehlgeschagen" + System.Environment.NewLine);
				}

				if (!this.Connect())
				{
					this.TapiLog.Log(EventLogEntryType.Error, "Reconnect - Connect fehlgeschlagen" + System.Environment.NewLine);
				}
				else
				{
					this.ReceiveLenght = true;
					returnValue = true;
				}
			}
			catch (Exception e)
			{
				this.TapiLog.Log(EventLogEntryType.Error, "TapiSocket - Reconnect(MsgType)" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);
			}

			return returnValue;
		}

		/// <summary>
		/// Closes the TCP/IP Socket
		/// </summary>
		/// <returns>Success of closing</returns>
		public bool SocketClose()
		{
			// First Shutdown, because Close doesn't immediately close
			// TCP connection.
			try
			{
				// Each stage has its own try block, so an error is logged with the stage name and
				// returns false at once. A failed Shutdown therefore skips Disconnect and Close.
				if (this.TapiSocketObject != null && this.TapiSocketObject.Connected)
				{
					this.TapiSocketObject.Shutdown(SocketShutdown.Both);
				}
			}
			catch (Exception ex1)
			{
				this.TapiLog.Log(EventLogEntryType.Error, "SocketClose: Shutdown " + ex1.Message + System.Environment.NewLine);
				return false;
			}
			try
			{
				if (this.TapiSocketObject != null && this.TapiSocketObject.Connected)
				{
					this.TapiSocketObject.Disconnect(false);
				}
			}
			catch (Exception ex1)
			{
				this.TapiLog.Log(EventLogEntryType.Error, "Reconnect: Socket.Disconnect " + ex1.Message + System.Environment.NewLine);
				return false;
			}
			try
			{
				if (this.TapiSocketObject != null)
				{
					// Close runs even for a socket that never connected, so its handle is released
					// either way.
					this.TapiSocketObject.Close();
				}
			}
			catch (Exception ex1)
			{
				this.TapiLog.Log(EventLogEntryType.Error, "Reconnect: Socket.Close " + ex1.Message + System.Environment.NewLine);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Builds a new TapiCom from a received tapiaction element. The name attribute is parsed
		/// case-insensitively, so "incall" gives Incall and a numeric text such as "17" also gives
		/// Incall. A name that matches no member gives Unknown, and a missing attribute leaves the
		/// default Connectorack (value 0). Missing child elements become string.Empty. Version,
		/// linecount and the connected and redirect ids are not read and stay null or 0.
		/// </summary>
		public TapiCom Init(XElement receivedXML)
		{
			TapiCom res = new TapiCom();

			try
			{
				try
				{
					XAttribute attr = receivedXML.Attribute("name");
					if (attr != null)
					{
						res.Type = (MsgType)Enum.Parse(res.Type.GetType(), attr.Value, true);
					}

				}
				catch
				{
					res.Type = MsgType.Unknown;
				}

				XElement _host = receivedXML.Element("host");
				res.Host = _host != null ? _host.Value : string.Empty;

				XElement _line = receivedXML.Element("line");
				res.Line = _line != null ? _line.Value : string.Empty;

				XElement _callerNumber = receivedXML.Element("callerNumber");
				res.CallerNumber = _callerNumber != null ? _callerNumber.Value : string.Empty;

				XElement _calledNumber = receivedXML.Element("calledNumber");
				res.CalledNumber = _calledNumber != null ? _calledNumber.Value : string.Empty;

				XElement _error = receivedXML.Element("error");
				res.ErrorMessage = _error != null ? _error.Value : string.Empty;

				XElement _socketRemoteEndPoint = receivedXML.Element("connectorRemoteEndPoint");
				res.SocketRemoteEndPoint = _socketRemoteEndPoint != null ? _socketRemoteEndPoint.Value : string.Empty;

				XElement _ActiveDirectoryName = receivedXML.Element("activedirectoryname");
				res.ActiveDirectoryName = _ActiveDirectoryName != null ? _ActiveDirectoryName.Value : string.Empty;

				XElement _CallIdentity = receivedXML.Element("callIdentity");
				res.CallIdentity = _CallIdentity != null ? _CallIdentity.Value : string.Empty;

			}
			catch (Exception e)
			{
				TapiLog.Log(EventLogEntryType.Error, "TapiSocket - Init" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);
			}

			return res;

		}

		/// <summary>
		/// Starts an asynchronous send of an already framed message; SendArgsCompleted logs its
		/// outcome. It returns true once the send was started without an exception, and false when
		/// there is no socket or something threw.
		/// </summary>
		public bool SendAsyncXml(byte[] msg)
		{
			bool returnValue = false;
			try
			{
				if (this.TapiSocketObject != null)
				{
					SocketAsyncEventArgs sendArgs = new SocketAsyncEventArgs();
					sendArgs.SetBuffer(msg, 0, msg.Length);
					sendArgs.UserToken = this.TapiSocketObject;
					sendArgs.Completed += this.SendArgsCompleted;

					//Falls die Nachricht vollständig synchron gesendet wird muss manuell ein Completed Ereigis ausgelöst werden
					if (!this.TapiSocketObject.SendAsync(sendArgs))
					{
						this.SendArgsCompleted(null, sendArgs);
					}

					string basestr = new System.Text.UTF8Encoding().GetString(msg);
					// Drops the two characters decoded from the length prefix, so the log entry
					// starts at the XML text.
					string forLoggingStr = basestr.Substring(2);

					this.TapiLog.Log(EventLogEntryType.Information, "SendAsyncXml - Nachricht wurde asynchron gesendet - Länge: " + msg.Length.ToString() + System.Environment.NewLine + forLoggingStr, 10790, 4);
					sendArgs.Dispose();

					returnValue = true;
				}
				else
				{
					this.TapiLog.Log(EventLogEntryType.Warning, "SendAsyncXml - Nachricht kann nicht gesendet werden - Länge: " + msg.Length.ToString() + System.Environment.NewLine, 10700);
				}
			}
			catch (Exception e)
			{
				this.TapiLog.Log(EventLogEntryType.Error, "SendAsyncXml - Exception" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name);
			}

			return returnValue;

		}

		/// <summary>
		/// Logs a finished send: the bytes transferred on success, otherwise the last operation and
		/// the SocketError. It neither retries nor reconnects, so a failed asynchronous send shows
		/// up only in the log.
		/// </summary>
		private void SendArgsCompleted(object sender, SocketAsyncEventArgs e)
		{
			try
			{
				byte[] data = e.Buffer;
				string msg = new System.Text.UTF8Encoding().GetString(data);
				string forLoggingStr = msg.Substring(2);

				if (e.LastOperation == SocketAsyncOperation.Send && e.SocketError == SocketError.Success)
				{

					this.TapiLog.Log(EventLogEntryType.Information, "SendArgsCompleted - BytesTransfered: " + e.BytesTransferred.ToString() + System.Environment.NewLine + forLoggingStr, 10780, 4);
				}
				else
				{
					this.TapiLog.Log(EventLogEntryType.Information, "SendArgsCompleted - LastOperation: " + e.LastOperation.ToString() + System.Environment.NewLine + " - SocketError: " + e.SocketError.ToString() + System.Environment.NewLine + "Länge der Nachricht: " + e.Buffer.Length.ToString() + " bytes" + System.Environment.NewLine + forLoggingStr, 10785, 4);
					return;
				}
			}
			catch (Exception ex1)
			{
				this.TapiLog.Log(EventLogEntryType.Error, "sendArgs_Completed - Exception" + System.Environment.NewLine + ex1.Message + System.Environment.NewLine + "ExceptionType: " + ex1.GetType().Name + System.Environment.NewLine, 10700);
			}
			e.Dispose();

		}

		/// <summary>
		/// Args of the first header read posted by ReceiveXml. They are kept in a field so
		/// InitArgsCompleted can dispose them after a payload has been handled or has failed.
		/// </summary>
		SocketAsyncEventArgs _initArgs;

		/// <summary>
		/// Starts the receive chain by posting a read of the 2-byte length header. Every later read
		/// is posted from InitArgsCompleted, so this is called once per connection, from Connect.
		/// </summary>
		public void ReceiveXml()
		{
			try
			{
				this.TapiLog.Log(EventLogEntryType.Information, "ReceiveXML aufgerufen", 10610, 4);

				try
				{
					this._initArgs = new SocketAsyncEventArgs();
					this._initArgs.SetBuffer(new byte[2], 0, 2);
					this._initArgs.UserToken = this.TapiSocketObject;
					this._initArgs.Completed += this.InitArgsCompleted;

				}
				catch (Exception e)
				{
					string msg = "ReceiveXML - initialisiere SocketAsyncEventArgs - Object" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name + System.Environment.NewLine;
					this.TapiLog.Log(EventLogEntryType.Error, msg, 10600);
				}

				try
				{
					//Falls die Nachricht vollständig synchron gesendet wird muss manuell ein Completed Ereigis ausgelöst werden
					if (!this.TapiSocketObject.ReceiveAsync(this._initArgs))
					{
						this.InitArgsCompleted(null, this._initArgs);
					}
				}
				catch (SocketException ex1)
				{
					this.TapiLog.Log(EventLogEntryType.Error, "SocketException: receiveXML" + System.Environment.NewLine + ex1.Message + System.Environment.NewLine, 10600);
				}
				catch (Exception exc)
				{
					this.TapiLog.Log(EventLogEntryType.Error, "Exception: receiveXML" + System.Environment.NewLine + exc.Message + System.Environment.NewLine, 10600);
				}
			}
			catch (Exception e)
			{
				this.TapiLog.Log(EventLogEntryType.Error, "TapiSocket - ReceiveXML" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name + System.Environment.NewLine, 10600);
			}

		}

		/// <summary>
		/// Passes a parsed message to the CallProcessTapiAction subscribers and returns their
		/// verdict. With no subscriber, the message counts as handled and the result is true. A
		/// SecurityException is logged as a warning and also yields true, while any other exception
		/// yields false.
		/// </summary>
		public bool CallProcessTapiAct(TapiSocket.TapiCom tapiComObj)
		{
			bool returnValue = false;
			try
			{
				if (this.CallProcessTapiAction != null)
				{
					CallProcessTapiActionEventArgs processTapiActionEvent = new CallProcessTapiActionEventArgs(tapiComObj);
					returnValue = this.CallProcessTapiAction(this, processTapiActionEvent);
				}
				else
				{
					returnValue = true;
				}
			}
			catch (SecurityException e)
			{
				this.TapiLog.Log(EventLogEntryType.Warning, "CallProcessTapiAction - SecurityException" + Environment.NewLine + e.Message + Environment.NewLine + "Action: " + e.Action.ToString() + Environment.NewLine);
				returnValue = true;
				return returnValue;
			}
			catch (Exception e)
			{
				this.TapiLog.Log(EventLogEntryType.Error, "CallProcessTapiAct - Exception" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);
				returnValue = false;
				return returnValue;
			}

			return returnValue;

		}

		/// <summary>
		/// Raises WriteSockMsg with a status text. Exceptions from handlers are logged and not
		/// rethrown, so a failing handler cannot break the send, receive or reconnect paths that
		/// report through here.
		/// </summary>
		public void WriteSocketMsg(string msg)
		{
			try
			{
				if (this.WriteSockMsg != null)
				{
					WriteSocketMsgEventArgs writeMsg = new WriteSocketMsgEventArgs(msg);
					this.WriteSockMsg(this, writeMsg);
				}
			}
			catch (Exception e)
			{
				this.TapiLog.Log(EventLogEntryType.Error, "TapiSocket - WriteSocketMsg" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);
			}
		}
		#endregion

		/// <summary>
		/// Completion handler of the receive chain, working as a small state machine. A partial
		/// read first posts a follow-up read into the rest of the same buffer. A full buffer is
		/// then either the 2-byte header (ReceiveLenght true), which sizes a new buffer and posts
		/// the payload read, or the payload (false), which is decoded, parsed and dispatched before
		/// a fresh header read is posted. A failed or non-receive completion posts nothing, which
		/// ends the chain.
		/// </summary>
		private void InitArgsCompleted(object sender, SocketAsyncEventArgs e)
		{
			try
			{
				if (e.LastOperation == SocketAsyncOperation.Receive && e.SocketError == SocketError.Success)
				{
					// Keep reading until the current buffer is completely filled. The rest is read
					// with new args into the same buffer, because e is disposed below.
					if (e.BytesTransferred > 0 && e.Offset + e.BytesTransferred < e.Buffer.Length && this.TapiSocketObject != null)
					{
						SocketAsyncEventArgs restArgs = new SocketAsyncEventArgs();
						restArgs.SetBuffer(e.Buffer, e.Offset + e.BytesTransferred, e.Buffer.Length - e.Offset - e.BytesTransferred);
						restArgs.UserToken = e.UserToken;
						restArgs.Completed += this.InitArgsCompleted;
						if (!this.TapiSocketObject.ReceiveAsync(restArgs))
						{
							this.InitArgsCompleted(null, restArgs);
						}
					}
					else if (ReceiveLenght)
					{
						//Die ersten zwei Bytes enthalten die Länge der Nachricht
						byte[] data = e.Buffer;
						// Only the first two bytes are read: a header {0x00, 0x50} announces 80
						// payload bytes.
						int length = TapiSocket.MakeIntFromByte2(data);
						// A length of 0 posts no payload read, so receiving stops. This happens,
						// for example, when a zero-byte read leaves the fresh header buffer all
						// zeros after the peer closed.
						if (length > 0)
						{
							try
							{
								// The same args are reused for the payload, with a buffer of
								// exactly the announced size, so the decode below sees exactly one
								// message.
								e.SetBuffer(new byte[length], 0, length);
							}
							catch (Exception ex1)
							{
								this.TapiLog.Log(EventLogEntryType.Error, "InitArgs_Completed - Receive: SetBuffer" + System.Environment.NewLine + ex1.Message + System.Environment.NewLine + "ExceptionType: " + ex1.GetType().Name + System.Environment.NewLine);
								e.Dispose();
								_initArgs.Dispose();
								return;
							}

							// Set before the read is posted, so the completion of that read is
							// treated as payload.
							this.ReceiveLenght = false;
							if (this.TapiSocketObject != null)
							{
								try
								{
									//Falls die Nachricht vollständig synchron gesendet wird muss manuell ein Completed Ereigis ausgelöst werden
									if (!this.TapiSocketObject.ReceiveAsync(e))
									{
										this.InitArgsCompleted(null, e);
									}
								}
								catch (SocketException ex1)
								{
									this.TapiLog.Log(EventLogEntryType.Error, "InitArgs_Completed - ReceiveAsync - SocketException" + System.Environment.NewLine + "receiveLenght: true" + System.Environment.NewLine + ex1.Message + System.Environment.NewLine);
								}
								catch (Exception e1)
								{
									this.TapiLog.Log(EventLogEntryType.Error, "InitArgs_Completed - ReceiveAsync - Exception" + System.Environment.NewLine + "receiveLenght: true" + System.Environment.NewLine + e1.Message + System.Environment.NewLine);
								}

							}
						}
						e.Dispose();

					}
					else
					{
						System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();
						byte[] data = e.Buffer;
						string strReceivedData;

						try
						{
							// The whole buffer is decoded because it was sized to the announced
							// length and filled by the reads above.
							strReceivedData = enc.GetString(data, 0, data.Length);
						}
						catch (Exception e1)
						{
							this.TapiLog.Log(EventLogEntryType.Error, "InitArgs_Completed - enc.GetString" + System.Environment.NewLine + "Buffersize: " + data.Length.ToString() + " - receiveLenght: " + this.ReceiveLenght.ToString() + System.Environment.NewLine + e1.Message + System.Environment.NewLine);
							return;
						}

						if (strReceivedData != string.Empty)
						{
							TapiLog.Log(EventLogEntryType.Information, "InitArgsCompleted - Empfangen: " + strReceivedData, 0, 5);
							WriteSocketMsg("Empfangen:" + System.Environment.NewLine + strReceivedData);
							XElement XMLData = null;

							// Frames starting with "Test" are probes like the ones Test sends.
							// They are only reported, never parsed or dispatched.
							if (!strReceivedData.StartsWith("Test"))
							{
								try
								{
									XMLData = XElement.Parse(strReceivedData);
								}
								catch (XmlException ex2)
								{
									string msg = "TapiSocket - InitArgsCompleted - Parse empfangene Nachricht - XmlException" + System.Environment.NewLine + strReceivedData + System.Environment.NewLine + ex2.Message;
									this.TapiLog.Log(EventLogEntryType.Error, msg);
									WriteSocketMsg(msg);
								}
								catch (Exception exc)
								{
									string msg = "TapiSocket - InitArgsCompleted - Parse empfangene Nachricht" + System.Environment.NewLine + strReceivedData + System.Environment.NewLine + exc.Message + System.Environment.NewLine + "ExceptionType: " + exc.GetType().Name;
									this.TapiLog.Log(EventLogEntryType.Error, msg);
									WriteSocketMsg(msg);
								}
							}
							else
							{
								WriteSocketMsg("Test empfangen");
							}

							// Only text that parsed as XML reaches Init and the subscribers. After
							// a parse error, the error is reported and the chain still goes on to
							// the next header.
							if (XMLData != null)
							{ // Init Manager->ConnectorThread
								TapiCom res = this.Init(XMLData);
								try
								{
									// A false verdict only logs and disposes the args. The next
									// header read below is still posted with new args, so
									// receiving continues.
									if (!this.CallProcessTapiAct(res))
									{
										this.TapiLog.Log(EventLogEntryType.Warning, "InitArgs_Completed - CallProcessTapiAction fehlgeschlagen" + System.Environment.NewLine + "Tapiline: " + res.Line + System.Environment.NewLine);
										e.Dispose();
										_initArgs.Dispose();
									}
								}
								catch (NullReferenceException ex1)
								{
									this.TapiLog.Log(EventLogEntryType.Error, "InitArgs_Completed - NullReferenzException - CallProcessTapiAct" + System.Environment.NewLine + "res.Type = " + res.Type.ToString() + System.Environment.NewLine + "StackTrace: " + ex1.StackTrace + System.Environment.NewLine + "Source: " + ex1.Source);
									e.Dispose();
									_initArgs.Dispose();
								}
								catch (Exception exc)
								{
									this.TapiLog.Log(EventLogEntryType.Error, "InitArgs_Completed - Exception - CallProcessTapiAct" + System.Environment.NewLine + "res.Type = " + res.Type.ToString() + System.Environment.NewLine + "receiveLenght: " + this.ReceiveLenght.ToString() + System.Environment.NewLine + exc.Message + System.Environment.NewLine + "ExceptionType: " + exc.GetType().Name);
									e.Dispose();
									_initArgs.Dispose();
								}
							}
						}
						// Switches back to header mode and posts a fresh 2-byte read with new
						// args, because e and _initArgs are disposed here. This starts the next
						// round of the chain.
						this.ReceiveLenght = true; //Naechste Runde
						_initArgs.Dispose();
						SocketAsyncEventArgs recArgs = new SocketAsyncEventArgs();
						recArgs.SetBuffer(new Byte[2], 0, 2);
						recArgs.UserToken = e.UserToken;
						recArgs.Completed += new EventHandler<SocketAsyncEventArgs>(this.InitArgsCompleted);
						e.Dispose();
						if (this.TapiSocketObject != null)
						{
							try
							{
								//Falls die Nachricht vollständig synchron gesendet wird muss manuell ein Completed Ereignis ausgelöst werden
								if (!this.TapiSocketObject.ReceiveAsync(recArgs))
								{
									this.InitArgsCompleted(null, recArgs);
								}
							}
							catch (SocketException ex1)
							{
								this.TapiLog.Log(EventLogEntryType.Error, "InitArgs_Completed - ReceiveAsync - SocketException" + System.Environment.NewLine + "receiveLenght: false" + System.Environment.NewLine + ex1.Message + System.Environment.NewLine);
							}
							catch (Exception e1)
							{
								this.TapiLog.Log(EventLogEntryType.Error, "InitArgs_Completed - ReceiveAsync" + System.Environment.NewLine + "receiveLenght: false" + System.Environment.NewLine + e1.Message + System.Environment.NewLine + "ExceptionType: " + e1.GetType().Name);
							}
						}


					}
				}
			}
			catch (SocketException ex1)
			{
				this.TapiLog.Log(EventLogEntryType.Error, "InitArgs_Completed - SocketException" + System.Environment.NewLine + ex1.Message + System.Environment.NewLine + "ErrorCode: " + ex1.ErrorCode.ToString());
			}
			catch (Exception exc)
			{
				this.TapiLog.Log(EventLogEntryType.Error, "InitArgs_Completed" + System.Environment.NewLine + exc.Message + System.Environment.NewLine + "ExceptionType: " + exc.GetType().Name + System.Environment.NewLine);
			}
			e.Dispose();
		}

		#region "Statische Elemente"

		/// <summary>
		/// Value type that carries one message in either direction: GetBytes writes it out and Init
		/// reads it in. As a struct, it is copied when passed to GetBytes or returned from Init, so
		/// changing a copy does not affect _tapiComObj.
		/// </summary>
		public struct TapiCom
		{
			/// <summary>
			/// Sent as the member name in the name attribute and read back by Init by name or by
			/// number.
			/// </summary>
			public MsgType Type;
			public string Version;
			public string Host;
			public string Line;
			public int LineCount;
			public string DialableAddress;
			public string CallerNumber;
			public string CalledNumber;
			public string ErrorMessage;
			public string SocketRemoteEndPoint;
			public string ConnectedIdNumber;
			public string RedirectingIdNumber;
			public string RedirectionIdNumber;
			public string CallIdentity;
			public string ActiveDirectoryName;
		}

		public struct TapiLine
		{
			public string Linename;

			public string Number;
		}

		/// <summary>
		/// Members travel by name, through ToString in GetBytes and Enum.Parse in Init, so renaming
		/// a member changes the text on the wire. The trailing numbers count members in order and
		/// would shift if a member were inserted. The default value 0 is Connectorack, which Init
		/// keeps when no name attribute is present.
		/// </summary>
		public enum MsgType
		{
			Connectorack,   //0
			Abmelden,       //1
			Clientready,    //2
			Outcallerror,   //3
			Outcalldialerror,//4
			Endoutcallerror,//5
			Outcallsuccess, //6
			Outcallbusy,    //7
			/// <summary>
			/// Sent by Connect as the first message on each new socket, carrying Version.
			/// </summary>
			Initconnector,  //8
			Addline,        //9
			Addlineack,     //10
			Addlineerror,   //11
			Removeline,     //12
			Removelineack,  //13
			Removealllines, //14
			Clientquit,     //15
			Connectorquit,  //16
			Incall,         //17
			Outcall,        //18
			Connected,      //19
			Disconnected,   //20
			Hold,           //21
			Connectorbusy,  //22
			Endcall,        //23
			Endoutcall,     //24
			Endoutcallack,  //25
			/// <summary>
			/// Assigned by Init when the name attribute matches no member.
			/// </summary>
			Unknown,        //26
			Error,          //27
			Connectortest,  //28
			Connectortestack,//29
			Connectorstatus,//30
			Connectorstatusack,//31
			Inprogress,     //32
			/// <summary>
			/// Sends of this type write extra log entries with the full XML on success, and
			/// dedicated error entries on failure, in both send methods.
			/// </summary>
			incalluseractivedirectoryname,//33
			incalluseractivedirectorynameack,
		}

		#endregion

	}
}
