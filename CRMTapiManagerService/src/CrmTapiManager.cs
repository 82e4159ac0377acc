/*
 * Runs a Windows service that links a TAPI client manager to a CRM server. It reads connection
 * settings from the registry, builds the CRM organization-service URL and starts a configuration
 * thread on a TapiClientManager. That manager reports progress through events. When both the
 * configuration entity and the TapiInterface entity have arrived, or when it asks for a new user
 * socket, OpenUserSocket starts the TCP user listener and a WebSocket listener, and may also start
 * a test thread. Several System.Timers timers run on thread-pool threads and share _daten and
 * _configParams: an hourly licence check, a one-minute global timer for connection tests and a
 * nightly full rebuild of the phone-number table, a one-shot refresh timer that is rebuilt after
 * each run, and a one-shot entity watchdog. _Stop tears everything down, and on start errors the
 * code waits two minutes and calls Start again, which builds a fresh TapiClientManager.
 */
using Torvarix.SysTools;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using Microsoft.Win32;
using CrmTapiManager;
using System.Linq;
using ThreadState = System.Threading.ThreadState;

namespace CRMTapiManagerService
{
    /// <summary>
    /// The service control manager enters this class only through OnStart and OnStop. All other
    /// work runs on threads this class creates, on timer callbacks, or on whatever thread raises a
    /// TapiClientManager event, and those paths read and write the same fields.
    /// </summary>
    public class CrmTapiManager : ServiceBase
    {
        private static int NOERROR = 0;
        private static int ERROR_ALREADY_EXISTS = 183;
        /// <summary>
        /// Every Start replaces this with a new TapiClientManager, and it is null before the first
        /// Start. Timers and handlers act on whichever instance the field holds at the moment they
        /// run.
        /// </summary>
        private TapiClientManager _daten;
        /// <summary>
        /// Read once in the constructor from the executing assembly, then handed to each new
        /// TapiClientManager as ManagerVersionObj and printed in Init's start log.
        /// </summary>
        private Version versionObj;

        // Used for setting SSL configuration.
        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa364670.aspx
        /// </summary>
        public const UInt32 HTTP_INITIALIZE_CONFIG = 0x00000002;
        public const uint HTTP_SERVICE_CONFIG_SSL_FLAG_USE_DS_MAPPER = 0x00000001;
        public const uint HTTP_SERVICE_CONFIG_SSL_FLAG_NEGOTIATE_CLIENT_CERT = 0x00000002;
        public const uint HTTP_SERVICE_CONFIG_SSL_FLAG_NO_RAW_FILTER = 0x00000004;
        /// <summary>
        /// Static, so every CrmTapiManager shares one object. It is passed to SysLog here and to
        /// each helper built below (TapiClientManager, ServerTest, ManagerUsers,
        /// Server_WebSockets), so they all get the same object for their logging.
        /// </summary>
        private static object _eventLogLogging = new object();
        /// <summary>
        /// Every log call in this class goes through this one SysLog instance.
        /// </summary>
        private SysLog tapiLog = new SysLog(_eventLogLogging, "CRM Tapi Interface", "CRM Tapi Manager");

        /// <summary>
        /// True by default and set false only when the registry's ListenerTestIntervall reads
        /// exactly 0. It decides whether Init builds testServer and whether the fetch handlers
        /// start a test thread.
        /// </summary>
        private bool Socket_testen;
        /// <summary>
        /// Public, with defaults false and 60 seconds. ReadRegistryConfig and
        /// ReadRegistrySocketTestValue reset both before reading, and the interval is never set
        /// below 60.
        /// </summary>
        public bool ListenerTestLog;
        public int ListenerTestIntervall;
        /// <summary>
        /// init_ServerThread runs Init. The config thread runs _daten.TapiClientManager_Start with
        /// _configParams. The user thread runs ManagerUsers.Start with an IPEndPoint. The test
        /// thread runs ServerTest.Start with _configParams. Each is replaced by a new Thread rather
        /// than restarted.
        /// </summary>
        private Thread init_ServerThread;
        private Thread config_Server_Thread;
        private Thread user_Server_Thread;
        private Thread test_Server_Thread;
        /// <summary>
        /// Parsed from the CrmTapiPort and CrmTapiWebSocketPort registry values. ReadRegistryConfig
        /// returns false if either is not an integer, and Init then stops before any thread is
        /// started. The user listener binds the first port, and the WebSocket server gets the
        /// second.
        /// </summary>
        private int CrmTapiPort;
        private int CrmTapiWebSocketPort;
        private X509Certificate WebSocketCertificate;
        private int _logLevel;
        /// <summary>
        /// Filled by ReadRegistryConfig. Password and ConnectionString hold decrypted text. Init
        /// normalises CrmServerUrl in place and derives CrmServer from it as the first host
        /// segment.
        /// </summary>
        private string Orgname = string.Empty;
        private string CrmServerUrl = string.Empty;
        private string CrmServer = string.Empty;
        private string Username = string.Empty;
        private string Password = string.Empty;
        private string CrmType = string.Empty;
        private string CertificateThumbprint = string.Empty;
        private string ConnectionString = string.Empty;
        /// <summary>
        /// Taken from the DNS lookup in ipHost during construction and sent to the config thread as
        /// ManagerHostName.
        /// </summary>
        private string hostName;

        /// <summary>
        /// InitUserThread rebuilds user_Server before each restart of the listener. Each Init
        /// rebuilds testServer when socket testing is on. Each OpenUserSocket call rebuilds
        /// websocket_Server.
        /// </summary>
        private ManagerUsers user_Server;
        private ServerTest testServer;
        private Server_WebSockets websocket_Server;
        private TAPIWebSocket tapiWebSocket;
        /// <summary>
        /// Init builds this from CrmServerUrl for the URL-based CRM types. It stays null for
        /// ConnectionString or an unknown type, and it is copied into _configParams wherever the
        /// params are handed on.
        /// </summary>
        private Uri _crmServiceUrl;
        /// <summary>
        /// Resolved as a field initialiser, so a failing DNS lookup throws SocketException out of
        /// the constructor before the service runs.
        /// </summary>
        private IPHostEntry ipHost = Dns.GetHostEntry(Dns.GetHostName());
        /// <summary>
        /// Refresh timer for the internal phone-number table. It is one-shot, and SetTimer rebuilds
        /// it, so the field can be null after a failed SetTimer.
        /// </summary>
        private System.Timers.Timer _refreshTelefonNumberTimer;
        /// <summary>
        /// One-minute repeating timer, created only once the phone-number table has finished
        /// initialising, and discarded during the nightly rebuild.
        /// </summary>
        private System.Timers.Timer _globalTimer;
        /// <summary>
        /// Hourly licence check, enabled in the constructor and disabled only by _Stop.
        /// </summary>
        private System.Timers.Timer lizenzTimer;
        /// <summary>
        /// Entity watchdog, armed after a re-Init and disarmed by the fetch events.
        /// </summary>
        private System.Timers.Timer entityTimer;
        /// <summary>
        /// Refresh interval in milliseconds, written by ReadRegistryRefreshValue as the registry
        /// seconds times 1000; for example 300 becomes 300000. Callers use it only after that
        /// method has returned true.
        /// </summary>
        private double _timerInterval;
        /// <summary>
        /// The same interval in seconds (default 30), copied to _daten.RefreshTelephoneNumber
        /// whenever it is read.
        /// </summary>
        private int _refreshTelephoneNumbers;
        /// <summary>
        /// Handshake flags for the two fetch events. Both start false in the constructor, Start
        /// does not reset them, and they are cleared only after a successful socket open.
        /// </summary>
        private bool _fetchConfigOk;
        private bool _fetchTapiInterfaceOk;

        /// <summary>
        /// Each Init creates a new one from the registry fields. The same object later gets Daten
        /// and CrmServiceUrl and is passed to the test thread and to the entity-timer restart, so
        /// those use the latest Init's settings.
        /// </summary>
        private ConfigParams _configParams;

        /// <summary>
        /// Only the member names matter. Init and TestCRMServerConnection compare the registry
        /// CrmType string against ToString() of these members, case-sensitively, so renaming a
        /// member changes which registry values match.
        /// </summary>
        private enum EnumCrmType
        {
            //Standard Organization := OnPremise
            OnPremise,
            //Microsoft CRM Online
            CrmOnline,
            //IFD (either online oder on-premise)
            IFD,
            //Internal IFD
            InternalIFD,
            //Connection String
            ConnectionString
        }

        /// <summary>
        /// Sets defaults and timers but reads no registry values; Init reads those. The licence
        /// timer is enabled here, before Start creates _daten, and repeats hourly because AutoReset
        /// keeps its default true. The entity timer is only configured and stays off until
        /// StartEntityTimer.
        /// </summary>
        public CrmTapiManager()
        {
            // InitializeComponent sets ServiceName and the shutdown and power flags before
            // anything is started.
            InitializeComponent();
            // These defaults hold until ReadRegistryConfig overrides them during Init.
            Socket_testen = true;
            ListenerTestLog = false;
            ListenerTestIntervall = 60;
            _fetchConfigOk = false;
            _fetchTapiInterfaceOk = false;
            // 30 seconds until ReadRegistryRefreshValue replaces it.
            _refreshTelephoneNumbers = 30;
            entityTimer = new System.Timers.Timer();
            // With AutoReset false, the watchdog fires at most once per arming. Each arming waits
            // the 30000 ms set below for a fetch event to disarm it.
            entityTimer.AutoReset = false;
            entityTimer.Elapsed += new System.Timers.ElapsedEventHandler(entityTimer_Elapsed);
            entityTimer.Interval = 30000;            

            lizenzTimer = new System.Timers.Timer();            
            lizenzTimer.Elapsed += new System.Timers.ElapsedEventHandler(lizenzTimer_Elapsed);
            // 3600000 ms is one hour, so the first licence check runs an hour after construction.
            lizenzTimer.Interval = 3600000;
            // HostName of the resolved entry, which can be a fully qualified DNS name rather than
            // the bare machine name.
            hostName = ipHost.HostName;
            versionObj = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (lizenzTimer != null && lizenzTimer.Enabled == false)
            {
                lizenzTimer.Enabled = true;
                tapiLog.Log(EventLogEntryType.Information, "LizenzTimer gestartet");
            }
            _stop = false;
        }

