// Stand-in for a Dynamics CRM organisation (see OrganizationStore.cs): the requests the configurator plug-in
// (Torvarix.Crm.TapiInterface.Configurator) sends. Entity metadata comes from the entity definitions; an entity is customizable when the
// organisation's "entity" table holds a record for it (its id is the MetadataId, originallocalizedname the display
// name). ExportSolution builds a real solution zip whose customizations.xml holds the solution's entities with
// their main forms (systemform) and ribbon diffs (ribbondiff rows: entity, rdx = one ribbon element; no entity =
// the application ribbon, exported when the solution holds its ribbon customization, component type 50).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace Microsoft.Xrm.Tooling.Connector
{
    public partial class OrganizationStore
    {
        private OrganizationResponse ExecuteConfigurator(OrganizationRequest request)
        {
            switch (request.RequestName)
            {
                case "RetrieveAllEntities":
                    var all = new RetrieveAllEntitiesResponse();
                    // EntityFilters and RetrieveAsIfPublished are not read: each entity always
                    // comes with all its attributes, which a real organisation returns only when
                    // the filters ask for them.
                    all.Results["EntityMetadata"] = Access(false, () => Entities.Values.Select(FullMetadata).ToArray());
                    return all;
                case "RetrieveEntity":
                    var one = new RetrieveEntityResponse();
                    var metadataId = (Guid?)(request.Parameters.Contains("MetadataId") ? request["MetadataId"] : null) ?? Guid.Empty;
                    one.Results["EntityMetadata"] = Access(false, () => FullMetadata(metadataId == Guid.Empty ? Definition((string)request["LogicalName"])
                        : Entities.Values.FirstOrDefault(d => MetadataId(d) == metadataId) ?? throw Fault("Could not find entity with MetadataId " + metadataId)));
                    return one;
                case "ExportSolution":
                    var export = new ExportSolutionResponse();
                    // Only SolutionName is read; the request's Managed flag and other export
                    // options are ignored, so the manifest always says unmanaged.
                    export.Results["ExportSolutionFile"] = Access(false, () => ExportSolution((string)request["SolutionName"]));
                    return export;
                case "AddSolutionComponent":
                    var add = new AddSolutionComponentResponse();
                    add.Results["id"] = Access(true, () => AddSolutionComponent((string)request["SolutionUniqueName"], (Guid)request["ComponentId"], (int)request["ComponentType"]));
                    return add;
                case "RemoveSolutionComponent":
                    Access(true, () => Definition("solutioncomponent").Records.Remove(SolutionComponent((string)request["SolutionUniqueName"], (Guid)request["ComponentId"], (int)request["ComponentType"])
                        ?? throw Fault("The component " + request["ComponentId"] + " is not in the solution " + request["SolutionUniqueName"])));
                    return new RemoveSolutionComponentResponse();
                case "PublishXml":
                    // One published layer only: publishing checks that every named entity exists.
                    Access(false, () => XElement.Parse((string)request["ParameterXml"]).Descendants("entity").Select(e => Definition(e.Value.Trim())).ToList());
                    return new PublishXmlResponse();
                // Does nothing here; a real organisation publishes all pending customizations.
                case "PublishAllXml":
                    return new PublishAllXmlResponse();
                default: // RetrieveDependentComponents
                    var dependents = new RetrieveDependentComponentsResponse();
                    dependents.Results["EntityCollection"] = Access(false, () => DependentComponents((Guid)request["ObjectId"], (int)request["ComponentType"]));
                    return dependents;
            }
        }

        /// <summary>EntityName attributes (objecttypecode) hold a logical name; a condition may also name the entity by its type code.</summary>
        private List<string> EntityNameValues(Entity record, string attribute, List<string> values)
        {
            if (record == null || attribute == null || !Entities.TryGetValue(record.LogicalName, out EntityDefinition def)
                || !def.Attributes.TryGetValue(attribute, out AttributeDefinition definition) || definition.Type != AttributeTypeCode.EntityName)
                return values;
            return values.Select(v => int.TryParse(v, out int code) ? Entities.Values.FirstOrDefault(d => d.TypeCode == code)?.Name ?? v : v).ToList();
        }

        /// <summary>The entity's record in the entity table, if it has one.</summary>
        private Entity EntityRow(EntityDefinition def)
            => Entities.TryGetValue("entity", out EntityDefinition table) ? table.Records.Values.FirstOrDefault(r => r.GetAttributeValue<string>("logicalname") == def.Name) : null;

        /// <summary>
        /// An entity with no row in the entity table gets an id hashed from its logical name, so it
        /// stays the same across calls; a real organisation returns the MetadataId it stores.
        /// </summary>
        private Guid MetadataId(EntityDefinition def)
            => EntityRow(def)?.Id ?? new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("entity:" + def.Name)));

        /// <summary>
        /// Labels hold one text for language 1033 only; a real organisation has one per installed
        /// language.
        /// </summary>
        private static Label LabelOf(string text)
            => new Label(new LocalizedLabel(text, 1033), new[] { new LocalizedLabel(text, 1033) });

        /// <summary>The core metadata plus what the configurator reads: MetadataId, IsCustomizable and the labels.</summary>
        private EntityMetadata FullMetadata(EntityDefinition def)
        {
            EntityMetadata metadata = Metadata(def);
            Entity row = EntityRow(def);
            metadata.MetadataId = MetadataId(def);
            metadata.IsCustomizable = new BooleanManagedProperty(row != null);
            metadata.DisplayName = LabelOf(row?.GetAttributeValue<string>("originallocalizedname") ?? def.Name);
            metadata.Description = LabelOf(string.Empty);
            foreach (AttributeMetadata attribute in metadata.Attributes)
            {
                // In this stub every attribute is customizable and labelled with its logical name,
                // and every description is empty; a real organisation returns each attribute's
                // stored flags and labels.
                attribute.IsCustomizable = new BooleanManagedProperty(true);
                attribute.DisplayName = LabelOf(attribute.LogicalName);
                attribute.Description = LabelOf(string.Empty);
            }
            return metadata;
        }

        private Entity SolutionByName(string uniqueName)
            => Definition("solution").Records.Values.FirstOrDefault(s => s.GetAttributeValue<string>("uniquename") == uniqueName)
               ?? throw Fault("The solution " + uniqueName + " does not exist");

        private Guid? SolutionComponent(string solutionName, Guid objectId, int type)
        {
            Guid solutionId = SolutionByName(solutionName).Id;
            return Definition("solutioncomponent").Records.Values.Where(c => c.GetAttributeValue<EntityReference>("solutionid")?.Id == solutionId
                && c.GetAttributeValue<Guid>("objectid") == objectId && c.GetAttributeValue<OptionSetValue>("componenttype")?.Value == type).Select(c => (Guid?)c.Id).FirstOrDefault();
        }

        private Guid AddSolutionComponent(string solutionName, Guid objectId, int type)
        {
            Guid? existing = SolutionComponent(solutionName, objectId, type);
            if (existing.HasValue)
                return existing.Value;
            var component = new Entity("solutioncomponent", Guid.NewGuid());
            component["solutioncomponentid"] = component.Id;
            component["solutionid"] = new EntityReference("solution", SolutionByName(solutionName).Id);
            component["objectid"] = objectId;
            component["componenttype"] = new OptionSetValue(type);
            Definition("solutioncomponent").Records[component.Id] = component;
            return component.Id;
        }

        /// <summary>Forms and ribbon diffs that load the web resource (component type 61); other types have none here.</summary>
        private EntityCollection DependentComponents(Guid objectId, int type)
        {
            var result = new EntityCollection { EntityName = "dependency" };
            if (type != 61 || !Definition("webresource").Records.TryGetValue(objectId, out Entity webresource))
                return result;
            string name = webresource.GetAttributeValue<string>("name");
            var users = Definition("systemform").Records.Values.Where(f => (f.GetAttributeValue<string>("formxml") ?? string.Empty).Contains(name)).Select(f => Tuple.Create(f.Id, 60))
                .Concat(Definition("ribbondiff").Records.Values.Where(r => (r.GetAttributeValue<string>("rdx") ?? string.Empty).Contains("$webresource:" + name)).Select(r => Tuple.Create(r.Id, 55)));
            foreach (Tuple<Guid, int> user in users)
            {
                var dependency = new Entity("dependency", Guid.NewGuid());
                dependency["dependentcomponentobjectid"] = user.Item1;
                dependency["dependentcomponenttype"] = new OptionSetValue(user.Item2);
                dependency["requiredcomponentobjectid"] = objectId;
                dependency["requiredcomponenttype"] = new OptionSetValue(type);
                result.Entities.Add(dependency);
            }
            return result;
        }

        /// <summary>The ribbon diff of an entity (null: the application ribbon) from its ribbondiff rows.</summary>
        private XElement RibbonDiffXml(string entityName)
        {
            var rules = new XElement("RuleDefinitions", new XElement("TabDisplayRules"), new XElement("DisplayRules"), new XElement("EnableRules"));
            var diff = new XElement("RibbonDiffXml", new XElement("CustomActions"), new XElement("Templates", new XElement("RibbonTemplates", new XAttribute("Id", "Mscrm.Templates"))),
                new XElement("CommandDefinitions"), rules, new XElement("LocLabels"));
            foreach (Entity row in Definition("ribbondiff").Records.Values.Where(r => r.GetAttributeValue<string>("entity") == entityName))
            {
                XElement element = XElement.Parse(row.GetAttributeValue<string>("rdx"));
                (diff.Element(element.Name.LocalName + "s") ?? rules.Element(element.Name.LocalName + "s")).Add(element);
            }
            return diff;
        }

        private byte[] ExportSolution(string solutionName)
        {
            Entity solution = SolutionByName(solutionName);
            List<Entity> components = Definition("solutioncomponent").Records.Values.Where(c => c.GetAttributeValue<EntityReference>("solutionid")?.Id == solution.Id).ToList();
            List<EntityDefinition> entities = Entities.Values.Where(d => components.Any(c => c.GetAttributeValue<OptionSetValue>("componenttype")?.Value == 1 && c.GetAttributeValue<Guid>("objectid") == MetadataId(d))).ToList();
            // Only main forms (type 2) and ribbon diffs go into each entity, and Roles, Workflows,
            // EntityMaps and EntityRelationships stay empty; a real export also writes the
            // entity's other forms, views and attributes and fills those sections.
            var customizations = new XElement("ImportExportXml", new XAttribute("version", Version), new XAttribute("languagecode", "1033"),
                new XElement("Entities", entities.Select(d => new XElement("Entity",
                    new XElement("Name", new XAttribute("LocalizedName", FullMetadata(d).DisplayName.UserLocalizedLabel.Label), d.Name),
                    new XElement("FormXml", new XElement("forms", new XAttribute("type", "main"),
                        Definition("systemform").Records.Values.Where(f => f.GetAttributeValue<string>("objecttypecode") == d.Name && f.GetAttributeValue<OptionSetValue>("type")?.Value == 2)
                            .Select(f => new XElement("systemform", new XElement("formid", f.Id.ToString("B")), XElement.Parse(f.GetAttributeValue<string>("formxml")))))),
                    RibbonDiffXml(d.Name)))),
                new XElement("Roles"), new XElement("Workflows"), new XElement("EntityMaps"), new XElement("EntityRelationships"),
                components.Any(c => c.GetAttributeValue<OptionSetValue>("componenttype")?.Value == 50) ? RibbonDiffXml(null) : null,
                new XElement("Languages", new XElement("Language", "1033")));
            Entity publisher = Definition("publisher").Records.Values.FirstOrDefault(p => p.Id == solution.GetAttributeValue<EntityReference>("publisherid")?.Id);
            var manifest = new XElement("ImportExportXml", new XAttribute("version", Version), new XAttribute("languagecode", "1033"),
                new XElement("SolutionManifest",
                    new XElement("UniqueName", solutionName),
                    new XElement("Version", solution.GetAttributeValue<string>("version")),
                    new XElement("Managed", "0"),
                    new XElement("Publisher", new XElement("UniqueName", publisher?.GetAttributeValue<string>("uniquename")),
                        new XElement("CustomizationPrefix", publisher?.GetAttributeValue<string>("customizationprefix"))),
                    new XElement("RootComponents", components.Select(c => new XElement("RootComponent",
                        new XAttribute("type", c.GetAttributeValue<OptionSetValue>("componenttype").Value), new XAttribute("id", c.GetAttributeValue<Guid>("objectid").ToString("B")))))));
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    foreach (var part in new[] { Tuple.Create("solution.xml", manifest), Tuple.Create("customizations.xml", customizations) })
                        using (Stream entry = zip.CreateEntry(part.Item1).Open())
                            new XDocument(part.Item2).Save(entry);
                }
                return stream.ToArray();
            }
        }
    }
}
