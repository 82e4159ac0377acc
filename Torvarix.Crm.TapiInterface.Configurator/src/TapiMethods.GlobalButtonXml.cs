/*
 * Builds Dynamics CRM ribbon customization fragments as LINQ to XML elements, with one method per
 * section: custom actions, command definitions, display rules, enable rules and localized labels,
 * each chosen by the same entity name. The sections only fit together through their string Ids: a
 * button's Command names a CommandDefinition, which names an EnableRule and a DisplayRule, and
 * LabelText, tooltip and Title attributes name LocLabel Ids. "applicationribbon" yields a single
 * in-call button with its own command, rules and label, and any name not listed in a case yields a
 * TAPI group with a Call button on both the homepage grid and sub-grids. "phonecall" and
 * "activitypointer" get an element named "empty" from every method, while "incallribbon" gets it
 * only from the custom action and command methods. The methods share no state and can be called in
 * any order.
 */
using System.Xml.Linq;

namespace Torvarix.Crm.TapiInterface.Configurator
{
    public static partial class TapiMethods
    {
        /// <summary>
        /// Returns the CustomActions fragment that places the buttons and groups on the ribbon for
        /// entityName; the other four methods must be called with the same name so that the Ids
        /// placed here find their commands, rules and labels.
        /// </summary>
        public static XElement GetCustomActionGlobalButtonXml(string entityName)
        {
            // String switch cases are matched ordinally and case-sensitively, so "PhoneCall"
            // reaches the default branch. A null name also reaches default, and each interpolated
            // Id then has an empty segment, e.g. "donau_tapi..HomepageGrid.TapiGroup".
            switch (entityName)
            {
                // These three names get an element named "empty" with no attributes or children
                // instead of a CustomActions element, so the return value is never null.
                case "phonecall":
                case "activitypointer":
                case "incallribbon":
                    return new XElement("empty");

                // Global in-call button placed among the children of the global tab's New
                // controls. Its Command must equal the Id from the applicationribbon branch of
                // GetCommandDefinitionGlobalButtonXml, and its LabelText must equal the LocLabel
                // Id from GetLocLabelsGlobalButtonXml. Only ModernImage is set, and both classic
                // image attributes are empty strings.
                case "applicationribbon":
                    // The root holds one CustomAction, and Sequence 25 is repeated on the
                    // CustomAction and on its Button.
                    return new XElement(
                        "CustomActions",
                        new XElement(
                            "CustomAction",
                            new XAttribute("Id", "donau_tapi.applicationribbon.Button.InCall.CustomAction"),
                            new XAttribute("Location", "Mscrm.GlobalTab.New.Controls._children"),
                            new XAttribute("Sequence", "25"),
                            new XElement(
                                "CommandUIDefinition",
                                new XElement(
                                    "Button",
                                    new XAttribute("Id", "donau_tapi.applicationribbon.Button.InCall"),
                                    new XAttribute("Command", "donau_tapi.applicationribbon.Button.InCall.Command"),
                                    new XAttribute("Sequence", "25"),
                                    new XAttribute("LabelText", "$LocLabels:donau_tapi.applicationribbon.Button.InCall.LabelText"),
                                    new XAttribute("TemplateAlias", "o1"),
                                    new XAttribute("Image16by16", ""),
                                    new XAttribute("Image32by32", ""),
                                    new XAttribute("ModernImage", "$webresource:donau_/tapi/PhoneIcon.svg")
                                )
                            )
                        )
                    );

                // Every other entity gets four custom actions: a Group with a Call button on the
                // homepage grid and another on sub-grids, plus one MaxSize entry in each grid's
                // Scaling list. Each MaxSize GroupId repeats the Id of the group for the same
                // grid, so a change to a group Id has to be made in both places. Example for
                // "account": the homepage group Id is "donau_tapi.account.HomepageGrid.TapiGroup",
                // and the homepage MaxSize GroupId is the same string.
                default:
                    // Both groups share one group Command,
                    // "donau_tapi.{entityName}.TapiGroup.Command", and one button Command,
                    // "donau_tapi.{entityName}.TapiGroup.Button.Call.Command". These are the two
                    // CommandDefinition Ids built in the default branch of
                    // GetCommandDefinitionGlobalButtonXml. Their Title, LabelText and tooltip
                    // attributes point to the four LocLabel Ids from GetLocLabelsGlobalButtonXml.
                    // The element Ids for the two grids differ only in the HomepageGrid or SubGrid
                    // segment.
                    return new XElement(
                        "CustomActions",
                        new XElement(
                            "CustomAction",
                            new XAttribute("Id", $"donau_tapi.{entityName}.SubGrid.TapiGroup.MaxSize.CustomAction"),
                            new XAttribute("Location", $"Mscrm.SubGrid.{entityName}.MainTab.Scaling._children"),
                            new XAttribute("Sequence", "120"),
                            new XElement(
                                "CommandUIDefinition",
                                new XElement(
                                    "MaxSize",
                                    new XAttribute("Id", $"donau_tapi.{entityName}.SubGrid.TapiGroup.MaxSize"),
                                    new XAttribute("GroupId", $"donau_tapi.{entityName}.SubGrid.TapiGroup"),
                                    new XAttribute("Sequence", "61"),
                                    new XAttribute("Size", "LargeLarge")
                                )
                            )
                        ),
                        new XElement(
                            "CustomAction",
                            new XAttribute("Id", $"donau_tapi.{entityName}.HomepageGrid.TapiGroup.MaxSize.CustomAction"),
                            new XAttribute("Location", $"Mscrm.HomepageGrid.{entityName}.MainTab.Scaling._children"),
                            new XAttribute("Sequence", "120"),
                            new XElement(
                                "CommandUIDefinition",
                                new XElement(
                                    "MaxSize",
                                    new XAttribute("Id", $"donau_tapi.{entityName}.HomepageGrid.TapiGroup.MaxSize"),
                                    new XAttribute("GroupId", $"donau_tapi.{entityName}.HomepageGrid.TapiGroup"),
                                    new XAttribute("Sequence", "61"),
                                    new XAttribute("Size", "LargeLarge")
                                )
                            )
                        ),
                        new XElement(
                            "CustomAction",
                            new XAttribute("Id", $"donau_tapi.{entityName}.HomepageGrid.TapiGroup.CustomAction"),
                            new XAttribute("Location", $"Mscrm.HomepageGrid.{entityName}.MainTab.Groups._children"),
                            new XAttribute("Sequence", "60"),
                            new XElement(
                                "CommandUIDefinition",
                                new XElement(
                                    "Group",
                                    new XAttribute("Id", $"donau_tapi.{entityName}.HomepageGrid.TapiGroup"),
                                    new XAttribute("Command", $"donau_tapi.{entityName}.TapiGroup.Command"),
                                    new XAttribute("Title", $"$LocLabels:donau_tapi.{entityName}.TapiGroup.Title"),
                                    new XAttribute("Sequence", "62"),
                                    new XAttribute("Template", "Mscrm.Templates.Flexible2"),
                                    new XAttribute("Image32by32Popup", "/_imgs/ribbon/customaction32.png"),
                                    new XElement(
                                        "Controls",
                                        new XAttribute("Id", $"donau_tapi.{entityName}.HomepageGrid.TapiGroup.Controls"),
                                        new XElement(
                                            "Button",
                                            new XAttribute("Id", $"donau_tapi.{entityName}.HomepageGrid.TapiGroup.Button.Call"),
                                            new XAttribute("Command", $"donau_tapi.{entityName}.TapiGroup.Button.Call.Command"),
                                            new XAttribute("Sequence", "10"),
                                            new XAttribute("LabelText", $"$LocLabels:donau_tapi.{entityName}.TapiGroup.Button.Call.LabelText"),
                                            new XAttribute("ToolTipTitle", $"$LocLabels:donau_tapi.{entityName}.TapiGroup.Button.Call.ToolTipText"),
                                            new XAttribute("ToolTipDescription", $"$LocLabels:donau_tapi.{entityName}.TapiGroup.Button.Call.Description"),
                                            new XAttribute("TemplateAlias", "o1"),
                                            new XAttribute("Image16by16", "/_imgs/ribbon/entity16_4210.png"),
                                            new XAttribute("Image32by32", "/_imgs/ribbon/entity32_4210.png"),
                                            new XAttribute("ModernImage", "$webresource:donau_/tapi/Phonecall.svg")
                                        )
                                    )
                                )
                            )
                        ),
                        new XElement(
                            "CustomAction",
                            new XAttribute("Id", $"donau_tapi.{entityName}.SubGrid.TapiGroup.CustomAction"),
                            new XAttribute("Location", $"Mscrm.SubGrid.{entityName}.MainTab.Groups._children"),
                            new XAttribute("Sequence", "60"),
                            new XElement(
                                "CommandUIDefinition",
                                new XElement(
                                    "Group",
                                    new XAttribute("Id", $"donau_tapi.{entityName}.SubGrid.TapiGroup"),
                                    new XAttribute("Command", $"donau_tapi.{entityName}.TapiGroup.Command"),
                                    new XAttribute("Title", $"$LocLabels:donau_tapi.{entityName}.TapiGroup.Title"),
                                    new XAttribute("Sequence", "62"),
                                    new XAttribute("Template", "Mscrm.Templates.Flexible2"),
                                    new XAttribute("Image32by32Popup", "/_imgs/ribbon/customaction32.png"),
                                    new XElement(
                                        "Controls",
                                        new XAttribute("Id", $"donau_tapi.{entityName}.SubGrid.TapiGroup.Controls"),
                                        new XElement(
                                            "Button",
                                            new XAttribute("Id", $"donau_tapi.{entityName}.SubGrid.TapiGroup.Button.Call"),
                                            new XAttribute("Command", $"donau_tapi.{entityName}.TapiGroup.Button.Call.Command"),
                                            new XAttribute("Sequence", "10"),
                                            new XAttribute("LabelText", $"$LocLabels:donau_tapi.{entityName}.TapiGroup.Button.Call.LabelText"),
                                            new XAttribute("ToolTipTitle", $"$LocLabels:donau_tapi.{entityName}.TapiGroup.Button.Call.ToolTipText"),
                                            new XAttribute("ToolTipDescription", $"$LocLabels:donau_tapi.{entityName}.TapiGroup.Button.Call.Description"),
                                            new XAttribute("TemplateAlias", "o1"),
                                            new XAttribute("Image16by16", "/_imgs/ribbon/entity16_4210.png"),
                                            new XAttribute("Image32by32", "/_imgs/ribbon/entity32_4210.png"),
                                            new XAttribute("ModernImage", "$webresource:donau_/tapi/Phonecall.svg")
                                        )
                                    )
                                )
                            )
                        )
                    );
            }
        }

