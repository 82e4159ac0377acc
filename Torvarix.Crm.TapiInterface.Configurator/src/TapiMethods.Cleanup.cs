/*
 * Cleanup and client-feature routines for the TAPI configurator plugin, all running through the
 * LocalPluginContext's organization services. Both delete methods query records by name and delete
 * them one at a time. DeleteOldTapiWebsecources removes web resources from a fixed name list when
 * they have no dependents. DeleteOldPlugInAssemblies removes configurator plugin assembly records
 * whose major or minor version differs from the passed version. The three client-feature methods
 * read the organization's clientfeatureset XML and add the FCB.DashboardCustomizableRibbon entry,
 * remove it, or test for a given feature; their results go back as text or a bool, and the methods
 * need no particular call order.
 */
using Plugin;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Xml.Linq;
using System.ServiceModel;
using System.Globalization;

namespace Torvarix.Crm.TapiInterface.Configurator
{
    public static partial class TapiMethods
    {
        /// <summary>
        /// Logical names of timestamp, import-sequence and time-zone bookkeeping attributes, held
        /// in one private static list that every part of this partial class can read.
        /// </summary>
        private static readonly List<String> ForbiddenAttributes = new List<String>()
        {
            "createdon", "overriddencreatedon",
            "modifiedon",
            "importsequencenumber",
            "timezoneruleversionnumber",
            "utcconversiontimezonecode",
        };

        /// <summary>
        /// Static flags that start as true when the type loads; as statics they keep one value for
        /// the whole process, not one per call.
        /// </summary>
        private static bool globalButton = true;
        private static bool withoutPhonecallAndDirectCall = true;

