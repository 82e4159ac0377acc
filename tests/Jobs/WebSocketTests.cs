/*
 * Exercises the web socket side of the manager through xUnit facts, each built on a Manager with
 * configured users and lines, an optional registered connector Peer and one or more Browser
 * sessions. Tests send command frames with key/value pairs and read replies by command name with
 * Next, checking the XML elements that come back. WebIncall is the shared setup step that opens a
 * browser and waits for the ready reply before any incall command is sent. Disposal order of the
 * nested using blocks closes the browser first, then the connector, then the manager.
 */
using System.Linq;
using System.Net;
using Microsoft.Xrm.Sdk;
using Xunit;
using static CRMTapiInterface.Tests.Jobs.IncallTests;

namespace CRMTapiInterface.Tests.Jobs
{
    public class WebSocketTests
    {
        /// <summary>
        /// Opens a web session and sends the incall init for the given user and line; the ready
        /// assertion guarantees the manager accepted the registration before the caller continues.
        /// </summary>
        internal static Browser WebIncall(Manager manager, System.Guid user, string line)
        {
            Browser web = manager.Web();
            web.Send("initincall", ("userid", user), ("organisation", "torvarixdemo"), ("line", line), ("incallVersion", "8.1.0.0"), ("incallClient", "web"));
            Assert.NotNull(web.Next("ready"));
            return web;
        }

        [Fact]
        public void WebClientRegistersTestsAndGetsThePopUpWhileTheListenerServesItsPage()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201")))
            using (Peer connector = Register(manager, "Line 201"))
            using (Browser web = WebIncall(manager, Manager.Anna, "Line 201"))
            {
                web.Send("incalltest", ("userid", Manager.Anna), ("line", "Line 201"), ("incallVersion", "8.1.0.0"));
                Assert.NotNull(web.Next("incalltestack"));
                connector.Send("incall", ("line", "Line 201"), ("callerNumber", "+4315881234"), ("calledNumber", "201"), ("callIdentity", "w1"));
                Assert.Equal("Lea Neumann", (string)web.Next("incall").Element("founds").Element("found").Element("name"));
                // The same port that carries the web socket frames also answers a plain HTTP GET,
                // so the page is fetched while the socket stays open.
                Assert.StartsWith("This is the Testsite", new WebClient().DownloadString("http://127.0.0.1:" + manager.WebSocketPort + "/"));
            }
        }
    
        [Fact]
        public void PhonecallFormDialsThroughTheConnectorAndTheCallIsRecorded()
        {
            // The option on this settings record switches on the protocol behaviour that the
            // record checks below depend on; the number is passed through unexplained.
            var settings = new Entity("donau_tapiinterface") { ["donau_protocolextention_opt"] = new OptionSetValue(946410001) };
            using (var manager = new Manager(settings, (Manager.Anna, "Line 201")))
            using (Peer connector = Register(manager, "Line 201"))
            using (Browser form = manager.Web())
            {
                form.Send("outcall", ("userid", Manager.Anna), ("organisation", "torvarixdemo"), ("line", "Line 201"), ("phonecallVersion", "8.1.0.0"),
                    ("calledNumber", "0891234567"), ("typecode", 1), ("entityid", "c3a7d9e4-2f6b-4a43-8d5c-8e1f3b4a5c63"));
                // Dialling from the form must reach the connector as an outcall with the called
                // number and organisation carried over unchanged.
                var dial = connector.Next("outcall");
                Assert.Equal("0891234567", (string)dial.Element("calledNumber"));
                Assert.Equal("torvarixdemo", (string)dial.Element("organisation"));
                // The predicate accepts every record, so Single fails unless the first dial
                // produced exactly one protocol entry.
                var record = manager.Records("donau_tapiprotocol", r => true).Single();
                Assert.Equal("c3a7d9e4-2f6b-4a43-8d5c-8e1f3b4a5c63", (string)record.Element("donau_account_id"));
                form.Send("endoutcall", ("userid", Manager.Anna), ("line", "Line 201"), ("calledNumber", "0891234567"));
                Assert.Equal("Line 201", (string)connector.Next("endoutcall").Element("line"));
                // a contact that the CRM no longer holds is dialled and recorded all the same
                const string goneContact = "0e5c1a2b-3d4f-4a5b-9c6d-7e8f9a0b1c2d";
                form.Send("outcall", ("userid", Manager.Anna), ("organisation", "torvarixdemo"), ("line", "Line 201"), ("phonecallVersion", "8.1.0.0"),
                    ("calledNumber", "0891234568"), ("typecode", 2), ("entityid", goneContact));
                Assert.Equal("0891234568", (string)connector.Next("outcall").Element("calledNumber"));
                // One local function serves both as the filter passed to Records and as the
                // predicate Contains checks, so a match proves the record holds the unknown
                // contact id.
                bool WithGoneContact(System.Xml.Linq.XElement r) => (string)r.Element("donau_contact_id") == goneContact;
                Assert.Contains(manager.Records("donau_tapiprotocol", WithGoneContact), WithGoneContact);
            }
        }

