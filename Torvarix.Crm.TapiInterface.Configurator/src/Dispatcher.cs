/*
 * Routes a configurator request to licence, TAPI entity, attribute, phone field, client feature,
 * cleanup or custom control helpers and returns their string result. The request is an XML element
 * whose method attribute names the operation, and the name is matched case-insensitively through
 * ToUpperInvariant. Child elements supply the parameters, and a missing element usually just
 * leaves the result empty. Most known operations then buffer their method name and result through
 * ConfigLog.EventlogWrite. That buffer only reaches CRM when ConfigLog.WriteLogToCrm runs, which
 * in this class happens only in the UPDATETAPIENTITIESPREPARE branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Torvarix.Crm.TapiInterface;

namespace Torvarix.Crm.TapiInterface.Configurator
{
    /// <summary>
    ///     Description for Dispatcher.
    /// </summary>
    public class Dispatcher : IDisposable
    {
        /// <summary>
        ///     Name des Interfaces
        /// </summary>

        #region - Attribute
        private const string InterfaceName = "TapiInterface";
        /// <summary>
        /// Passed as this interface's code to the licence import, the licence info lookup and the
        /// licence request builder.
        /// </summary>
        private const int InterfaceCode = 946410002;

        #endregion - Attribute

        #region - Main Method
        #region - ExecuteMethod
        /// <summary>
        /// Returns an empty string when the method attribute is missing, when the method is
        /// unknown, or when the chosen operation yields nothing. Operation exceptions propagate
        /// unless a branch catches them.
        /// </summary>
        public string ExecuteMethod(Plugin.LocalPluginContext localContext, XElement rootNode)
        {
            var methodAttribute = rootNode.Attribute("method");
            if (methodAttribute == null)
            {
                // Goes to the plugin context trace; the line after it adds a separate entry to the
                // ConfigLog buffer.
                localContext.Trace("ExecuteMethod - methodAttribute is empty");
                ConfigLog.EventlogWrite("Dispatcher - return", System.Diagnostics.EventLogEntryType.Information);
                return string.Empty;
            }
            string result = string.Empty;

            localContext.Trace("Method: " + methodAttribute.Value.ToUpperInvariant() + Environment.NewLine + "Parameter: " + rootNode.ToString());

            switch (methodAttribute.Value.ToUpperInvariant())
            {
                case "IMPORTLICENCE":
                    // Without a licencekey child the import is skipped and the result stays empty.
                    // IMPORTLICENCE is also excluded from the trailing log, so nothing is buffered
                    // for it.
                    var node = rootNode.Element("licencekey");
                    if (node != null)
                        result = CommonMethods.ImportLicence(localContext, node.Value, InterfaceCode);
                    break;
                case "GETLICENCEINFO":
                    result = CommonMethods.GetLicenceInfo(localContext, InterfaceCode);
                    break;
                case "GETENTITYLIST":
                    result = CommonMethods.GetEntityList(localContext);
                    break;
                case "TEST":
                    result = "Successful";
                    break;
                case "GETVERSION":
                    // Failures are only traced, so GETVERSION returns an empty string instead of
                    // throwing, and that empty result is still buffered by the trailing log call.
                    try
                    {
                        result = TapiMethods.GetInstalledVersion(localContext).ToString();
                    }
                    catch (System.Runtime.Serialization.SerializationException serE)
                    {
                        localContext.Trace("Dispacher.ExecuteMethode GETVERSION: SerializationException - Message: " + serE.Message + " - StackTrace: " + serE.StackTrace);
                    }
                    catch (System.ServiceModel.FaultException fE)
                    {
                        localContext.Trace("Dispacher.ExecuteMethode GETVERSION: FaultException - Message: " + fE.Message + " - StackTrace: " + fE.StackTrace);
                    }
                    catch (Exception e)
                    {
                        localContext.Trace("Dispacher.ExecuteMethode GETVERSION: Exception - Message: " + e.Message + " - ExceptionType: " + e.GetType().Name + " - StackTrace: " + e.StackTrace);
                    }
                    break;
                case "GETCRMVERSION":
                    result = Tools.GetCrmVersion(localContext).ToString();
                    break;
                case "CREATELICENCEREQEUEST":
                    // Unlike GETVERSION, GetInstalledVersion is not guarded here, so its
                    // exceptions reach the caller of ExecuteMethod.
                    var licenceRequest = CommonMethods.GetBaseLicenceRequest(localContext, InterfaceName,
                    InterfaceCode, TapiMethods.GetInstalledVersion(localContext));
                    result = TapiMethods.CreateLicenceRequest(licenceRequest);
                    break;
                case "SETPHONETIMEFIELDS":
                    XElement phoneTimeFieldsNode = rootNode.Element("phoneTimeFields");
                    // Without a phoneTimeFields element nothing is changed. Otherwise start, end
                    // and duration each default to an empty string when their element is missing,
                    // and SetPhoneTimeFields receives whatever was found. The result stays empty
                    // either way.
                    if (phoneTimeFieldsNode != null)
                    {
                        string startField = string.Empty;
                        XElement start = phoneTimeFieldsNode.Element("start");
                        if (start != null)
                            startField = start.Value;

                        string endField = string.Empty;
                        XElement end = phoneTimeFieldsNode.Element("end");
                        if (end != null)
                            endField = end.Value;

                        string duration = string.Empty;
                        XElement duratEnd = phoneTimeFieldsNode.Element("duration");
                        if (duratEnd != null)
                            duration = duratEnd.Value;

                        TapiMethods.SetPhoneTimeFields(localContext, startField, endField, duration);
                    }
                    break;
                case "GETPHONETIMEFIELDS":
                    result = TapiMethods.GetPhoneTimeFields(localContext);
                    break;
                case "GETPHONEATTRIBUTES":
                    result = TapiMethods.GetPhoneAttributes(localContext);
                    break;
                case "GETTAPIENTITIES":
                    // A missing or unparseable includeAttributes element leaves false, because
                    // bool.TryParse sets false on failure. For example, "TRUE" parses as true
                    // (case-insensitive), while "1" gives false.
                    bool includeAttributes = false;
                    XElement includeAttributesNode = rootNode.Element("includeAttributes");
                    if (includeAttributesNode != null)
                        bool.TryParse(includeAttributesNode.Value, out includeAttributes);
                    result = TapiMethods.GetTapiEntities(localContext, includeAttributes);
                    break;
                case "GETCLIENTFEATURE":
                    bool clientFeature = TapiMethods.GetClientFeature(localContext, "FCB.DashboardCustomizableRibbon");
                    // Yields "True" or "False" for the fixed ribbon feature name.
                    result = clientFeature.ToString();
                    break;
                case "ADDCLIENTFEATURE":
                    result = TapiMethods.AddClientFeatureFCB_DashboardCustomizableRibbon(localContext);
                    break;
                case "REMOVECLIENTFEATURE":
                    result = TapiMethods.RemoveClientFeatureFCB_DashboardCustomizableRibbon(localContext);
                    break;
                case "UPDATETAPIENTITIESPREPARE":
                    var entityMetaIdListPre = new List<Guid>();
                    var xEntityListPre = rootNode.Element("entitylist");

                    if (xEntityListPre != null)
                    {
                        // Keeps only entity children whose metaDataId attribute parses as a Guid
                        // and silently skips the rest. Each accepted id is buffered under the
                        // UPDATETAPIENTITIESPREPARE method name.
                        foreach (var metaIdPre in xEntityListPre.Elements("entity").Select(entityNode => entityNode.Attribute("metaDataId")).Where(metaIdAttribute => metaIdAttribute != null))
                        {
                            Guid entityIdPre;
                            if (Guid.TryParse(metaIdPre.Value, out entityIdPre))
                            {
                                ConfigLog.EventlogWrite("UPDATETAPIENTITIESPREPARE", "Add metaId: " + entityIdPre, System.Diagnostics.EventLogEntryType.Information);
                                entityMetaIdListPre.Add(entityIdPre);
                            }
                        }
                    }

                    ConfigLog.EventlogWrite("UPDATETAPIENTITIESPREPARE", "EntityList.Count: " + entityMetaIdListPre.Count, System.Diagnostics.EventLogEntryType.Information);
                    // Flushes the buffer before the prepare step runs, adding the execution stage,
                    // message name, primary entity and depth. The flush includes entries just
                    // added and any left over from earlier calls. With the switch off it only
                    // clears the buffer; if it throws, the prepare step does not run.
                    ConfigLog.WriteLogToCrm(localContext.OrganizationService, "UPDATETAPIENTITIESPREPARE - EntityList" + Environment.NewLine + "Stage: " + localContext.PluginExecutionContext.Stage + Environment.NewLine + "MessageName: " + localContext.PluginExecutionContext.MessageName + Environment.NewLine + "PrimaryEntity: " + localContext.PluginExecutionContext.PrimaryEntityName + Environment.NewLine + "Tiefe: " + localContext.PluginExecutionContext.Depth, string.Empty, null, System.Diagnostics.EventLogEntryType.Information);

                    result = TapiMethods.UpdateTapiEntitiesPrepare(localContext, entityMetaIdListPre);
                    break;
                case "GETPUBLISHTAPIENTITIES":
                    result = TapiMethods.GetPublishTapiEntities(localContext);
                    break;
                case "PUPBLISHTAPIENTITIES":
                    TapiMethods.PublishTapiEntities(localContext);
                    break;
                case "UPDATETAPIENTITIESFINISH":
                    // This overload does not set PlugInMethod, so the name left by an earlier call
                    // stays in place until the next named entry.
                    ConfigLog.EventlogWrite("UPDATETAPIENTITIESFINISH - Start", System.Diagnostics.EventLogEntryType.Information);
                    var entityMetaIdListFinish = new List<Guid>();
                    var xEntityListFinish = rootNode.Element("entitylist");

                    if (xEntityListFinish != null)
                    {
                        foreach (var metaIdFinish in xEntityListFinish.Elements("entity").Select(entityNode => entityNode.Attribute("metaDataId")).Where(metaIdAttribute => metaIdAttribute != null))
                        {
                            Guid entityIdFinish;
                            // Unlike the prepare branch, accepted ids are not buffered one by one;
                            // only their count is logged.
                            if (Guid.TryParse(metaIdFinish.Value, out entityIdFinish))
                                entityMetaIdListFinish.Add(entityIdFinish);
                        }
                    }

                    ConfigLog.EventlogWrite("UPDATETAPIENTITIESFINISH", "EntityList.Count: " + entityMetaIdListFinish.Count, System.Diagnostics.EventLogEntryType.Information);
                    result = TapiMethods.UpdateTapiEntitiesFinish(localContext, entityMetaIdListFinish);
                    break;
                case "GETTAPIATTRIBUTES":
                    XElement directionNodeGetAttributes = rootNode.Element("direction");
                    // Without a direction element the result stays empty, but the trailing log
                    // still runs for this method.
                    if (directionNodeGetAttributes == null)
                        break;
                    var directionGetAttributes = directionNodeGetAttributes.Value;
                    result = TapiMethods.GetTapiAttributes(localContext, directionGetAttributes);
                    break;
                case "UPDATETAPIATTRIBUTES":
                    var directionNode = rootNode.Element("direction");
                    var entityNodes = rootNode.Element("entitylist");
                    var entities = new Dictionary<string, List<string>>();
                    // Both direction and entitylist are required; without either one the result
                    // stays empty and no update happens.
                    if (directionNode == null || entityNodes == null)
                        break;

                    foreach (var xnode in entityNodes.Elements("entity"))
                    {
                        var entityLogicalName = xnode.Attribute("logicalName");
                        if (entityLogicalName != null)
                        {
                            var attributeList = new List<string>();
                            // Descendants collects attribute elements at any depth below the
                            // entity, and those without logicalName are skipped, so an entity can
                            // map to an empty list.
                            foreach (var attributeDescendant in xnode.Descendants("attribute"))
                            {
                                var attribLogicalName = attributeDescendant.Attribute("logicalName");
                                if (attribLogicalName != null)
                                {
                                    attributeList.Add(attribLogicalName.Value);
                                }
                            }
                            // Dictionary.Add throws ArgumentException if two entity elements share
                            // a logicalName, and nothing in this branch catches it.
                            entities.Add(entityLogicalName.Value, attributeList);
                        }
                    }
                    result = TapiMethods.UpdateTapiAttributes(localContext, entities, directionNode.Value);
                    break;
                case "GETTAPILINECOUNT":
                    result = TapiMethods.GetTapiLineCount(localContext);
                    break;
                case "CLEANUP":
                    // The installed version string feeds both deletions. The result lists the web
                    // resource output, then the version, then the assembly output, each on its own
                    // line. The trailing log sets PlugInMethod to CLEANUP, which lets the next
                    // WriteLogToCrm create a missing WriteConfigLog switch record.
                    string version = TapiMethods.GetInstalledVersion(localContext).ToString();
                    result = TapiMethods.DeleteOldTapiWebsecources(localContext, version);
                    result += Environment.NewLine + "installierte Version: " + version;
                    result += Environment.NewLine + TapiMethods.DeleteOldPlugInAssemblies(localContext, version);
                    break;
                case "CHECKTAPICUSTOMCONTROL":
                    {
                        bool check = TapiCustomControl.CheckTapiCustomControl(localContext);
                        // Returns "TRUE" or "FALSE".
                        result = check.ToString().ToUpper();
                        break;
                    }
                case "ADDTAPICUSTOMCONTROL":
                    try
                    {
                        result = TapiCustomControl.AddTapiCustomControl(localContext);
                    }
                    catch (Exception e)
                    {
                        // Failures are buffered as Error entries and not rethrown, so a failed add
                        // returns an empty result. The Error type only marks the buffered text;
                        // the saved record's type comes from the entryType passed to
                        // WriteLogToCrm.
                        string traceMessage = "ADDTAPICUSTOMCONTROL Exception: " + e.Message + Environment.NewLine +
                                       e.StackTrace;
                        ConfigLog.EventlogWrite("ADDTAPICUSTOMCONTROL", traceMessage,
                            System.Diagnostics.EventLogEntryType.Error);
                    }
                    break;
                case "DELETETAPICUSTOMCONTROL":
                    try
                    {
                        result = TapiCustomControl.DeleteAllTapiCustomControls(localContext);
                    }
                    catch (Exception e)
                    {
                        // Same handling as the add branch: the error is buffered, not rethrown,
                        // and the result stays empty.
                        string traceMessage = "DELETETAPICUSTOMCONTROL Exception: " + e.Message + Environment.NewLine +
                                       e.StackTrace;
                        ConfigLog.EventlogWrite("DELETETAPICUSTOMCONTROL", traceMessage,
                            System.Diagnostics.EventLogEntryType.Error);
                    }
                    break;
                default:
                    // Unknown methods return here and skip the logging below, so they leave no
                    // buffered entry.
                    return result;
            }

            // The listed methods skip the trailing log entry; UPDATETAPIENTITIESPREPARE has
            // already buffered and flushed its own entries.
            if (methodAttribute.Value.ToUpperInvariant() != "GETENTITYLIST"
                && methodAttribute.Value.ToUpperInvariant() != "GETTAPIENTITIES"
                && methodAttribute.Value.ToUpperInvariant() != "GETPUBLISHTAPIENTITIES"
                && methodAttribute.Value.ToUpperInvariant() != "GETPHONEATTRIBUTES"
                && methodAttribute.Value.ToUpperInvariant() != "IMPORTLICENCE"
                && methodAttribute.Value.ToUpperInvariant() != "UPDATETAPIENTITIESPREPARE")
            {
                // For the two attribute operations, the method tag also includes rootNode.Value,
                // the joined text of all descendant elements. For example, a request whose only
                // text is a direction element containing abc gives the tag "GETTAPIATTRIBUTES -
                // abc". Every logged entry puts the result on a new line after the method name.
                if (methodAttribute.Value.ToUpperInvariant() == "UPDATETAPIATTRIBUTES" || methodAttribute.Value.ToUpperInvariant() == "GETTAPIATTRIBUTES")
                    ConfigLog.EventlogWrite(methodAttribute.Value.ToUpperInvariant() + " - " + rootNode.Value, methodAttribute.Value.ToUpperInvariant() + Environment.NewLine + result, System.Diagnostics.EventLogEntryType.Information);
                else
                    ConfigLog.EventlogWrite(methodAttribute.Value.ToUpperInvariant(), methodAttribute.Value.ToUpperInvariant() + Environment.NewLine + result, System.Diagnostics.EventLogEntryType.Information);
            }
            return result;
        }
        #endregion - ExecuteMethod
        #endregion - Main Method

        /// <summary>
        /// The class holds no resources, so disposing does nothing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