        /// <summary> 
        /// Nach Initialiserung des Listener-Sockets: Socket auf dem Manager-Server öffnen
        /// </summary>
        private void Daten_NewInitUserSocket(object source, EventArgs e)
        {
            // Unlike the two fetch handlers, this path ignores the fetch flags and opens the user
            // socket directly. When socket testing is on, it replaces the test thread, but only if
            // OpenUserSocket returned true.
            if (OpenUserSocket())
            {
                tapiLog.Log(EventLogEntryType.Information, "OpenUserSocket erfolgreich");
                if (Socket_testen == true)
                {
                    try
                    {
                        try
                        {
                            // test_Server_Thread is null if no test thread was ever started; the
                            // resulting NullReferenceException is caught and logged by the inner
                            // catch, so the restart below still happens.
                            test_Server_Thread.Abort();
                            tapiLog.Log(EventLogEntryType.Information, "test_Server_Thread beendet");
                        }
                        catch (Exception ex)
                        {
                            tapiLog.Log(EventLogEntryType.Error, "Abort Test Thread" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                        }
                        // A new Thread is needed each time, because an aborted or finished Thread
                        // cannot be started again.
                        test_Server_Thread = new Thread(new ParameterizedThreadStart(testServer.Start));
                        test_Server_Thread.Name = "Test_Server_Thread";

                        //Thread-Parameter übergeben
                        //Die Übergabeparameter kounnten nicht gelesen werden. Daher eigene Klasse
                        _configParams.CrmServiceUrl = _crmServiceUrl;
                        // The test thread gets the current _daten, so after a Start it checks the
                        // newest manager instance.
                        _configParams.Daten = _daten;

                        // The whole _configParams object is passed, the same instance the entity
                        // timer later reuses.
                        test_Server_Thread.Start(_configParams);
                        tapiLog.Log(EventLogEntryType.Warning, "test_Server_Thread wurde neu gestartet");
                    }
                    catch (Exception exp)
                    {
                        tapiLog.Log(EventLogEntryType.Error, "Daten_NewInitUserSocket" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                    }
                }
            }
        }

        /// <summary> 
        /// Start-Methode wird nach Initialisierung abgebrochen.
        /// Ablauf der weiteren Initialisierung nachdem ANY-IP-Eintrag vorhanden ist
        /// Init() wird in "Start" aufgerufen
        /// Hier wird aber abgebrochen, da die Lesezugriffe aufs CRM auf die Organization.svc
        /// scheitern wenn der Service gestopt ist.
        /// </summary>
        void Daten_TapiEntitiesAvailable(object source, EventArgs e)
        {
            // Reads config_Server_Thread for this log line, so it relies on Init having created
            // that thread earlier. The handler runs on the thread that raised the event, and the
            // 15-second sleep below blocks that thread.
            tapiLog.Log(
                EventLogEntryType.Information, 
                "Daten_TapiEntitiesAvailable aufgerufen" + Environment.NewLine +
                "configThreadState: " + config_Server_Thread.ThreadState.ToString() + Environment.NewLine + 
                "isAlive: " + config_Server_Thread.IsAlive.ToString());

            // The watchdog is disarmed before the pause so it cannot fire and restart the manager
            // while Init is about to run again.
            StopEntityTimer();
            Thread.Sleep(15000);
            // _Stop sets Closing. If a stop happened during the 15-second pause, the manager is
            // neither re-initialised nor watched.
            if (_daten != null && !_daten.Closing)
            {
                // Init runs synchronously here on the event's thread, not on a new thread as in
                // Start. It rereads the registry, builds new _configParams and a new unstarted
                // user thread, and starts a new config thread on the same _daten.
                Init();
                // The watchdog is armed after Init. If neither fetch event arrives within 30
                // seconds, entityTimer_Elapsed restarts the manager.
                StartEntityTimer();
            }
        }

        /// <summary>
        /// Enables the watchdog only when it is off, so a call while it is armed does not restart
        /// the 30-second countdown.
        /// </summary>
        private void StartEntityTimer()
        {
            try
            {
                tapiLog.Log(EventLogEntryType.Information, "StartEntityTimer - gestartet: " + entityTimer.Enabled.ToString());
                if ((entityTimer != null) && (entityTimer.Enabled == false))
                {
                    entityTimer.Enabled = true;
                    tapiLog.Log(EventLogEntryType.Information, "TapiManagerService - Entity-Timer gestartet");
                }
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error, "StartEntityTimer - Exception" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
            }
        }

        /// <summary>
        /// Calling this when the timer is already off does nothing. An Elapsed callback the timer
        /// has already queued can still run after it.
        /// </summary>
        private void StopEntityTimer()
        {
            if ((entityTimer != null) && (entityTimer.Enabled == true))
            {
                entityTimer.Enabled = false;
                tapiLog.Log(EventLogEntryType.Information, "TapiManagerService - Entity-Timer gestoppt");
            }
        }

        /// <summary>
        /// One-shot timer (AutoReset false, 30000 ms). It is armed after Init when the entities
        /// become available and disarmed by both fetch events. If neither event disarms it within
        /// 30 s, the manager is started again with the current _configParams.
        /// </summary>
        private void entityTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread and calls TapiClientManager_Start there directly, not
            // through a new config thread. Nothing here re-arms the watchdog, so another restart
            // needs another TapiEntitiesAvailable.
            tapiLog.Log(EventLogEntryType.Information, "TapiManagerService" + Environment.NewLine + 
                "Entity-Timer ausgelöst" + Environment.NewLine + 
                "TapiManager wird mit aktueller Konfiguration neu gestartet");
            _daten.TapiClientManager_Start(_configParams);
        }

        /// <summary> 
        /// Start-Methode wird nach Initialisierung der Konfiguration fortgesetzt.
        /// Ablauf nachdem ANY-IP-Eintrag für TAPI vorhanden ist UND die CTI-Configuration-Entität
        /// geladen wurde.
        /// </summary>
        void Daten_FetchConfigurationEvent(object source, EventArgs e)
        {
            // This event counts as progress, so the watchdog armed after Init is cancelled.
            StopEntityTimer();
            tapiLog.Log(EventLogEntryType.Information, 
                "---------------------------------------------" + Environment.NewLine + 
                "Konfigurationsentität wurde erfolgreich geladen" + Environment.NewLine + 
                "Config.ManagerHostName: " + _configParams.ManagerHostName + Environment.NewLine + 
                "Config.UserPort: " + _configParams.UserPort);
            // Daten_FetchConfigurationEvent and Daten_TapiInterfaceEntity may arrive in either
            // order. Each one sets its own flag, and whichever arrives second opens the user
            // socket. Both flags are cleared only after a successful open, so a failed open leaves
            // the state ready for the next event.
            _fetchConfigOk = true;
            // Only the second of the two events goes on; the first one just leaves its flag set.
            if (_fetchTapiInterfaceOk == true)
            {
                //Erst jetzt ist die Configuration-Entität geladen und die Daten_TapiEntitiesAvailable abgeschlossen.
                if (OpenUserSocket())
                {
                    // Both flags are cleared right after a successful open, so the next pair of
                    // events must arrive again before the socket is reopened.
                    _fetchConfigOk = false;
                    _fetchTapiInterfaceOk = false;
                    if (Socket_testen == true)
                    {
                        // This path starts a new test thread without aborting an earlier one,
                        // unlike Daten_NewInitUserSocket.
                        test_Server_Thread = new Thread(new ParameterizedThreadStart(testServer.Start));
                        test_Server_Thread.Name = "Test_Server_Thread";

                        //Thread-Parameter übergeben
                        //Die Übergabeparameter kounnten nicht gelesen werden. Daher eigene Klasse
                        _configParams.CrmServiceUrl = _crmServiceUrl;
                        _configParams.Daten = _daten;
                            
                        test_Server_Thread.Start(_configParams);
                    }
                }
            }
        }

        /// <summary> 
        /// Start-Methode wird nach Initialisierung der TapiInterface-Entität fortgesetzt.
        /// Ablauf nachdem ANY-IP-Eintrag für TAPI vorhanden ist UND die TapiInterface-Entität
        /// geladen wurde.
        /// </summary>
        void Daten_TapiInterfaceEntity(object source, EventArgs e)
        {
            // The same handshake as Daten_FetchConfigurationEvent, seen from the other side. This
            // event sets _fetchTapiInterfaceOk and opens the socket only if the configuration
            // event has already come in.
            StopEntityTimer();
            tapiLog.Log(
                EventLogEntryType.Information,
                "---------------------------------------------" + Environment.NewLine +
                "TapiInterface-Entität erfolgreich geladen" + Environment.NewLine +
                "Config.ManagerHostName: " + _configParams.ManagerHostName + Environment.NewLine +
                "Config.UserPort: " + _configParams.UserPort + Environment.NewLine + 
                "fetchConfigOk: " + _fetchConfigOk);
            _fetchTapiInterfaceOk = true;
            if (_fetchConfigOk == true)
            {
                //Erst jetzt ist die Configuration-Entität geladen und die Daten_TapiEntitiesAvailable abgeschlossen.
                if (OpenUserSocket())
                {
                    _fetchConfigOk = false;
                    _fetchTapiInterfaceOk = false;
                    if (Socket_testen == true)
                    {
                        test_Server_Thread = new Thread(new ParameterizedThreadStart(testServer.Start));
                        test_Server_Thread.Name = "Test_Server_Thread";

                        //Thread-Parameter übergeben
                        //Die Übergabeparameter kounnten nicht gelesen werden. Daher eigene Klasse
                        _configParams.CrmServiceUrl = _crmServiceUrl;
                        _configParams.Daten = _daten;
                            
                        test_Server_Thread.Start(_configParams);
                    }
                }
            }
            else
            {
                // Reached when this event arrives first; Daten_FetchConfigurationEvent then opens
                // the socket later.
                tapiLog.Log(EventLogEntryType.Information, "Fetch auf die Konfigurations-Entität wurde noch nicht ausgeführt");
            }
        }

        private void Daten_stopTapiManager()
        {            
            // StopTapiManager asks the service control manager to stop the service, which leads to
            // OnStop.
            StopTapiManager();
        }

        /// <summary>
        /// Runs hourly (3600000 ms) from construction on, before Start has created _daten. A tick
        /// arriving before that dereferences a null _daten inside the timer callback.
        /// </summary>
        private void lizenzTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            tapiLog.Log(EventLogEntryType.Information, "LizenzTimer aufgerufen");
            // Licences without an expiry date skip the whole check, including the expired-licence
            // handling below.
            if (_daten.LizenzDaten.isExpirateDate)
            {
                // Positive while the licence is still valid. For example, an expiry 36 hours from
                // now gives TotalDays 1.5, which Math.Round rounds half to even, so the log reads
                // 2 days. 60 hours gives 2.5 and also logs 2.
                TimeSpan spanLizenzBis = _daten.LizenzDaten.ExpiryDate.Subtract(DateTime.Now);
                tapiLog.Log(EventLogEntryType.Information, "LizenzTimer - Die Lizenz läuft in " + Math.Round(spanLizenzBis.TotalDays, 0).ToString() + " Tagen ab");
                // TotalHours <= 0 means the expiry moment has already passed. The licence is then
                // forced to Demo with 2 lines. The lines are cleared only once, guarded by
                // BackToDemo, and under a Monitor on the TapiLines collection itself.
                if (spanLizenzBis.TotalHours <= 0)
                {
                    tapiLog.Log(
                        EventLogEntryType.FailureAudit,
                        "LizenzTimer - Das Ablaufdatum " + _daten.LizenzDaten.ExpiryDate.ToString() + " ist überschritten - auf Demoversion mit 2 Lines zurücksetzen");
                    // The licence type and line count are forced on every hourly tick after
                    // expiry, not only the first.
                    _daten.LizenzArt = TapiClientManager.LizenzType.Demoversion;
                    _daten.LizenzDaten.Tapilines = 2;
                    // BackToDemo true means the lines have not yet been cleared for this expiry.
                    // Setting it false first makes later ticks skip the clear.
                    if (_daten.BackToDemo == true)
                    {
                        _daten.BackToDemo = false;

                        // Monitor.Exit is not in a finally block, so an exception from Clear would
                        // leave TapiLines locked for every other user of that lock.
                        Monitor.Enter(_daten.TapiLines);
                        _daten.TapiLines.Clear();
                        Monitor.Exit(_daten.TapiLines);

                        tapiLog.Log(EventLogEntryType.Information, "LizenzTimer - auf Demoversion zurückgesetzt");
                    }
                    // The timestamp is taken one second before the fetch, so records changed while
                    // the fetch is running still fall after
                    // DateTimeFetchTapiInterfaceSucessModified and are picked up by the next
                    // incremental fetch. It is recorded only if the fetch reports no error.
                    System.DateTime modified = System.DateTime.Now.AddSeconds(-1);
                    Boolean fetchTapiError = false;
                    
                    string fetchStatus = null;
                    Boolean modifiedLicenceDatabase = false;
                    Boolean modifiedEntitiesDatabase = false;
                    // Only fetchTapiError is used; the other out values are discarded here.
                    _daten.FetchTapiInterface(true, System.Guid.Empty, false, out fetchTapiError, out fetchStatus, out modifiedLicenceDatabase, out modifiedEntitiesDatabase);
                    if (fetchTapiError == false)
                    {
                        _daten.DateTimeFetchTapiInterfaceSucessModified = modified;
                    }
                }
                else
                {
                    tapiLog.Log(
                        EventLogEntryType.Information, 
                        "LizenzTimer - Diese Lizenz ist gültig bis zum " + _daten.LizenzDaten.ExpiryDate.ToString());
                }
            }
        }

