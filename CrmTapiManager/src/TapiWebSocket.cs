/*
 * Hosts an HttpListener that accepts WebSocket connections and hands each socket that reaches the
 * Open state to subscribers of NewClientAcceptedEvent. The constructor adds an http or https
 * prefix for the port (https when a certificate thumbprint is given), starts the listener and
 * launches the Listen loop. That loop awaits each request and passes it to ProcessRequest without
 * waiting for it to finish. Requests that are not WebSocket requests get a short plain-text test
 * page. NewClientAcceptedEventArgs carries the socket, remote endpoint and start time, and its
 * timer handler closes a socket that has received nothing for 300 seconds.
 */
using Torvarix.SysTools;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using Microsoft.Win32;

namespace CrmTapiManager
{
    /// <summary>
    /// httpListener is static, so a second instance adds another prefix to the same listener and
    /// starts a second Listen loop over it.
    /// </summary>
    public class TAPIWebSocket
    {
        private const int bufferSize = 16384;
        // http listener
        private static HttpListener httpListener = new HttpListener();
        // event logging
        private object _eventLogLogging;
        private SysLog tapiLog;
        public delegate void NewClientAcceptedEventHandler(TAPIWebSocket sender, NewClientAcceptedEventArgs e);
        /// <summary>
        /// Raised once for each accepted WebSocket that is Open; this class keeps no reference to
        /// the socket after raising it.
        /// </summary>
        public event NewClientAcceptedEventHandler NewClientAcceptedEvent;

        /// <summary>
        /// konstruiert die Websocket und startet ihn
        /// </summary>
        /// <param name="tapiWebSocketPort">websocket-portnummer</param>
        /// <param name="CertificateThumbprint">AuthId</param>
        /// <param name="eventLogLogging">eventlogging</param>
        /// <param name="error">true = error</param>
        public TAPIWebSocket(int tapiWebSocketPort, string CertificateThumbprint, object eventLogLogging, out bool error)
        {
            try
            {
                _eventLogLogging = eventLogLogging;
                tapiLog = new SysLog(_eventLogLogging, "CRM Tapi Interface", "CRM Tapi Manager");
                tapiLog.Log(EventLogEntryType.Information, "TAPIWebSocket - Start" + Environment.NewLine + "tapiWebSocketPort: " + tapiWebSocketPort.ToString() + Environment.NewLine + "CertificateThumbprint: " + CertificateThumbprint, 9000, 3);

                // An https prefix relies on a certificate already bound to the port in the system
                // HTTP configuration; this constructor does not bind one itself.
                if (!string.IsNullOrEmpty(CertificateThumbprint))
                {
                    httpListener.Prefixes.Add(string.Format("https://*:{0}/", tapiWebSocketPort));
                }
                else
                {
                    httpListener.Prefixes.Add(string.Format("http://*:{0}/", tapiWebSocketPort));
                }

                // Start can throw HttpListenerException, for example when the prefix is already
                // reserved or access is denied; the first catch logs its ErrorCode.
                httpListener.Start();
                tapiLog.Log(EventLogEntryType.Information, "TAPIWebSocket - httpListener gestartet", 9000, 3);

                error = false;
                // Listen is async void and returns at its first await, so the constructor finishes
                // while requests are accepted in the background.
                Listen();
            }
            catch (HttpListenerException hex)
            {
                tapiLog.Log(EventLogEntryType.Error, "TAPIWebSocket HttpListenerException - " + hex.Message + Environment.NewLine + "ErrorCode: " + hex.ErrorCode.ToString() + Environment.NewLine + "Port: " + tapiWebSocketPort.ToString(), 9999, 0);
                error = true;
            }
            catch (Exception ex)
            {
                tapiLog.Log(EventLogEntryType.Error, "TAPIWebSocket Exception - " + ex.Message + " - ExceptionType: " + ex.GetType().Name + Environment.NewLine + "Port: " + tapiWebSocketPort.ToString(), 9999, 0);
                error = true;
            }
        }

