/*
 * Builds the XML fragments that add phone-call buttons and groups to a CRM ribbon. Each of the
 * four methods produces one kind of fragment: custom actions, command definitions, display rules
 * or enable rules. All four switch on the same entity logical name and return a newly built
 * XElement tree, and the Ids one method writes reappear in the others: a button's Command names a
 * CommandDefinition Id, and a command's rule Ids name DisplayRule and EnableRule Ids. The names
 * "phonecall", "activitypointer", "applicationribbon" and "incallribbon" get fixed fragments,
 * while any other name is spliced into every Id and Location. No state is kept between calls.
 */
using System;
using System.Xml.Linq;

namespace Torvarix.Crm.TapiInterface.Configurator
{
    public static partial class TapiMethods
    {


        /// <summary>
        /// Returns a CustomActions element in which each CustomAction places one group, button or
        /// scaling step at the ribbon Location it names. The result is meant to be read together
        /// with GetCommandDefinitionXml for the same name, because every Command attribute written
        /// here is an Id defined there.
        /// </summary>
        public static XElement GetCustomActionXml(string entityName)
        {
            // String switch matching is ordinal and case-sensitive, so "PhoneCall" or "Account"
            // falls to the default branch, and the name is then copied into the Ids exactly as
            // given. A null name also reaches default, where concatenation treats null as empty,
            // giving Ids such as "donau_tapi..HomepageGrid.TapiGroup".
            switch (entityName)
            {
                // "phonecall" gets a bare element named "empty" instead of a CustomActions
                // wrapper. It has no attributes or children, so it adds no controls. The other
                // three methods return the same kind of element for this name.
                case "phonecall":
                    return new XElement("empty");
                // One custom action adds a group to the activity home grid's main tab. The group's
                // Command is the built-in "Mscrm.Enabled", not a command from
                // GetCommandDefinitionXml. Its single button's Command matches the Id built by the
                // "activitypointer" case of GetCommandDefinitionXml. Both image attributes are
                // written with empty strings. Labels are "$LocLabels:" references that are
                // resolved from localized labels, not literal text.
                case "activitypointer":
                    return new XElement("CustomActions",
                            new XElement("CustomAction",
                                new XAttribute("Id", "donau_tapi.activitypointer.MainTab.TapiGroup.CustomAction"),
                                new XAttribute("Location", "Mscrm.HomepageGrid.activitypointer.MainTab.Groups._children"),
                                new XAttribute("Sequence", "5"),
                                new XElement("CommandUIDefinition",
                                    new XElement("Group",
                                        new XAttribute("Id", "donau_tapi.activitypointer.MainTab.TapiGroup"),
                                        new XAttribute("Command", "Mscrm.Enabled"),
                                        new XAttribute("Title", "$LocLabels:donau_tapi.activitypointer.MainTab.TapiGroup.Title"),
                                        new XAttribute("Sequence", "5"),
                                        new XAttribute("Template", "Mscrm.Templates.3"),
                                        new XElement("Controls",
                                            new XAttribute("Id", "donau_tapi.activitypointer.MainTab.TapiGroup.Controls"),
                                            new XElement("Button",
                                                new XAttribute("Id", "donau_tapi.activitypointer.MainTab.TapiGroup.Button.InCall"),
                                                new XAttribute("Command", "donau_tapi.activitypointer.MainTab.TapiGroup.Button.InCall.Command"),
                                                new XAttribute("Sequence", "10"),
                                                new XAttribute("LabelText", "$LocLabels:donau_tapi.activitypointer.MainTab.TapiGroup.Button.InCall.LabelText"),
                                                new XAttribute("TemplateAlias", "o1"),
                                                new XAttribute("Image16by16", string.Empty),
                                                new XAttribute("Image32by32", string.Empty)))))));
                // Three custom actions each add one button, and all three are bound to the single
                // command Id "donau_tapi.applicationribbon.Button.InCall.Command". They go to the
                // home grid's Management group, the basic home tab's New group and the dashboard
                // tab's Management group, with sequences 5, 15 and 25. The first action's Id and
                // Location keep the "{!EntityLogicalName}" token literally, because this method
                // never substitutes it. The other two have fixed Ids so that they stay distinct.
                case "applicationribbon":
                    return new XElement("CustomActions",
                            new XElement("CustomAction",
                                new XAttribute("Id", "donau_tapi.{!EntityLogicalName}.MainTab.Management.Button.InCall.CustomAction"),
                                new XAttribute("Location", "Mscrm.HomepageGrid.{!EntityLogicalName}.MainTab.Management.Controls._children"),
                                new XAttribute("Sequence", "5"),
                                new XElement("CommandUIDefinition",
                                    new XElement("Button",
                                                new XAttribute("Id", "donau_tapi.{!EntityLogicalName}.MainTab.Management.Button.InCall"),
                                                new XAttribute("Command", "donau_tapi.applicationribbon.Button.InCall.Command"),
                                                new XAttribute("Sequence", "5"),
                                                new XAttribute("LabelText", "$LocLabels:donau_tapi.applicationribbon.Button.InCall.LabelText"),
                                                new XAttribute("TemplateAlias", "o1"),
                                                new XAttribute("Image16by16", string.Empty),
                                                new XAttribute("Image32by32", string.Empty)))),
                                new XElement("CustomAction",
                                    new XAttribute("Id", "donau_tapi.BasicHomeTab.Button.InCall.CustomAction"),
                                    new XAttribute("Location", "Mscrm.BasicHomeTab.New.Controls._children"),
                                    new XAttribute("Sequence", "15"),
                                    new XElement("CommandUIDefinition",
                                        new XElement("Button",
                                                    new XAttribute("Id", "donau_tapi.BasicHomeTab.Button.InCall"),
                                                    new XAttribute("Command", "donau_tapi.applicationribbon.Button.InCall.Command"),
                                                    new XAttribute("Sequence", "15"),
                                                    new XAttribute("LabelText", "$LocLabels:donau_tapi.applicationribbon.Button.InCall.LabelText"),
                                                    new XAttribute("TemplateAlias", "o1"),
                                                    new XAttribute("Image16by16", string.Empty),
                                                    new XAttribute("Image32by32", string.Empty)))),
                                new XElement("CustomAction",
                                    new XAttribute("Id", "donau_tapi.DashboardTab.Button.InCall.CustomAction"),
                                    new XAttribute("Location", "Mscrm.DashboardTab.Management.Controls._children"),
                                    new XAttribute("Sequence", "25"),
                                    new XElement("CommandUIDefinition",
                                        new XElement("Button",
                                                    new XAttribute("Id", "donau_tapi.DashboardTab.Button.InCall"),
                                                    new XAttribute("Command", "donau_tapi.applicationribbon.Button.InCall.Command"),
                                                    new XAttribute("Sequence", "25"),
                                                    new XAttribute("LabelText", "$LocLabels:donau_tapi.applicationribbon.Button.InCall.LabelText"),
                                                    new XAttribute("TemplateAlias", "o1"),
                                                    new XAttribute("Image16by16", string.Empty),
                                                    new XAttribute("Image32by32", string.Empty)))));
                // Adds one button to the quote home grid's Management group, with "quote" written
                // into the Id and Location instead of taken from entityName. It reuses the
                // applicationribbon command Id and label key, so it shares that command definition
                // and label text.
                case "incallribbon":
                    return new XElement("CustomActions",
                            new XElement("CustomAction",
                                        new XAttribute("Id", "donau_tapi.quote.MainTab.Management.Button.InCall.CustomAction"),
                                        new XAttribute("Location", "Mscrm.HomepageGrid.quote.MainTab.Management.Controls._children"),
                                        new XAttribute("Sequence", "5"),
                                        new XElement("CommandUIDefinition",
                                            new XElement("Button",
                                                        new XAttribute("Id", "donau_tapi.quote.MainTab.Management.Button.InCall"),
                                                        new XAttribute("Command", "donau_tapi.applicationribbon.Button.InCall.Command"),
                                                        new XAttribute("Sequence", "5"),
                                                        new XAttribute("LabelText", "$LocLabels:donau_tapi.applicationribbon.Button.InCall.LabelText"),
                                                        new XAttribute("TemplateAlias", "o1"),
                                                        new XAttribute("Image16by16", string.Empty),
                                                        new XAttribute("Image32by32", string.Empty)))));
                // Any other name is treated as an entity logical name and yields four custom
                // actions: two MaxSize scaling steps and two groups, each group holding one Call
                // button. One scaling step and one group belong to the home grid, and the other
                // pair to subgrids. For "contact", the home grid group gets Id
                // "donau_tapi.contact.HomepageGrid.TapiGroup" at Location
                // "Mscrm.HomepageGrid.contact.MainTab.Groups._children".
                default:
                    // Each MaxSize element sits under the grid's Scaling location, and its GroupId
                    // equals the Id of the group built further down for the same grid. That match
                    // is what ties the scaling step to its group, so renaming a group Id means
                    // renaming its GroupId too. Both groups use the one group command
                    // "donau_tapi.X.TapiGroup.Command", and both buttons use the one
                    // "donau_tapi.X.TapiGroup.Button.Call.Command". As a result, a single pair of
                    // definitions from GetCommandDefinitionXml serves both grids. Buttons take
                    // built-in image paths for 16 and 32 pixels plus a ModernImage web resource.
                    return new XElement("CustomActions",
                        new XElement("CustomAction",
                                new XAttribute("Id", "donau_tapi." + entityName + ".SubGrid.TapiGroup.MaxSize.CustomAction"),
                                new XAttribute("Location", "Mscrm.SubGrid." + entityName + ".MainTab.Scaling._children"),
                                new XAttribute("Sequence", "120"),
                                new XElement("CommandUIDefinition",
                                    new XElement("MaxSize",
                                        new XAttribute("Id", "donau_tapi." + entityName + ".SubGrid.TapiGroup.MaxSize"),
                                        new XAttribute("GroupId", "donau_tapi." + entityName + ".SubGrid.TapiGroup"),
                                        new XAttribute("Sequence", "61"),
                                        new XAttribute("Size", "LargeLarge")))),
                        new XElement("CustomAction",
                                new XAttribute("Id", "donau_tapi." + entityName + ".HomepageGrid.TapiGroup.MaxSize.CustomAction"),
                                new XAttribute("Location", "Mscrm.HomepageGrid." + entityName + ".MainTab.Scaling._children"),
                                new XAttribute("Sequence", "120"),
                                new XElement("CommandUIDefinition",
                                    new XElement("MaxSize",
                                        new XAttribute("Id", "donau_tapi." + entityName + ".HomepageGrid.TapiGroup.MaxSize"),
                                        new XAttribute("GroupId", "donau_tapi." + entityName + ".HomepageGrid.TapiGroup"),
                                        new XAttribute("Sequence", "61"),
                                        new XAttribute("Size", "LargeLarge")))),
                        new XElement("CustomAction",
                                new XAttribute("Id", "donau_tapi." + entityName + ".HomepageGrid.TapiGroup.CustomAction"),
                                new XAttribute("Location", "Mscrm.HomepageGrid." + entityName + ".MainTab.Groups._children"),
                                new XAttribute("Sequence", "60"),
                                new XElement("CommandUIDefinition",
                                    new XElement("Group",
                                        new XAttribute("Id", "donau_tapi." + entityName + ".HomepageGrid.TapiGroup"),
                                        new XAttribute("Command", "donau_tapi." + entityName + ".TapiGroup.Command"),
                                        new XAttribute("Title", "$LocLabels:donau_tapi." + entityName + ".TapiGroup.Title"),
                                        new XAttribute("Sequence", "62"),
                                        new XAttribute("Template", "Mscrm.Templates.Flexible2"),
                                        new XAttribute("Image32by32Popup", "/_imgs/ribbon/customaction32.png"),
                                        new XElement("Controls",
                                            new XAttribute("Id", "donau_tapi." + entityName + ".HomepageGrid.TapiGroup.Controls"),
                                            new XElement("Button",
                                                new XAttribute("Id", "donau_tapi." + entityName + ".HomepageGrid.TapiGroup.Button.Call"),
                                                new XAttribute("Command", "donau_tapi." + entityName + ".TapiGroup.Button.Call.Command"),
                                                new XAttribute("Sequence", "10"),
                                                new XAttribute("LabelText", "$LocLabels:donau_tapi." + entityName + ".TapiGroup.Button.Call.LabelText"),
                                                new XAttribute("ToolTipTitle", "$LocLabels:donau_tapi." + entityName + ".TapiGroup.Button.Call.ToolTipText"),
                                                new XAttribute("ToolTipDescription", "$LocLabels:donau_tapi." + entityName + ".TapiGroup.Button.Call.Description"),
                                                new XAttribute("TemplateAlias", "o1"),
                                                new XAttribute("Image16by16", "/_imgs/ribbon/entity16_4210.png"),
                                                new XAttribute("Image32by32", "/_imgs/ribbon/entity32_4210.png"),
                                                new XAttribute("ModernImage", "$webresource:donau_/tapi/Phonecall.svg")))))),
                        new XElement("CustomAction",
                                new XAttribute("Id", "donau_tapi." + entityName + ".SubGrid.TapiGroup.CustomAction"),
                                new XAttribute("Location", "Mscrm.SubGrid." + entityName + ".MainTab.Groups._children"),
                                new XAttribute("Sequence", "60"),
                                new XElement("CommandUIDefinition",
                                    new XElement("Group",
                                        new XAttribute("Id", "donau_tapi." + entityName + ".SubGrid.TapiGroup"),
                                        new XAttribute("Command", "donau_tapi." + entityName + ".TapiGroup.Command"),
                                        new XAttribute("Title", "$LocLabels:donau_tapi." + entityName + ".TapiGroup.Title"),
                                        new XAttribute("Sequence", "62"),
                                        new XAttribute("Template", "Mscrm.Templates.Flexible2"),
                                        new XAttribute("Image32by32Popup", "/_imgs/ribbon/customaction32.png"),
                                        new XElement("Controls",
                                            new XAttribute("Id", "donau_tapi." + entityName + ".SubGrid.TapiGroup.Controls"),
                                            new XElement("Button",
                                                new XAttribute("Id", "donau_tapi." + entityName + ".SubGrid.TapiGroup.Button.Call"),
                                                new XAttribute("Command", "donau_tapi." + entityName + ".TapiGroup.Button.Call.Command"),
                                                new XAttribute("Sequence", "10"),
                                                new XAttribute("LabelText", "$LocLabels:donau_tapi." + entityName + ".TapiGroup.Button.Call.LabelText"),
                                                new XAttribute("ToolTipTitle", "$LocLabels:donau_tapi." + entityName + ".TapiGroup.Button.Call.ToolTipText"),
                                                new XAttribute("ToolTipDescription", "$LocLabels:donau_tapi." + entityName + ".TapiGroup.Button.Call.Description"),
                                                new XAttribute("TemplateAlias", "o1"),
                                                new XAttribute("Image16by16", "/_imgs/ribbon/entity16_4210.png"),
                                                new XAttribute("Image32by32", "/_imgs/ribbon/entity32_4210.png"),
                                                new XAttribute("ModernImage", "$webresource:donau_/tapi/Phonecall.svg"))))))
                        );
            }
        }

