using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using CrmTapiManager;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using CRMTapiInterface.Tests.Manager;

namespace CRMTapiInterface.Tests.Jobs
{
    /// <summary>
    /// The manager as CRMTapiManagerService joins it (TapiClientManager started on a copy of the organisation, ManagerUsers listening),
    /// on a free loopback port; the organisation gets one user line record per (user, line).
    /// </summary>
    internal sealed class Manager : IDisposable
    {
        public static readonly Guid Anna = new Guid("a1e5b7c2-0d4f-4e21-8b3a-6c9d1f2e3a41");
        public static readonly Guid Ben = new Guid("b2f6c8d3-1e5a-4f32-9c4b-7d0e2a3f4b52");
        public static readonly Guid Carla = new Guid("c3a7d9e4-0000-4c7e-9a61-0d3f2e7b8c10");
        public readonly string File = ManagerStartTests.CopyOrganisation();
        public readonly CrmServiceClient Crm;
        public readonly TapiClientManager Daten;
        public readonly ManagerUsers Users;
        public readonly int Port;
        public readonly System.Collections.Generic.Dictionary<string, Guid> LineRecords = new System.Collections.Generic.Dictionary<string, Guid>();
        private readonly Guid _standard;

        public Manager(params (Guid user, string line)[] lines) : this(0, null, lines) { }

        /// <summary>settings: further line settings on the standard record (the parent of every user line).</summary>
        public Manager(Entity settings, params (Guid user, string line)[] lines) : this(0, settings, lines) { }

        /// <summary>port: the user port (the connector accepts only 4502 to 4534).</summary>
        public Manager(int port, params (Guid user, string line)[] lines) : this(port, null, lines) { }

        private Manager(int port, Entity settings, (Guid user, string line)[] lines)
        {
            Port = port == 0 ? Connector.Connector.FreePort() : port;
            // the manager's async void work (listener loop, WebSocket sends) runs as in the service, not on the test's context
            SynchronizationContext.SetSynchronizationContext(null);
            Crm = new CrmServiceClient(ManagerStartTests.ConnectionString(File));
            // each test assigns its own lines
            foreach (var line in Records("donau_tapiinterface").Where(r => (string)r.Element("donau_configtype") == "4"))
                Crm.Delete("donau_tapiinterface", (Guid)line.Attribute("id"));
            // started as CRMTapiManagerService starts it; its start fetches the phone numbers on a thread of its own
            Daten = new TapiClientManager(new object()) { ManagerVersionObj = new Version(8, 1, 0, 0) };
            var indexed = new ManualResetEventSlim();
            Daten.InitPhoneNumberTableFinished += (s, e) => indexed.Set();
            Daten.TapiClientManager_Start(new ConfigParams
            {
                UserPort = Port, WebSocketPort = WebSocketPort, ManagerHostName = "127.0.0.1",
                CrmType = "ConnectionString", ConnectionString = ManagerStartTests.ConnectionString(File),
            });
            indexed.Wait(10000);
            _standard = Crm.RetrieveMultiple(new FetchExpression("<fetch><entity name='donau_tapiinterface'><filter><condition attribute='donau_configtype' operator='eq' value='1' /></filter></entity></fetch>")).Entities[0].Id;
            var standardRecord = new Entity("donau_tapiinterface", _standard)
            {
                ["donau_countrycode"] = 49, ["donau_areacode"] = "30", ["donau_internationalprefix"] = "0", ["donau_nationalprefix"] = "0",
            };
            foreach (var a in settings?.Attributes ?? new AttributeCollection())
                standardRecord[a.Key] = a.Value;
            Crm.Update(standardRecord);
            Crm.Create(new Entity("systemuser", Carla) { ["fullname"] = "Carla Clausen", ["domainname"] = @"TORVARIX\carla", ["isdisabled"] = false });
            foreach (var (user, line) in lines)
                AddLine(user, line);
            Daten.FetchTapiInterface(true, Guid.Empty, false, out _, out _, out _, out _);
            Users = new ManagerUsers(Daten, new object());
            new Thread(Users.Start) { IsBackground = true }.Start(new IPEndPoint(IPAddress.Loopback, Port));
        }

