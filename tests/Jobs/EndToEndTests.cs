/*
 * Runs the manager harness on a port the connector accepts and starts the real connector SDK
 * against it. It waits for the connector to register its line, then rings a call through the
 * connector's control channel and checks that the desktop client gets a popup. It then checks that
 * an outcall sent from the web form appears in the connector's call list as dialing. The SDK is
 * stopped in a finally block, so a failed assertion still shuts it down.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Torvarix;
using Xunit;
using static CRMTapiInterface.Tests.Jobs.IncallTests;
using ConnectorHost = CRMTapiInterface.Tests.Connector.Connector;

namespace CRMTapiInterface.Tests.Jobs
{
    /// <summary>The manager with the real connector (TapiSdk on the TAPI stand-in) in place of a peer.</summary>
    [Collection("Connector registry")]
    public class EndToEndTests
    {
        /// <summary>A free port of those the connector accepts for the manager (4502 to 4534).</summary>
        private static int FreeConnectorPort() => Enumerable.Range(4502, 33).Reverse().First(p =>
        {
            // Enumerable.Range(4502, 33) gives 4502 to 4534, and Reverse tries the highest first;
            // a port counts as free when a loopback listener can start on it and stop again, and
            // First throws if none can.
            var listener = new TcpListener(IPAddress.Loopback, p);
            try { listener.Start(); listener.Stop(); return true; }
            catch (SocketException) { return false; }
        });

        /// <summary>
        /// Each step waits on live sockets, so the test needs a working loopback network and the
        /// connector registry collection to run alone.
        /// </summary>
        [Fact]
        public void ACallRungOnTheTapiStandInPopsUpAndTheWebFormDialsThroughTheConnector()
        {
            using (var manager = new Manager(FreeConnectorPort(), (Manager.Anna, "Line 201")))
            {
                // Written before the SDK starts, since the connector learns the manager's port
                // from these settings.
                ConnectorHost.WriteSettings(manager.Port);
                var sdk = new TapiSdk(new object()) { ConnectorVersion = "8.1.0.0" };
                sdk.Start();
                try
                {
                    // The connector registers its lines on its own threads, so this polls; Until
                    // gives up silently after 5 s, and a later assertion fails instead.
                    Manager.Until(() => manager.Daten.ConnectorLines.ContainsKey("Line 201"));
                    using (Peer client = Client(manager, Manager.Anna, "Line 201"))
                    using (Browser form = manager.Web())
                    {
                        // The control reply may span several lines; only its last non-empty line
                        // must start with "ok", and Last throws if the reply is blank.
                        Assert.StartsWith("ok", ConnectorHost.Control("ring 201 +49891234569").Split('\n').Last(l => l.Length > 0));
                        // The number rung differs from the account's number used elsewhere and
                        // resolves to a different record in the copied organisation.
                        Assert.Equal("Eva Müller", (string)client.Next("incall").Element("founds").Element("found").Element("name"));

                        form.Send("outcall", ("userid", Manager.Anna), ("organisation", "torvarixdemo"), ("line", "Line 201"),
                            ("phonecallVersion", "8.1.0.0"), ("calledNumber", "0891234567"));
                        string calls = string.Empty;
                        // The lambda reassigns calls on every poll, so after Until it holds the
                        // last list output the assertion below inspects.
                        Manager.Until(() => (calls = ConnectorHost.Control("list")).Contains("0891234567"));
                        Assert.Contains("Dialing", calls);
                    }
                }
                finally
                {
                    // Stopped inside the manager's using block, so the connector goes down before
                    // the manager's listener closes.
                    ConnectorHost.Stop(sdk);
                }
            }
        }
    }
}
