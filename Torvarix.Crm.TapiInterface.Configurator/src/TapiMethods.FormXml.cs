/*
 * Builds the XML fragments that add TAPI items to an entity's customization or remove them:
 * localized ribbon labels, form script libraries, form event handlers, a form query-string
 * parameter, and Id-only lists of custom actions, command definitions, display rules, enable rules
 * and labels. Each builder switches on the entity name, with fixed output for "phonecall",
 * "activitypointer" and "applicationribbon" and a default branch that puts the entity name into
 * the Ids. The methods are static, share no state and can be called in any order. When a builder
 * has nothing for an entity, it returns an element named "empty" (or, for events, an empty
 * dictionary) rather than null. The library names from GetFormLibrariesXml match the libraryName
 * attributes that GetEventsXml writes, so the handlers point at the libraries registered for the
 * same entity.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace Torvarix.Crm.TapiInterface.Configurator
{
    public static partial class TapiMethods
    {
        /// <summary>
        /// Returns a LocLabels element in which each LocLabel carries an Id and a Titles element
        /// with two Title entries, for languagecode 1033 and 1031. The switch compares strings
        /// ordinally and is case-sensitive, so "PhoneCall" falls through to the default branch.
        /// </summary>
        public static XElement GetLocLabelsXml(string entityName)
        {
            switch (entityName)
            {
                // Phone call forms get no ribbon labels, so an empty placeholder element is
                // returned instead of null.
                case "phonecall":

                    return new XElement("empty");

                case "activitypointer":

                    // Two labels, one for the InCall button text and one for the group title. Both
                    // language entries use the same text.
                    XElement xLocLabelActivitypointerTapi = new XElement("LocLabels",
                        new XElement("LocLabel",
                            new XAttribute("Id", string.Format(@"donau_tapi.activitypointer.MainTab.TapiGroup.Button.InCall.LabelText")),
                            new XElement("Titles", new XElement("Title",
                                new XAttribute("languagecode", 1033),
                                new XAttribute("description", @"TapiIncall")),
                            new XElement("Title",
                                new XAttribute("languagecode", 1031),
                                new XAttribute("description", @"TapiIncall")))),
                        new XElement("LocLabel",
                            new XAttribute("Id", string.Format(@"donau_tapi.activitypointer.MainTab.TapiGroup.Title")),
                            new XElement("Titles", new XElement("Title",
                                new XAttribute("languagecode", 1033),
                                new XAttribute("description", @"Group")),
                            new XElement("Title",
                                new XAttribute("languagecode", 1031),
                                new XAttribute("description", @"Group")))
                            )
                        );

                    return xLocLabelActivitypointerTapi;

                case "applicationribbon":

                    // The application ribbon only needs the InCall button label, with identical
                    // text in both languages.
                    XElement xLocLabelApplicationRibbonTapi = new XElement("LocLabels",
                        new XElement("LocLabel",
                            new XAttribute("Id", string.Format(@"donau_tapi.applicationribbon.Button.InCall.LabelText")),
                            new XElement("Titles", new XElement("Title",
                                new XAttribute("languagecode", 1033),
                                new XAttribute("description", @"TapiIncall")),
                            new XElement("Title",
                                new XAttribute("languagecode", 1031),
                                new XAttribute("description", @"TapiIncall"))))
                        );

                    return xLocLabelApplicationRibbonTapi;

                default:

                    // Every other entity gets four labels: the Call button description, label text
                    // and tooltip, plus the group title. The entity name fills {0}, so "account"
                    // yields Ids such as "donau_tapi.account.TapiGroup.Title". A null entityName
                    // also reaches this branch, and string.Format inserts an empty string for it,
                    // giving "donau_tapi..TapiGroup.Title". Unlike the special cases, the 1031
                    // titles here differ from the English ones.
                    XElement xLocLabelOtherTapi = new XElement("LocLabels", new XElement("LocLabel",
                                                                new XAttribute("Id", string.Format(@"donau_tapi.{0}.TapiGroup.Button.Call.Description", entityName)),
                                                                new XElement("Titles", new XElement("Title",
                                                                    new XAttribute("languagecode", 1033),
                                                                    new XAttribute("description", @"dial the first telephone number")),
                                                                new XElement("Title",
                                                                    new XAttribute("languagecode", 1031),
                                                                    new XAttribute("description", @"die erste Telefonnummer wird gewählt")))),
                                                                new XElement("LocLabel",
                                                                new XAttribute("Id", string.Format(@"donau_tapi.{0}.TapiGroup.Button.Call.LabelText", entityName)),
                                                                new XElement("Titles", new XElement("Title",
                                                                    new XAttribute("languagecode", 1033),
                                                                    new XAttribute("description", @"Direct Call")),
                                                                new XElement("Title",
                                                                    new XAttribute("languagecode", 1031),
                                                                    new XAttribute("description", @"Direkt anrufen")))),
                                                                new XElement("LocLabel",
                                                                new XAttribute("Id", string.Format(@"donau_tapi.{0}.TapiGroup.Button.Call.ToolTipText", entityName)),
                                                                new XElement("Titles", new XElement("Title",
                                                                    new XAttribute("languagecode", 1033),
                                                                    new XAttribute("description", @"dial the telephone number")),
                                                                new XElement("Title",
                                                                    new XAttribute("languagecode", 1031),
                                                                    new XAttribute("description", @"Telefonnummer wählen")))),
                                                                new XElement("LocLabel",
                                                                new XAttribute("Id", string.Format(@"donau_tapi.{0}.TapiGroup.Title", entityName)),
                                                                new XElement("Titles", new XElement("Title",
                                                                    new XAttribute("languagecode", 1033),
                                                                    new XAttribute("description", @"TAPI/CTI")),
                                                                new XElement("Title",
                                                                    new XAttribute("languagecode", 1031),
                                                                    new XAttribute("description", @"TAPI/CTI"))))
                                                        );

                    return xLocLabelOtherTapi;
            }
        }

        /// <summary>
        /// Returns the formLibraries element that registers the TAPI form script for an entity, or
        /// an "empty" element for entities whose forms get no script.
        /// </summary>
        public static XElement GetFormLibrariesXml(string entityName)
        {
            switch (entityName)
            {
                case "phonecall":

                    // Phone calls use their own script. Its name matches the libraryName of both
                    // phonecall handlers in GetEventsXml.
                    XElement xFormLibrariesPhocecall = new XElement("formLibraries",
                        new XElement("Library",
                            new XAttribute("name", @"donau_/tapi/PhonecallForm.js"),
                            new XAttribute("libraryUniqueId", @"phonecall.Library.donau_tapi_phonecallform")));

                    return xFormLibrariesPhocecall;

                // Neither activity pointers nor the application ribbon get a form library, which
                // matches GetEventsXml adding no handlers for them.
                case "activitypointer":
                    return new XElement("empty");

                case "applicationribbon":
                    return new XElement("empty");

                default:

                    // Any other entity shares the generic Form.js, and the entity name makes the
                    // unique id distinct. For "account" the id is
                    // "account.Library.donau_tapi_form".
                    XElement xFormLibrariesOther = new XElement("formLibraries",
                        new XElement("Library",
                            new XAttribute("name", @"donau_/tapi/Form.js"),
                            new XAttribute("libraryUniqueId", string.Format(@"{0}.Library.donau_tapi_form", entityName))));

                    return xFormLibrariesOther;
            }
        }

        /// <summary>
        /// Does not depend on the entity, so every caller gets the same single query-string
        /// parameter named donau_tapi of type SafeString.
        /// </summary>
        public static XElement GetFormParametersXml()
        {
            XElement xFormParameters = new XElement("formparameters",
                new XElement("querystringparameter",
                    new XAttribute("name", "donau_tapi"),
                    new XAttribute("type", "SafeString")));

            return xFormParameters;
        }

        /// <summary>
        /// Maps an event name to the handlers for it. Each list holds one Handler element that
        /// references a library from GetFormLibrariesXml by name.
        /// </summary>
        public static Dictionary<string, List<XElement>> GetEventsXml(string entityName)
        {
            // Starts empty, so entities without handlers get a dictionary with no keys rather than
            // null.
            Dictionary<string, List<XElement>> controls = new Dictionary<string, List<XElement>>();

            // Reassigned to a new list before each Add, so no two event names ever share a list
            // instance.
            List<XElement> xEventsList;

            switch (entityName)
            {
                case "phonecall":

                    xEventsList = new List<XElement>();
                    // The onsave handler is registered with passExecutionContext false, while both
                    // onload handlers in this method pass it as true.
                    xEventsList.Add(new XElement("Handler",
                            new XAttribute("functionName", @"donau_tapi_form_onsave"),
                            new XAttribute("libraryName", @"donau_/tapi/PhonecallForm.js"),
                            new XAttribute("handlerUniqueId", @"phonecall.Handler.donau_tapi_form_onsave"),
                            new XAttribute("enabled", @"true"),
                            new XAttribute("parameters", @""),
                            new XAttribute("passExecutionContext", @"false")));

                    // Dictionary.Add throws on a duplicate key. Each branch adds a given event
                    // name only once, so the phonecall case ends up with exactly two keys, onsave
                    // and onload.
                    controls.Add("onsave", xEventsList);

                    xEventsList = new List<XElement>();
                    xEventsList.Add(new XElement("Handler",
                            new XAttribute("functionName", @"donau_tapi_form_onload"),
                            new XAttribute("libraryName", @"donau_/tapi/PhonecallForm.js"),
                            new XAttribute("handlerUniqueId", @"phonecall.Handler.donau_tapi_form_onload"),
                            new XAttribute("enabled", @"true"),
                            new XAttribute("parameters", @""),
                            new XAttribute("passExecutionContext", @"true")));

                    controls.Add("onload", xEventsList);

                    break;

                // These two entities get no form handlers, and the caller receives the empty
                // dictionary created above.
                case "activitypointer":
                    break;

                case "applicationribbon":
                    break;

                default:

                    // Every other entity gets only an onload handler in Form.js. For "account" its
                    // handlerUniqueId is "account.Handler.donau_tapi_form_onload".
                    xEventsList = new List<XElement>();
                    xEventsList.Add(new XElement("Handler",
                            new XAttribute("functionName", @"donau_tapi_form_onload"),
                            new XAttribute("libraryName", @"donau_/tapi/Form.js"),
                            new XAttribute("handlerUniqueId", string.Format(@"{0}.Handler.donau_tapi_form_onload", entityName)),
                            new XAttribute("enabled", @"true"),
                            new XAttribute("parameters", @""),
                            new XAttribute("passExecutionContext", @"true")));

                    controls.Add("onload", xEventsList);

                    break;
            }


            return controls;
        }

        /// <summary>
        /// Builds the list of CustomAction Ids to remove. Each element carries only an Id attribute
        /// and no content. Only activitypointer and applicationribbon have entries.
        /// </summary>
        public static XElement GetRemoveCustomActionXml(string entityName)
        {
            switch (entityName)
            {
                case "activitypointer":

                    XElement xRemoveCustomActionActivitypointer = new XElement("CustomActions",
                        new XElement("CustomAction", new XAttribute("Id", string.Format(@"donau_tapi.activitypointer.MainTab.TapiGroup.CustomAction"))));

                    return xRemoveCustomActionActivitypointer;

                case "applicationribbon":

                    // string.Format with no arguments turns the doubled braces into single ones,
                    // so the first Id becomes
                    // "Customer.Global.{!EntityLogicalName}.HomepageGrid.Group.CustomAction",
                    // keeping the placeholder text literally. Ids without braces pass through
                    // unchanged.
                    XElement xRemoveCustomActionApplicationribbon = new XElement("CustomActions",
                        new XElement("CustomAction", new XAttribute("Id", string.Format(@"Customer.Global.{{!EntityLogicalName}}.HomepageGrid.Group.CustomAction"))),
                        new XElement("CustomAction", new XAttribute("Id", string.Format(@"donau_tapi.BasicHomeTab.Button.InCall.CustomAction"))),
                        new XElement("CustomAction", new XAttribute("Id", string.Format(@"TapiIncall.Dashboard.CustomAction"))),
                        new XElement("CustomAction", new XAttribute("Id", string.Format(@"donau.CrmTapiIncall.{{!EntityLogicalName}}.Button.CustomAction"))),
                        new XElement("CustomAction", new XAttribute("Id", string.Format(@"donau.CrmTapiIncall.BasicHomeTab.CustomAction"))),
                        new XElement("CustomAction", new XAttribute("Id", string.Format(@"donau.Dashboards.TapiIncall.Group.CustomAction"))),
                        new XElement("CustomAction", new XAttribute("Id", string.Format(@"donau.ServiceCalendar.TapiIncall.Group.CustomAction"))),
                        new XElement("CustomAction", new XAttribute("Id", string.Format(@"donau_tapi.DashboardTab.Button.InCall.CustomAction"))),
                        new XElement("CustomAction", new XAttribute("Id", string.Format(@"donau_tapi.{{!EntityLogicalName}}.MainTab.Management.Button.InCall.CustomAction"))));

                    return xRemoveCustomActionApplicationribbon;

                // Phone calls and all other entities have no custom actions to remove, so the
                // empty placeholder is returned.
                default:
                    return new XElement("empty");
            }
        }

        /// <summary>
        /// Lists the CommandDefinition Ids to remove, following the same pattern: Id-only entries
        /// for activitypointer and applicationribbon, and "empty" for everything else.
        /// </summary>
        public static XElement GetRemoveCommandDefinitionXml(string entityName)
        {
            switch (entityName)
            {
                case "activitypointer":

                    XElement xRemoveCommandDefinitionActivitypointer = new XElement("CommandDefinitions",
                        new XElement("CommandDefinition", new XAttribute("Id", string.Format(@"donau_tapi.activitypointer.MainTab.TapiGroup.Button.InCall.Command"))));

                    return xRemoveCommandDefinitionActivitypointer;

                case "applicationribbon":

                    // Three command Ids are removed for the application ribbon. The first two are
                    // plain names with no "donau_tapi" prefix, and the strings must match the
                    // existing Ids exactly for a removal to find them.
                    XElement xRemoveCommandDefinitionApplicationribbon = new XElement("CommandDefinitions",
                        new XElement("CommandDefinition", new XAttribute("Id", string.Format(@"TapiDashoardIncallCommand"))),
                        new XElement("CommandDefinition", new XAttribute("Id", string.Format(@"TapiIncallCommand"))),
                        new XElement("CommandDefinition", new XAttribute("Id", string.Format(@"donau_tapi.applicationribbon.Button.InCall.Command"))));

                    return xRemoveCommandDefinitionApplicationribbon;

                default:
                    return new XElement("empty");
            }
        }

        /// <summary>
        /// Lists the DisplayRule Ids to remove. Each of the two special entities gets both a
        /// "DisplayRule" and a "DisplayRule2" Id for its InCall button.
        /// </summary>
        public static XElement GetRemoveDisplayRuleXml(string entityName)
        {
            switch (entityName)
            {
                case "activitypointer":

                    XElement xRemoveDisplayRuleActivitypointer = new XElement("DisplayRules",
                        new XElement("DisplayRule", new XAttribute("Id", string.Format(@"donau_tapi.activitypointer.MainTab.TapiGroup.Button.InCall.DisplayRule"))),
                        new XElement("DisplayRule", new XAttribute("Id", string.Format(@"donau_tapi.activitypointer.MainTab.TapiGroup.Button.InCall.DisplayRule2"))));

                    return xRemoveDisplayRuleActivitypointer;

                case "applicationribbon":

                    // Four rule Ids, two of them built from the command names that
                    // GetRemoveCommandDefinitionXml removes for the application ribbon.
                    XElement xRemoveDisplayRuleApplicationribbon = new XElement("DisplayRules",
                        new XElement("DisplayRule", new XAttribute("Id", string.Format(@"TapiDashoardIncallCommand.DisplayRule.ValueRule"))),
                        new XElement("DisplayRule", new XAttribute("Id", string.Format(@"TapiIncallCommand.DisplayRule.ValueRule"))),
                        new XElement("DisplayRule", new XAttribute("Id", string.Format(@"donau_tapi.applicationribbon.MainTab.TapiGroup.Button.InCall.DisplayRule2"))),
                        new XElement("DisplayRule", new XAttribute("Id", string.Format(@"donau_tapi.applicationribbon.MainTab.TapiGroup.Button.InCall.DisplayRule"))));

                    return xRemoveDisplayRuleApplicationribbon;

                default:
                    return new XElement("empty");
            }
        }

        /// <summary>
        /// Lists the EnableRule Ids to remove. There is one rule for each special entity and none
        /// for any other.
        /// </summary>
        public static XElement GetRemoveEnableRuleXml(string entityName)
        {
            switch (entityName)
            {
                case "activitypointer":

                    XElement xRemoveEnableRuleActivitypointer = new XElement("EnableRules",
                        new XElement("EnableRule", new XAttribute("Id", string.Format(@"donau_tapi.activitypointer.MainTab.TapiGroup.Button.InCall.EnableRule"))));

                    return xRemoveEnableRuleActivitypointer;

                case "applicationribbon":

                    XElement xRemoveEnableRuleApplicationribbon = new XElement("EnableRules",
                        new XElement("EnableRule", new XAttribute("Id", string.Format(@"donau_tapi.applicationribbon.Button.InCall.EnableRule"))));

                    return xRemoveEnableRuleApplicationribbon;

                default:
                    return new XElement("empty");
            }
        }

        /// <summary>
        /// Mirrors GetLocLabelsXml for the two special entities. The Ids here are the same ones
        /// that method creates for activitypointer and applicationribbon, so adding and then
        /// removing leaves no labels behind for them.
        /// </summary>
        public static XElement GetRemoveLocLabelsXml(string entityName)
        {
            switch (entityName)
            {
                case "activitypointer":

                    XElement xRemoveLocLabelActivitypointer = new XElement("LocLabels",
                        new XElement("LocLabel", new XAttribute("Id", string.Format(@"donau_tapi.activitypointer.MainTab.TapiGroup.Button.InCall.LabelText"))),
                        new XElement("LocLabel", new XAttribute("Id", string.Format(@"donau_tapi.activitypointer.MainTab.TapiGroup.Title"))));

                    return xRemoveLocLabelActivitypointer;

                case "applicationribbon":

                    XElement xRemoveLocLabelApplicationribbon = new XElement("LocLabels",
                        new XElement("LocLabel", new XAttribute("Id", string.Format(@"donau_tapi.applicationribbon.Button.InCall.LabelText"))));

                    return xRemoveLocLabelApplicationribbon;

                // The four per-entity labels from the default branch of GetLocLabelsXml are not
                // listed here, so this builder removes nothing for other entities.
                default:
                    return new XElement("empty");
            }
        }


    }
}