        /// <summary>
        /// beendet den Websocket
        /// </summary>
        /// <param name="tapiWebSocketPort"></param>
        /// <param name="CertificateThumbprint"></param>
        /// <param name="eventLogLogging"></param>
        /// <returns></returns>
        public bool CloseWebSocket(int tapiWebSocketPort, string CertificateThumbprint, object eventLogLogging)
        {
            try
            {
                // Replacing the stored logging object only affects event args created afterwards;
                // tapiLog keeps the one it was built with.
                _eventLogLogging = eventLogLogging;
                tapiLog.Log(EventLogEntryType.Information, "CloseWebSocket - Start" + Environment.NewLine + "tapiWebSocketPort: " + tapiWebSocketPort.ToString() + Environment.NewLine + "CertificateThumbprint: " + CertificateThumbprint, 9000, 3);

                if (!string.IsNullOrEmpty(CertificateThumbprint))
                {
                    // Removing a prefix that was never added returns false instead of throwing;
                    // that result is ignored, so the method still returns true.
                    httpListener.Prefixes.Remove(string.Format("https://*:{0}/", tapiWebSocketPort));
                }
                else
                {
                    httpListener.Prefixes.Remove(string.Format("http://*:{0}/", tapiWebSocketPort));
                }

                tapiLog.Log(EventLogEntryType.Information, "TAPIWebSocket - httpListener Remove Prefixes - " + tapiWebSocketPort.ToString(), 9000, 3);

                return true;
            }
            catch (HttpListenerException hex)
            {
                tapiLog.Log(EventLogEntryType.Error, "CloseWebSocket HttpListenerException - " + hex.Message + Environment.NewLine + "ErrorCode: " + hex.ErrorCode.ToString() + Environment.NewLine + "Port: " + tapiWebSocketPort.ToString(), 9999, 0);
                return false;
            }
            catch (Exception ex)
            {
                tapiLog.Log(EventLogEntryType.Error, "CloseWebSocket Exception - " + ex.Message + " - ExceptionType: " + ex.GetType().Name + Environment.NewLine + "Port: " + tapiWebSocketPort.ToString(), 9999, 0);
                return false;
            }
        }

        private bool CheckSslOnPort(int port, string certThumbprint)
        {
            bool result = false;

            tapiLog.Log(EventLogEntryType.Information, "CheckSslOnPort - Port: " + port.ToString() + " - " + certThumbprint, 9000, 3);

            var appId = Guid.NewGuid();

            var arguments = string.Format("http show sslcert ipport=0.0.0.0:{0}", port);
            tapiLog.Log(EventLogEntryType.Information, "CheckSslOnPort - arguments: " + arguments, 9000, 3);
            // Create a ProcessStartInfo object to set options
            var processInfo = new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = arguments,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // All output is read before WaitForExit, so the child process cannot stall on a full
            // redirected output pipe.
            var process = Process.Start(processInfo);
            var sb = new StringBuilder();
            // Main loop to read contents from the redirected stream
            while (!process.StandardOutput.EndOfStream)
            {
                // Read a line from the process
                var line = process.StandardOutput.ReadLine();
                if (line.Contains(certThumbprint.ToLower()))
                {
                    result = true;
                }
                sb.AppendLine(line);
            }

            // The whole netsh output is logged as one entry, skipped only when there was none.
            if (!string.IsNullOrEmpty(sb.ToString()))
            {
                tapiLog.Log(EventLogEntryType.Information, sb.ToString(), 9000, 3);
            }

            // Wait for the process to end
            process.WaitForExit();

            return result;
        }

