/*
 * Connects a telephony interface service to a CRM organization and prepares the records it works
 * from. TapiClientManager_Start connects the CRM service and makes sure the configuration records
 * and the TapiInterface standard and location records exist. It then loads the interface data and
 * starts a background thread that fetches entities. When a step finds the service or records
 * unusable, it raises startTapiManager so the host can rerun the sequence; on some paths it raises
 * TapiEntitiesAvailable instead. Log messages go through the WriteLog overloads to the system log,
 * the diagnostics web socket and WriteLogEvent subscribers, and socket sends are serialized by one
 * shared semaphore.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.Remoting;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Configuration;
using System.IdentityModel.Configuration;
 
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Crm.Sdk;
using Microsoft.Win32;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using Microsoft.Xrm.Tooling.Connector;

using System.Web.Services;
using System.Web.Services.Protocols;

using Torvarix.SysTools;

namespace CrmTapiManager
{
    #region Classes
	
	public partial class TapiClientManager
	{
        #region Fields

        /// <summary>
        /// Locale id handed to the entity fetch thread; the constructor sets it to 1033 and
        /// TapiClientManager_Start passes its current value to StartFetchEntities.
        /// </summary>
        public int LCID;
        public string FetchInfo = string.Empty;
        public string InitFetchStatus = string.Empty;
        public string FetchStatus = string.Empty;
        public string FetchInfoTime = string.Empty;
        /// <summary>
        /// Together with _serviceUri and OrgUniqueName, these are what SetNewSystemService passes
        /// to AddSystemService to rebuild the connection.
        /// </summary>
        private string _username = string.Empty;
        private string _password = string.Empty;
        private string _connectionString = string.Empty;
        /// <summary>
        /// Set from the configuration at the very start of TapiClientManager_Start, before any
        /// connection attempt.
        /// </summary>
        private string _crmType = string.Empty;
        /// <summary>
        /// Id of the location record in the TapiInterface entity, filled by IsDataSet or, when none
        /// exists, by NewLocationDataSet, which needs _standardDataSetId as its parent.
        /// </summary>
        public Guid LocationDataSetId = Guid.Empty;
        /// <summary>
        /// Id of the standard record, filled by IsDataSet or NewStandardDataSet; while it stays
        /// Guid.Empty no location record can be created.
        /// </summary>
        private Guid _standardDataSetId = Guid.Empty;
        private SysLog _tapiLog;
        /// <summary>
        /// The 1990 date acts as a point earlier than any real modification time until a successful
        /// fetch replaces it.
        /// </summary>
        public DateTime dateTimeLastSuccessModified = new DateTime(1990, 1, 1);
        /// <summary>
        /// TapiClientManager_Start sets this only after a FetchTapiInterface call without error, to
        /// a time taken one second before the fetch began.
        /// </summary>
        public DateTime DateTimeFetchTapiInterfaceSucessModified = new DateTime(1990, 1, 1);
        public DataTable tmpNumberTable = new DataTable();
        public Dictionary<string, LineDaten> TapiLines;
        public Dictionary<string, ConnectorLineDaten> ConnectorLines;
        private Dictionary<string, List<string>> _incallphonefields;
        private SortedList<string, List<TelephonNumberItems>> _sortedListInternTelephonNumbers;
        private SortedList<int, IncallFetchInfos> _sortedListFetchInfos;
        public int RefreshTelephoneNumber = 0;
        public StandardDaten StandardDatenTapiInterface;
        public LizenzType LizenzArt;
        public LizenzDaten LizenzDaten;
        public string LizenzStatus;
        public int AnzahlUpdates = 0;
        private double _telephoneNumberListSize = 0;

        public Version ManagerVersionObj;
        public string OrgUniqueName;
        public bool FetchFinished = false;
        public bool FetchEntitiesError = false;
        public bool BackToDemo; 
        
        public WebSocket DiagnoseSocket;
        /// <summary>
        /// Every WriteLog and WriteDiagnose call targets this socket; when it is null or not open,
        /// the message is dropped without error.
        /// </summary>
        public WebSocket DiagnoseWebSocket;
        
        
        public System.Net.Sockets.Socket TapiTestSocket;
        private IOrganizationService organizationService = null;
        public int LogLevel = 0;
        /// <summary>
        /// While true, TapiClientManager_Start does not raise TapiEntitiesAvailable.
        /// </summary>
        public bool Closing = false;
        public bool ListenerTestLog = false;
        public Version ConnectorVersion;
        public int AnzahlFuzzySearch = 0; 
        /// <summary>
        /// Kept so each TapiAction built in SetDiagnoseMessage gets the same logging object that
        /// _tapiLog was created with.
        /// </summary>
        private object _eventLogLogging = null;

        private Uri _serviceUri;
        public DateTime _crmServiceStart;
        /// <summary>
        /// Capacity one, so at most one SendAsync on the diagnostics socket runs at a time; a
        /// WebSocket allows only one outstanding send, and overlapping messages wait here instead.
        /// </summary>
        private readonly SemaphoreSlim _diagnoseSendLock = new SemaphoreSlim(1, 1);
        
        #endregion Fields 

        #region Constructors (1) 

        /// <summary>
        /// Sets the defaults: locale 1033, demo license with BackToDemo set, log level 0 and empty
        /// collections, so the dictionaries and lists exist before any other member uses them. The
        /// eventLogLogging object goes to SysLog and is kept for later TapiAction objects.
        /// </summary>
        public TapiClientManager(object eventLogLogging)
        {
            LCID = 1033;
            _tapiLog = new SysLog(eventLogLogging, "CRM Tapi Interface", "CRM Tapi Manager");
            _eventLogLogging = eventLogLogging;

            TapiLines = new Dictionary<string, LineDaten>();
            ConnectorLines = new Dictionary<string, ConnectorLineDaten>();
            _incallphonefields = new Dictionary<string, List<string>>();
            _sortedListInternTelephonNumbers = new SortedList<string, List<TelephonNumberItems>>();
            _sortedListFetchInfos = new SortedList<int, IncallFetchInfos>();
            FetchFinished = false;
            LizenzArt = LizenzType.Demoversion;
            LizenzDaten = new LizenzDaten();
            BackToDemo = true;
            LizenzStatus = String.Empty;
            LogLevel = 0;
            FetchEntitiesError = false;
            Closing = false;
            ListenerTestLog = false;
        }
        #endregion Constructors 

        #region Delegates and Events

        // Delegates (10) 
        
        public delegate void StartTapiManagerHandler();
        public delegate void StopTapiManagerHandler();
        public delegate void TapiInterfaceEntityHandler(object sender, EventArgs e);
        public delegate void FetchConfigurationHandler(object sender, EventArgs e);
        public delegate void TapiEntitiesAvailableHandler(object sender, EventArgs e);
        public delegate void NewInitUserSocketHandler(object sender, EventArgs e);
        public delegate void InitPhoneNumberTableFinishedHandler(object sender, EventArgs e);
        public delegate void StartTelephonnumberRefreshTimerHandler(object sender, EventArgs e);
        public delegate void StopTelephonnumberRefreshTimerHandler(object sender, EventArgs e);
        /// <summary>
        /// Unlike the other handlers, this one receives the manager itself rather than object, so
        /// subscribers can reach its fields without a cast.
        /// </summary>
        public delegate void WriteLogHandler(TapiClientManager c, WriteLogEventArgs e);
        
        // Events (10) 
        public event WriteLogHandler WriteLogEvent;
        public event StartTapiManagerHandler startTapiManager;
        public event StopTapiManagerHandler stopTapiManager;
        public event TapiInterfaceEntityHandler TapiInterfaceEntity;
        public event FetchConfigurationHandler FetchConfigurationEvent;
        public event TapiEntitiesAvailableHandler TapiEntitiesAvailable;
        public event NewInitUserSocketHandler NewInitUserSocket;
        public event InitPhoneNumberTableFinishedHandler InitPhoneNumberTableFinished;
        public event StartTelephonnumberRefreshTimerHandler StartTelephonnumberRefreshTimer;
        public event StopTelephonnumberRefreshTimerHandler StopTelephonnumberRefreshTimer;
        
        #endregion Delegates and Events 

        #region Private methods

        /// <summary>
        /// Every message goes to the system log, the diagnostics socket and the WriteLogEvent
        /// subscribers, whatever its type.
        /// </summary>
        private void WriteLog(EventLogEntryType type, string msg)
        {
            try
            {
                if (!string.IsNullOrEmpty(msg) && msg.Length > 0)
                {
                    _tapiLog.Log(type, msg);
                    SetDiagnoseMessage(DiagnoseWebSocket, msg, "general");
                    WriteLogEventTrigger(msg, string.Empty, "general");
                }
            }
            catch (Exception ex)
            {
                // A failure is logged once through _tapiLog with the managed thread id, without
                // retrying the socket or the event.
                _tapiLog.Log(EventLogEntryType.FailureAudit, "WriteLog - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine, System.Threading.Thread.CurrentThread.ManagedThreadId);
            }
        }
        /// <summary>
        /// Information entries go only to the system log; warnings, errors and audits also go to
        /// the diagnostics socket and the WriteLogEvent subscribers. Level and eventID are passed
        /// through to SysLog, and a failure is written straight to _tapiLog so the error path does
        /// not call WriteLog again.
        /// </summary>
        private void WriteLog(EventLogEntryType type, string msg, int level, int eventID)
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
                        SetDiagnoseMessage(DiagnoseWebSocket, msg, "general");
                        WriteLogEventTrigger(msg, string.Empty, "general");
                    }
                }
            }
            catch (Exception ex)
            {
                _tapiLog.Log(EventLogEntryType.FailureAudit, "WriteLog - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);        
            }
        }
        /// <summary>
        /// Same split by entry type as the overload with an event id, but always logs with event id
        /// 0.
        /// </summary>
        private void WriteLog(EventLogEntryType type, string msg, int level)
        {
            try
            {
                if (!string.IsNullOrEmpty(msg) && msg.Length > 0)
                {
                    if (type == EventLogEntryType.Information)
                    {
                        _tapiLog.Log(type, msg + Environment.NewLine, 0, level);
                    }
                    else
                    {
                        _tapiLog.Log(type, msg + Environment.NewLine, 0, level);
                        SetDiagnoseMessage(DiagnoseWebSocket, msg, "general");
                        WriteLogEventTrigger(msg, string.Empty, "general");
                    }
                }
            }
            catch (Exception ex)
            {
                _tapiLog.Log(EventLogEntryType.FailureAudit, "WriteLog - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine, System.Threading.Thread.CurrentThread.ManagedThreadId);
            }
        }
        /// <summary>
        /// Sends msg only to the diagnostics socket, skipping the system log and subscribers; null
        /// or empty messages are ignored.
        /// </summary>
        public void WriteDiagnoseMessage(string msg)
        {
            if (!string.IsNullOrEmpty(msg))
            {
                SetDiagnoseMessage(DiagnoseWebSocket, msg, "general");
            }
        }
        /// <summary>
        /// Builds a test text of len lines with SetTestDiagnoseMessage and sends it to the
        /// diagnostics socket; a len of 0 or less gives an empty text and nothing is sent.
        /// </summary>
        public void WriteDiagnoseTestMessage(int len)
        {
            string diagnoseMsg = SetTestDiagnoseMessage(len);
            if (!string.IsNullOrEmpty(diagnoseMsg))
            {
                SetDiagnoseMessage(DiagnoseWebSocket, diagnoseMsg, "general");
            }
        }


        #endregion Private methods 

        #region Public methods


        /// <summary>
        /// The event is raised on the calling thread. If a subscriber throws, the error is written
        /// straight through _tapiLog, so the event is not raised again.
        /// </summary>
        public void WriteLogEventTrigger(string msg, string host, string target)
        {
            try
            {
                if (WriteLogEvent != null)
                {
                    // The values go to WriteLogEventArgs in the order msg, target, host, which
                    // differs from this method's parameter order.
                    WriteLogEvent(this, new WriteLogEventArgs(msg, target, host));
                }
            }
            catch (Exception ex)
            {
                _tapiLog.Log(EventLogEntryType.Error, "WriteLogEventTrigger" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }
        }
        /// <summary>
        /// This and the following raisers have no try/catch, so a subscriber exception propagates
        /// to the caller; TapiClientManager_Start wraps its calls in try blocks.
        /// </summary>
        public void TapiInterfaceEntityAct()
        {
            if (TapiInterfaceEntity != null)
            {
                TapiInterfaceEntity(this, new EventArgs());
            }
        }
        public  void FetchConfigurationAct()
        {
            if (FetchConfigurationEvent != null)
            {
                FetchConfigurationEvent(this, new EventArgs());
            }
        }
        public void TapiEntitiesAvailableAct()
        {
            if (TapiEntitiesAvailable != null)
            {
                TapiEntitiesAvailable(this, new EventArgs());
            }
        }
        public void NewInitUserSocketAct()
        {
            if (NewInitUserSocket != null)
            {
                NewInitUserSocket(this, new EventArgs());
            }
        }
        public void InitPhoneNumberTableFinishedAct()
        {
            if (InitPhoneNumberTableFinished != null)
            {
                InitPhoneNumberTableFinished(this, new EventArgs());
            }
        }
        public void StartTelephonnumberRefreshTimerAct()
        {
            if (StartTelephonnumberRefreshTimer != null)
            {
                StartTelephonnumberRefreshTimer(this, new EventArgs());
            }
        }
        public void StopTelephonnumberRefreshTimerAct()
        {
            if (StopTelephonnumberRefreshTimer != null)
            {
                StopTelephonnumberRefreshTimer(this, new EventArgs());
            }
        }
        /// <summary>
        /// Prefixes msg with its length as two bytes, high byte first: a 300-byte message gives
        /// 0x01, 0x2C followed by the 300 bytes, 302 in all. Only the low 16 bits of the length are
        /// kept, so a 70000-byte message carries the prefix value 4464.
        /// </summary>
        public byte[] GetBytes2(byte[] msg)
        {
            byte[] bytes = new byte[msg.Length + 2];
            MakeByte2FromInt(msg.Length).CopyTo(bytes, 0);
            msg.CopyTo(bytes, 2);
            return bytes;
        }
        /// <summary>
        /// Shifting right by 8 yields the high byte; each cast to Byte keeps only the lowest eight
        /// bits of its value.
        /// </summary>
        private byte[] MakeByte2FromInt(int i)
        {
            return new byte[] { (Byte)(i >> 8), (Byte)(i) };
        }
        /// <summary>
        /// Logs the name and hash code of every method on the current stack, starting with
        /// ShowCallStack itself, plus the process name and thread count. It is written as
        /// Information with level 5 and event id 6000, so it reaches only the system log, not the
        /// socket or subscribers.
        /// </summary>
        public void ShowCallStack()
        {
            try
            {
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
                System.Diagnostics.StackFrame[] frames = st.GetFrames();
                StringBuilder stackStrBuilder = new StringBuilder("ShowCallStack - ProcessName: " + Process.GetCurrentProcess().ProcessName + " - Anzahl der Process-Threads: " + Process.GetCurrentProcess().Threads.Count + Environment.NewLine);
                foreach (System.Diagnostics.StackFrame frame in frames)
                {
                    stackStrBuilder.AppendLine(frame.GetMethod().Name + " - HashCode: " + frame.GetMethod().GetHashCode().ToString());
                } // end for
                WriteLog(EventLogEntryType.Information, stackStrBuilder.ToString(), 5, 6000);
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "ShowCallStack - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType()?.ToString());
            }
        }
        #region TapiClientManager
        /// <summary>
        /// Takes object so it can serve as a thread start; configParams must be a ConfigParams or
        /// the cast throws. The order is: connect, check the configuration records, check the
        /// TapiInterface records, fetch configuration, fetch interface data, then start
        /// StartFetchEntities on a new thread. Each return after StartTapiManager leaves the
        /// restart to startTapiManager subscribers.
        /// </summary>
        public void TapiClientManager_Start(object configParams)
        {
            ConfigParams confParams = (ConfigParams)configParams;
            _crmType = confParams.CrmType;
            // Collects progress lines and writes them as one Information entry with level 3 and
            // event id 4000 at the end, so returns before that point discard them and only
            // warnings and errors reach the socket during the run.
            System.Text.StringBuilder logOut = new StringBuilder();
            // SystemService mit ServiceUri erzeugen
            if (confParams.CrmType != "ConnectionString")
            {
                // URL-based connection: a null CrmServiceUrl skips connecting, a false result from
                // AddSystemService asks for a restart and ends this run, and an exception is only
                // logged before the run continues to the configuration checks.
                logOut.AppendLine("TapiClientManager_Start - Uri: " + confParams.CrmServiceUrl?.ToString());
                if (confParams.CrmServiceUrl != null)
                {
                    try
                    {
                        logOut.AppendLine("TapiClientManager_Start - ServiceUrl: " + confParams.CrmServiceUrl?.ToString());
                        if (AddSystemService(confParams.OrgUniqueName, confParams.CrmServiceUrl, confParams.Username, confParams.Password) == true)
                        {
                            logOut.AppendLine("TapiClientManager_Start - CrmSystemService neu initialisiert");
                        }
                        else
                        {
                            StartTapiManager();
                            return;
                        }
                    }
                    catch (Exception exc)
                    {
                        WriteLog(EventLogEntryType.Error, "TapiClientManager_Start - CrmSystemService neu initialisieren" + Environment.NewLine + exc.Message 
                            + Environment.NewLine + "ExceptionType: " + exc.GetType().Name);
                    }
                }
            }
            else
            {
                // Connection-string path: an empty string is logged as an error but does not stop
                // the run.
                if (!string.IsNullOrEmpty(confParams.ConnectionString))
                {
                    try
                    {
                        logOut.AppendLine("TapiClientManager_Start - AddSystemService mit ConnectionString");
                        if (AddSystemService(confParams.OrgUniqueName, confParams.ConnectionString) == true)
                        {
                            logOut.AppendLine("TapiClientManager_Start - CrmSystemService neu initialisiert");
                        }
                        else
                        {
                            StartTapiManager();
                            return; 
                        }
                    }
                    catch (Exception exc)
                    {
                        WriteLog(EventLogEntryType.Error, "TapiClientManager_Start - CrmSystemService neu initialisieren" + Environment.NewLine + exc.Message 
                            + Environment.NewLine + "ExceptionType: " + exc.GetType().Name);
                    }
                }
                else
                {
                    WriteLog(EventLogEntryType.Error, "TapiClientManager_Start - confParams.ConnectionString ist leer");
                }
            }


            // Prüfen, ob die Entität für den Interface-Zugriff vorhanden ist
            try
            {
                // Each of the four configuration records follows the same rule: IsConfigDataSet
                // true means present, false with valid false means the record is created with an
                // empty value, and false with valid true ends the run through StartTapiManager.
                if (IsDonauConfigEntityAvailable("TapiClientManager_Start") == true)
                {
                    logOut.AppendLine("TapiClientManager_Start - Die Konfigurations-Entität ist vohanden");
                    bool valid;
                    if (IsConfigDataSet("LicenceKey", out valid) == true)
                    {
                        logOut.AppendLine("TapiClientManager_Start - Der Lizenzdatensatz in der Konfigurationsentität ist vorhanden");
                    }
                    else
                    {
                        if (valid == false)
                        {
                            NewConfigDataSet("LicenceKey", string.Empty);
                        }
                        else
                        {
                            StartTapiManager();
                            return;
                        }
                    }


                    if (IsConfigDataSet("IncallPhoneFields", out valid) == true)
                    {
                        logOut.AppendLine("TapiClientManager_Start - Der Datensatz für die Incall-Telefonfelder in der Konfigurationsentität ist vorhanden");
                    }
                    else
                    {
                        if (valid == false)
                        {
                            NewConfigDataSet("IncallPhoneFields", string.Empty);
                        }
                        else
                        {
                            StartTapiManager();
                            return;
                        }
                    }

                    if (IsConfigDataSet("OutcallPhoneFields", out valid) == true)
                    {
                        logOut.AppendLine("TapiClientManager_Start - Der Datensatz für die Outcall-Telefonfelder in der Konfigurationsentität ist vorhanden");
                    }
                    else
                    {
                        if (valid == false)
                        {
                            NewConfigDataSet("OutcallPhoneFields", string.Empty);
                        }
                        else
                        {
                            StartTapiManager();
                            return;
                        }
                    }

                    if (IsConfigDataSet("PhonecallTime", out valid) == true)
                    {
                        logOut.AppendLine("TapiClientManager_Start - Der PhonecallTime-Datensatz in der Konfigurationsentität ist vorhanden");
                    }
                    else
                    {
                        if (valid == false)
                        {
                            NewConfigDataSet("PhonecallTime", string.Empty);
                        }
                        else
                        {
                            StartTapiManager();
                            return;
                        }
                    }
                }
                else
                {
                    WriteLog(EventLogEntryType.Error, "TapiClientManager_Start - Die Konfigurations-Entität ist nicht erreichbar"
                        + Environment.NewLine + "Der TapiManager wird beendet und Neu initialisiert" + Environment.NewLine);
                    // Waits 120000 ms, two minutes, before asking for a restart, blocking the
                    // calling thread for that time.
                    System.Threading.Thread.Sleep(120000);
                    StartTapiManager();
                    return;
                }
            }
            catch (Exception exc)
            {
                // An exception while reading the configuration is only logged, and the run goes on
                // to the TapiInterface checks.
                WriteLog(EventLogEntryType.Error, "TapiClientManager_Start - Konfigurationsentität auslesen" + Environment.NewLine + exc.Message);
            }


            // Die Standarddaten für den Interface-Zugriff ermitteln
            if (IsTapiInterfaceEntityAvailable() == true)
            {
                logOut.AppendLine("TapiClientManager_Start - Die Entität TapiInterface ist vohanden");
                int datasetCount;
                bool isValid;
                // IsDataSet returning false creates the standard record; true with isValid true
                // raises TapiEntitiesAvailable and ends the run; true with isValid false only logs
                // how many records were found.
                if (IsDataSet(TapiClientManager.StandardDatenSetType.Standard, out datasetCount, out _standardDataSetId, out isValid) == false)
                {
                    logOut.AppendLine("TapiClientManager_Start - In der Entität TapiInterface ist kein Standarddatensatz vorhanden - wird angelegt");
                    string webSocketUri;
                    // The socket scheme follows the CRM URL: https gives wss and any other scheme
                    // gives ws, while a null URL, as on the connection-string path, gives wss;
                    // host and port come from the configuration.
                    if (confParams.CrmServiceUrl != null)
                    {
                        if (confParams.CrmServiceUrl.Scheme == "https")
                        {
                            webSocketUri = "wss://" + confParams.ManagerHostName + ":" + confParams.WebSocketPort.ToString();
                        }
                        else
                        {
                            webSocketUri = "ws://" + confParams.ManagerHostName + ":" + confParams.WebSocketPort.ToString();
                        }
                    }
                    else
                    {
                        webSocketUri = "wss://" + confParams.ManagerHostName + ":" + confParams.WebSocketPort.ToString();
                    }
                    
                    // A Guid.Empty result means no record was created, which later blocks creating
                    // the location record.
                    _standardDataSetId = NewStandardDataSet(confParams.UserPort, webSocketUri);
                    if (_standardDataSetId != Guid.Empty)
                    {
                        logOut.AppendLine("TapiClientManager_Start - Es wurde ein Stadarddatensatz angelegt");
                    }
                }
                else if (isValid == true)
                {
                    try
                    {
                        // TapiEntitiesAvailable is skipped while Closing is set, but the run still
                        // ends here.
                        if (Closing == false)
                        {
                            TapiEntitiesAvailableAct();
                        }
                    }
                    catch (Exception exc)
                    {
                        WriteLog(EventLogEntryType.Error, "TapiClientManager_Start - TapiEntitiesAvailableAct" + Environment.NewLine + exc.Message);
                    }
                    return;
                }
                else
                {
                    // The URI is built here only for the log lines; the existing record is not
                    // changed.
                    if (datasetCount == 1)
                    {
                        string webSocketUri;
                        if (confParams.CrmServiceUrl != null)
                        {
                            if (confParams.CrmServiceUrl.Scheme == "https")
                            {
                                webSocketUri = "wss://" + confParams.ManagerHostName + ":" + confParams.WebSocketPort.ToString();
                            }
                            else
                            {
                                webSocketUri = "ws://" + confParams.ManagerHostName + ":" + confParams.WebSocketPort.ToString();
                            }
                        }
                        else
                        {
                            webSocketUri = "wss://" + confParams.ManagerHostName + ":" + confParams.WebSocketPort.ToString();
                        }
                        
                        logOut.AppendLine("TapiClientManager_Start - In der Entität TapiInterface ist schon ein Standarddatensatz vorhanden");
                        logOut.AppendLine("TapiClientManager_Start - ManagerHostName: " + confParams.ManagerHostName);
                        logOut.AppendLine("TapiClientManager_Start - WebSocket-Uri: " + webSocketUri);
                        logOut.AppendLine("TapiClientManager_Start - Version: " + Assembly.GetExecutingAssembly().GetName().Version?.ToString());
                    }
                    if (datasetCount > 1)
                    {
                        logOut.AppendLine("TapiClientManager_Start - In der Entität TapiInterface sind schon " + datasetCount.ToString() + " Standarddatensätze vorhanden");
                    }
                }
                
                // Same three outcomes as for the standard record, except that a missing location
                // record is created with _standardDataSetId as its parent.
                if (IsDataSet(TapiClientManager.StandardDatenSetType.Location, out datasetCount, out LocationDataSetId, out isValid) == false)
                {
                    logOut.AppendLine("TapiClientManager_Start - In der Entität TapiInterface ist kein Standortdatensatz vorhanden - wird angelegt");
                    if (_standardDataSetId != Guid.Empty)
                    {
                        LocationDataSetId = NewLocationDataSet(_standardDataSetId);
                        if (LocationDataSetId != Guid.Empty)
                        {
                            logOut.AppendLine("TapiClientManager_Start - Es wurde ein Standortdatensatz angelegt");
                        }
                    }
                    else
                    {
                        WriteLog(EventLogEntryType.Warning, "TapiClientManager_Start - Es kann kein Standortdatensatz angelegt werden" + Environment.NewLine
                            + "Es ist kein Standarddatensatz als übergeordneten Datensatz für den Standortdatensatz vorhanden");
                    }
                }
                else if (isValid == true)
                {
                    try
                    {
                        if (Closing == false)
                        {
                            TapiEntitiesAvailableAct();
                        }
                    }
                    catch (Exception exc)
                    {
                        WriteLog(EventLogEntryType.Error, "TapiClientManager_Start - TapiEntitiesAvailableAct" + Environment.NewLine + exc.Message);
                    }
                    return;
                }
                else
                {
                    if (datasetCount == 1)
                    {
                        logOut.AppendLine("TapiClientManager_Start - In der Entität TapiInterface ist schon ein Standortdatensatz vorhanden");
                    }
                    if (datasetCount > 1)
                    {
                        logOut.AppendLine("TapiClientManager_Start - In der Entität TapiInterface sind schon " + datasetCount.ToString() + " Standortdatensätze vorhanden");
                    }
                }

                // A result of newstart asks for a full restart before any interface data is
                // fetched.
                if (StartFetchConfiguration() == "newstart")
                {
                    StartTapiManager();
                    return;
                }
                try
                {
                    bool fetchError;
                    bool licensed;
                    bool licenseAvailable;
                    string newTapiline;
                    DateTime date = DateTime.Now;
                    DateTime lastsuccessdatetime;
                    lastsuccessdatetime = DateTime.Now.AddSeconds(-1);
                    // The required license count is only logged here, not compared against
                    // anything.
                    int tapilineCount = GetNecessaryLicences();
                    logOut.AppendLine("TapiClientManager_Start - Es sind " + tapilineCount.ToString() + " Lizenzen für alle zugewiesenen Tapilines notwendig");
                    // Only fetchError is read after this call; newTapiline and the two license
                    // flags are ignored in this method.
                    FetchTapiInterface(true, Guid.Empty,false, out fetchError, out newTapiline, out licenseAvailable, out licensed);
                    // Only a fetch without error advances the success time.
                    if(fetchError == false)
                    {
                        logOut.AppendLine("TapiClientManager_Start - FetchTapiInterface erfolgreich");
                        DateTimeFetchTapiInterfaceSucessModified = lastsuccessdatetime;
                    }
                    TimeSpan interfaceDuration = DateTime.Now.Subtract(date);
                    logOut.AppendLine("TapiClientManager_Start - FetchTapiInterface - Dauer: " + interfaceDuration.TotalSeconds.ToString() + " Sekunden");
                    // On error the host gets TapiEntitiesAvailable, on success
                    // TapiInterfaceEntity; these calls have no try of their own, so a subscriber
                    // exception lands in the catch below and triggers a restart.
                    if (fetchError == true)
                    {
                        WriteLog(EventLogEntryType.Warning, "TapiClientManager_Start - FetchTapiInterface - fehlgeschlagen");
                        if (Closing == false)
                        {
                            TapiEntitiesAvailableAct();
                        }
                    }
                    else
                    {
                        logOut.AppendLine("TapiClientManager_Start - FetchTapiInterface - OK");
                        TapiInterfaceEntityAct();
                    }
                }
                catch (Exception exc)
                {
                    // Any exception in the fetch block, including from those event handlers, ends
                    // the run through StartTapiManager without starting the entity thread.
                    WriteLog(EventLogEntryType.Error, "TapiClientManager_Start - FetchTapiInterface" + Environment.NewLine + exc.Message
                        + Environment.NewLine + "ExceptionType: " + exc.GetType().Name);
                    StartTapiManager();
                    return;
                }

                // Entity fetching runs on its own thread with LCID boxed as the argument, so this
                // method returns without waiting for it.
                Thread fetchEntitiesThread = new Thread(new ParameterizedThreadStart(StartFetchEntities));
                logOut.AppendLine("TapiClientManager_Start - fetchEntities starten - LCID: " + LCID.ToString());
                fetchEntitiesThread.Start(LCID);
                logOut.AppendLine("TapiClientManager_Start - fetchEntities gestartet - LCID: " + LCID.ToString());
            }
            else
            {
                // Without the TapiInterface entity nothing is created or fetched; only
                // TapiEntitiesAvailable is raised, unless Closing is set.
                WriteLog(EventLogEntryType.Error, "TapiClientManager_Start - Die Entität TapiInterface ist nicht erreichbar");
                try
                {
                    if (Closing == false)
                    {
                        TapiEntitiesAvailableAct();
                    }
                }
                catch (Exception exc)
                {
                    WriteLog(EventLogEntryType.Error, "TapiClientManager_Start - TapiEntitiesAvailableAct" + Environment.NewLine + exc.Message);
                }
            }
            // Reached only on paths without an early return, so this is the single place the
            // collected progress text is written.
            WriteLog(EventLogEntryType.Information, logOut.ToString(), 3, 4000); 
            
        }
        #endregion TapiClientManager

        #region Service
        /// <summary>
        /// Rebuilds the CRM connection from the stored organization name, URI and credentials and
        /// ignores the result of AddSystemService; the notice is logged as Error, and like every
        /// message of that overload it also goes to the socket and subscribers.
        /// </summary>
        public void SetNewSystemService()
        {
            WriteLog(EventLogEntryType.Error, "Der CRM-Service wird neu initialisiert");
            AddSystemService(OrgUniqueName, _serviceUri, _username, _password);
        }
        #endregion Service

        #region CrmManager
        /// <summary>
        /// Being async void, it cannot be awaited and returns to the caller at the first await, so
        /// callers such as WriteLog do not wait for the send. The open-state check happens before
        /// the lock is taken.
        /// </summary>
        public async void SetDiagnoseMessage(WebSocket diagnoseSocket, string msg, string command)
        {
            if (diagnoseSocket != null)
            {
                if (!string.IsNullOrEmpty(msg))
                {
                    if (diagnoseSocket.State == WebSocketState.Open)
                    {
                        // Messages with the general command get the local date and time on a line
                        // before the text; other commands are sent unchanged.
                        if (command == "general")
                        {
                            DateTime dateTime = DateTime.Now;
                            dateTime = dateTime.ToLocalTime();
                            msg = dateTime.ToString() + Environment.NewLine + msg;
                        }

                        // Wraps msg in a TapiAction of type diagnosemessage and sends its XML form
                        // as one complete UTF-8 text frame.
                        TapiAction action = new TapiAction(_eventLogLogging);
                        action.Type = TapiActionType.diagnosemessage;
                        action.Command = command;
                        action.AckMsg = msg;
                        string info = action.GetXmlStr();
                        await _diagnoseSendLock.WaitAsync();
                        try
                        {
                            await diagnoseSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(info)), WebSocketMessageType.Text, true, CancellationToken.None);
                        }
                        catch (Exception ex)
                        {
                            // Logged through _tapiLog rather than WriteLog, because WriteLog would
                            // call this method again.
                            _tapiLog.Log(EventLogEntryType.Error, "SetDiagnoseMessage - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                        }
                        finally
                        {
                            // Released in finally so a failed send does not block later messages.
                            _diagnoseSendLock.Release();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds len lines, each holding the 79 characters with codes 48 through 126 followed by a
        /// line ending; with a two-character line ending, len 2 gives 162 characters. The length is
        /// logged and the text returned.
        /// </summary>
        public string SetTestDiagnoseMessage(int len)
        {
            StringBuilder strBuilder = new StringBuilder();
            byte Byte48 = 48;
            byte Byte127 = 127;
            for (int j = 0; j < len; j++)
            {
                // The byte counter stops at 127, below the byte maximum, so it ends normally
                // without wrapping around.
                for (byte i = Byte48; i < Byte127; i++)
                {
                    char c = (char)i;
                    strBuilder.Append(c);
                }
                strBuilder.AppendLine();
            }
            _tapiLog.Log(EventLogEntryType.Information, "SetTestDiagnoseMessage - Laenge: " + strBuilder.ToString().Length.ToString());
            return strBuilder.ToString();
        }
        #endregion CrmManager

        #region TapiClientManager
        /// <summary>
        /// Raises startTapiManager, the restart request used throughout TapiClientManager_Start; an
        /// exception from a handler is logged and not rethrown.
        /// </summary>
        public void StartTapiManager()
        {
            try
            {
                if (startTapiManager != null)
                {
                    startTapiManager.Invoke();
                }
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "Ereignisauslöser StartTapiManager" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }
        }
        /// <summary>
        /// Raises stopTapiManager with the same handling: a handler exception is logged through
        /// WriteLog and not rethrown.
        /// </summary>
        public void StopTapiManager()
        {
            try
            {
                if (stopTapiManager != null)
                {
                    stopTapiManager.Invoke();
                }
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "Ereignisauslöser StopTapiManager" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }
        }
        #endregion TapiClientManager


        #endregion Public methods
    }

	#endregion

}
