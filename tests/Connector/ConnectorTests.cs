/*
 * Runs the connector against a ManagerPeer that listens on a local port. Call events are driven
 * through Connector.Control text commands, and the tapiaction messages the peer receives are
 * checked in order with Expect. Manager requests go to the connector through the peer's Send.
 * WithConnector starts the connector on the peer and stops it in finally, so a failed assertion
 * never leaves it running. Settings come from the registry through Connector.WriteSettings.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using CRMTapiConnectorService;
using Microsoft.Win32;
using Torvarix;
using Xunit;

namespace CRMTapiInterface.Tests.Connector
{
    /// <summary>
    /// DisableParallelization keeps this collection from running at the same time as any other,
    /// because its tests write the same registry settings and open listening ports.
    /// </summary>
    [CollectionDefinition("Connector registry", DisableParallelization = true)]
    public class ConnectorRegistryCollection
    {
    }

    [Collection("Connector registry")]
    public class ConnectorTests
    {
        /// <summary>
        /// Connector.Start is given the peer and returns the running TapiSdk. Stop runs in finally
        /// and always comes before the peer is disposed.
        /// </summary>
        private static void WithConnector(Action<ManagerPeer, TapiSdk> test)
        {
            using (var peer = new ManagerPeer())
            {
                TapiSdk sdk = Connector.Start(peer);
                try
                {
                    test(peer, sdk);
                }
                finally
                {
                    Connector.Stop(sdk);
                }
            }
        }

        /// <summary>
        /// Sends a ring command and takes the digits after "ok " in the answer as the call
        /// identity. If the answer does not match, the result is an empty string.
        /// </summary>
        private static string Ring(string command)
        {
            return Regex.Match(Connector.Control(command), @"ok (\d+)").Groups[1].Value;
        }

        /// <summary>
        /// Sign-on runs in this order: Initconnector with the version, then one Addline per
        /// configured line, named "Line &lt;number&gt;" with that number as callerNumber, then
        /// Connectortest with a linecount of 2. Each Expect waits for the next message, so any
        /// change to this order fails the test.
        /// </summary>
        [Fact]
        public void StartSignsOnEachLineAndKeepsAlive()
        {
            using (var peer = new ManagerPeer())
            {
                Connector.WriteSettings(peer.Port);
                var sdk = new TapiSdk(new object()) { ConnectorVersion = "8.1.0.0" };
                sdk.Start();
                try
                {
                    Assert.Equal("8.1.0.0", (string)peer.Expect("Initconnector").Element("version"));
                    XElement first = peer.Expect("Addline");
                    Assert.Equal("Line 201", (string)first.Element("line"));
                    Assert.Equal("201", (string)first.Element("callerNumber"));
                    Assert.Equal("Line 202", (string)peer.Expect("Addline").Element("line"));
                    Assert.Equal("2", (string)peer.Expect("Connectortest").Element("linecount"));
                    Assert.StartsWith("127.0.0.1:", sdk.SocketObj.ManagerRemoteEndPoint);
                }
                finally
                {
                    Connector.Stop(sdk);
                }
            }
        }

        [Fact]
        public void ReconnectsAndSignsOnAgainWhenTheLinkIsLost()
        {
            // After the peer drops the link, the connector reconnects on its own and sends
            // Initconnector and Addline again. Expect gets 8 as its second argument for this wait.
            WithConnector((peer, sdk) =>
            {
                peer.DropConnection();
                peer.Expect("Initconnector", 8);
                peer.Expect("Addline");
            });
        }

        [Fact]
        public void RelaysTheStatesOfACallRungOnALine()
        {
            WithConnector((peer, sdk) =>
            {
                // The ring command takes the line, the caller and the redirecting number. In
                // Incall, calledNumber is the line's own number and callIdentity is the identity
                // Ring returned.
                string id = Ring("ring 201 0301234 0309999");
                XElement incall = peer.Expect("Incall");
                Assert.Equal(new[] { "Line 201", "0301234", "201", "0309999", id },
                    new[] { "line", "callerNumber", "calledNumber", "redirectingIdNumber", "callIdentity" }.Select(n => (string)incall.Element(n)));
                Connector.Control("answer " + id);
                // The connectedIdNumber of an answered incoming call is the caller's number.
                Assert.Equal("0301234", (string)peer.Expect("Connected").Element("connectedIdNumber"));
                Connector.Control("hold " + id);
                Assert.Equal(id, (string)peer.Expect("Hold").Element("callIdentity"));
                Connector.Control("hangup " + id);
                Assert.Equal(id, (string)peer.Expect("Disconnected").Element("callIdentity"));
            });
        }
        /// <summary>
        /// An outcall answers Inprogress with the new call identity, then Outcallsuccess, and the
        /// call lists as Dialing on its line. Endoutcall on that line disconnects the answered
        /// call, and a refused call gives Outcallbusy and then Disconnected.
        /// </summary>
        [Fact]
        public void DialsForTheManagerAndHangsUpOnEndoutcall()
        {
            WithConnector((peer, sdk) =>
            {
                peer.Send("outcall", ("line", "Line 202"), ("calledNumber", "0307654"));
                string id = (string)peer.Expect("Inprogress").Element("callIdentity");
                Assert.Equal("0307654", (string)peer.Expect("Outcallsuccess").Element("calledNumber"));
                Assert.Contains("call " + id + " Dialing line=Line 202", Connector.Control("list"));
                Connector.Control("answer " + id);
                peer.Expect("Connected");
                peer.Send("endoutcall", ("line", "Line 202"));
                Assert.Equal(id, (string)peer.Expect("Disconnected").Element("callIdentity"));

                peer.Send("outcall", ("line", "Line 202"), ("calledNumber", "0301111"));
                id = (string)peer.Expect("Inprogress").Element("callIdentity");
                Connector.Control("refuse " + id);
                peer.Expect("Outcallbusy");
                peer.Expect("Disconnected");

                // a frame that arrives in two parts is read whole
                peer.SplitAt = 10;
                peer.Send("outcall", ("line", "Line 202"), ("calledNumber", "0302222"));
                Assert.Equal("0302222", (string)peer.Expect("Outcallsuccess").Element("calledNumber"));
            });
        }

        /// <summary>
        /// A number that is not digits gives Outcalldialerror, and a line that is not configured
        /// gives Outcallerror. Endoutcall on a line without a call gives Endoutcallerror.
        /// </summary>
        [Fact]
        public void AnswersDialAndHangUpErrors()
        {
            WithConnector((peer, sdk) =>
            {
                peer.Send("outcall", ("line", "Line 202"), ("calledNumber", "abc"));
                peer.Expect("Outcalldialerror");
                peer.Send("outcall", ("line", "Line 9"), ("calledNumber", "0301111"));
                peer.Expect("Outcallerror");
                peer.Send("endoutcall", ("line", "Line 202"));
                peer.Expect("Endoutcallerror");
            });
        }

        /// <summary>
        /// The protected service callbacks are invoked through reflection. Pause and Stop each send
        /// Removealllines and then Connectorquit, and Continue signs on again starting with
        /// Initconnector.
        /// </summary>
        [Fact]
        public void ServicePauseContinueAndStopSignOffAndOn()
        {
            using (var peer = new ManagerPeer())
            {
                Connector.WriteSettings(peer.Port);
                var service = new CRMTapiConnector();
                Action<string, object[]> call = (name, args) => typeof(CRMTapiConnector).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
                // Both lines signed on and their addlineacks read: a socket closed with unread data is reset,
                // and the peer then loses the sign-off.
                Action signedOn = () => { peer.Expect("Addline"); peer.Expect("Addline"); System.Threading.Thread.Sleep(500); };
                call("OnStart", new object[] { new string[0] });
                signedOn();
                call("OnPause", null);
                peer.Expect("Removealllines");
                peer.Expect("Connectorquit");
                call("OnContinue", null);
                peer.Expect("Initconnector");
                signedOn();
                call("OnStop", null);
                peer.Expect("Removealllines");
                peer.Expect("Connectorquit");
            }
        }

        /// <summary>
        /// Ringing on a number listed as UCCX makes the connector send
        /// incalluseractivedirectoryname, ask the UCCX server for the agent, and report Incall with
        /// the callingNumber taken from the agent's XML instead of the number that rang. The
        /// request path names the agent, and the Authorization header carries basic credentials of
        /// user and password.
        /// </summary>
        [Fact]
        public void UccxCallIsReportedWithTheCallerNumberTheUccxServerHolds()
        {
            using (var uccx = new HttpListener())
            {
                uccx.Prefixes.Add("http://127.0.0.1:" + Connector.UccxPort + "/");
                uccx.Start();
                // This task serves exactly one request, then returns the request path and its
                // Authorization header for the assertion below.
                Task<string> request = Task.Run(() =>
                {
                    HttpListenerContext context = uccx.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes("<agent><dialog><callingNumber>+4930123456</callingNumber></dialog></agent>");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                    return context.Request.Url.AbsolutePath + " " + context.Request.Headers["Authorization"];
                });
                WithConnector((peer, sdk) =>
                {
                    string id = Ring("ring 201 +4930900");
                    Assert.Equal(id, (string)peer.Expect("incalluseractivedirectoryname").Element("callIdentity"));
                    Assert.Equal("+4930123456", (string)peer.Expect("Incall").Element("callerNumber"));
                    // Waits up to five seconds for the single request to reach the listener before
                    // its result is read.
                    Assert.True(request.Wait(5000), "no request at the UCCX server");
                    Assert.Equal("/agent/jdoe Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("uccxadmin:uccxsecret")), request.Result);
                });
            }
        }
    }
}