        private void RegisterSslOnPort(int port, string certThumbprint)
        {
            tapiLog.Log(EventLogEntryType.Information, "RegisterSslOnPort - Port: " + port.ToString() + " - " + certThumbprint, 9000, 3);

            if (!Regex.IsMatch(certThumbprint ?? string.Empty, "^[0-9A-Fa-f]+$"))
            {
                tapiLog.Log(EventLogEntryType.Error, "RegisterSslOnPort - ungültiger Thumbprint", 9999, 0);
                return;
            }

            var appId = Guid.NewGuid();

            var arguments = string.Format("http add sslcert ipport=0.0.0.0:{0} certhash={1} appid={{{2}}}", port, certThumbprint, appId);
            tapiLog.Log(EventLogEntryType.Information, "RegisterSslOnPort - arguments: " + arguments, 9000, 3);
            // Create a ProcessStartInfo object to set options
            var processInfo = new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = arguments,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            var process = Process.Start(processInfo);
            var sb = new StringBuilder();
            // Main loop to read contents from the redirected stream
            while (!process.StandardOutput.EndOfStream)
            {
                // Read a line from the process
                var line = process.StandardOutput.ReadLine();
                sb.AppendLine(line);
            }

            // The netsh exit code is not read; success or failure shows only in the logged text.
            if (!string.IsNullOrEmpty(sb.ToString()))
            {
                tapiLog.Log(EventLogEntryType.Information, sb.ToString(), 9000, 3);
            }

            // Wait for the process to end
            process.WaitForExit();
        }