        /// <summary>
        /// Called on each global-timer tick. For URL-based non-online types it pings the CRM host.
        /// Then, for every type, it logs token info, checks all TAPI users and tests whether the
        /// configuration entity can be read. If the entity cannot be read, it waits two minutes and
        /// calls SetNewSystemService.
        /// </summary>
        private void TestCRMServerConnection()
        {            
            // Init never fills CrmServer for ConnectionString, and CrmOnline is excluded as well,
            // so neither type is pinged.
            if (CrmType != EnumCrmType.CrmOnline.ToString())
            {
                if (CrmType != EnumCrmType.ConnectionString.ToString())
                {
                    // Init sets CrmServer to the first host segment of the URL, possibly with a
                    // port. The split below keeps only the host, so 'crmhost:5555' becomes
                    // 'crmhost'. An empty CrmServer gives an empty address, which Ping.Send
                    // rejects with an exception that the general catch logs.
                    tapiLog.Log(EventLogEntryType.Information, "TestCRMServerConnection - TapiManager läuft" + Environment.NewLine +
                        "Ping zu CrmServer: " + CrmServer,
                        0, 6);
                    //Prüfen ob der CrmServer erreichbar ist

                    string pingAddress = CrmServer.Split(':')[0];

                    try
                    {
                        Ping pingSender = new Ping();
                        PingOptions options = new PingOptions();
                        // Use the default Ttl value which is 128,
                        // but change the fragmentation behavior.
                        options.DontFragment = true;

                        // Create a buffer of 32 bytes of data to be transmitted.
                        string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                        byte[] buffer = Encoding.ASCII.GetBytes(data);

                        // Wait 1000 ms (1 second) for a reply.
                        int timeout = 1000;

                        // A reply that does not arrive within 1000 ms comes back as a non-success
                        // status, not an exception. PingException covers failures such as a host
                        // name that cannot be resolved.
                        PingReply reply = pingSender.Send(pingAddress, timeout, buffer, options);

                        StringBuilder sbPingInfo = new StringBuilder("Ping ausgeführt" + Environment.NewLine);
                        // Only a successful reply carries an Address and RoundtripTime worth
                        // logging; otherwise the status and CRM type are logged.
                        if (reply.Status == IPStatus.Success)
                        {
                            sbPingInfo.AppendLine("Address: " + reply.Address.ToString());
                            sbPingInfo.AppendLine("RoundTrip time: " + reply.RoundtripTime.ToString());
                            sbPingInfo.AppendLine("Buffer size: " + reply.Buffer.Length.ToString());
                        }
                        else
                        {
                            sbPingInfo.AppendLine("IPStatus: " + reply.Status.ToString());
                            sbPingInfo.AppendLine("CrmType: " + CrmType);
                        }
                        tapiLog.Log(EventLogEntryType.Information,
                            "TestCRMServerConnection - TapiManager läuft" + Environment.NewLine + 
                            sbPingInfo.ToString() + Environment.NewLine,
                            0, 6);
                    }
                    catch (PingException exp)
                    {
                        tapiLog.Log(EventLogEntryType.Warning,
                            "TestCRMServerConnection - managerTimer_Elapsed - PingException" + Environment.NewLine + 
                            exp.Message + Environment.NewLine + "Server: " + CrmServer + Environment.NewLine);
                    }
                    catch (Exception exp)
                    {
                        tapiLog.Log(EventLogEntryType.Warning,
                            "TestCRMServerConnection - managerTimer_Elapsed" + Environment.NewLine + 
                            exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name + Environment.NewLine);
                    }
                }
            }

            {
                // This block does not depend on the CRM type checks above and runs for every type
                // once _daten exists.
                if (_daten != null)
                {
                    _daten.ShowSystemServiceTokenInfo();
                    _daten.CheckAllTapiUsers();
                    //Prüfen ob die Configurations-Entität verfügbar ist. Falls nicht
                    //Kommunikationsproblem zur CRM-Datenbank wahrscheinlich,
                    //daher TapiManagerService beenden. TapiManagerService Starttyp ist
                    //Automatic (Delayed). Ist erst ab Windows 7/Server 2008 verfügbar
                    if (_daten.IsDonauConfigEntityAvailable("TestCRMServerConnection"))
                    {
                        tapiLog.Log(EventLogEntryType.Information, "TestCRMServerConnection - Verbindung zum CRM-Server testen - Die Konfigurations-Entität ist erreichbar", 0, 4);
                    }
                    else
                    {
                        tapiLog.Log(EventLogEntryType.Error, "TestCRMServerConnection - Verbindung zum CRM-Server testen - Die Konfigurations-Entität ist nicht erreichbar");
                        // The two-minute pause comes before SetNewSystemService. Meanwhile the
                        // one-minute global timer keeps raising further ticks on other threads.
                        System.Threading.Thread.Sleep(120000);
                        _daten.SetNewSystemService();
                    }
                }
            }
        }

        /// <summary>
        /// Each call creates a new repeating timer (AutoReset keeps its default true) and assigns
        /// it to _globalTimer. _daten_InitPhoneNumberTableFinished calls it.
        /// </summary>
        private void StartGlobalTimer()
        {
            try
            {
                _globalTimer = new System.Timers.Timer();
                _globalTimer.Elapsed += new System.Timers.ElapsedEventHandler(globalTimerElapsed);
                _globalTimer.Interval = 60000;
                _globalTimer.Enabled = true;
                tapiLog.Log(EventLogEntryType.Information, "globalTimer mit Intervall von einer Minute gestartet", 0, 5);
            }
            catch (Exception exp)
            {
                tapiLog.Log(
                    EventLogEntryType.Error,
                    "Start GlobalTimer - Exception" + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
            }
        }

        /// <summary>
        /// Stops and disposes the timer but leaves the field pointing to the disposed instance;
        /// StartGlobalTimer replaces it with a new one.
        /// </summary>
        private void StopGlobalTimer()
        {
            try
            {
                if (_globalTimer != null)
                {
                    _globalTimer.Stop();
                    tapiLog.Log(EventLogEntryType.Information, "globalTimer gestoppt", 0, 5);
                    _globalTimer.Dispose();
                    tapiLog.Log(EventLogEntryType.Information, "globalTimer dispose", 0, 5);
                }
            }
            catch (Exception exp)
            {
                tapiLog.Log(
                    EventLogEntryType.Error,
                    "Stop GlobalTimer - Exception" + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
            }
        }

        /// <summary>
        /// Runs every minute on a thread-pool thread. Because AutoReset is true, a tick that takes
        /// longer than a minute overlaps the next one.
        /// </summary>
        private void globalTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The connection test runs first and may pause for two minutes when the configuration
            // entity is unreachable, which delays the rest of this tick.
            TestCRMServerConnection();

            // The time is read once, so the uptime, hour and minute checks all use the same
            // moment.
            DateTime jetzt = System.DateTime.Now;
            TimeSpan TapiManagerLaufzeit = jetzt.Subtract(_tapiManagerStart);
            TimeSpan CrmServiceLaufzeit;
            if (_daten != null)
            {
                // The TapiClientManager holds _crmServiceStart. Its uptime is reported beside the
                // service's own.
                CrmServiceLaufzeit = jetzt.Subtract(_daten._crmServiceStart);
            }
            else
            {
                // _tapiManagerStart is only set in Start; without _daten, the uptime report and
                // the nightly rebuild are skipped for this tick.
                return;
            }
            // The format string prints escaped literal letters. An uptime of 1 day, 2 hours, 3
            // minutes and 4 seconds appears as '1d 2h 3m 4s'.
            string info = "globalTimerElapsed - Dienst läuft seit: " + _tapiManagerStart.ToLocalTime().ToString() +
                " - Laufzeit des Dienstes: " + TapiManagerLaufzeit.ToString(@"d\d\ h\h\ m\m\ s\s", CultureInfo.InvariantCulture) +
                " - Laufzeit des CRM-Services: " + CrmServiceLaufzeit.ToString(@"d\d\ h\h\ m\m\ s\s", CultureInfo.InvariantCulture);
            tapiLog.Log(EventLogEntryType.Information, info, 0, 4);

            // The registry is read on every tick, so a changed time takes effect without a
            // restart.
            string refreshTelephoneNumberTime = ReadRegistryRefreshTelephoneNumberTime();
            tapiLog.Log(EventLogEntryType.Information,
                "globalTimerElapsed - refreshTelephoneNumberTime: " + refreshTelephoneNumberTime + " - aktuelle Stunde: " + jetzt.Hour.ToString(CultureInfo.InvariantCulture) + 
                " - aktuelle Minute: " + jetzt.Minute.ToString("D2"), 
                0, 5);
            // The registry time is expected as "H:MM". The hour is compared without padding
            // against the invariant hour ("4" matches 4 o'clock), and the minute is compared with
            // two digits ("00"). A value like "04:00" never matches, and a value without ':' makes
            // Split(':')[1] throw IndexOutOfRangeException inside the timer callback.
            if (jetzt.Hour.ToString(CultureInfo.InvariantCulture) == refreshTelephoneNumberTime.Split(':')[0])
            {
                // With '4:00', the rebuild runs on the tick whose local time falls in minute 4:00.
                // Only a tick that lands inside that minute matches.
                if (jetzt.Minute.ToString("D2") == refreshTelephoneNumberTime.Split(':')[1])
                {
                    // The global timer is stopped and disposed here, and this method never starts
                    // it again; only _daten_InitPhoneNumberTableFinished calls StartGlobalTimer.
                    // Both timers are stopped first so that the full rebuild does not overlap a
                    // scheduled incremental refresh.
                    StopGlobalTimer();
                    StopRefreshTelefonNumberTimer();
                    tapiLog.Log(EventLogEntryType.Information, "globalTimerElapsed - gesammte Telefonnummerntabelle neu erstellen");
                    // CompareExchange(ref x, 0, 0) only reads AnzahlUpdates atomically. The check
                    // and the following Increment are two separate steps, so another thread can
                    // still start between them; the counter is advisory, not a lock.
                    if (Interlocked.CompareExchange(ref _daten.AnzahlUpdates, 0, 0) == 0)
                    {
                        Interlocked.Increment(ref _daten.AnzahlUpdates);
                        try
                        {
                            System.DateTime start = System.DateTime.Now;
                            tapiLog.Log(EventLogEntryType.Information, "globalTimerElapsed - FetchEntities von GlobalTimer");
                            Boolean fetchError = false;
                            // The second argument false asks for a full fetch rather than the
                            // modified-on fetch the refresh timer uses. The LCID is fixed to 1033
                            // here instead of _daten.LCID.
                            string fetchInfo = _daten.FetchEntities(out fetchError, false, "release", 1033);
                            tapiLog.Log(EventLogEntryType.Information, "globalTimerElapsed - FetchStatus:" + Environment.NewLine + fetchInfo);
                            TimeSpan span = System.DateTime.Now.Subtract(start);
                            tapiLog.Log(EventLogEntryType.Information, "globalTimerElapsed - FetchEntitiesChanged - Dauer: " + span.TotalSeconds.ToString() + " Sekunden" +
                                Environment.NewLine + fetchInfo);
                        }
                        catch (Exception exp)
                        {
                            tapiLog.Log(EventLogEntryType.Error, "globalTimerElapsed - FetchEntitiesChanged" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                        }
                        // The decrement sits outside the try so the counter is released even when
                        // FetchEntities throws. Without it, every later nightly rebuild would be
                        // skipped as "already running".
                        Interlocked.Decrement(ref _daten.AnzahlUpdates);
                    }
                    else
                    {
                        tapiLog.Log(EventLogEntryType.Information, "globalTimerElapsed - Update der internen Tabelle kann nicht durchgeführt werden" +
                            Environment.NewLine + "Es läuft bereits ein anderes Update");
                    }
                    // FetchTapiInterface runs whether the rebuild above ran, was skipped or
                    // failed. It has its own try, so its exception cannot skip the timer setup
                    // below.
                    try
                    {
                        Boolean fetchTapiError = false;
                        string fetchStatus = null;
                        Boolean modifiedLicenceDatabase = false;
                        Boolean modifiedEntitiesDatabase = false;
                        _daten.FetchTapiInterface(true, System.Guid.Empty, false, out fetchTapiError, out fetchStatus, out modifiedLicenceDatabase, out modifiedEntitiesDatabase);
                    }
                    catch (Exception exp)
                    {
                        tapiLog.Log(EventLogEntryType.Error, "globalTimerElapsed - FetchTapiInterface" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                    }
                    // Only the refresh timer is set up again here. It gets the registry interval,
                    // or 30 minutes when SetTimer rejects that value.
                    if (ReadRegistryRefreshValue() == true)
                    {
                        StopRefreshTelefonNumberTimer();
                        if (!SetTimer(_timerInterval))
                        {
                            SetTimer(1800000);
                        }
                        StartRefreshTelefonNumberTimer();
                    }
                }
            }
        }

        /// <summary>
        /// Each call replaces _refreshTelefonNumberTimer with a new one-shot timer, and only the
        /// new one gets started. The old instance is only stopped by the callers, never disposed.
        /// Interval must be greater than 0 and no more than Int32.MaxValue ms, otherwise
        /// ArgumentException yields false and the field becomes null, so callers fall back to
        /// 1800000 ms (30 minutes).
        /// </summary>
        private bool SetTimer(double interval)
        {
            tapiLog.Log(EventLogEntryType.Information, "SetTimer - Intervall: " + interval.ToString() + " Millisekunden", 0, 4);
            try
            {
                _refreshTelefonNumberTimer = new System.Timers.Timer();
                _refreshTelefonNumberTimer.Elapsed += new ElapsedEventHandler(RefreshTelefonNumberTimerElapsed);
                _refreshTelefonNumberTimer.AutoReset = false;
                _refreshTelefonNumberTimer.Interval = interval;
                tapiLog.Log(EventLogEntryType.Information, "SetTimer - TimerInterval für RefreshTelepfonenumbers: " + interval.ToString() + " Millisekunden", 0, 4);
                // The timer is only configured here; StartRefreshTelefonNumberTimer enables it.
                return true;
            }
            catch (ArgumentException argExp)
            {
                _refreshTelefonNumberTimer = null;
                tapiLog.Log(EventLogEntryType.Error, "SetTimer - ArgumentException" + argExp.Message + Environment.NewLine);
                return false;
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error, "SetTimer - Exception - " + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                _refreshTelefonNumberTimer = null;
                return false;
            }
        }

        /// <summary>
        /// Does nothing when SetTimer left the field null or the timer is already running, so a
        /// failed SetTimer means no refresh is scheduled.
        /// </summary>
        private void StartRefreshTelefonNumberTimer()
        {
            if ((_refreshTelefonNumberTimer != null) && (_refreshTelefonNumberTimer.Enabled == false))
            {
                _refreshTelefonNumberTimer.Enabled = true;
                tapiLog.Log(
                    EventLogEntryType.Information, 
                    "StartRefreshTelefonNumberTimer - Timer für Aktualisierung der Telefonnummern gestartet - Intervall: " + _refreshTelefonNumberTimer.Interval + " Millisekunden",
                    0, 4);
            }
        }

        private void StopRefreshTelefonNumberTimer()
        {
            // Setting Enabled false and calling Stop have the same effect. The timer object is
            // kept, so it can be restarted or replaced.
            if (_refreshTelefonNumberTimer != null)
            {
                if (_refreshTelefonNumberTimer.Enabled == true)
                {
                    _refreshTelefonNumberTimer.Enabled = false;
                }
                _refreshTelefonNumberTimer.Stop();
                tapiLog.Log(EventLogEntryType.Information, "StopRefreshTelefonNumberTimer - Timer für Aktualisierung der Telefonnummern beendet", 0, 4);
            }            
        }

        /// <summary>
        /// Runs once per arming on a thread-pool thread, then schedules its own next run at the
        /// end.
        /// </summary>
        private void RefreshTelefonNumberTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Every log and fetch below uses _daten as it is now, so after a Start between runs
            // the refresh works on the new instance.
            tapiLog.Log(EventLogEntryType.Information, "RefreshTelefonNumberTimerElapsed - LCID: " + _daten.LCID.ToString());
            System.DateTime start;
            Boolean fetchError;
            // The increment comes before the try and the decrement sits in the finally, so an
            // exception from FetchEntities or the early "expirydate" return cannot leave
            // AnzahlUpdates raised and block the nightly rebuild in globalTimerElapsed.
            Interlocked.Increment(ref _daten.AnzahlUpdates);
            try
            {
                // The one-shot timer has already stopped itself, so this call only logs and does
                // not change the schedule.
                StopRefreshTelefonNumberTimer();
                tapiLog.Log(EventLogEntryType.Information, "RefreshTelefonNumberTimerElapsed - Timer ausführen - Interne Liste der Telefonnummern aktualisieren", 0, 4);
                // The status text is set before the fetch, so anyone reading FetchStatus during
                // the fetch sees that a refresh is running.
                _daten.FetchStatus = "automatisches Aktualisieren der Telefonnummern gestartet";
                start = System.DateTime.Now;
                tapiLog.Log(EventLogEntryType.Information, "RefreshTelefonNumberTimerElapsed - FetchEntitiesChanged von Timer - modifiedon: " + !_daten.FetchEntitiesError, 0, 4);
                // The second argument is true only when the previous fetch did not fail, so an
                // incremental (modified-on) fetch follows a good run and a failed run forces the
                // next fetch to cover everything. FetchEntitiesError is then overwritten with this
                // run's result.
                string fetchInfo = _daten.FetchEntities(out fetchError, !_daten.FetchEntitiesError, "release", _daten.LCID);
                tapiLog.Log(EventLogEntryType.Information, "RefreshTelefonNumberTimerElapsed - FetchStatus:" + Environment.NewLine + fetchInfo);
                _daten.FetchEntitiesError = fetchError;
                TimeSpan span = System.DateTime.Now.Subtract(start);
                tapiLog.Log(EventLogEntryType.Information,
                    "RefreshTelefonNumberTimerElapsed - Aktualisieren der internen Telefonnummernliste - Dauer: " + span.TotalSeconds.ToString() + " Sekunden" + 
                    Environment.NewLine + "FetchInfo:" + Environment.NewLine + fetchInfo + " - LCID: " + _daten.LCID);
                // The fetch reports an expired licence with the literal "expirydate". The timer is
                // stopped before the service stops so that no further refresh is scheduled.
                if (fetchInfo == "expirydate")
                {
                    StopRefreshTelefonNumberTimer();
                    StopTapiManager();
                    return;
                }
                else
                {
                    // 1031 selects the German status text with dd.MM.yyyy dates taken from the
                    // last successful modification time. Every other LCID gets the en-US text
                    // built from the current time instead.
                    if (_daten.LCID == 1031)
                    {
                        _daten.FetchStatus = "Letzte Aktualisierung der Telefonnummern: " + Environment.NewLine +
                            _daten.dateTimeLastSuccessModified.ToString("dd.MM.yyyy") + " um " + _daten.dateTimeLastSuccessModified.ToString("HH:mm:ss") +
                            Environment.NewLine + Environment.NewLine + fetchInfo;
                    }
                    else
                    {
                        CultureInfo cultureEng = CultureInfo.CreateSpecificCulture("en-US");
                        // The first part already holds the full en-US date and time, so the time
                        // appears twice. The second part formats the AM/PM designator with the
                        // thread's current culture.
                        _daten.FetchStatus = "Last update of phone numbers: " + Environment.NewLine +
                            DateTime.Now.ToString(cultureEng) + " at " + DateTime.Now.ToString("hh:mm:ss tt") +
                            Environment.NewLine + Environment.NewLine + fetchInfo;
                    }
                }
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error, "RefreshTelefonNumberTimerElapsed - Timer - FetchEntities" + Environment.NewLine + exp.Message + Environment.NewLine);
            }
            finally
            {
                Interlocked.Decrement(ref _daten.AnzahlUpdates);
            }
            // The refresh timer is one-shot (AutoReset false), so it has to be rebuilt and
            // restarted after every run. This happens even after an exception, so that the
            // periodic refresh keeps running.
            if (ReadRegistryRefreshValue() == true)
            {
                StopRefreshTelefonNumberTimer();
                if (!SetTimer(_timerInterval))
                {
                    SetTimer(1800000);
                }
                StartRefreshTelefonNumberTimer();
            }
            if (_daten != null)
            {
                // Runs after every refresh that did not end in the expirydate return, including
                // runs whose fetch threw.
                _daten.CheckNecessaryLicences();
            }
        }

        /// <summary> 
        /// Start des TAPI Manager Services
        /// </summary>
        /// <param name="args">Startargumente</param>
        protected override void OnStart(string[] args)
        {
            // Exceptions from Start are caught and logged, so OnStart returns normally. The
            // service control manager then reports the service as running even when the start
            // failed.
            try
            {
                string userName = Environment.UserName;
                string userDomainName = Environment.UserDomainName;
                string machineName = Environment.MachineName;
                tapiLog.Log(EventLogEntryType.Information, 
                    "TapiManager gestartet - ServiceName: " + ServiceName + Environment.NewLine +
                    "Account: " + userName + Environment.NewLine +
                    "UserDomainName: " + userDomainName + Environment.NewLine +
                    "MachineName: " + machineName, 
                    0, 0);
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error, "ServiceAccount auslesen" + Environment.NewLine + exp.Message);
            }
            try
            {
                // Start returns quickly because the registry read, URL building and thread setup
                // happen in Init on its own thread.
                Start();
            }
            catch (IndexOutOfRangeException indexExp)
            {
                tapiLog.Log(EventLogEntryType.Error,
                    "OnStart - IndexOutOfRangeException" + Environment.NewLine + indexExp.Message + Environment.NewLine + "StackTrace: " + indexExp.StackTrace);
            }
            catch (NullReferenceException nullExp)
            {
                tapiLog.Log(EventLogEntryType.Error,
                    "OnStart - NullReferenceException" + Environment.NewLine + nullExp.Message + Environment.NewLine + "StackTrace: " + nullExp.StackTrace);
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error, "OnStart" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
            }
        }

