using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using TapiLines;
using Torvarix.SysTools;

namespace Torvarix
{
    /// <summary>
    /// The connector's core: reads the settings through Config, opens the TAPI lines, signs them on at the
    /// TapiManager through TapiSocket, keeps the link alive and relays call events both ways.
    /// </summary>
    public class TapiSdk
    {
        public string ConnectorVersion;
        public string StopType;
        public TapiSocket SocketObj;
        public Config ConfigObj;
        public SysLog TapiLog;

        /// <summary>
        /// The opened lines. A sign-off keeps them, so a later sign-on registers the same lines again.
        /// </summary>
        public List<TapiSocket.TapiLine> RegisterList = new List<TapiSocket.TapiLine>();

        private readonly object _eventLogLogging;
        private readonly object _sendLock = new object();
        private LineApi _lineApi;
        private Timer _keepAliveTimer;
        private readonly TimerEvent _keepAliveTick = new TimerEvent();

        // UCCX calls by call identity: waiting for the line user's directory name, then the number reported.
        private readonly Dictionary<string, Call> _uccxCalls = new Dictionary<string, Call>();
        private readonly Dictionary<string, string> _uccxNumbers = new Dictionary<string, string>();

        public TapiSdk(object eventLogLogging)
        {
            _eventLogLogging = eventLogLogging;
            TapiLog = new SysLog(eventLogLogging, Config.eventProtokoll, Config.eventSource);
            _keepAliveTick.Tick += KeepAlive;
        }

        /// <summary>
        /// Thread body: reads the registry, opens the lines and connects to the TapiManager. The lines are
        /// registered when the connectorack arrives; the keep-alive timer does the rest.
        /// </summary>
        public void Start()
        {
            try
            {
                ConfigObj = new Config(_eventLogLogging, this)
                {
                    Numbers_UCCX = new List<int>(),
                    Numbers_International_UCCX = new List<string>(),
                    Number_Range_UCCX = new List<Config.NumberRange>(),
                    Number_International_Range_UCCX = new List<Config.NumberRange>()
                };
                if (!ConfigObj.ReadRegistryConfig())
                {
                    TapiLog.Log(EventLogEntryType.Error, "TapiSdk - Start - Die Einstellungen für den TapiManager fehlen oder sind ungültig", 10100);
                    return;
                }
                ConfigObj.ReadUCCXRegistry();

                SocketObj = new TapiSocket(_eventLogLogging, ConfigObj.TapiManagerServerName, ConfigObj.TapiManagerPort, ConnectorVersion, Dns.GetHostName());
                SocketObj.CallProcessTapiAction += ProcessTapiAction;
                SocketObj.WriteSockMsg += (source, e) => TapiLog.Log(EventLogEntryType.Information, e.Message, 0, 5);
                NeuStartTapilines();
                TapiManagerAnmelden();
                SocketObj.OnCallStartTapiSdk(EventArgs.Empty);
            }
            catch (Exception e)
            {
                TapiLog.Log(EventLogEntryType.Error, "TapiSdk - Start" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name, 10100);
            }
        }

        /// <summary>
        /// Stops the keep-alive and closes the lines. The socket stays open for the sign-off that follows.
        /// </summary>
        public void Stop()
        {
            StopKeepAliveTimer();
            if (_lineApi != null)
            {
                _lineApi.Dispose();
                _lineApi = null;
            }
            TapiLog.Log(EventLogEntryType.Information, "TapiSdk - Stop - StopType: " + StopType, 10130);
        }

        /// <summary>
        /// Closes the lines and opens them again; RegisterList then holds the lines the device has.
        /// </summary>
        public void NeuStartTapilines()
        {
            try
            {
                if (_lineApi != null)
                {
                    _lineApi.Dispose();
                }
                _lineApi = new LineApi();
                _lineApi.CallStateChanged += LineCallStateChanged;
                RegisterList = _lineApi.Lines.Select(l => new TapiSocket.TapiLine { Linename = l.Name, Number = l.Number }).ToList();
                TapiLog.Log(EventLogEntryType.Information, "NeuStartTapilines - Tapilines geöffnet: " + string.Join(", ", RegisterList.Select(l => l.Linename + " (" + l.Number + ")")), 10300);
            }
            catch (Exception e)
            {
                TapiLog.Log(EventLogEntryType.Error, "NeuStartTapilines - Die Tapilines konnten nicht geöffnet werden" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name, 10300);
            }
        }

