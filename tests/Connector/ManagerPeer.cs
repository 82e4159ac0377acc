using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Torvarix;
using Xunit;

namespace CRMTapiInterface.Tests.Connector
{
    /// <summary>
    /// Plays the TapiManager's user port for the connector (2-byte big-endian length + UTF-8 XML) on a free
    /// loopback port in the connector's port window, answering as the manager does.
    /// </summary>
    public sealed class ManagerPeer : IDisposable
    {
        /// <summary>
        /// Set once by the constructor to the first port that could be bound, counting down from
        /// 4534.
        /// </summary>
        public readonly int Port;
        private readonly TcpListener _listener;
        private readonly BlockingCollection<XElement> _received = new BlockingCollection<XElement>();
        private TcpClient _client;

        public ManagerPeer()
        {
            // A SocketException on a busy port moves on to the next lower one, but only while Port
            // is above 4502. When binding 4502 also fails, the exception filter no longer matches
            // and the constructor throws.
            for (Port = 4534; ; Port--)
            {
                try
                {
                    _listener = new TcpListener(IPAddress.Loopback, Port);
                    _listener.Start();
                    break;
                }
                catch (SocketException) when (Port > 4502)
                {
                }
            }
            // The accept loop ends only through an exception, which Dispose causes by stopping the
            // listener; that exception is swallowed.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        // Each newly accepted connection replaces the previous one, so Send,
                        // DropConnection and Dispose always act on the latest connection, such as
                        // the connector's reconnect after DropConnection.
                        _client = client;
                        new Thread(() => Read(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs on one background thread per connection until the stream ends or a frame fails to
        /// parse; either way the exception ends the loop quietly.
        /// </summary>
        private void Read(TcpClient client)
        {
            try
            {
                Stream stream = client.GetStream();
                while (true)
                {
                    // The first ReadFull takes the two header bytes, TapiSocket.MakeIntFromByte2
                    // turns them into the payload length, and the second ReadFull waits for
                    // exactly that many bytes.
                    byte[] payload = ReadFull(stream, TapiSocket.MakeIntFromByte2(ReadFull(stream, 2)));
                    string text = Encoding.UTF8.GetString(payload);
                    // Payloads starting with "Test" are neither parsed nor queued, so Expect never
                    // sees them.
                    if (text.StartsWith("Test"))
                        continue;
                    XElement msg = XElement.Parse(text);
                    // Queued before any answer goes out, so a test that waits for the request with
                    // Expect already has it when the reply is sent.
                    _received.Add(msg);
                    // Copies an element from the request into the reply under the same name. A
                    // missing element yields a null value, which Send then leaves out.
                    Func<string, (string, string)> echo = name => (name, (string)msg.Element(name));
                    // Only these four names get an answer. Every other message is queued for
                    // Expect and left unanswered.
                    switch ((string)msg.Attribute("name"))
                    {
                        case "Initconnector": Send("connectorack", ("connectorRemoteEndPoint", client.Client.RemoteEndPoint.ToString())); break;
                        case "Addline": Send("addlineack", echo("line"), echo("callerNumber")); break;
                        case "Connectortest": Send("connectortestack", ("connectorRemoteEndPoint", client.Client.RemoteEndPoint.ToString())); break;
                        case "incalluseractivedirectoryname": Send("incalluseractivedirectorynameack", echo("line"), echo("callIdentity"), ("activedirectoryname", "jdoe")); break;
                    }
                }
            }
            catch (Exception)
            {
                // The connection ended.
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so reading continues until count
        /// bytes have arrived. A return of 0 means the peer closed the stream, which is reported as
        /// EndOfStreamException.
        /// </summary>
        internal static byte[] ReadFull(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    throw new EndOfStreamException();
            return buffer;
        }

        /// <summary>
        /// Builds a tapiaction element with the given name, always including a callType of
        /// "direct", followed by one child element per field whose value is not null.
        /// </summary>
        public void Send(string name, params (string Name, string Value)[] fields)
        {
            var msg = new XElement("tapiaction", new XAttribute("name", name), new XElement("callType", "direct"),
                fields.Where(f => f.Value != null).Select(f => new XElement(f.Name, f.Value)));
            // Formatting is disabled so the XML goes out on one line with no added whitespace
            // before TapiSocket.GetBytes2 frames the UTF-8 bytes.
            byte[] frame = TapiSocket.GetBytes2(Encoding.UTF8.GetBytes(msg.ToString(SaveOptions.DisableFormatting)));
            // Send can run on the test thread and on reader threads at once. The lock keeps one
            // frame's parts from interleaving with another's, even across the pause in
            // WriteInParts.
            lock (_received)
                WriteInParts(_client.GetStream(), frame, SplitAt);
        }

        /// <summary>When set, each frame goes out in two parts, split after this many bytes, as TCP may deliver it.</summary>
        public int SplitAt;

        /// <summary>
        /// With splitAt at 0 or below, the frame goes out in one write. With a positive splitAt, it
        /// goes out in two writes. For example, a 40-byte frame with splitAt 3 is written as bytes
        /// 0–2, then after a pause as the remaining 37 bytes.
        /// </summary>
        internal static void WriteInParts(Stream stream, byte[] frame, int splitAt)
        {
            int first = splitAt > 0 ? splitAt : frame.Length;
            stream.Write(frame, 0, first);
            if (first < frame.Length)
            {
                // The pause makes the receiver very likely to read the first part on its own,
                // which exercises its handling of partial frames.
                Thread.Sleep(200);
                stream.Write(frame, first, frame.Length - first);
            }
        }

        /// <summary>The next message of that name from the connector; earlier ones of other names are passed over.</summary>
        public XElement Expect(string name, int seconds = 5)
        {
            // A single deadline covers the whole search, so skipped messages use up the time
            // rather than resetting it.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            XElement msg;
            // Each wait is given only the time left, clamped at zero. Messages with other names
            // are taken off the queue and discarded, so a later Expect cannot find them.
            while (_received.TryTake(out msg, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
                if ((string)msg.Attribute("name") == name)
                    return msg;
            Assert.Fail("The connector sent no " + name + " within " + seconds + " s");
            return null;
        }

        /// <summary>
        /// Closing the connection makes the connector see the link drop while the listener keeps
        /// accepting, so a reconnect becomes the new current connection.
        /// </summary>
        public void DropConnection()
        {
            _client.Close();
        }

        public void Dispose()
        {
            // Stopping the listener makes the blocked AcceptTcpClient throw, which ends the accept
            // thread.
            _listener.Stop();
            if (_client != null)
                _client.Close();
        }
    }

    /// <summary>
    /// The connector's registry settings (pointing at the peer), the TAPI stand-in's lines and control port.
    /// </summary>
    public static class Connector
    {
        public const string Key = @"SOFTWARE\Torvarix\CRMTapiConnector";
        /// <summary>
        /// Chosen once, when the class is first used, so every WriteSettings call writes the same
        /// UCCX URL.
        /// </summary>
        public static readonly int UccxPort = FreePort();

        /// <summary>
        /// Binding to port 0 lets the operating system pick an unused port; the listener is stopped
        /// straight away and only the number is kept.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Writes under HKLM, so running it needs rights to create keys there. Each call also
        /// overwrites the temporary lines file.
        /// </summary>
        public static void WriteSettings(int managerPort)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
            {
                key.SetValue("CRMTapiManagerServer", "127.0.0.1");
                key.SetValue("CRMTapiManagerPort", managerPort);
                key.SetValue("ConnectionKeepAliveIntervall", 1);
                key.SetValue("UserNameUCCX", "uccxadmin");
                // "uccxsecret", made with the installer's Encrypt (as in registry/).
                key.SetValue("PasswordUCCX", "ELkVXOAdivy9DoU94Eitfc4bMittWIdI/Kekm27GUsM=");
                // A comma-separated list that mixes single numbers with from–to ranges.
                key.SetValue("NumberUCCX", "+4930900,7000-7999,100,+4930100-+4930199");
                key.SetValue("UrlUCCX", "http://127.0.0.1:" + UccxPort + "/agent/");
                key.SetValue("ResponsePathUCCX", "/agent/dialog/callingNumber");
            }
            string lines = Path.Combine(Path.GetTempPath(), "crmtapi-test-lines.txt");
            // Each line is "name;number", giving two lines, 201 and 202, which is why Start waits
            // for two Addline messages.
            File.WriteAllText(lines, "Line 201;201\nLine 202;202\n");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TapiLines"))
            {
                key.SetValue("LinesFile", lines);
                key.SetValue("ControlEndPoint", "127.0.0.1:" + FreePort());
            }
        }

        /// <summary>Starts a TapiSdk against the peer and waits until both lines are signed on.</summary>
        public static TapiSdk Start(ManagerPeer peer)
        {
            // The settings are written before the TapiSdk is built, so it starts against this
            // peer's port.
            WriteSettings(peer.Port);
            var sdk = new TapiSdk(new object()) { ConnectorVersion = "8.1.0.0" };
            sdk.Start();
            // Each Expect fails the test if its Addline does not arrive within the default 5
            // seconds.
            peer.Expect("Addline");
            peer.Expect("Addline");
            return sdk;
        }

        public static void Stop(TapiSdk sdk)
        {
            sdk.Stop();
            sdk.TapiManagerAbmelden();
        }

        /// <summary>Sends one command to the TAPI stand-in's control port and returns its answer.</summary>
        public static string Control(string command)
        {
            // The stored value has the form "host:port". It is split at the colon into a host name
            // and a port number.
            string[] endPoint = ((string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TapiLines").GetValue("ControlEndPoint")).Split(':');
            using (var client = new TcpClient(endPoint[0], int.Parse(endPoint[1])))
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
            {
                writer.WriteLine(command);
                string line;
                var answer = new StringBuilder();
                while ((line = reader.ReadLine()) != null)
                {
                    answer.AppendLine(line);
                    if (line.StartsWith("ok") || line.StartsWith("error"))
                        break;
                }
                return answer.ToString();
            }
        }
    }
}