        /// <summary>
        /// Returns the CommandDefinitions fragment whose Ids the buttons and groups from
        /// GetCustomActionGlobalButtonXml name in their Command attributes. Each CommandDefinition
        /// names an EnableRule and a DisplayRule by Id, and those must match what
        /// GetEnableRuleGlobalButtonXml and GetDisplayRuleGlobalButtonXml produce for the same
        /// entityName.
        /// </summary>
        public static XElement GetCommandDefinitionGlobalButtonXml(string entityName)
        {
            // The case labels list the same three names as in GetCustomActionGlobalButtonXml, only
            // in another order, which does not change which branch is taken.
            switch (entityName)
            {
                // No command is built for these names, which matches the custom action method
                // placing no button for them.
                case "phonecall":
                case "incallribbon":
                case "activitypointer":
                    return new XElement("empty");

                // Command of the in-call button: a click runs Tapi_Tapi_onclick from the Tapi.js
                // web resource with CommandProperties, PrimaryEntityTypeCode and
                // PrimaryEntityTypeName as its arguments, in that order, so reordering the
                // CrmParameter elements reorders the function's arguments. The EnableRule and
                // DisplayRule Ids here are fixed strings. The rule methods build theirs from
                // entityName, and these match only because this branch is reached for
                // "applicationribbon" alone.
                case "applicationribbon":
                    // The root holds one CommandDefinition, matching the one button placed by the
                    // applicationribbon custom action.
                    return new XElement(
                        "CommandDefinitions",
                        new XElement(
                            "CommandDefinition",
                            new XAttribute("Id", "donau_tapi.applicationribbon.Button.InCall.Command"),
                            new XElement(
                                "EnableRules",
                                new XElement(
                                    "EnableRule",
                                    new XAttribute("Id", $"donau_tapi.applicationribbon.Button.InCall.EnableRule")
                                )
                            ),
                            new XElement(
                                "DisplayRules",
                                new XElement(
                                    "DisplayRule",
                                    new XAttribute("Id", $"donau_tapi.applicationribbon.Button.InCall.DisplayRule")
                                )
                            ),
                            new XElement(
                                "Actions",
                                new XElement(
                                    "JavaScriptFunction",
                                    new XAttribute("FunctionName", $"Tapi_Tapi_onclick"),
                                    new XAttribute("Library", $"$Webresource:donau_/tapi/Tapi.js"),
                                    new XAttribute("Default", $"true"),
                                    new XAttribute("InvertResult", $"false"),
                                    new XElement(
                                        "CrmParameter",
                                        new XAttribute("Value", $"CommandProperties")
                                    ),
                                    new XElement(
                                        "CrmParameter",
                                        new XAttribute("Value", $"PrimaryEntityTypeCode")
                                    ),
                                    new XElement(
                                        "CrmParameter",
                                        new XAttribute("Value", $"PrimaryEntityTypeName")
                                    )
                                )
                            )
                        )
                    );

                // Two commands per entity. The Call button's command runs donau_tapi_DirectCall
                // from Form.js and passes the references of the grid's selected items. Its enable
                // rule limits that selection to exactly one record. The group's command has empty
                // EnableRules and Actions and only names the display rule, so the group's
                // visibility follows the same rule as the button and the group runs no action of
                // its own.
                default:
                    // Both commands name the same DisplayRule Id,
                    // "donau_tapi.{entityName}.DisplayRule", which is the single rule built in the
                    // default branch of GetDisplayRuleGlobalButtonXml.
                    return new XElement(
                        "CommandDefinitions",
                        new XElement(
                            "CommandDefinition",
                            new XAttribute("Id", $"donau_tapi.{entityName}.TapiGroup.Button.Call.Command"),
                            new XElement(
                                "EnableRules",
                                new XElement(
                                    "EnableRule",
                                    new XAttribute("Id", $"donau_tapi.{entityName}.TapiGroup.Button.Call.EnableRule")
                                )
                            ),
                            new XElement(
                                "DisplayRules",
                                new XElement(
                                    "DisplayRule",
                                    new XAttribute("Id", $"donau_tapi.{entityName}.DisplayRule")
                                )
                            ),
                            new XElement(
                                "Actions",
                                new XElement(
                                    "JavaScriptFunction",
                                    new XAttribute("Library", $"$Webresource:donau_/tapi/Form.js"),
                                    new XAttribute("FunctionName", $"donau_tapi_DirectCall"),
                                    new XElement(
                                        "CrmParameter",
                                        new XAttribute("Value", $"SelectedControlSelectedItemReferences")
                                    )
                                )
                            )
                        ),
                        new XElement(
                            "CommandDefinition",
                            new XAttribute("Id", $"donau_tapi.{entityName}.TapiGroup.Command"),
                            new XElement(
                                "EnableRules"
                            ),
                            new XElement(
                                "DisplayRules",
                                new XElement(
                                    "DisplayRule",
                                    new XAttribute("Id", $"donau_tapi.{entityName}.DisplayRule")
                                )
                            ),
                            new XElement(
                                "Actions"
                            )
                        )
                    );
            }
        }