        /// <summary>
        /// Signs on: connects when the socket is down (the lines follow on connectorack), else sends the lines
        /// at once, and starts the keep-alive.
        /// </summary>
        public void TapiManagerAnmelden()
        {
            if (SocketObj == null)
                return;
            SocketObj.SocketReconnect = true;
            SocketObj.Testack = DateTime.Now;
            if (SocketObj.TapiSocketObject != null && SocketObj.TapiSocketObject.Connected)
                SendAddlines();
            else
                SocketObj.Connect();
            StartKeepAliveTimer("TapiManagerAnmelden");
        }

        /// <summary>
        /// Signs off: stops the keep-alive, removes all lines of this host, quits and closes the socket.
        /// </summary>
        public void TapiManagerAbmelden()
        {
            StopKeepAliveTimer();
            if (SocketObj == null || SocketObj.TapiSocketObject == null || !SocketObj.TapiSocketObject.Connected)
                return;
            foreach (TapiSocket.TapiLine line in RegisterList)
                SocketObj.OnCallUnregisterLine(new CallUnregisterLineEventArgs(line.Linename));
            string xml;
            lock (_sendLock)
            {
                // Sent synchronously, so both are on the wire before the socket closes.
                SocketObj.SendXmlExtended(false, TapiSocket.MsgType.Removealllines, ConnectorVersion, null, null, null, null, null, null, null, null, out xml);
                SocketObj.SendXmlExtended(false, TapiSocket.MsgType.Connectorquit, ConnectorVersion, null, null, null, null, null, null, null, null, out xml);
            }
            SocketObj.Exit();
            TapiLog.Log(EventLogEntryType.Information, "TapiManagerAbmelden - Tapilines beim TapiManager abgemeldet", 10140);
        }

        public void StartKeepAliveTimer(string caller)
        {
            if (ConfigObj == null || SocketObj == null)
                return;
            int interval = ConfigObj.KeepAliveIntervall * 1000;
            if (_keepAliveTimer == null)
                _keepAliveTimer = new Timer(_keepAliveTick.TimerTick);
            _keepAliveTimer.Change(interval, interval);
            SocketObj.OnTimerStart(EventArgs.Empty);
            TapiLog.Log(EventLogEntryType.Information, "StartKeepAliveTimer - " + caller + " - Intervall: " + ConfigObj.KeepAliveIntervall + " s", 10500, 4);
        }

        private void StopKeepAliveTimer()
        {
            if (_keepAliveTimer == null)
                return;
            _keepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (SocketObj != null)
                SocketObj.OnTimerStop(EventArgs.Empty);
        }

        /// <summary>
        /// Sends connectortest. A send on a lost socket reconnects in TapiSocket; a link that took no
        /// connectortestack for three intervals is reconnected here.
        /// </summary>
        private void KeepAlive(object source, EventArgs e)
        {
            TapiSocket socket = SocketObj;
            if (socket == null || !socket.SocketReconnect)
                return;
            if (socket.TapiSocketObject != null && socket.TapiSocketObject.Connected
                && DateTime.Now - socket.Testack > TimeSpan.FromSeconds(3 * ConfigObj.KeepAliveIntervall))
            {
                TapiLog.Log(EventLogEntryType.Warning, "KeepAlive - Kein connectortestack seit " + socket.Testack.ToString("HH:mm:ss") + " - Reconnect", 10510);
                socket.Testack = DateTime.Now;
                lock (_sendLock)
                    socket.Reconnect();
                return;
            }
            Send(TapiSocket.MsgType.Connectortest, null, null, null, null);
        }

        private void SendAddlines()
        {
            foreach (TapiSocket.TapiLine line in RegisterList)
                Send(TapiSocket.MsgType.Addline, line.Linename, line.Number, null, null);
        }

        private void Send(TapiSocket.MsgType type, string line, string callerNumber, string calledNumber, string error)
        {
            lock (_sendLock)
                SocketObj.SendXml(type, ConnectorVersion, line, callerNumber, calledNumber, error, RegisterList.Count);
        }

