/*
 * Tests the connector installer's custom actions: the UCCX password is encrypted into a separate
 * property and can be decrypted from that property alone, and the event-log source and log are
 * created on set-up and removed on removal. The event-log test runs inside a LocalEventLog and in
 * the non-parallel "EventLog" collection, because both tests classes change the same process-wide
 * setting.
 */
using System.Diagnostics;
using Microsoft.Deployment.WindowsInstaller;
using TapiConnectorWixCustomAction;
using Xunit;

namespace CRMTapiInterface.Tests.Installer
{
    [Collection("EventLog")]
    public class ConnectorCustomActionsTests
    {
        [Fact]
        public void UccxPasswordIsEncryptedAndComesBackDecrypted()
        {
            var setup = new Session();
            setup["UCCXUSERNAME"] = "agent";
            setup["UCCXPASSWORD"] = "S3cret!";
            Assert.Equal(ActionResult.Success, CustomActions.CustomActionEncryptUCCXPw(setup));
            Assert.NotEqual("", setup["UCCXPASSWORD_E"]);
            Assert.DoesNotContain("S3cret!", setup["UCCXPASSWORD_E"]);

            // A fresh session holding only the encrypted property shows that decryption needs
            // nothing else from set-up.
            var maintenance = new Session();
            maintenance["UCCXPASSWORD_E"] = setup["UCCXPASSWORD_E"];
            Assert.Equal(ActionResult.Success, CustomActions.CustomActionDecryptUCCXPw(maintenance));
            Assert.Equal("S3cret!", maintenance["UCCXPASSWORD"]);

            // Without a user name, the encrypt action leaves the encrypted property empty, even
            // though a password is present.
            var noUser = new Session();
            noUser["UCCXPASSWORD"] = "S3cret!";
            CustomActions.CustomActionEncryptUCCXPw(noUser);
            Assert.Equal("", noUser["UCCXPASSWORD_E"]);
        }

        [Fact]
        public void SetupCreatesTheConnectorSourceAndRemovalDeletesTheLogOnlyWithoutTheManager()
        {
            using (new LocalEventLog())
            {
                // Mono refuses the log's size and overflow settings, so set-up reports Failure after creating the source.
                CustomActions.CustomAction1(new Session());
                Assert.Equal("CRM Tapi Interface", EventLog.LogNameFromSourceName("CRM Tapi Connector", "."));

                // While the manager's source is still registered on the shared log, removing the
                // connector deletes only its own source and keeps the log.
                EventLog.CreateEventSource("CRM Tapi Manager", "CRM Tapi Interface");
                Assert.Equal(ActionResult.Success, CustomActions.CustomAction2(new Session()));
                Assert.False(EventLog.SourceExists("CRM Tapi Connector"));
                Assert.True(EventLog.Exists("CRM Tapi Interface"));

                CustomActions.CustomAction1(new Session());
                // Once the manager's source is gone, the same removal also deletes the log.
                EventLog.DeleteEventSource("CRM Tapi Manager");
                Assert.Equal(ActionResult.Success, CustomActions.CustomAction2(new Session()));
                Assert.False(EventLog.Exists("CRM Tapi Interface"));

                // the removal finds its source already gone while the manager keeps the log
                EventLog.CreateEventSource("CRM Tapi Manager", "CRM Tapi Interface");
                Assert.Equal(ActionResult.Success, CustomActions.CustomAction2(new Session()));
            }
        }
    }
}