        /// <summary>
        /// async void: an exception from GetContextAsync is caught and logged here; the loop ends
        /// once the listener has stopped.
        /// </summary>
        private async void Listen()
        {
            tapiLog.Log(EventLogEntryType.Information, "TAPIWebSocket: Listen - Start", 9011, 3);
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // Once the listener has been stopped or closed this throws, IsListening turns
                    // false and the loop ends; a failure while the listener is still running is
                    // logged and the loop waits for the next request.
                    context = await httpListener.GetContextAsync();
                }
                catch (Exception ex)
                {
                    tapiLog.Log(EventLogEntryType.Error, "TAPIWebSocket: Listen Exception - " + ex.Message + " - ExceptionType: " + ex.GetType().Name, 9999, 0);
                    if (!httpListener.IsListening) break;
                    continue;
                }
                tapiLog.Log(EventLogEntryType.Information, "TAPIWebSocket: Listen - Client connected", 9010, 3);
                // ProcessRequest is async void and not awaited, so the next GetContextAsync starts
                // at once and several handshakes can run side by side; its exceptions are caught
                // inside it.
                ProcessRequest(context);
            }
        }

        /// <summary>
        /// Summary lines are collected in sb_processRequest and written as one entry at the end,
        /// after either branch.
        /// </summary>
        private async void ProcessRequest(HttpListenerContext context)
        {
            var sb_processRequest = new StringBuilder();
            sb_processRequest.AppendLine("TAPIWebSocket: ProcessRequest - IsWebSocketRequest: " + context.Request.IsWebSocketRequest.ToString() + " - IsSecureConnection: " + context.Request.IsSecureConnection.ToString());

            if (context.Request.IsWebSocketRequest)
            {
                try
                {
                    // Passing null accepts without choosing a subprotocol; an exception during the
                    // handshake is logged below, and no event is raised.
                    var wsContext = await context.AcceptWebSocketAsync(null);
                    var webSocket = wsContext.WebSocket;
                    sb_processRequest.AppendLine("TAPIWebSocket: ProcessRequest - webSocket.State: " + webSocket.State.ToString());

                    // A socket that is not Open after the handshake is dropped; only its state is
                    // logged.
                    if (webSocket.State == WebSocketState.Open)
                    {
                        var ConnectonStartTime = DateTime.Now;

                        // Handlers run synchronously on this continuation, so an exception thrown
                        // by a handler is caught below and logged as a ProcessRequest error.
                        if (NewClientAcceptedEvent != null) NewClientAcceptedEvent(this, new NewClientAcceptedEventArgs(_eventLogLogging, webSocket, context.Request.RemoteEndPoint, ConnectonStartTime));
                    }
                }
                catch (Exception ex)
                {
                    tapiLog.Log(EventLogEntryType.Error, "ProcessRequest" + Environment.NewLine + "IsWebSocketRequest: " + context.Request.IsWebSocketRequest.ToString() + Environment.NewLine + "IsSecureConnection: " + context.Request.IsSecureConnection.ToString() + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name, 9999, 0);
                }
            }
            else
            {
                //return web-page for non-websocket requests
                try
                {
                    byte[] _responseArray = Encoding.UTF8.GetBytes("This is the Testsite for the Websocket Connection behind this address.");
                    HttpListenerResponse response = context.Response;
                    // The content length is set before the first write, because it can no longer
                    // change once output has begun; closing the stream ends the response.
                    response.ContentLength64 = _responseArray.Length;
                    Stream output = response.OutputStream;
                    output.Write(_responseArray, 0, _responseArray.Length);
                    output.Close();
                    tapiLog.Log(EventLogEntryType.Information, "Test gesendet - This is the Testsite for the Websocket Connection behind this address.");
                }
                catch (Exception ex)
                {
                    tapiLog.Log(EventLogEntryType.Error, "ProcessRequest - TestSeite senden" + Environment.NewLine + "IsWebSocketRequest: " + context.Request.IsWebSocketRequest.ToString() + Environment.NewLine + "IsSecureConnection: " + context.Request.IsSecureConnection.ToString() + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name, 9999, 0);
                }

                // This warning is logged for every request that is not a WebSocket request,
                // including those that received the test page successfully.
                tapiLog.Log(EventLogEntryType.Warning, "ProcessRequest" + Environment.NewLine + "IsWebSocketRequest ist 'False' - WebSocket-Protocol muss installiert sein" + Environment.NewLine + "IsSecureConnection: " + context.Request.IsSecureConnection.ToString(), 9999, 0);
            }

            tapiLog.Log(EventLogEntryType.Information, sb_processRequest.ToString(), 9020, 3);
        }
    }

    /// <summary>
    /// wird bei jedem neu verbunden WebSocket-Client instanziiert
    /// </summary>
    public class NewClientAcceptedEventArgs
    {
        private SysLog tapiLog;
        private object _eventLogLogging;
        /// <summary>
        /// konstruiert die EventArgs für neue Client-Verbindung
        /// </summary>
        /// <param name="eventLogLogging"></param>
        /// <param name="newClientSocket"></param>
        /// <param name="endpoint"></param>
        /// <param name="connectionStartTime"></param>
        public NewClientAcceptedEventArgs(object eventLogLogging, WebSocket newClientSocket, IPEndPoint endpoint, DateTime connectionStartTime)
        {
            _eventLogLogging = eventLogLogging;
            tapiLog = new SysLog(_eventLogLogging, "CRM Tapi Interface", "CRM Tapi Manager");
            // _lastReceive starts at construction, so the 300-second idle window counts from
            // acceptance until something sets it again.
            _lastReceive = DateTime.Now;
            ClientSocket = newClientSocket;
            EndPoint = endpoint;
            ConnectonStartTime = connectionStartTime;
        }

        public WebSocket ClientSocket { get; private set; }
        /// <summary>
        /// Not assigned here; ClientTimer_Elapsed calls clientTimer.GetHashCode, so the timer must
        /// be assigned before the handler can fire, or the call throws and is logged as an error.
        /// </summary>
        public System.Timers.Timer clientTimer { get; set; }
        public DateTime _lastReceive { get; set; }
        public IPEndPoint EndPoint { get; private set; }
        public DateTime ConnectonStartTime { get; private set; }

        /// <summary>
        /// On each tick it logs the time since _lastReceive. Once 300 seconds or more have passed
        /// and the peer has not started closing, it sends a final text message if the socket is
        /// still Open, then closes with EndpointUnavailable. For example, a last receive at
        /// 10:00:00 and a tick at 10:05:10 give 310 seconds, so the message is sent and the socket
        /// closed.
        /// </summary>
        public async void ClientTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                var timediff = DateTime.Now - this._lastReceive;

                //connection logging
                this.tapiLog.Log(EventLogEntryType.Information, "NewClientAcceptedEventArgs - lastReceive: " + _lastReceive.ToShortTimeString() + " - ClientTimer_Elapsed - letzter Empfang vor " + timediff.TotalSeconds.ToString() + " Sekunden" + Environment.NewLine + "Timer.HashCode: " + clientTimer.GetHashCode().ToString() + Environment.NewLine + " - WebSocket.Status: " + ClientSocket.State.ToString() + Environment.NewLine + "RemoteEndpunkt: " + EndPoint?.ToString() + Environment.NewLine + "ConnectionStartTime: " + ConnectonStartTime.ToLocalTime().ToString(), 9030, 3);

                // & is the non-short-circuit AND, but both sides are plain reads, so the result
                // equals &&. In other states such as CloseSent or Aborted nothing is sent,
                // CloseAsync is still attempted, and any WebSocketException it raises is logged
                // below.
                if (timediff.TotalSeconds >= 300 & ClientSocket.State != WebSocketState.CloseReceived)
                {
                    if (ClientSocket.State == WebSocketState.Open)
                    {
                        var tempSendArray = new ArraySegment<byte>(Encoding.UTF8.GetBytes("last send before close"));
                        await ClientSocket.SendAsync(tempSendArray, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
                        this.tapiLog.Log(EventLogEntryType.Information, "NewClientAcceptedEventArgs - ClientTimer_Elapsed - 'last send before close' gesendet" + Environment.NewLine + "RemoteEndPoint: " + EndPoint?.ToString(), 9999, 3);
                    }

                    //connection logging
                    this.tapiLog.Log(EventLogEntryType.Information, "NewClientAcceptedEventArgs - ClientTimer_Elapsed - Schliessen - WebSocket.HashCode: " + ClientSocket.GetHashCode().ToString() + " - WebSocket.Status: " + ClientSocket.State.ToString() + Environment.NewLine + "RemoteEndpunkt: " + EndPoint?.ToString() + Environment.NewLine + "ConnectionStartTime: " + ConnectonStartTime.ToLocalTime().ToString(), 9999, 3);
                    // The close reason fits well within the 123-byte limit for a WebSocket close
                    // frame.
                    await ClientSocket.CloseAsync(closeStatus: WebSocketCloseStatus.EndpointUnavailable, statusDescription: "Der Client hat die letzten 300 Sekunden nicht abgefragt", CancellationToken.None);
                    this.tapiLog.Log(EventLogEntryType.Information, "NewClientAcceptedEventArgs - ClientTimer_Elapsed - Geschlossen - WebSocket.HashCode: " + ClientSocket.GetHashCode().ToString() + " - WebSocket.Status: " + ClientSocket.State.ToString(), 9999, 3);
                }
            }
            catch (WebSocketException wex)
            {
                // The inner exception is included when present; both paths log at warning level
                // rather than error.
                if (wex.InnerException != null)
                {
                    //Error
                    this.tapiLog.Log(EventLogEntryType.Warning, "NewClientAcceptedEventArgs - ClientTimer_Elapsed - WebSocketException - " + wex.Message + Environment.NewLine + "InnerException: " + wex.InnerException.Message + " - InnerExceptionType: " + wex.InnerException.GetType().Name + Environment.NewLine + "ErrorCode: " + wex.ErrorCode.ToString(), 9999, 0);
                }
                else
                {
                    //Error
                    this.tapiLog.Log(EventLogEntryType.Warning, "NewClientAcceptedEventArgs - ClientTimer_Elapsed - WebSocketException - " + wex.Message + Environment.NewLine + "ErrorCode: " + wex.ErrorCode.ToString(), 9999, 0);
                }
            }
            catch (Exception ex)
            {
                //Error
                this.tapiLog.Log(EventLogEntryType.Error, "NewClientAcceptedEventArgs - ClientTimer_Elapsed - Exception - " + ex.Message + " - ExceptionType: " + ex.GetType().Name, 9999, 0);
            }
        }
    }
}
