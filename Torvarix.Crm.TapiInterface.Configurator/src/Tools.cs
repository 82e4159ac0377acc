/*
 * Static helpers that query and maintain the CRM organization for the TAPI configurator. Most
 * methods build a FetchXML string, run it through one of the context's organization services, and
 * reduce the result to ids, names, yes/no flags or a map of parsed forms. Entity lookups translate
 * between metadata ids and logical names, and the form lookups parse each form's XML into
 * SystemForm objects. The Remove* methods delete plugin registrations in dependency order: images,
 * then steps, then assemblies. The class has no fields, so calls share no state beyond the
 * organization they query.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Metadata.Query;

namespace Torvarix.Crm.TapiInterface.Configurator
{
    public static class Tools
    {
        /// <summary>
        /// Lists the object ids of all component type 1 rows in the given solution.
        /// GetCustomizationEntities joins the same filter to the entity table, so these ids are
        /// entity metadata ids. The value is read straight from Attributes, so a row without
        /// objectid throws KeyNotFoundException. A solution with no such components gives an empty
        /// list.
        /// </summary>
        public static List<Guid> GetCustomizationEntityMetaIds(Plugin.LocalPluginContext context, Guid customizationSolutionId)
        {
            return context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression("<fetch mapping='logical' version='1.0' >" +
                                                                            "<entity name='solutioncomponent'>" +
                                                                            "<filter >" +
                                                                            "<condition value='" + customizationSolutionId.ToString() + "' attribute='solutionid' operator='eq' />" +
                                                                            "<condition value='1' attribute='componenttype' operator='eq' />" +
                                                                            "</filter>" +
                                                                            "<attribute name='objectid' />" +
                                                                            "</entity>" +
                                                                            "</fetch>")).Entities.Select(entity => (Guid)entity.Attributes["objectid"]).ToList();
        }
        /// <summary>
        /// Finds entities whose forms reference the donau_/tapi/Form.js script by searching the
        /// formxml text. It returns their metadata ids and hands the distinct logical names it
        /// found back through outEntityList.
        /// </summary>
        public static List<Guid> GetCustomizationEntityMetaIds(Plugin.LocalPluginContext context, out List<string> outEntityList)
        {
            List<Guid> entitymetaids = new List<Guid>();

            // In the LIKE pattern, [_] matches a literal underscore, because a bare _ is a
            // single-character wildcard. The order on objecttypecode only groups forms by entity;
            // the de-duplication below does not depend on it.
            string query = "<fetch mapping='logical' version='1.0'><entity name='systemform'><attribute name='name' /><attribute name='objecttypecode' /><attribute name='formxml' /><filter><condition attribute='formxml' operator='like' value='%donau[_]/tapi/Form.js%' /></filter><order attribute='objecttypecode' /></entity></fetch>";
            EntityCollection forms = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(query));

            List<string> entityList = new List<string>();

            if (forms.Entities.Count > 0)
            {

                foreach (Entity form in forms.Entities)
                {
                    if (form.Contains("objecttypecode"))
                    {
                        // The value is treated as the entity logical name, since it is passed to
                        // GetMetaIdByLogicalName below. Several forms of one entity collapse to
                        // one entry, so three account forms give the single name account.
                        string formFor = form["objecttypecode"].ToString();
                        if (!entityList.Contains(formFor))
                        {
                            entityList.Add(formFor);
                        }
                    }
                }
            }

            foreach (string entityLogicalname in entityList)
            {
                // These three entities are left out of the returned ids but stay in outEntityList,
                // so the two outputs can differ. Example: the names account and phonecall give one
                // id but two names.
                if (entityLogicalname != "donau_tapiprotocol" &&
                    entityLogicalname != "donau_tapiinterface" &&
                    entityLogicalname != "phonecall")
                {
                    // Each remaining name costs one metadata request. The Contains check keeps the
                    // id list free of repeats, including repeated Guid.Empty results.
                    Guid entityMetaId = Tools.GetMetaIdByLogicalName(context, entityLogicalname);
                    if (!entitymetaids.Contains(entityMetaId))
                    {
                        entitymetaids.Add(entityMetaId);
                    }
                }
            }

            // outEntityList is assigned only after both loops, so a call that returns normally
            // always sets it, even to an empty list.
            outEntityList = entityList;


            return entitymetaids;

        }

        /// <summary>
        /// Returns true only when exactly one entity component with this object id belongs to a
        /// solution with the given unique name; zero or several matches give false. The solution
        /// link is an inner join and restricts the rows. The entity link adds a logicalname column
        /// that the result does not read. SecurityElement.Escape keeps quotes and angle brackets in
        /// the name from breaking the FetchXML attribute.
        /// </summary>
        public static bool IsEntityInSolution(Plugin.LocalPluginContext context, Guid entityId, string solutionUniqueName)
        {
            string query = "<fetch mapping='logical' version='1.0'>" +
                            "<entity name='solutioncomponent'>" +
                            "<attribute name='objectid' />" +
                            "<filter type='and'>" +
                            "<condition attribute='componenttype' operator='eq' value='1' />" +
                            "<condition attribute='objectid' operator='eq' value='" + entityId.ToString() + "' />" +
                            "</filter>" +
                            "<link-entity name='solution' from='solutionid' to='solutionid'>" +
                            "<filter><condition attribute='uniquename' operator='eq' value='" + SecurityElement.Escape(solutionUniqueName) + "' /></filter>" +
                            "</link-entity>" +
                            "<link-entity name='entity' from='entityid' to='objectid' alias='entity'>" +
                            "<attribute name='logicalname' />" +
                            "</link-entity>" +
                            "</entity>" +
                            "</fetch>";

            EntityCollection solutionMembers = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(query));

            if (solutionMembers.Entities.Count == 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts ribbondiff rows matching any of three fixed diff ids, joined by an or filter. It
        /// returns true only for a count of exactly three, so a partial set gives false, and so
        /// does any count above three. The {!EntityLogicalName} text is part of the stored id and
        /// is matched literally, not substituted.
        /// </summary>
        public static bool CheckOldRibbonDiff(Plugin.LocalPluginContext context)
        {
            string query = "<fetch>" +
                                "<entity name='ribbondiff'>" +
                                "<filter type='or'>" +
                                   "<condition attribute='diffid' operator='eq' value='donau_tapi.{!EntityLogicalName}.MainTab.Management.Button.InCall.CustomAction' />" +
                                   "<condition attribute='diffid' operator='eq' value='donau_tapi.BasicHomeTab.Button.InCall.CustomAction' />" +
                                   "<condition attribute='diffid' operator='eq' value='donau_tapi.DashboardTab.Button.InCall.CustomAction' />" +
                                "</filter>" +
                                "</entity>" +
                            "</fetch>";

            EntityCollection ribbondiff = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(query));

            return (ribbondiff.Entities.Count == 3) ? true : false;
        }

        /// <summary>
        /// True only when exactly one ribbondiff row carries the single application-ribbon diff id;
        /// no row, or more than one, gives false.
        /// </summary>
        public static bool CheckNewRibbonDiff(Plugin.LocalPluginContext context)
        {
            string query = "<fetch>" +
                                "<entity name='ribbondiff'>" +
                                "<filter>" +
                                   "<condition attribute='diffid' operator='eq' value='donau_tapi.applicationribbon.Button.InCall.CustomAction' />" +
                                "</filter>" +
                                "</entity>" +
                            "</fetch>";

            EntityCollection ribbondiff = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(query));

            return (ribbondiff.Entities.Count == 1) ? true : false;
        }

        /// <summary>
        /// Looks for ribboncommand rows of the given entity whose command definition text contains
        /// donau_tapi_DirectCall, with [_] again matching literal underscores. The method reports
        /// true only when exactly one such command exists for that entity.
        /// </summary>
        public static bool CheckDirectCallConfig(Plugin.LocalPluginContext context, string logicalName)
        {
            string query = "<fetch mapping='logical' version='1.0'>" +
                            "<entity name='ribboncommand'>" +
                            "<attribute name='entity' />" +
                            "<attribute name='command' />" +
                            "<filter type='and'>" +
                            "<condition attribute='commanddefinition' operator='like' value='%donau[_]tapi[_]DirectCall%' />" +
                            "<condition attribute='entity' operator='eq' value='" + SecurityElement.Escape(logicalName) + "' />" +
                            "</filter>" +
                            "</entity>" +
                            "</fetch>";

            EntityCollection ribbondiff = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(query));

            return (ribbondiff.Entities.Count == 1) ? true : false;
        }

        /// <summary>
        /// Uses the same solution filter as the first GetCustomizationEntityMetaIds but returns
        /// logical names instead of ids. Linked columns come back as AliasedValue under the key
        /// alias.column, here entity.logicalname, which is why the value is unwrapped before the
        /// cast. Because the link is an inner join, components without a matching entity row drop
        /// out.
        /// </summary>
        public static List<string> GetCustomizationEntities(Plugin.LocalPluginContext context, Guid customizationSolutionId)
        {
            string query = "<fetch mapping='logical' version='1.0'>" +
                            "<entity name='solutioncomponent'>" +
                            "<filter>" +
                            "<condition value='" + customizationSolutionId.ToString() + "' attribute='solutionid' operator='eq' />" +
                            "<condition value='1' attribute='componenttype' operator='eq' />" +
                            "</filter>" +
                            "<attribute name='objectid' />" +
                            "<link-entity name='entity' from='entityid' to='objectid' alias='entity'>" +
                            "<attribute name='logicalname' />" +
                            "</link-entity>" +
                            "</entity>" +
                            "</fetch>";
            return context.OrganizationServiceSystem
                            .RetrieveMultiple(new FetchExpression(query))
                            .Entities.Select(entity => (string)((AliasedValue)entity.Attributes["entity.logicalname"]).Value).ToList();

        }

        /// <summary>
        /// Resolves a metadata id to a logical name with one RetrieveEntityRequest.
        /// RetrieveAsIfPublished set to false reads the published metadata, so unpublished changes
        /// are not seen.
        /// </summary>
        public static string GetLogicalNameByMetaId(Plugin.LocalPluginContext context, Guid metadataId)
        {
            RetrieveEntityRequest retrieveMetadataEntityRequest = new RetrieveEntityRequest()
            {
                // Filter nach meta-id
                MetadataId = metadataId,
                RetrieveAsIfPublished = false
            };

            return ((RetrieveEntityResponse)context.OrganizationServiceSystem.Execute(retrieveMetadataEntityRequest)).EntityMetadata.LogicalName;
        }

        /// <summary>
        /// The reverse of GetLogicalNameByMetaId. MetadataId is nullable on EntityMetadata; a
        /// missing value becomes Guid.Empty, and GetCustomizationEntityMetaIds would then add it to
        /// its list like any other id.
        /// </summary>
        public static Guid GetMetaIdByLogicalName(Plugin.LocalPluginContext context, string logicalName)
        {
            RetrieveEntityRequest retrieveMetadataEntityRequest = new RetrieveEntityRequest()
            {
                LogicalName = logicalName,
                RetrieveAsIfPublished = false
            };

            Guid? result = ((RetrieveEntityResponse)context.OrganizationServiceSystem.Execute(retrieveMetadataEntityRequest)).EntityMetadata.MetadataId;

            return result.HasValue ? result.Value : Guid.Empty;
        }

        /// <summary>
        /// An exact language-code match wins first. For example, lcid 1031 with entries for 1033
        /// and 1031 returns the 1031 text, whatever the user label is. With no match it falls back
        /// to UserLocalizedLabel, and with no user label it returns an empty string. Iterating
        /// LocalizedLabels assumes the collection is present.
        /// </summary>
        public static string GetLocalizedLabel(Microsoft.Xrm.Sdk.Label label, int lcid)
        {
            foreach (LocalizedLabel current in label.LocalizedLabels)
            {
                if (current.LanguageCode == lcid)
                {
                    return current.Label;
                }
            }
            if (label.UserLocalizedLabel == null)
            {
                return string.Empty;
            }
            return label.UserLocalizedLabel.Label;
        }

        /// <summary>
        /// Same removal, matching on the attribute named Id.
        /// </summary>
        public static void RemoveDuplicate(XElement source, XElement searchElement)
        {
            RemoveDuplicate(source, searchElement, "Id");
        }

        /// <summary>
        /// Deletes from source every descendant with searchElement's element name whose idAttribute
        /// value equals searchElement's. Afterwards, no element of that name and id remains under
        /// source. Descendants that lack the attribute are kept, and if searchElement itself lacks
        /// it, nothing is removed. The comparison is ordinal and case-sensitive. If searchElement
        /// is itself a descendant of source, it is removed as well.
        /// </summary>
        public static void RemoveDuplicate(XElement source, XElement searchElement, string idAttribute)
        {

            // Early exit when no element of that name exists anywhere under source.
            if (!source.Descendants(searchElement.Name).Any())
            {
                return;
            }

            XAttribute searchIdNode = searchElement.Attribute(idAttribute);
            if (searchIdNode == null)
            {
                return;
            }

            // The System.Xml.Linq Remove extension copies the sequence before detaching the nodes.
            // Removing elements while the lazy Descendants query is being read therefore does not
            // disturb the enumeration.
            source.Descendants(searchElement.Name)
                .Where(descendant =>
                    {
                        XAttribute descendantIdNode = descendant.Attribute(idAttribute);
                        return (
                            descendantIdNode != null && descendantIdNode.Value == searchIdNode.Value);
                    })
                .Remove();
        }

        /// <summary>
        /// Uses the executing user's id from the plugin execution context when one exists;
        /// otherwise it asks OrganizationService with a WhoAmI request. It then reads localeid from
        /// that user's usersettings row.
        /// </summary>
        public static int GetUserLcid(Plugin.LocalPluginContext context)
        {
            Guid userId = (context.PluginExecutionContext != null) ? context.PluginExecutionContext.UserId : ((WhoAmIResponse)context.OrganizationService.Execute(new WhoAmIRequest { })).UserId;

            EntityCollection UserSettingsEntities = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression("<fetch mapping='logical' version='1.0' ><entity name='usersettings'><attribute name='localeid' /><filter ><condition value='" + userId.ToString() + "' attribute='systemuserid' operator='eq' /></filter></entity></fetch>"));
            // Only the first row is read, and 1033 is returned when none is found. The int cast
            // throws if a found row lacks localeid.
            return (UserSettingsEntities.Entities.Count > 0) ? (int)UserSettingsEntities.Entities[0].Attributes["localeid"] : 1033;
        }

        /// <summary>
        /// One systemform record as built by the two form methods. FormXml holds the already parsed
        /// form definition, so callers can work on it as an XElement tree.
        /// </summary>
        public class SystemForm
        {
            public Guid FormId { get; set; }
            public XElement FormXml { get; set; }
            public FormType FormType { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// The values mirror the systemform type option values the form methods cast. Any other
        /// option value still casts into this enum without error, but both methods filter it out.
        /// </summary>
        public enum FormType
        {
            Unknown = 0,
            Main = 2,
            Mobile = 5
        }

        /// <summary>
        /// Fetches every type 2 form of all entities and filters by entity in memory. It compares
        /// objecttypecode with the lower-cased objectNameNode, so Account matches forms whose code
        /// is account. A form is kept only if it has an id, parsed XML and a Main or Mobile type.
        /// The result is keyed by form id.
        /// </summary>
        public static Dictionary<Guid, SystemForm> GetSystemForms(Plugin.LocalPluginContext context, string objectNameNode)
        {
            Dictionary<Guid, SystemForm> systemForms = new Dictionary<Guid, SystemForm>();

            string formQuery = "<fetch mapping='logical' version='1.0'>" +
                    "<entity name='systemform'>" +
                    "<all-attributes />" +
                    "<filter type='and'>" +
                        "<condition attribute='type' operator='in'>" +
                        "<value>2</value>" +
                        "</condition>" +
                    "</filter>" +
                    "</entity>" +
                    "</fetch>";

            // The entity name and the full query go to ConfigLog before the call, and the row
            // count after it, so a run can be traced in the log.
            ConfigLog.EventlogWrite("GetSystemForms: " + objectNameNode + Environment.NewLine + formQuery, EventLogEntryType.Information);

            EntityCollection formResult = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(formQuery));

            ConfigLog.EventlogWrite("GetSystemForms - formResult.Entities.Count: " + formResult.Entities.Count.ToString(), EventLogEntryType.Information);

            foreach (Entity entity in formResult.Entities)
            {
                if (entity.Contains("objecttypecode"))
                {
                    // Only the argument is lower-cased; a stored code containing upper case would
                    // not match. The cast assumes objecttypecode arrives as a string.
                    if ((string)entity["objecttypecode"] == objectNameNode.ToLowerInvariant())
                    {
                        Guid Id = Guid.Empty;
                        if (entity.Contains("formid"))
                        {
                            Id = (Guid)entity["formid"];
                        }

                        XElement formXml = null;
                        if (entity.Contains("formxml"))
                        {
                            // XElement.Parse throws on malformed form XML. That aborts the whole
                            // call rather than skipping the one form.
                            formXml = XElement.Parse((string)entity["formxml"]);
                        }

                        FormType type = FormType.Unknown;
                        if (entity.Contains("type"))
                        {
                            type = (FormType)((OptionSetValue)entity["type"]).Value;
                        }

                        string name = String.Empty;
                        if (entity.Contains("name"))
                        {
                            name = entity["name"].ToString();
                        }

                        // Forms that lack an id or XML, or have another type, are dropped without
                        // a log entry.
                        if (Id != Guid.Empty && formXml != null && (type == FormType.Main || type == FormType.Mobile))
                        {
                            systemForms.Add(Id, new SystemForm { FormId = Id, FormType = type, FormXml = formXml, Name = name });
                        }
                    }
                }
                else
                {
                    // Rows without objecttypecode are only logged, never added.
                    ConfigLog.EventlogWrite("GetSystemForms - not contains objecttypecode", EventLogEntryType.Information);
                }
            }

            return systemForms;
        }

        /// <summary>
        /// Returns the same shape as GetSystemForms, but the entity filter runs on the server
        /// through an objecttypecode condition. Only matching forms are transferred, and the
        /// argument is escaped rather than lower-cased, so its case is passed through as given.
        /// </summary>
        public static Dictionary<Guid, SystemForm> GetSystemFormsByObjectTypecode(Plugin.LocalPluginContext context, string objectTypeCode)
        {
            Dictionary<Guid, SystemForm> systemForms = new Dictionary<Guid, SystemForm>();

            string formQuery = "<fetch mapping='logical' version='1.0'>" +
                    "<entity name='systemform'>" +
                    "<all-attributes />" +
                    "<filter type='and'>" +
                        "<condition attribute='type' operator='in'>" +
                        "<value>2</value>" +
                        "</condition>" +
                        "<condition attribute='objecttypecode' operator='eq' value='" + SecurityElement.Escape(objectTypeCode) + "' />" +
                    "</filter>" +
                    "</entity>" +
                    "</fetch>";

            ConfigLog.EventlogWrite("GetSystemFormsByObjectTypecode: " + objectTypeCode + Environment.NewLine + formQuery, EventLogEntryType.Information);

            EntityCollection formResult = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(formQuery));

            ConfigLog.EventlogWrite("GetSystemFormsByObjectTypecode - formResult.Entities.Count: " + formResult.Entities.Count.ToString(), EventLogEntryType.Information);

            foreach (Entity entity in formResult.Entities)
            {

                Guid Id = Guid.Empty;
                if (entity.Contains("formid"))
                {
                    Id = (Guid)entity["formid"];
                }

                XElement formXml = null;
                if (entity.Contains("formxml"))
                {
                    formXml = XElement.Parse((string)entity["formxml"]);
                }

                FormType type = FormType.Unknown;
                if (entity.Contains("type"))
                {
                    type = (FormType)((OptionSetValue)entity["type"]).Value;
                }

                string name = String.Empty;
                if (entity.Contains("name"))
                {
                    name = entity["name"].ToString();
                }

                if (Id != Guid.Empty && formXml != null)
                {
                    if (type == FormType.Main || type == FormType.Mobile)
                    {
                        systemForms.Add(Id, new SystemForm { FormId = Id, FormType = type, FormXml = formXml, Name = name });
                    }
                }

            }

            return systemForms;
        }

        public static DeploymentType GetDeploymentType(Plugin.LocalPluginContext context)
        {
            Regex regexAssembly = new Regex(@"[^,]*", RegexOptions.IgnoreCase);


            // ########################################
            // Determine Deployment Type
            // ########################################
            string pluginName = regexAssembly.Match(Assembly.GetExecutingAssembly().FullName).Value;

            string isolationmodeQueryExpression = "<fetch mapping='logical' version='1.0' >" +
                                                  "<entity name='pluginassembly'>" +
                                                  "<filter >" +
                                                  "<condition value='" + SecurityElement.Escape(pluginName) + "' attribute='name' operator='eq' />" +
                                                  "</filter>" +
                                                  "<attribute name='isolationmode' />" +
                                                  "</entity>" +
                                                  "</fetch>";
            EntityCollection pluginAssemblies = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(isolationmodeQueryExpression));
            // Isolation mode 1 maps to OnPremise. Any other value, a missing isolationmode
            // attribute, or no assembly registered under the name maps to Online. Only the first
            // matching row is read.
            if (pluginAssemblies.Entities.Count > 0 && pluginAssemblies.Entities.First().Contains("isolationmode"))
            {
                // Altwerte: isolationmode = 2 = online, isolationmode = 1 = on premise
                if (((OptionSetValue)pluginAssemblies.Entities.First()["isolationmode"]).Value != 1)
                {
                    return DeploymentType.Online;
                }
                return DeploymentType.OnPremise;
            }
            else
            {
                return DeploymentType.Online;
            }
        }


        /// <summary>
        /// Hands text back by writing it as the donau_automation attribute of the first entity in
        /// the BusinessEntityCollection output parameter. An empty collection first gets a new
        /// entity of the primary entity type to carry the value.
        /// </summary>
        public static void ReturnText(string text, IPluginExecutionContext context)
        {
            EntityCollection retrievedEntities = ((EntityCollection)context.OutputParameters["BusinessEntityCollection"]);
            if (retrievedEntities.Entities.Count == 0)
            {
                retrievedEntities.Entities.Add(new Entity(context.PrimaryEntityName));
            }

            // Attributes.Add throws if that entity already holds donau_automation, so a second
            // call on the same execution context fails.
            retrievedEntities.Entities.First().Attributes.Add(new KeyValuePair<string, object>("donau_automation", text));

            // This writes back the same collection object read above, so the reassignment only
            // restores the existing reference.
            context.OutputParameters["BusinessEntityCollection"] = retrievedEntities;
        }

        /// <summary>Entfernt alte Version des PlugIns.</summary>
        /// <param name="context">Ausführungskontext.</param>
        /// <param name="assemblyName">Name des zu prüfenden Plugins.</param>
        /// <param name="keepLatest">Flag für das Behalten der letzten PlugIn-Version.</param>
        public static void RemoveOldPlugIn(Plugin.LocalPluginContext context, string assemblyName, bool keepLatest)
        {
            // The initial 5.0 is never read. When keepLatest is false the version filter is empty,
            // and when it is true this value is overwritten or the method returns first.
            Version latest = new Version(5, 0);

            // Reads the highest registered version for the name: one row, ordered by major and
            // then minor, both descending. If no assembly exists, or the row lacks major or minor,
            // the method returns without deleting anything.
            if (keepLatest)
            {
                // ermitteln der letzten Version
                var assemblies = context.OrganizationService.RetrieveMultiple(
                    new FetchExpression(string.Format("<fetch mapping='logical' version='1.0' count='1' page='1' aggregate='false' distinct='0'><entity name='pluginassembly'><attribute name='major' /><attribute name='minor' /><filter ><condition value='{0}' attribute='name' operator='eq' /></filter><order descending='1' attribute='major' /><order descending='1' attribute='minor' /></entity></fetch>", SecurityElement.Escape(assemblyName))));

                if (assemblies.Entities.Count > 0)
                {
                    Entity firstAssembly = assemblies.Entities.First();
                    if (firstAssembly.Contains("major") && firstAssembly.Contains("minor"))
                    {
                        latest = new Version((Int32)firstAssembly["major"], (Int32)firstAssembly["minor"]);
                    }
                    else return;
                }
                else return;
            }

            // The optional or filter selects only versions older than latest: a lower major, or
            // the same major with a lower minor. Example: with latest 2.3, the assemblies 1.9 and
            // 2.1 are selected, while 2.3 is kept. Without keepLatest, every assembly of that name
            // is selected, the newest included. Build and revision are ignored, so all 2.3 builds
            // survive. Outer links return one row per assembly, type, step and image path, so the
            // same ids repeat across rows.
            var result = context.OrganizationService.RetrieveMultiple(
                new FetchExpression(string.Format("<fetch mapping='logical' version='1.0' count='5000' page='1' paging-cookie='' aggregate='false' distinct='0'><entity name='pluginassembly'><attribute name='pluginassemblyid' /><filter ><condition value='{0}' attribute='name' operator='eq' />{1}</filter><link-entity name='plugintype' link-type='outer' from='pluginassemblyid' to='pluginassemblyid'><link-entity name='sdkmessageprocessingstep' link-type='outer' from='plugintypeid' to='plugintypeid' alias='Step'><attribute name='sdkmessageprocessingstepid' /><link-entity name='sdkmessageprocessingstepimage' link-type='outer' from='sdkmessageprocessingstepid' to='sdkmessageprocessingstepid' alias='Image'><attribute name='sdkmessageprocessingstepimageid' /></link-entity></link-entity></link-entity></entity></fetch>",
                    SecurityElement.Escape(assemblyName),
                    keepLatest
                        ? string.Format(
                            "<filter type='or' ><condition value='{0}' attribute='major' operator='lt' /><filter ><condition value='{0}' attribute='major' operator='eq' /><condition value='{1}' attribute='minor' operator='lt' /></filter></filter>",
                            latest.Major, latest.Minor)
                        : string.Empty)));

            // Alle Bilder löschen
            foreach (var assembly in result.Entities.Where(assembly => assembly.Contains("Image.sdkmessageprocessingstepimageid")))
            {
                // Images are deleted first, then steps, then assemblies, so each delete targets a
                // record whose child registrations are already gone.
                context.OrganizationService.Delete("sdkmessageprocessingstepimage", (Guid)((AliasedValue)assembly["Image.sdkmessageprocessingstepimageid"]).Value);
            }
            // Alle Steps löschen
            foreach (var stepId in result.Entities.Where(assembly => assembly.Contains("Step.sdkmessageprocessingstepid")).Select(assembly => (Guid)((AliasedValue)assembly["Step.sdkmessageprocessingstepid"]).Value).Distinct())
            {
                context.OrganizationService.Delete("sdkmessageprocessingstep", stepId);
            }

            // Alle PlugIns löschen
            foreach (var assemblyId in result.Entities.Where(assembly => assembly.Contains("pluginassemblyid")).Select(assembly => (Guid)assembly["pluginassemblyid"]).Distinct())
            {
                context.OrganizationService.Delete("pluginassembly", assemblyId);
            }
        }


        /// <summary>
        /// Deletes every sdkmessageprocessingstep with exactly this name, together with its images,
        /// images first. The outer link yields one row per image, and Distinct keeps each step to a
        /// single delete. A name matching no step deletes nothing.
        /// </summary>
        public static void RemoveOldStep(Plugin.LocalPluginContext context, string stepName)
        {
            var result = (context.OrganizationService.RetrieveMultiple(new FetchExpression(string.Format("<fetch mapping='logical' version='1.0' count='5000' page='1' aggregate='false' distinct='0'><entity name='sdkmessageprocessingstep'><attribute name='sdkmessageprocessingstepid' /><filter ><condition value='{0}' attribute='name' operator='eq' /></filter><link-entity name='sdkmessageprocessingstepimage' link-type='outer' from='sdkmessageprocessingstepid' to='sdkmessageprocessingstepid' alias='Image'><attribute name='sdkmessageprocessingstepimageid' /></link-entity></entity></fetch>", SecurityElement.Escape(stepName))))).Entities;
            // Alle Bilder löschen
            foreach (var step in result.Where(step => step.Contains("Image.sdkmessageprocessingstepimageid")))
            {
                context.OrganizationService.Delete("sdkmessageprocessingstepimage", (Guid)((AliasedValue)step["Image.sdkmessageprocessingstepimageid"]).Value);
            }
            // Alle Steps löschen
            foreach (var stepId in result.Where(step => step.Contains("sdkmessageprocessingstepid")).Select(step => (Guid)step["sdkmessageprocessingstepid"]).Distinct())
            {
                context.OrganizationService.Delete("sdkmessageprocessingstep", stepId);
            }
        }

        /// <summary>
        /// Deletes each step image with exactly this name, whichever step owns it. A name with no
        /// match deletes nothing.
        /// </summary>
        public static void RemoveOldImage(Plugin.LocalPluginContext context, string imageName)
        {
            var result =
                context.OrganizationService.RetrieveMultiple(
                    new FetchExpression(
                        String.Format(
                            "<fetch mapping='logical' version='1.0' count='5000' page='1' aggregate='false' distinct='0'><entity name='sdkmessageprocessingstepimage'><attribute name='sdkmessageprocessingstepimageid' /><filter ><condition value='{0}' attribute='name' operator='eq' /></filter></entity></fetch>",
                            SecurityElement.Escape(imageName)))).Entities;
            // Alle Bilder löschen
            foreach (var image in result.Where(image => image.Contains("sdkmessageprocessingstepimageid")))
            {
                context.OrganizationService.Delete("sdkmessageprocessingstepimage", (Guid)image["sdkmessageprocessingstepimageid"]);
            }
        }

        /// <summary>
        /// Negates InterfaceVersion.CompareTo, so sorting with this comparer reverses the order
        /// that CompareTo defines. Equal versions still compare as zero.
        /// </summary>
        public class InvertedInterfaceVersionComparer : IComparer<InterfaceVersion>
        {
            public int Compare(InterfaceVersion x, InterfaceVersion y)
            {
                return -1 * x.CompareTo(y);
            }
        }

        /// <summary>
        /// Asks the organization for its version string through OrganizationService with
        /// RetrieveVersionRequest, and wraps the string in a new InterfaceVersion.
        /// </summary>
        public static InterfaceVersion GetCrmVersion(Plugin.LocalPluginContext context)
        {
            string version = ((Microsoft.Crm.Sdk.Messages.RetrieveVersionResponse)context.OrganizationService.Execute(new Microsoft.Crm.Sdk.Messages.RetrieveVersionRequest())).Version;
            return new InterfaceVersion(version);
        }
    }
}
