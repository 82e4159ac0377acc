/*
 * Builds the answers a TAPI configurator asks a CRM plugin for: a licence request string, the
 * installed solution version, the number of interface records bound to a user, and XML lists of
 * entities, optionally with their string attributes. Each method takes a LocalPluginContext and
 * reads data through FetchXML queries or metadata requests on its organization services. The two
 * entity-list methods also write their result to the event log and a context summary to CRM before
 * returning the XML on one line. CustomizationPrefix is spliced into the entity and attribute
 * names of the count query.
 */
namespace Torvarix.Crm.TapiInterface.Configurator
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Query;
    using System.Text;
    using System.Xml.Linq;
    using Plugin;

    /// <summary>
    /// Klasse mit TAPI-Interface Konfigurator Methoden.
    /// </summary>
    public static partial class TapiMethods
    {
        #region Constants

        /// <summary>
        /// Präfix für alle Optionssetzwerte des Lösungspublishers.
        /// </summary>
        private const int CustomizationValuePrefix = 12215;

        /// <summary>
        /// Schemanamen-Präfix für die Entitäten des Lösungspublishers.
        /// </summary>
        private const string CustomizationPrefix = "donau";

        /// <summary>
        /// Version der Kundenanpassungen.
        /// </summary>
        private const string CustomizationVersion = "9.0.2";

        /// <summary>
        /// Anzeigename des Lösungspublishers.
        /// </summary>
        private const string PublisherFriendlyName = "CRM-Tapi-Interface Customization Publisher";

        /// <summary>
        /// Name des Lösungspublishers.
        /// </summary>
        private const string PublisherUniqueName = "donau_tapipublisher";

        /// <summary>
        /// Anzeigename der Lösung.
        /// </summary>
        private const string SolutionFriendlyName = "CRM-Tapi-Interface Customization Solution";

        /// <summary>
        /// Name der Lösung.
        /// </summary>
        private const string SolutionUniqueName = "donau_tapicustomizations";
        #endregion

        #region CRM-Plugin-Methods

        /// <summary>
        /// Methode um Lizensierungs-Anforderung zu erstellen.
        /// </summary>
        /// <param name="baseLicenseRequest">Basisdaten für Lizensierungsanforderung.</param>
        /// <returns>Lizensierungs-Anforderung als XML-String.</returns>
        public static string CreateLicenceRequest(XElement baseLicenseRequest)
        {
            // The caller's element is changed in place: a "tapilines" child with value "20" is
            // added only when none exists, and an existing one keeps whatever value it has.
            if (baseLicenseRequest.Element("tapilines") == null)
            {
                baseLicenseRequest.Add(new XElement("tapilines", "20"));
            }

            // Unlike the entity lists below, the result keeps XElement's default indented
            // formatting.
            return baseLicenseRequest.ToString();
        }

        /// <summary>
        /// Methode um Version der installierten Lösung zu ermitteln.
        /// </summary>
        /// <param name="context">Der Plugin-Source-Konext.</param>
        /// <returns>Installierte Version der Lösung.</returns>
        public static InterfaceVersion GetInstalledVersion(LocalPluginContext context)
        {
            context.Trace("Funktion: GetInstalledVersion gestartet");
            // The query asks for the version of the solution whose unique name equals the literal
            // "crmtapiinterface", not the SolutionUniqueName constant.
            var fetch =
                "<fetch mapping='logical' version='1.0' >" +
                    "<entity name='solution'>" +
                        "<attribute name='version' />" +
                        "<filter >" +
                            "<condition value='crmtapiinterface' attribute='uniquename' operator='eq' />" +
                        "</filter>" +
                    "</entity>" +
                "</fetch>";
            context.Trace("FetchString: " + fetch.ToString());
            var query = new FetchExpression(fetch);
            // This query runs on OrganizationService, while the count and metadata queries use
            // OrganizationServiceSystem.
            var queryResult = context.OrganizationService.RetrieveMultiple(query);
            context.Trace("GetInstalledVersion - RetriveMultiple ausgeführt - VersionResult - Entities.Count: " + queryResult.Entities.Count.ToString());
            // Records without a version attribute are skipped, and the first remaining one is
            // turned into an InterfaceVersion. With no match, FirstOrDefault yields the type's
            // default value.
            return queryResult.Entities
                       .Where(item => item.Contains("version"))
                       .Select(item => new InterfaceVersion((string)item["version"]))
                       .FirstOrDefault();
        }

        /// <summary>
        /// Methode um Anzahl der über den TAPI-Konfigurator in CRM aktuell konfigurierten TAPIs zu ermitteln.
        /// </summary>
        /// <param name="context">Der Plugin-Source-Konext.</param>
        /// <returns>Aktuell konfigurierten TAPIs.</returns>
        public static string GetTapiLineCount(LocalPluginContext context)
        {
            // Selects only the id of donau_tapiinterface records whose donau_benutzerid is set, so
            // records without a user are not counted.
            var fetch = "<fetch mapping='logical' version='1.0' >" +
                            "<entity name='" + CustomizationPrefix + "_tapiinterface'>" +
                                "<attribute name='" + CustomizationPrefix + "_tapiinterfaceid' />" +
                                "<filter >" +
                                    "<condition attribute='" + CustomizationPrefix + "_benutzerid' operator='not-null' />" +
                                "</filter>" +
                            "</entity>" +
                        "</fetch>";
            var fetchResult = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(fetch));
            // The invariant culture keeps the digits free of culture-specific formatting. For
            // example, five records of which three have a user give the string "3".
            return fetchResult.Entities.Count.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Methode um Pulikations-Entities der Kundenanpassungs-Lösung im CRM-System zu ermitteln.
        /// </summary>
        /// <param name="context">Der Plugin-Source-Konext.</param>
        /// <returns>Nachgefragte Pulikations-Entities.</returns>
        public static string GetPublishTapiEntities(LocalPluginContext context)
        {
            // Variablen deklarieren.
            StringBuilder debugInformation = new StringBuilder();
            debugInformation.AppendLine("GetPublishTapiEntities - Start");

            XElement returnElements = new XElement("entitylist");
            // The solution found by GetCustomizationSolution is passed to
            // Tools.GetCustomizationEntities, and each name returned becomes an entity element
            // with a logicalName attribute. With no entities, the result is an empty entitylist
            // element.
            foreach (var customizationEntity in Tools.GetCustomizationEntities(context, GetCustomizationSolution(context)))
            {
                returnElements.Add(new XElement("entity", new XAttribute("logicalName", customizationEntity)));
            }

            debugInformation.AppendLine();
            debugInformation.AppendLine("return:" + Environment.NewLine + returnElements.ToString() + Environment.NewLine);
            // The debug text, which holds the indented XML, goes to the event log, while CRM
            // receives only the stage, message, primary entity and depth of the plugin call.
            ConfigLog.EventlogWrite("GETPUBLISHTAPIENTITIES", debugInformation.ToString(), EventLogEntryType.Information);
            ConfigLog.WriteLogToCrm(
                context.OrganizationService,
                "GETPUBLISHTAPIENTITIES" + Environment.NewLine +
                "Stage: " + context.PluginExecutionContext.Stage.ToString() + Environment.NewLine +
                "MessageName: " + context.PluginExecutionContext.MessageName + Environment.NewLine +
                "PrimaryEntity: " + context.PluginExecutionContext.PrimaryEntityName + Environment.NewLine +
                "Tiefe: " + context.PluginExecutionContext.Depth.ToString());
            // DisableFormatting returns the XML on a single line without indentation.
            return returnElements.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Methode um TAPI-Entities mit Attributen im CRM-System zu ermitteln.
        /// </summary>
        /// <param name="context">Der Plugin-Source-Konext.</param>
        /// <param name="includeAttributes">Attribute mit zurückgeben.</param>
        /// <returns>Nachgefragte TAPI-Entities/Attributes.</returns>
        public static string GetTapiEntities(LocalPluginContext context, bool includeAttributes)
        {
            // Variablen deklarieren.
            StringBuilder debugInformation = new StringBuilder();
            debugInformation.AppendLine("GetTapiEntities - includeAttributes: " + includeAttributes.ToString() + Environment.NewLine);

            XElement returnElements = new XElement("entitylist");

            // Allgemeine Werte ermitteln
            List<string> customizationEntities = new List<string>();
            // The metadata ids returned here drive the loop below. The names written into
            // customizationEntities are not read again in this method.
            List<Guid> customizationEntityMetaIds = Tools.GetCustomizationEntityMetaIds(context, out customizationEntities);

            // The phonecall and activitypointer entities are taken out of the list so they never
            // appear in the result.
            Guid phonecallMetaId = Tools.GetMetaIdByLogicalName(context, "phonecall");
            if (customizationEntityMetaIds.Contains(phonecallMetaId))
            {
                customizationEntityMetaIds.Remove(phonecallMetaId);
            }

            Guid activitypointerMetaId = Tools.GetMetaIdByLogicalName(context, "activitypointer");
            if (customizationEntityMetaIds.Contains(activitypointerMetaId))
            {
                customizationEntityMetaIds.Remove(activitypointerMetaId);
            }

            // The user's language code selects which label translation Tools.GetLocalizedLabel
            // returns for display names and descriptions.
            int userLcid = Tools.GetUserLcid(context);

            // Abfragen der Entities vorbereiten.
            RetrieveEntityRequest reqEntityDescription = new RetrieveEntityRequest
            {
                EntityFilters = EntityFilters.Attributes,
                RetrieveAsIfPublished = false
            };
            // A single request object is reused. Only its MetadataId changes per entity, while the
            // attribute filter and the choice of published metadata stay fixed.
            foreach (Guid customizationEntityMetaId in customizationEntityMetaIds)
            {
                // Only in this branch is a metadata request sent per entity. Otherwise each entry
                // carries just its metadata id.
                if (includeAttributes)
                {
                    reqEntityDescription.MetadataId = customizationEntityMetaId;
                    RetrieveEntityResponse respEntity =
                        (RetrieveEntityResponse)context.OrganizationServiceSystem.Execute(reqEntityDescription);
                    debugInformation.AppendLine(respEntity.EntityMetadata.LogicalName);
                    XElement attributesElement = new XElement("attributes");
                    // The entity element is added while its attributes element is still empty.
                    // Because the same attributesElement object is filled afterwards, the matches
                    // still end up inside it.
                    returnElements.Add(
                        new XElement(
                            "entity",
                            new XAttribute("metaDataId", customizationEntityMetaId),
                            new XAttribute("logicalName", respEntity.EntityMetadata.LogicalName),
                            new XAttribute("displayName", Tools.GetLocalizedLabel(respEntity.EntityMetadata.DisplayName, userLcid)),
                            attributesElement));
                    foreach (var attribute in respEntity.EntityMetadata.Attributes)
                    {
                        // Only customizable String attributes whose logical name does not begin
                        // with "yomi" are listed. For example, a customizable "firstname" string
                        // is included, while "yomifirstname" is left out. The element's text
                        // content is the localized description.
                        if ((attribute.AttributeType == AttributeTypeCode.String)
                            && attribute.IsCustomizable.Value && !attribute.LogicalName.StartsWith("yomi"))
                        {
                            attributesElement.Add(
                                new XElement(
                                    "attribute",
                                    new XAttribute("logicalName", attribute.LogicalName),
                                    new XAttribute("displayName", Tools.GetLocalizedLabel(attribute.DisplayName, userLcid)),
                                    Tools.GetLocalizedLabel(attribute.Description, userLcid)));
                        }
                    }
                }
                else
                {
                    // Without attributes, no metadata is fetched, so there is no logical or
                    // display name, only the metadataId.
                    returnElements.Add(
                        new XElement(
                            "entity",
                            new XAttribute("metaDataId", customizationEntityMetaId)));
                }
            }

            debugInformation.AppendLine();
            debugInformation.AppendLine("return:" + Environment.NewLine + returnElements.ToString() + Environment.NewLine);
            ConfigLog.EventlogWrite("GETTAPIENTITIES", debugInformation.ToString(), EventLogEntryType.Information);
            // The CRM log entry is written through OrganizationService, although the metadata
            // above was read through OrganizationServiceSystem.
            ConfigLog.WriteLogToCrm(
                context.OrganizationService,
                "GETTAPIENTITIES" + Environment.NewLine +
                "Stage: " + context.PluginExecutionContext.Stage.ToString() + Environment.NewLine +
                "MessageName: " + context.PluginExecutionContext.MessageName + Environment.NewLine +
                "PrimaryEntity: " + context.PluginExecutionContext.PrimaryEntityName + Environment.NewLine +
                "Tiefe: " + context.PluginExecutionContext.Depth.ToString());
            // Same single-line output as the publish list, either with full entity and attribute
            // details or with bare metadata ids depending on includeAttributes.
            return returnElements.ToString(SaveOptions.DisableFormatting);
        }
        #endregion
    }
}
