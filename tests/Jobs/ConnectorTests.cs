/*
 * Tests the manager's side of the connector protocol. A connector of a current version registers a
 * line and is acknowledged, while one reporting an older version gets an error naming that
 * version. The second test has a connector remove its lines and quit, checks that the line is gone
 * from the manager's data, then registers again. An incall on the re-registered line must then
 * reach a client that signed on afresh.
 */
using Xunit;

namespace CRMTapiInterface.Tests.Jobs
{
    public class ConnectorTests
    {
        [Fact]
        public void ConnectorRegistersItsLinesAndAnOtherVersionIsRefused()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201")))
            using (var connector = manager.Connect())
            using (var old = manager.Connect())
            {
                connector.Send("initconnector", ("host", "tapihost"), ("version", "8.1.3.0"));
                Assert.NotNull(connector.Next("connectorack"));
                connector.Send("addline", ("line", "Line 201"), ("callerNumber", "201"));
                Assert.NotNull(connector.Next("addlineack"));
                old.Send("initconnector", ("host", "oldhost"), ("version", "8.0.0.0"));
                Assert.Contains("8.0.0.0", (string)old.Next("error").Element("error"));
            }
        }
    
        [Fact]
        public void ConnectorSignsOffAndRegistersAgainAndCallsStillArrive()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201")))
            using (Peer client = IncallTests.Client(manager, Manager.Anna, "Line 201", "tapilineerror"))
            {
                using (Peer connector = IncallTests.Register(manager, "Line 201"))
                {
                    connector.Send("removeline", ("line", "Line 201"));
                    Assert.NotNull(connector.Next("removelineack"));
                    connector.Send("removealllines", ("host", "tapihost"));
                    // The inner using block disposes the connector right after connectorquit,
                    // before the manager's line table is checked.
                    connector.Send("connectorquit");
                }
                Assert.False(manager.Daten.ConnectorLines.ContainsKey("Line 201"));
                using (Peer connector = IncallTests.Register(manager, "Line 201"))
                {
                    // After re-registration the client has to sign on again with initincall and
                    // wait for ready before a call can reach it.
                    client.Send("initincall", ("userid", Manager.Anna), ("organisation", "torvarixdemo"), ("line", "Line 201"), ("incallVersion", "8.1.0.0"), ("incallClient", "form"));
                    Assert.NotNull(client.Next("ready"));
                    connector.Send("incall", ("line", "Line 201"), ("callerNumber", "+49891234567"), ("calledNumber", "201"), ("callIdentity", "r1"));
                    Assert.NotNull(client.Next("incall"));
                }
            }
        }
    }
}
