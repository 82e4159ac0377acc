/*
 * Drives the manager's user-facing jobs through Peer connections: a user change reloading lines, a
 * quick user change to a shared pool line, an inverse search, and the connector asking for the
 * Active Directory name of a line's user. Each test builds its own Manager on its own organisation
 * copy. Register and Client come from IncallTests and leave the peers connected and acknowledged
 * before each test's own messages.
 */
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;
using static CRMTapiInterface.Tests.Jobs.IncallTests;

namespace CRMTapiInterface.Tests.Jobs
{
    public class FeatureTests
    {
        [Fact]
        public void UserChangeLoadsALineAssignedMeanwhile()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201")))
            using (Peer tool = manager.Connect())
            {
                // Ben's line is created after the manager loaded its lines, so only the userchange
                // command below makes the manager pick it up.
                manager.AddLine(Manager.Ben, "Line 202");
                tool.Send("userchange", ("command", "userchangeall"));
                Assert.NotNull(tool.Next("userchangeack"));
                // Single throws unless exactly one client sits on the new line.
                Assert.Equal(Manager.Ben, manager.Daten.TapiLines["Line 202"].Clients.Single().UserID);
            }
        }

        [Fact]
        public void QuickUserChangeOffersASharedLineAndMovesTheUserOnIt()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201")))
            using (Register(manager, "Line 201", "Line 204"))
            using (Peer client = Client(manager, Manager.Anna, "Line 201"))
            {
                // the connector's line 204 has a record made by the manager; the administrator shares it with Anna
                System.Guid pool = System.Guid.Parse((string)manager.Records("donau_tapiinterface").Single(r => (string)r.Element("donau_tapiline") == "Line 204").Attribute("id"));
                manager.Crm.Create(new Entity("principalobjectaccess")
                {
                    ["objectid"] = new EntityReference("donau_tapiinterface", pool),
                    ["principalid"] = new EntityReference("systemuser", Manager.Anna), ["accessrightsmask"] = 3,
                });
                client.Send("quickuserchangeinit", ("userid", Manager.Anna), ("organisation", "torvarixdemo"));
                // Single asserts that the offer holds exactly one line: the shared one, not the
                // line Anna already has.
                Assert.Equal("Line 204", (string)client.Next("quickuserchangeinitack").Descendants("tapiline").Single());
                // The dataset ids are the record ids of the old and new line, so the manager can
                // move the user lookup from one record to the other.
                client.Send("quickuserchange", ("userid", Manager.Anna), ("line", "Line 201"), ("newLine", "Line 204"),
                    ("currDatasetid", manager.LineRecords["Line 201"]), ("newDatasetid", pool));
                Assert.NotNull(client.Next("quickuserchangeack"));
                Assert.Equal(Manager.Anna, manager.Daten.TapiLines["Line 204"].Clients.Single().UserID);
                // The organisation file stores a lookup as the user's Guid string.
                Assert.Equal(Manager.Anna.ToString(), (string)manager.Records("donau_tapiinterface").Single(r => (string)r.Element("donau_tapiline") == "Line 204").Element("donau_benutzerid"));
                // A null element means the user lookup was removed from the old line's record, not
                // just set empty.
                Assert.Null(manager.Records("donau_tapiinterface").Single(r => (string)r.Element("donau_tapiline") == "Line 201").Element("donau_benutzerid"));
            }
        }

        [Fact]
        public void InverseSearchAnswersWithTheFoundRecords()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201")))
            using (Register(manager, "Line 201"))
            using (Peer tool = manager.Connect())
            {
                // The caller number is searched in the manager's phone index, and the first found
                // record is the account, not a contact.
                tool.Send("inverssearch", ("userid", Manager.Anna), ("line", "Line 201"), ("callerNumber", "+49891234567"));
                Assert.Equal("Müller Maschinenbau GmbH", (string)tool.Next("inverssearch").Element("founds").Element("found").Element("name"));
            }
        }

        [Fact]
        public void TheConnectorLearnsTheActiveDirectoryNameOfTheLinesUser()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201")))
            using (Peer connector = Register(manager, "Line 201"))
            {
                // The call identity here is not one the connector reported before; the answer is
                // looked up by the line's user alone.
                connector.Send("incalluseractivedirectoryname", ("line", "Line 201"), ("callIdentity", "c4"));
                Assert.Equal("anna", (string)connector.Next("incalluseractivedirectorynameack").Element("activedirectoryname"));
            }
        }
    }
}