        /// <summary>
        /// Returns the DisplayRules fragment named by the commands. Here only "phonecall" and
        /// "activitypointer" get the "empty" element. "incallribbon" falls to the default branch
        /// and receives a rule with the Id "donau_tapi.incallribbon.DisplayRule".
        /// </summary>
        public static XElement GetDisplayRuleGlobalButtonXml(string entityName)
        {
            switch (entityName)
            {
                // These two names get an element named "empty", as in the other methods.
                case "phonecall":
                case "activitypointer":
                    return new XElement("empty");

                // A CrmClientTypeRule with Type "Web" makes the rule depend on the client type
                // being the web client, and InvertResult false keeps that outcome unchanged. The
                // Id is built from entityName, which is "applicationribbon" in this branch, so it
                // equals the fixed DisplayRule Id in the in-call command.
                case "applicationribbon":
                    return new XElement(
                        "DisplayRules",
                        new XElement(
                            "DisplayRule",
                            new XAttribute("Id", $"donau_tapi.{entityName}.Button.InCall.DisplayRule"),
                            new XElement(
                                "CrmClientTypeRule",
                                new XAttribute("Type", "Web"),
                                new XAttribute("Default", "true"),
                                new XAttribute("InvertResult", "false")
                            )
                        )
                    );

                // One rule per entity, shared by the Call button command and the group command of
                // the default branch. Unlike the applicationribbon rule, it sets no Default or
                // InvertResult attribute.
                default:
                    return new XElement(
                        "DisplayRules",
                        new XElement(
                            "DisplayRule",
                            new XAttribute("Id", $"donau_tapi.{entityName}.DisplayRule"),
                            new XElement(
                                "CrmClientTypeRule",
                                new XAttribute("Type", "Web")
                            )
                        )
                    );
            }
        }