        /// <summary>
        /// The service shuts down only when QuitAllUsers reports success; otherwise OnStop returns
        /// without calling _Stop, and timers and listeners keep running until the process ends.
        /// </summary>
        protected override void OnStop()
        {
            // _daten is used without a null check. If Start never created it, the
            // NullReferenceException goes to the catch below and _Stop is not called.
            try
            {
                if (_daten.QuitAllUsers())
                {
                    tapiLog.Log(EventLogEntryType.Information, "Der TAPI Manager wird beendet");
                    // _Stop runs on the service control thread, so listener closing and thread
                    // aborts happen before OnStop returns.
                    _Stop();
                }
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error, "Fehler beim Beenden des Tapi-Managers" + Environment.NewLine +
                    exp.Message + Environment.NewLine, Thread.CurrentThread.ManagedThreadId);
            }
        }

        /// <summary>
        /// Handler for TapiClientManager's StartTelephonnumberRefreshTimer event. It replaces
        /// _refreshTelefonNumberTimer and starts the new timer.
        /// </summary>
        private void _daten_StartTelephonnumberRefreshTimer(object source, EventArgs e)
        {
            tapiLog.Log(EventLogEntryType.Information, "Timer für das Aktualisieren der internen Telefonnummernliste mit Intervall von eier Millisekunde starten");
            // An interval of 1 ms makes the first refresh run almost at once. The timer is
            // one-shot, so this does not repeat; later runs use the interval from the registry.
            if (SetTimer(1) == false)
            {
                tapiLog.Log(EventLogEntryType.Information, "Timer für die Aktualisierung der internen Telefonnummerntabelle auf 30 Minuten setzen");
                SetTimer(1800000);
            }
            StartRefreshTelefonNumberTimer();
        }

        /// <summary>
        /// Only stops the timer. The instance stays in the field, and the next SetTimer replaces
        /// it.
        /// </summary>
        private void _daten_StopTelephonnumberRefreshTimer(object source, EventArgs e)
        {
            tapiLog.Log(EventLogEntryType.Information, "Timer für das Aktualisieren der internenen Telefonnummernliste stoppen");
            StopRefreshTelefonNumberTimer();
        }

        /// <summary>
        /// The one-minute checks and the nightly rebuild therefore begin only once the table has
        /// been built. If the registry interval cannot be read, the refresh timer stays as
        /// ReadRegistryRefreshValue left it.
        /// </summary>
        void _daten_InitPhoneNumberTableFinished(object source, EventArgs e)
        {
            tapiLog.Log(EventLogEntryType.Information, "Die Initalisierung der internen Telefonnummerntabelle ist beendet.", 0, 4);
            StartGlobalTimer();

            if (ReadRegistryRefreshValue() == true)
            {
                tapiLog.Log(EventLogEntryType.Information, "Timer für die Aktualisierung der internen Telefonnummerntabelle setzen", 0, 5);
                if (!SetTimer(_timerInterval))
                {
                    tapiLog.Log(EventLogEntryType.Information, "Timer für die Aktualisierung der internen Telefonnummerntabelle auf 30 Minuten setzen", 0, 4);
                    SetTimer(1800000);
                }
                StartRefreshTelefonNumberTimer();
            }
        }

        /// <summary>
        /// Set at each Start. globalTimerElapsed measures the service uptime from it, so a restart
        /// resets the reported uptime to zero.
        /// </summary>
        DateTime _tapiManagerStart;

        /// <summary>
        /// Each call builds a new TapiClientManager and subscribes the handlers to it. The previous
        /// instance's events stay wired to this service and are not unsubscribed. Init runs on a
        /// separate thread so that OnStart returns promptly to the service control manager.
        /// </summary>
        public void Start()
        {
            tapiLog.Log(EventLogEntryType.Information, "Der TAPI Manager wird gestartet.", 0, 0);
            // Each call creates a new TapiClientManager with the shared logging object, so nothing
            // from a previous instance carries over through this field.
            _daten = new TapiClientManager(_eventLogLogging);
            _daten.ManagerVersionObj = versionObj;

            // All handlers are attached before Init starts, so the config thread cannot raise an
            // event before a handler is in place.
            _daten.startTapiManager += Daten_startTapiManager;
            _daten.stopTapiManager += Daten_stopTapiManager;
            _daten.TapiInterfaceEntity += Daten_TapiInterfaceEntity;
            _daten.FetchConfigurationEvent += Daten_FetchConfigurationEvent;
            _daten.TapiEntitiesAvailable += Daten_TapiEntitiesAvailable;
            _daten.NewInitUserSocket += Daten_NewInitUserSocket;
            _daten.InitPhoneNumberTableFinished += _daten_InitPhoneNumberTableFinished;
            _daten.StartTelephonnumberRefreshTimer += _daten_StartTelephonnumberRefreshTimer;
            _daten.StopTelephonnumberRefreshTimer += _daten_StopTelephonnumberRefreshTimer;

            _tapiManagerStart = System.DateTime.Now;

            // Only Start takes this lock. A Start nested inside the catch below re-enters it on
            // the same thread, which Monitor allows.
            lock (this)
            {
                try
                {
                    // The new thread is a foreground thread by default.
                    init_ServerThread = new Thread(Init);
                    init_ServerThread.Start();
                }
                catch (Exception exp)
                {
                    tapiLog.Log(EventLogEntryType.Error, "Fehler beim Starten des Tapi-Managers - Init" + Environment.NewLine + exp.Message + Environment.NewLine +
                        "Der Dienst wird beendet und neu gestartet.");
                    // If starting the thread fails: stop everything, wait two minutes, then start
                    // over through StartTapiManager. That calls Start again recursively on this
                    // thread while the lock is still held.
                    this._Stop();
                    Thread.Sleep(120000);
                    StartTapiManager();
                }
            }
        }

        /// <summary>
        /// The one-minute pause lets data already written reach the CRM before the listener is
        /// stopped and the whole manager is rebuilt through Start.
        /// </summary>
        private void Daten_startTapiManager()
        {
            tapiLog.Log(EventLogEntryType.Information, "'Daten_startTapiManager' aufgerufen");
            if (_daten != null)
            {
                if (_daten.TapiLines != null)
                {
                    tapiLog.Log(EventLogEntryType.Information, "Daten_startTapiManager - Anzahl der Tapilines: " + _daten.TapiLines.Count.ToString());
                }
            }
            // Damit das vorherige Geschriebene noch aufs CRM übertragen werden kann
            Thread.Sleep(60000);
            // StopUserThread closes and aborts the current listener. The Start that follows builds
            // a new manager, and its Init builds a new, unstarted listener thread.
            StopUserThread();
            StartTapiManager();
        }

