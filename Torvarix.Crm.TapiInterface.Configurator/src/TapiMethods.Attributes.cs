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
		public static Guid GetPublisher(LocalPluginContext context)
		{
			// Looked up by unique name so repeated runs reuse one publisher instead of creating a
			// new one each time.
			EntityCollection entityCollection = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression("\u003cfetch mapping='logical' version='1.0' \u003e\u003centity name='publisher'\u003e\u003cattribute name='publisherid' /\u003e\u003cfilter \u003e\u003ccondition value='donau_tapipublisher' attribute='uniquename' operator='eq' /\u003e\u003c/filter\u003e\u003c/entity\u003e\u003c/fetch\u003e"));
			if (entityCollection.Entities.Count > 0)
			{
				return (Guid)entityCollection.Entities[0].Attributes["publisherid"];
			}
			// Created only when no publisher with this unique name exists; the prefix and option
			// value prefix become fixed for all later customizations under it.
			Entity entity = new Entity("publisher");
			entity["customizationoptionvalueprefix"] = CustomizationValuePrefix;
			entity["customizationprefix"] = CustomizationPrefix;
			entity["friendlyname"] = PublisherFriendlyName;
			entity["uniquename"] = PublisherUniqueName;
			entity["versionnumber"] = CustomizationVersion;
			return context.OrganizationServiceSystem.Create(entity);
		}

		/// <summary>
		/// Reads the configuration record for one call direction and returns entity logical name
		/// mapped to its phone attribute names. Returns an empty dictionary when the record or its
		/// text is absent.
		/// </summary>
		public static Dictionary<string, List<string>> GetTapiAttributeList(LocalPluginContext context, string direction)
		{
			Dictionary<string, List<string>> dictionary = new Dictionary<string, List<string>>();
			// The direction is XML-escaped because it is spliced into the fetch text; the stored
			// record name is the direction followed by "callPhoneFields".
			string query = "\u003cfetch mapping='logical' version='1.0' \u003e\u003centity name='donau_configuration'\u003e\u003cattribute name='donau_value_str' /\u003e\u003cfilter \u003e\u003ccondition value='946410002' attribute='donau_application_opt' operator='eq' /\u003e\u003ccondition value='" + SecurityElement.Escape(direction) + "callPhoneFields' attribute='donau_name' operator='eq' /\u003e\u003c/filter\u003e\u003c/entity\u003e\u003c/fetch\u003e";

			EntityCollection entityCollection = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(query));
			if (entityCollection.Entities.Count > 0 && entityCollection.Entities.First().Contains("donau_value_str"))
			{
				// Splits on '\n' only; a "\r" left by Windows line endings stays on the key unless
				// the value side, which is trimmed, carries it.
				string[] array = ((string)entityCollection.Entities.First()["donau_value_str"]).Split('\n');
				foreach (string text in array)
				{
					string[] array2 = text.Split(':');
					// Lines without exactly one colon, including blank lines and values that
					// themselves contain a colon, are skipped rather than failing the whole read.
					if (array2.Length == 2)
					{
						// Dictionary.Add throws if the stored text repeats an entity name on two
						// lines. Only the value part is trimmed, so a key keeps any leading blank,
						// and a value list keeps blanks around items after the first comma.
						dictionary.Add(array2[0], array2[1].Trim().Split(',').ToList());
					}
				}
			}
			return dictionary;
		}

		/// <summary>
		/// Renders GetTapiAttributeList as &lt;entitylist&gt;&lt;entity
		/// logicalName&gt;&lt;attributes&gt;&lt;attribute logicalName/&gt;, with one entity element
		/// per configured key.
		/// </summary>
		public static string GetTapiAttributes(LocalPluginContext context, string direction)
		{
			XElement xElement = new XElement((XName)"entitylist");
			foreach (KeyValuePair<string, List<string>> tapiAttribute in GetTapiAttributeList(context, direction))
			{
				XElement xElement2 = new XElement((XName)"attributes");
				xElement.Add(new XElement((XName)"entity", new object[2] { new XAttribute((XName)"logicalName", tapiAttribute.Key), xElement2 }));
				foreach (string item in tapiAttribute.Value)
				{
					xElement2.Add(new XElement((XName)"attribute", (object)new XAttribute((XName)"logicalName", item)));
				}
			}
			return xElement.ToString(SaveOptions.DisableFormatting);
		}

		public static string UpdateTapiAttributes(LocalPluginContext context, Dictionary<string, List<string>> entityList, string direction)
		{
			string query = "\u003cfetch mapping='logical' version='1.0' \u003e\u003centity name='donau_configuration'\u003e\u003cattribute name='donau_configurationid' /\u003e\u003cfilter \u003e\u003ccondition value='946410002' attribute='donau_application_opt' operator='eq' /\u003e\u003ccondition value='" + SecurityElement.Escape(direction) + "callPhoneFields' attribute='donau_name' operator='eq' /\u003e\u003c/filter\u003e\u003c/entity\u003e\u003c/fetch\u003e";

			EntityCollection entityCollection = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(query));
			// Serialized form is one "entity:attr1,attr2" line per key, joined by "\n"; the inner
			// Trim(',') drops the leading comma the aggregate starts with, and the outer Trim
			// removes the final newline. Example: {account:[telephone1,telephone2],
			// contact:[mobilephone]} becomes "account:telephone1,telephone2\ncontact:mobilephone".
			// An empty dictionary yields an empty string, which is still stored.
			string text = entityList.Aggregate(string.Empty, (string current1, KeyValuePair<string, List<string>> entity) => current1 + entity.Key + ":" + (entity.Value.Aggregate(string.Empty, (string current, string item) => current + "," + item).Trim(new char[1] { ',' }) + "\n")).Trim();
			Entity entity2 = new Entity("donau_configuration");
			entity2.Attributes.Add("donau_value_str", (object)text);
			// Creates the record on first save; otherwise updates the first match only, so further
			// records with the same name stay as they are.
			if (entityCollection.Entities.Count <= 0 || !entityCollection.Entities.First().Contains("donau_configurationid"))
			{
				// Name and option values are set only on create; an update touches nothing but the
				// stored text and keeps the existing classification.
				entity2.Attributes["donau_application_opt"] = (object)new OptionSetValue(946410002);
				entity2.Attributes["donau_name"] = (object)(direction + "callPhoneFields");
				entity2.Attributes["donau_datatype_opt"] = (object)new OptionSetValue(946410000);
				context.OrganizationServiceSystem.Create(entity2);
			}
			else
			{
				Guid val = (Guid)entityCollection.Entities.First()["donau_configurationid"];
				entity2.Attributes.Add("donau_configurationid", (object)val);
				context.OrganizationServiceSystem.Update(entity2);
			}
			return text;
		}

		/// <summary>
		/// Lists the phone call attributes that are customizable, date-time or whole number, and
		/// not in ForbiddenAttributes, labelled in the calling user's language.
		/// </summary>
		public static string GetPhoneAttributes(LocalPluginContext context)
		{
			// RetrieveAsIfPublished false returns published metadata only, so unpublished new
			// fields are not offered.
			RetrieveEntityResponse val = (RetrieveEntityResponse)context.OrganizationServiceSystem.Execute(new RetrieveEntityRequest
			{
				EntityFilters = EntityFilters.Attributes,
				LogicalName = "phonecall",
				RetrieveAsIfPublished = false
			});
			XElement xElement = new XElement((XName)"attributes");
			XElement xElement2 = new XElement((XName)"entitylist", (object)new XElement((XName)"entity", new object[2] { new XAttribute((XName)"logicalName", (object)val.EntityMetadata.LogicalName), xElement }));
			int userLcid = Tools.GetUserLcid(context);
			foreach (AttributeMetadata attribute in val.EntityMetadata.Attributes)
			{
				// IsCustomizable is a managed property read through Value; the type filter follows
				// it.
				if (attribute.IsCustomizable.Value)
				{
					if (attribute.AttributeType != AttributeTypeCode.DateTime && attribute.AttributeType != AttributeTypeCode.Integer)
					{
						continue;
					}
					if (!ForbiddenAttributes.Contains(attribute.LogicalName))
					{
						xElement.Add(new XElement((XName)"attribute", new object[4]
						{
							new XAttribute((XName)"attributeType", attribute.AttributeType.ToString()),
							new XAttribute((XName)"logicalName", (object)attribute.LogicalName),
							new XAttribute((XName)"displayName", (object)Tools.GetLocalizedLabel(attribute.DisplayName, userLcid)),
							Tools.GetLocalizedLabel(attribute.Description, userLcid)
						}));
					}
				}
			}
			return xElement2.ToString(SaveOptions.DisableFormatting);
		}

		/// <summary>
		/// Returns &lt;phoneTimeFields&gt; holding start, end and duration children taken from the
		/// PhonecallTime record; it is empty when no record or text exists.
		/// </summary>
		public static string GetPhoneTimeFields(LocalPluginContext context)
		{
			XElement xElement = new XElement((XName)"phoneTimeFields");
			EntityCollection val = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression("\u003cfetch mapping='logical' version='1.0' \u003e\u003centity name='donau_configuration'\u003e\u003cattribute name='donau_value_str' /\u003e\u003cfilter \u003e\u003ccondition value='946410002' attribute='donau_application_opt' operator='eq' /\u003e\u003ccondition value='PhonecallTime' attribute='donau_name' operator='eq' /\u003e\u003c/filter\u003e\u003c/entity\u003e\u003c/fetch\u003e"));
			if (val.Entities.Count > 0 && val.Entities.First().Contains("donau_value_str"))
			{
				string[] array = ((string)val.Entities.First()["donau_value_str"]).Split('\n');
				foreach (string text in array)
				{
					// Unlike the phone-field list, each line is trimmed before splitting, so
					// "\r\n" separators and surrounding blanks do not break the key match.
					string[] array2 = text.Trim().Split(':');
					if (array2.Length != 2)
					{
						continue;
					}
					// Unknown keys are ignored, and a repeated key adds a second element of the
					// same name instead of replacing the first.
					switch (array2[0])
					{
					case "phonecallstart":
						xElement.Add(new XElement((XName)"start", (object)array2[1].Trim()));
						break;
					case "phonecallend":
						xElement.Add(new XElement((XName)"end", (object)array2[1].Trim()));
						break;
					case "phonecallduration":
						xElement.Add(new XElement((XName)"duration", (object)array2[1].Trim()));
						break;
					}
				}
			}
			return xElement.ToString(SaveOptions.DisableFormatting);
		}

		public static void SetPhoneTimeFields(LocalPluginContext context, string startField, string endField, string durationField)
		{
			EntityCollection val = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression("\u003cfetch mapping='logical' version='1.0' \u003e\u003centity name='donau_configuration'\u003e\u003cattribute name='donau_configurationid' /\u003e\u003cfilter \u003e\u003ccondition value='946410002' attribute='donau_application_opt' operator='eq' /\u003e\u003ccondition value='PhonecallTime' attribute='donau_name' operator='eq' /\u003e\u003c/filter\u003e\u003c/entity\u003e\u003c/fetch\u003e"));
			// Start and end are always written, even when empty; the duration line is left out
			// when blank, so GetPhoneTimeFields then returns no duration element.
			string text = "phonecallstart:" + startField + "\nphonecallend:" + endField + (string.IsNullOrWhiteSpace(durationField) ? string.Empty : ("\nphonecallduration:" + durationField));
			Entity val2 = new Entity("donau_configuration");
			val2.Attributes.Add("donau_value_str", (object)text);
			// Same create-or-update rule as UpdateTapiAttributes: the first matching record wins
			// and only its text is replaced.
			if (val.Entities.Count <= 0 || !val.Entities.First().Contains("donau_configurationid"))
			{
				val2.Attributes["donau_application_opt"] = (object)new OptionSetValue(946410002);
				val2.Attributes["donau_name"] = (object)"PhonecallTime";
				val2.Attributes["donau_datatype_opt"] = (object)new OptionSetValue(946410000);
				context.OrganizationServiceSystem.Create(val2);
				return;
			}
			Guid val3 = (Guid)val.Entities.First()["donau_configurationid"];
			val2.Attributes.Add("donau_configurationid", (object)val3);
			context.OrganizationServiceSystem.Update(val2);
		}

		/// <summary>
		/// Merges the call-button custom actions, commands, rules and labels into one RibbonDiffXml
		/// node, choosing the global-button or per-entity set by globalButton.
		/// </summary>
		private static void AddRibbonDiff(string logicalName, XElement ribbonDiffNode)
		{
			ConfigLog.EventlogWrite(string.Concat("AddRibbonDiff - Start", Environment.NewLine, "LogicalName: ", logicalName, Environment.NewLine, "RibbonDiffNode: ", Environment.NewLine, (ribbonDiffNode == null) ? null : ribbonDiffNode.ToString()), EventLogEntryType.Information);
			XElement val = (globalButton ? TapiMethods.GetCustomActionGlobalButtonXml(logicalName) : TapiMethods.GetCustomActionXml(logicalName));
			// A fragment is merged only when its root has the expected name, so any other root is
			// skipped for that section.
			if (val.Name.LocalName == "CustomActions")
			{
				XElement val2 = ribbonDiffNode.Element((XName)"CustomActions");
				if (val2 == null)
				{
					val2 = new XElement((XName)"CustomActions");
					ribbonDiffNode.Add((object)val2);
				}
				foreach (XElement item in val.Elements())
				{
					// Any existing matching element is removed before the add, so calling this
					// again replaces entries rather than duplicating them.
					Tools.RemoveDuplicate(val2, item);
					val2.Add((object)item);
				}
			}
			XElement val3 = (globalButton ? TapiMethods.GetCommandDefinitionGlobalButtonXml(logicalName) : TapiMethods.GetCommandDefinitionXml(logicalName));
			if (val3.Name.LocalName == "CommandDefinitions")
			{
				XElement val4 = ribbonDiffNode.Element((XName)"CommandDefinitions");
				if (val4 == null)
				{
					val4 = new XElement((XName)"CommandDefinitions");
					ribbonDiffNode.Add((object)val4);
				}
				foreach (XElement item2 in val3.Elements())
				{
					Tools.RemoveDuplicate(val4, item2);
					val4.Add((object)item2);
				}
			}
			// RuleDefinitions is created up front because both display and enable rules nest
			// beneath it, unlike the other sections.
			XElement val5 = ribbonDiffNode.Element((XName)"RuleDefinitions");
			if (val5 == null)
			{
				val5 = new XElement((XName)"RuleDefinitions");
				ribbonDiffNode.Add((object)val5);
			}
			XElement val6 = (globalButton ? TapiMethods.GetDisplayRuleGlobalButtonXml(logicalName) : TapiMethods.GetDisplayRuleXml(logicalName));
			if (val6.Name.LocalName == "DisplayRules")
			{
				XElement val7 = val5.Element((XName)"DisplayRules");
				if (val7 == null)
				{
					val7 = new XElement((XName)"DisplayRules");
					val5.Add((object)val7);
				}
				foreach (XElement item3 in val6.Elements())
				{
					Tools.RemoveDuplicate(val7, item3);
					val7.Add((object)item3);
				}
			}
			XElement val8 = (globalButton ? TapiMethods.GetEnableRuleGlobalButtonXml(logicalName) : TapiMethods.GetEnableRuleXml(logicalName));
			if (val8.Name.LocalName == "EnableRules")
			{
				XElement val9 = val5.Element((XName)"EnableRules");
				if (val9 == null)
				{
					val9 = new XElement((XName)"EnableRules");
					val5.Add((object)val9);
				}
				foreach (XElement item4 in val8.Elements())
				{
					Tools.RemoveDuplicate(val9, item4);
					val9.Add((object)item4);
				}
			}
			XElement val10 = (globalButton ? TapiMethods.GetLocLabelsGlobalButtonXml(logicalName) : TapiMethods.GetLocLabelsXml(logicalName));
			if (val10.Name.LocalName == "LocLabels")
			{
				XElement val11 = ribbonDiffNode.Element(XName.Get("LocLabels"));
				if (val11 == null)
				{
					val11 = new XElement((XName)"LocLabels");
					ribbonDiffNode.Add((object)val11);
				}
				foreach (XElement item5 in val10.Elements())
				{
					Tools.RemoveDuplicate(val11, item5);
					val11.Add((object)item5);
				}
			}
			ConfigLog.EventlogWrite(string.Concat("AddRibbonDiff - Ende", Environment.NewLine, "LogicalName: ", logicalName, Environment.NewLine, "RibbonDiffNode: ", Environment.NewLine, (ribbonDiffNode == null) ? null : ribbonDiffNode.ToString()), EventLogEntryType.Information);
		}

		/// <summary>
		/// Removes this add-in's entries from the whole diff node; the container elements stay in
		/// place even when left empty.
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
		/// Same removal, but using the GetRemove... fragment set rather than the current button
		/// definitions.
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