        /// <summary>
        /// Returns the EnableRules fragment named by the Call and in-call commands. Its cases
        /// mirror GetDisplayRuleGlobalButtonXml, so "incallribbon" again takes the default branch
        /// and gets a rule with "incallribbon" in its Id.
        /// </summary>
        public static XElement GetEnableRuleGlobalButtonXml(string entityName)
        {
            switch (entityName)
            {
                // These two names get an element named "empty".
                case "phonecall":
                case "activitypointer":
                    return new XElement("empty");

                // The in-call button is enabled through a CustomRule. Tapi_Tapi_onload in Tapi.js
                // is called with the same three CRM parameters, in the same order, as the click
                // action, and its result decides whether the button is enabled; InvertResult false
                // uses that result unchanged.
                case "applicationribbon":
                    // The Id is built from entityName, but since this branch is reached only for
                    // "applicationribbon" it equals
                    // "donau_tapi.applicationribbon.Button.InCall.EnableRule", the fixed Id named
                    // in the in-call command.
                    return new XElement(
                        "EnableRules",
                        new XElement(
                            "EnableRule",
                            new XAttribute("Id", $"donau_tapi.{entityName}.Button.InCall.EnableRule"),
                            new XElement(
                                "CustomRule",
                                new XAttribute("FunctionName", $"Tapi_Tapi_onload"),
                                new XAttribute("Library", $"$Webresource:donau_/tapi/Tapi.js"),
                                new XAttribute("Default", $"true"),
                                new XAttribute("InvertResult", $"false"),
                                new XElement(
                                    "CrmParameter",
                                    new XAttribute("Value", $"CommandProperties")
                                ),
                                new XElement(
                                    "CrmParameter",
                                    new XAttribute("Value", $"PrimaryEntityTypeCode")
                                ),
                                new XElement(
                                    "CrmParameter",
                                    new XAttribute("Value", $"PrimaryEntityTypeName")
                                )
                            )
                        )
                    );

                // A SelectionCountRule with Minimum and Maximum both 1 enables the Call button
                // only when exactly one record is selected. With 0 or 2 rows selected it stays
                // disabled, and with 1 row it is enabled. This limits the
                // SelectedControlSelectedItemReferences passed to donau_tapi_DirectCall to a
                // single reference. The group command names no enable rule and does not depend on
                // this one.
                default:
                    return new XElement(
                        "EnableRules",
                        new XElement(
                            "EnableRule",
                            new XAttribute("Id", $"donau_tapi.{entityName}.TapiGroup.Button.Call.EnableRule"),
                            new XElement(
                                "SelectionCountRule",
                                new XAttribute("AppliesTo", "SelectedEntity"),
                                new XAttribute("Maximum", "1"),
                                new XAttribute("Minimum", "1")
                            )
                        )
                    );
            }
        }