        /// <summary>
        /// Runs on its own thread from Start. It reads the registry, normalises the CRM URL,
        /// creates the user listener thread without starting it, and starts the config thread. The
        /// listener is started later by the fetch events through OpenUserSocket.
        /// </summary>
        private void Init()
        {
            // Init returns here without scheduling a retry. The service keeps running with no
            // config thread, listener or timers other than the licence timer.
            if (!ReadRegistryConfig())
            {
                tapiLog.Log(EventLogEntryType.Warning, "Init - ReadRegistryConfig mit 'false' beendet");
                return;
            }

            /*******************************************************/
            /* Starten des Managers */
            try
            {
                StringBuilder message = new StringBuilder("Init - Tapi-Manager gestartet:");
                message.Append(Environment.NewLine + "- CrmTapiPort: " + CrmTapiPort.ToString() + " (aus der Registry)");
                message.Append(Environment.NewLine + "- WebSocketPort: " + CrmTapiWebSocketPort.ToString() + " (aus der Registry)");
                message.Append(Environment.NewLine + "- Version: " + versionObj);

                // The branches compare CrmType against the enum names as case-sensitive strings.
                // Any other value, including an empty one, builds no _crmServiceUrl and only logs
                // an error, yet the config thread is still started.
                if (CrmType != "ConnectionString")
                {
                    if (!string.IsNullOrEmpty(Orgname))
                        message.Append(Environment.NewLine + "- Organisation: " + Orgname + " (aus der Registry)");
                    if (!string.IsNullOrEmpty(CrmServerUrl))
                        message.Append(Environment.NewLine + "- CrmServer: " + CrmServerUrl + " (aus der Registry)");
                }
                message.Append(Environment.NewLine + "- LogLevel: " + _logLevel.ToString() + " (aus der Registry)");
                message.Append(Environment.NewLine + "- CrmType: " + CrmType + " (aus der Registry)");
                message.Append(Environment.NewLine + "- HostName: " + hostName);
                tapiLog.Log(EventLogEntryType.Information, message.ToString(), 0, 0);
            }
            catch (NullReferenceException exp)
            {
                tapiLog.Log(EventLogEntryType.Error,
                    "Fehler beim Starten des Tapi-Managers - Start - NullReferenceException" + Environment.NewLine +
                    exp.Message + Environment.NewLine + "Der Dienst wird beendet." + Environment.NewLine +
                    "StackTrace: " + exp.StackTrace);
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error, "Fehler beim Starten des Tapi-Managers - Start" + Environment.NewLine +
                    exp.Message + Environment.NewLine + "Der Dienst wird beendet und neu gestartet." +
                    Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                // After an error in the start log the manager stops, waits two minutes and calls
                // Start again on this same thread, which makes a new TapiClientManager. Execution
                // then falls through and continues this old Init.
                this._Stop();
                Thread.Sleep(120000);
                StartTapiManager();
            }

            // Collects progress lines and writes them as one log entry at the end; the early
            // returns below drop whatever was collected.
            StringBuilder sbInit = new StringBuilder();

            if (Socket_testen == true)
            {
                // Each Init builds a new ServerTest and passes it this service instance.
                testServer = new ServerTest(this, _eventLogLogging);
            }

            try
            {
                //CRM-Url auf Vollständigkeit prüfen
                if (!string.IsNullOrEmpty(CrmServerUrl) && CrmType != "ConnectionString")
                {
                    //CrmServer ermitteln - laut Doku (Contract.Services.2011.doc, S. 77) ist immer ein Domainname für CrmServer im Verbindungsstring möglich
                    {
                        string[] serverArray = CrmServerUrl.Split('/');
                        foreach (string s in serverArray)
                        {
                            if (!string.IsNullOrEmpty(s) && s != "http:" && s != "https:")
                            {
                                CrmServer = s;
                                break;
                            }
                        }
                    }

                    //Serverurl mit / abschließen
                    if (!CrmServerUrl.EndsWith("/"))
                    {
                        // The trailing slash is added first, so the MSCRMServices/ check below
                        // also matches a URL entered without one.
                        CrmServerUrl = CrmServerUrl + "/";
                    }

                    //http:// bzw https:// anhängen
                    if (!CrmServerUrl.StartsWith("http://") && !CrmServerUrl.StartsWith("https://"))
                    {
                        // Without a scheme, IFD and InternalIFD get https, and every other type,
                        // including CrmOnline, gets http. A scheme that is already present is
                        // kept.
                        if (CrmType == EnumCrmType.IFD.ToString() || CrmType == EnumCrmType.InternalIFD.ToString())
                        {
                            CrmServerUrl = "https://" + CrmServerUrl;
                        }
                        else
                        {
                            CrmServerUrl = "http://" + CrmServerUrl;
                        }
                    }

                    //MSCRMServices am Ende der URL entfernen, falls eingetragen
                    if (CrmServerUrl.EndsWith("MSCRMServices/", StringComparison.InvariantCultureIgnoreCase))
                    {
                        CrmServerUrl = CrmServerUrl.Substring(0, CrmServerUrl.Length - "MSCRMServices/".Length);
                    }

                    //Serverurl mit / abschließen
                    if (!CrmServerUrl.EndsWith("/"))
                    {
                        // The suffixes appended below start without a slash, so the URL must end
                        // with one here.
                        CrmServerUrl = CrmServerUrl + "/";
                    }
                    //URL um XrmServices/... ergänzen
                }

                if (!string.IsNullOrEmpty(CrmType) && (CrmType == EnumCrmType.CrmOnline.ToString() || CrmType == EnumCrmType.IFD.ToString()))
                {
                    sbInit.AppendLine("Init - " + CrmServerUrl + "XRMServices/2011/Organization.svc soll zu URI konvertiert werden - CRM Type: " + CrmType);
                    _crmServiceUrl = new Uri(CrmServerUrl + "XRMServices/2011/Organization.svc");
                }
                else if (!string.IsNullOrEmpty(CrmType) && (CrmType == EnumCrmType.OnPremise.ToString() || CrmType == EnumCrmType.InternalIFD.ToString()))
                {
                    sbInit.AppendLine("Init - " + CrmServerUrl + Orgname + "/XRMServices/2011/Organization.svc soll zu URI konvertiert werden - CRM Type: " + CrmType);
                    _crmServiceUrl = new Uri(CrmServerUrl + Orgname + "/XRMServices/2011/Organization.svc");
                }
                else if (!string.IsNullOrEmpty(CrmType) && CrmType == EnumCrmType.ConnectionString.ToString())
                {
                    sbInit.AppendLine("Init - Anmeldung über einen ConnectionString");
                }
                else
                {
                    tapiLog.Log(EventLogEntryType.Error, "Init - Der CRM-Type " + CrmType + " wird nicht unterstützt");
                }
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error,
                    "Init - CRMServer-URL zusammenstellen" + Environment.NewLine + exp.Message + Environment.NewLine +
                    "ExceptionType: " + exp.GetType().Name + Environment.NewLine + "ServerUrl: " + CrmServerUrl + Environment.NewLine +
                    "StackTrace: " + exp.StackTrace);
                // A URL that new Uri rejects, for example with UriFormatException, ends Init here,
                // before any user or config thread is created.
                return;
            }

