/*
 * Creates one hundred test records in the connected organization service, as accounts, contacts or
 * leads depending on the entity label passed in. Each record gets a numbered name and three
 * randomly built German-style phone numbers. Each record is sent as its own create request, and
 * progress and errors are written to the log.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;

namespace CrmTapiManager
{
    public partial class TapiClientManager
    {
        /// <summary>
        /// The entity label selects the record type in the switch below, and name is the prefix of
        /// every record's numbered name.
        /// </summary>
        public void AddTestdaten(string entity, string name)
        {
            try
            {
                // Created once before the loop and reused for every number drawn in all
                // iterations.
                Random rnd = new Random();

                for (int index = 0; index < 100; index++)
                {
                    // D4 pads the index to four digits, so name "Test" with index 7 gives
                    // "Test0007".
                    string strEntityname = name + index.ToString("D4");

                    StringBuilder biztel = new StringBuilder("+49 (");
                    StringBuilder bizfax = new StringBuilder("+49 (");
                    StringBuilder bizmobil = new StringBuilder("+49 (");

                    // Next(10, 99999) returns 10 to 99998 because the upper bound is exclusive,
                    // and the two draws form the parenthesised part and the rest, e.g. "+49 (4711)
                    // 12345".
                    biztel.Append(rnd.Next(10, 99999).ToString(CultureInfo.InvariantCulture));
                    biztel.Append(") ");
                    biztel.Append(rnd.Next(10, 99999).ToString(CultureInfo.InvariantCulture));

                    bizfax.Append(rnd.Next(10, 99999).ToString(CultureInfo.InvariantCulture));
                    bizfax.Append(") ");
                    bizfax.Append(rnd.Next(10, 99999).ToString(CultureInfo.InvariantCulture));

                    bizmobil.Append(rnd.Next(10, 99999).ToString(CultureInfo.InvariantCulture));
                    bizmobil.Append(") ");
                    bizmobil.Append(rnd.Next(10, 99999).ToString(CultureInfo.InvariantCulture));

                    Entity ent = null;
                    // Each label writes the same three numbers into that table's own phone
                    // columns, and contacts and leads also get a fixed first name.
                    switch (entity)
                    {
                        case "Firma":
                            ent = new Entity("account");
                            ent["name"] = strEntityname;
                            ent["telephone1"] = biztel.ToString();
                            ent["telephone2"] = bizfax.ToString();
                            ent["address1_telephone1"] = bizmobil.ToString();
                            break;
                        case "Kontakt":
                            ent = new Entity("contact");
                            ent["firstname"] = "Erwin";
                            ent["lastname"] = strEntityname;
                            ent["telephone1"] = biztel.ToString();
                            ent["telephone2"] = bizfax.ToString();
                            ent["mobilephone"] = bizmobil.ToString();
                            break;
                        case "Lead":
                            ent = new Entity("lead");
                            ent["firstname"] = "Lutz";
                            ent["lastname"] = strEntityname;
                            ent["telephone1"] = biztel.ToString();
                            ent["telephone2"] = bizfax.ToString();
                            ent["telephone3"] = bizmobil.ToString();
                            ent["subject"] = "Testlead_" + index.ToString("D4");
                            ent["companyname"] = "Testfirma_" + index.ToString("D4");
                            break;
                    }

                    CreateRequest createRequest = new CreateRequest
                    {
                        Target = ent
                    };
                    // A failing create jumps to the catch block and ends the loop, and records
                    // created before it stay in place.
                    organizationService.Execute(createRequest);

                    // With indices 0 to 99, this matches only index 0, so one progress entry is
                    // written per call.
                    if (index % 100 == 0)
                    {
                        WriteLogEventTrigger(entity + " - " + index + " angelegt", null, "testdaten");
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the caller sees the failure only in
                // the log.
                WriteLog(EventLogEntryType.Error, "AddTestdaten - " + entity + " - Name: " + name + Environment.NewLine +
                            ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name +
                            Environment.NewLine);
            }
        }
    }
}
