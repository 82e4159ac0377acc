// Tests of the configurator plug-in (Torvarix.Crm.TapiInterface.Configurator): each command group through the plug-in step as its example host
// (stubs/PluginHost) joins it, on a copy of the shipped organisation; and the rules beneath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Torvarix.Crm.TapiInterface.Configurator;
using Xunit;

namespace Tests.Configurator
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own copy of the shipped
    /// organisation from the field initialiser, and Dispose deletes it afterwards. Changes that one
    /// test makes to configuration records, forms, web resources or assemblies therefore never
    /// reach another test.
    /// </summary>
    public class ConfiguratorTests : IDisposable
    {
        /// <summary>
        /// CopyOrganisation returns the path of the organisation file inside a freshly copied
        /// directory; Send and Client both point at this path.
        /// </summary>
        private readonly string _file = CRMTapiInterface.Tests.Manager.ManagerStartTests.CopyOrganisation();

        /// <summary>
        /// Deletes the directory that holds the copied file, recursively, so every file of the copy
        /// goes with it.
        /// </summary>
        public void Dispose() => Directory.Delete(Path.GetDirectoryName(_file), true);

        /// <summary>
        /// Passes the XML request through the same plug-in entry that the example host uses, with
        /// both trailing arguments null, and returns the answer text that the tests compare
        /// against.
        /// </summary>
        private string Send(string request) => PluginHost.Program.Run(_file, request, null, null);

        /// <summary>
        /// Opens a new connection on the copied organisation file for each call, so reads see what
        /// Send has just written there.
        /// </summary>
        private CrmServiceClient Client() => new CrmServiceClient("AuthType=OAuth;OrganizationFile=" + _file);

        /// <summary>
        /// Fetches every record of the entity with all of its attributes; the entity name is placed
        /// into the fetch XML as it stands.
        /// </summary>
        private List<Entity> Records(string entity)
            => Client().RetrieveMultiple(new FetchExpression("<fetch><entity name='" + entity + "'><all-attributes /></entity></fetch>")).Entities.ToList();

        /// <summary>
        /// Reads donau_value_str of the one configuration record with this name. Single throws when
        /// the record is missing or duplicated, and that fails the test.
        /// </summary>
        private string Config(string name)
            => Records("donau_configuration").Single(c => c.GetAttributeValue<string>("donau_name") == name).GetAttributeValue<string>("donau_value_str");

        /// <summary>
        /// Returns the formxml of the one systemform whose objecttypecode is the entity's logical
        /// name; it throws if the entity has no such form or has several.
        /// </summary>
        private string Form(string entity)
            => Records("systemform").Single(f => f.GetAttributeValue<string>("objecttypecode") == entity).GetAttributeValue<string>("formxml");

        /// <summary>
        /// Looks the entity up in the GETENTITYLIST answer and returns its metaDataId, the key by
        /// which the UPDATETAPIENTITIES requests name an entity.
        /// </summary>
        private string MetaId(string entity)
            => (string)XElement.Parse(Send("<x method='GETENTITYLIST' />")).Elements().Single(e => (string)e.Attribute("logicalName") == entity).Attribute("metaDataId");

        /// <summary>
        /// The order of steps matters here. A fresh copy has no key, so GETLICENCEINFO reports it
        /// missing. An import that is not valid still stores the key in LicenceKey, and from then
        /// on the error becomes invalid instead of missing.
        /// </summary>
        [Fact]
        public void Licence_ImportStoresTheKeyAndEveryKeyIsRefused()
        {
            Assert.Equal("<error>LicenceKeyMissing</error>", Send("<x method='GETLICENCEINFO' />"));
            // The key travels XML-escaped inside licencekey, so the value stored in the
            // configuration is the unescaped text "<TapiInterface />".
            Assert.Equal("<error>LicenceKeyInvalid</error>", Send("<x method='IMPORTLICENCE'><licencekey>&lt;TapiInterface /&gt;</licencekey></x>"));
            Assert.Equal("<TapiInterface />", Config("LicenceKey"));
            Assert.Equal("<error>LicenceKeyInvalid</error>", Send("<x method='GETLICENCEINFO' />"));

            // The licence request comes back as an XML document with root TapiInterface, carrying
            // the organisation name, the interface version and the tapilines count.
            XElement request = XElement.Parse(Send("<x method='CREATELICENCEREQEUEST' />"));
            Assert.Equal("TapiInterface", request.Name.LocalName);
            Assert.Equal("Torvarix Demo", (string)request.Element("orgname"));
            Assert.Equal("8.1.0", (string)request.Element("version"));
            Assert.Equal("20", (string)request.Element("tapilines"));
        }

        /// <summary>
        /// Status methods answer plain text. A request without a method attribute, or with a method
        /// name that is not known, gets an empty string back rather than an error element.
        /// </summary>
        [Fact]
        public void Status_AndEmptyOrUnknownMethodsAnswerEmpty()
        {
            Assert.Equal("Successful", Send("<x method='test' />"));
            Assert.Equal("8.1.0", Send("<x method='GETVERSION' />"));
            Assert.Equal("9.1.0", Send("<x method='GETCRMVERSION' />"));
            Assert.Equal("2", Send("<x method='GETTAPILINECOUNT' />"));
            Assert.Equal(string.Empty, Send("<x />"));
            Assert.Equal(string.Empty, Send("<x method='NOSUCHMETHOD' />"));
        }

        /// <summary>
        /// GETENTITYLIST lists account but leaves out activitypointer and systemform.
        /// GETPHONEATTRIBUTES offers the phone call's time and duration fields but not createdon or
        /// subject. GETTAPIENTITIES with includeAttributes gives exactly one entity, contact, with
        /// its attributes nested inside.
        /// </summary>
        [Fact]
        public void MetadataLists_CustomizableEntitiesPhoneAttributesAndTapiEntities()
        {
            List<string> entities = XElement.Parse(Send("<x method='GETENTITYLIST' />")).Elements().Select(e => (string)e.Attribute("logicalName")).ToList();
            Assert.Contains("account", entities);
            Assert.DoesNotContain("activitypointer", entities);
            Assert.DoesNotContain("systemform", entities);

            // Descendants is used here because each attribute element sits inside its entity
            // element.
            List<string> attributes = XElement.Parse(Send("<x method='GETPHONEATTRIBUTES' />")).Descendants("attribute").Select(a => (string)a.Attribute("logicalName")).ToList();
            Assert.Contains("actualstart", attributes);
            Assert.Contains("actualdurationminutes", attributes);
            Assert.DoesNotContain("createdon", attributes);
            Assert.DoesNotContain("subject", attributes);

            XElement tapiEntity = XElement.Parse(Send("<x method='GETTAPIENTITIES'><includeAttributes>true</includeAttributes></x>")).Elements().Single();
            Assert.Equal("contact", (string)tapiEntity.Attribute("logicalName"));
            Assert.Contains(tapiEntity.Descendants("attribute"), a => (string)a.Attribute("logicalName") == "mobilephone");
        }

        /// <summary>
        /// The stored text holds one "key:field" line for each field that is set, joined by "\n". A
        /// duration that is only a space counts as unset, so its line is left out of the text, and
        /// GETPHONETIMEFIELDS echoes only start and end.
        /// </summary>
        [Fact]
        public void PhoneTimeFields_ConfigTextLeavesOutABlankDuration()
        {
            Send("<x method='SETPHONETIMEFIELDS'><phoneTimeFields><start>actualstart</start><end>actualend</end><duration> </duration></phoneTimeFields></x>");
            Assert.Equal("phonecallstart:actualstart\nphonecallend:actualend", Config("PhonecallTime"));
            Assert.Equal("<phoneTimeFields><start>actualstart</start><end>actualend</end></phoneTimeFields>", Send("<x method='GETPHONETIMEFIELDS' />"));
        }

        [Fact]
        public void PhoneFields_ConfigTextPerDirection()
        {
            // With direction Out, UPDATETAPIATTRIBUTES answers with the text it stores in
            // OutcallPhoneFields. That text has one line per entity in request order, written as
            // "entity:attr1,attr2", with the lines joined by "\n".
            Assert.Equal("account:telephone1,telephone2\ncontact:mobilephone", Send("<x method='UPDATETAPIATTRIBUTES'><direction>Out</direction><entitylist>"
                + "<entity logicalName='account'><attribute logicalName='telephone1' /><attribute logicalName='telephone2' /></entity>"
                + "<entity logicalName='contact'><attribute logicalName='mobilephone' /></entity></entitylist></x>"));
            Assert.Equal("account:telephone1,telephone2\ncontact:mobilephone", Config("OutcallPhoneFields"));
            // The shipped "account: telephone1,telephone2" of the incoming direction is read with the value trimmed.
            XElement incoming = XElement.Parse(Send("<x method='GETTAPIATTRIBUTES'><direction>In</direction></x>"));
            // The attributes come back in the order they have in the stored text.
            Assert.Equal(new[] { "telephone1", "telephone2" }, incoming.Elements().First(e => (string)e.Attribute("logicalName") == "account").Descendants("attribute").Select(a => (string)a.Attribute("logicalName")));
        }

        /// <summary>
        /// PREPARE answers with a base64-encoded zip solution. In its customizations.xml ribbon,
        /// the InCall button and its command carry applicationribbon ids, and neither the
        /// BasicHomeTab ids nor TapiIncallCommand appear. FINISH then adds the form scripts and
        /// answers with the entities to publish.
        /// </summary>
        [Fact]
        public void EnableTapi_PrepareRewritesCustomizationsFinishMovesScriptsPublish()
        {
            string account = MetaId("account");
            // Decoding the base64 answer gives the zip bytes, which SharpZipLib reads from memory.
            byte[] zip = Convert.FromBase64String(Send("<x method='UPDATETAPIENTITIESPREPARE'><entitylist><entity metaDataId='" + account + "' /></entitylist></x>"));
            using (var file = new ZipFile(new MemoryStream(zip)))
            {
                Assert.NotNull(file.GetEntry("solution.xml"));
                XElement ribbon = XElement.Load(file.GetInputStream(file.GetEntry("customizations.xml"))).Element("RibbonDiffXml");
                List<string> ids = ribbon.Descendants().Select(e => (string)e.Attribute("Id")).Where(id => id != null).ToList();
                Assert.Contains("donau_tapi.applicationribbon.Button.InCall.CustomAction", ids);
                Assert.Contains("donau_tapi.applicationribbon.Button.InCall.Command", ids);
                Assert.DoesNotContain("donau_tapi.BasicHomeTab.Button.InCall.CustomAction", ids);
                Assert.DoesNotContain("TapiIncallCommand", ids);
            }

            // systemuser has no main form here; that must not keep the account form from its scripts.
            Assert.Equal("<importexportxml><entities><entity>contact</entity><entity>systemuser</entity><entity>account</entity><entity>phonecall</entity><entity>activitypointer</entity></entities></importexportxml>",
                Send("<x method='UPDATETAPIENTITIESFINISH'><entitylist><entity metaDataId='" + MetaId("systemuser") + "' /><entity metaDataId='" + account + "' /></entitylist></x>"));
            // After FINISH, the account form carries the onload handler and the phonecall form
            // carries the phonecall library. Contact, left out of the request, gets no form script
            // and drops out of IncallPhoneFields, although it still appears in the publish list.
            Assert.Contains("account.Handler.donau_tapi_form_onload", Form("account"));
            Assert.Contains("phonecall.Library.donau_tapi_phonecallform", Form("phonecall"));
            Assert.DoesNotContain("donau_/tapi/Form.js", Form("contact"));
            Assert.DoesNotContain("contact", Config("IncallPhoneFields"));
            // The publish request answers with an empty string.
            Assert.Equal(string.Empty, Send("<x method='PUPBLISHTAPIENTITIES' />"));
            // Only account remains as a TAPI entity. Systemuser is not listed even though FINISH
            // was sent its metaDataId.
            Assert.Equal(new[] { account }, XElement.Parse(Send("<x method='GETTAPIENTITIES' />")).Elements().Select(e => (string)e.Attribute("metaDataId")));
        }

        /// <summary>
        /// CHECK answers TRUE. The first ADD comes before any outgoing phone field is set and
        /// answers empty. Once telephone1 is set as an outgoing field, ADD answers with the
        /// entities to publish, swaps that field's classid on the account form and adds the control
        /// to the protocol form. DELETE puts the former classid back and removes every
        /// controlDescription.
        /// </summary>
        [Fact]
        public void CustomControl_AddSwapsTheClassIdAndDeleteRestoresIt()
        {
            Assert.Equal("TRUE", Send("<x method='CHECKTAPICUSTOMCONTROL' />"));
            Assert.Equal(string.Empty, Send("<x method='ADDTAPICUSTOMCONTROL' />"));
            Send("<x method='UPDATETAPIATTRIBUTES'><direction>Out</direction><entitylist><entity logicalName='account'><attribute logicalName='telephone1' /></entity></entitylist></x>");

            Assert.Equal("<importexportxml><entities><entity>account</entity><entity>phonecall</entity><entity>donau_tapiprotocol</entity></entities></importexportxml>", Send("<x method='ADDTAPICUSTOMCONTROL' />"));
            // Telephone1 is the outgoing field set just above, so its control is the one whose
            // classid changes.
            XElement telephone = XElement.Parse(Form("account")).Descendants("control").Single(c => (string)c.Attribute("id") == "telephone1");
            Assert.Equal("{F9A8A302-114E-466A-B582-6771B2AE0D92}", (string)telephone.Attribute("classid"));
            Assert.Contains("TorvarixAG.Controls.TapiControl", Form("donau_tapiprotocol"));

            Send("<x method='DELETETAPICUSTOMCONTROL' />");
            telephone = XElement.Parse(Form("account")).Descendants("control").Single(c => (string)c.Attribute("id") == "telephone1");
            Assert.Equal("{4273EDBD-AC1D-40d3-9FB2-095C621B552D}", (string)telephone.Attribute("classid"));
            Assert.Empty(XElement.Parse(Form("account")).Descendants("controlDescription"));
        }

        /// <summary>
        /// GETCLIENTFEATURE answers "False" or "True". A second ADD answers that no update is
        /// required, and REMOVE leaves clientfeatureset null on the single organisation record.
        /// </summary>
        [Fact]
        public void ClientFeature_AddAndRemove()
        {
            Assert.Equal("False", Send("<x method='GETCLIENTFEATURE' />"));
            Assert.Equal("Update clientfeatureset success", Send("<x method='ADDCLIENTFEATURE' />"));
            Assert.Equal("True", Send("<x method='GETCLIENTFEATURE' />"));
            Assert.Equal("An update is not required", Send("<x method='ADDCLIENTFEATURE' />"));
            Assert.Equal("Update clientfeatureset success", Send("<x method='REMOVECLIENTFEATURE' />"));
            Assert.Null(Records("organization").Single().GetAttributeValue<string>("clientfeatureset"));
        }

        [Fact]
        public void Cleanup_DeletesUnusedOldWebResourcesAndOlderAssemblies()
        {
            string answer = Send("<x method='CLEANUP' />");
            Assert.Contains("installierte Version: 8.1.0", answer);
            Assert.Contains("PlugIn mit Version 7.3.0.0 wurde gelöscht", answer);
            List<string> webresources = Records("webresource").Select(w => w.GetAttributeValue<string>("name")).ToList();
            Assert.DoesNotContain("donau_tapi_tapi.js", webresources);
            Assert.Contains("donau_tapi_incall_ribbon.js", webresources);
            Assert.Contains("Diese Webresource wurde entfernt: " + System.Environment.NewLine + "donau_tapi_tapi.js", answer);
            Assert.DoesNotContain("donau_tapi_incall_ribbon.js", answer);
            Assert.Equal("8.1.0.0", Records("pluginassembly").Single().GetAttributeValue<string>("version"));
        }

        /// <summary>
        /// The first CLEANUP creates WriteConfigLog with donau_value_bit false, and no event log
        /// record is written. After the bit is set through the SDK, a TEST request writes exactly
        /// one donau_eventlog record, whose name ends in the method and whose trace contains the
        /// answer "Successful".
        /// </summary>
        [Fact]
        public void Trace_WrittenToTheCrmOnlyWhenWriteConfigLogIsSet()
        {
            // Without the switch, CLEANUP creates it switched off and nothing is written.
            Send("<x method='CLEANUP' />");
            Entity writeConfigLog = Records("donau_configuration").Single(c => c.GetAttributeValue<string>("donau_name") == "WriteConfigLog");
            Assert.False(writeConfigLog.GetAttributeValue<bool>("donau_value_bit"));
            Assert.Empty(Records("donau_eventlog"));

            // Only donau_value_bit is sent, addressed by the existing record's Id, so the other
            // fields of the record stay as CLEANUP left them.
            Client().Update(new Entity("donau_configuration", writeConfigLog.Id) { ["donau_value_bit"] = true });
            Send("<x method='TEST' />");
            Entity eventlog = Records("donau_eventlog").Single();
            Assert.Equal("EventLog - CRM TAPI Schnittstelle - Konfiguration: TEST", eventlog.GetAttributeValue<string>("donau_name"));
            Assert.Contains("Successful", eventlog.GetAttributeValue<string>("donau_trace_str"));
        }

        /// <summary>
        /// Version parts compare as numbers, so 8.10.0 comes after 8.9.3, and the inverted comparer
        /// sorts from highest to lowest. ToString(true) pads the minor and build parts to two
        /// digits, turning "8.9.3" into "8.09.03". Equality ignores a fourth part. A comparison
        /// with System.Version puts 8.1.0 below 8.1.1.
        /// </summary>
        [Fact]
        public void InterfaceVersion_OrdersNumericallyAndInvertedComparerPutsHighestFirst()
        {
            var versions = new List<InterfaceVersion> { new InterfaceVersion("8.9.3"), new InterfaceVersion("8.10.0"), new InterfaceVersion("7.12.1") };
            versions.Sort(new Tools.InvertedInterfaceVersionComparer());
            Assert.Equal(new[] { "8.10.0", "8.9.3", "7.12.1" }, versions.Select(v => v.ToString()));
            Assert.Equal("8.09.03", new InterfaceVersion("8.9.3").ToString(true));
            Assert.True(new InterfaceVersion("8.1.0.7") == new InterfaceVersion("8.1.0"));
            Assert.True(new InterfaceVersion("8.1.0").CompareTo(new Version(8, 1, 1)) < 0);
            // a version of two parts compares with build 0, and null equals null
            Assert.True(new InterfaceVersion("8.2") > new InterfaceVersion("8.1.9"));
            // Comparing a null InterfaceVersion with == gives true and throws nothing.
            InterfaceVersion none = null;
            Assert.True(none == null);
        }
    }
}