        /// <summary>
        /// Handles what the TapiManager sends.
        /// </summary>
        private bool ProcessTapiAction(object source, CallProcessTapiActionEventArgs e)
        {
            TapiSocket.TapiCom msg = e.TapiComObj;
            switch (msg.Type)
            {
                case TapiSocket.MsgType.Connectorack:
                    SocketObj.ManagerRemoteEndPoint = msg.SocketRemoteEndPoint;
                    SocketObj.Testack = DateTime.Now;
                    SocketObj.OnSocketIsConnected(EventArgs.Empty);
                    SendAddlines();
                    break;
                case TapiSocket.MsgType.Connectortestack:
                    SocketObj.ManagerRemoteEndPoint = msg.SocketRemoteEndPoint;
                    SocketObj.Testack = DateTime.Now;
                    SocketObj.OnSetTestackTimeEvent(EventArgs.Empty);
                    break;
                case TapiSocket.MsgType.Addlineerror:
                    TapiLog.Log(EventLogEntryType.Warning, "Die Tapiline " + msg.Line + " wurde vom TapiManager nicht angemeldet", 10530);
                    SocketObj.OnCallUnregisterLine(new CallUnregisterLineEventArgs(msg.Line));
                    break;
                case TapiSocket.MsgType.Outcall:
                    Outcall(msg.Line, msg.CalledNumber);
                    break;
                case TapiSocket.MsgType.Endoutcall:
                    Call call = _lineApi != null ? _lineApi.FindCall(msg.Line) : null;
                    if (call != null)
                        _lineApi.Drop(call);
                    else
                        Send(TapiSocket.MsgType.Endoutcallerror, msg.Line, null, msg.CalledNumber, "Auf der Tapiline " + msg.Line + " ist kein Anruf");
                    break;
                case TapiSocket.MsgType.incalluseractivedirectorynameack:
                    UccxIncall(msg);
                    break;
                case TapiSocket.MsgType.Error:
                case TapiSocket.MsgType.Unknown:
                    TapiLog.Log(EventLogEntryType.Warning, "ProcessTapiAction - " + msg.Type + " vom TapiManager empfangen - Tapiline: " + msg.Line + Environment.NewLine + msg.ErrorMessage, 10540);
                    break;
                default:
                    TapiLog.Log(EventLogEntryType.Information, "ProcessTapiAction - " + msg.Type + " empfangen - Tapiline: " + msg.Line, 10550, 4);
                    break;
            }
            return true;
        }

        private void Outcall(string line, string calledNumber)
        {
            TapiSocket.TapiLine tapiLine = RegisterList.FirstOrDefault(l => l.Linename == line);
            if (_lineApi == null || tapiLine.Linename == null)
            {
                Send(TapiSocket.MsgType.Outcallerror, line, null, calledNumber, "Die Tapiline " + line + " ist nicht geöffnet");
                return;
            }
            try
            {
                _lineApi.Dial(line, calledNumber);
                Send(TapiSocket.MsgType.Outcallsuccess, line, tapiLine.Number, calledNumber, null);
            }
            catch (Exception ex)
            {
                // The device refuses a number it cannot dial with ArgumentException.
                Send(ex is ArgumentException ? TapiSocket.MsgType.Outcalldialerror : TapiSocket.MsgType.Outcallerror, line, tapiLine.Number, calledNumber, ex.Message);
            }
        }

        /// <summary>
        /// Relays a call state of the device. An incoming call from a UCCX number first asks the TapiManager
        /// for the line user's directory name; the Incall follows with the ack.
        /// </summary>
        private void LineCallStateChanged(Call call)
        {
            string id = call.Id.ToString();
            TapiSocket.MsgType type;
            switch (call.State)
            {
                case CallState.Offering:
                    if (!string.IsNullOrEmpty(ConfigObj.URL_UCCX) && !string.IsNullOrEmpty(ConfigObj.RESPONSE_PFAD_UCCX) && IsUccxNumber(call.CallerNumber))
                    {
                        lock (_uccxCalls)
                            _uccxCalls[id] = call;
                        SendCallEvent(TapiSocket.MsgType.incalluseractivedirectoryname, call);
                        return;
                    }
                    type = TapiSocket.MsgType.Incall;
                    break;
                case CallState.Dialing:
                    type = TapiSocket.MsgType.Inprogress;
                    break;
                case CallState.Connected:
                    type = TapiSocket.MsgType.Connected;
                    break;
                case CallState.OnHold:
                    type = TapiSocket.MsgType.Hold;
                    break;
                case CallState.Busy:
                    Send(TapiSocket.MsgType.Outcallbusy, call.Line.Name, call.Line.Number, call.CalledNumber, null);
                    return;
                default:
                    type = TapiSocket.MsgType.Disconnected;
                    break;
            }
            SendCallEvent(type, call);
            if (type == TapiSocket.MsgType.Disconnected)
                lock (_uccxCalls)
                    _uccxNumbers.Remove(id);
        }