        /// <summary>
        /// Returns the LocLabels fragment that resolves the "$LocLabels:" references in the custom
        /// actions. Each LocLabel holds one Title for language code 1033 (English, United States)
        /// and one for 1031 (German), so adding a language means adding a Title with its code to
        /// every LocLabel.
        /// </summary>
        public static XElement GetLocLabelsGlobalButtonXml(string entityName)
        {
            switch (entityName)
            {
                // These two names get an element named "empty". As in the rule methods,
                // "incallribbon" reaches the default branch and gets four labels with
                // "incallribbon" in their Ids.
                case "phonecall":
                case "activitypointer":
                    return new XElement("empty");

                // A single label for the in-call button's LabelText, with the same text
                // "TapiIncall" in both languages.
                case "applicationribbon":
                    return new XElement(
                        "LocLabels",
                        new XElement(
                            "LocLabel",
                            new XAttribute("Id", $"donau_tapi.{entityName}.Button.InCall.LabelText"),
                            new XElement(
                                "Titles",
                                new XElement(
                                    "Title",
                                    new XAttribute("languagecode", "1033"),
                                    new XAttribute("description", "TapiIncall")
                                ),
                                new XElement(
                                    "Title",
                                    new XAttribute("languagecode", "1031"),
                                    new XAttribute("description", "TapiIncall")
                                )
                            )
                        )
                    );

                // Four labels per entity, one for each $LocLabels reference in the default custom
                // actions: the group Title, and the Call button's LabelText, its ToolTipText
                // (referenced by ToolTipTitle) and its Description (referenced by
                // ToolTipDescription). Removing or renaming one leaves its reference unresolved.
                default:
                    return new XElement(
                        "LocLabels",
                        new XElement(
                            "LocLabel",
                            new XAttribute("Id", $"donau_tapi.{entityName}.TapiGroup.Button.Call.Description"),
                            new XElement(
                                "Titles",
                                new XElement(
                                    "Title",
                                    new XAttribute("languagecode", "1033"),
                                    new XAttribute("description", "dial the first telephone number")
                                ),
                                new XElement(
                                    "Title",
                                    new XAttribute("languagecode", "1031"),
                                    new XAttribute("description", "die erste Telefonnummer wird gewählt")
                                )
                            )
                        ),
                        new XElement(
                            "LocLabel",
                            new XAttribute("Id", $"donau_tapi.{entityName}.TapiGroup.Button.Call.LabelText"),
                            new XElement(
                                "Titles",
                                new XElement(
                                    "Title",
                                    new XAttribute("languagecode", "1033"),
                                    new XAttribute("description", "Direct Call")
                                ),
                                new XElement(
                                    "Title",
                                    new XAttribute("languagecode", "1031"),
                                    new XAttribute("description", "Direkt anrufen")
                                )
                            )
                        ),
                        new XElement(
                            "LocLabel",
                            new XAttribute("Id", $"donau_tapi.{entityName}.TapiGroup.Button.Call.ToolTipText"),
                            new XElement(
                                "Titles",
                                new XElement(
                                    "Title",
                                    new XAttribute("languagecode", "1033"),
                                    new XAttribute("description", "dial the telephone number")
                                ),
                                new XElement(
                                    "Title",
                                    new XAttribute("languagecode", "1031"),
                                    new XAttribute("description", "Telefonnummer wählen")
                                )
                            )
                        ),
                        new XElement(
                            "LocLabel",
                            new XAttribute("Id", $"donau_tapi.{entityName}.TapiGroup.Title"),
                            new XElement(
                                "Titles",
                                new XElement(
                                    "Title",
                                    new XAttribute("languagecode", "1033"),
                                    new XAttribute("description", "TAPI/CTI")
                                ),
                                new XElement(
                                    "Title",
                                    new XAttribute("languagecode", "1031"),
                                    new XAttribute("description", "TAPI/CTI")
                                )
                            )
                        )
                    );
            }
        }
    }
}
