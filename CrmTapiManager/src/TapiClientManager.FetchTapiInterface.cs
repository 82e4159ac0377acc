/*
 * Loads TAPI interface configuration rows from the CRM with a FetchXML query, merges each row's
 * settings with those of its parent and grandparent rows, and applies the result to the shared
 * TapiLines registry. The query returns rows whose statecode is 0. It takes either every such row
 * or only those modified since DateTimeFetchTapiInterfaceSucessModified, optionally narrowed to
 * one record by dataSetId, and it makes up to three attempts on general exceptions. For each row,
 * settings are read from the grandparent (P2), then the parent (P1), then the row itself, so
 * nearer values override farther ones. Rows of config type 1 fill the shared
 * StandardDatenTapiInterface prefixes. Rows of type 4 either deregister a client when no user is
 * set, or notify incall sockets, check licensing and register the client through
 * AddLineTapiInterface.
 */
using Torvarix.SysTools;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Windows.Forms;

namespace CrmTapiManager
{
    public partial class TapiClientManager
    {
        /// <summary>
        /// Returns a status message for the caller. The message is null when the query fails with a
        /// SOAP or web exception; otherwise it is whatever the last processed row wrote into
        /// result. The out flags start pessimistic (error true, no license) and are only cleared or
        /// set as rows are processed. newTapiline ends up holding the line of the last user row
        /// that had one.
        /// </summary>
        public string FetchTapiInterface(bool complete, Guid dataSetId, bool newincallfetch, out bool error, out string newTapiline, out bool licenseAvailable, out bool licensed)
        {
            // All out parameters must be assigned before any return, including the early returns
            // in the fetch catch blocks, so they get their defaults first.
            error = true;
            licenseAvailable = false;
            licensed = false;
            newTapiline = String.Empty;
            string result = String.Empty;
            // Cleared here and set again only at the normal end of the method. The early returns
            // after a SOAP or web exception leave it false.
            FetchFinished = false;
            // Used only for logging. A LizenzArt value other than the two handled cases keeps the
            // "demo" text.
            string lizenz = "demo";
            bool loadPopupSize = true;

            switch (LizenzArt)
            {
                case LizenzType.Demoversion:
                    lizenz = "demo"; break;
                case LizenzType.Vollversion:
                    lizenz = "voll"; break;
            }
            if (dataSetId != Guid.Empty)
                WriteLog(EventLogEntryType.Information, "FetchTapiInterface - Versionsart: " + lizenz + " - DatensatzId: " + dataSetId.ToString() + " - newincallfetch: " + newincallfetch.ToString() + " - complete: " + complete.ToString());
            else
                WriteLog(EventLogEntryType.Information, "FetchTapiInterface - Versionsart: " + lizenz + " - newincallfetch: " + newincallfetch.ToString() + " - complete: " + complete.ToString());

            // The cutoff for a complete fetch lies far in the past, so the modifiedon condition
            // lets every active row through while the query shape stays the same as for an
            // incremental fetch.
            DateTime initdate = new DateTime(1990, 1, 1);

            // The FetchXML is assembled once and reused unchanged for every retry attempt below.
            StringBuilder xmlBuilder = new StringBuilder();
            xmlBuilder.Append("<fetch mapping='logical' version='1.0' >");
            xmlBuilder.Append("<entity name='donau_tapiinterface'>");
            xmlBuilder.Append("<filter type='and'>");
            // In Dataverse, statecode 0 is the active state, so inactive rows are never returned
            // and never change the registry.
            xmlBuilder.Append("<condition value='0' attribute='statecode' operator='eq' />");

            // An incremental fetch compares modifiedon against the last successful modification
            // time. The timestamp is converted to UTC and formatted as "yyyy-MM-dd HH:mm:ss". For
            // example, a local time of 10:00 on a UTC+1 machine becomes "... 09:00:00".
            if (!complete)
                xmlBuilder.Append(@"<condition value='" + DateTimeFetchTapiInterfaceSucessModified.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "' attribute='modifiedon' operator='ge' />");
            else
                xmlBuilder.Append(@"<condition value='" + initdate.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "' attribute='modifiedon' operator='ge' />");

            // A non-empty dataSetId restricts the result to that one record. It also changes how
            // result and error are reported after AddLineTapiInterface further down.
            if (dataSetId != Guid.Empty)
                xmlBuilder.Append(@"<condition value='" + dataSetId.ToString() + "' attribute='donau_tapiinterfaceid' operator='eq' />");

            xmlBuilder.Append("</filter>");
            xmlBuilder.Append("<all-attributes />");

            // Outer joins keep rows that have no parent or grandparent. The joined columns come
            // back under the keys "P1.<attribute>" and "P2.<attribute>", each wrapped in an
            // AliasedValue, which is why the reading code below unwraps them.
            xmlBuilder.Append(@"<link-entity link-type='outer' alias='P1' to='donau_parentid' name='donau_tapiinterface'>");       //StandardDataSet
            xmlBuilder.Append(@"<all-attributes />");

            // P2 is nested inside P1 and follows P1's own donau_parentid, so it is the grandparent
            // of the fetched row.
            xmlBuilder.Append(@"<link-entity link-type='outer' alias='P2' to='donau_parentid' name='donau_tapiinterface'>");       //Setting
            xmlBuilder.Append(@"<all-attributes />");

            xmlBuilder.Append(@"</link-entity></link-entity>");
            // Rows are processed in this order: by donau_name ascending, then by donau_configtype
            // descending.
            xmlBuilder.Append(@"<order descending='0' attribute='donau_name' />");
            xmlBuilder.Append(@"<order descending='1' attribute='donau_configtype' />");

            xmlBuilder.Append(@"</entity></fetch>");

            // Counts attempts. With the loop condition count < 4, a general exception allows at
            // most three attempts in total.
            int count = 1;
            EntityCollection fetchedData = null;
            do
            {
                try
                {
                    QueryBase query = new FetchExpression(xmlBuilder.ToString());
                    // On success the break below ends the loop. fetchedData stays null if every
                    // attempt throws.
                    fetchedData = organizationService.RetrieveMultiple(query);
                }
                catch (System.Web.Services.Protocols.SoapException ex)
                {
                    WriteLog(EventLogEntryType.Error, "FetchTapiInterface - SoapException" + Environment.NewLine + ex.Detail.InnerText);
                    return null;
                }
                catch (WebException ex)
                {
                    WriteLog(EventLogEntryType.Error, "FetchTapiInterface - WebException" + Environment.NewLine + ex.Message + Environment.NewLine + "Status: " + ex.Status);
                    return null;
                }
                catch (Exception ex)
                {
                    // The log shows the number of the attempt that failed. continue then jumps to
                    // the loop condition, so after the third failure the loop ends with
                    // fetchedData still null.
                    WriteLog(EventLogEntryType.Error, "FetchTapiInterface - Exception" + Environment.NewLine + "repeat: " + count.ToString() + ": " + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                    count++;
                    continue;
                }
                break;
            } while (count < 4);

            try
            {
                // When all attempts failed, nothing is processed. The method falls through to the
                // prefix warning and returns an empty result with error still true.
                if (fetchedData != null)
                {
                    StringBuilder logMessage = new StringBuilder("FetchTapiInterface - TapiBenutzer:" + Environment.NewLine);
                    // One ClientKey slot per fetched row, indexed by countFetchedEntries, which
                    // advances once per row inside the loop.
                    ClientKey[] fetchedTapiClients = new ClientKey[fetchedData.Entities.Count];

                    int countFetchedEntries = 0;
                    // The licensed line count from the license data. When it is zero or negative,
                    // no row is processed at all, and only the else branch below logs the count.
                    int currentLicenseswithoutDemo = LizenzDaten.Tapilines;

                    if (currentLicenseswithoutDemo > 0)
                    {
                        foreach (Entity entity in fetchedData.Entities)
                        {
                            // Per-row settings containers, rebuilt for every row so that no value
                            // carries over from the previous row.
                            Telefondaten telDaten = new Telefondaten();
                            telDaten.maxleninternnumber = 0;
                            Popupdaten popupDaten = new Popupdaten();

                            // Default search object for rows that enable no fuzzy algorithm. It is
                            // replaced below when an algorithm attribute is found.
                            FuzzySearch fuzzysearch = new FuzzySearch(_eventLogLogging);
                            // These defaults apply when neither the grandparent, the parent nor
                            // the row itself supplies the attribute. popupheight and popupwidth
                            // can later be overwritten by GetPopupSize.
                            int protolExtention = 946410000;
                            int newDataset = 946410000;
                            // Reset per row. It is only filled during the last pass over the
                            // aliases (the empty prefix), so the config-type blocks below only act
                            // in that pass.
                            string configtype = String.Empty;
                            popupDaten.fuzzysearch = false;
                            popupDaten.openphonecall = 946410001;
                            popupDaten.popuptimeout = 30;
                            popupDaten.incallmax = 5;
                            popupDaten.popupheight = 128;
                            popupDaten.popupwidth = 256;
                            popupDaten.openphonecallatconnect = false;
                            popupDaten.openphonecallanddataset = false;

                            // The order sets the precedence. Grandparent values are read first,
                            // then parent values, then the row's own values, and each later read
                            // overwrites the earlier one. Example: P2 supplies areacode "89" and
                            // the row supplies "30", so ortskennzahl ends as "30".
                            string[] alias = new string[3] { "P2.", "P1.", string.Empty };
                            foreach (string alia in alias)
                            {
                                // The option set value is turned into text for the comparisons
                                // below. For example, option value 4 becomes "4", which selects
                                // the user branch.
                                if (alia == string.Empty && entity.Attributes.Contains("donau_configtype"))
                                    configtype = ((OptionSetValue)entity.Attributes["donau_configtype"]).Value.ToString();

                                // Each attribute follows the same pattern. A prefixed key is
                                // unwrapped from its AliasedValue, while the row's own key holds
                                // the raw value. Attributes a level lacks leave the previous value
                                // untouched.
                                if (entity.Attributes.Contains(alia + "donau_switchboard"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                        telDaten.prefixamt = ((AliasedValue)entity.Attributes[alia + "donau_switchboard"]).Value.ToString();
                                    else
                                    if (alia == string.Empty)
                                        telDaten.prefixamt = entity.Attributes["donau_switchboard"].ToString();
                                }
                                if (entity.Attributes.Contains(alia + "donau_countrycode"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                        telDaten.prefixland = ((AliasedValue)entity.Attributes[alia + "donau_countrycode"]).Value.ToString();
                                    else
                                    if (alia == string.Empty)
                                        telDaten.prefixland = entity.Attributes["donau_countrycode"].ToString();
                                }
                                if (entity.Attributes.Contains(alia + "donau_areacode"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                        telDaten.ortskennzahl = ((AliasedValue)entity.Attributes[alia + "donau_areacode"]).Value.ToString();
                                    else
                                    if (alia == string.Empty)
                                        telDaten.ortskennzahl = entity.Attributes["donau_areacode"].ToString();
                                }
                                if (entity.Attributes.Contains(alia + "donau_telephonenumber"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                        telDaten.rufnummer = ((AliasedValue)entity.Attributes[alia + "donau_telephonenumber"]).Value.ToString();
                                    else
                                    if (alia == string.Empty)
                                        telDaten.rufnummer = entity.Attributes["donau_telephonenumber"].ToString();
                                }
                                if (entity.Attributes.Contains(alia + "donau_internationalprefix"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                        telDaten.prefixInternational = ((AliasedValue)entity.Attributes[alia + "donau_internationalprefix"]).Value.ToString();
                                    else
                                    if (alia == string.Empty)
                                        telDaten.prefixInternational = entity.Attributes["donau_internationalprefix"].ToString();
                                }
                                if (entity.Attributes.Contains(alia + "donau_nationalprefix"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                        telDaten.prefixNational = ((AliasedValue)entity.Attributes[alia + "donau_nationalprefix"]).Value.ToString();
                                    else
                                    if (alia == string.Empty)
                                        telDaten.prefixNational = entity.Attributes["donau_nationalprefix"].ToString();
                                }
                                if (entity.Attributes.Contains(alia + "donau_noprotocol"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                        telDaten.noprotocol = ((AliasedValue)entity.Attributes[alia + "donau_noprotocol"]).Value.ToString();
                                    else
                                    if (alia == string.Empty)
                                        telDaten.noprotocol = entity.Attributes["donau_noprotocol"].ToString();
                                }
                                if (entity.Attributes.Contains(alia + "donau_nopopup"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                        telDaten.nopopup = ((AliasedValue)entity.Attributes[alia + "donau_nopopup"]).Value.ToString();
                                    else
                                    if (alia == string.Empty)
                                        telDaten.nopopup = entity.Attributes["donau_nopopup"].ToString();
                                }
                                if (entity.Attributes.Contains(alia + "donau_directionindicator"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                        telDaten.richtungskennzahl = ((AliasedValue)entity.Attributes[alia + "donau_directionindicator"]).Value.ToString();
                                    else
                                    if (alia == string.Empty)
                                        telDaten.richtungskennzahl = entity.Attributes["donau_directionindicator"].ToString();
                                }
                                // Int32.TryParse writes 0 to the field when parsing fails, which
                                // matches the initial value set for maxleninternnumber.
                                if (entity.Attributes.Contains(alia + "donau_maxleninternnumber"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                        Int32.TryParse(((AliasedValue)entity.Attributes[alia + "donau_maxleninternnumber"]).Value.ToString(), out telDaten.maxleninternnumber);
                                    else
                                    if (alia == string.Empty)
                                        Int32.TryParse(entity.Attributes["donau_maxleninternnumber"].ToString(), out telDaten.maxleninternnumber);
                                }
                                // When the attribute is present but cannot be parsed, the timeout
                                // becomes 0 instead of keeping the default 30.
                                if (entity.Attributes.Contains(alia + "donau_popuptimeout"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                    {
                                        if (!Int32.TryParse(((AliasedValue)entity.Attributes[alia + "donau_popuptimeout"]).Value.ToString(), out popupDaten.popuptimeout))
                                            popupDaten.popuptimeout = 0;
                                    }
                                    else
                                    if (alia == string.Empty)
                                    {
                                        if (!Int32.TryParse(entity.Attributes["donau_popuptimeout"].ToString(), out popupDaten.popuptimeout))
                                            popupDaten.popuptimeout = 0;
                                    }
                                }
                                // Aliased option set values are wrapped twice: AliasedValue, then
                                // OptionSetValue. The row's own value is an OptionSetValue and is
                                // read directly, without parsing.
                                if (entity.Attributes.Contains(alia + "donau_openphonecall"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                    {
                                        if (!Int32.TryParse(((OptionSetValue)((AliasedValue)entity.Attributes[alia + "donau_openphonecall"]).Value).Value.ToString(), out popupDaten.openphonecall))
                                            popupDaten.openphonecall = 946410001;
                                    }
                                    else
                                    if (alia == string.Empty)
                                    {
                                        popupDaten.openphonecall = ((OptionSetValue)entity.Attributes["donau_openphonecall"]).Value;
                                    }
                                }
                                // A parse failure on an aliased value falls back to position 1.
                                // When no level supplies the attribute, the field keeps its
                                // default.
                                if (entity.Attributes.Contains(alia + "donau_popupposition"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                    {
                                        if (!Int32.TryParse(((OptionSetValue)((AliasedValue)entity.Attributes[alia + "donau_popupposition"]).Value).Value.ToString(), out popupDaten.popupposition))
                                            popupDaten.popupposition = 1;
                                    }
                                    else
                                    if (alia == string.Empty)
                                    {
                                        popupDaten.popupposition = ((OptionSetValue)entity.Attributes["donau_popupposition"]).Value;
                                    }
                                    // Large option values are reduced by the offset. For example,
                                    // 946410003 becomes 3. The value 946410000 itself is not
                                    // greater than the offset, so it stays unchanged.
                                    if (popupDaten.popupposition > 946410000)
                                        popupDaten.popupposition -= 946410000;
                                }
                                // bool.ToString yields "True" or "False", which bool.TryParse
                                // accepts, so the round trip through text keeps the value.
                                if (entity.Attributes.Contains(alia + "donau_openphonecallanddataset"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                    {
                                        if (!bool.TryParse(((AliasedValue)entity.Attributes[alia + "donau_openphonecallanddataset"]).Value.ToString(), out popupDaten.openphonecallanddataset))
                                            popupDaten.openphonecallanddataset = false;
                                    }
                                    else
                                    if (alia == string.Empty)
                                    {
                                        if (!bool.TryParse(entity.Attributes["donau_openphonecallanddataset"].ToString(), out popupDaten.openphonecallanddataset))
                                            popupDaten.openphonecallanddataset = false;
                                    }
                                }
                                if (entity.Attributes.Contains(alia + "donau_openphonecallatconnect"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                    {
                                        if (!bool.TryParse(((AliasedValue)entity.Attributes[alia + "donau_openphonecallatconnect"]).Value.ToString(), out popupDaten.openphonecallatconnect))
                                            popupDaten.openphonecallatconnect = false;
                                    }
                                    else
                                    if (alia == string.Empty)
                                    {
                                        if (!bool.TryParse(entity.Attributes["donau_openphonecallatconnect"].ToString(), out popupDaten.openphonecallatconnect))
                                            popupDaten.openphonecallatconnect = false;
                                    }
                                }
                                // A parse failure sets fuzzysearch to false. This flag also gates
                                // the algorithm lookup further down in the same pass.
                                if (entity.Attributes.Contains(alia + "donau_fuzzysearch"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                    {
                                        bool.TryParse(((AliasedValue)entity.Attributes[alia + "donau_fuzzysearch"]).Value.ToString(), out popupDaten.fuzzysearch);
                                    }
                                    else
                                    if (alia == string.Empty)
                                    {
                                        bool.TryParse(entity.Attributes["donau_fuzzysearch"].ToString(), out popupDaten.fuzzysearch);
                                    }
                                }
                                // An unparsable value restores the default of 5 hits.
                                if (entity.Attributes.Contains(alia + "donau_incallpopupmaxfounds"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                    {
                                        if (!Int32.TryParse(((AliasedValue)entity.Attributes[alia + "donau_incallpopupmaxfounds"]).Value.ToString(), out popupDaten.incallmax))
                                            popupDaten.incallmax = 5;
                                    }
                                    else
                                    if (alia == string.Empty)
                                    {
                                        if (!Int32.TryParse(entity.Attributes["donau_incallpopupmaxfounds"].ToString(), out popupDaten.incallmax))
                                            popupDaten.incallmax = 5;
                                    }
                                }
                                // The raw option value is kept as is and is only interpreted when
                                // the log text is written.
                                if (entity.Attributes.Contains(alia + "donau_protocolextention_opt"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                    {
                                        protolExtention = ((OptionSetValue)((AliasedValue)entity.Attributes[alia + "donau_protocolextention_opt"]).Value).Value;
                                    }
                                    else
                                    if (alia == string.Empty)
                                    {
                                        protolExtention = ((OptionSetValue)entity.Attributes["donau_protocolextention_opt"]).Value;
                                    }
                                }
                                // The same option value goes both to the local variable, which is
                                // used for logging and stored on the client key, and to the popup
                                // data.
                                if (entity.Attributes.Contains(alia + "donau_newdataset_opt"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                    {
                                        newDataset = ((OptionSetValue)((AliasedValue)entity.Attributes[alia + "donau_newdataset_opt"]).Value).Value;
                                        popupDaten.createNewDataset = ((OptionSetValue)((AliasedValue)entity.Attributes[alia + "donau_newdataset_opt"]).Value).Value;
                                    }
                                    else
                                    if (alia == string.Empty)
                                    {
                                        newDataset = ((OptionSetValue)entity.Attributes["donau_newdataset_opt"]).Value;
                                        popupDaten.createNewDataset = ((OptionSetValue)entity.Attributes["donau_newdataset_opt"]).Value;
                                    }
                                }
                                // The condition only becomes true in the final pass, because
                                // configtype is read at the start of the empty-prefix pass. The
                                // prefixed checks inside therefore never match.
                                if (configtype == "1")                                           //StandardDataSet
                                {
                                    // A standard data set that has a parent is passed to
                                    // UpdateStandardDataSet. The log states that this removes the
                                    // parent from the standard data set.
                                    if (alia == string.Empty && entity.Attributes.Contains("donau_parentid") && entity.Attributes.Contains("donau_tapiinterfaceid"))
                                    {
                                        Guid stdTapiInterfaceId = new Guid(entity.Attributes["donau_tapiinterfaceid"].ToString());
                                        WriteLog(EventLogEntryType.Information, "Übergeordneten Datensatz vom Standarddatensatz entfernen" + Environment.NewLine + "Id: " + stdTapiInterfaceId.ToString());
                                        UpdateStandardDataSet(stdTapiInterfaceId);
                                    }
                                    // The standard data set's own prefixes are copied into the
                                    // shared StandardDatenTapiInterface. The completeness check at
                                    // the end of the method reads them.
                                    if (entity.Attributes.Contains(alia + "donau_countrycode") && alia == string.Empty)
                                    {
                                        StandardDatenTapiInterface.landeskennzahl = entity.Attributes[alia + "donau_countrycode"].ToString();
                                        WriteLog(EventLogEntryType.Information, "FetchTapiInterface - " + alia + "donau_countrycode aus dem Standarddatensatz: " + StandardDatenTapiInterface.landeskennzahl, 4);
                                    }
                                    if (entity.Attributes.Contains(alia + "donau_areacode") && alia == string.Empty)
                                    {
                                        StandardDatenTapiInterface.ortsvorwahl = entity.Attributes[alia + "donau_areacode"].ToString();
                                        WriteLog(EventLogEntryType.Information, "FetchTapiInterface - " + alia + "donau_areacode aus dem Standarddatensatz: " + StandardDatenTapiInterface.ortsvorwahl, 4);
                                    }
                                    if (entity.Attributes.Contains(alia + "donau_internationalprefix") && alia == string.Empty)
                                    {
                                        StandardDatenTapiInterface.auslandsvorwahl = entity.Attributes[alia + "donau_internationalprefix"].ToString();
                                        WriteLog(EventLogEntryType.Information, "FetchTapiInterface - " + alia + "donau_internationalprefix aus dem Standarddatensatz: " + StandardDatenTapiInterface.auslandsvorwahl, 4);
                                    }
                                    if (entity.Attributes.Contains(alia + "donau_nationalprefix") && alia == string.Empty)
                                    {
                                        StandardDatenTapiInterface.inlandsvorwahl = entity.Attributes[alia + "donau_nationalprefix"].ToString();
                                        WriteLog(EventLogEntryType.Information, "FetchTapiInterface - " + alia + "donau_nationalprefix aus dem Standarddatensatz: " + StandardDatenTapiInterface.inlandsvorwahl, 4);
                                    }
                                }
                                // The user branch also only runs in the final pass. It fills the
                                // ClientKey slot of the current row.
                                if (configtype == "4")                      //User
                                {
                                    if (entity.Attributes.Contains("donau_tapiinterfaceid"))
                                    {
                                        // A failure while building the Guid is logged, and the
                                        // slot's TapiInterfaceDataSetId keeps whatever value it
                                        // had.
                                        try
                                        {
                                            Guid id = new Guid(entity.Attributes["donau_tapiinterfaceid"].ToString());
                                            fetchedTapiClients[countFetchedEntries].TapiInterfaceDataSetId = id;
                                        }
                                        catch (Exception ex)
                                        {
                                            WriteLog(EventLogEntryType.Error, "FetchTapiInterface - donau_tapiinterfaceid von TapiInterface-Datensatz lesen" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                                        }
                                    }

                                    // A missing user reference is stored explicitly as Guid.Empty.
                                    // The deregistration and registration branches below
                                    // distinguish rows by exactly this value.
                                    if (entity.Attributes.Contains("donau_benutzerid"))
                                    {
                                        Guid userid = ((EntityReference)entity.Attributes["donau_benutzerid"]).Id;
                                        string username = ((EntityReference)entity.Attributes["donau_benutzerid"]).Name;
                                        fetchedTapiClients[countFetchedEntries].UserID = userid;
                                    }
                                    else
                                        fetchedTapiClients[countFetchedEntries].UserID = Guid.Empty;

                                    // newTapiline takes the line of each user row in turn, so
                                    // after the loop it holds the line of the last such row.
                                    if (entity.Attributes.Contains("donau_tapiline"))
                                    {
                                        fetchedTapiClients[countFetchedEntries].Tapiline = entity.Attributes["donau_tapiline"].ToString();
                                        newTapiline = fetchedTapiClients[countFetchedEntries].Tapiline;
                                    }
                                    if (entity.Attributes.Contains("donau_name"))
                                    {
                                        fetchedTapiClients[countFetchedEntries].Name = entity.Attributes["donau_name"].ToString();
                                    }
                                }
                                // A non-null algorithm value replaces the default FuzzySearch with
                                // one built from the algorithm text and newTapiline. In the P2 and
                                // P1 passes, newTapiline still holds the value it had before this
                                // row's own pass.
                                if (popupDaten.fuzzysearch && entity.Attributes.Contains(alia + "donau_fuzzysearchalgo"))
                                {
                                    if (alia == "P2." || alia == "P1.")
                                    {
                                        if (((AliasedValue)entity.Attributes[alia + "donau_fuzzysearchalgo"]).Value != null)
                                            fuzzysearch = new FuzzySearch(((AliasedValue)entity.Attributes[alia + "donau_fuzzysearchalgo"]).Value.ToString(), newTapiline, _eventLogLogging);
                                    }
                                    else
                                    if (alia == string.Empty && entity.Attributes[alia + "donau_fuzzysearchalgo"].ToString() != null)
                                    {
                                        fuzzysearch = new FuzzySearch(entity.Attributes[alia + "donau_fuzzysearchalgo"].ToString(), newTapiline, _eventLogLogging);
                                    }
                                }
                            }

                            // Set only by the deregistration branch below, when a licensed line
                            // loses a client while licenses remain.
                            bool isLicensed = false;
                            // A user row without a user but with a line already present in
                            // TapiLines means the client is detached from that line.
                            if (configtype == "4" && fetchedTapiClients[countFetchedEntries].UserID == Guid.Empty && !String.IsNullOrEmpty(fetchedTapiClients[countFetchedEntries].Tapiline) && TapiLines.ContainsKey(fetchedTapiClients[countFetchedEntries].Tapiline))
                            {
                                // TapiLines is locked while the line's client list is searched and
                                // changed, and while the line may be removed.
                                lock (TapiLines)
                                {
                                    bool alreadyExistsClient = false;
                                    int removeIndex = 0;
                                    // Every client is compared against the row's record id. If
                                    // several match, the index of the last match is the one
                                    // removed.
                                    for (int i = 0; i < TapiLines[fetchedTapiClients[countFetchedEntries].Tapiline].Clients.Count; i++)
                                    {
                                        ClientKey cliX = TapiLines[fetchedTapiClients[countFetchedEntries].Tapiline].Clients[i];
                                        if (fetchedTapiClients[countFetchedEntries].TapiInterfaceDataSetId == cliX.TapiInterfaceDataSetId)
                                        {
                                            alreadyExistsClient = true;
                                            removeIndex = i;
                                        }
                                    }                                    
                                    if (alreadyExistsClient)
                                    {
                                        if (TapiLines[fetchedTapiClients[countFetchedEntries].Tapiline].licensed)
                                        {
                                            isLicensed = true;
                                            WriteLog(EventLogEntryType.Information, "FetchTapiInterface - die zu löschende Tapiline ist lizensiert");
                                            // If the licensed count minus the necessary licenses
                                            // is negative, no license is handed on. Example: 5
                                            // licenses and 6 necessary gives −1, so isLicensed
                                            // reverts to false.
                                            if ((currentLicenseswithoutDemo - GetNecessaryLicences()) < 0)
                                            {
                                                WriteLog(EventLogEntryType.Warning, "FetchTapiInterface - nach dem löschen der Tapiline ist keine freie Lizenz mehr verfügbar");
                                                isLicensed = false;
                                            }
                                        }

                                        TapiLines[fetchedTapiClients[countFetchedEntries].Tapiline].Clients.RemoveAt(removeIndex);
                                        WriteLog(EventLogEntryType.Information, "Der Benutzerdatensatz mit der Tapiline " + fetchedTapiClients[countFetchedEntries].Tapiline + " - Name der Tapiline: " + fetchedTapiClients[countFetchedEntries].Name + Environment.NewLine + "Id des Datensatzes: " + fetchedTapiClients[countFetchedEntries].TapiInterfaceDataSetId.ToString() + " - Index: " + removeIndex.ToString() + " wurde im Tapi-Manager abgemeldet.");
                                        licenseAvailable = true;
                                    }
                                    // A line left with no clients is removed from the dictionary.
                                    // result then carries the deregistration message back to the
                                    // caller.
                                    if (TapiLines[fetchedTapiClients[countFetchedEntries].Tapiline].Clients.Count == 0)
                                    {
                                        TapiLines.Remove(fetchedTapiClients[countFetchedEntries].Tapiline);
                                        result = "Der Benutzerdatensatz mit der Tapiline" + Environment.NewLine + fetchedTapiClients[countFetchedEntries].Tapiline + Environment.NewLine + "wurde im Tapi-Manager abgemeldet.";
                                        WriteLog(EventLogEntryType.Information, result);
                                        licenseAvailable = true;
                                    }
                                }
                                // Reached whenever the deregistration branch runs, even if no
                                // matching client was found.
                                error = false;
                            }

                            // When the removed line was licensed and licenses remain,
                            // SetNextLicense is called for it.
                            if (isLicensed)
                                SetNextLicense();
                            {
                                // Registration path: a user row that names both a user and a line.
                                // A type-4 row missing either one skips this path.
                                if (configtype == "4" && fetchedTapiClients[countFetchedEntries].UserID != Guid.Empty && !String.IsNullOrEmpty(fetchedTapiClients[countFetchedEntries].Tapiline))
                                {
                                    // For an incall refresh, every client of the line that has a
                                    // live connection is told to fetch again. This happens before
                                    // licensing and registration run for the row.
                                    if (newincallfetch)
                                    {
                                        WriteLog(EventLogEntryType.Information, "neue Datenabfrage für eingehende Anrufe - Tapiline: " + fetchedTapiClients[countFetchedEntries].Tapiline, 4);
                                        if (TapiLines.ContainsKey(fetchedTapiClients[countFetchedEntries].Tapiline))
                                        {
                                            LineDaten linedaten = TapiLines[fetchedTapiClients[countFetchedEntries].Tapiline];
                                            for (int i = 0; i < linedaten.Clients.Count; i++)
                                            {
                                                if (linedaten.Clients[i].incallSocket != null && linedaten.Clients[i].incallSocket.Connected)
                                                {
                                                    WriteLog(EventLogEntryType.Information, "newincallfetch an Incall-Socket schicken", 4);
                                                    // Raw sockets get the binary buffer from GetBuffer,
                                                    // while WebSockets get the XML string from
                                                    // GetXmlStr. Both carry the type newincallfetch and
                                                    // this row's user id.
                                                    byte[] data = new TapiAction(_eventLogLogging) { Type = TapiActionType.newincallfetch, UserId = fetchedTapiClients[countFetchedEntries].UserID }.GetBuffer();
                                                    try
                                                    {
                                                        // The send buffer size is set to the message length
                                                        // before Send.
                                                        linedaten.Clients[i].incallSocket.SendBufferSize = data.Length;
                                                        WriteLog(EventLogEntryType.Information, "FetchTapiInterface - Länge: " + data.Length.ToString(), 5);
                                                        linedaten.Clients[i].incallSocket.Send(data);
                                                        WriteLog(EventLogEntryType.Information, "newincallfetch an incall-Socket gesendet", 4);
                                                    }
                                                    catch (ObjectDisposedException ex)
                                                    {
                                                        WriteLog(EventLogEntryType.Information, "Send newincallfetch zum IncallSocket - ObjectDisposedException" + Environment.NewLine + ex.Message + Environment.NewLine + "ObjectName: " + ex.ObjectName + Environment.NewLine);
                                                    }
                                                    catch (SocketException ex)
                                                    {
                                                        // A SocketException with error code 10053 is not
                                                        // logged. Any other socket error code is logged and
                                                        // the loop moves on to the next client.
                                                        if (ex.ErrorCode != 10053)
                                                            WriteLog(EventLogEntryType.Information, "Send newincallfetch zum IncallSocket - SocketException" + Environment.NewLine + ex.Message + Environment.NewLine + "ErrorCode: " + ex.ErrorCode + Environment.NewLine);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        WriteLog(EventLogEntryType.Error, "Send newincallfetch zum IncallSocket - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                                                    }
                                                }
                                                if (linedaten.Clients[i].incallWebSocket != null && linedaten.Clients[i].incallWebSocket.State == WebSocketState.Open)
                                                {
                                                    WriteLog(EventLogEntryType.Information, "newincallfetch an Incall-WebSocket schicken");
                                                    string data = new TapiAction(_eventLogLogging) { Type = TapiActionType.newincallfetch, UserId = fetchedTapiClients[countFetchedEntries].UserID }.GetXmlStr();
                                                    try
                                                    {
                                                        WebSocketSendAsync(linedaten.Clients[i].incallWebSocket, data);
                                                        WriteLog(EventLogEntryType.Information, "newincallfetch an incallWebSocket gesendet");
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        WriteLog(EventLogEntryType.Error, "Send newincallfetch zum IncallWebSocket - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // licensed is reset for each registering row, so the out value
                                    // reflects the last row registered.
                                    licensed = false;
                                    if (currentLicenseswithoutDemo > 0)
                                    {
                                        int availableLicenses = GetAvailableLicenses();
                                        WriteLog(EventLogEntryType.Information, "FetchTapiInterface - verfügbare Lizenzen: " + availableLicenses, 4);
                                        int necessaryLicences = GetNecessaryLicences();
                                        WriteLog(EventLogEntryType.Information, "FetchTapiInterface - notwendige Lizenzen: " + necessaryLicences, 4);
                                        // The difference between licensed count and necessary
                                        // licenses is only logged. It does not change the
                                        // licensing decision below.
                                        int freeLicences = currentLicenseswithoutDemo - necessaryLicences;
                                        if (freeLicences >= 0)
                                        {
                                            WriteLog(EventLogEntryType.Information, "FetchTapiInterface - Alle zugewiesenen Tapilines können lizensiert werden - Es bleiben " + freeLicences + " Lizenzen übrig", 4);
                                        }
                                        else if (freeLicences < 0)
                                        {
                                            WriteLog(EventLogEntryType.Warning, "FetchTapiInterface - Es können nicht alle zugewiesenen Tapilines lizensiert werden" + Environment.NewLine + "maximale Anzahl an Lizenzen: " + currentLicenseswithoutDemo + " - notwendige Lizenzen: " + necessaryLicences + " - verfügbare Lizenzen: " + availableLicenses + " - freie Lizenzen: " + freeLicences);
                                        }
                                        if (isLicensed)
                                            SetNextLicense();
                                        try
                                        {
                                            // A line accepted by CheckTapiline counts as licensed.
                                            // Otherwise the line is licensed only if
                                            // GetAvailableLicenses, queried again, reports at
                                            // least one free license.
                                            if (CheckTapiline(fetchedTapiClients[countFetchedEntries].Tapiline, fetchedTapiClients[countFetchedEntries].UserID, fetchedTapiClients[countFetchedEntries].TapiInterfaceDataSetId))
                                            {
                                                WriteLog(EventLogEntryType.Information, "FetchTapiInterface - Tapiline: " + fetchedTapiClients[countFetchedEntries].Tapiline + " - Name: " + fetchedTapiClients[countFetchedEntries].Name + " - lizensiert", 4);
                                                licensed = true;
                                            }
                                            else
                                            {
                                                availableLicenses = GetAvailableLicenses();
                                                WriteLog(EventLogEntryType.Information, "FetchTapiInterface - available Licences: " + availableLicenses);
                                                if (availableLicenses > 0)
                                                {
                                                    WriteLog(EventLogEntryType.Information, "FetchTapiInterface - Tapiline: " + fetchedTapiClients[countFetchedEntries].Tapiline + " Name: " + fetchedTapiClients[countFetchedEntries].Name + " - neu lizensiert");
                                                    licensed = true;
                                                }
                                                else
                                                {
                                                    WriteLog(EventLogEntryType.Information, "FetchTapiInterface - Tapiline: " + fetchedTapiClients[countFetchedEntries].Tapiline + " Name: " + fetchedTapiClients[countFetchedEntries].Name + " - nicht lizensiert");
                                                    licensed = false;
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            WriteLog(EventLogEntryType.Error, "FetchTapiInterface - CheckTapiline - Versionsart: voll" + Environment.NewLine + ex.Message + "ExeptionType: " + ex.GetType().Name + Environment.NewLine);
                                        }
                                        // The popup size is loaded only while loadPopupSize
                                        // is still true. After the first load error, later
                                        // entities keep the default 256 x 128.
                                        if (loadPopupSize)
                                        {
                                            try
                                            {
                                                bool popupDataLoadError;
                                                // A reported load error, or an exception, switches
                                                // loadPopupSize off for the remaining rows.
                                                PopupSize popupSize = GetPopupSize(fetchedTapiClients[countFetchedEntries].Tapiline, fetchedTapiClients[countFetchedEntries].TapiInterfaceDataSetId, out popupDataLoadError);
                                                popupDaten.popupheight = popupSize.Height;
                                                popupDaten.popupwidth = popupSize.Width;
                                                loadPopupSize = !popupDataLoadError;
                                                WriteLog(EventLogEntryType.Information, "FetchTapiInterface - Groesse des TAPI-Popups: " + popupDaten.popupwidth + " x " + popupDaten.popupheight + " - Tapiline: " + fetchedTapiClients[countFetchedEntries].Tapiline);
                                            }
                                            catch (Exception ex)
                                            {
                                                WriteLog(EventLogEntryType.Error, "FetchTapiInterface - Groesse des Popups aus Benutzerdatensatz auslesen" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                                                loadPopupSize = false;
                                            }
                                        }
                                        else
                                            WriteLog(EventLogEntryType.Information, "FetchTapiInterface - Die Groesse des TAPI-Popups kann nicht aus der Entitaet TapiInterface gelesen werden", 4);

                                        // Detailed settings log for one registered row. The fuzzy
                                        // algorithm line is added only when fuzzy search is on.
                                        StringBuilder log = new StringBuilder("FetchTapiInterface - TapiInterface Benutzerdaten:" + Environment.NewLine);
                                        log.AppendLine("Tapiline: " + fetchedTapiClients[countFetchedEntries].Tapiline);
                                        log.AppendLine("TapiInterfaceName: " + fetchedTapiClients[countFetchedEntries].Name);
                                        log.AppendLine("kein Popup: " + telDaten.nopopup);
                                        log.AppendLine("kein Protokoll: " + telDaten.noprotocol);
                                        log.AppendLine("Telefonanruf öffnen: " + popupDaten.openphonecall);
                                        log.AppendLine("PopupTimeOut: " + popupDaten.popuptimeout);
                                        log.AppendLine("Maximale Treffer im Tapi-Popup: " + popupDaten.incallmax);
                                        log.AppendLine("Popup-Position: " + popupDaten.popupposition);
                                        log.AppendLine("Popup-Größe: " + popupDaten.popupwidth + " x " + popupDaten.popupheight);
                                        log.AppendLine("Telefonanruf erst bei Verbindungsaufbau öffnen: " + popupDaten.openphonecallatconnect);
                                        log.AppendLine("Telefonanruf und Datensatz aus dem TAPI-Popup gemeinsam öffnen: " + popupDaten.openphonecallanddataset);
                                        log.AppendLine("Unscharfe Suche: " + popupDaten.fuzzysearch);
                                        if (popupDaten.fuzzysearch)
                                            log.AppendLine("Unscharfe Suche (Algorithmus): " + Environment.NewLine + fuzzysearch.Algo);
                                        // The option values are mapped to readable log text. Any
                                        // other value is written as the raw number.
                                        if (protolExtention == 946410001)
                                            log.AppendLine("Erweitertes Protokoll: True");
                                        else if (protolExtention == 946410000)
                                            log.AppendLine("Erweitertes Protokoll: False");
                                        else
                                            log.AppendLine("Erweitertes Protokoll: " + protolExtention);
                                        // The four values handled here get a text line. Any other
                                        // value adds no line.
                                        if (newDataset == 946410000)
                                            log.AppendLine("bei keinem Treffer: Kein Datensatz erstellen");
                                        else if (newDataset == 946410001)
                                            log.AppendLine("bei keinem Treffer: Firma erstellen");
                                        else if (newDataset == 946410002)
                                            log.AppendLine("bei keinem Treffer: Kontakt erstellen");
                                        else if (newDataset == 946410003)
                                            log.AppendLine("bei keinem Treffer: Lead erstellen");
                                        WriteLog(EventLogEntryType.Information, log.ToString(), 3, 4500);

                                        // Collects one summary line per registered row for the
                                        // combined log written after the loop.
                                        logMessage.Append(" - Tapiline: " + fetchedTapiClients[countFetchedEntries].Tapiline);
                                        logMessage.Append(" - TapiInterfaceName: " + fetchedTapiClients[countFetchedEntries].Name);
                                        logMessage.AppendLine();
                                        // The merged settings are stored on the client key before
                                        // AddLineTapiInterface, which receives the whole key
                                        // together with the licensing decision.
                                        fetchedTapiClients[countFetchedEntries].telefondaten = telDaten;
                                        fetchedTapiClients[countFetchedEntries].popupdaten = popupDaten;
                                        fetchedTapiClients[countFetchedEntries].fuzzysearch = fuzzysearch;
                                        fetchedTapiClients[countFetchedEntries].protocolExtention = protolExtention;
                                        fetchedTapiClients[countFetchedEntries].newDataset = newDataset;

                                        string outResult;
                                        bool outError;
                                        if (AddLineTapiInterface(fetchedTapiClients[countFetchedEntries], licensed, out outResult, out outError))
                                        {
                                            WriteLog(EventLogEntryType.Information, "AddLineTapiInterface erfolgreich - Tapiline: " + fetchedTapiClients[countFetchedEntries].Tapiline + " - Name des Tapi-Interface-Datensatzes: " + fetchedTapiClients[countFetchedEntries].Name, 4, 4600);
                                            // For a single-record fetch with a message from
                                            // AddLineTapiInterface, error is true if that call
                                            // reported an error or the line is unlicensed. In the
                                            // other cases only the message is taken over.
                                            if (dataSetId != Guid.Empty && !String.IsNullOrEmpty(outResult))
                                            {
                                                result = outResult;
                                                error = outError || !licensed;
                                                WriteLog(EventLogEntryType.Information, "Addline aus FetchTapiInterface" + Environment.NewLine + "Organisation: " + fetchedTapiClients[countFetchedEntries].Orgname + Environment.NewLine + "Name: " + fetchedTapiClients[countFetchedEntries].Name + Environment.NewLine +
                                                        "Tapiline: " + fetchedTapiClients[countFetchedEntries].Tapiline + Environment.NewLine + "AddlineResult: " + outResult + Environment.NewLine + "Error: " + error + Environment.NewLine, 4);
                                            }
                                            else
                                            {
                                                result = outResult;
                                            }
                                        }
                                        else
                                        {
                                            // A failed AddLineTapiInterface replaces any earlier
                                            // message for this fetch with the update-failure text.
                                            result = "Die Tapiline " + fetchedTapiClients[countFetchedEntries].Tapiline + " konnte nicht" + Environment.NewLine + "im Tapi-Manager aktualisiert werden";
                                        }
                                        WriteLog(EventLogEntryType.Information, "FetchTapiInterface nach AddLineTapiInterface - Anzahl der Tapilines im Dictionary: " + TapiLines.Count, 5);
                                    }
                                }
                                else if (dataSetId == Guid.Empty)
                                {
                                    result = "Der Datensatz wurde im Tapi-Manager aktualisiert";
                                    error = false;
                                }
                                // Advances the slot index for every processed row, so the next row
                                // writes to its own ClientKey.
                                countFetchedEntries++;
                            }
                        }
                        WriteLog(EventLogEntryType.Information, logMessage.ToString(), 3, 4510);
                        ShowAllLines("FetchTapiInterface");
                        // Once the row loop completes, error is set to false here, replacing any
                        // value a row assigned before.
                        error = false;
                    }
                    else WriteLog(EventLogEntryType.Information, "FetchTapiInterface - maximale Anzahl an Lizenzen: " + currentLicenseswithoutDemo);
                }
            }
            catch (WebException ex)
            {
                WriteLog(EventLogEntryType.Error, "FetchTapiInterface - WebException" + Environment.NewLine + ex.Message + Environment.NewLine + "Status: " + ex.Status);
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "FetchTapiInterface" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
            // A missing international prefix, national prefix, country code or area code from the
            // standard data set triggers this warning. It is checked even when the fetch or
            // processing failed.
            if (String.IsNullOrEmpty(StandardDatenTapiInterface.auslandsvorwahl) || String.IsNullOrEmpty(StandardDatenTapiInterface.inlandsvorwahl) || String.IsNullOrEmpty(StandardDatenTapiInterface.landeskennzahl) || String.IsNullOrEmpty(StandardDatenTapiInterface.ortsvorwahl))
                WriteLog(EventLogEntryType.Warning, "FetchTapiInterface - Es können Telefonnummern aus dem CRM bei eingehenden Anrufen nicht aufgelöst werden, die nicht mit + beginnen" + Environment.NewLine + "Beispiel: +49(...) für Deutschland");
            // Set on every path that reaches the end of the method, including the paths where
            // processing threw.
            FetchFinished = true;
            WriteLog(EventLogEntryType.Information, "FetchTapiInterface" + Environment.NewLine + "Error: " + error + Environment.NewLine + "fetchFinished: " + FetchFinished.ToString() + Environment.NewLine, 4);
            return result;
        }
    }
}
