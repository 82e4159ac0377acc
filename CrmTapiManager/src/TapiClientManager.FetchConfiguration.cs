/*
 * Loads the runtime configuration from the CRM: a setting listing which phone fields to search per
 * entity for incoming calls, and a signed license key. It then decides whether the manager runs as
 * full version or as demo with 2 Tapilines. It first reads the phone-field text, then gets the
 * organization name and id via FetchOrganisation, reads and verifies the license key, and copies
 * its XML nodes into LizenzDaten. Those values are checked against the organization, the manager
 * version and the CRM server version. A full version needs all five checks to pass, and an expired
 * date forces demo mode, which may clear TapiLines and reload the TAPI interface. Last, the
 * phone-field text is parsed into the shared _incallphonefields table under a lock, so the fetch
 * updates LizenzArt, LizenzDaten, LizenzStatus and that table in place.
 */
using Torvarix.SysTools;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml;

namespace CrmTapiManager
{
    public partial class TapiClientManager
    {
        /// <summary>
        /// Konfiguration vom CRM abholen
        /// </summary>
        /// <param name="fetchConfigurationError">Abholung der Konfiguration vom CRM fehlgeschlagen</param>
        /// <param name="changed">für Konfigurationsentität wurden Änderungen erkannt - true: bei Fehler wird immer true zurückgeliefert</param>
        /// <param name="complete">Konfiguration vollständig lesen - inclusive Lizenzkey</param>
        /// <returns>gibt true zurück wenn keine Exception aufgetreten ist</returns>
        public bool FetchConfiguration(bool complete, out bool fetchConfigurationError, out bool changed)
        {
            // Filled through the out parameter of the signature check; it stays null when no key
            // is present or the check is never reached.
            XmlDocument lizenzKeyDoc = null;
            fetchConfigurationError = false;
            // Starts as true, so the early return for a missing service reports a change. From the
            // config read onward it mirrors the change flag that GetConfigData reports for
            // IncallPhoneFields.
            changed = true;
            // Without a service no CRM call is possible. The method leaves before touching license
            // state or the phone-field table, so both keep the values of the last successful
            // fetch.
            if (organizationService == null)
            {
                this.WriteLog(EventLogEntryType.Error, "FetchConfiguration - Es wurde kein CrmService geladen");
                fetchConfigurationError = true;
                return false;
            }

            // Felder für eingehende Anrufe - incallphonefields
            string value;
            // Declared outside the branch because the empty-setting logging at the end reads it to
            // decide whether to report an unchanged setting.
            bool configChanged;
            if (this.IsDonauConfigEntityAvailable("FetchConfiguration"))
            {
                // The raw phone-field text is read first but parsed only after the license
                // evaluation. Each non-empty line has the form "entity: field1, field2".
                value = this.GetConfigData("IncallPhoneFields", out configChanged, out var hasError);
                changed = configChanged;
                // A failed read returns before the license is evaluated, so LizenzArt, LizenzDaten
                // and _incallphonefields keep their previous values.
                if (hasError == true)
                {
                    fetchConfigurationError = true;
                    return false;
                }
                if (!string.IsNullOrEmpty(value))
                {
                    this.WriteLog(EventLogEntryType.Information, "FetchConfiguration - Felder für eingehende Anrufe" + Environment.NewLine + value + Environment.NewLine);
                }
            }
            else
            {
                // The same error result as a missing service: the error flag is set and the method
                // returns false.
                this.WriteLog(EventLogEntryType.Error, "FetchConfiguration - Die Konfigurations-Entität ist nicht erreichbar");
                fetchConfigurationError = true;
                return false;
            }

            // Lizenzkeyprüfung
            this.FetchOrganisation(out var OrgID, out var Orgname);
            // OrgID and Orgname are returned by the FetchOrganisation call just above. That call
            // sits before this try, so these handlers do not catch an exception it throws. Both
            // values are compared with the organization entries of the license key further down.
            try
            {
                // Becomes true only when the key's tapilines node parses as an integer. It is one
                // of the five conditions for the full version.
                bool Files = false;

                string lizenzSchluessel;
                // The availability check is repeated before the license key is read, with the same
                // error result as the first check.
                if (this.IsDonauConfigEntityAvailable("FetchConfiguration"))
                {
                    // The change flag of this read is discarded. Only the IncallPhoneFields read
                    // decides the changed output.
                    lizenzSchluessel = (string)GetConfigData("LicenceKey", out var _readOnly2, out var hasError2);
                    if (hasError2 == true)
                    {
                        fetchConfigurationError = true;
                        return false;
                    }
                }
                else
                {
                    this.WriteLog(EventLogEntryType.Error, "FetchConfiguration - Die Konfigurations-Entität ist nicht erreichbar");
                    fetchConfigurationError = true;
                    return false;
                }

                if (organizationService != null)
                {
                    // An empty or missing key skips verification entirely and falls to the demo
                    // branch at the end of this block.
                    if (string.IsNullOrEmpty(lizenzSchluessel) == false) // Lizenzkey nicht leer
                    {
                        try
                        {
                            try
                            {
                                // The verifier is built from the embedded public RSA key and
                                // disposed by the using block once the key has been evaluated.
                                using (Torvarix.Crm.Licensing licens = new Torvarix.Crm.Licensing("<RSAKeyValue>RSA_KEY_PLACEHOLDER</RSAKeyValue>"))
                                {
                                    // Demo values are set before anything is read. An exception
                                    // thrown later in the evaluation, such as a malformed
                                    // organizationid, therefore leaves demo mode in place unless a
                                    // later step has already changed it, because the general
                                    // handler below does not reset these values itself.
                                    this.LizenzArt = LizenzType.Demoversion;
                                    this.LizenzDaten.Tapilines = 2;
                                    // Lesen des Keys
                                    if (licens.CheckLicenceSignatureOnly(lizenzSchluessel, out lizenzKeyDoc) == true)
                                    {
                                        // The signature is valid, and lizenzKeyDoc now holds the
                                        // key's XML. Every value below is read from child nodes of
                                        // its root element.
                                        this.WriteLog(EventLogEntryType.Information, "FetchConfiguration - Der Lizenzkey wurde gelesen.", 4);
                                        // Root nachfüllen
                                        var RootValue = lizenzKeyDoc.DocumentElement.Name;
                                        this.WriteLog(EventLogEntryType.Information, "FetchConfiguration - Lizenzkey - RootValue: " + RootValue, 4);
                                        // The root element's name is stored as is. Later it must
                                        // equal "tapi" or "TapiInterface", compared
                                        // case-sensitively.
                                        LizenzDaten.Root = RootValue;

                                        // Organisation nachfüllen
                                        if (lizenzKeyDoc != null && lizenzKeyDoc.DocumentElement.SelectSingleNode("orgname") != null &&
                                            lizenzKeyDoc.DocumentElement.SelectSingleNode("orgname").InnerText != string.Empty)
                                        {
                                            // The organization text is appended to whatever
                                            // LizenzStatus already holds, which can be text left
                                            // over from an earlier fetch.
                                            this.LizenzDaten.Organization = lizenzKeyDoc.DocumentElement.SelectSingleNode("orgname").InnerText;
                                            this.LizenzStatus = this.LizenzStatus + " - Organisation: " + this.LizenzDaten.Organization;
                                        }
                                        else
                                        {
                                            this.LizenzDaten.Organization = string.Empty;
                                        }
                                        this.WriteLog(EventLogEntryType.Information, "FetchConfiguration - LizenzDaten - Organisation: " + this.LizenzDaten.Organization, 4);

                                        // OrganizationId nachfüllen
                                        if (lizenzKeyDoc != null && lizenzKeyDoc.DocumentElement.SelectSingleNode("organizationid") != null &&
                                            lizenzKeyDoc.DocumentElement.SelectSingleNode("organizationid").InnerText != string.Empty)
                                        {
                                            // new Guid throws a FormatException on text that is
                                            // not a GUID. The inner general handler catches it,
                                            // and the demo defaults set above stay in effect.
                                            this.LizenzDaten.OrganizationId = new Guid(lizenzKeyDoc.DocumentElement.SelectSingleNode("organizationid").InnerText);
                                            this.LizenzStatus = this.LizenzStatus + " - OrganisationId: " + this.LizenzDaten.OrganizationId.ToString();
                                        }
                                        else
                                        {
                                            this.LizenzDaten.OrganizationId = Guid.Empty;
                                        }
                                        this.WriteLog(EventLogEntryType.Information, "FetchConfiguration - LizenzDaten - OrganisationId: " + this.LizenzDaten.OrganizationId.ToString(), 4);

                                        // Version nachfüllen
                                        if (lizenzKeyDoc != null && lizenzKeyDoc.DocumentElement.SelectSingleNode("version") != null &&
                                            lizenzKeyDoc.DocumentElement.SelectSingleNode("version").InnerText != string.Empty)
                                        {
                                            // The version is stored as raw text here and parsed
                                            // into numbers only during the version check below.
                                            LizenzDaten.Version = lizenzKeyDoc.DocumentElement.SelectSingleNode("version").InnerText;
                                            // Bezeichnung für Client nachfüllen - nicht um Tapilines ergänzen - wird für Client verwendet
                                            this.LizenzStatus = "Version: " + ManagerVersionObj?.ToString();
                                        }
                                        else
                                        {
                                            this.LizenzDaten.Version = string.Empty;
                                        }
                                        this.WriteLog(EventLogEntryType.Information, "FetchConfiguration - LizenzDaten - Version: " + this.LizenzDaten.Version, 4);

                                        // Demoversion = 2 Tapilines
                                        // Tapilines nachfüllen
                                        if (lizenzKeyDoc != null && lizenzKeyDoc.DocumentElement.SelectSingleNode("tapilines") != null &&
                                             lizenzKeyDoc.DocumentElement.SelectSingleNode("tapilines").InnerText != string.Empty)
                                        {
                                            // TryParse writes straight into LizenzDaten.Tapilines
                                            // and sets it to 0 on failure, which is why the
                                            // failure branch puts 2 back. For example, "10" gives
                                            // 10 lines with Files true, while "ten" gives 0, then
                                            // 2, with Files false.
                                            if (int.TryParse(lizenzKeyDoc.DocumentElement.SelectSingleNode("tapilines").InnerText, out this.LizenzDaten.Tapilines) == false)
                                            {
                                                this.LizenzDaten.Tapilines = 2;
                                                this.LizenzStatus = this.LizenzStatus + Environment.NewLine +
                                                                            "Die Anzahl der Tapilines kann nicht aus dem Lizenzkey gelesen werden" +
                                                                            " - Demoversion mit " + "2" + " Tapilines";
                                            }
                                            else
                                            {
                                                Files = true;
                                            }

                                            //    bezeichnung für Client - wird für Adminflyout verwendet
                                            this.LizenzStatus = this.LizenzStatus + " - Anzahl Tapilines: " + this.LizenzDaten.Tapilines.ToString();
                                        }
                                        else
                                        {
                                            // Without a tapilines node Files stays false, so this
                                            // key can never give the full version.
                                            this.LizenzDaten.Tapilines = 2;
                                            // bezeichnung für Client - wird für Adminflyout verwendet
                                            this.LizenzStatus = this.LizenzStatus + " - Anzahl Tapilines: " + this.LizenzDaten.Tapilines.ToString();
                                        }

                                        this.WriteLog(EventLogEntryType.Information, "FetchConfiguration - LizenzDaten - Tapilines: " + this.LizenzDaten.Tapilines.ToString(), 4);
                                        // ExpiryDate nachfüllen
                                        LizenzDaten.isExpirateDate = false;
                                        // isExpirateDate becomes true as soon as the node has
                                        // text, even if parsing fails. In that case
                                        // DateTime.TryParse leaves ExpiryDate at
                                        // DateTime.MinValue, so the expiry check below treats the
                                        // license as expired. The text is parsed with the current
                                        // culture.
                                        if (lizenzKeyDoc != null && lizenzKeyDoc.DocumentElement.SelectSingleNode("expirationdate") != null &&
                                            lizenzKeyDoc.DocumentElement.SelectSingleNode("expirationdate").InnerText != string.Empty)
                                        {
                                            LizenzDaten.isExpirateDate = true;
                                            if (DateTime.TryParse(lizenzKeyDoc.DocumentElement.SelectSingleNode("expirationdate").InnerText, out this.LizenzDaten.ExpiryDate) == false)
                                            {
                                                // The status is overwritten with the parse error,
                                                // which drops the version text set earlier.
                                                this.LizenzStatus = "Das Ablaufdatum " + lizenzKeyDoc.DocumentElement.SelectSingleNode("expirationdate").InnerText +
                                                                        " konnte nicht gelesen werden" + " - Demoversion mit " + "2" + " Tapilines";
                                                this.WriteLog(EventLogEntryType.Warning, "FetchConfiguration - " + this.LizenzStatus);
                                                this.LizenzArt = LizenzType.Demoversion;
                                                this.LizenzDaten.Tapilines = 2;
                                            }

                                            // Ablaufdatum in Statusvariable für CRM anzeigen
                                            try
                                            {
                                                // The date is formatted inside its own try. A
                                                // failure there forces demo mode but leaves
                                                // isExpirateDate true.
                                                this.LizenzStatus = this.LizenzStatus + " - Ablaufdatum: " + this.LizenzDaten.ExpiryDate.ToShortDateString() + Environment.NewLine;
                                                this.WriteLog(EventLogEntryType.Information, "FetchConfiguration - LizenzDaten - Ablaufdatum: " + this.LizenzDaten.ExpiryDate.ToString(), 4);
                                            }
                                            catch
                                            {
                                                this.WriteLog(EventLogEntryType.Warning, "FetchConfiguration - Das Ablaufdatum konnte nicht konvertiert werden" +
                                                                               " - Demoversion mit " + "2" + " Tapilines");
                                                this.LizenzArt = LizenzType.Demoversion;
                                                this.LizenzDaten.Tapilines = 2;
                                            }
                                        }
                                        else
                                        {
                                            // Without an expiry date the license has no time
                                            // limit, and the expiry check below only logs the
                                            // status.
                                            this.LizenzDaten.isExpirateDate = false;
                                            this.WriteLog(EventLogEntryType.Information, "FetchConfiguration - LizenzDaten - Ein Ablaufdatum ist nicht vorhanden", 4);
                                        }

                                        // Prüfung
                                        // - Root = tapi
                                        // - Organisation = Organization
                                        // - OrganizationId = OrganizationId
                                        // - Version
                                        // - Tapilines
                                        // optional
                                        // - ExpirationDate

                                        bool rootFiles = false;
                                        // Either root name counts as a match. Any other name,
                                        // including a difference in case only, fails this check.
                                        if (string.IsNullOrEmpty(this.LizenzDaten.Root) == false &&
                                            (this.LizenzDaten.Root == "tapi" || this.LizenzDaten.Root == "TapiInterface")) // Vollversion root=tapi
                                        {
                                            rootFiles = true;
                                        }
                                        else
                                        {
                                            this.WriteLog(EventLogEntryType.Warning,
                                            "FetchConfiguration - Lizenzprüfung - Root: tapi" + Environment.NewLine +
                                            "Lizenzsierter Name: " + this.LizenzDaten.Root + Environment.NewLine);
                                        }

                                        this.WriteLog(EventLogEntryType.Information, "FetchConfiguration - Organisation prüfen - FetchOrgname: " + Orgname + " - LizenzDaten.Organization: " + this.LizenzDaten.Organization);
                                        bool OrganizationFiles = false;
                                        // The licensed organization name must equal the name from
                                        // FetchOrganisation exactly. The comparison is ordinal and
                                        // case-sensitive.
                                        if (string.IsNullOrEmpty(this.LizenzDaten.Organization) == false && this.LizenzDaten.Organization == Orgname)
                                            OrganizationFiles = true;
                                        else
                                            this.WriteLog(EventLogEntryType.Warning,
                                                     "FetchConfiguration - Lizenzprüfung - Organisation: " + Orgname + Environment.NewLine +
                                                     "Lizenzsierte Organisation: " + this.LizenzDaten.Organization + Environment.NewLine);

                                        bool OrganizationIdFiles = false;
                                        // This check also requires a non-empty licensed
                                        // organization name, so a key without orgname fails both
                                        // organization checks even when the id matches.
                                        if (string.IsNullOrEmpty(this.LizenzDaten.Organization) == false && this.LizenzDaten.OrganizationId == OrgID)
                                            OrganizationIdFiles = true;
                                        else
                                            this.WriteLog(EventLogEntryType.Warning,
                                                     "FetchConfiguration - Lizenzprüfung - OrganisationsId: " + OrgID.ToString() + Environment.NewLine +
                                                     "Lizenzsierte OrganisationsId: " + this.LizenzDaten.OrganizationId.ToString() + Environment.NewLine);


                                        // A number of branches leave this false: an empty version,
                                        // fewer than three parts, a part that is not a number, a
                                        // missing ManagerVersionObj, a major or minor mismatch
                                        // with the manager, or a CRM server that is too new.
                                        bool VersionFiles = false;
                                        if (string.IsNullOrEmpty(this.LizenzDaten.Version) == false)
                                        {
                                            var VersionSplit = this.LizenzDaten.Version.Split('.');
                                            if (VersionSplit.Length >= 3) // 1.0.0
                                            {
                                                try
                                                {
                                                    // int.Parse throws a FormatException for parts like
                                                    // "x" and an OverflowException for values beyond
                                                    // int. The two handlers below log either one and
                                                    // leave VersionFiles false.
                                                    var LicenceVersionObj = new System.Version(int.Parse(VersionSplit[0]), int.Parse(VersionSplit[1]), int.Parse(VersionSplit[2]));
                                                    // With no manager version there is nothing to
                                                    // compare against, so the check fails without a log
                                                    // entry.
                                                    if (ManagerVersionObj != null)
                                                    {
                                                        // The build number is ignored. With manager 2.3.x, a
                                                        // license of 2.3.0 or 2.3.9 passes, while 2.4.0
                                                        // fails.
                                                        if (ManagerVersionObj.Major == LicenceVersionObj.Major && ManagerVersionObj.Minor == LicenceVersionObj.Minor)
                                                        {
                                                            var OrganizationRequest = new RetrieveVersionRequest();
                                                            var OrganizationResponse = (RetrieveVersionResponse)((IOrganizationService)this.organizationService).Execute((OrganizationRequest)OrganizationRequest);
                                                            var OrganizationServiceVersion = System.Version.Parse(OrganizationResponse.Version);
                                                            // Only a server major version above the licensed
                                                            // major version fails. For example, with license
                                                            // 9.1.0, a server version of 9.2 or 8.0 passes and
                                                            // 10.0 fails.
                                                            if (OrganizationServiceVersion.Major > LicenceVersionObj.Major)
                                                            {
                                                                this.WriteLog(EventLogEntryType.Error, "FetchConfiguration - Die Version " + LicenceVersionObj + " aus dem Lizenzkey passt nicht zu der CRM-Version: " + OrganizationServiceVersion);
                                                                this.LizenzStatus = this.LizenzStatus + "Die Version " + LicenceVersionObj + " aus dem Lizenzkey passt nicht zu der CRM-Version: " + OrganizationServiceVersion + Environment.NewLine;
                                                            }
                                                            else
                                                            {
                                                                this.WriteLog(EventLogEntryType.Information, "FetchConfiguration - Die Version " + LicenceVersionObj + " aus dem Lizenzkey passt zu der TapiManager-Version " + ManagerVersionObj + " und zur CRM-Version " + OrganizationServiceVersion);
                                                                VersionFiles = true;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            this.WriteLog(EventLogEntryType.Warning, "FetchConfiguration - Die Version " + LicenceVersionObj + " aus dem Lizenzkey passt nicht zu der TapiManager-Version " + ManagerVersionObj);
                                                        }
                                                    }
                                                }
                                                catch (FormatException e)
                                                {
                                                    this.WriteLog(EventLogEntryType.Error, "FetchConfiguration - TapiAction - Init - FormatException beim Version auslesen" + Environment.NewLine + e.Message + Environment.NewLine);
                                                }
                                                catch (Exception e)
                                                {
                                                    this.WriteLog(EventLogEntryType.Error, "FetchConfiguration - TapiAction - Init - Exception beim Version auslesen" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);
                                                }
                                            }
                                            else
                                            {
                                                // A version with fewer than three parts cannot be
                                                // built into a System.Version here, so the check
                                                // fails with this warning.
                                                this.WriteLog(
                                                    EventLogEntryType.Warning,
                                                    "FetchConfiguration - Die Version aus dem Lizenzkey muss mindestens 3-stellig sein (Beispiel: 1.2.3)" + Environment.NewLine +
                                                    "Version: " + this.LizenzDaten.Version + Environment.NewLine
                                                    );
                                            }
                                        }
                                        else
                                        {
                                            this.WriteLog(
                                                EventLogEntryType.Warning,
                                                "FetchConfiguration - Lizenzprüfung - Version: " + ManagerVersionObj?.ToString() + Environment.NewLine +
                                                "Lizenzsierte Version: " + this.LizenzDaten.Version + Environment.NewLine);
                                        }

                                        // LizenzArt und LizenzStatus neu setzen
                                        if (rootFiles && OrganizationFiles && OrganizationIdFiles && VersionFiles && Files)
                                        {
                                            // Reached only when root, organization name,
                                            // organization id, version and a parsed line count all
                                            // pass. Only then does the key's Tapilines value stay
                                            // in effect.
                                            this.LizenzArt = LizenzType.Vollversion;
                                            this.LizenzStatus = this.LizenzStatus + " - Vollversion";
                                        }
                                        else
                                        {
                                            // If any single check fails, the result is demo mode,
                                            // and the Tapilines value from the key is replaced by
                                            // 2.
                                            this.LizenzArt = LizenzType.Demoversion;
                                            this.LizenzDaten.Tapilines = 2;
                                            this.LizenzStatus = this.LizenzStatus + " - Demoversion mit " + 2 + " Tapilines";
                                        }

                                        // Ablaufdatum prüfen
                                        if (this.LizenzDaten.isExpirateDate == true)
                                        {
                                            // Compares with local time. An expiry moment that
                                            // equals now or lies before it counts as expired, and
                                            // so does the MinValue left by an unparsable date.
                                            if (this.LizenzDaten.ExpiryDate.Subtract(DateTime.Now).TotalHours <= 0)
                                            {
                                                this.WriteLog(EventLogEntryType.Warning,
                                                            "FetchConfiguration - Das Ablaufdatum " +
                                                            this.LizenzDaten.ExpiryDate.ToString() +
                                                            " ist überschritten" + Environment.NewLine +
                                                            "Demoversion mit " + 2 + " Lines");

                                                this.LizenzArt = LizenzType.Demoversion;
                                                this.LizenzDaten.Tapilines = 2;
                                                // The status is rebuilt from scratch, so it shows
                                                // only the manager version and the expiry message.
                                                this.LizenzStatus = "Version: " + ManagerVersionObj?.ToString() + " - Das Ablaufdatum: " + this.LizenzDaten.ExpiryDate.ToShortDateString() + " ist überschritten" + Environment.NewLine + "Demoversion mit " + 2 + " Tapilines";
                                                // The flag is cleared before the list is emptied, so
                                                // later expired fetches do not clear TapiLines again
                                                // until the flag is set once more. The list is
                                                // locked through Monitor on the TapiLines object
                                                // itself while it is cleared.
                                                if (this.BackToDemo)
                                                {
                                                    this.WriteLog(EventLogEntryType.Information, "FetchConfiguration - auf Demoversion zurücksetzen");
                                                    this.BackToDemo = false;
                                                    Monitor.Enter(this.TapiLines);
                                                    this.WriteLog(EventLogEntryType.Information, "FetchConfiguration - TapiLines.Clear");
                                                    this.TapiLines.Clear();
                                                    Monitor.Exit(this.TapiLines);
                                                }
                                                // The timestamp is taken one second before the
                                                // reload. If the reload fails,
                                                // DateTimeFetchTapiInterfaceSucessModified is set to
                                                // this moment instead of keeping its older value.
                                                DateTime fetchtapiConfigurationModified = DateTime.Now.AddSeconds(-1);
                                                // Of this call's results only Success is used here.
                                                // The other out values are discarded.
                                                this.FetchTapiInterface(true, Guid.Empty, false, out var Success, out var Message, out var currentRouteNumber, out var _changed);

                                                // ConfigurationModified TapiInterface bleibt auf dem Stand bei dem das Ablaufdatum überschritten wurde -> Änderungen einspielen
                                                if (Success == false)
                                                {
                                                    DateTimeFetchTapiInterfaceSucessModified = fetchtapiConfigurationModified;
                                                }
                                            }
                                            else
                                            {
                                                // An unexpired date only leads to a log entry. Its
                                                // level depends on whether all checks passed.
                                                if (this.LizenzArt == LizenzType.Vollversion)
                                                {
                                                    this.WriteLog(EventLogEntryType.Information,
                                                            "FetchConfiguration - Diese Lizenz ist gültig bis " +
                                                            this.LizenzDaten.ExpiryDate.ToString() +
                                                            " - LizenzStatus: " + this.LizenzStatus);
                                                }
                                                else
                                                {
                                                    this.WriteLog(EventLogEntryType.Warning, "FetchConfiguration - LizenzStatus: " + this.LizenzStatus);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A key without an expiry date logs the status that
                                            // the checks built above.
                                            this.WriteLog(EventLogEntryType.Information, this.LizenzStatus);
                                        }
                                    }
                                    else
                                    {
                                        // A key whose signature check fails ends in demo mode, and
                                        // LizenzStatus is replaced so no text from an earlier
                                        // fetch remains.
                                        this.LizenzArt = LizenzType.Demoversion;
                                        this.LizenzDaten.Tapilines = 2;
                                        this.LizenzStatus = "Der Lizenzkey konnte nicht gelesen werden. -> Demoversion mit " + 2 + " Tapilines";
                                        this.WriteLog(EventLogEntryType.Warning, this.LizenzStatus);
                                    }
                                }
                            }
                            catch (System.Security.Cryptography.CryptographicException e)
                            {
                                // A cryptographic failure during verification still counts as a
                                // successful fetch. The service keeps running in demo mode.
                                this.WriteLog(EventLogEntryType.Error, "FetchConfiguration - CheckLizenz - CryptographicException" + Environment.NewLine + e.Message + Environment.NewLine + "TargetSite: " + e.TargetSite +
                                                                             Environment.NewLine + "StackTrace: " + e.StackTrace);
                                this.LizenzArt = LizenzType.Demoversion;
                                this.LizenzDaten.Tapilines = 2;
                                fetchConfigurationError = false; // der Addin-Dienst soll weiter laufen können
                            }
                            catch (Exception e)
                            {
                                // Other errors during evaluation are only logged. LizenzArt and
                                // Tapilines keep the last values assigned above, starting with the
                                // demo defaults, and the error flag stays false.
                                this.WriteLog(EventLogEntryType.Error, "FetchConfiguration - CheckLizenz - Exception" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);
                            }

                        }
                        catch (System.Security.Cryptography.CryptographicException e)
                        {
                            // The inner handlers already catch every exception from the key
                            // evaluation, so these outer handlers only see exceptions thrown
                            // inside the inner handlers themselves.
                            this.WriteLog(EventLogEntryType.Error, "FetchConfiguration - Lizenzkey aus Lizenzentität - CryptographicException" + Environment.NewLine + e.Message + Environment.NewLine + "TargetSite: " + e.TargetSite +
                                                                            Environment.NewLine + "StackTrace: " + e.StackTrace);
                            this.LizenzArt = LizenzType.Demoversion;
                            this.LizenzDaten.Tapilines = 2;
                            fetchConfigurationError = false; // der Addin-Dienst soll weiter laufen können
                        }
                        catch (Exception e)
                        {
                            this.WriteLog(EventLogEntryType.Error, "FetchConfiguration - Lizenzkey aus Lizenzentität" + Environment.NewLine + e.Message +
                                                Environment.NewLine + "ExceptionType: " + e.GetType().Name);
                            this.LizenzArt = LizenzType.Demoversion;
                            this.LizenzDaten.Tapilines = 2;
                            this.WriteLog(EventLogEntryType.Information, "FetchConfiguration - Der Lizenz ist ungültig. -> Demoversion mit " + 2 + " Tapilines");
                            // The error flag is set, but the method continues to the phone-field
                            // parsing and can still return true.
                            fetchConfigurationError = true;
                        }
                    }
                    else
                    {
                        // A missing key is not treated as an error. The method runs in demo mode
                        // and continues with the phone fields.
                        this.LizenzArt = LizenzType.Demoversion;
                        this.LizenzDaten.Tapilines = 2;
                        this.WriteLog(EventLogEntryType.Information, "FetchConfiguration - Der Lizenzkey ist nicht vorhanden. -> Demoversion mit " + 2 + " Tapilines");
                        this.LizenzStatus = "Lizenzkey nicht vorhanden - Demoversion mit " + 2 + " Tapilines";
                    }
                }

                // Felder für eingehende Anrufe
                if (!string.IsNullOrEmpty(value))
                {
                    // Splitting on each newline character splits "\r\n" twice and yields empty
                    // entries in between. Those entries have no colon and are skipped below. For
                    // example, "account: telephone1\r\ncontact: mobilephone" gives two usable
                    // lines and one empty one.
                    string[] newline = value.Split(System.Environment.NewLine.ToCharArray());
                    try
                    {
                        // The table is cleared and rebuilt inside the lock on the dictionary
                        // itself, so code locking the same object never sees a half-built table.
                        lock (this._incallphonefields)
                        {
                            try
                            {
                                this._incallphonefields.Clear();
                                foreach (var line in newline)
                                {
                                    string linetrim = line.Trim();
                                    List<string> linevaluelist = new List<string>();
                                    // A line is used only if it splits into exactly two parts. A
                                    // line with no colon, like "account", or with two colons, like
                                    // "a:b:c", is ignored.
                                    string[] output = linetrim.Split(new char[] { ':' }); // -> 1100,1200
                                    if (output.Length == 2)
                                    {
                                        string entityname = output[0];
                                        entityname = entityname.Trim();
                                        // Each field name is trimmed, but empty entries are kept.
                                        // For example, "telephone1," gives the list ["telephone1",
                                        // ""].
                                        string[] phonefields = (output[1]).Trim().Split(new char[] { ',' });
                                        for (int i = 0; i < phonefields.Length; i++)
                                        {
                                            phonefields[i] = phonefields[i].Trim();
                                            linevaluelist.Add(phonefields[i]);
                                        }

                                        // doppelte Keys vermeiden
                                        if (_incallphonefields.ContainsKey(entityname) == false)
                                        {
                                            _incallphonefields.Add(entityname, linevaluelist);
                                        }
                                    }
                                }
                                // A readable summary of the rebuilt table is written to the log.
                                // Each field name is followed by a comma, including the last one.
                                StringBuilder stringbuilder = new StringBuilder();
                                foreach (var item in _incallphonefields.Keys)
                                {
                                    stringbuilder.Append("Entität: " + item + Environment.NewLine);
                                    if (_incallphonefields[item] != null)
                                    {
                                        stringbuilder.Append("Telefonfelder: ");
                                        foreach (var phonefield in _incallphonefields[item])
                                        {
                                            stringbuilder.Append(phonefield + ",");
                                        }
                                        stringbuilder.Append(Environment.NewLine);
                                    }

                                }

                                this.WriteLog(EventLogEntryType.Information, "FetchConfiguration - Diese Telefonfelder werden bei eingehenden Anrufen durchsucht" +
                                                                Environment.NewLine + stringbuilder + Environment.NewLine, 5);
                            }
                            catch (Exception e)
                            {
                                // An exception here leaves the table partly rebuilt, holding only
                                // the entries added before the failure. It is only logged.
                                this.WriteLog(EventLogEntryType.Error, "FetchConfiguration - incallphonefields - lock innen" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        this.WriteLog(EventLogEntryType.Error, "FetchConfiguration - incallphonefields - lock aussen" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);
                    }
                }
                else // keine Einträge vorhanden
                {
                    // An empty setting is logged on a complete fetch. On a runtime refresh it is
                    // only logged when the config read reported no change.
                    if (complete == true)
                    {
                        // An empty setting does not clear _incallphonefields, so the table from
                        // the last non-empty setting stays in use. A complete fetch always logs
                        // that no fields are configured.
                        this.WriteLog(EventLogEntryType.Information, "In der Konfigurationsentität sind keine Telefonfelder für eingehende Anrufe hinterlegt." + Environment.NewLine, 6);
                    }
                    else
                    {
                        // bei Konfigurationsänderungen während der Laufzeit --> keine Logmeldung
                        if (configChanged == false)
                        {
                            this.WriteLog(EventLogEntryType.Information, "Die hinterlegten Telefonfelder für eingehende Anrufe wurden nicht geändert" + Environment.NewLine, 6);
                        }
                    }
                }
            }
            catch (FaultException e)
            {
                // The key evaluation and the phone-field rebuild have their own handlers, so these
                // mostly see failures of the second availability check or the license key read.
                var errorMessage = "FetchConfiguration - FaultException" + Environment.NewLine + e.Message +
                Environment.NewLine;
                if (e.InnerException != null)
                {
                    errorMessage = errorMessage + "InnerException: " + e.InnerException.Message + Environment.NewLine + "InnerExceptionType: " + e.InnerException.GetType().Name;
                }
                this.WriteLog(EventLogEntryType.Error, errorMessage);
                fetchConfigurationError = true;
                return false;
            }
            catch (Exception e)
            {
                this.WriteLog(EventLogEntryType.Error, "FetchConfiguration - Exception" + Environment.NewLine + e.Message +
                                            Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);
                fetchConfigurationError = true;
                return false;
            }
            // True means only that no early exit was taken. The license may still be demo, and
            // fetchConfigurationError may have been set by the outer general license handler.
            return true;
        }
    }
}
