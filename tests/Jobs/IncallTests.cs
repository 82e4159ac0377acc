/*
 * Provides the helpers the other job tests import through using static. Register connects as the
 * connector, sends initconnector, then one addline per line, each awaiting its ack. Client
 * connects as a desktop client, sends initincall and waits for the named reply. The tests cover
 * registering and testing a line, a user whose second line is unlicensed, and an incoming call
 * from popup to protocol record.
 */
using System.Linq;
using Xunit;

namespace CRMTapiInterface.Tests.Jobs
{
    public class IncallTests
    {
        internal static Peer Register(Manager manager, params string[] lines)
        {
            Peer connector = manager.Connect();
            connector.Send("initconnector", ("host", "tapihost"), ("version", "8.1.0.0"));
            Assert.NotNull(connector.Next("connectorack"));
            foreach (string line in lines)
            {
                connector.Send("addline", ("line", line), ("callerNumber", line.Split(' ')[1]));
                Assert.NotNull(connector.Next("addlineack"));
            }
            return connector;
        }

        /// <summary>A desktop client (CrmTapiNotifier) that sent initincall and got ack and the given reply.</summary>
        internal static Peer Client(Manager manager, System.Guid user, string line, string reply = "ready")
        {
            Peer client = manager.Connect();
            client.Send("initincall", ("userid", user), ("organisation", "torvarixdemo"), ("line", line),
                ("incallVersion", "8.1.0.0"), ("incallClient", "form"));
            // Next skips other messages but records their names in Seen; Reply keeps the awaited
            // message for assertions on its content.
            client.Reply = client.Next(reply);
            Assert.NotNull(client.Reply);
            return client;
        }

        [Fact]
        public void IncallClientRegistersAndTestsItsLine()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201"), (Manager.Ben, "Line 202")))
            using (Register(manager, "Line 201"))
            using (Peer client = Client(manager, Manager.Anna, "Line 201"))
            using (Peer other = Client(manager, Manager.Ben, "Line 202", "tapilineerror"))
            {
                // Seen holds the names in arrival order, so this pins that initincall is answered
                // with ack first and ready second, and nothing else.
                Assert.Equal(new[] { "ack", "ready" }, client.Seen);
                client.Send("incalltest", ("userid", Manager.Anna), ("line", "Line 201"), ("incallVersion", "8.1.0.0"));
                Assert.NotNull(client.Next("incalltestack"));
                // a message that arrives in two parts is read whole
                client.SplitAt = 10;
                client.Send("incalltest", ("userid", Manager.Anna), ("line", "Line 201"), ("incallVersion", "8.1.0.0"));
                Assert.NotNull(client.Next("incalltestack"));
                // The refusal text names the line the connector did not register.
                Assert.Contains("Line 202 wurde vom TapiConnector nicht angemeldet", (string)other.Reply.Element("ackmsg"));
            }
        }
    
        [Fact]
        public void IncallTestOfAUserWithAnUnlicensedSecondLineKeepsEachLinesData()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201"), (Manager.Ben, "Line 202"), (Manager.Anna, "Line 203")))
            using (Register(manager, "Line 201", "Line 202", "Line 203"))
            using (Peer client = Client(manager, Manager.Anna, "Line 201", "tapilineerror"))
            {
                client.Send("incalltest", ("userid", Manager.Anna), ("line", "Line 201"), ("incallVersion", "8.1.0.0"));
                Assert.Contains("Line 203 wurde nicht lizensiert", (string)client.Next("tapilineerror").Element("ackmsg"));
                Assert.True(manager.Daten.TapiLines["Line 201"].licensed);
                // Processing Anna's second line must not overwrite the client entry of her first
                // line with the other line's name.
                Assert.Equal("Line 201", manager.Daten.TapiLines["Line 201"].Clients.Single().Tapiline);
            }
        }

        [Fact]
        public void IncomingCallPopsUpTheFoundRecordAndIsRecorded()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201")))
            using (Peer connector = Register(manager, "Line 201"))
            using (Peer client = Client(manager, Manager.Anna, "Line 201"))
            {
                // Call identity c1 ties the later connected and disconnected messages to this
                // call.
                connector.Send("incall", ("line", "Line 201"), ("callerNumber", "+49891234567"), ("calledNumber", "201"), ("callIdentity", "c1"));
                var popup = client.Next("incall");
                Assert.Equal("Müller Maschinenbau GmbH", (string)popup.Element("founds").Element("found").Element("name"));
                // the client asks once the call carries its protocol: the manager's connection threads share the line's call list unguarded
                Manager.Until(() => manager.Daten.TapiLines["Line 201"].Calls["c1"].ProtokollId != System.Guid.Empty);
                // incallphonecall asks about the call record for c1, which the manager
                // acknowledges separately.
                client.Send("incallphonecall", ("userid", Manager.Anna), ("line", "Line 201"), ("callIdentity", "c1"));
                Assert.NotNull(client.Next("incallphonecallack"));
                connector.Send("connected", ("line", "Line 201"), ("callerNumber", "+49891234567"), ("calledNumber", "201"), ("callIdentity", "c1"));
                Assert.NotNull(client.Next("connected"));
                connector.Send("disconnected", ("line", "Line 201"), ("callerNumber", "+49891234567"), ("calledNumber", "201"), ("callIdentity", "c1"));
                // Records with a match polls until the disconnect is written; Single then demands
                // that the organisation holds exactly one protocol record in all.
                var record = manager.Records("donau_tapiprotocol", r => r.Element("donau_disconnecting") != null).Single();
                Assert.NotNull(record.Element("donau_connecting"));
                Assert.NotNull(record.Element("donau_disconnecting"));
                // One record carries the connect time, the disconnect time and the duration
                // derived from them.
                Assert.NotNull(record.Element("donau_duration"));
            }
        }
    }
}