        private void SendCallEvent(TapiSocket.MsgType type, Call call)
        {
            string id = call.Id.ToString();
            string callerNumber;
            lock (_uccxCalls)
                if (!_uccxNumbers.TryGetValue(id, out callerNumber))
                    callerNumber = call.CallerNumber;
            string xml;
            lock (_sendLock)
                SocketObj.SendXmlExtended(true, type, ConnectorVersion, call.Line.Name, callerNumber, call.CalledNumber, null, call.ConnectedNumber, call.RedirectingNumber, null, id, out xml);
            TapiLog.Log(EventLogEntryType.Information, "Anruf-Ereignis " + type + " - Tapiline: " + call.Line.Name + Environment.NewLine + xml, 10800, 4);
        }

        /// <summary>
        /// True when the number is one of NumberUCCX's numbers or lies in one of its ranges; numbers with a
        /// leading plus are matched against the international entries.
        /// </summary>
        public bool IsUccxNumber(string number)
        {
            ulong nr;
            if (string.IsNullOrEmpty(number))
                return false;
            if (number.StartsWith("+"))
                return ConfigObj.Numbers_International_UCCX.Contains(number)
                    || (ulong.TryParse(number.Substring(1), out nr) && ConfigObj.Number_International_Range_UCCX.Any(r => r.startNumber <= nr && nr <= r.endNumber));
            return ulong.TryParse(number, out nr)
                && (ConfigObj.Numbers_UCCX.Any(n => (ulong)n == nr) || ConfigObj.Number_Range_UCCX.Any(r => r.startNumber <= nr && nr <= r.endNumber));
        }

        /// <summary>
        /// Reports the waiting UCCX call as Incall, with the original caller number the UCCX server holds for
        /// the line user's agent, or with the number the line saw when there is none.
        /// </summary>
        private void UccxIncall(TapiSocket.TapiCom msg)
        {
            Call call;
            lock (_uccxCalls)
            {
                if (!_uccxCalls.TryGetValue(msg.CallIdentity, out call))
                    return;
                _uccxCalls.Remove(msg.CallIdentity);
            }
            string number = string.IsNullOrEmpty(msg.ActiveDirectoryName) ? null : GetUccxCallerNumber(msg.ActiveDirectoryName);
            if (!string.IsNullOrEmpty(number))
                lock (_uccxCalls)
                    _uccxNumbers[msg.CallIdentity] = number;
            SendCallEvent(TapiSocket.MsgType.Incall, call);
        }

        /// <summary>
        /// Asks the UCCX server (URL_UCCX followed by the agent name, HTTP basic authentication) for the
        /// agent's call and reads the caller number at RESPONSE_PFAD_UCCX; empty when there is none.
        /// </summary>
        public string GetUccxCallerNumber(string agent)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(ConfigObj.URL_UCCX + Uri.EscapeDataString(agent));
                request.Timeout = 5000;
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(ConfigObj.USER_NAME_UCCX + ":" + ConfigObj.PASSWORD_UCCX));
                using (WebResponse response = request.GetResponse())
                {
                    var doc = new XmlDocument();
                    doc.Load(response.GetResponseStream());
                    XmlNode node = doc.SelectSingleNode(ConfigObj.RESPONSE_PFAD_UCCX);
                    string number = node != null ? node.InnerText.Trim() : string.Empty;
                    TapiLog.Log(EventLogEntryType.Information, "UCCX - Agent: " + agent + " - Nummer: " + number, 23400);
                    return number;
                }
            }
            catch (Exception e)
            {
                TapiLog.Log(EventLogEntryType.Error, "UCCX - Die Anfrage an " + ConfigObj.URL_UCCX + " für den Agenten " + agent + " ist fehlgeschlagen" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name, 23410);
                return string.Empty;
            }
        }

        /// <summary>
        /// Status text from Config's reading of the UCCX numbers.
        /// </summary>
        public void WriteLineInfo(string msg)
        {
            TapiLog.Log(EventLogEntryType.Information, "WriteLineInfo - " + msg, 23100, 5);
        }
    }
}
