/*
 * Reads and writes the integration's settings in the Dataverse organization and edits ribbon XML.
 * The get/set pairs keep their data as "key:value" lines in the donau_value_str field of a
 * donau_configuration record, found by application option and donau_name. Each setter looks the
 * record up first, then updates it if found or creates it with fixed option values. The readers
 * turn those lines into compact XML strings for callers. The ribbon helpers merge element
 * templates into a RibbonDiff node, or strip them out again, choosing global-button or per-entity
 * templates by the globalButton flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Xml.Linq;
using Torvarix.Crm.TapiInterface.Configurator;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Plugin;

namespace Torvarix.Crm.TapiInterface.Configurator
{
	public static partial class TapiMethods
	{
		/// <summary>
		/// Returns the id of the publisher record whose uniquename matches the fetch condition,
		/// taking the first match. If there is none, it creates a publisher from the class's
		/// customization prefix, option prefix, name and version constants and returns the new id.
		/// Repeated calls therefore reuse one publisher instead of adding more.
		/// </summary>
		public static Guid GetPublisher(LocalPluginContext context)
		{
			EntityCollection entityCollection = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression("\u003cfetch mapping='logical' version='1.0' \u003e\u003centity name='publisher'\u003e\u003cattribute name='publisherid' /\u003e\u003cfilter \u003e\u003ccondition value='donau_tapipublisher' attribute='uniquename' operator='eq' /\u003e\u003c/filter\u003e\u003c/entity\u003e\u003c/fetch\u003e"));
			// The fetch asks only for publisherid, so this is the one attribute the cast below
			// reads.
			if (entityCollection.Entities.Count > 0)
			{
				return (Guid)entityCollection.Entities[0].Attributes["publisherid"];
			}
			Entity entity = new Entity("publisher");
			entity["customizationoptionvalueprefix"] = CustomizationValuePrefix;
			entity["customizationprefix"] = CustomizationPrefix;
			entity["friendlyname"] = PublisherFriendlyName;
			entity["uniquename"] = PublisherUniqueName;
			entity["versionnumber"] = CustomizationVersion;
			return context.OrganizationServiceSystem.Create(entity);
		}

		/// <summary>
		/// Parses the "&lt;direction&gt;callPhoneFields" record into a map from entity name to
		/// attribute names. Each line "entity:attr1,attr2" yields one key, e.g.
		/// "account:telephone1,telephone2" gives account → [telephone1, telephone2]. With no record
		/// or no value, the map is empty.
		/// </summary>
		public static Dictionary<string, List<string>> GetTapiAttributeList(LocalPluginContext context, string direction)
		{
			Dictionary<string, List<string>> dictionary = new Dictionary<string, List<string>>();
			// The direction is XML-escaped before it is spliced into the fetch string, so quotes
			// or angle brackets in it cannot break the query.
			string query = "\u003cfetch mapping='logical' version='1.0' \u003e\u003centity name='donau_configuration'\u003e\u003cattribute name='donau_value_str' /\u003e\u003cfilter \u003e\u003ccondition value='946410002' attribute='donau_application_opt' operator='eq' /\u003e\u003ccondition value='" + SecurityElement.Escape(direction) + "callPhoneFields' attribute='donau_name' operator='eq' /\u003e\u003c/filter\u003e\u003c/entity\u003e\u003c/fetch\u003e";

			EntityCollection entityCollection = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(query));
			if (entityCollection.Entities.Count > 0 && entityCollection.Entities.First().Contains("donau_value_str"))
			{
				string[] array = ((string)entityCollection.Entities.First()["donau_value_str"]).Split('\n');
				foreach (string text in array)
				{
					// Lines with no colon or with more than one colon give other than two parts
					// and are skipped without notice.
					string[] parts = text.Split(':');
					if (parts.Length == 2)
					{
						// The key is not trimmed, but the value is, which also drops a trailing
						// '\r'. A second line for the same entity makes Add throw. An empty value
						// such as "account:" becomes a list holding one empty string.
						dictionary.Add(parts[0], parts[1].Trim().Split(',').ToList());
					}
				}
			}
			return dictionary;
		}

		/// <summary>
		/// Renders the map from GetTapiAttributeList as &lt;entitylist&gt;&lt;entity
		/// logicalName="…"&gt;&lt;attributes&gt;&lt;attribute
		/// logicalName="…"/&gt;…&lt;/attributes&gt;&lt;/entity&gt;&lt;/entitylist&gt; on a single
		/// line.
		/// </summary>
		public static string GetTapiAttributes(LocalPluginContext context, string direction)
		{
			XElement entityList = new XElement("entitylist");
			foreach (KeyValuePair<string, List<string>> tapiAttribute in GetTapiAttributeList(context, direction))
			{
				XElement attributes = new XElement("attributes");
				// The empty attributes element is attached before it is filled. It has no parent
				// yet, so it is attached itself rather than copied, and the attribute children
				// added below still appear in the output.
				entityList.Add(new XElement("entity", new object[2] { new XAttribute("logicalName", tapiAttribute.Key), attributes }));
				foreach (string item in tapiAttribute.Value)
				{
					attributes.Add(new XElement("attribute", new XAttribute("logicalName", item)));
				}
			}
			return entityList.ToString(SaveOptions.DisableFormatting);
		}

		/// <summary>
		/// Serializes the map back into the line format that GetTapiAttributeList reads, saves it
		/// on the direction's record, and returns the saved text.
		/// </summary>
		public static string UpdateTapiAttributes(LocalPluginContext context, Dictionary<string, List<string>> entityList, string direction)
		{
			string query = "\u003cfetch mapping='logical' version='1.0' \u003e\u003centity name='donau_configuration'\u003e\u003cattribute name='donau_configurationid' /\u003e\u003cfilter \u003e\u003ccondition value='946410002' attribute='donau_application_opt' operator='eq' /\u003e\u003ccondition value='" + SecurityElement.Escape(direction) + "callPhoneFields' attribute='donau_name' operator='eq' /\u003e\u003c/filter\u003e\u003c/entity\u003e\u003c/fetch\u003e";

			EntityCollection entityCollection = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(query));
			// Each value list is joined as ",a,b" and then trimmed of commas, and each entry ends
			// in "\n". The final Trim drops the last newline. For example,
			// {account:[telephone1,telephone2], contact:[mobilephone]} gives
			// "account:telephone1,telephone2\ncontact:mobilephone". Line order follows the
			// dictionary's enumeration.
			string text = entityList.Aggregate(string.Empty, (string current1, KeyValuePair<string, List<string>> entity) => current1 + entity.Key + ":" + (entity.Value.Aggregate(string.Empty, (string current, string item) => current + "," + item).Trim(new char[1] { ',' }) + "\n")).Trim();
			Entity configuration = new Entity("donau_configuration");
			configuration.Attributes.Add("donau_value_str", text);
			// A missing record, or one without its id, leads to a create. In that case the
			// application option, the name and the datatype option are set so that later fetches
			// with the same conditions find it.
			if (entityCollection.Entities.Count <= 0 || !entityCollection.Entities.First().Contains("donau_configurationid"))
			{
				configuration.Attributes["donau_application_opt"] = new OptionSetValue(946410002);
				// Here the raw direction is stored, while the lookup used the escaped form. The
				// two match only for directions with no characters that need escaping.
				configuration.Attributes["donau_name"] = (direction + "callPhoneFields");
				configuration.Attributes["donau_datatype_opt"] = new OptionSetValue(946410000);
				context.OrganizationServiceSystem.Create(configuration);
			}
			else
			{
				// On update only donau_value_str and the id are sent, so the record's other fields
				// stay as they are.
				Guid configurationId = (Guid)entityCollection.Entities.First()["donau_configurationid"];
				configuration.Attributes.Add("donau_configurationid", configurationId);
				context.OrganizationServiceSystem.Update(configuration);
			}
			return text;
		}

		/// <summary>
		/// Lists the phonecall entity's DateTime and Integer attributes as XML. It skips attributes
		/// that are not customizable or that appear in ForbiddenAttributes. Labels are resolved in
		/// the calling user's language through Tools.GetLocalizedLabel.
		/// </summary>
		public static string GetPhoneAttributes(LocalPluginContext context)
		{
			// RetrieveAsIfPublished = false reads the published metadata, so unpublished changes
			// are left out.
			RetrieveEntityResponse response = (RetrieveEntityResponse)context.OrganizationServiceSystem.Execute(new RetrieveEntityRequest
			{
				EntityFilters = EntityFilters.Attributes,
				LogicalName = "phonecall",
				RetrieveAsIfPublished = false
			});
			XElement attributes = new XElement("attributes");
			XElement entityList = new XElement("entitylist", new XElement("entity", new object[2] { new XAttribute("logicalName", response.EntityMetadata.LogicalName), attributes }));
			int userLcid = Tools.GetUserLcid(context);
			foreach (AttributeMetadata attribute in response.EntityMetadata.Attributes)
			{
				// IsCustomizable is read through .Value, so the check depends on that property
				// being present in the returned metadata.
				if (attribute.IsCustomizable.Value)
				{
					if (attribute.AttributeType != AttributeTypeCode.DateTime && attribute.AttributeType != AttributeTypeCode.Integer)
					{
						continue;
					}
					if (!ForbiddenAttributes.Contains(attribute.LogicalName))
					{
						// The first three items become XML attributes. The fourth, the localized
						// description, is passed as the element's content.
						attributes.Add(new XElement("attribute", new object[4]
						{
							new XAttribute("attributeType", attribute.AttributeType.ToString()),
							new XAttribute("logicalName", attribute.LogicalName),
							new XAttribute("displayName", Tools.GetLocalizedLabel(attribute.DisplayName, userLcid)),
							Tools.GetLocalizedLabel(attribute.Description, userLcid)
						}));
					}
				}
			}
			return entityList.ToString(SaveOptions.DisableFormatting);
		}

		/// <summary>
		/// Reads the "PhonecallTime" record and turns its phonecallstart, phonecallend and
		/// phonecallduration lines into &lt;start&gt;, &lt;end&gt; and &lt;duration&gt; elements.
		/// Other keys and lines without exactly one colon are ignored. With no record, the result
		/// is an empty &lt;phoneTimeFields/&gt; element.
		/// </summary>
		public static string GetPhoneTimeFields(LocalPluginContext context)
		{
			XElement phoneTimeFields = new XElement("phoneTimeFields");
			EntityCollection result = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression("\u003cfetch mapping='logical' version='1.0' \u003e\u003centity name='donau_configuration'\u003e\u003cattribute name='donau_value_str' /\u003e\u003cfilter \u003e\u003ccondition value='946410002' attribute='donau_application_opt' operator='eq' /\u003e\u003ccondition value='PhonecallTime' attribute='donau_name' operator='eq' /\u003e\u003c/filter\u003e\u003c/entity\u003e\u003c/fetch\u003e"));
			if (result.Entities.Count > 0 && result.Entities.First().Contains("donau_value_str"))
			{
				string[] array = ((string)result.Entities.First()["donau_value_str"]).Split('\n');
				foreach (string text in array)
				{
					// Unlike GetTapiAttributeList, this trims the whole line before splitting, so
					// a key with leading spaces still matches the switch.
					string[] parts = text.Trim().Split(':');
					if (parts.Length != 2)
					{
						continue;
					}
					// A key that appears twice yields two elements of the same name, in line
					// order.
					switch (parts[0])
					{
					case "phonecallstart":
						phoneTimeFields.Add(new XElement("start", parts[1].Trim()));
						break;
					case "phonecallend":
						phoneTimeFields.Add(new XElement("end", parts[1].Trim()));
						break;
					case "phonecallduration":
						phoneTimeFields.Add(new XElement("duration", parts[1].Trim()));
						break;
					}
				}
			}
			return phoneTimeFields.ToString(SaveOptions.DisableFormatting);
		}

		/// <summary>
		/// Writes the three field names in the format GetPhoneTimeFields reads, using the same
		/// update-or-create pattern as UpdateTapiAttributes. For example, ("scheduledstart",
		/// "scheduledend", "") stores "phonecallstart:scheduledstart\nphonecallend:scheduledend"
		/// with no duration line.
		/// </summary>
		public static void SetPhoneTimeFields(LocalPluginContext context, string startField, string endField, string durationField)
		{
			EntityCollection result = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression("\u003cfetch mapping='logical' version='1.0' \u003e\u003centity name='donau_configuration'\u003e\u003cattribute name='donau_configurationid' /\u003e\u003cfilter \u003e\u003ccondition value='946410002' attribute='donau_application_opt' operator='eq' /\u003e\u003ccondition value='PhonecallTime' attribute='donau_name' operator='eq' /\u003e\u003c/filter\u003e\u003c/entity\u003e\u003c/fetch\u003e"));
			// Start and end are always written. A null start or end concatenates as an empty
			// string, giving a line such as "phonecallend:".
			string text = "phonecallstart:" + startField + "\nphonecallend:" + endField + (string.IsNullOrWhiteSpace(durationField) ? string.Empty : ("\nphonecallduration:" + durationField));
			Entity configuration = new Entity("donau_configuration");
			configuration.Attributes.Add("donau_value_str", text);
			if (result.Entities.Count <= 0 || !result.Entities.First().Contains("donau_configurationid"))
			{
				configuration.Attributes["donau_application_opt"] = new OptionSetValue(946410002);
				configuration.Attributes["donau_name"] = "PhonecallTime";
				configuration.Attributes["donau_datatype_opt"] = new OptionSetValue(946410000);
				context.OrganizationServiceSystem.Create(configuration);
				return;
			}
			Guid configurationId = (Guid)result.Entities.First()["donau_configurationid"];
			configuration.Attributes.Add("donau_configurationid", configurationId);
			context.OrganizationServiceSystem.Update(configuration);
		}

		/// <summary>
		/// Merges five template groups into ribbonDiffNode: CustomActions, CommandDefinitions,
		/// RuleDefinitions/DisplayRules, RuleDefinitions/EnableRules and LocLabels. A group is
		/// merged only if its template's root has the expected name, and a missing container is
		/// created on demand.
		/// </summary>
		private static void AddRibbonDiff(string logicalName, XElement ribbonDiffNode)
		{
			// The start and end log entries write the whole node, so the two entries show the XML
			// before and after the merge.
			ConfigLog.EventlogWrite(string.Concat("AddRibbonDiff - Start", Environment.NewLine, "LogicalName: ", logicalName, Environment.NewLine, "RibbonDiffNode: ", Environment.NewLine, (ribbonDiffNode == null) ? null : ribbonDiffNode.ToString()), EventLogEntryType.Information);
			XElement customActions = (globalButton ? TapiMethods.GetCustomActionGlobalButtonXml(logicalName) : TapiMethods.GetCustomActionXml(logicalName));
			if (customActions.Name.LocalName == "CustomActions")
			{
				XElement customActionsNode = ribbonDiffNode.Element("CustomActions");
				if (customActionsNode == null)
				{
					customActionsNode = new XElement("CustomActions");
					ribbonDiffNode.Add(customActionsNode);
				}
				foreach (XElement item in customActions.Elements())
				{
					// Tools.RemoveDuplicate gets the container and the new item before each Add.
					// The template element already has a parent, so Add attaches a copy, and the
					// foreach over the template is not disturbed.
					Tools.RemoveDuplicate(customActionsNode, item);
					customActionsNode.Add(item);
				}
			}
			XElement commandDefinitions = (globalButton ? TapiMethods.GetCommandDefinitionGlobalButtonXml(logicalName) : TapiMethods.GetCommandDefinitionXml(logicalName));
			if (commandDefinitions.Name.LocalName == "CommandDefinitions")
			{
				XElement commandDefinitionsNode = ribbonDiffNode.Element("CommandDefinitions");
				if (commandDefinitionsNode == null)
				{
					commandDefinitionsNode = new XElement("CommandDefinitions");
					ribbonDiffNode.Add(commandDefinitionsNode);
				}
				foreach (XElement item2 in commandDefinitions.Elements())
				{
					Tools.RemoveDuplicate(commandDefinitionsNode, item2);
					commandDefinitionsNode.Add(item2);
				}
			}
			// RuleDefinitions is created before either rule template is checked. It can therefore
			// be left empty when neither template has the expected root.
			XElement ruleDefinitionsNode = ribbonDiffNode.Element("RuleDefinitions");
			if (ruleDefinitionsNode == null)
			{
				ruleDefinitionsNode = new XElement("RuleDefinitions");
				ribbonDiffNode.Add(ruleDefinitionsNode);
			}
			XElement displayRules = (globalButton ? TapiMethods.GetDisplayRuleGlobalButtonXml(logicalName) : TapiMethods.GetDisplayRuleXml(logicalName));
			if (displayRules.Name.LocalName == "DisplayRules")
			{
				XElement displayRulesNode = ruleDefinitionsNode.Element("DisplayRules");
				if (displayRulesNode == null)
				{
					displayRulesNode = new XElement("DisplayRules");
					ruleDefinitionsNode.Add(displayRulesNode);
				}
				foreach (XElement item3 in displayRules.Elements())
				{
					Tools.RemoveDuplicate(displayRulesNode, item3);
					displayRulesNode.Add(item3);
				}
			}
			XElement enableRules = (globalButton ? TapiMethods.GetEnableRuleGlobalButtonXml(logicalName) : TapiMethods.GetEnableRuleXml(logicalName));
			if (enableRules.Name.LocalName == "EnableRules")
			{
				XElement enableRulesNode = ruleDefinitionsNode.Element("EnableRules");
				if (enableRulesNode == null)
				{
					enableRulesNode = new XElement("EnableRules");
					ruleDefinitionsNode.Add(enableRulesNode);
				}
				foreach (XElement item4 in enableRules.Elements())
				{
					Tools.RemoveDuplicate(enableRulesNode, item4);
					enableRulesNode.Add(item4);
				}
			}
			XElement locLabels = (globalButton ? TapiMethods.GetLocLabelsGlobalButtonXml(logicalName) : TapiMethods.GetLocLabelsXml(logicalName));
			if (locLabels.Name.LocalName == "LocLabels")
			{
				XElement locLabelsNode = ribbonDiffNode.Element("LocLabels");
				if (locLabelsNode == null)
				{
					locLabelsNode = new XElement("LocLabels");
					ribbonDiffNode.Add(locLabelsNode);
				}
				foreach (XElement item5 in locLabels.Elements())
				{
					Tools.RemoveDuplicate(locLabelsNode, item5);
					locLabelsNode.Add(item5);
				}
			}
			ConfigLog.EventlogWrite(string.Concat("AddRibbonDiff - Ende", Environment.NewLine, "LogicalName: ", logicalName, Environment.NewLine, "RibbonDiffNode: ", Environment.NewLine, (ribbonDiffNode == null) ? null : ribbonDiffNode.ToString()), EventLogEntryType.Information);
		}

		/// <summary>
		/// Runs every element of the same five templates that AddRibbonDiff uses through
		/// Tools.RemoveDuplicate. The call is made against the whole RibbonDiff node, not a section
		/// container, and no root names are checked here.
		/// </summary>
		private static void RemoveRibbonDiff(string entityName, XElement ribbonDiffNode)
		{
			ConfigLog.EventlogWrite(string.Concat("RemoveRibbonDiff - Start", Environment.NewLine, "LogicalName: ", entityName, Environment.NewLine, "RibbonDiffNode: ", Environment.NewLine, (ribbonDiffNode == null) ? null : ribbonDiffNode.ToString()), EventLogEntryType.Information);
			foreach (XElement item in globalButton ? TapiMethods.GetCustomActionGlobalButtonXml(entityName).Elements() : TapiMethods.GetCustomActionXml(entityName).Elements())
			{
				Tools.RemoveDuplicate(ribbonDiffNode, item);
			}
			foreach (XElement item2 in globalButton ? TapiMethods.GetCommandDefinitionGlobalButtonXml(entityName).Elements() : TapiMethods.GetCommandDefinitionXml(entityName).Elements())
			{
				Tools.RemoveDuplicate(ribbonDiffNode, item2);
			}
			foreach (XElement item3 in globalButton ? TapiMethods.GetEnableRuleGlobalButtonXml(entityName).Elements() : TapiMethods.GetEnableRuleXml(entityName).Elements())
			{
				Tools.RemoveDuplicate(ribbonDiffNode, item3);
			}
			foreach (XElement item4 in globalButton ? TapiMethods.GetDisplayRuleGlobalButtonXml(entityName).Elements() : TapiMethods.GetDisplayRuleXml(entityName).Elements())
			{
				Tools.RemoveDuplicate(ribbonDiffNode, item4);
			}
			foreach (XElement item5 in globalButton ? TapiMethods.GetLocLabelsGlobalButtonXml(entityName).Elements() : TapiMethods.GetLocLabelsXml(entityName).Elements())
			{
				Tools.RemoveDuplicate(ribbonDiffNode, item5);
			}
			ConfigLog.EventlogWrite(string.Concat("RemoveRibbonDiff - Ende", Environment.NewLine, "LogicalName: ", entityName, Environment.NewLine, "RibbonDiffNode: ", Environment.NewLine, (ribbonDiffNode == null) ? null : ribbonDiffNode.ToString()), EventLogEntryType.Information);
		}

		/// <summary>
		/// Works like RemoveRibbonDiff but uses the GetRemove… templates and ignores the
		/// globalButton flag.
		/// </summary>
		private static void RemoveOldRibbonDiff(string entityName, XElement ribbonDiffNode)
		{
			ConfigLog.EventlogWrite(string.Concat("RemoveOldRibbonDiff - Start", Environment.NewLine, "LogicalName: ", entityName, Environment.NewLine, "RibbonDiffNode: ", Environment.NewLine, (ribbonDiffNode == null) ? null : ribbonDiffNode.ToString()), EventLogEntryType.Information);
			foreach (XElement item in GetRemoveCustomActionXml(entityName).Elements())
			{
				Tools.RemoveDuplicate(ribbonDiffNode, item);
			}
			foreach (XElement item2 in GetRemoveCommandDefinitionXml(entityName).Elements())
			{
				Tools.RemoveDuplicate(ribbonDiffNode, item2);
			}
			foreach (XElement item3 in GetRemoveEnableRuleXml(entityName).Elements())
			{
				Tools.RemoveDuplicate(ribbonDiffNode, item3);
			}
			foreach (XElement item4 in GetRemoveDisplayRuleXml(entityName).Elements())
			{
				Tools.RemoveDuplicate(ribbonDiffNode, item4);
			}
			foreach (XElement item5 in GetRemoveLocLabelsXml(entityName).Elements())
			{
				Tools.RemoveDuplicate(ribbonDiffNode, item5);
			}
			ConfigLog.EventlogWrite(string.Concat("RemoveOldRibbonDiff - Ende", Environment.NewLine, "LogicalName: ", entityName, Environment.NewLine, "RibbonDiffNode: ", Environment.NewLine, (ribbonDiffNode == null) ? null : ribbonDiffNode.ToString()), EventLogEntryType.Information);
		}
	}
}
