/*
 * Checks that starting the manager against a copy of the shipped organisation file writes the
 * missing configuration records, runs as a demo licence and builds the phone number index.
 * CopyOrganisation gives each test its own file. Start points the manager at that copy through the
 * connection string, so the test can read back what the manager wrote by reloading the XML. Index
 * reads the private number index by reflection. FetchEntities has to run after Start before the
 * index is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using CrmTapiManager;
using Xunit;

namespace CRMTapiInterface.Tests.Manager
{
    public class ManagerStartTests
    {
        /// <summary>A copy of the shipped organisation file in a fresh folder.</summary>
        internal static string CopyOrganisation()
        {
            string dir = AppContext.BaseDirectory;
            // Walks up from the build output until a folder holding stubs/organisation.xml is
            // found; if none exists, GetDirectoryName finally yields null and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "stubs", "organisation.xml")))
                dir = Path.GetDirectoryName(dir);
            // The "N" Guid format gives 32 hex digits without hyphens, so every call gets a new
            // folder and tests never share or overwrite one file.
            string target = Path.Combine(Path.GetTempPath(), "manager-test-" + Guid.NewGuid().ToString("N"), "organisation.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(Path.Combine(dir, "stubs", "organisation.xml"), target);
            return target;
        }

        internal static TapiClientManager Start(string file)
        {
            var daten = new TapiClientManager(new object());
            daten.TapiClientManager_Start(new ConfigParams
            {
                UserPort = 4511,
                WebSocketPort = 4541,
                ManagerHostName = "127.0.0.1",
                CrmType = "ConnectionString",
                ConnectionString = ConnectionString(file),
            });
            return daten;
        }

        /// <summary>
        /// OrganizationFile names the copied XML file, which the test reloads to see the records
        /// the manager wrote.
        /// </summary>
        internal static string ConnectionString(string file)
            => "AuthType=OAuth;Url=http://127.0.0.1/torvarixdemo;Username=anna@torvarix.local;OrganizationFile=" + file;

        /// <summary>
        /// GetField returns null if the field is renamed, and GetValue then throws, so the test
        /// fails loudly instead of passing silently.
        /// </summary>
        internal static SortedList<string, List<TapiClientManager.TelephonNumberItems>> Index(TapiClientManager daten)
            => (SortedList<string, List<TapiClientManager.TelephonNumberItems>>)typeof(TapiClientManager)
                .GetField("_sortedListInternTelephonNumbers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(daten);

        [Fact]
        public void StartCreatesConfigurationRecordsBuildsIndexAndRunsAsDemo()
        {
            string file = CopyOrganisation();
            // Reloads the file on every call, so each query sees what was written since the
            // previous one.
            Func<string, IEnumerable<XElement>> records = name => XElement.Load(file).Elements("entity")
                .Single(e => (string)e.Attribute("name") == name).Elements("record");
            // The shipped names are captured before Start so the later difference shows only what
            // Start added.
            List<string> shipped = records("donau_configuration").Select(r => (string)r.Element("donau_name")).ToList();
            TapiClientManager daten = Start(file);
            daten.FetchEntities(out bool fetchError, false, "release", 1033);

            // Except also collapses duplicates, and OrderBy makes the order fixed, so exactly
            // these three new names must appear.
            Assert.Equal(new[] { "LicenceKey", "OutcallPhoneFields", "PhonecallTime" },
                records("donau_configuration").Select(r => (string)r.Element("donau_name")).Except(shipped).OrderBy(n => n));
            // The count check catches a name written twice, which the distinct result of Except
            // above would hide.
            Assert.Equal(shipped.Count + 3, records("donau_configuration").Count());
            // Four interface records are expected, two of them with config type 4.
            Assert.Equal(new[] { "1", "2", "4", "4" }, records("donau_tapiinterface").Select(r => (string)r.Element("donau_configtype")).OrderBy(n => n));
            Assert.Equal("4511", (string)records("donau_tapiinterface").Single(r => (string)r.Element("donau_configtype") == "1").Element("donau_inport"));

            Assert.Equal(TapiClientManager.LizenzType.Demoversion, daten.LizenzArt);
            Assert.Equal(2, daten.LizenzDaten.Tapilines);

            Assert.False(fetchError);
            var index = Index(daten);
            // Index keys are digits with no plus sign, and each of these numbers maps to exactly
            // one entry.
            Assert.Equal(1, index["49891234567"].Single().Typecode);
            Assert.Equal(2, index["491712233445"].Single().Typecode);
            Assert.Equal(4, index["4315881234"].Single().Typecode);
            // the inactive account is left out
            Assert.False(index.ContainsKey("49221998877"));
        }
    }
}
