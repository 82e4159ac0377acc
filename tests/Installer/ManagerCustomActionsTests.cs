/*
 * Tests the manager installer's custom actions against in-memory Session objects. They cover
 * encrypting secrets so that the service's Decrypt can read them back, decrypting the service
 * password and filling the certificate combo box, creating and removing event-log sources, and
 * validating the CRM connection form. Form builds sessions from "NAME=value" strings on top of a
 * default service account. CheckConnectionString writes a temporary organisation file that the
 * connection string names, so logins are checked against that file. Expected texts come in English
 * and German, and T picks one by the machine's installed UI culture.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Deployment.WindowsInstaller;
using WixCustomAction;
using Xunit;

namespace CRMTapiInterface.Tests.Installer
{
    [Collection("EventLog")]
    public class ManagerCustomActionsTests
    {
        // The actions answer in German where the installed UI language is German, else in English.
        private static string T(string english, string german) => CultureInfo.InstalledUICulture.LCID == 1031 ? german : english;

        /// <summary>
        /// Sets a non-empty service account first, so tests that don't mention it are not refused
        /// for that reason. Passing "SERVICEACCOUNT=" overrides it with an empty value.
        /// </summary>
        private static Session Form(params string[] properties)
        {
            var session = new Session();
            session["SERVICEACCOUNT"] = @"TORVARIX\svc-tapi";
            foreach (var property in properties)
                session[property.Substring(0, property.IndexOf('='))] = property.Substring(property.IndexOf('=') + 1);
            return session;
        }

        // Runs CheckServiceUrl with a connection string to a small stand-in organisation, logged in as the user given.
        private static Session CheckConnectionString(string user)
        {
            // A unique file name per call keeps concurrent or repeated runs from reading each
            // other's organisation.
            string path = Path.Combine(Path.GetTempPath(), "organisation-" + Guid.NewGuid().ToString("N") + ".xml");
            // The organisation holds one user record and the two custom entities that the action's
            // messages mention. A login succeeds for a user name matching that record's domain
            // name.
            File.WriteAllText(path,
                "<organisation name='Test' uniquename='test' id='5f0c8a3e-2b1d-4c7e-9a61-0d3f2e7b8c10' version='9.1.0.0'>" +
                "<entity name='systemuser' typecode='8' primaryid='systemuserid' primaryname='fullname'>" +
                "<attribute name='fullname' type='String' /><attribute name='domainname' type='String' />" +
                "<record id='a1e5b7c2-0d4f-4e21-8b3a-6c9d1f2e3a41'><fullname>Anna Admin</fullname><domainname>anna@test.local</domainname></record></entity>" +
                "<entity name='donau_configuration' typecode='10000' primaryid='donau_configurationid' primaryname='donau_name'>" +
                "<attribute name='donau_name' type='String' /></entity>" +
                "<entity name='donau_tapiinterface' typecode='10001' primaryid='donau_tapiinterfaceid' primaryname='donau_name'>" +
                "<attribute name='donau_name' type='String' /><attribute name='donau_configtype' type='Picklist' /></entity>" +
                "</organisation>");
            try
            {
                var session = Form("CRMTYPE=ConnectionString", "REGCRMTAPIWEBSOCKETPORT=4530",
                    "CONNECTIONSTRING=AuthType=OAuth;Url=http://127.0.0.1/test;Username=" + user + ";OrganizationFile=" + path);
                Assert.Equal(ActionResult.Success, CustomActions.CheckServiceUrl(session));
                return session;
            }
            finally
            {
                // The file is deleted even when the assertion fails. It is only needed while
                // CheckServiceUrl runs, and the session is returned for the caller to inspect.
                File.Delete(path);
            }
        }

        [Fact]
        public void CrmPwEncryptsTheSecretsTheServiceDecrypts()
        {
            var session = Form("CRMUSERNAME=anna", "CRMPASSWORD=crm-pw", "SERVICEPASSWORD=svc-pw", "CONNECTIONSTRING=AuthType=OAuth;Url=http://127.0.0.1/test");
            // The action encrypts three values: the CRM password, the connection string and the
            // service password.
            Assert.Equal(ActionResult.Success, CustomActions.CustomActionCrmPw(session));
            // The manager service reads CrmPassword and ConnectionString back with its own Decrypt.
            Assert.Equal("crm-pw", CRMTapiManagerService.CrmTapiManager.Decrypt<AesManaged>(session["CRMPASSWORD_E"], "passwort", "salt"));
            Assert.Equal("AuthType=OAuth;Url=http://127.0.0.1/test", CRMTapiManagerService.CrmTapiManager.Decrypt<AesManaged>(session["CONNECTIONSTRING_E"], "passwort", "salt"));
            Assert.Equal("svc-pw", CustomActions.Decrypt<AesManaged>(session["SERVICEPASSWORD_E"], "passwort", "salt"));

            // Without a CRM user name, the encrypted password property stays empty.
            var noUser = Form("CRMPASSWORD=crm-pw");
            CustomActions.CustomActionCrmPw(noUser);
            Assert.Equal("", noUser["CRMPASSWORD_E"]);
        }

        [Fact]
        public void ServiceDecryptPwGivesBackThePasswordAndListsTheCertificates()
        {
            // A self-signed certificate (CN=crmtapi.test) put in the machine's personal store for the test.
            var certificate = new X509Certificate2(Convert.FromBase64String(TestCertificate));
            // The store is opened read-write on the local machine, so the test needs rights to
            // change it. The finally block removes the certificate again even when an assertion
            // fails.
            var store = new X509Store(StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            try
            {
                // The input is produced with the same Encrypt, key and salt that the action's
                // decryption is expected to reverse.
                var session = Form("SERVICEPASSWORD_E=" + CustomActions.Encrypt<AesManaged>("svc-pw", "passwort", "salt"));
                Assert.Equal(ActionResult.Success, CustomActions.CustomActionServiceDecryptPw(session));
                Assert.Equal("svc-pw", session["SERVICEPASSWORD"]);

                // The action is expected to open exactly one view, a query on the ComboBox table.
                // Among its rows, the test certificate's row is found by the thumbprint in column
                // 3.
                var view = Assert.Single(session.Database.Views);
                Assert.Equal("SELECT * FROM ComboBox", view.QueryString);
                var row = Assert.Single(view.Rows, r => r.GetString(3) == certificate.Thumbprint);
                Assert.Equal("CERTIFICATE", row.GetString(1));
                // The display text starts with the thumbprint and the certificate's start date in
                // the short date format of the current culture. The assertion stops there, so
                // anything after it is not checked.
                Assert.StartsWith(certificate.Thumbprint + " (" + certificate.NotBefore.ToShortDateString(), row.GetString(4));
            }
            finally
            {
                store.Remove(certificate);
                store.Close();
            }
        }

        [Fact]
        public void InstCreatesBothManagerSourcesAndUninstRemovesThemWithTheLog()
        {
            using (new LocalEventLog())
            {
                // Mono refuses the log's size and overflow settings: each run creates one source and reports Failure.
                CustomActions.CustomActionInst(new Session());
                CustomActions.CustomActionInst(new Session());
                Assert.Equal("CRM Tapi Interface", EventLog.LogNameFromSourceName("CRM Tapi Manager", "."));
                Assert.Equal("CRM Tapi Interface", EventLog.LogNameFromSourceName("CRM Tapi Monitoring", "."));

                Assert.Equal(ActionResult.Success, CustomActions.CustomActionUninst(new Session()));
                Assert.False(EventLog.SourceExists("CRM Tapi Manager"));
                Assert.False(EventLog.SourceExists("CRM Tapi Monitoring"));
                Assert.False(EventLog.Exists("CRM Tapi Interface"));

                // an installation that created only its first source is removed too
                CustomActions.CustomActionInst(new Session());
                Assert.Equal(ActionResult.Success, CustomActions.CustomActionUninst(new Session()));
                Assert.False(EventLog.Exists("CRM Tapi Interface"));
            }
        }

        [Fact]
        public void RemoveRequirementSucceeds()
        {
            // Only the return value is checked; no session property is inspected.
            Assert.Equal(ActionResult.Success, CustomActions.RemoveRequirement(Form("REGCRMTAPIWEBSOCKETPORT=4530")));
        }

        [Fact]
        public void CheckServiceUrlAcceptsAGoodConnectionString()
        {
            var session = CheckConnectionString("anna@test.local");

            // A valid form sets URL_VALID to "1" and both icons to green. The CRM status text
            // names the request used and the WebSocket port taken from REGCRMTAPIWEBSOCKETPORT.
            Assert.Equal("1", session["URL_VALID"]);
            Assert.Equal("Icon_Green", session["CRM_SERVICE_VALID_ICO"]);
            Assert.Equal("Icon_Green", session["SERVICE_USER_VALID_ICO"]);
            Assert.Contains("(WhoAmIRequest)", session["CRM_SERVICE_VALID"]);
            Assert.Contains("4530", session["CRM_SERVICE_VALID"]);
            Assert.Contains(T("configuration entity", "Konfigurations-Entität"), session["SERVICE_USER_VALID"]);
            Assert.Contains(T("tapiinterface entity", "TapiInterface-Entität"), session["SERVICE_USER_VALID"]);
            // After a successful check, the connection string checked is recorded as the previous
            // one.
            Assert.Equal(session["CONNECTIONSTRING"], session["CONNECTIONSTRING_OLD"]);
        }

        [Fact]
        public void CheckServiceUrlShowsOnlyTheErrorForAFailedLogin()
        {
            var session = CheckConnectionString("nobody@test.local");

            // A failed login clears URL_VALID, sets both icons to red and reports the CRM error
            // text.
            Assert.Equal("", session["URL_VALID"]);
            Assert.Equal("Icon_Red", session["CRM_SERVICE_VALID_ICO"]);
            Assert.Equal("Icon_Red", session["SERVICE_USER_VALID_ICO"]);
            Assert.StartsWith("LastCrmError: ", session["CRM_SERVICE_VALID"]);
        }

        /// <summary>
        /// Each row gives the property to inspect, its English and German text, and then the form's
        /// "NAME=value" entries. The expected text only has to be contained in the property, and
        /// the English and German texts are matched exactly as written.
        /// </summary>
        [Theory]
        [InlineData("SERVICE_USER_VALID", @"{\txt_red}The service account is empty.", @"{\txt_red}Der ServiceAccount ist leer.", "SERVICEACCOUNT=")]
        [InlineData("CRM_SERVICE_VALID", "The CRM organization is not specified.", "Die CRM Organisation ist nicht angegeben.", "CRMTYPE=OnPremise", "CRMSERVERURL=http://crm.test")]
        [InlineData("CRM_SERVICE_VALID", "' crm.test' is not a valid url.", "'crm.test' ist keine gültige Url.", "CRMTYPE=IFD", "CRMSERVERURL=crm.test")]
        [InlineData("CRM_SERVICE_VALID", "' https://crm.test' requires a certificate.", "'https://crm.test' benötigt ein Zertifikat.", "CRMTYPE=IFD", "CRMSERVERURL=https://crm.test")]
        [InlineData("CRM_SERVICE_VALID", "The http protocol is only valid with the CRM Type 'OnPremise'.", "Das http-Protokoll ist nur mit dem CRM Type 'OnPremise' gültig.", "CRMTYPE=IFD", "CRMSERVERURL=http://crm.test")]
        [InlineData("SERVICE_USER_VALID", @"{\txt_red}The CRM user's password is empty.", @"{\txt_red}Das Passwort des CRM Benutzers ist leer.", "CRMTYPE=OnPremise", "REGORG=test", "CRMSERVERURL=http://crm.test", "CRMUSERNAME=anna")]
        [InlineData("CRM_SERVICE_VALID", "The connection-string is not specified.", "Der Connection-String ist nicht angegeben.", "CRMTYPE=ConnectionString")]
        public void CheckServiceUrlRefusesAnIncompleteForm(string property, string english, string german, params string[] form)
        {
            var session = Form(form);
            // Even for an incomplete form the action returns Success; the refusal shows only in
            // the properties checked below.
            Assert.Equal(ActionResult.Success, CustomActions.CheckServiceUrl(session));

            Assert.Contains(T(english, german), session[property]);
            Assert.Equal("", session["URL_VALID"]);
            Assert.Equal("Icon_Red", session["CRM_SERVICE_VALID_ICO"]);
            Assert.Equal("Icon_Red", session["SERVICE_USER_VALID_ICO"]);
        }

        private const string TestCertificate =
            "MIIDDzCCAfegAwIBAgIUU+ygBUTgT9wHGtZPvljLn9h+RIgwDQYJKoZIhvcNAQELBQAwFzEVMBMGA1UEAwwMY3JtdGFwaS50"
            + "ZXN0MB4XDTI2MTIxNDA2MjAxOFoXDTM2MTIxMTA2MjAxOFowFzEVMBMGA1UEAwwMY3JtdGFwaS50ZXN0MIIBIjANBgkqhkiG"
            + "9w0BAQEFAAOCAQ8AMIIBCgKCAQEAoqiTEJ2GCoPaGztC8tnXMmIRnzE+G7EM1WEGlRVrPFpOwV0a1CaOD5WxEqY17g12mYG0"
            + "QsD0wj1N3MNKCN4mGjUx/+8ZL/m0aKkU59naLBmGutWcqUE1alrcJys7oeV6gnRo9TFBy+sptGh3FSaBqQn/PpKahfuhptP1"
            + "riXLgUZflOxWZxEsFc1NcpsVY9ljfkZy7HdjocxKHONkpAi4VqGjrcCAY9vw8HIQmkTCT0Lc9svbFopOYr7ui20M950LW/Lv"
            + "EyBIi+qaF4i75UgxtfU55pb3cvSx3gV/jWJKzfmeeC7+ifddzgN4EdojzbezO2zm3VMj/MfpVkvMJidPwwIDAQABo1MwUTAd"
            + "BgNVHQ4EFgQUqOyMuPLZorjfeMWigHNK7z+uAe4wHwYDVR0jBBgwFoAUqOyMuPLZorjfeMWigHNK7z+uAe4wDwYDVR0TAQH/"
            + "BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOCAQEANrDFZmc2KvFfDZj8XSbjh4ETtpQu+Dvdn+7MGyLTY/txahb7Z4wDMcsnV7m7"
            + "CJ+N5ONZMIbflodHpq3cENbP8e/TV6nJKcE9fP3umtzFCRvqtOwmToN3xbhfk/wtMwhvMlTb4UhZB8CkcAW+JS/DUNftRCvb"
            + "Hs6bS+6Pt6EsgBMmMISGbKWKi0kDK/HqK2RwXoo9sUdcJDF6QfFlYFFqb52W0NT+RZMEhYwKK9k9HuVdYg1SlGO0e89RfMKU"
            + "vXFaUQTki96ytHlR1ukQez7lBT3+3zzL/ldjL2OjZNNkJUAmdPg8Ti/jwCFot0Jby4+MvX5ZFBzzqXZtmK6B2pYEfA==";
    }
}