            /********************************************************/
            /* Initialisierung des Users-Managers für Anfragen der Benutzer */
            if (_daten != null)
            {
                if ((_daten.TapiLines != null) && (_daten.TapiLines.Count > 0))
                {
                    sbInit.AppendLine("Init - Anzahl der Tapilines: " + _daten.TapiLines.Count);
                }
                user_Server = new ManagerUsers(_daten, _eventLogLogging);
                if (user_Server != null)
                {
                    try
                    {
                        user_Server_Thread = new Thread(user_Server.Start);
                        sbInit.AppendLine("Init - User_Server_Thread initialisiert");
                        user_Server_Thread.Name = "User_Server_Thread";
                    }
                    catch (Exception exp)
                    {
                        tapiLog.Log(EventLogEntryType.Error, "Init - User_Server_Thread initialisieren Exception" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                    }
                }
                else
                {
                    sbInit.AppendLine("Init - user_Server == null");
                }


                try
                {
                    // The config thread is created from _daten.TapiClientManager_Start and
                    // receives _configParams as its start argument.
                    config_Server_Thread = new Thread(_daten.TapiClientManager_Start);
                    sbInit.AppendLine("Init - config_Server_Thread initialisiert");
                    // A new ConfigParams is made on each Init, so threads started by an earlier
                    // Init keep their own older object.
                    _configParams = new ConfigParams();
                    _configParams.UserPort = CrmTapiPort;
                    _configParams.WebSocketPort = CrmTapiWebSocketPort;
                    _configParams.ManagerHostName = hostName;
                    _configParams.OrgUniqueName = Orgname;
                    _configParams.Username = Username;
                    _configParams.Password = Password;
                    _configParams.CrmType = CrmType;
                    _configParams.CrmServiceUrl = _crmServiceUrl;
                    _configParams.ConnectionString = ConnectionString;
                    config_Server_Thread.Name = "Config_Server_Thread";
                    config_Server_Thread.Start(_configParams);
                    sbInit.AppendLine("Init - config_Server_Thread gestartet");
                }
                catch (ArgumentException exp)
                {
                    // Each failure path below stops the manager, waits two minutes, calls
                    // StartTapiManager on this thread and then returns, so the rest of this old
                    // Init does not run.
                    tapiLog.Log(EventLogEntryType.Error,
                        "Init - Fehler beim Starten des config_Server_Thread - ArgumentException" + Environment.NewLine + exp.Message + Environment.NewLine +
                        "StackTrace: " + exp.StackTrace + Environment.NewLine + "Der Dienst wird beendet und neu gestartet.");
                    this._Stop();
                    Thread.Sleep(120000);
                    StartTapiManager();
                    return;
                }
                catch (ThreadStateException exp)
                {
                    tapiLog.Log(EventLogEntryType.Error,
                        "Init - Fehler beim Starten des config_Server_Thread - ThreadStateException - ThreadState: " +
                        config_Server_Thread.ThreadState + Environment.NewLine + exp.Message +
                        Environment.NewLine + "StackTrace: " + exp.StackTrace +
                        Environment.NewLine + "Der Dienst wird beendet und neu gestartet.");
                    this._Stop();
                    Thread.Sleep(120000);
                    StartTapiManager();
                    return;
                }
                catch (Exception exp)
                {
                    tapiLog.Log(EventLogEntryType.Error, "Init - Fehler beim Starten des config_Server_Thread" + Environment.NewLine +
                        exp.Message + Environment.NewLine + "Der Dienst wird beendet und neu gestartet." +
                        Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                    this._Stop();
                    Thread.Sleep(120000);
                    StartTapiManager();
                    return;
                }
                // LogLevel and ListenerTestLog are set only after the config thread has been
                // started, so that thread may briefly run with the previous values.
                _daten.LogLevel = _logLevel;
                _daten.ListenerTestLog = ListenerTestLog;
            }
            else
            {
                sbInit.AppendLine("Init - Daten == null");
            }

            tapiLog.Log(EventLogEntryType.Information, sbInit.ToString());
        }

        /// <summary> 
        /// Socket öffnen, auf dem die Daten des CrmTapiServerFeatures(jquery) empfangen werden.
        /// </summary>
        private bool OpenUserSocket()
        {
            // Returns true only when this call started the TCP user listener thread. The WebSocket
            // server is set up after the listener step unless that step returned early, and its
            // errors are only logged.
            StringBuilder sb = new StringBuilder();
            if (_stop)
            {
                tapiLog.Log(EventLogEntryType.Information, "'OpenUserSocket' _stop - return false");
                return false;
            }
            bool success = false;

            // user_Server_Thread must already exist, created by Init or InitUserThread; this
            // method never creates it on first use.
            sb.AppendLine("OpenUserSocket - User Server ThreadState: " + user_Server_Thread.ThreadState);
            // A Thread object cannot be started twice. A running listener is therefore closed and
            // aborted, and InitUserThread builds a fresh ManagerUsers and Thread before Start is
            // called below.
            if (user_Server_Thread.ThreadState == ThreadState.Running)
            {
                try
                {
                    StopUserThread();
                    Thread.Sleep(1000);

                    InitUserThread();

                    sb.AppendLine("UserServer-ThreadState nach Neuinitialisierung: " + user_Server_Thread.ThreadState);
                }
                catch (Exception exp)
                {
                    tapiLog.Log(EventLogEntryType.Error, "UserService neu initialisieren" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                }
            }

            try
            {
                //Thread starten
                if (user_Server_Thread.ThreadState != ThreadState.Running &&
                    user_Server_Thread.ThreadState != ThreadState.AbortRequested)
                {
                    // Only a thread that is neither Running nor AbortRequested is started here. An
                    // unstarted thread starts normally. A thread in any other started state throws
                    // ThreadStateException, which the general catch below turns into false.
                    try
                    {
                        // The listener binds to IPAddress.Any on CrmTapiPort, meaning all local
                        // interfaces.
                        user_Server_Thread.Start(new IPEndPoint(System.Net.IPAddress.Any, CrmTapiPort));
                        sb.AppendLine("OpenUserSocket - User Server Thread gestartet");
                        success = true;
                    }
                    catch (ThreadStartException exp)
                    {

                        tapiLog.Log(EventLogEntryType.Error, "Abort_User_Server_Thread - ThreadStartException" + Environment.NewLine + exp.Message + Environment.NewLine + "ThreadState: " + user_Server_Thread.ThreadState);
                        return false;
                    }
                    catch (Exception exp)
                    {
                        tapiLog.Log(EventLogEntryType.Error, "Start_User_Server_Thread - Exception" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name + Environment.NewLine + "ThreadState: " + user_Server_Thread.ThreadState);
                        return false;
                    }
                }
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error, "OpenUserSocket - Thread starten" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
            }

            bool blnWebSocketError = false;
            try
            {
                //Zertifikat für WebSocket-Server holen
                X509Store store = new X509Store(StoreLocation.LocalMachine);
                // new X509Store(StoreLocation.LocalMachine) opens the machine's personal (My)
                // store. Read-only access is enough for Find.
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certificate = new X509Certificate2Collection();
                // An empty thumbprint leaves the collection empty, so WebSocketCertificate keeps
                // its previous value, which may be null. The thumbprint string itself is passed on
                // to Server_WebSockets.
                if (!string.IsNullOrEmpty(CertificateThumbprint))
                {
                    // validOnly false returns the certificate even if it is expired or its chain
                    // does not validate.
                    certificate = store.Certificates.Find(X509FindType.FindByThumbprint, CertificateThumbprint, false);
                }

                if (certificate.Count > 0)
                {
                    // Only the first match is used.
                    WebSocketCertificate = certificate[0];
                }

                sb.AppendLine("OpenUserSocket - Anzahl der Zertifikate: " + certificate.Count);
                if (_daten != null)
                {
                    if (_daten.TapiLines != null)
                    {
                        sb.AppendLine("OpenUserSocket - Anzahl der Tapilines: " + _daten.TapiLines.Count);
                    }
                }
                // Each call constructs a new Server_WebSockets on CrmTapiWebSocketPort with the
                // thumbprint string. Failure comes back through blnWebSocketError.
                websocket_Server = new Server_WebSockets(_daten, CrmTapiWebSocketPort, CertificateThumbprint, _eventLogLogging, out blnWebSocketError);
                if (!blnWebSocketError)
                {
                    sb.AppendLine("OpenUserSocket - WebSocket-Listener wurde initialisiert - Port: " + CrmTapiWebSocketPort.ToString());
                }
                else
                {
                    tapiLog.Log(EventLogEntryType.Warning,
                        "OpenUserSocket - WebSocket-Listener wurde nicht initialisiert - Port: " + CrmTapiWebSocketPort.ToString(), 9999, 1);
                }
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error,
                    "OpenUserSocket - Exception - WebSocket initialisieren - " + exp.Message);
            }

            tapiLog.Log(EventLogEntryType.Information,
                sb.ToString(), 9000, 3);
            return success;
        }

        /// <summary>
        /// Crm-Zugriffsdaten aus der Registry lesen
        /// </summary>
        private bool ReadRegistryConfig()
        {
            // Tries the native registry path first and falls back to the Wow6432Node path when
            // OpenSubKey returns null. Returns false when no key opens or either port is not an
            // integer; the other values are read on a best-effort basis.
            RegistryKey regKey;
            try
            {
                regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Torvarix\CRMTapiManager");
            }
            catch (Exception exp)
            {
                tapiLog.Log(
                    EventLogEntryType.Error, "Die Registry konnte nicht gelesen werden" + System.Environment.NewLine +
                    @"Schlüssel: SOFTWARE\Torvarix\CRMTapiManager" + System.Environment.NewLine + exp.Message + System.Environment.NewLine,
                    Thread.CurrentThread.ManagedThreadId);
                return false;
            }
            if (regKey == null)
            {
                try
                {
                    regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Torvarix\CRMTapiManager");
                }
                catch (Exception exp)
                {
                    tapiLog.Log(
                        EventLogEntryType.Error,
                        "Die Registry konnte nicht gelesen werden" + System.Environment.NewLine +
                        @"Schlüssel: SOFTWARE\Wow6432Node\Torvarix\CRMTapiManager" + System.Environment.NewLine + exp.Message + System.Environment.NewLine,
                        Thread.CurrentThread.ManagedThreadId);
                    return false;
                }
            }
            if (regKey == null)
            {
                tapiLog.Log(
                    EventLogEntryType.Error,
                    "ReadRegistryConfig - Beim Lesen der Registry ist ein Fehler aufgetreten" + System.Environment.NewLine +
                    @"Schlüssel: SOFTWARE\Torvarix\CRMTapiManager" + System.Environment.NewLine +
                    @"Schlüssel: SOFTWARE\Wow6432Node\Torvarix\CRMTapiManager" + System.Environment.NewLine,
                    Thread.CurrentThread.ManagedThreadId);
                return false;
            }

            // These start empty, so a value left unread after an exception below fails the port
            // parse at the end.
            string CrmTapiPort1 = string.Empty;
            string CrmOrgName = string.Empty;
            string CrmTapiPortWebSocket = string.Empty;

            try
            {
                // GetValue returns null for a missing value, so the ToString calls without a
                // default throw NullReferenceException for CrmTapiPort, CrmOrganisation,
                // CrmServer, CrmType and CrmTapiWebSocketPort. The catch then skips every value
                // after the missing one. For example, a missing CrmOrganisation leaves
                // CrmTapiPortWebSocket empty, and the method returns false at the WebSocket port
                // check.
                StringBuilder sbReg = new StringBuilder();
                //CrmTapiPort
                CrmTapiPort1 = regKey.GetValue("CrmTapiPort").ToString();
                if (!string.IsNullOrEmpty(CrmTapiPort1))
                {
                    sbReg.AppendLine("ReadRegistryConfig - CrmTapiPort: " + CrmTapiPort1);
                }

                //CrmOrganisation
                CrmOrgName = regKey.GetValue("CrmOrganisation").ToString();
                if (!string.IsNullOrEmpty(CrmOrgName))
                {
                    sbReg.AppendLine("ReadRegistryConfig - CrmOrganisation: " + CrmOrgName);
                }

                //CrmServer
                CrmServerUrl = regKey.GetValue("CrmServer").ToString();
                if (!string.IsNullOrEmpty(CrmServerUrl))
                {
                    sbReg.AppendLine("ReadRegistryConfig - CrmServer: " + CrmServerUrl);
                }

                //CrmUsername
                Username = regKey.GetValue("CrmUsername", string.Empty).ToString();
                if (!string.IsNullOrEmpty(Username))
                {
                    sbReg.AppendLine("ReadRegistryConfig - CrmUsername: " + Username);
                }

                //CrmPassword
                string encryptedPassword = regKey.GetValue("CrmPassword", string.Empty).ToString();
                // Password changes only when a value is present; an empty or missing value keeps
                // the previous Password.
                if (!string.IsNullOrEmpty(encryptedPassword))
                {
                    // If decryption throws, the catch below skips CrmType, the thumbprint, the
                    // WebSocket port and the connection string. The method then returns false at
                    // the WebSocket port check.
                    Password = Decrypt<AesManaged>(encryptedPassword, "passwort", "salt");
                    sbReg.AppendLine("ReadRegistryConfig - CrmPassword wurde entschlüsselt.");
                }

                //CrmType
                CrmType = regKey.GetValue("CrmType").ToString();
                if (!string.IsNullOrEmpty(CrmType))
                {
                    sbReg.AppendLine("ReadRegistryConfig - CrmType: " + CrmType);
                }

                //CertificateThumbprint
                if (regKey.GetValue("CertificateThumbprint") != null)
                {
                    // The thumbprint is optional. Without it, the previous value, initially empty,
                    // is kept.
                    CertificateThumbprint = regKey.GetValue("CertificateThumbprint").ToString();
                    sbReg.AppendLine("ReadRegistryConfig - CertificateThumbprint wurde gelesen.");
                }

                //CrmTapiPortWebSocket
                CrmTapiPortWebSocket = regKey.GetValue("CrmTapiWebSocketPort").ToString();
                if (!string.IsNullOrEmpty(CrmTapiPortWebSocket))
                {
                    sbReg.AppendLine("ReadRegistryConfig - CrmTapiWebSocketPort: " + CrmTapiPortWebSocket);
                }

                //ConnectionString
                string encryptedConnectionString = regKey.GetValue("ConnectionString", string.Empty).ToString();
                // An empty or missing ConnectionString keeps the previous value.
                if (!string.IsNullOrEmpty(encryptedConnectionString))
                {
                    //Prüfen ob es sich um einen unverschlüsselten ConnectionString handelt
                    if (IsBase64String(encryptedConnectionString))
                    {
                        ConnectionString = Decrypt<AesManaged>(encryptedConnectionString, "passwort", "salt");
                        sbReg.AppendLine("ReadRegistryConfig - ConnectionString wurde entschlüsselt.");
                    }
                    else
                    {
                        // A value that is not Base64-shaped is treated as plain text and
                        // discarded, not used.
                        ConnectionString = string.Empty;
                        sbReg.AppendLine("ReadRegistryConfig - Der ConnectionString ist nicht verschlüsselt. Der ConnectionString wird nicht verwendet.");
                    }
                }
                tapiLog.Log(EventLogEntryType.Information, sbReg.ToString());
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error, "ReadRegistryConfig GetValue - Exception" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
            }

            //LogLevel
            int iLevel;
            // regKey is non-null here. A missing or non-numeric LogLevel parses to 0.
            int.TryParse(regKey.GetValue("LogLevel", string.Empty).ToString(), out iLevel);
            _logLevel = iLevel;

            //Socket_testen
            Socket_testen = true;
            ListenerTestLog = false;
            ListenerTestIntervall = 60;
            try
            {
                int listenerTestIntervall;
                // A missing ListenerTestIntervall throws on ToString and lands in the catch, which
                // leaves testing on at 60 seconds.
                if (int.TryParse(regKey.GetValue("ListenerTestIntervall").ToString(), out listenerTestIntervall))
                {
                    if (listenerTestIntervall == 0)
                    {
                        Socket_testen = false;
                        tapiLog.Log(EventLogEntryType.Information, "ReadRegistryConfig - ListenerTestIntervall: " + listenerTestIntervall.ToString() + " Sekunden", 7777, 5);
                    }
                    else
                    {
                        // A value of 0 turns off the socket test entirely; any other value has a
                        // floor of 60 seconds.
                        ListenerTestIntervall = listenerTestIntervall >= 60 ? listenerTestIntervall : 60; //mindestens jede Minute
                        tapiLog.Log(EventLogEntryType.Information, "ReadRegistryConfig - ListenerTestIntervall: " + ListenerTestIntervall.ToString() + " Sekunden", 7777, 5);
                    }
                }
                else
                {
                    tapiLog.Log(EventLogEntryType.Warning,
                        "ListenerSocket testen (ja/nein) aus Registry lesen" + System.Environment.NewLine +
                        "ListenerTestIntervall kann nicht gelesen werden" + System.Environment.NewLine);
                }
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error,
                    "ReadRegistryConfig - Registry-Key ListenerTestIntervall auslesen" + System.Environment.NewLine +
                    exp.Message + System.Environment.NewLine + "ExceptionType: " + exp.GetType().Name + System.Environment.NewLine);
            }
            try
            {
                int listenerTestLog;
                // Only the value 1 turns the listener-test log on. Any other number leaves it off,
                // and a missing value lands in the catch with the log off.
                if (int.TryParse(regKey.GetValue("ListenerTestLog").ToString(), out listenerTestLog))
                {
                    if (listenerTestLog == 1)
                    {
                        ListenerTestLog = true;
                        tapiLog.Log(EventLogEntryType.Information, "Das Log für den Socket-Listener-Test ist aktiviert", 0, 4);
                    }
                    else
                    {
                        tapiLog.Log(EventLogEntryType.Information, "Das Log für den Socket-Listener-Test ist deaktiviert", 0, 4);
                    }
                }
                else
                {
                    tapiLog.Log(EventLogEntryType.Warning,
                        "ListenerSocket testen (ja/nein) aus Registry lesen" + System.Environment.NewLine +
                        regKey.GetValue("ListenerTest") + " kann nicht gelesen werden" + System.Environment.NewLine);
                }
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error,
                    "Registry-Key ListenerTest auslesen" + System.Environment.NewLine +
                    exp.Message + System.Environment.NewLine + "ExceptionType: " + exp.GetType().Name + System.Environment.NewLine);
            }

            int iPort = 0;
            int iPortWebSocket = 0;
            
            // Ports are only checked to be integers, so 0 or values outside the TCP range also
            // pass.
            if (!int.TryParse(CrmTapiPort1, out iPort))
            {
                tapiLog.Log(EventLogEntryType.Warning, "Der Port " + CrmTapiPort1 + " ist keine ganze Zahl");
                return false;
            }
            CrmTapiPort = iPort;

