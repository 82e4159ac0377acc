/*
 * Connects a WebSocket client to the manager's WebSocket server without going through HTTP. The
 * constructor builds a connected loopback TCP pair and wraps each end in a runtime WebSocket, one
 * as server and one as client. It then hands the server end to the server by invoking its private
 * accepted-client event through reflection. A background thread reassembles incoming messages and
 * queues those that look like XML. Send writes text messages and Next takes queued messages by
 * name, so the tests can talk to the manager as a browser would.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using CrmTapiManager;

namespace CRMTapiInterface.Tests.Jobs
{
    /// <summary>
    /// A browser client on the manager's WebSocket server. Mono's HttpListener accepts no WebSockets, so the server
    /// side is a WebSocket the runtime makes over a loopback stream (Mono's WebSocket.CreateFromStream, which net48's
    /// reference assemblies lack), handed to the server's accepted-client event as TAPIWebSocket hands an accepted one.
    /// </summary>
    internal sealed class Browser : IDisposable
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Looked up by its exact parameter list: stream, whether this end is the server,
        /// sub-protocol and keep-alive interval. It is invoked statically, with no target object.
        /// </summary>
        private static readonly MethodInfo CreateFromStream = typeof(WebSocket).GetMethod("CreateFromStream",
            new[] { typeof(Stream), typeof(bool), typeof(string), typeof(TimeSpan) });
        private readonly TcpClient _tcp = new TcpClient();
        private readonly WebSocket _socket;
        private readonly BlockingCollection<XElement> _received = new BlockingCollection<XElement>();

        public Browser(Server_WebSockets server)
        {
            // The listener exists only to produce one connected pair. Port 0 lets the system pick
            // a port, and the listener is stopped once the single connection is accepted.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _tcp.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            TcpClient accepted = listener.AcceptTcpClient();
            listener.Stop();
            // Both ends use a two-minute keep-alive and no sub-protocol. The accepted end is the
            // server side, and this Browser keeps the connecting end.
            var serverSide = (WebSocket)CreateFromStream.Invoke(null, new object[] { accepted.GetStream(), true, null, TimeSpan.FromMinutes(2) });
            _socket = (WebSocket)CreateFromStream.Invoke(null, new object[] { _tcp.GetStream(), false, null, TimeSpan.FromMinutes(2) });
            // Reads the server's private TAPIWebSocket instance, then that instance's private
            // event field. Invoking the field's delegate runs every handler the server subscribed,
            // with the TAPIWebSocket as sender.
            object tapiWebSocket = typeof(Server_WebSockets).GetField("tapiWebSocketTest", Private).GetValue(server);
            var accept = (Delegate)typeof(TAPIWebSocket).GetField("NewClientAcceptedEvent", Private).GetValue(tapiWebSocket);
            // The event arguments carry the remote end point of the accepted socket and the
            // current time.
            accept.DynamicInvoke(tapiWebSocket, new NewClientAcceptedEventArgs(new object(), serverSide, (IPEndPoint)accepted.Client.RemoteEndPoint, DateTime.Now));
            new Thread(Read) { IsBackground = true }.Start();
        }

        private void Read()
        {
            // A message longer than the 64 KiB buffer arrives in several receives. The inner loop
            // appends each part until EndOfMessage.
            var buffer = new byte[65536];
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    var text = new StringBuilder();
                    WebSocketReceiveResult r;
                    do
                    {
                        // Blocks on each receive. A closed or broken socket throws here, which
                        // ends the thread through the catch below.
                        r = _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                        text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                    } while (!r.EndOfMessage);
                    // Only text that starts with '<' after leading whitespace is parsed and
                    // queued. Other messages are dropped, and malformed XML ends the reader
                    // thread.
                    if (text.ToString().TrimStart().StartsWith("<"))
                        _received.Add(XElement.Parse(text.ToString()));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Unlike the connector's frames, these messages carry only the given child elements, with
        /// no callType added.
        /// </summary>
        public void Send(string name, params (string element, object value)[] content)
            => Send(new XElement("tapiaction", new XAttribute("name", name), content.Select(c => new XElement(c.element, c.value))).ToString());

        /// <summary>
        /// Sends the whole text as one final text frame and waits until the send completes.
        /// </summary>
        public void Send(string text)
            => _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        /// <summary>The next message of that name within 5 s (others are skipped), else null.</summary>
        public XElement Next(string name, int ms = 5000)
        {
            // One deadline covers the whole search. Messages with other names are taken off the
            // queue and discarded on the way.
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (_received.TryTake(out XElement m, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
                if ((string)m.Attribute("name") == name)
                    return m;
            // Returns null rather than failing, so callers assert on the result themselves.
            return null;
        }

        /// <summary>
        /// Closing the TCP connection makes the pending receive fail, which ends the reader thread.
        /// </summary>
        public void Dispose() => _tcp.Close();
    }
}
