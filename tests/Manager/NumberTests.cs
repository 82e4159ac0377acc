/*
 * Tests how numbers are brought into one international form: in the index built from contact data,
 * in incoming call numbers, and in lists of numbers excluded from protocol.
 */
using System;
using System.Linq;
using CrmTapiManager;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Tooling.Connector;
using Xunit;

namespace CRMTapiInterface.Tests.Manager
{
    public class NumberTests
    {
        [Fact]
        public void IndexTakesNumbersWithoutPlusInTheStandardRecordsForm()
        {
            string file = ManagerStartTests.CopyOrganisation();
            TapiClientManager daten = ManagerStartTests.Start(file);
            // what the configurator sets on the standard record
            var crm = new CrmServiceClient(ManagerStartTests.ConnectionString(file));
            // Picks the interface record with config type 1, which the index test treats as the
            // standard record.
            Guid standard = crm.RetrieveMultiple(new Microsoft.Xrm.Sdk.Query.FetchExpression(
                "<fetch><entity name='donau_tapiinterface'><filter><condition attribute='donau_configtype' operator='eq' value='1' /></filter></entity></fetch>")).Entities[0].Id;
            crm.Update(new Entity("donau_tapiinterface", standard)
            {
                ["donau_countrycode"] = 49, ["donau_areacode"] = "30", ["donau_internationalprefix"] = "0", ["donau_nationalprefix"] = "0",
            });
            // The interface settings are reloaded after the update and before FetchEntities, so
            // the index is built with the new country and area codes.
            daten.FetchTapiInterface(true, Guid.Empty, false, out _, out _, out _, out _);
            daten.FetchEntities(out bool fetchError, false, "release", 1033);

            var index = ManagerStartTests.Index(daten);
            Assert.False(fetchError);
            Assert.Equal(1, index["49891234568"].Single().Typecode);   // 089 1234568
            Assert.Equal(1, index["49407654321"].Single().Typecode);   // 0049 40 7654321
            Assert.Equal(2, index["49407654322"].Single().Typecode);   // 040 7654322
        }

        /// <summary>
        /// With country 49, area 30 and base number 5550, "102" has no more digits than
        /// maxleninternnumber and is expected to become 49 30 5550 102. "+49…" only loses its plus
        /// sign.
        /// </summary>
        [Theory]
        [InlineData("+49891234567", "49891234567")]
        [InlineData("00043158812", "43158812")]
        [InlineData("00891234568", "49891234568")]
        [InlineData("05550102", "49305550102")]
        [InlineData("102", "49305550102")]
        public void IncomingNumbersTakeTheInternationalForm(string incoming, string expected)
        {
            var daten = new TapiClientManager(new object());
            var line = new Telefondaten
            {
                prefixInternational = "0", prefixNational = "0", prefixland = "49", ortskennzahl = "30", rufnummer = "5550",
                richtungskennzahl = "0", maxleninternnumber = 3,
            };
            Assert.Equal(expected, daten.ConvertIncallNumber(incoming, line, false, out _));
        }

        [Fact]
        public void NoProtocolMatchesListedNumbersAndOpenRanges()
        {
            var daten = new TapiClientManager(new object());
            // Entries are split at commas and spaces around them are ignored. A dash marks a
            // range.
            const string list = "101, 4930555000-4930555099 ,0891234568";
            Assert.True(daten.GetNoProtocol(list, "101", "Line 201"));
            Assert.True(daten.GetNoProtocol(list, "0891234568", "Line 201"));
            Assert.True(daten.GetNoProtocol(list, "4930555050", "Line 201"));
            // The upper end of a range is expected not to match: 4930555099 is false while
            // 4930555050 is true.
            Assert.False(daten.GetNoProtocol(list, "4930555099", "Line 201"));
            Assert.False(daten.GetNoProtocol(list, "102", "Line 201"));
            // An empty list never matches, even for a number that is listed elsewhere.
            Assert.False(daten.GetNoProtocol(string.Empty, "101", "Line 201"));
        }
    }
}
