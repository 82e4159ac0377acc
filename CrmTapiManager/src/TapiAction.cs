/*
 * Represents one message carried as a tapiaction XML document. The constructors decode UTF-8 bytes
 * or take a string, parse it with XmlDocument and pass it to Init, which copies the root's child
 * elements into the public fields. GetXml, GetXmlStr and GetBuffer write the current fields back
 * out as XML. Parsing and writing are not symmetric: Init reads versions, registration and dataset
 * ids, which GetXml never writes, and GetXml writes popup, founds and flag elements that Init
 * never reads. The constructors catch errors from LoadXml and Init and log them to a SysLog,
 * leaving a partly filled object. SetConnectorDaten and GetOutcallDaten copy selected fields,
 * together with a socket, into connector and outcall data objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Torvarix.SysTools;


namespace CrmTapiManager
{
	/// <summary>
	/// The fields are public and can be changed. The parsing constructors fill them through Init;
	/// the log-only constructor leaves them at their defaults.
	/// </summary>
	public class TapiAction
	{
		public Guid UserId;					// die Guid des derzeit aktiven CalleryUsers

		public int LCID;						// die Sprache des library resources - Datei insbesondere für Englisch.

		/// <summary>
		/// Init fills this from currDatasetid and then from datasetid, so when both are present
		/// datasetid wins. GetXml never writes it.
		/// </summary>
		public Guid CurrDatasetId;

		/// <summary>
		/// Guid.Empty unless newDatasetid has text. GetXml does not write it.
		/// </summary>
		public Guid NewDatasetId;

		/// <summary>
		/// Parsed from incallVersion with three or four dot-separated parts. A missing or empty
		/// element gives new Version(), that is 0.0. A malformed one is logged and leaves the field
		/// unchanged, which is null on a new object.
		/// </summary>
		public Version IncallVersion;			// Versionsnummer der derzeit aktiven Callery.dll.

		/// <summary>
		/// Same rules as IncallVersion, read from phonecallVersion.
		/// </summary>
		public Version PhonecallVersion;		// Versionsnummer des aktuell aktiven OutcallTapiConnector

		/// <summary>
		/// Same rules, read from version. This is the only version parse with an outer try, and
		/// that catch resets the field to 0.0.
		/// </summary>
		public Version ConnectorVersion;		// Versionsnummern des TapiConnector.EXE'S

		/// <summary>
		/// Init sets it to the host element's text, which may be empty, or to string.Empty when the
		/// element is missing. SetConnectorDaten copies it into ConnectorDaten.
		/// </summary>
		public string Host;						// Hostname des CRM-ConnectorService Prozesses - für Fehlerrueckmeldung

		/// <summary>
		/// Init upper-cases this, and GetXml writes it back in that upper-cased form.
		/// </summary>
		public string Location;					// CRM-Location URL

		public string Organisation;				// Unique CRM-Organissation

		/// <summary>
		/// Init reads currLine first and lets a non-empty line element override it. GetXml writes
		/// it as line, so a round trip keeps the value.
		/// </summary>
		public string CurrLinename;				// Name der derzeit aktiven Leitung

		public List<String> CurrLinenames;

		public string NewLinename;				// Name der neuen Leitung

		/// <summary>
		/// Written as calledNumber, and passed as Number by GetOutcallDaten.
		/// </summary>
		public string CalledNumber;				// derzeitige Telefonnummer (pstngedaelte - kann intern sein)

		public string CallerNumber;

		/// <summary>
		/// Init never sets this. When it is non-empty, GetXml sets callType to redirect and also
		/// writes it as redirectCallerNumber.
		/// </summary>
		public string RedirectCallerNumber;

		/// <summary>
		/// ConnectedIdNumber, RedirectingIdNumber and RedirectionIdNumber are each read from the
		/// element of the same name. Each is empty when the element is missing, and GetXml writes
		/// none of them.
		/// </summary>
		public string ConnectedIdNumber;

		public string RedirectingIdNumber;

		public string RedirectionIdNumber;

		public string DatasetPhoneNumber;

		/// <summary>
		/// Init never sets this. GetXml writes it as activedirectoryname when it is non-empty.
		/// </summary>
		public string ActiveDirectoryName;

		/// <summary>
		/// Init builds this only when a lines element exists, one entry per tapiline child;
		/// otherwise the previous value stays. An entry without a line or number child keeps a null
		/// field, and GetXml skips null fields.
		/// </summary>
		public TapiLine[] Lines;				// Derzeitige Leitungen

		public string LineStatus;				// Leitungsstatus - Nientaktiv Aktiv etc.

		public string Direction;

		/// <summary>
		/// GetXml writes PopupWidth, PopupHeight and PopupPosition when non-empty, but Init does
		/// not read them.
		/// </summary>
		public string PopupWidth;				// Breite des Popup

		public string PopupHeight;				// Hoehe des Popup

		public string PopupPosition;			// Position des Popup

		public string CallIdentity;

		/// <summary>
		/// Init matches the root's name attribute against the enum names, ignoring case. On any
		/// failure, including a missing attribute, it falls back to TapiActionType.unknown. GetXml
		/// writes the enum name back into that attribute.
		/// </summary>
		public TapiActionType Type;				// Typ der TAPI-Aktion - Register - Incall - Events

		/// <summary>
		/// Read from the error element and written back to it.
		/// </summary>
		public string ErrorMsg;					// Command ? - hat Connector einen Fehler?

		public string Error;					// Command ?

		public string TestMsg;

		public string AckMsg;

		/// <summary>
		/// Init reads this from linecount; a missing or non-numeric value gives 0. It is not
		/// written out.
		/// </summary>
		public int LineCount;

		/// <summary>
		/// Written as command, and copied into OutcallDaten by GetOutcallDaten.
		/// </summary>
		public string Command;					// Controlcommand der CRM-Seite

		/// <summary>
		/// Set only when registration has text; otherwise it keeps its previous value.
		/// </summary>
		public string Registration;				// Anmeldestatus in der Campaign-Response Wurde der Connector gefunden ok / nok

		public string ConnectorRemoteEndPoint;	// IP und Port Connector

		public string IncallRemoteEndPoint;		// IP und Port Incall

		/// <summary>
		/// Set only when incallClient has text; otherwise it keeps its previous value.
		/// </summary>
		public string IncallClient;             // PC des CRM-UserS, wird an Incall-Clients (also im schlimmsten Fall alle Clients) gesendet

		public string PopupTimeout;				// Timeout des Popup

		public string OpenPhonecall;            // Phonecall wird geöffnet unabhaengig von einer Zuordnung

		public string CreateNewDataSet;         // Datenset wird neu erzzeugt, gesteuert im Settings-Dialog

		/// <summary>
		/// Written by GetXml as True or False, and only for incall or connected actions.
		/// </summary>
		public bool OpenPhonecallAtConnect;		// Phonecall wird im Eventfall nach Verbindungsaufbau geöffnet

		public bool OpenPhonecallAndDataset;	// Phonecall und Dataset wird im Eventfall nach Verbindungsaufbau geöffnet

		/// <summary>
		/// Read from datetime only when that element is present, and written back as datetime.
		/// </summary>
		public string DateTime;					// Zeitstempel

		/// <summary>
		/// Empty string unless gesendet has text. It is never written out.
		/// </summary>
		public string Gesendet;					// Zeitstempl Sendeereignis

		/// <summary>
		/// GetXml loops over this with FoundDaten as the loop type, so every item must be a
		/// FoundDaten or the cast throws InvalidCastException.
		/// </summary>
		public ArrayList FoundedList;

		/// <summary>
		/// When set, WriteLog also passes each message to its WriteLogEventTrigger.
		/// </summary>
		public TapiClientManager Daten;

		/// <summary>
		/// Zusatzdaten von outcall="true" und outcallTypecode="0"
		/// </summary>
		public int OutcallTypeCode;

		/// <summary>
		/// Zusatzdaten von outcall="true" und outcallTypecode="0"
		/// </summary>
		public Guid OutcallEntityId;

		// object EventLogLogging

		private object _eventLogLogging;

		/// <summary>
		/// Objekt für LOG-Klasse
		/// </summary>
		private SysLog _tapiLog;


		
		/// <summary>
		/// Decodes the whole buffer as UTF-8 and parses all of it as XML, so a length prefix like
		/// the one GetBuffer adds must already be removed. An empty buffer skips parsing and leaves
		/// every field at its default. Any exception from decoding, LoadXml or Init is logged
		/// together with the XML text and not rethrown.
		/// </summary>
		public TapiAction(byte[] buffer, object eventLogLogging)
		{
			// LOGGING
			_eventLogLogging = eventLogLogging;
			// The log is created before anything else so that errors inside Init and WriteLog have
			// somewhere to go; every constructor does this.
			_tapiLog = new SysLog(_eventLogLogging, "CRM Tapi Interface", "CRM Tapi Manager");
			//-------

			var utf8 = new UTF8Encoding();
			var xmldoc = new XmlDocument();
				
			// Declared outside the try so the catch can log the decoded text and its length; it
			// stays empty if decoding itself fails.
			string xmlstr = string.Empty; // for error-logging

				
			try
			{
				xmlstr = utf8.GetString(buffer);

				if (xmlstr.Length > 0)
				{						
					xmldoc.LoadXml(xmlstr);
					// If Init throws partway through, fields set before the failing step keep
					// their new values.
					Init(xmldoc);
				}
			}
			catch(Exception Ex)
			{
				var msg = "TapiAction - byte[] LoadXml" + Environment.NewLine +
				          "xmlLen: " + xmlstr.Length.ToString() + Environment.NewLine +
				          Ex.Message + Environment.NewLine +
				          "ExceptionType: " + Ex.GetType().Name + Environment.NewLine +
				          xmlstr + Environment.NewLine;
				
				_tapiLog.Log(EventLogEntryType.Error, msg);
			}
		}//TapiEvent(byte[] buffer)


		/// <summary>
		/// Same flow as the byte constructor, for text that is already decoded; an empty string
		/// skips Init.
		/// </summary>
		public TapiAction(string xmlstr, object eventLogLogging)
		{
			// LOGGING
			_eventLogLogging = eventLogLogging;
			_tapiLog = new SysLog(_eventLogLogging, "CRM Tapi Interface", "CRM Tapi Manager");
			//-------
			try
			{			
				var xmldoc = new XmlDocument();
				if (xmlstr.Length > 0)
				{						
					xmldoc.LoadXml(xmlstr);
					Init(xmldoc);
				}	
			}
			catch(Exception Ex)
			{
				var msg = "TapiAction - string LoadXml" + Environment.NewLine +
				          "xmlLen: " + xmlstr.Length.ToString() + Environment.NewLine +
				          Ex.Message + Environment.NewLine +
				          "ExceptionType: " + Ex.GetType().Name + Environment.NewLine +
				          xmlstr + Environment.NewLine;
				
				_tapiLog.Log(EventLogEntryType.Error, msg);
			}
		}//TapiAction(string xmlstr)


		/// <summary>
		/// Creates an object with no parsed data, whose fields are filled in code. Type keeps the
		/// enum's default value and the version fields stay null until assigned.
		/// </summary>
		public TapiAction(object eventLogLogging)
		{
			_eventLogLogging = eventLogLogging;
			_tapiLog = new SysLog(_eventLogLogging, "CRM Tapi Interface", "CRM Tapi Manager");
		}//TapiEvent()

		
		/// <summary>
		/// WriteLog Txt-Protokoll
		/// </summary>
		/// <param name="type"></param>
		/// <param name="msg"></param>
		private void WriteLog(EventLogEntryType type, string msg)
		{	
			// Adds the local time before the message, tags it with the current thread id and logs
			// it, then passes the plain message to Daten if one is attached. Null or empty
			// messages are dropped. Any exception, including one from the Daten call, is logged as
			// FailureAudit together with the original message.
			try
			{
				if (string.IsNullOrEmpty(msg) == false)
				{
					if (msg.Length > 0)
					{
						// System.DateTime is written in full because, inside this class, the
						// string field named DateTime hides the type name.
						_tapiLog.Log(type, "Zeit: " + System.DateTime.Now.ToLocalTime().ToString("HH:mm:ss.fff tt") + Environment.NewLine + msg + Environment.NewLine, Thread.CurrentThread.ManagedThreadId);

						if (Daten != null)
						{
							Daten.WriteLogEventTrigger(msg, string.Empty, "general");
						}
					}
				}
			}
			catch (Exception Ex)
			{
				_tapiLog.Log(EventLogEntryType.FailureAudit, "WriteLog - Exception" + Environment.NewLine + Ex.Message + Environment.NewLine + "ExceptionType: " + Ex.GetType().Name + Environment.NewLine + "Logmessage: " + msg, Thread.CurrentThread.ManagedThreadId);
			}
		}//WriteLog(EventLogEntryType type, string msg)
		

		/// <summary>
		/// Frames the XML for sending. Tools.IntToByte2 turns the UTF-8 byte count, not the
		/// character count, into length bytes placed in front. For example, XML of 120 bytes gives
		/// a 122-byte array with the length at offsets 0 and 1 and the payload from offset 2. The
		/// extra 2 in the array size must match the number of bytes IntToByte2 returns.
		/// </summary>
		public byte[] GetBuffer()
		{	
			var utf8 = new UTF8Encoding();
			var buffer = utf8.GetBytes(GetXml().ToString());
			// int2byte and prepend length to info-buffer
			var len = Tools.IntToByte2(buffer.Length);
			var tmp = new byte[buffer.Length + 2];

			len.CopyTo(tmp,0);
			buffer.CopyTo(tmp,2);
			return tmp;
		}//byte[] GetBuffer()

		
		/// <summary>
		/// Returns the text of GetXml, including the XML declaration written by WriteStartDocument.
		/// </summary>
		public string GetXmlStr()
		{
			return GetXml().ToString();
		}//public string GetXmlStr()


		/// <summary>
		/// Writes a single-line tapiaction document whose name attribute is Type. Most elements
		/// appear only when their field is non-empty; callType is always written, and the two flag
		/// elements depend on Type. Returns the StringBuilder behind the StringWriter, which holds
		/// the finished text once the writer is closed.
		/// </summary>
		public StringBuilder GetXml()
		{
			// Creating XML in a StringBuilder
			var sb = new StringBuilder();
			var sw = new StringWriter(sb);

			var xmlwriter = new XmlTextWriter(sw);
			// Formatting.None keeps the whole document on one line with no indentation whitespace.
			xmlwriter.Formatting = Formatting.None;
			xmlwriter.WriteStartDocument();

			xmlwriter.WriteStartElement("tapiaction");

			xmlwriter.WriteStartAttribute("name");
			xmlwriter.WriteString(Type.ToString());
			xmlwriter.WriteEndAttribute();

			if (string.IsNullOrEmpty(Command) == false)
			{
				xmlwriter.WriteStartElement("command");
				xmlwriter.WriteString(Command);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(PopupWidth) == false)
			{
				xmlwriter.WriteStartElement("popupWidth");
				xmlwriter.WriteString(PopupWidth);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(PopupHeight) == false)
			{
				xmlwriter.WriteStartElement("popupHeight");
				xmlwriter.WriteString(PopupHeight);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(PopupPosition) == false)
			{
				xmlwriter.WriteStartElement("popupPosition");
				xmlwriter.WriteString(PopupPosition);
				xmlwriter.WriteEndElement();
			}

			// Compares enum names as strings, so this matches only members spelled exactly incall
			// and connected. For any other type the two booleans are not written.
			if (Type.ToString() == "incall" || Type.ToString() == "connected")
			{
				xmlwriter.WriteStartElement("openPhonecallAtConnect");
				xmlwriter.WriteString(OpenPhonecallAtConnect.ToString());
				xmlwriter.WriteEndElement();
			}

			if (Type.ToString() == "incall" || Type.ToString() == "connected")
			{
				xmlwriter.WriteStartElement("openPhonecallAndDataset");
				xmlwriter.WriteString(OpenPhonecallAndDataset.ToString());
				xmlwriter.WriteEndElement();
			}

			// callType is written on every message: redirect when RedirectCallerNumber has text,
			// otherwise direct.
			if (!string.IsNullOrEmpty(RedirectCallerNumber))
			{
				xmlwriter.WriteStartElement("callType");
				xmlwriter.WriteString("redirect");
				xmlwriter.WriteEndElement();
			}
			else
			{
				xmlwriter.WriteStartElement("callType");
				xmlwriter.WriteString("direct");
				xmlwriter.WriteEndElement();
			}

			// Guid.Empty counts as absent, so an unset user id produces no userid element.
			if (UserId != Guid.Empty)
			{
				xmlwriter.WriteStartElement("userid");
				xmlwriter.WriteString(UserId.ToString());
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(Host) == false)
			{
				xmlwriter.WriteStartElement("host");
				xmlwriter.WriteString(Host);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(Location) == false)
			{
				xmlwriter.WriteStartElement("location");
				xmlwriter.WriteString(Location);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(Organisation) == false)
			{
				xmlwriter.WriteStartElement("organisation");
				xmlwriter.WriteString(Organisation);
				xmlwriter.WriteEndElement();
			}
			// Written as line, the element Init reads last and lets win over currLine.
			if (string.IsNullOrEmpty(CurrLinename) == false)
			{
				xmlwriter.WriteStartElement("line");
				xmlwriter.WriteString(CurrLinename);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(NewLinename) == false)
			{
				xmlwriter.WriteStartElement("newLine");
				xmlwriter.WriteString(NewLinename);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(ActiveDirectoryName) == false)
			{
				xmlwriter.WriteStartElement("activedirectoryname");
				xmlwriter.WriteString(ActiveDirectoryName);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(LineStatus) == false)
			{
				xmlwriter.WriteStartElement("linestatus");
				xmlwriter.WriteString(LineStatus);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(Direction) == false)
			{
				xmlwriter.WriteStartElement("direction");
				xmlwriter.WriteString(Direction);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(DateTime) == false)
			{
				xmlwriter.WriteStartElement("datetime");
				xmlwriter.WriteString(DateTime);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(OpenPhonecall) == false)
			{
				xmlwriter.WriteStartElement("openPhonecall");
				xmlwriter.WriteString(OpenPhonecall);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(PopupTimeout) == false)
			{
				xmlwriter.WriteStartElement("popupTimeout");
				xmlwriter.WriteString(PopupTimeout);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(CallerNumber) == false)
			{
				xmlwriter.WriteStartElement("callerNumber");
				xmlwriter.WriteString(CallerNumber);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(CalledNumber) == false)
			{
				xmlwriter.WriteStartElement("calledNumber");
				xmlwriter.WriteString(CalledNumber);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(RedirectCallerNumber) == false)
			{
				xmlwriter.WriteStartElement("redirectCallerNumber");
				xmlwriter.WriteString(RedirectCallerNumber);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(DatasetPhoneNumber) == false)
			{
				xmlwriter.WriteStartElement("datasetPhoneNumber");
				xmlwriter.WriteString(DatasetPhoneNumber);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(CreateNewDataSet) == false)
			{
				xmlwriter.WriteStartElement("createNewDataSet");
				xmlwriter.WriteString(CreateNewDataSet);
				xmlwriter.WriteEndElement();
			}
			if (string.IsNullOrEmpty(CallIdentity) == false)
			{
				xmlwriter.WriteStartElement("callIdentity");
				xmlwriter.WriteString(CallIdentity);
				xmlwriter.WriteEndElement();
			}
			// Html popup Lines IN / OUT
			if ((Lines != null) && (Lines.Length > 0))
			{
				// Each TapiLine becomes a tapiline element with line and number children. A null
				// Linename or Number leaves out that child, while an empty string still writes an
				// empty element.
				xmlwriter.WriteStartElement("lines");

				foreach (var t in Lines)
				{
					xmlwriter.WriteStartElement("tapiline");
								
					if (t.Linename != null)
					{
						xmlwriter.WriteStartElement("line");
						xmlwriter.WriteString(t.Linename);
						xmlwriter.WriteEndElement();
					}
					if (t.Number != null)
					{
						xmlwriter.WriteStartElement("number");
						xmlwriter.WriteString(t.Number);
						xmlwriter.WriteEndElement();
					}
					
					xmlwriter.WriteEndElement();
				}
						
				xmlwriter.WriteEndElement();
			}// Lines

			// Html popup FoundedList          
			if ((FoundedList != null) && (FoundedList.Count > 0))
			{
				// Each FoundDaten becomes a found element. calledNumber and callerNumber are
				// always present, empty when the value is missing, so every found starts with the
				// same two children. The other children appear only when set, and typecode only
				// when it is above 0.
				xmlwriter.WriteStartElement("founds");
				if ((FoundedList != null) && (FoundedList.Count > 0))
				{
					foreach (FoundDaten t in FoundedList)
					{
						xmlwriter.WriteStartElement("found");
								
						if (string.IsNullOrEmpty(t.CalledNumber) == false)
						{
							xmlwriter.WriteStartElement("calledNumber");
							xmlwriter.WriteString(t.CalledNumber);
							xmlwriter.WriteEndElement();
						}
						else
						{
							//keine telefonnummer ?
							xmlwriter.WriteStartElement("calledNumber");
							xmlwriter.WriteEndElement();
						}
						if (string.IsNullOrEmpty(t.CallerNumber) == false)
						{
							xmlwriter.WriteStartElement("callerNumber");
							xmlwriter.WriteString(t.CallerNumber);
							xmlwriter.WriteEndElement();
						}
						else
						{
							//keine telefonnummer ?
							xmlwriter.WriteStartElement("callerNumber");
							xmlwriter.WriteEndElement();
						}
						if (string.IsNullOrEmpty(t.Name) == false)
						{
							xmlwriter.WriteStartElement("name");
							xmlwriter.WriteString(t.Name);
							xmlwriter.WriteEndElement();
						}
						if (t.Typecode > 0)
						{
							xmlwriter.WriteStartElement("typecode");
							xmlwriter.WriteString(t.Typecode.ToString(System.Globalization.CultureInfo.InvariantCulture));
							xmlwriter.WriteEndElement();
						}
						if (t.ID != Guid.Empty)
						{
							xmlwriter.WriteStartElement("id");
							xmlwriter.WriteString(t.ID.ToString());
							xmlwriter.WriteEndElement();
						}
						if (string.IsNullOrEmpty(t.Entity) == false)
						{
							xmlwriter.WriteStartElement("entity");
							xmlwriter.WriteString(t.Entity);
							xmlwriter.WriteEndElement();
						}
						if (string.IsNullOrEmpty(t.parentName) == false)
						{
							xmlwriter.WriteStartElement("parentname");
							xmlwriter.WriteString(t.parentName);
							xmlwriter.WriteEndElement();
						}
						if (t.parentID != Guid.Empty)
						{
							xmlwriter.WriteStartElement("parentid");
							xmlwriter.WriteString(t.parentID.ToString());
							xmlwriter.WriteEndElement();
						}
								
						xmlwriter.WriteEndElement();
					}
				}
						
				xmlwriter.WriteEndElement();			
			}//Founds

			// error, test, ackmsg and the two remote end points close the element list, each
			// written only when its text is non-empty.
			if (string.IsNullOrEmpty(ErrorMsg) == false)
			{
				xmlwriter.WriteStartElement("error");
				xmlwriter.WriteString(ErrorMsg);
				xmlwriter.WriteEndElement();
			}

			if ((string.IsNullOrEmpty(TestMsg) == false) && (TestMsg != ""))
			{
				xmlwriter.WriteStartElement("test");
				xmlwriter.WriteString(TestMsg);
				xmlwriter.WriteEndElement();
			}

			if ((string.IsNullOrEmpty(AckMsg) == false) && (AckMsg != ""))
			{
				xmlwriter.WriteStartElement("ackmsg");
				xmlwriter.WriteString(AckMsg);
				xmlwriter.WriteEndElement();
			}

			if ((string.IsNullOrEmpty(ConnectorRemoteEndPoint) == false) && (ConnectorRemoteEndPoint != ""))
			{
				xmlwriter.WriteStartElement("connectorRemoteEndPoint");
				xmlwriter.WriteString(ConnectorRemoteEndPoint);
				xmlwriter.WriteEndElement();
			}

			if ((string.IsNullOrEmpty(IncallRemoteEndPoint) == false) && (IncallRemoteEndPoint != ""))
			{
				xmlwriter.WriteStartElement("incallRemoteEndPoint");
				xmlwriter.WriteString(IncallRemoteEndPoint);
				xmlwriter.WriteEndElement();
			}

			// Closes the root, ends the document and closes the writer, which flushes everything
			// into sb before it is returned.
			xmlwriter.WriteEndElement();
			xmlwriter.WriteEndDocument();
			xmlwriter.Close();

			return sb;
		}//GetXml


		/// <summary>
		/// Erzeugt die Connector-Daten aus Host und Version der TapiAction.
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public ConnectorDaten SetConnectorDaten(Socket s)
		{
			// Copies Host and ConnectorVersion as Init parsed them, together with the given
			// socket; a message without a version element gives version 0.0 here.
			return new ConnectorDaten{ConnectorHost = this.Host, ConnectorVersion = this.ConnectorVersion, Socket = s};
		}//SetConnectorDaten(Socket s) 


		/// <summary>
		/// Erzeugt die Outcall-Daten aus Leitung, Nummer und Command der TapiAction.
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public OutcallDaten GetOutcallDaten(Socket s)
		{
			// CurrLinename becomes Linename and CalledNumber becomes Number, together with Command
			// and the given socket.
			return new OutcallDaten {Socket = s, Linename=this.CurrLinename, Number = this.CalledNumber, Command = this.Command};
		}//GetOutcallDaten(Socket s)


		/// <summary>
		/// Initialisiert die TapiAction aus dem XML.
		/// </summary>
		/// <param name="userXml"></param>
		private void Init(XmlDocument userXml)
		{
			// Enum.Parse with ignoreCase true accepts any casing of a member name, and numeric
			// text as well. A missing name attribute throws on Value and, like an unknown name,
			// ends up in the catch.
			try
			{
				this.Type = (TapiActionType)Enum.Parse(this.Type.GetType(), userXml.DocumentElement.Attributes["name"].Value, true);
			}
			catch
			{
				this.Type = TapiActionType.unknown;
			}

			// add 31.08.2007
			try
			{
				// These first blocks also check DocumentElement and catch their own exceptions, so
				// a problem here never stops the rest of Init.
				if ((userXml != null) && (userXml.DocumentElement != null) && (userXml.DocumentElement.SelectSingleNode("gesendet") != null) && (userXml.DocumentElement.SelectSingleNode("gesendet").InnerText != string.Empty))
				{
					Gesendet = userXml.DocumentElement.SelectSingleNode("gesendet").InnerText;
				}
				else
				{
					Gesendet = string.Empty;
				}
			}
			catch(Exception Ex)
			{
				Gesendet = string.Empty;
				_tapiLog.Log(EventLogEntryType.Error, "TapiAction - Init - Der Sendezeitpunkt der Nachricht konnte nicht gelesen werden" + Environment.NewLine + Ex.Message + Environment.NewLine + "ExceptionType: " + Ex.GetType().Name + Environment.NewLine);
			}		

			//Versionierung TAPICONNECTOR
			try
			{
				if ((userXml != null) && (userXml.DocumentElement != null) && (userXml.DocumentElement.SelectSingleNode("version") != null) && (userXml.DocumentElement.SelectSingleNode("version").InnerText != string.Empty))
				{
					string connectorVer = userXml.DocumentElement.SelectSingleNode("version").InnerText;
					// The number of dot-separated parts decides the form. Four parts map one to
					// one; three parts get revision 0, so 9.0.1 becomes 9.0.1.0. Any other count
					// is logged as a warning and leaves ConnectorVersion unchanged.
					string[] connectorVerSplit = connectorVer.Split('.');
						
					if (connectorVerSplit.Length == 4)
					{//{9.0.1.0}
						try
						{
							// Non-numeric parts raise FormatException, values beyond Int32 raise
							// OverflowException, and negative values make the Version constructor
							// throw. All of these are logged through WriteLog and leave the field
							// unchanged.
							this.ConnectorVersion = new Version(Int32.Parse(connectorVerSplit[0]),Int32.Parse(connectorVerSplit[1]),Int32.Parse(connectorVerSplit[2]),Int32.Parse(connectorVerSplit[3]));
						}
						catch(FormatException Ex)
						{
							var msg = "TapiAction - Init - FormatException beim Version auslesen"+Environment.NewLine+Ex.Message+Environment.NewLine;							
							WriteLog(EventLogEntryType.Error, msg);
						}
						catch(Exception Ex)
						{
							var msg = "TapiAction - Init - Exception beim Connector-Version auslesen"+Environment.NewLine+Ex.Message+Environment.NewLine + "ExceptionType: " + Ex.GetType().Name + Environment.NewLine;
							WriteLog(EventLogEntryType.Error, msg);
						}
					}
					else if (connectorVerSplit.Length == 3)
					{//{9.0.1}
						try
						{
							this.ConnectorVersion = new Version(Int32.Parse(connectorVerSplit[0]),Int32.Parse(connectorVerSplit[1]),Int32.Parse(connectorVerSplit[2]),0);
						}
						catch(FormatException Ex)
						{
							var msg = "TapiAction - Init - FormatException beim Version auslesen"+Environment.NewLine+Ex.Message+Environment.NewLine;							
							WriteLog(EventLogEntryType.Error, msg);
						}
						catch(Exception Ex)
						{
							var msg = "TapiAction - Init - Exception beim Connector-Version auslesen"+Environment.NewLine+Ex.Message+Environment.NewLine + "ExceptionType: " + Ex.GetType().Name + Environment.NewLine;
							WriteLog(EventLogEntryType.Error, msg);
						}
					}
					else
					{//{fehlerhafte/keine connectorversion im xml}
						var msg = "TapiAction - Init" + Environment.NewLine + "Die Version des TapiConnectors konnte nicht gelesen werden" + Environment.NewLine + connectorVer + Environment.NewLine;
						WriteLog(EventLogEntryType.Warning, msg);
					}//else
				}
				else
				{
					//         major, minor, build,  revision
					this.ConnectorVersion = new Version(); 
				}
			}
			catch(Exception Ex)
			{	
				//         major, minor, build,  revision
				this.ConnectorVersion = new Version(); 

				_tapiLog.Log(EventLogEntryType.Error, "TapiAction - Init - Die Connectorversion konnte nicht gelesen werden" + Environment.NewLine + Ex.Message + Environment.NewLine + "ExceptionType: " + Ex.GetType().Name + Environment.NewLine);
			}//catch
				
			//Versionierung INCALL
			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("incallVersion") != null) && (userXml.DocumentElement.SelectSingleNode("incallVersion").InnerText != string.Empty))
			{
				// Same parsing as the connector version but without an outer try; the inner
				// handlers still catch every exception from the parts. IncallVersion ends as
				// parsed, as 0.0 when the element is missing or empty, or unchanged.
				string incallVer = userXml.DocumentElement.SelectSingleNode("incallVersion").InnerText;
				string[] incallVerSplit = incallVer.Split('.');

					
				if (incallVerSplit.Length == 4)
				{//{9.0.1.0}
					try
					{
						IncallVersion = new Version(Int32.Parse(incallVerSplit[0]),Int32.Parse(incallVerSplit[1]),Int32.Parse(incallVerSplit[2]),Int32.Parse(incallVerSplit[3]));
					}
					catch(FormatException Ex)
					{
						var msg = "TapiAction - Init - FormatException beim Version auslesen"+Environment.NewLine+Ex.Message+Environment.NewLine;							
						WriteLog(EventLogEntryType.Error, msg);
					}
					catch(Exception Ex)
					{
						var msg = "TapiAction - Init - Exception beim Incall-Version auslesen"+Environment.NewLine+Ex.Message+Environment.NewLine + "ExceptionType: " + Ex.GetType().Name + Environment.NewLine;
						WriteLog(EventLogEntryType.Error, msg);
					}
				}
				else if (incallVerSplit.Length == 3)
				{//{9.0.1}
					try
					{
						IncallVersion = new Version(Int32.Parse(incallVerSplit[0]),Int32.Parse(incallVerSplit[1]),Int32.Parse(incallVerSplit[2]),0);
					}
					catch(FormatException Ex)
					{
						var msg = "TapiAction - Init - FormatException beim Version auslesen"+Environment.NewLine+Ex.Message+Environment.NewLine;							
						WriteLog(EventLogEntryType.Error, msg);
					}
					catch(Exception Ex)
					{
						var msg = "TapiAction - Init - Exception beim Incall-Version auslesen"+Environment.NewLine+Ex.Message+Environment.NewLine + "ExceptionType: " + Ex.GetType().Name + Environment.NewLine;
						WriteLog(EventLogEntryType.Error, msg);
					}
				}
				else
				{//{fehlerhafte/keine incallversion im xml}
					var msg = "TapiAction - Init" + Environment.NewLine + "Die Incall-Version konnte nicht gelesen werden" + Environment.NewLine + incallVer + Environment.NewLine;
					WriteLog(EventLogEntryType.Warning, msg);
				}//else
			}
			else
			{
				this.IncallVersion = new Version();
			}//else
					
			//Versionierung OUTCALL
			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("phonecallVersion") != null) && (userXml.DocumentElement.SelectSingleNode("phonecallVersion").InnerText != string.Empty))
			{
				// Follows the same three- or four-part rule for PhonecallVersion.
				string phonecallVer = userXml.DocumentElement.SelectSingleNode("phonecallVersion").InnerText;
				string[] phonecallVerSplit = phonecallVer.Split('.');

					
				if (phonecallVerSplit.Length == 4)
				{//{9.0.1.0}
					try
					{
						PhonecallVersion = new Version(Int32.Parse(phonecallVerSplit[0]),Int32.Parse(phonecallVerSplit[1]),Int32.Parse(phonecallVerSplit[2]),Int32.Parse(phonecallVerSplit[3]));
					}
					catch(FormatException Ex)
					{
						var msg = "TapiAction - Init - FormatException beim Version auslesen"+Environment.NewLine+Ex.Message+Environment.NewLine;							
						WriteLog(EventLogEntryType.Error, msg);
					}
					catch(Exception Ex)
					{
						var msg = "TapiAction - Init - Exception beim Outcall-Version auslesen"+Environment.NewLine+Ex.Message+Environment.NewLine + "ExceptionType: " + Ex.GetType().Name + Environment.NewLine;
						WriteLog(EventLogEntryType.Error, msg);
					}
				}
				else if (phonecallVerSplit.Length == 3)
				{//{9.0.1}
					try
					{
						PhonecallVersion = new Version(Int32.Parse(phonecallVerSplit[0]),Int32.Parse(phonecallVerSplit[1]),Int32.Parse(phonecallVerSplit[2]),0);
					}
					catch(FormatException Ex)
					{
						var msg = "TapiAction - Init - FormatException beim Version auslesen"+Environment.NewLine+Ex.Message+Environment.NewLine;							
						WriteLog(EventLogEntryType.Error, msg);
					}
					catch(Exception Ex)
					{
						var msg = "TapiAction - Init - Exception beim Outcall-Version auslesen"+Environment.NewLine+Ex.Message+Environment.NewLine + "ExceptionType: " + Ex.GetType().Name + Environment.NewLine;
						WriteLog(EventLogEntryType.Error, msg);
					}
				}
				else
				{//{fehlerhafte/keine outcallversion im xml}
					var msg = "TapiAction - Init" + Environment.NewLine + "Die Outcall-Version konnte nicht gelesen werden" + Environment.NewLine + phonecallVer + Environment.NewLine;
					WriteLog(EventLogEntryType.Warning, msg);
				}//else
			}
			else
			{
				this.PhonecallVersion = new Version();
			}//else

			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("userid") != null) && (userXml.DocumentElement.SelectSingleNode("userid").InnerText != string.Empty))
			{                     
				// Text that is not a Guid makes this throw, which ends Init here, so lcid and
				// every later field keep their previous values.
				UserId = new Guid(userXml.DocumentElement.SelectSingleNode("userid").InnerText);
			}
			else
			{
				UserId = Guid.Empty;
			}

			// Falls back to 1033 both when the element is missing or empty and when its text is
			// not an integer.
			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("lcid") != null) && (userXml.DocumentElement.SelectSingleNode("lcid").InnerText != string.Empty))
			{                     
				int locale;
				if( int.TryParse (userXml.DocumentElement.SelectSingleNode("lcid").InnerText, out locale))
				{
					LCID = locale;
				}
				else 
				{
					LCID = 1033;
				}
			}
			else
			{
				LCID = 1033;
			}

			// 4.3 Aenderung
			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("registration") != null) && (string.IsNullOrEmpty(userXml.DocumentElement.SelectSingleNode("registration").InnerText) == false))
			{                     
				this.Registration = userXml.DocumentElement.SelectSingleNode("registration").InnerText;
			}

			// optional wird nur bei incall bzw out mitgeliefert
			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("incallClient") != null) && (string.IsNullOrEmpty(userXml.DocumentElement.SelectSingleNode("incallClient").InnerText)==false))
			{                     
				this.IncallClient = userXml.DocumentElement.SelectSingleNode("incallClient").InnerText;
			}
		
			// 4.3. Aenderung - Id kann von currDatasetid oder datasetid kommen
			CurrDatasetId = Guid.Empty;
			// currDatasetid is read first and datasetid second. With both present the datasetid
			// value is kept; with neither, the Guid.Empty set just above remains.
			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("currDatasetid") != null) && (userXml.DocumentElement.SelectSingleNode("currDatasetid").InnerText != string.Empty))
			{                     
				CurrDatasetId = new Guid(userXml.DocumentElement.SelectSingleNode("currDatasetid").InnerText);
			}

			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("datasetid") != null) && (userXml.DocumentElement.SelectSingleNode("datasetid").InnerText != string.Empty))
			{                     
				CurrDatasetId = new Guid(userXml.DocumentElement.SelectSingleNode("datasetid").InnerText);
			}

			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("newDatasetid") != null) && (userXml.DocumentElement.SelectSingleNode("newDatasetid").InnerText != string.Empty))
			{                     
				// An empty element gives Guid.Empty, like a missing one. Text that is not a Guid
				// makes the constructor throw and the rest of Init is skipped. The constructor's catch logs
				// that exception, and the later fields keep their prior values.
				NewDatasetId = new Guid(userXml.DocumentElement.SelectSingleNode("newDatasetid").InnerText);
			}
			else
			{
				NewDatasetId = Guid.Empty;
			}
			
			// For host, location, organisation and error, a present element is copied even when
			// empty and a missing one gives string.Empty, so once Init reaches them these fields
			// are never null.
			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("host") != null))
			{                     
				Host = userXml.DocumentElement.SelectSingleNode("host").InnerText; 
			}
			else
			{
				Host = string.Empty;
			}
				
			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("location") != null))
			{	
				// ToUpper uses the current culture, so the stored location can differ between
				// machines with different culture settings.
				Location = userXml.DocumentElement.SelectSingleNode("location").InnerText.ToUpper(); 
			}
			else
			{
				Location = string.Empty;
			}

			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("organisation") != null))
			{	
				Organisation = userXml.DocumentElement.SelectSingleNode("organisation").InnerText;
			}
			else
			{
				Organisation = string.Empty;
			}

			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("error") != null))
			{                     
				ErrorMsg = userXml.DocumentElement.SelectSingleNode("error").InnerText; 
			}
			else
			{
				ErrorMsg = string.Empty;
			}
				
			CurrLinename = string.Empty;
			// CurrLinename is cleared first, then filled from currLine, and overwritten by line
			// when line has text; for example, currLine A with line B gives B.
			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("currLine") != null) && (userXml.DocumentElement.SelectSingleNode("currLine").InnerText != string.Empty))
			{                     
				CurrLinename = userXml.DocumentElement.SelectSingleNode("currLine").InnerText; 
			}
			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("line") != null) && (userXml.DocumentElement.SelectSingleNode("line").InnerText != string.Empty))
			{                     
				CurrLinename = userXml.DocumentElement.SelectSingleNode("line").InnerText; 
			}

			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("newLine") != null))
			{                     
				NewLinename = userXml.DocumentElement.SelectSingleNode("newLine").InnerText; 
			}
			else
			{
				NewLinename = string.Empty;
			}

			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("linecount") != null))
			{                     
				// On failure TryParse itself writes 0 into LineCount, which the branch then sets
				// again.
				if (Int32.TryParse(userXml.DocumentElement.SelectSingleNode("linecount").InnerText, out LineCount) == false)
				{
					LineCount = 0;
				}
			}
			else
			{
				LineCount = 0;
			}

			// The caller and called numbers, the three id numbers and callIdentity take the
			// element text, empty text included, or string.Empty when the element is missing.
			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("callerNumber") != null))
			{
				CallerNumber = userXml.DocumentElement.SelectSingleNode("callerNumber").InnerText; 
			}
			else
			{
				CallerNumber = string.Empty;
			}

			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("calledNumber") != null))
			{
				CalledNumber = userXml.DocumentElement.SelectSingleNode("calledNumber").InnerText; 
			}
			else
			{
				CalledNumber = string.Empty;
			}
				
			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("connectedIdNumber") != null))
			{
				ConnectedIdNumber = userXml.DocumentElement.SelectSingleNode("connectedIdNumber").InnerText; 
			}
			else
			{
				ConnectedIdNumber = string.Empty;
			}

			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("redirectingIdNumber") != null))
			{
				RedirectingIdNumber = userXml.DocumentElement.SelectSingleNode("redirectingIdNumber").InnerText; 
			}
			else
			{
				RedirectingIdNumber = string.Empty;
			}

			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("redirectionIdNumber") != null))
			{
				RedirectionIdNumber = userXml.DocumentElement.SelectSingleNode("redirectionIdNumber").InnerText; 
			}
			else
			{
				RedirectionIdNumber = string.Empty;
			}
				
			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("callIdentity") != null))
			{
				CallIdentity = userXml.DocumentElement.SelectSingleNode("callIdentity").InnerText; 
			}
			else
			{
				CallIdentity = string.Empty;
			}

			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("lines") != null))
			{                     
					
				// Only direct tapiline children of lines are taken, and the array is sized to
				// their count before the loop.
				XmlNodeList nodes = userXml.DocumentElement.SelectSingleNode("lines").SelectNodes("tapiline");
				Lines = new TapiLine[nodes.Count];
				int i=0;
					
				foreach (XmlNode linesNode in nodes)
				{                     
					if ((linesNode.SelectSingleNode("line") != null) && (linesNode.SelectSingleNode("line").InnerText != string.Empty))
					{
						// TapiLine is a struct, so indexing into the array writes to the stored
						// element itself; assigning to a copied element would lose the value.
						Lines[i].Linename = linesNode.SelectSingleNode("line").InnerText; 
					}
						
					if ((linesNode.SelectSingleNode("number") != null) && (linesNode.SelectSingleNode("number").InnerText != string.Empty))
					{                     
						Lines[i].Number = linesNode.SelectSingleNode("number").InnerText; 
					}
					i++;
				}					
			}
				
			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("command") != null))
			{                     
				Command = userXml.DocumentElement.SelectSingleNode("command").InnerText; 
			}
			else
			{
				Command = string.Empty;
			}
			
			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("connectorRemoteEndPoint") != null))
			{                     
				ConnectorRemoteEndPoint = userXml.DocumentElement.SelectSingleNode("connectorRemoteEndPoint").InnerText; 
			}
			else
			{
				ConnectorRemoteEndPoint = string.Empty;
			}

			// popupTimeout and datetime are assigned only when present, so a missing element
			// leaves any earlier value in place.
			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("popupTimeout") != null))
			{                     
				PopupTimeout = userXml.DocumentElement.SelectSingleNode("popupTimeout").InnerText; 
			}			

			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("datetime") != null))
			{                     
				DateTime = userXml.DocumentElement.SelectSingleNode("datetime").InnerText; 
			}

			// ab 9.0: typecode und entityid werden nur bei einem Anruf aus dem Aktivitaetsformular mitgeliefert.

			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("typecode") != null))
			{                     
				// Int32.Parse throws on empty or non-numeric text, which ends Init before entityid
				// is read; the constructor's catch logs it.
				OutcallTypeCode = Int32.Parse(userXml.DocumentElement.SelectSingleNode("typecode").InnerText); 
			}

			if ((userXml != null) && (userXml.DocumentElement.SelectSingleNode("entityid") != null))
			{                     
				// An empty or non-Guid entityid throws here. Because this is the last step of
				// Init, only this value is lost before the constructor logs the error.
				OutcallEntityId = new Guid(userXml.DocumentElement.SelectSingleNode("entityid").InnerText); 
			}

		}//Init

		/// <summary>
		/// Plain value type for one line. Both strings are null until set, and GetXml writes only
		/// the ones that are not null.
		/// </summary>
		public struct TapiLine
		{
			public string Linename;
			public string Number;
		}//struct TapiLine}
	}
}
