/*
 * Reads the CRM organisation's name and id and checks TAPI line licensing against the number of
 * lines actually assigned, all through FetchXml queries on the shared organizationService.
 * FetchOrganisation returns its results through out parameters. CheckNecessaryLicences combines
 * the licensed maximum from LizenzDaten with the count from GetNecessaryLicences, logs the
 * outcome, sets BackToDemo when too few licences exist, and then calls SetNextLicense. Every
 * method logs exceptions through WriteLog and does not rethrow them, so callers only see default
 * values.
 */
using Torvarix.SysTools;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Diagnostics;
using System.Text;

namespace CrmTapiManager
{
    public partial class TapiClientManager
    {
        #region Common Code

        /// <summary>
        ///     Fetches the organisation.
        /// </summary>
        /// <param name="name">The name. is an output parameter</param>
        public void FetchOrganisation(out Guid id, out string name)
        {
            // The out parameters get defaults first, so a failed query or missing attribute still
            // leaves the caller with Guid.Empty and an empty name.
            id = Guid.Empty;
            name = String.Empty;

            // FetchXml to retrieve the current OrganizationId of the Crm and the name of the organisation
            string fetch = "<fetch mapping='logical' version='1.0' >" +
      "<entity name='organization'>" +
          "<attribute name='name' />" +
          "<attribute name='organizationid' />" +
      "</entity>" +
    "</fetch>";

            // If the query throws, this stays null, and the second block skips parsing and just
            // logs an empty message.
            EntityCollection resultEntityCollection = null;

            // trying to get a result for the FetchXml from the Crm
            try
            {
                QueryBase query = new FetchExpression(fetch);
                resultEntityCollection = organizationService.RetrieveMultiple(query);
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "FetchOrganisation - Exception" + Environment.NewLine +
                       ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }

            // trying to retrieve the name and the OrganizationId from the resultEntityCollection
            try
            {
                StringBuilder sb = new StringBuilder();
                // Only a result of exactly one organization row is read; zero or several rows
                // leave both defaults in place.
                if (resultEntityCollection != null && resultEntityCollection.Entities.Count == 1)
                {
                    Entity organisation = resultEntityCollection.Entities[0];

                    if (organisation.Attributes.Contains("name"))
                    {
                        name = organisation.Attributes["name"].ToString();
                        sb.AppendLine("FetchOrganisation - Name: " + name);
                    }
                    if (organisation.Attributes.Contains("organizationid"))
                    {
                        // The id is rebuilt from the attribute's string form; if that text is not
                        // a valid Guid, the FormatException is caught below, and the name may
                        // already have been set.
                        id = new Guid(organisation.Attributes["organizationid"].ToString());
                        sb.AppendLine("FetchOrganisation - OrganizationsId: " + id.ToString());
                    }
                }
                // This runs even when nothing was found, so an empty information entry can be
                // written.
                WriteLog(EventLogEntryType.Information, sb.ToString());
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "FetchOrganisation - resultEntityCollection - Exception" + Environment.NewLine +
                       ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Gets the necessary licences from the CRM. (all SystemUsers which have a record in the tapiinterface)
        /// </summary>
        /// <returns></returns>
        private int GetNecessaryLicences()
        {
            // Stays 0 whenever the query fails, returns no usable row or the value does not parse.
            int anzahl = 0;
            // An aggregate query counting distinct donau_tapiline values on interface records with
            // statecode 0 and a set user, inner-joined to a systemuser with isdisabled 0; for
            // example, records with lines A, A and B for enabled users give 2.
            string fetch = "<fetch aggregate='true' mapping='logical' version='1.0'>" +
      "<entity name='donau_tapiinterface'>" +
        "<attribute name='donau_tapiline' aggregate='countcolumn' distinct='true' alias='donau_tapilinecount' />" +
        "<filter type='and'>" +
          "<condition attribute='statecode' operator='eq' value='0' />" +
          "<condition attribute='donau_benutzerid' operator='not-null' />" +
        "</filter>" +
        "<link-entity name='systemuser' from='systemuserid' to='donau_benutzerid' alias='tapiuser'>" +
          "<filter type='and'>" +
            "<condition attribute='isdisabled' operator='eq' value='0' />" +
          "</filter>" +
        "</link-entity>" +
      "</entity>" +
    "</fetch>";
            try
            {
                QueryBase query = new FetchExpression(fetch);
                EntityCollection resultCollection = organizationService.RetrieveMultiple(query);
                // An aggregate fetch without grouping yields a single row, so exactly one entity
                // is expected.
                if (resultCollection != null && resultCollection.Entities.Count == 1)
                {
                    if (resultCollection.Entities[0].Attributes.Contains("donau_tapilinecount"))
                    {
                        // Aggregate results arrive wrapped in AliasedValue; the inner value is
                        // turned into text and then parsed.
                        var result = ((AliasedValue)resultCollection.Entities[0].Attributes["donau_tapilinecount"]).Value.ToString();
                        WriteLog(EventLogEntryType.Information, "GetNecessaryLicences - Anzahl: " + result, 4);

                        if (!int.TryParse(result, out anzahl))
                        {
                            anzahl = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "GetNecessaryLicences - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }

            return anzahl;
        }

        /// <summary>
        /// Checks the necessary licences. Triggers the next license and changes the infotext
        /// </summary>
        public void CheckNecessaryLicences()
        {
            WriteLog(EventLogEntryType.Information, "CheckNecessaryLicences - Lizenzen überprüfen", 4);
            try
            {
                // The licensed maximum; only this and the needed count decide the outcome, and the
                // available and licensed counts below are used only in log text.
                int max = this.LizenzDaten.Tapilines;
                int verfuegbar = GetAvailableLicenses();
                int lizensiert = GetLicensedLineCount();

                WriteLog(EventLogEntryType.Information, "CheckNecessaryLicences - verfügbare Lizenzen: " + verfuegbar.ToString(), 4);

                int benoetigt = GetNecessaryLicences();

                WriteLog(EventLogEntryType.Information, "CheckNecessaryLicences - notwendige Lizenzen: " + benoetigt.ToString(), 4);

                // With max 10 and 12 needed, freieLizenzen is -2 and the warning branch runs; with
                // 10 needed it is 0 and counts as fully licensable.
                int freieLizenzen = (max - benoetigt);
                if (freieLizenzen >= 0)
                {
                    WriteLog(EventLogEntryType.Information, "CheckNecessaryLicences - Alle zugewiesenen Tapilines können lizensiert werden - Es bleiben " + freieLizenzen.ToString() + " Lizenzen übrig - notwendige Lizenzen: " + benoetigt.ToString() + " - maximale Anzahl: " + max.ToString());
                }
                else if (freieLizenzen < 0)
                {
                    WriteLog(EventLogEntryType.Warning, "CheckNecessaryLicences - Es können nicht alle zugewiesenen Tapilines lizensiert werden" + Environment.NewLine +
                        "maximale Anzahl an Lizenzen: " + max.ToString() + " - notwendige Lizenzen: " + benoetigt.ToString() + " - verfügbare Lizenzen: " +
                        verfuegbar.ToString() + " - freie Lizenzen: " + freieLizenzen.ToString() + " - bereits lizensierte Tapilines: " + lizensiert.ToString());
                    // This is the only place in this method that changes BackToDemo, and it is
                    // only ever set to true here, never reset.
                    this.BackToDemo = true;
                }

                // Runs after either branch, but is skipped if any earlier step in the try block
                // throws.
                SetNextLicense();
            }
            catch (Exception ex)
            {
                // A failure here is logged only, so BackToDemo and the next licence stay as they
                // were before the failing step.
                WriteLog(EventLogEntryType.Error, "CheckNecessaryLicences - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }
        }

        #endregion Common Code
    }
}
