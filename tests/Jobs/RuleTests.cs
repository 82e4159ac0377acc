/*
 * Checks the manager's building blocks mostly without a network: TapiAction round-trips through
 * its two-byte length frame, FuzzySearch scripts run over a fixed two-number index, and licences
 * move when a line loses its user, which needs the full harness.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using CrmTapiManager;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace CRMTapiInterface.Tests.Jobs
{
    /// <summary>The rules the jobs rest on: framing and XML of TapiAction, fuzzy number search, licence counting.</summary>
    public class RuleTests
    {
        [Fact]
        public void TapiActionFramesItsXmlAndReadsItBack()
        {
            var sent = new TapiAction(new object())
            {
                Type = TapiActionType.outcall, CurrLinename = "Line 201", CalledNumber = "0891234567", Organisation = "torvarixdemo",
            };
            byte[] frame = sent.GetBuffer();
            // The first two bytes hold the length of the XML that follows, big-endian, as the next
            // assertion shows with 0x1234 giving 0x12, 0x34.
            Assert.Equal(frame.Length - 2, Tools.ByteToInt(frame.Take(2).ToArray()));
            Assert.Equal(new byte[] { 0x12, 0x34 }, Tools.IntToByte2(0x1234));

            // The byte constructor takes the XML alone, so the length prefix is skipped first.
            var read = new TapiAction(frame.Skip(2).ToArray(), new object());
            Assert.Equal(TapiActionType.outcall, read.Type);
            Assert.Equal(("Line 201", "0891234567", "torvarixdemo"), (read.CurrLinename, read.CalledNumber, read.Organisation));

            // Action names match their type regardless of case.
            Assert.Equal(TapiActionType.initconnector, new TapiAction("<tapiaction name=\"InitConnector\" />", new object()).Type);
            // A name without a matching action type yields unknown rather than throwing.
            Assert.Equal(TapiActionType.unknown, new TapiAction("<tapiaction name=\"Endoutcallack\" />", new object()).Type);
            var broken = new TapiAction(Encoding.UTF8.GetBytes("ping"), new object());
            // Bytes that are not XML do not throw; they give type ack and no line name.
            Assert.Equal((TapiActionType.ack, null), (broken.Type, broken.CurrLinename));
        }

        private static readonly Guid Account = Guid.NewGuid(), Contact = Guid.NewGuid();
        /// <summary>
        /// Index keys are digits only, without a plus sign; each key maps to the records that carry
        /// that number.
        /// </summary>
        private static readonly SortedList<string, List<TapiClientManager.TelephonNumberItems>> Numbers = new SortedList<string, List<TapiClientManager.TelephonNumberItems>>
        {
            ["49891234567"] = new List<TapiClientManager.TelephonNumberItems> { new TapiClientManager.TelephonNumberItems { Id = Account, Typecode = 1 } },
            ["49891234599"] = new List<TapiClientManager.TelephonNumberItems> { new TapiClientManager.TelephonNumberItems { Id = Contact, Typecode = 2 } },
        };

        /// <summary>
        /// Traces: replace(^0049,49) turns 0049891234567 into 49891234567, an exact key, 1;
        /// replace(^00,+) gives +49891234567, which no key equals, 0; dropping the last two digits
        /// of 498912345 leaves 4989123, a prefix of both keys, 2; endwith 4599 matches only
        /// 49891234599, 1.
        /// </summary>
        [Theory]
        [InlineData(@"replace(\d{2}$); search(equal); onresult(break); search(startwith)", "4989123456723", 1)]
        [InlineData(@"replace(^0049,49); search(equal)", "0049891234567", 1)]
        [InlineData(@"replace(^00,+); search(equal)", "0049891234567", 0)]
        [InlineData(@"replace(\d{2}$); search(startwith)", "498912345", 2)]
        [InlineData(@"search(endwith)", "4599", 1)]
        [InlineData(@"replace(\d{2}$); search(equal); onresult(break); search(endwith)", "234599", 1)]
        public void FuzzySearchRunsItsScriptOnTheNumber(string script, string number, int found)
        {
            // The last argument caps the number of results, as the next test shows with a cap of
            // 1.
            Assert.Equal(found, new FuzzySearch(script, "Line 201", new object()).StartFuzzySearch(Numbers, number, 5).Count);
        }

        [Fact]
        public void FuzzySearchStopsAtTheLinesMaximum()
        {
            // Both keys start with 4989, but the maximum of 1 stops the search after the first.
            Assert.Single(new FuzzySearch("search(startwith)", "Line 201", new object()).StartFuzzySearch(Numbers, "4989", 1));
        }

        [Fact]
        public void ALicenceFreedByAnUnassignedLineGoesToTheNextLine()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201"), (Manager.Ben, "Line 202"), (Manager.Carla, "Line 203")))
            {
                Assert.Equal(0, manager.Daten.GetAvailableLicenses());
                manager.Crm.Update(new Entity("donau_tapiinterface", manager.LineRecords["Line 201"]) { ["donau_benutzerid"] = null });
                // Fetching just the changed record drops the now userless line and hands its
                // licence to the unlicensed line.
                manager.Daten.FetchTapiInterface(false, manager.LineRecords["Line 201"], false, out _, out _, out _, out _);
                Assert.False(manager.Daten.TapiLines.ContainsKey("Line 201"));
                Assert.True(manager.Daten.TapiLines["Line 203"].licensed);
                // The freed licence is taken at once, so none becomes available.
                Assert.Equal(0, manager.Daten.GetAvailableLicenses());
            }
        }
    }
}