        [Fact]
        public void WebFeaturesSearchAndSwitchLines()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201")))
            using (Register(manager, "Line 201", "Line 204"))
            using (Browser web = WebIncall(manager, Manager.Anna, "Line 201"))
            {
                web.Send("inverssearch", ("userid", Manager.Anna), ("line", "Line 201"), ("callerNumber", "+491712233445"));
                Assert.Equal("Eva Müller", (string)web.Next("inverssearch").Element("founds").Element("found").Element("name"));

                System.Guid pool = System.Guid.Parse((string)manager.Records("donau_tapiinterface").Single(r => (string)r.Element("donau_tapiline") == "Line 204").Attribute("id"));
                // Sharing that record with the user (access mask 2) is what makes it show up in
                // the quickuserchangeinit reply checked next.
                manager.Crm.Create(new Entity("principalobjectaccess")
                {
                    ["objectid"] = new EntityReference("donau_tapiinterface", pool),
                    ["principalid"] = new EntityReference("systemuser", Manager.Anna), ["accessrightsmask"] = 2,
                });
                web.Send("quickuserchangeinit", ("userid", Manager.Anna), ("organisation", "torvarixdemo"));
                Assert.Equal(pool.ToString(), (string)web.Next("quickuserchangeinitack").Descendants("tapiinterfaceid").Single());
                web.Send("quickuserchange", ("userid", Manager.Anna), ("line", "Line 201"), ("newLine", "Line 204"),
                    ("currDatasetid", manager.LineRecords["Line 201"]), ("newDatasetid", pool));
                Assert.NotNull(web.Next("quickuserchangeack"));
                Assert.Equal(Manager.Anna, manager.Daten.TapiLines["Line 204"].Clients.Single().UserID);
            }
        }

        [Fact]
        public void WebUserChangeLoadsALineAssignedMeanwhileAndIsAnswered()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201")))
            using (Browser web = manager.Web())
            {
                // The line is added only after the manager has started, so it can appear in
                // TapiLines only if the userchangeall reload picks it up.
                manager.AddLine(Manager.Ben, "Line 202");
                web.Send("userchange", ("command", "userchangeall"));
                var ack = web.Next("userchangeack");
                Assert.False(string.IsNullOrEmpty((string)ack.Element("ackmsg")));
                Assert.Equal(Manager.Ben, manager.Daten.TapiLines["Line 202"].Clients.Single().UserID);
            }
        }

        [Fact]
        public void DiagnoseListsEachClientsStateAndFollowsTheManagersLog()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201"), (Manager.Ben, "Line 201")))
            using (Peer connector = Register(manager, "Line 201"))
            using (Client(manager, Manager.Anna, "Line 201"))
            using (Browser diagnose = manager.Web())
            {
                diagnose.Send("diagnose", ("userid", Manager.Anna));
                Assert.NotNull(diagnose.Next("diagnoseack"));
                var states = new System.Collections.Generic.List<string>();
                for (var m = diagnose.Next("diagnosemessage"); m != null && states.Count < 2; m = diagnose.Next("diagnosemessage"))
                    if ((string)m.Element("command") == "tapiInterfaceLines")
                        states.Add((string)m.Element("ackmsg"));
                Assert.Contains(states, m => m.Contains("CRM TAPI Notifier"));
                // Only the first user has a connected client, so the second user's state should
                // carry this not-connected marker.
                Assert.Contains(states, m => m.Contains("nicht verbunden"));
                connector.Send("addline", ("line", "Line 209"), ("callerNumber", "209"));
                System.Xml.Linq.XElement general;
                // Keeps reading the log stream until a message mentions the newly added line; a
                // null result means the stream ended without it and fails the next assertion.
                do general = diagnose.Next("diagnosemessage"); while (general != null && !((string)general.Element("ackmsg")).Contains("Line 209"));
                Assert.NotNull(general);
            }
        }
    
        [Fact]
        public void AFrameThatIsNoTapiActionLeavesTheConnectorLinesFree()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201")))
            using (Browser web = manager.Web())
            using (Peer connector = manager.Connect())
            {
                // A frame with no TAPI command is sent before any connector registers.
                web.Send("ping");
                // The pause gives the manager time to handle that frame before the connector
                // initialises, so the ack shows the frame left the connector path usable.
                System.Threading.Thread.Sleep(300);
                connector.Send("initconnector", ("host", "tapihost"), ("version", "8.1.0.0"));
                Assert.NotNull(connector.Next("connectorack"));
            }
        }
    }
}