            if (!int.TryParse(CrmTapiPortWebSocket, out iPortWebSocket))
            {
                tapiLog.Log(EventLogEntryType.Warning, "Der Port " + CrmTapiPortWebSocket + " ist keine ganze Zahl");
                return false;
            }
            CrmTapiWebSocketPort = iPortWebSocket;

            // The organisation name is kept only for URL-based CRM types; with ConnectionString,
            // Orgname stays as it was.
            if (!string.IsNullOrEmpty(CrmType) && CrmType != "ConnectionString")
            {
                Orgname = CrmOrgName;
            }
            // Returning true lets Init continue even if optional values such as the password or
            // connection string could not be read.
            return true;
        }

        /// <summary>
        /// Only a shape test: the trimmed length must be a multiple of 4 and the characters must be
        /// the Base64 alphabet with up to three trailing '='. An empty string passes, and plain
        /// text that happens to fit the pattern also passes and is then handed to Decrypt.
        /// </summary>
        public bool IsBase64String(string s)
        {
            s = s.Trim();
            // Example: 'abcd' passes, 'abc' fails on length, and 'ab=c' fails the pattern because
            // '=' may only trail.
            return (s.Length % 4 == 0) && Regex.IsMatch(s, @"^[a-zA-Z0-9\+/]*={0,3}$", RegexOptions.None);

        }

        /// <summary>
        /// Socket im Test-Client noch geöffnet? Wenn nicht Neustart
        /// </summary>
        public bool ReadRegistrySocketTestValue()
        {
            // Rereads only the listener-test settings, with the same key fallback as
            // ReadRegistryConfig. Returns true when at least one of ListenerTestLog and
            // ListenerTestIntervall parsed as an integer. Each field is reset to its default
            // first, so an unreadable value reverts to the default instead of keeping the old
            // setting.
            RegistryKey regKey;
            bool success = false;
            try
            {
                regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Torvarix\CRMTapiManager");
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error,
                    "ReadRegistrySocketTestValue - Die Registry konnte nicht gelesen werden" + Environment.NewLine +
                    @"Schlüssel: SOFTWARE\Torvarix\CRMTapiManager" + Environment.NewLine + exp.Message);
                return false;
            }
            if (regKey == null)
            {
                try
                {
                    regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Torvarix\CRMTapiManager");
                }
                catch (Exception exp)
                {
                    tapiLog.Log(EventLogEntryType.Error, "ReadRegistrySocketTestValue - Die Registry konnte nicht gelesen werden" + Environment.NewLine +
                        @"Schlüssel: SOFTWARE\Wow6432Node\Torvarix\CRMTapiManager" + Environment.NewLine + exp.Message);
                    return false;
                }
            }
            if (regKey == null)
            {
                tapiLog.Log(EventLogEntryType.Error, "ReadRegistrySocketTestValue - Beim Lesen der Registry ist ein Fehler aufgetreten" + System.Environment.NewLine +
                    @"Schlüssel: SOFTWARE\Torvarix\CRMTapiManager" + System.Environment.NewLine +
                    @"Schlüssel: SOFTWARE\Wow6432Node\Torvarix\CRMTapiManager");
                return false;
            }
            // Socket_testen is set true before reading, so an unreadable interval turns socket
            // testing back on.
            Socket_testen = true;
            ListenerTestLog = false;
            try
            {
                //log nur wenn 1, sonst wird es immer angelegt
                int listenerTestLog;
                if (int.TryParse(regKey.GetValue("ListenerTestLog").ToString(), out listenerTestLog))
                {
                    if (listenerTestLog == 1)
                    {
                        ListenerTestLog = true;
                        tapiLog.Log(EventLogEntryType.Information, "ReadRegistrySocketTestValue - Das Log für den Socket-Listener-Test ist aktiviert", 0, 5);
                    }
                    else
                    {
                        tapiLog.Log(EventLogEntryType.Information, "ReadRegistrySocketTestValue - Das Log für den Socket-Listener-Test ist deaktiviert", 0, 5);
                    }
                    success = true;
                }
                else
                {
                    tapiLog.Log(EventLogEntryType.Warning,
                        "ReadRegistrySocketTestValue - ListenerSocket testen (ja/nein) aus Registry lesen" + Environment.NewLine +
                        regKey.GetValue("ListenerTest") + " kann nicht gelesen werden" + Environment.NewLine);
                }
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error, "ReadRegistrySocketTestValue - Registry-Key ListenerTest auslesen" + Environment.NewLine +
                    exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name + Environment.NewLine);
            }
            ListenerTestIntervall = 60;
            try
            {
                tapiLog.Log(EventLogEntryType.Information, "ReadRegistrySocketTestValue - ListenerTestIntervall soll gelesen werden", 0, 5);
                int listenerTestIntervall;
                // Same rule as ReadRegistryConfig: 0 disables the test, and any other value is
                // raised to at least 60 seconds, so 45 becomes 60.
                if (int.TryParse(regKey.GetValue("ListenerTestIntervall").ToString(), out listenerTestIntervall))
                {
                    if (listenerTestIntervall == 0)
                    {
                        Socket_testen = false;
                        tapiLog.Log(EventLogEntryType.Information, "ReadRegistrySocketTestValue - ListenerTestIntervall: " + listenerTestIntervall.ToString() + " Sekunden", 7777, 5);
                    }
                    else
                    {
                        ListenerTestIntervall = listenerTestIntervall >= 60 ? listenerTestIntervall : 60; //mindestens jede Minute
                        tapiLog.Log(EventLogEntryType.Information, "ReadRegistrySocketTestValue - ListenerTestIntervall: " + ListenerTestIntervall.ToString() + " Sekunden", 7777, 5);
                    }
                    success = true;
                }
                else
                {
                    tapiLog.Log(EventLogEntryType.Warning,
                        "ReadRegistrySocketTestValue - ListenerTestIntervall aus Registry lesen" + Environment.NewLine +
                        "ListenerTestIntervall kann nicht gelesen werden" + Environment.NewLine);
                }
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error, "ReadRegistrySocketTestValue - Registry-Key ListenerTestIntervall auslesen" + Environment.NewLine +
                    exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name + Environment.NewLine);
            }
            return success;
        }

        /// <summary>
        /// Returns the raw registry string without checking it; globalTimerElapsed splits it on ':'
        /// and compares it to the clock.
        /// </summary>
        private string ReadRegistryRefreshTelephoneNumberTime()
        {
            RegistryKey regKey;
            try
            {
                regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Torvarix\CRMTapiManager");
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error, "Die Registry konnte nicht gelesen werden" + System.Environment.NewLine +
                    @"Schlüssel: SOFTWARE\Torvarix\CRMTapiManager" + System.Environment.NewLine + exp.Message);
                // "4:00" is the default rebuild time whenever the key or value cannot be read, so
                // the nightly rebuild runs at 04:00.
                return "4:00";
            }
            if (regKey == null)
            {
                try
                {
                    regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Torvarix\CRMTapiManager");
                }
                catch (Exception exp)
                {
                    tapiLog.Log(EventLogEntryType.Error, "Die Registry konnte nicht gelesen werden" + System.Environment.NewLine +
                        @"Schlüssel: SOFTWARE\Wow6432Node\Torvarix\CRMTapiManager" + System.Environment.NewLine + exp.Message);
                    return "4:00";
                }
            }

            if (regKey == null)
            {
                tapiLog.Log(EventLogEntryType.Error, "ReadRegistryRefreshTelephoneNumberTime - Beim Lesen der Registry ist ein Fehler aufgetreten" + System.Environment.NewLine +
                    @"Schlüssel: SOFTWARE\Torvarix\CRMTapiManager" + System.Environment.NewLine +
                    @"Schlüssel: SOFTWARE\Wow6432Node\Torvarix\CRMTapiManager");
                return "4:00";
            }

            try
            {
                // A missing value makes GetValue return null, so ToString throws and the catch
                // returns the default.
                return regKey.GetValue("RefreshTelephoneNumberTime").ToString();
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error, "ReadRegistryRefreshTelephoneNumberHour - RefreshTelephoneNumberHour aus Registry lesen" + Environment.NewLine +
                    exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                return "4:00";
            }
        }

        /// <summary>
        /// Returns true only when RefreshTelephoneNumberIntervall parsed as an integer and was
        /// stored. Its failure branches set and start a 30-minute refresh timer themselves, then
        /// return false, so callers skip their own timer setup.
        /// </summary>
        private bool ReadRegistryRefreshValue()
        {
            tapiLog.Log(EventLogEntryType.Information, "Timerintervall für die Aktualisierung der internen Telefonnummer aus der Registry lesen - gestartet", 0, 5);
            RegistryKey regKey;
            bool success = false;
            try
            {
                regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Torvarix\CRMTapiManager");
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error, "Die Registry konnte nicht gelesen werden" + System.Environment.NewLine +
                    @"Schlüssel: SOFTWARE\Torvarix\CRMTapiManager" + System.Environment.NewLine + exp.Message);
                return false;
            }
            if (regKey == null)
            {
                try
                {
                    regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Torvarix\CRMTapiManager");
                }
                catch (Exception exp)
                {
                    tapiLog.Log(EventLogEntryType.Error, "Die Registry konnte nicht gelesen werden" + System.Environment.NewLine +
                        @"Schlüssel: SOFTWARE\Wow6432Node\Torvarix\CRMTapiManager" + System.Environment.NewLine + exp.Message);
                    return false;
                }
            }

            if (regKey == null)
            {
                tapiLog.Log(EventLogEntryType.Error, "ReadRegistryRefreshValue - Beim Lesen der Registry ist ein Fehler aufgetreten" + System.Environment.NewLine +
                    @"Schlüssel: SOFTWARE\Torvarix\CRMTapiManager" + System.Environment.NewLine +
                    @"Schlüssel: SOFTWARE\Wow6432Node\Torvarix\CRMTapiManager");
                return false;
            }

            try
            {
                int interval;
                // A missing value makes GetValue return null, so ToString throws and the outer
                // catch logs it without setting the 30-minute fallback timer. Only a value that is
                // present but not numeric takes this branch.
                if (!(int.TryParse(regKey.GetValue("RefreshTelephoneNumberIntervall").ToString(), out interval)))
                {
                    tapiLog.Log(EventLogEntryType.Error,
                        "ReadRegistryRefreshKey - Der Registry-Wert 'RefreshTelephoneNumber' konnte nicht gelesen werden");
                    StopRefreshTelefonNumberTimer();
                    SetTimer(1800000);
                    StartRefreshTelefonNumberTimer();
                }
                else
                {
                    //Wenn interval zu klein ist, wird der Manager in einer Endlosschleife die Telefonnummern aktualisieren.
                    //In einem solchen Fall wird mit dem Minimalwert von 60 Sekunden initialisiert
                    if (interval < 60)
                    {
                        // Example: a registry value of 10 seconds is raised to 60, giving
                        // _timerInterval 60000 ms. A value of 300 stays 300 and gives 300000 ms.
                        interval = 60;
                        tapiLog.Log(EventLogEntryType.Warning, "Das Timerintervall für das Aktualisieren der internen Telefonnummern wurde auf den Minimalwert von 60 Sekunden gesetzt");
                    }

                    try
                    {
                        // interval * 1000 is computed as int. Values above about 2147483 seconds
                        // overflow to a negative number, which SetTimer rejects, so the caller
                        // falls back to 30 minutes.
                        _timerInterval = interval * 1000;
                        _refreshTelephoneNumbers = interval;
                        if (_daten != null)
                        {
                            // The interval reaches _daten only if a manager exists. A later Start
                            // does not copy it to the new instance until this method runs again.
                            _daten.RefreshTelephoneNumber = _refreshTelephoneNumbers;
                        }
                        success = true;
                    }
                    catch (Exception exp)
                    {
                        tapiLog.Log(EventLogEntryType.Error, "ReadRegistryRefreshValue" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                        StopRefreshTelefonNumberTimer();
                        SetTimer(1800000);
                        StartRefreshTelefonNumberTimer();
                    }
                }
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error, "ReadRegistryRefreshValue - RefreshTelephoneNumber-Intervall aus Registry lesen" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
            }

            tapiLog.Log(EventLogEntryType.Information, "Timerintervall für die Aktualisierung der internen Telefonnummer aus der Registry lesen - beendet", 0, 5);
            return success;
        }

        /// <summary>
        /// user_Server.Close must succeed before the thread is aborted. If Close returns false, the
        /// thread keeps running and OpenUserSocket's later Start fails on a started thread.
        /// Thread.Abort is used, which still works on .NET Framework.
        /// </summary>
        private void StopUserThread()
        {
            // user_Server must be non-null here; Init and InitUserThread set it.
            tapiLog.Log(EventLogEntryType.Information, "'StopUserThread' aufgerufen");

            if (user_Server.Close())
            {
                tapiLog.Log(EventLogEntryType.Information, "StopUserThread - user_Server.Close erfolgreich");
                // A thread that is already aborted, or is being aborted, is left alone.
                if (user_Server_Thread.ThreadState != ThreadState.Aborted && user_Server_Thread.ThreadState != ThreadState.AbortRequested)
                {
                    try
                    {
                        // Abort raises ThreadAbortException inside the target thread, not here.
                        // The catch for it below applies only if the calling thread is itself
                        // aborted.
                        user_Server_Thread.Abort();
                        tapiLog.Log(EventLogEntryType.Information, "User Server Thread beendet");
                    }
                    catch (ThreadAbortException exp)
                    {
                        tapiLog.Log(EventLogEntryType.Error, "Abort_User_Server_Thread - ThreadAbortException" + Environment.NewLine + exp.Message + Environment.NewLine + "ThreadState: " + user_Server_Thread.ThreadState);
                    }
                    catch (Exception exp)
                    {
                        tapiLog.Log(EventLogEntryType.Error, "Abort_User_Server_Thread - Exception" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name + Environment.NewLine + "ThreadState: " + user_Server_Thread.ThreadState);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new ManagerUsers bound to the current _daten and a new unstarted thread for it,
        /// which OpenUserSocket then starts. On an exception, each field keeps whatever was
        /// assigned to it last.
        /// </summary>
        private void InitUserThread()
        {
            try
            {
                tapiLog.Log(EventLogEntryType.Information, "InitUserThread  - User_Server_Thread erstellen");
                user_Server = new ManagerUsers(_daten, _eventLogLogging);
                user_Server_Thread = new Thread(user_Server.Start);
                tapiLog.Log(EventLogEntryType.Information, "InitUserThread - User_Server_Thread initialisiert");
                user_Server_Thread.Name = "User_Server_Thread";
            }
            catch (Exception exp)
            {
                tapiLog.Log(EventLogEntryType.Error, "InitUserThread - Exception" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
            }
        }

        /// <summary>
        /// Only _Stop sets this to true, the constructor sets it false, and OpenUserSocket checks
        /// it first.
        /// </summary>
        bool _stop;

        /// <summary>
        /// Order matters: _stop and Closing are set before the timers are stopped so that callbacks
        /// already running and OpenUserSocket back out, and all lines are removed before the
        /// listeners are closed. _daten must be non-null here.
        /// </summary>
        private void _Stop()
        {
            // testServer is null when socket testing was never on, and the close is then skipped.
            if (testServer != null)
            {
                testServer.CloseServerTest();
            }
            _stop = true;
            // Closing is also what Daten_TapiEntitiesAvailable checks after its pause.
            _daten.Closing = true;
            tapiLog.Log(EventLogEntryType.Information, "TapiManagerServer - Stop aufgerufen");
            StopEntityTimer();
            StopGlobalTimer();
            StopRefreshTelefonNumberTimer();
            // Start does not re-enable the licence timer, so after a stop and restart no hourly
            // licence check runs.
            if ((lizenzTimer != null) && (lizenzTimer.Enabled == true))
            {
                lizenzTimer.Enabled = false;
            }

            //Alle Lines löschen
            _daten.RemoveAllLines();

            try
            {
                string tapiManager = string.Empty;

                if (user_Server_Thread != null)
                {
                    tapiManager = "UserThread wird beendet" + Environment.NewLine +
                        "Threadname: " + user_Server_Thread.Name + Environment.NewLine +
                        "ID: " + user_Server_Thread.ManagedThreadId;
                }
                // Close is tried whenever user_Server exists, and the thread is aborted only after
                // Close succeeds.
                if ((user_Server != null) && (user_Server.Close()))
                {
                    tapiLog.Log(EventLogEntryType.Information, "Beenden des Listener-Sockets erfolgreich");
                    if (user_Server_Thread != null)
                    {
                        if (user_Server_Thread.ThreadState != ThreadState.Aborted && 
                            user_Server_Thread.ThreadState != ThreadState.AbortRequested)
                        {
                            user_Server_Thread.Abort();
                        }
                    }
                }
                if (websocket_Server != null)
                {
                    // The WebSocket server is closed whatever happened to the user listener.
                    websocket_Server.Close();
                }
                tapiLog.Log(EventLogEntryType.Information, tapiManager, 0, 5);
            }
            catch (NullReferenceException exp)
            {
                tapiLog.Log(
                    EventLogEntryType.Error,
                    "CrmTapiManager:Stop - threads.Abort - NullReferenceException" + Environment.NewLine + exp.Message + Environment.NewLine + "StackTrace: " + exp.StackTrace + Environment.NewLine);
            }
            catch (Exception exp)
            {
                tapiLog.Log(
                    EventLogEntryType.Error,
                    "CrmTapiManager:Stop - threads.Abort" + Environment.NewLine + exp.Message + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
            }
            tapiLog.Log(EventLogEntryType.Information, "Der TAPI Manager wurde beendet.");
        }

        public void StartTapiManager()
        {
            tapiLog.Log(EventLogEntryType.Information, "Der TAPI Manager wird neu gestartet", 0, 0);
            // Used by every restart path: Daten_startTapiManager and the error paths in Start and
            // Init.
            Start();
        }

        /// <summary>
        /// ServiceBase.Stop goes through the service control manager, which calls OnStop, so
        /// shutdown follows the same path as a manual stop.
        /// </summary>
        public void StopTapiManager()
        {
            // The message is the same whichever path calls this: the licence-expiry return in the
            // refresh timer or the manager's stopTapiManager event.
            tapiLog.Log(
                EventLogEntryType.Information, "Das Ablaufdatum ist überschritten. Der Dienst wird beendet."
            );
            Stop();            
        }

        /// <summary>
        /// Application registration. You need to register each application using http.sys APIs before it can receive requests.
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa364650.aspx
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct HTTPAPI_VERSION
        {
            /// <summary>
            /// Two 16-bit fields in this order, matching the native HTTPAPI_VERSION layout; Pack =
            /// 2 keeps the struct at 4 bytes.
            /// </summary>
            public ushort HttpApiMajorVersion;
            public ushort HttpApiMinorVersion;
            public HTTPAPI_VERSION(ushort majorVersion, ushort minorVersion)
            {
                this.HttpApiMajorVersion = majorVersion;
                this.HttpApiMinorVersion = minorVersion;
            }
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa364596.aspx
        /// </summary>
        [DllImportAttribute("httpapi.dll", EntryPoint = "HttpInitialize", SetLastError = true)]
        public static extern uint HttpInitialize(HTTPAPI_VERSION Version, uint Flags, IntPtr pReserved);

        /// <summary>
        /// HttpSetServiceConfiguration - To bind a certificate to an IP address and port
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa364654.aspx
        /// </summary>
        [DllImport("httpapi.dll", EntryPoint = "HttpSetServiceConfiguration", SetLastError = true)]
        static extern uint HttpSetServiceConfiguration(
            IntPtr ServiceIntPtr, HTTP_SERVICE_CONFIG_ID ConfigId, IntPtr pConfigInformation,
            int ConfigInformationLength, IntPtr pOverlapped);

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa364629.aspx
        /// </summary>
        [DllImport("httpapi.dll", EntryPoint = "HttpDeleteServiceConfiguration", SetLastError = true)]
        static extern uint HttpDeleteServiceConfiguration(
            IntPtr ServiceIntPtr, HTTP_SERVICE_CONFIG_ID ConfigId, IntPtr pConfigInformation,
            int ConfigInformationLength, IntPtr pOverlapped);

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa364666.aspx
        /// </summary>
        enum HTTP_SERVICE_CONFIG_ID
        {
            /// <summary>
            /// The values come from declaration order, 0 to 3, so reordering or inserting members
            /// changes the ID passed to the native calls.
            /// </summary>
            HttpServiceConfigIPListenList,
            HttpServiceConfigSSLCertInfo,
            HttpServiceConfigUrlAclInfo,
            HttpServiceConfigMax
        }

        [DllImport(@"httpapi.dll", EntryPoint = "HttpTerminate", SetLastError = true)]
        public static extern uint HttpTerminate(uint Flags, IntPtr pReserved);

        // Provides the key structure for the service configuration URL ACL set record.
        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa364665(v=vs.85).aspx
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct HTTP_SERVICE_CONFIG_URLACL_KEY
        {
            /// <summary>
            /// Marshalled as a pointer to a UTF-16 string, as the native URL ACL key expects.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pUrlPrefix;

            public HTTP_SERVICE_CONFIG_URLACL_KEY(string urlPrefix)
            {
                this.pUrlPrefix = urlPrefix;
            }
        }

        // Provides the parameter structure for the service configuration URL ACL set record.
        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa364665(v=vs.85).aspx
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct HTTP_SERVICE_CONFIG_URLACL_PARAM
        {
            /// <summary>
            /// The native field takes the security descriptor as a string in SDDL form.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pStringSecurityDescriptor;

            public HTTP_SERVICE_CONFIG_URLACL_PARAM(string securityDescriptor)
            {
                this.pStringSecurityDescriptor = securityDescriptor;
            }
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa364671.aspx
        /// IP Address structure
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms737530.aspx
        /// </summary>
        public struct HTTP_SERVICE_CONFIG_IP_LISTEN_PARAM
        {
            /// <summary>
            /// AddrLength is the byte size of the socket address that pAddress points to.
            /// </summary>
            public ushort AddrLength;
            public IntPtr pAddress;
        }

        public struct HTTP_SERVICE_CONFIG_SSL_KEY
        {
            /// <summary>
            /// Pointer to a native socket address with the IP and port that the certificate binding
            /// is keyed on.
            /// </summary>
            public IntPtr pIpPort;
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa364672.aspx
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct HTTP_SERVICE_CONFIG_SSL_PARAM
        {
            /// <summary>
            /// Field order and types must match the native HTTP_SERVICE_CONFIG_SSL_PARAM exactly,
            /// because the struct is marshalled sequentially; the LPWStr fields become pointers to
            /// UTF-16 strings.
            /// </summary>
            public Int32 SslHashLength;
            /// <summary>
            /// pSslHash points to SslHashLength bytes of certificate hash.
            /// </summary>
            public IntPtr pSslHash;
            public Guid AppId;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pSslCertStoreName;
            public UInt32 DefaultCertCheckMode;
            public Int32 DefaultRevocationFreshnessTime;
            public Int32 DefaultRevocationUrlRetrievalTimeout;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDefaultSslCtlIdentifier;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDefaultSslCtlStoreName;
            public UInt32 DefaultFlags;
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa364668(v=vs.85).aspx
        /// </summary>
        struct HTTP_SERVICE_CONFIG_SSL_SET
        {
            /// <summary>
            /// A key block followed by a parameter block, in the native set-record layout.
            /// </summary>
            public HTTP_SERVICE_CONFIG_SSL_KEY KeyDesc;
            public HTTP_SERVICE_CONFIG_SSL_PARAM ParamDesc;
        }

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa364669(v=vs.85).aspx
        /// </summary>
        struct HTTP_SERVICE_CONFIG_URLACL_SET
        {
            public HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;
            public HTTP_SERVICE_CONFIG_URLACL_PARAM ParamDesc;
        }

        /// <summary>
        /// ServiceName set here is the name ServiceBase reports to the service control manager.
        /// CanShutdown and CanHandlePowerEvent add shutdown and power events to the controls the
        /// service accepts.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanHandlePowerEvent = true;
            this.CanShutdown = true;
            this.ServiceName = "CrmTapiManager";
        }

        /// <summary>
        /// This class never assigns components anything but null, so only base.Dispose does work.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Reverses an AES-style encryption whose key and IV both come from one Rfc2898DeriveBytes
        /// stream: the key is taken first, then the IV, so swapping the two GetBytes calls yields
        /// different bytes and the decryption fails. With AesManaged defaults, KeySize 256 &gt;&gt;
        /// 3 gives 32 key bytes and BlockSize 128 &gt;&gt; 3 gives 16 IV bytes. The plaintext is
        /// read as UTF-16 (Encoding.Unicode), so the encrypting side must have used the same
        /// encoding, password, salt and algorithm.
        /// </summary>
        public static string Decrypt<T>(string text, string password, string salt) 
            where T : SymmetricAlgorithm, new()
        {            
            // The salt string becomes bytes through UTF-16 encoding, and with no iteration count
            // Rfc2898DeriveBytes uses its default of 1000 iterations. The encrypting side must
            // derive its bytes the same way for the key and IV to match.
            var key = new Rfc2898DeriveBytes(password, Encoding.Unicode.GetBytes(salt));
            var algorithm = new T();
            byte[] keyBytes = key.GetBytes(algorithm.KeySize >> 3);
            byte[] ivBytes = key.GetBytes(algorithm.BlockSize >> 3);
            ICryptoTransform decryptor = algorithm.CreateDecryptor(keyBytes, ivBytes);
            // Convert.FromBase64String throws FormatException on input that is not Base64; a wrong
            // key usually surfaces as a CryptographicException on padding while reading. Callers
            // catch both through their general exception handlers.
            using (var stream = new MemoryStream(Convert.FromBase64String(text)))
            using (var decryptStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
            using (var reader = new StreamReader(decryptStream, Encoding.Unicode))
                return reader.ReadToEnd();
        }
    }
}