        /// <summary>A user line record (no user: a line of the pool); its id is kept in LineRecords.</summary>
        public Guid AddLine(Guid user, string line)
        {
            var record = new Entity("donau_tapiinterface")
            {
                ["donau_name"] = line, ["donau_tapiline"] = line, ["donau_configtype"] = new OptionSetValue(4),
                ["donau_parentid"] = new EntityReference("donau_tapiinterface", _standard),
            };
            if (user != Guid.Empty)
                record["donau_benutzerid"] = new EntityReference("systemuser", user);
            return LineRecords[line] = Crm.Create(record);
        }

        public Peer Connect() => new Peer(Port);

        /// <summary>The WebSocket server as CRMTapiManagerService builds it, on a free port (started on first use).</summary>
        public Server_WebSockets WebSockets => _webSockets ?? (_webSockets = new Server_WebSockets(Daten, WebSocketPort, null, new object(), out _));
        public readonly int WebSocketPort = Connector.Connector.FreePort();
        private Server_WebSockets _webSockets;

        public Browser Web() => new Browser(WebSockets);

        /// <summary>The records of an entity in the organisation file.</summary>
        public XElement[] Records(string entity) => XElement.Load(File).Elements("entity")
            .Single(e => (string)e.Attribute("name") == entity).Elements("record").ToArray();

        /// <summary>The records of an entity once one matches (within 5 s).</summary>
        public XElement[] Records(string entity, Func<XElement, bool> match)
        {
            Until(() => Records(entity).Any(match));
            return Records(entity);
        }

        /// <summary>Waits until done holds, at most 5 s.</summary>
        public static void Until(Func<bool> done)
        {
            for (int i = 0; i < 50 && !done(); i++)
                Thread.Sleep(100);
        }

        public void Dispose() => Users.Close();
    }

    /// <summary>A peer on the user port speaking the manager's framing: 2-byte big-endian length + UTF-8 XML.</summary>
    internal sealed class Peer : IDisposable
    {
        private readonly TcpClient _client;
        private readonly BlockingCollection<XElement> _received = new BlockingCollection<XElement>();
        public XElement Reply;
        /// <summary>The names of the messages taken so far.</summary>
        public readonly System.Collections.Generic.List<string> Seen = new System.Collections.Generic.List<string>();

        public Peer(int port)
        {
            for (int i = 0; ; i++)
                try { _client = new TcpClient("127.0.0.1", port); break; }
                catch (SocketException) when (i < 50) { Thread.Sleep(100); }
            new Thread(Read) { IsBackground = true }.Start();
        }

        private void Read()
        {
            try
            {
                NetworkStream s = _client.GetStream();
                while (true)
                {
                    int length = Torvarix.TapiSocket.MakeIntFromByte2(Connector.ManagerPeer.ReadFull(s, 2));
                    _received.Add(XElement.Parse(Encoding.UTF8.GetString(Connector.ManagerPeer.ReadFull(s, length))));
                }
            }
            catch (Exception) { _received.CompleteAdding(); }
        }

        /// <summary>Sends &lt;tapiaction name="..."&gt; with the given child elements.</summary>
        public void Send(string name, params (string element, object value)[] content)
        {
            byte[] frame = Torvarix.TapiSocket.GetBytes2(Encoding.UTF8.GetBytes(new XElement("tapiaction", new XAttribute("name", name),
                content.Select(c => new XElement(c.element, c.value))).ToString()));
            Connector.ManagerPeer.WriteInParts(_client.GetStream(), frame, SplitAt);
        }

        /// <summary>When set, each frame goes out in two parts, split after this many bytes, as TCP may deliver it.</summary>
        public int SplitAt;

        /// <summary>The next message of that name within 5 s (others are skipped), else null.</summary>
        public XElement Next(string name, int ms = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (_received.TryTake(out XElement m, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                Seen.Add((string)m.Attribute("name"));
                if ((string)m.Attribute("name") == name)
                    return m;
            }
            return null;
        }

        public void Dispose() => _client.Close();
    }
}