        #region deleteOldTapiWebsecources
        /// <summary>
        /// Delete all TAPI-Webressources in the file list, if there are no dependents known.
        /// </summary>
        /// <param name="context">LocalPluginContext</param>
        /// <param name="installedVersion">The installed version.</param>
        /// <returns>string This string is returned to the configurator in the browser.</returns>
        public static string DeleteOldTapiWebsecources(LocalPluginContext context, string installedVersion)
        {
            // Traces go to the plugin context; the matching end trace below is written only on the
            // path where nothing was deleted.
            context.Trace("DeleteOldTapiWebsecources: Start");
            // Declared outside the try so the catch block can report it; it stays 0 if the failure
            // happens before the query returns.
            int countFoundWebresources = 0;

            try
            {
                // Exact web resource names to look for, because the fetch below matches each one
                // with operator eq and not by prefix.
                List<string> listWebsecources = new List<string>();

                // These first names use the flat underscore naming style.
                listWebsecources.Add("donau_tapi_diagnoseTapiManager.htm");
                listWebsecources.Add("donau_tapi_silverlightLog.htm");
                listWebsecources.Add("donau_tapi_shared.htm");

                listWebsecources.Add("donau_tapi_popup.htm");
                listWebsecources.Add("donau_tapi_diagnoseTapiManager.xap");
                listWebsecources.Add("donau_tapi_inCalls.xap");
                listWebsecources.Add("donau_tapi_outCalls.xap");
                listWebsecources.Add("donau_tapi_donau_tapiinterface.js");
                listWebsecources.Add("donau_tapi_incall_ribbon.js");
                listWebsecources.Add("donau_tapi_tapi.js");
                listWebsecources.Add("donau_tapi_ico_16_connect.gif");
                listWebsecources.Add("donau_tapi_ico_16_connected.gif");
                listWebsecources.Add("donau_tapi_ico_16_disconnect.gif");
                listWebsecources.Add("donau_tapi_ico_16_error.gif");
                listWebsecources.Add("donau_tapi_ico_16_inversesearch.ico");
                listWebsecources.Add("donau_tapi_ico_32_inversesearch.ico");
                listWebsecources.Add("donau_tapi_ico_32_monitor.ico");
                listWebsecources.Add("donau_tapi_ico_32_refresh.ico");
                listWebsecources.Add("donau_tapiinterfaceMedium.ico");
                listWebsecources.Add("donau_tapiprotocolMeduim.ico");
                listWebsecources.Add("donau_tapiinterfaceSmall.png");
                listWebsecources.Add("donau_tapiprotocolSmall.png");

                // These names use the path-like style under the donau_/tapi/ prefix, including the
                // config and images subfolders.
                listWebsecources.Add("donau_/tapi/SilverlightLog.htm");
                listWebsecources.Add("donau_/tapi/OutCalls.xap");
                listWebsecources.Add("donau_/tapi/DiagnoseTapiManager.xap");
                listWebsecources.Add("donau_/tapi/InCalls.xap");
                listWebsecources.Add("donau_/tapi/ConfiguratorEntitiesModule.css");
                listWebsecources.Add("donau_/tapi/ConfiguratorEntitiesModule.html");
                listWebsecources.Add("donau_/tapi/ConfiguratorEntitiesModule.js");
                listWebsecources.Add("donau_/tapi/ConfiguratorInit.js");
                listWebsecources.Add("donau_/tapi/ConfiguratorLoader.html");
                listWebsecources.Add("donau_/tapi/ConfiguratorPhoneFieldsModule.css");
                listWebsecources.Add("donau_/tapi/ConfiguratorPhoneFieldsModule.html");
                listWebsecources.Add("donau_/tapi/ConfiguratorPhoneFieldsModule.js");
                listWebsecources.Add("donau_/tapi/ConfiguratorPhoneTimeFieldsModule.css");
                listWebsecources.Add("donau_/tapi/ConfiguratorPhoneTimeFieldsModule.html");
                listWebsecources.Add("donau_/tapi/ConfiguratorPhoneTimeFieldsModule.js");
                listWebsecources.Add("donau_/tapi/ConfiguratorResources.xml");
                listWebsecources.Add("donau_/tapi/images/CRM_TAPI_2.jpg");
                listWebsecources.Add("donau_/tapi/config/ConfiguratorSettingsModule.css");
                listWebsecources.Add("donau_/tapi/config/ConfiguratorSettingsModule.html");
                listWebsecources.Add("donau_/tapi/config/ConfiguratorSettingsModule.js");

                // Build the FetchXML string with the list of webresource names.
                StringBuilder fetchXmlWebespurces = new StringBuilder();
                // The fetch returns only the id and the name, which is all the loop needs for the
                // dependency check, the delete and the report.
                fetchXmlWebespurces.Append("<fetch mapping='logical' version='1.0'>");
                fetchXmlWebespurces.Append("<entity name='webresource'>");
                fetchXmlWebespurces.Append("<attribute name='webresourceid' />");
                fetchXmlWebespurces.Append("<attribute name='name' />");
                // An or-filter with one eq condition per name fetches all candidates in a single
                // round trip.
                fetchXmlWebespurces.Append("<filter type='or'>");

                foreach (var item in listWebsecources)
                {
                    // Example: three list entries produce three condition elements, and a record
                    // matches if its name equals any one of them.
                    fetchXmlWebespurces.Append("<condition attribute='name' operator='eq' value='" + item + "' />");
                }

                fetchXmlWebespurces.Append("</filter>");
                fetchXmlWebespurces.Append("</entity>");
                fetchXmlWebespurces.Append("</fetch>");

                // Only names that exist in the organization come back, so missing entries in the
                // list are silently skipped.
                EntityCollection resultWebresources = context.OrganizationService.RetrieveMultiple(new FetchExpression(fetchXmlWebespurces.ToString()));
                {
                    // Counts only the records actually deleted, which may be fewer than the found
                    // count when some have dependents.
                    int deletedWebresources = 0;
                    // The catch block reports this as the count that should have been removed.
                    countFoundWebresources = resultWebresources.Entities.Count;
                    // Collects one deleted name per line for the returned message.
                    StringBuilder sbDeletedWebresources = new StringBuilder();

                    foreach (var item in resultWebresources.Entities)
                    {
                        // The GUID is rebuilt from the string form of the webresourceid attribute
                        // requested in the fetch.
                        Guid webressource = new Guid(item.Attributes["webresourceid"].ToString());

                        // Check if there are dependents which are of the type webressource.
                        // (Other objecttypes are not dependents, because the webressource is a
                        // dependent to the other objects)

                        RetrieveDependentComponentsRequest request = new RetrieveDependentComponentsRequest
                        {
                            ComponentType = (int)componenttype.WebResource,
                            ObjectId = webressource
                        };

                        // One dependency request is sent per found record, so N found records cost
                        // N requests plus up to N deletes.
                        var dependents = (RetrieveDependentComponentsResponse)context.OrganizationService.Execute(request);

                        // Delete the webressource if there are no dependents.
                        if (dependents.EntityCollection.Entities.Any())
                        { }
                        else
                        {
                            // Each delete is committed on its own; if a later call throws, earlier
                            // deletions stay done and the catch reports only the found count, not
                            // this list.
                            context.OrganizationService.Delete("webresource", webressource);
                            // The name is added only after the delete call returned without an
                            // exception.
                            sbDeletedWebresources.AppendLine(item.Attributes["name"].ToString());
                            deletedWebresources++;
                        }
                    }

                    // The count picks the wording: exactly 1 deleted gives the singular message, 2
                    // or more give the plural one, both followed by the collected names.
                    if (deletedWebresources > 0)
                    {
                        if (deletedWebresources > 1)
                        {
                            return "Diese Webresourcen wurden entfernt: " + Environment.NewLine + sbDeletedWebresources;
                        }
                        else
                        {
                            return "Diese Webresource wurde entfernt: " + Environment.NewLine + sbDeletedWebresources;
                        }
                    }

                    // Reached when nothing was found, or when every found record had dependents.
                    context.Trace("DeleteOldTapiWebsecources: Ende");
                    // The same text is returned whether no listed web resource exists or all of
                    // them were kept because of dependents.
                    return "Es sind keine alten Webresourcen vorhanden.";
                }
            }
            catch (Exception ex)
            {
                // The exception is traced and also returned as text, so the caller gets a string
                // instead of an exception.
                context.Trace("DeleteOldTapiWebsecources - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                // The returned text adds the number of records found before the failure, which is
                // 0 if the query itself failed.
                return "DeleteOldTapiWebsecources - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + countFoundWebresources.ToString() + " Webresourcen sollten entfernt werden";
            }
        }
        #endregion

        #region deleteOldPlugInAssemblies
        /// <summary>
        /// Loop through the list of all pluginassemblies of this plugin.
        /// Delete the pluginassemblies whose major or minor version differs from the given version.
        /// </summary>
        /// <param name="context">LocalPluginContext</param>
        /// <param name="installedVersion">The installed version.</param>
        /// <returns>string This string is returned to the configurator in the browser.</returns>
        public static string DeleteOldPlugInAssemblies(LocalPluginContext context, string installedVersion)
        {
            // Accumulates one line before and one after each deletion; the FaultException handler
            // returns it, so progress made before a fault stays visible.
            StringBuilder message = new StringBuilder();
            Version installed = new Version(installedVersion);

            try
            {
                // Build the FetchXML string with the filter to get the entities.
                var fetchXmlPlugIns = new StringBuilder();
                // Requests the major, minor and version attributes that the comparison and the
                // messages read, plus the id for the delete.
                fetchXmlPlugIns.Append("<fetch mapping='logical' version='1.0'>");
                fetchXmlPlugIns.Append("<entity name='pluginassembly'>");
                fetchXmlPlugIns.Append("<attribute name='major' /><attribute name='minor' /><attribute name='name' /><attribute name='pluginassemblyid' /><attribute name='version' />");
                // Only records with exactly this assembly name are considered; other plugin
                // assemblies are never touched.
                fetchXmlPlugIns.Append("<filter type='and'><condition attribute='name' operator='eq' value='Torvarix.Crm.TapiInterface.Configurator.PlugIn' /></filter>");
                fetchXmlPlugIns.Append("</entity></fetch>");
                // With more than one record the loop compares each; with exactly one the method
                // returns early; with none it falls through to the summary with count 0.
                EntityCollection resultPlugIns = context.OrganizationService.RetrieveMultiple(new FetchExpression(fetchXmlPlugIns.ToString()));

                // Performance: Do nothing if there is only one entry.
                if (resultPlugIns.Entities.Count > 1)
                {
                    // The loop checks every returned record, including the one whose version
                    // matches.
                    foreach (var item in resultPlugIns.Entities)
                    {
                        // The GUID is rebuilt from the string form of the pluginassemblyid
                        // attribute.
                        Guid id = new Guid(item.Attributes["pluginassemblyid"].ToString());

                        // Major and minor are compared as invariant-culture strings against the
                        // attribute's ToString. Every record whose major or minor differs from
                        // installedVersion is deleted, including the one currently running if the passed
                        // version does not match it; build and revision are ignored.
                        if (item.Attributes["major"].ToString() != installed.Major.ToString(CultureInfo.InvariantCulture))
                        {
                            // Written before the delete, so if Delete throws only this line
                            // appears for that record in the FaultException message.
                            message.AppendLine("PlugIn mit Version " + item.Attributes["version"] + " soll gelöscht werden");

                            // Deleting the pluginassembly
                            context.OrganizationService.Delete("pluginassembly", id);

                            // Written only after the delete call returned.
                            message.AppendLine("PlugIn mit Version " + item.Attributes["version"] + " wurde gelöscht");
                        }
                        else
                        {
                            // Reached only when major matches. Example: installed 9.1, record 9.0
                            // gives "0" against "1", so it is deleted; a record 9.1.2 matches on
                            // both and is kept.
                            if (item.Attributes["minor"].ToString() != installed.Minor.ToString(CultureInfo.InvariantCulture))
                            {
                                message.AppendLine("PlugIn mit Version " + item.Attributes["version"] + " soll gelöscht werden");

                                // Deleting the pluginassembly
                                context.OrganizationService.Delete("pluginassembly", id);

                                message.AppendLine("PlugIn mit Version " + item.Attributes["version"] + " wurde gelöscht");
                            }
                        }
                    }
                }
                else
                {
                    // Zero records skip this branch and reach the summary return below with an
                    // empty message.
                    if (resultPlugIns.Entities.Count == 1)
                    {
                        // A single record is reported by its version and never deleted, whatever
                        // that version is.
                        return @"Es ist nur ein PlugIn 'Torvarix.Crm.TapiInterface.Configurator.PlugIn' mit der Version " + resultPlugIns[0].Attributes["version"] + " vorhanden";
                    }
                }

                // This string is returned to the configurator in the browser.
                return Environment.NewLine + "DeleteOldPlugInAssemblies - Anzahl der Datensätze: " + resultPlugIns.Entities.Count + Environment.NewLine + message;
            }
            catch (FaultException ex)
            {
                // FaultException is caught before Exception because C# requires the more specific
                // handler first; this one also returns the lines collected so far.
                context.Trace("DeleteOldPlugInAssemblies - FaultException" + Environment.NewLine + ex.Message);
                return message + Environment.NewLine + "DeleteOldPlugInAssemblies - FaultException" + Environment.NewLine + ex.Message;
            }
            catch (Exception ex)
            {
                // Other exceptions return only the exception text and type, without the
                // accumulated lines.
                context.Trace("DeleteOldPlugInAssemblies - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                return Environment.NewLine + "DeleteOldPlugInAssemblies - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name;
            }
        }
        #endregion

        #region Modify ClientFeature

        /// <summary>
        /// The AddClientFeature that activates a CRM client feature
        /// </summary>
        /// <param name="context">Plugin-Context.</param>
        /// <returns>Tracemessage as string.</returns>
        public static string AddClientFeatureFCB_DashboardCustomizableRibbon(LocalPluginContext context)
        {
            // Start and end are logged through ConfigLog, separate from the plugin trace used by
            // the delete methods.
            ConfigLog.EventlogWrite(
                "ADDCLIENTFEATURE",
                "AddClientFeature - Start",
                EventLogEntryType.Information);

            // Fetches organization records with their clientfeatureset; only the first returned
            // record is used.
            string query = "<fetch><entity name='organization'><attribute name='clientfeatureset' /></entity></fetch>";

            // retrieve the record with organization service
            EntityCollection orgRecords = context.OrganizationServiceSystem.RetrieveMultiple(
                new FetchExpression(query));

            // One-element fragment wrapped in a clientfeatures root; it is either merged into an
            // existing set or stored whole when the organization has none.
            string clientFeatureXml = "<clientfeatures>" +
                                            "<clientfeature " +
                                                "xmlns:xsd='http://www.w3.org/2001/XMLSchema' " +
                                                "xmlns:xsi='http://www.w3.org/2001/XMLSchema-Instance'>" +
                                                "<name>FCB.DashboardCustomizableRibbon</name>" +
                                                "<value>true</value>" +
                                            "</clientfeature>" +
                                        "</clientfeatures>";

            // Stays Guid.Empty unless a record is found, and that value makes the method skip the
            // update.
            Guid orgUpdateableGuid = Guid.Empty;

            // With no organization record the method goes straight to the "not required" result.
            if (orgRecords.Entities.Count > 0)
            {
                // retrive the guid and the field content
                if (orgRecords.Entities[0].Contains("clientfeatureset"))
                {
                    // The id is taken only in this branch; the else branch below takes it from the
                    // same record.
                    orgUpdateableGuid = orgRecords.Entities[0].Id;

                    // Parsing is outside any try, so a malformed stored value throws to the caller
                    // instead of becoming a returned message.
                    var clientFeatures = XDocument.Parse(
                        orgRecords.Entities[0].Attributes["clientfeatureset"].ToString(),
                        LoadOptions.None);

                    // check if the client feature already exist
                    var count = clientFeatures.Root.Elements("clientfeature").Where(
                        element => element.ToString().Contains("FCB.DashboardCustomizableRibbon")).Count();

                    // The match is a substring test on each element's serialized XML, so an entry
                    // naming the feature counts as present whatever its value element holds.
                    if (count > 0)
                    {
                        ConfigLog.EventlogWrite(
                            "ADDCLIENTFEATURE",
                            "AddClientFeature - Ende",
                            EventLogEntryType.Information);

                        return "An update is not required";
                    }

                    // we have to insert the client feature
                    clientFeatures.Root.Add(
                        XDocument.Parse(clientFeatureXml, LoadOptions.None).Root.Elements());

                    // update records
                    if (orgUpdateableGuid != Guid.Empty)
                    {
                        // Only the update is wrapped; a failure is logged as an error and returned
                        // as text.
                        try
                        {
                            // The retrieved entity is reused, so Update sends its id together with
                            // the new clientfeatureset value.
                            var organization = orgRecords.Entities[0];

                            // DisableFormatting stores the XML on one line without indentation.
                            organization["clientfeatureset"] = clientFeatures.ToString(SaveOptions.DisableFormatting);

                            // Writes through the same OrganizationServiceSystem used for the read.
                            context.OrganizationServiceSystem.Update(organization);

                            // The log gets the indented form of the updated set.
                            ConfigLog.EventlogWrite(
                                "ADDCLIENTFEATURE",
                                "Update success" + Environment.NewLine + clientFeatures.ToString(),
                                EventLogEntryType.Information);

                            // Returned only after the update call returned without an exception.
                            return "Update clientfeatureset success";
                        }
                        catch (Exception ex)
                        {
                            // The exception message and type go to the event log as an error
                            // entry.
                            ConfigLog.EventlogWrite(
                                "ADDCLIENTFEATURE",
                                "Exception: " + ex.Message + Environment.NewLine + ex.GetType().Name,
                                EventLogEntryType.Error);

                            // Returned as text, so the caller never sees the exception itself.
                            return "Update clientfeatureset error" + Environment.NewLine + ex.Message;
                        }
                    }
                }
                else
                {
                    // we have to insert features
                    orgUpdateableGuid = orgRecords.Entities[0].Id;

                    // With no stored set, the whole fragment, root included, becomes the new
                    // value.
                    var clientFeatures = XDocument.Parse(
                        clientFeatureXml,
                        LoadOptions.None);

                    // update records
                    if (orgUpdateableGuid != Guid.Empty)
                    {
                        // The same update-and-log sequence as the branch above, but writing the
                        // fresh document.
                        try
                        {
                            var organization = orgRecords.Entities[0];

                            // Serialized without formatting, like the merged case.
                            organization["clientfeatureset"] = clientFeatures.ToString(SaveOptions.DisableFormatting);

                            // Writes the new clientfeatureset on the first organization record.
                            context.OrganizationServiceSystem.Update(organization);

                            ConfigLog.EventlogWrite(
                                "ADDCLIENTFEATURE",
                                "Update success" + Environment.NewLine + clientFeatures.ToString(),
                                EventLogEntryType.Information);

                            // Returned only after the update call returned.
                            return "Update clientfeatureset success";
                        }
                        catch (Exception ex)
                        {
                            // Update failures are logged the same way as in the merge branch.
                            ConfigLog.EventlogWrite(
                                "ADDCLIENTFEATURE",
                                "Exception: " + ex.Message + Environment.NewLine + ex.GetType().Name,
                                EventLogEntryType.Error);

                            // The error is returned as text here too.
                            return "Update clientfeatureset error" + Environment.NewLine + ex.Message;
                        }
                    }
                }
            }

            // Reached when no organization record was returned, or when that record's Id was
            // Guid.Empty.
            ConfigLog.EventlogWrite(
                "ADDCLIENTFEATURE",
                "AddClientFeature - Ende",
                EventLogEntryType.Information);

            // This text is shared by the "already present" path and the "nothing to update" path.
            return "An update is not required";
        }

        /// <summary>
        /// The RemoveClientFeature that deactivates a CRM client feature
        /// </summary>
        /// <param name="context">Plugin-Context.</param>
        /// <returns>Tracemessage as string.</returns>
        public static string RemoveClientFeatureFCB_DashboardCustomizableRibbon(LocalPluginContext context)
        {
            // Mirrors the add method but takes the feature out; nothing is written when it is
            // absent.
            ConfigLog.EventlogWrite(
                "REMOVECLIENTFEATURE",
                "RemoveClientFeature - Start",
                EventLogEntryType.Information);

            // The same organization fetch as the add method; only the first record is used.
            string query = "<fetch><entity name='organization'><attribute name='clientfeatureset' /></entity></fetch>";

            // retrieve the record with organization service
            EntityCollection orgRecords = context.OrganizationServiceSystem.RetrieveMultiple(
                new FetchExpression(query));

            // Stays Guid.Empty unless a record with a stored set is found, which blocks the
            // update.
            Guid orgUpdateableGuid = Guid.Empty;

            // With no organization record there is nothing to remove.
            if (orgRecords.Entities.Count > 0)
            {
                // retrive the guid and the field content
                if (orgRecords.Entities[0].Contains("clientfeatureset"))
                {
                    // The id is taken only when the attribute exists; without a stored set the
                    // method ends with "not required".
                    orgUpdateableGuid = orgRecords.Entities[0].Id;

                    // Parsing is outside any try, so malformed stored XML throws to the caller.
                    var clientFeatures = XDocument.Parse(
                        orgRecords.Entities[0].Attributes["clientfeatureset"].ToString(),
                        LoadOptions.None);

                    // check if the client feature already exist
                    var count = clientFeatures.Root.Elements("clientfeature").Where(
                        element => element.ToString().Contains("FCB.DashboardCustomizableRibbon")).Count();

                    // Uses the same substring test as the add method, so every element containing
                    // the feature name is matched.
                    if (count > 0)
                    {
                        // we have to remove the client feature
                        clientFeatures.Root.Elements("clientfeature").Where(
                            element => element.ToString().Contains("FCB.DashboardCustomizableRibbon")).Remove();

                        // update records
                        if (orgUpdateableGuid != Guid.Empty)
                        {
                            // Only the write is guarded; the earlier parse and the removal run
                            // unguarded.
                            try
                            {
                                // The retrieved entity is reused, so the update targets the same
                                // organization id.
                                var organization = orgRecords.Entities[0];

                                // Example: a set holding only this feature becomes empty and is
                                // stored as null; a set with two entries keeps the other one
                                // serialized.
                                if (clientFeatures.Root.Elements("clientfeature").Count() > 0)
                                {
                                    organization["clientfeatureset"] = clientFeatures.ToString(SaveOptions.DisableFormatting);
                                }
                                else
                                {
                                    // Null clears the attribute instead of storing an empty
                                    // clientfeatures root.
                                    organization["clientfeatureset"] = null;
                                }

                                // The changed value is written back through the system-level
                                // service used for the read.
                                context.OrganizationServiceSystem.Update(organization);

                                // The log shows the remaining set after removal.
                                ConfigLog.EventlogWrite(
                                    "REMOVECLIENTFEATURE",
                                    "Update success" + Environment.NewLine + clientFeatures.ToString(),
                                    EventLogEntryType.Information);

                                // Returned only after the update call returned.
                                return "Update clientfeatureset success";
                            }
                            catch (Exception ex)
                            {
                                // A failed update is logged as an error entry.
                                ConfigLog.EventlogWrite(
                                    "REMOVECLIENTFEATURE",
                                    "Exception: " + ex.Message + Environment.NewLine + ex.GetType().Name,
                                    EventLogEntryType.Error);

                                // The failure text goes back to the caller.
                                return "Update clientfeatureset error" + Environment.NewLine + ex.Message;
                            }
                        }
                    }
                }
            }

            // Reached when there was no record, no stored set, or no matching element.
            ConfigLog.EventlogWrite(
                "REMOVECLIENTFEATURE",
                "RemoveClientFeature - Ende",
                EventLogEntryType.Information);

            return "An update is not required";
        }

        /// <summary>
        /// The GetClientFeature that get the activation status of a CRM client feature
        /// </summary>
        /// <param name="context">Plugin-Context.</param>
        /// <param name="feature">Feature for example "FCB.DashboardCustomizableRibbon".</param>
        /// <returns>Feature activation status</returns>
        public static bool GetClientFeature(LocalPluginContext context, string feature)
        {
            // Read-only check; it never updates the organization.
            ConfigLog.EventlogWrite(
                "GETCLIENTFEATURE",
                "GetClientFeature - Start",
                EventLogEntryType.Information);

            // Defaults to false, so a missing record or attribute reports the feature as not
            // active.
            bool returnValue = false;

            // The same query as the add and remove methods; only the first record is inspected.
            string query = "<fetch><entity name='organization'><attribute name='clientfeatureset' /></entity></fetch>";

            // retrieve the record with organization service
            EntityCollection orgRecords = context.OrganizationServiceSystem.RetrieveMultiple(
                new FetchExpression(query));

            Guid orgUpdateableGuid = Guid.Empty;

            // With no organization record the result stays false.
            if (orgRecords.Entities.Count > 0)
            {
                // retrive the guid and the field content
                if (orgRecords.Entities[0].Contains("clientfeatureset"))
                {
                    // check if the client feature already exist
                    var count = XDocument.Parse(
                        orgRecords.Entities[0].Attributes["clientfeatureset"].ToString(),
                        LoadOptions.None).Root.Elements("clientfeature").Where(
                        element => element.ToString().Contains(feature)).Count();

                    // True when any clientfeature element's serialized XML contains the passed
                    // text; the value element is not read, and parse errors throw to the caller.
                    if (count > 0)
                    {
                        returnValue = true;
                    }
                }
            }

            // The computed result is logged before it is returned.
            ConfigLog.EventlogWrite(
                "GETCLIENTFEATURE",
                "GetClientFeature - Ende - return: " + returnValue.ToString(),
                EventLogEntryType.Information);

            return returnValue;
        }
        #endregion
    }
}
