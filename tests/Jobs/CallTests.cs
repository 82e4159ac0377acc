/*
 * Tests the manager's handling of calls that arrive from a registered connector and reach a
 * signed-on client. The three tests cover a call with no caller number and a held call, fuzzy
 * number search through the line's settings, and the demo licence's limit of two lines. Each test
 * builds a Manager with users assigned to lines, registers a connector peer for those lines and
 * signs on client peers, using the Register and Client helpers imported from IncallTests.
 */
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;
using static CRMTapiInterface.Tests.Jobs.IncallTests;

namespace CRMTapiInterface.Tests.Jobs
{
    public class CallTests
    {
        [Fact]
        public void SuppressedNumberPopsUpAsSuchAndHoldShowsInTheLineStatus()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201")))
            using (Peer connector = Register(manager, "Line 201"))
            using (Peer client = Client(manager, Manager.Anna, "Line 201"))
            {
                // The incall carries no callerNumber, and the client is expected to receive
                // "empty" in its place.
                connector.Send("incall", ("line", "Line 201"), ("calledNumber", "201"), ("callIdentity", "c2"));
                Assert.Equal("empty", (string)client.Next("incall").Element("callerNumber"));
                connector.Send("connected", ("line", "Line 201"), ("calledNumber", "201"), ("callIdentity", "c2"));
                Assert.NotNull(client.Next("connected"));
                connector.Send("hold", ("line", "Line 201"), ("calledNumber", "201"), ("callIdentity", "c2"));
                // the client asks once the hold is stored: the manager's connection threads share the line's call list unguarded
                Manager.Until(() => manager.Daten.TapiLines["Line 201"].direction == "hold");
                // The line status in the reply is expected to be "hold", the state the wait above
                // confirmed is stored.
                client.Send("incallphonecall", ("userid", Manager.Anna), ("line", "Line 201"), ("callIdentity", "c2"));
                Assert.Equal("hold", (string)client.Next("incallphonecallack").Element("linestatus"));
                // Exactly one protocol record has a donau_connecting element, and its text must
                // contain the suppressed-number note.
                Assert.Contains("Rufnummer unterdrückt", manager.Records("donau_tapiprotocol", r => r.Element("donau_connecting") != null).Single().ToString());
            }
        }

        [Fact]
        public void AnExtensionNumberIsFoundByTheLinesFuzzySearch()
        {
            // The settings entity turns fuzzy search on with a three-step algorithm: a regex
            // replacement on the trailing two digits, an equal search, then stopping at the first
            // result.
            var settings = new Entity("donau_tapiinterface") { ["donau_fuzzysearch"] = true, ["donau_fuzzysearchalgo"] = @"replace(\d{2}$); search(equal); onresult(break)" };
            using (var manager = new Manager(settings, (Manager.Anna, "Line 201")))
            using (Peer connector = Register(manager, "Line 201"))
            using (Peer client = Client(manager, Manager.Anna, "Line 201"))
            {
                connector.Send("incall", ("line", "Line 201"), ("callerNumber", "+4989123456723"), ("calledNumber", "201"), ("callIdentity", "c3"));
                // The name is read from the first found element of the incall message, so the
                // fuzzy search must have produced at least one match.
                Assert.Equal("Müller Maschinenbau GmbH", (string)client.Next("incall").Element("founds").Element("found").Element("name"));
            }
        }

        [Fact]
        public void TheDemoLicenceServesTwoLinesAndRefusesTheThird()
        {
            // Three users on three lines, all registered by one connector. Only the second and
            // third lines get signed-on clients here.
            using (var manager = new Manager((Manager.Anna, "Line 201"), (Manager.Ben, "Line 202"), (Manager.Carla, "Line 203")))
            using (Register(manager, "Line 201", "Line 202", "Line 203"))
            using (Client(manager, Manager.Ben, "Line 202"))
            using (Peer third = Client(manager, Manager.Carla, "Line 203", "tapilineerror"))
            {
                // The third client expects a tapilineerror reply whose ackmsg reports the line as
                // not licensed.
                Assert.Contains("nicht lizensiert", (string)third.Reply.Element("ackmsg"));
                // The first line is licensed even without a client, so the licence counts the
                // first two registered lines, not the signed-on clients.
                Assert.Equal(new[] { true, true, false }, new[] { "Line 201", "Line 202", "Line 203" }.Select(l => manager.Daten.TapiLines[l].licensed));
            }
        }
    }
}