        /// <summary>
        /// Returns a CommandDefinitions element whose Ids match the Command attributes
        /// GetCustomActionXml writes for the same name. Each definition also lists EnableRule and
        /// DisplayRule Ids that refer to rules built by GetEnableRuleXml and GetDisplayRuleXml.
        /// </summary>
        public static XElement GetCommandDefinitionXml(string entityName)
        {
            // Uses the same case-sensitive matching as GetCustomActionXml. A null or unmatched
            // name goes to default, where it is concatenated into the Ids as given, or as empty
            // when null.
            switch (entityName)
            {
                // Same "empty" element with no children as the other methods return for
                // "phonecall".
                case "phonecall":
                    return new XElement("empty");
                // Defines the command named by the activitypointer button. Its rule Ids match the
                // Ids produced by the activitypointer cases of GetEnableRuleXml and
                // GetDisplayRuleXml. The Actions element is empty, so clicking runs no function
                // from this definition; only the enable rule calls script.
                case "activitypointer":
                    return new XElement("CommandDefinitions",
                        new XElement("CommandDefinition",
                            new XAttribute("Id", "donau_tapi.activitypointer.MainTab.TapiGroup.Button.InCall.Command"),
                            new XElement("EnableRules",
                                new XElement("EnableRule",
                                    new XAttribute("Id", "donau_tapi.activitypointer.MainTab.TapiGroup.Button.InCall.EnableRule"))),
                            new XElement("DisplayRules",
                                new XElement("DisplayRule",
                                    new XAttribute("Id", "donau_tapi.activitypointer.MainTab.TapiGroup.Button.InCall.DisplayRule"))),
                            new XElement("Actions")));
                // The DisplayRule Id includes ".MainTab.TapiGroup.", although the buttons are
                // placed in other groups. It matches the Id that GetDisplayRuleXml builds when
                // "applicationribbon" is inserted into its shared
                // activitypointer/applicationribbon pattern. Actions is empty here as well.
                case "applicationribbon":
                    return new XElement("CommandDefinitions",
                        new XElement("CommandDefinition",
                            new XAttribute("Id", "donau_tapi.applicationribbon.Button.InCall.Command"),
                            new XElement("EnableRules",
                                new XElement("EnableRule",
                                    new XAttribute("Id", "donau_tapi.applicationribbon.Button.InCall.EnableRule"))),
                            new XElement("DisplayRules",
                                new XElement("DisplayRule",
                                    new XAttribute("Id", "donau_tapi.applicationribbon.MainTab.TapiGroup.Button.InCall.DisplayRule"))),
                            new XElement("Actions")));
                // Builds a command definition identical to the applicationribbon one, with the
                // same Id, EnableRule and DisplayRule. This is because the incallribbon button in
                // GetCustomActionXml points at that same command Id.
                case "incallribbon":
                    return new XElement("CommandDefinitions",
                        new XElement("CommandDefinition",
                            new XAttribute("Id", "donau_tapi.applicationribbon.Button.InCall.Command"),
                            new XElement("EnableRules",
                                new XElement("EnableRule",
                                    new XAttribute("Id", "donau_tapi.applicationribbon.Button.InCall.EnableRule"))),
                            new XElement("DisplayRules",
                                new XElement("DisplayRule",
                                    new XAttribute("Id", "donau_tapi.applicationribbon.MainTab.TapiGroup.Button.InCall.DisplayRule"))),
                            new XElement("Actions")));
                // Yields two definitions. The first, used by both Call buttons, calls
                // donau_tapi_DirectCall from the Form.js web resource with
                // SelectedControlSelectedItemReferences, the references of the records selected in
                // the grid. The second, used by both groups, has an empty EnableRules element and
                // empty Actions. Both reference the display rule Id "donau_tapi.X.DisplayRule";
                // for "lead" that is "donau_tapi.lead.DisplayRule", the Id GetDisplayRuleXml's
                // default branch produces.
                default:
                    return new XElement("CommandDefinitions",
                        new XElement("CommandDefinition",
                            new XAttribute("Id", "donau_tapi." + entityName + ".TapiGroup.Button.Call.Command"),
                            new XElement("EnableRules",
                                new XElement("EnableRule",
                                    new XAttribute("Id", "donau_tapi." + entityName + ".TapiGroup.Button.Call.EnableRule"))),
                            new XElement("DisplayRules",
                                new XElement("DisplayRule",
                                    new XAttribute("Id", "donau_tapi." + entityName + ".DisplayRule"))),
                            new XElement("Actions",
                                new XElement("JavaScriptFunction",
                                      new XAttribute("Library", "$Webresource:donau_/tapi/Form.js"),
                                      new XAttribute("FunctionName", "donau_tapi_DirectCall"),
                                      new XElement("CrmParameter",
                                          new XAttribute("Value", "SelectedControlSelectedItemReferences"))))),
                        new XElement("CommandDefinition",
                                new XAttribute("Id", "donau_tapi." + entityName + ".TapiGroup.Command"),
                                new XElement("EnableRules"),
                                new XElement("DisplayRules",
                                    new XElement("DisplayRule",
                                        new XAttribute("Id", "donau_tapi." + entityName + ".DisplayRule"))),
                                new XElement("Actions"))
                        );
            }
        }
        /// <summary>
        /// Returns a DisplayRules element whose single rule uses CrmClientTypeRule with Type "Web",
        /// which limits the display to the web client type. The rule's Id is the one the matching
        /// command definitions name.
        /// </summary>
        public static XElement GetDisplayRuleXml(string entityName)
        {
            // Two case labels share one branch here, and the name is inserted into its Id. That is
            // why the activitypointer and applicationribbon Ids differ only in that segment.
            switch (entityName)
            {
                // "phonecall" again yields the childless "empty" element, so no display rule is
                // added.
                case "phonecall":
                    return new XElement("empty");
                // For "activitypointer" this yields
                // "donau_tapi.activitypointer.MainTab.TapiGroup.Button.InCall.DisplayRule", the Id
                // its command definition references. "applicationribbon" yields the same pattern
                // with that name. Default "true" and InvertResult "false" are written explicitly
                // only in this branch.
                case "applicationribbon":
                case "activitypointer":
                    return new XElement(
                        "DisplayRules",
                            new XElement("DisplayRule",
                                new XAttribute("Id", "donau_tapi." + entityName + ".MainTab.TapiGroup.Button.InCall.DisplayRule"),
                                new XElement("CrmClientTypeRule",
                                    new XAttribute("Type", "Web"),
                                    new XAttribute("Default", "true"),
                                    new XAttribute("InvertResult", "false"))));
                // Other names, including "incallribbon", get the Id "donau_tapi.X.DisplayRule".
                // For ordinary entities, both default command definitions from
                // GetCommandDefinitionXml reference that Id. This rule sets only Type and leaves
                // Default and InvertResult unset.
                default:
                    return new XElement(
                        "DisplayRules",
                            new XElement("DisplayRule",
                                new XAttribute("Id", "donau_tapi." + entityName + ".DisplayRule"),
                                new XElement("CrmClientTypeRule",
                                    new XAttribute("Type", "Web"))));
            }
        }
        /// <summary>
        /// Returns enable rules only for activitypointer and applicationribbon, and an "empty"
        /// element for every other name. Each rule is a CustomRule that calls
        /// Donau_Tapi_Incall_Ribbon_Click from the IncallRibbon.js web resource, with Default
        /// "false" and InvertResult "false".
        /// </summary>
        public static XElement GetEnableRuleXml(string entityName)
        {
            // Unlike GetDisplayRuleXml, this switch inserts no name into its Ids; both rule Ids
            // are fixed strings.
            switch (entityName)
            {
                // "phonecall" gets the childless "empty" element, the same as the default branch
                // below.
                case "phonecall":
                    return new XElement("empty");
                // The rule Id matches the EnableRule Id in the activitypointer command definition.
                // Renaming either one without the other would separate the button from this rule.
                case "activitypointer":
                    return new XElement("EnableRules",
                        new XElement("EnableRule", new XAttribute("Id", "donau_tapi.activitypointer.MainTab.TapiGroup.Button.InCall.EnableRule"),
                            new XElement("CustomRule", new XAttribute("FunctionName", "Donau_Tapi_Incall_Ribbon_Click"),
                                new XAttribute("Library", "$Webresource:donau_/tapi/IncallRibbon.js"),
                                new XAttribute("Default", "false"),
                                new XAttribute("InvertResult", "false"))));
                // This Id is referenced by both the applicationribbon and the incallribbon command
                // definitions. Those commands therefore share this one rule and the same script
                // function as activitypointer.
                case "applicationribbon":
                    return new XElement("EnableRules",
                        new XElement("EnableRule", new XAttribute("Id", "donau_tapi.applicationribbon.Button.InCall.EnableRule"),
                            new XElement("CustomRule", new XAttribute("FunctionName", "Donau_Tapi_Incall_Ribbon_Click"),
                                new XAttribute("Library", "$Webresource:donau_/tapi/IncallRibbon.js"),
                                new XAttribute("Default", "false"),
                                new XAttribute("InvertResult", "false"))));
                // Ordinary entity names, "incallribbon", null and unmatched casings all land here
                // and receive only the childless "empty" element, so this method adds no enable
                // rule for them.
                default:
                    return new XElement("empty");
            }
        }
    }
}
