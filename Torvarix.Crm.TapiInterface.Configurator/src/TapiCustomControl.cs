/*
 * Attaches a telephony custom control to phone fields on entity forms and adds or removes script
 * libraries, form parameters and event handlers, all by editing the formxml of systemform records
 * through the organization service. Phone fields come from a configuration record holding
 * newline-separated entries of the form "entity:field1,field2", and each entity name is mapped to
 * an object type code that selects its forms. Each form's XML is parsed with LINQ to XML, changed
 * in memory and written back through UpdateForm. AddTapiCustomControl and
 * DeleteAllTapiCustomControls return a publish parameter XML naming the touched entities, while
 * DeleteTapiCustomControl, AddPhonecallTapiScripts and DeleteAllTapiScriptsOld call Publish per
 * entity themselves. Every public method gathers a text trace in a StringBuilder and writes it to
 * the event log through ConfigLog.
 */
namespace Torvarix.Crm.TapiInterface.Configurator
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Xml.Linq;

    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Query;

    using Plugin;

    #endregion

    /// <summary>
    ///     Define Custom Control on the Telephone and the Number field of phonecall entity
    /// </summary>
    internal class TapiCustomControl
    {
        /// <summary>
        ///     Der auszuführende Geschäftsprozess für dieses Plugin.
        /// </summary>
        /// <param name="context">
        ///     Der <see cref="Plugin.LocalPluginContext" /> welcher bereitgestellt werden soll:
        ///     https://msdn.microsoft.com/en-us/library/gg334278.aspx#bkmk_Example2
        /// </param>
        public static bool CheckTapiCustomControl(LocalPluginContext context)
        {
            // Asks for customcontrol records whose name equals the exact control name that
            // AddTapiCustomControl writes into the form XML; only the number of matches is used,
            // so the selected attribute and the sort order do not change the result.
            string fetchXml = "<fetch mapping='logical' version='1.0'>" + "<entity name='customcontrol'>"
                              + "<attribute name='name' />" + "<filter type='and'>"
                              + "<condition attribute='name' operator='eq' value='TorvarixAG.Controls.TapiControl' />"
                              + "</filter>" + "<order attribute='modifiedon' descending='true' />" + "</entity>"
                              + "</fetch>";

            // Runs through OrganizationServiceSystem, the same service that the form updates and
            // publishing in this class use.
            EntityCollection entities = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(fetchXml));

            // One or more matching records count as installed, and zero means not installed;
            // duplicate records make no difference.
            if (entities.Entities.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        ///     Der auszuführende Geschäftsprozess für dieses Plugin.
        /// </summary>
        /// <param name="context">
        ///     Der <see cref="Plugin.LocalPluginContext" /> welcher bereitgestellt werden soll:
        ///     https://msdn.microsoft.com/en-us/library/gg334278.aspx#bkmk_Example2
        /// </param>
        public static string AddTapiCustomControl(LocalPluginContext context)
        {
            // The start time only feeds the elapsed-seconds figures in the log lines further down.
            DateTime zeitStart = DateTime.Now;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("AddTapiCustomControl - Start" + Environment.NewLine);

            // The value is free text from the configuration record; an empty string means there is
            // no such record or it has no value.
            string outcallPhoneFields = GetOutcallFields(context);

            if (!string.IsNullOrEmpty(outcallPhoneFields))
            {
                // The two fixed entries are appended only when configuration exists, so they are
                // processed after the configured ones; for example "account:telephone1,telephone2"
                // turns into three entries. If configuration is empty, the method returns before
                // this, so the fixed entries are not processed either.
                outcallPhoneFields += Environment.NewLine + "phonecall:phonenumber"; // Damit wird der Knopf auf der Ausgehender Anruf-Aktivität hinzugefügt
                outcallPhoneFields += Environment.NewLine + "donau_tapiprotocol:donau_number";
                sb.AppendLine(outcallPhoneFields);
            }
            else
            {
                // The early exit still writes its trace, so an empty configuration leaves one
                // event log entry.
                sb.AppendLine("No Outcall Fields");
                ConfigLog.EventlogWrite(
                    "AddTapiCustomControl" + Environment.NewLine + sb.ToString(), 
                    EventLogEntryType.Information);

                // An empty string, unlike an empty entity list, tells the caller that no
                // configuration was found.
                return string.Empty;
            }

            sb.AppendLine();

            // The publish parameter XML is built by hand in the same shape that Publish uses, with
            // one entity element per processed configuration entry.
            StringBuilder publishParameterXml = new StringBuilder();
            publishParameterXml.Append("<importexportxml>");
            publishParameterXml.Append("<entities>");

            // Splitting on a character array makes both "\r" and "\n" separators, so "a\r\nb"
            // gives "a", "" and "b"; the empty entries fail the two-part check below and are
            // skipped apart from a log line.
            string[] configOutcallEntities = outcallPhoneFields.Split(Environment.NewLine.ToCharArray());

            foreach (var configOutcallEntity in configOutcallEntities)
            {
                string entityName = string.Empty;
                // "0" is the marker for an unresolved entity, matching the default that
                // GetObjectTypeCode returns when metadata yields no code.
                string objectTypeCode = "0";
                List<string> phonefieldNames = new List<string>();

                sb.AppendLine("Konfiguration: " + configOutcallEntity);

                // An entry must contain exactly one colon; "account:telephone1,telephone2" gives
                // the entity "account" and the field list "telephone1,telephone2", while an entry
                // with no colon or with two colons is skipped.
                string[] outcallEntity = configOutcallEntity.Split(':');
                if (outcallEntity.Length == 2)
                {
                    entityName = outcallEntity[0];

                    sb.AppendLine("EntityName: " + entityName);

                    // The code is kept as a string because it is pasted straight into the fetch
                    // XML that getFormXml builds.
                    objectTypeCode = GetObjectTypeCode(context, entityName);
                    sb.AppendLine("ObjectTypeCode: " + objectTypeCode);

                    // Fields are collected only for a resolved entity, so an unknown entity ends
                    // up in the no-field branch instead of querying forms with code 0.
                    if (objectTypeCode != "0")
                    {
                        // Field names are taken exactly as written, without trimming; "telephone1,
                        // telephone2" yields " telephone2", which matches no control id and is
                        // only logged as missing from the form.
                        foreach (var phonefieldName in outcallEntity[1].Split(','))
                        {
                            phonefieldNames.Add(phonefieldName);
                        }
                    }

                    if (phonefieldNames.Count == 0)
                    {
                        sb.AppendLine("AddTapiCustomControl - kein phoneFieldName");
                    }
                    else
                    {
                        // The forms are keyed by systemform id; if the query fails, getFormXml
                        // returns an empty dictionary and the loop does nothing, but the entity is
                        // still added to the publish list.
                        Dictionary<Guid, FormInfo> formXmlList = getFormXml(context, objectTypeCode);
                        string formularName = string.Empty;

                        foreach (var formXml in formXmlList)
                        {
                            formularName = formXml.Value.FormularName;
                            // Parsing happens before the try block, so malformed form XML is not
                            // caught here and the exception leaves the whole method.
                            XElement doc = XElement.Parse(formXml.Value.FormXml);

                            try
                            {
                                string uniqueId = string.Empty;
                                string classId = string.Empty;
                                // This fixed class id replaces the field's class id, so the form
                                // renders the control through the controlDescription added below
                                // instead of as a plain field.
                                string customControlclassId = "{F9A8A302-114E-466A-B582-6771B2AE0D92}";
                                foreach (var phonefieldName in phonefieldNames)
                                {
                                    // A field missing from this form is only logged, so one
                                    // configuration can cover several forms that each show only
                                    // some of the fields.
                                    if (doc.Descendants("control").Where(arg => arg.Attribute("id").Value == phonefieldName).Count() == 0)
                                    {
                                        sb.AppendLine(
                                            "Das Feld " + phonefieldName + " ist nicht auf dem Formular mit der Id: " + formXml.Key.ToString()
                                            + " (" + formularName + ")");
                                    }
                                    else
                                    {
                                        // Single throws when two controls share the id; the catch
                                        // below logs it and stops working on the remaining forms
                                        // of this entity.
                                        var field = doc.Descendants("control").Where(arg => arg.Attribute("id").Value == phonefieldName).Single();

                                        // The uniqueid attribute is the key that the
                                        // controlDescription's forControl attribute points to, so
                                        // every field needs one before a description can be linked
                                        // to it.
                                        if (field.Attribute("uniqueid") != null)
                                        {
                                            uniqueId = field.Attribute("uniqueid").Value;
                                        }
                                        else
                                        {
                                            sb.AppendLine("AddTapiCustomControl - ControlTag: " + field.ToString());
                                            // The generated id is wrapped in braces and written
                                            // onto the control, so the forControl reference
                                            // created below still resolves after the form is
                                            // saved.
                                            uniqueId = Guid.NewGuid().ToString();
                                            uniqueId = "{" + uniqueId + "}";
                                            sb.AppendLine("AddTapiCustomControl - uniqueId ist nicht vorhanden - zufällige Guid erzeugt: " + uniqueId);
                                            field.SetAttributeValue("uniqueid", uniqueId);
                                            sb.AppendLine("AddTapiCustomControl - ControlTag: " + field.ToString());
                                        }

                                        // The current class id is read before it is overwritten,
                                        // because it is stored in the first two customControl
                                        // entries; DeleteTapiCustomControl and
                                        // DeleteAllTapiCustomControls read it back from there to
                                        // restore the field.
                                        classId = field.Attribute("classid").Value;
                                        // The class id is set even when a description already
                                        // exists, which leaves an already converted field
                                        // unchanged on a repeated run.
                                        field.Attribute("classid").Value = customControlclassId;

                                        // An existing description for this uniqueid means the
                                        // control is already attached, so a repeated run adds no
                                        // second description for the same field.
                                        if (doc.Descendants("controlDescription").Where(arg => arg.Attribute("forControl").Value == uniqueId).Count() > 0)
                                        {
                                            sb.AppendLine(
                                                "Tapi Custom Control ist auf dem Feld " + phonefieldName + " schon vorhanden. FormId: "
                                                + formXml.Key.ToString() + " (" + formularName + ")");
                                        }
                                        else
                                        {
                                            sb.AppendLine(
                                                "Tapi Custom Control ist auf dem Feld " + phonefieldName + " noch nicht vorhanden. FormId: "
                                                + formXml.Key.ToString() + " (" + formularName + ")");

                                            // controlDescription Tag für das jeweiligen Steuerelement erstellen
                                            XElement controlDescriptionNode = new XElement("controlDescription");
                                            // forControl carries the field's uniqueid, which ties
                                            // this description to exactly one control element.
                                            controlDescriptionNode.Add(new XAttribute("forControl", uniqueId));

                                            // parameters Tag hinzufügen
                                            XElement tapiParameters01 = new XElement("parameters");
                                            // The first parameters block names the field under
                                            // datafieldname and goes to both customControl entries
                                            // that carry the saved class id.
                                            XElement tapiDatafieldname = new XElement("datafieldname", phonefieldName);
                                            tapiParameters01.Add(tapiDatafieldname);

                                            // parameters Tag hinzufügen
                                            XElement tapiParameters02 = new XElement("parameters");
                                            // The second parameters block carries the field name
                                            // in a Value element, which is where
                                            // DeleteAllTapiCustomControls later reads the field
                                            // name back.
                                            XElement tapiValue = new XElement("Value", phonefieldName);
                                            tapiParameters02.Add(tapiValue);

                                            // customControl Tag mit der TapiControl-Guid
                                            XElement customControlNode01 = new XElement("customControl");
                                            customControlNode01.Add(new XAttribute("id", classId));
                                            // The first two entries keep the saved class id under
                                            // formFactor "0" and "1", and the third names the
                                            // custom control under formFactor "2".
                                            customControlNode01.Add(new XAttribute("formFactor", "0"));

                                            XElement customControlNode02 = new XElement("customControl");
                                            customControlNode02.Add(new XAttribute("id", classId));
                                            customControlNode02.Add(new XAttribute("formFactor", "1"));

                                            XElement customControlNode03 = new XElement("customControl");
                                            customControlNode03.Add(new XAttribute("name", "TorvarixAG.Controls.TapiControl"));
                                            customControlNode03.Add(new XAttribute("formFactor", "2"));

                                            customControlNode01.Add(tapiParameters01);
                                            // tapiParameters01 already has a parent after the line
                                            // above, and XContainer.Add copies content that
                                            // already has a parent, so each of the two
                                            // customControl elements gets its own parameters
                                            // block.
                                            customControlNode02.Add(tapiParameters01);
                                            customControlNode03.Add(tapiParameters02);

                                            // The order matters: the delete methods take the first
                                            // descendant of the description as the entry that
                                            // holds the saved class id, so customControlNode01 has
                                            // to stay first.
                                            controlDescriptionNode.Add(customControlNode01);
                                            controlDescriptionNode.Add(customControlNode02);
                                            controlDescriptionNode.Add(customControlNode03);

                                            // Control der Liste hinzufügen
                                            if (doc.Element("controlDescriptions") == null)
                                            {
                                                sb.AppendLine("AddTapiCustomControl - controlDescriptions-Tag erstellen");
                                                doc.Add(new XElement("controlDescriptions"));
                                            }

                                            doc.Element("controlDescriptions").Add(controlDescriptionNode);

                                            sb.AppendLine(
                                                "AddTapiCustomControl - Das Tapi Custom Control wurd zu dem Feld " + phonefieldName
                                                + " hinzugefügt. FormId: " + formXml.Key.ToString() + " (" + formularName + ")");
                                        }
                                    }
                                }

                                // Each form is saved once after all of its fields are handled,
                                // even if every field was missing or already converted.
                                UpdateForm(context, doc.ToString(), formXml.Key, entityName);
                            }
                            catch (Exception e)
                            {
                                // break leaves the remaining forms of this entity unprocessed, yet
                                // the code after the loop still adds the entity to the publish
                                // list.
                                sb.AppendLine("Add_TapiCustomControl - Exception: " + e.Message);
                                break;
                            }

                            sb.AppendLine();
                        }

                        // The entity is listed once per configuration entry, so an entity named in
                        // two entries appears twice in the publish XML.
                        publishParameterXml.Append("<entity>" + entityName + "</entity>");
                        sb.AppendLine("AddTapiCustomControl - vor Publish " + entityName + " - Dauer bis hierhin: " + (DateTime.Now - zeitStart).TotalSeconds.ToString() + " Sekunden.");
                        sb.AppendLine("AddTapiCustomControl - nach Publish " + entityName + " - Dauer bis hierhin: " + (DateTime.Now - zeitStart).TotalSeconds.ToString() + " Sekunden.");
                    }
                }
            }

            publishParameterXml.Append("</entities>");
            publishParameterXml.Append("</importexportxml>");

            sb.AppendLine("AddTapiCustomControl - publishParameterXml: " + Environment.NewLine + publishParameterXml.ToString());

            ConfigLog.EventlogWrite(
                "AddTapiCustomControl" + Environment.NewLine + sb.ToString(), 
                EventLogEntryType.Information);

            // The result looks like
            // "<importexportxml><entities><entity>account</entity><entity>phonecall</entity>...</entities></importexportxml>",
            // the same parameter shape that Publish sends in a PublishXmlRequest; this method
            // itself does not publish.
            return publishParameterXml.ToString();
        }

        /// <summary>
        ///     Der auszuführende Geschäftsprozess für dieses Plugin.
        /// </summary>
        /// <param name="context">
        ///     Der <see cref="Plugin.LocalPluginContext" /> welcher bereitgestellt werden soll:
        ///     https://msdn.microsoft.com/en-us/library/gg334278.aspx#bkmk_Example2
        /// </param>
        public static void DeleteTapiCustomControl(LocalPluginContext context)
        {
            // The trace builder is shared by all entities, so each event log write further down
            // contains everything logged so far.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("DeleteTapiCustomControl - Start");

            string outcallPhoneFields = GetOutcallFields(context);
            // Unlike AddTapiCustomControl, the fixed entries are appended even when configuration
            // is empty; the string then starts with a line break, and the resulting empty entries
            // are skipped by the two-part check.
            outcallPhoneFields += Environment.NewLine + "phonecall:phonenumber"; // Damit wird der Knopf auf der Ausgehender Anruf-Aktivität hinzugefügt
            outcallPhoneFields += Environment.NewLine + "donau_tapiprotocol:donau_number";
            sb.AppendLine(outcallPhoneFields);

            // Splitting on both line break characters gives empty entries between "\r" and "\n",
            // which fail the length check and produce no work.
            foreach (var configOutcallEntity in outcallPhoneFields.Split(Environment.NewLine.ToCharArray()))
            {
                string entityName = string.Empty;
                string objectTypeCode = "0";
                List<string> phonefieldNames = new List<string>();

                sb.AppendLine("configOutcallEntity: " + configOutcallEntity);

                string[] outcallEntity = configOutcallEntity.Split(':');
                // Only entries with exactly one colon are processed; for the others nothing is
                // written to the event log at all.
                if (outcallEntity.Length == 2)
                {
                    entityName = outcallEntity[0];

                    sb.AppendLine("EntityName: " + entityName);

                    objectTypeCode = GetObjectTypeCode(context, entityName);
                    sb.AppendLine("ObjectTypeCode: " + objectTypeCode);

                    if (objectTypeCode != "0")
                    {
                        foreach (var phonefieldName in outcallEntity[1].Split(','))
                        {
                            phonefieldNames.Add(phonefieldName);
                        }
                    }

                    if (phonefieldNames.Count == 0)
                    {
                        sb.AppendLine("DeleteTapiCustomControl - kein phoneFieldName");
                    }
                    else
                    {
                        // The forms are queried by object type code, which is the same selection
                        // that AddTapiCustomControl used when it added the controls.
                        Dictionary<Guid, FormInfo> formXmlList = getFormXml(context, objectTypeCode);
                        // The flag records whether any form of this entity changed, and publishing
                        // below happens only if one did.
                        bool existsCustomControl = false;
                        foreach (var formXml in formXmlList)
                        {
                            // uniqueId is declared once per form and overwritten for each field,
                            // so a field that hits the continue below cannot reuse a value from an
                            // earlier form.
                            string uniqueId = string.Empty;
                            XElement doc = XElement.Parse(formXml.Value.FormXml);

                            // IsEmpty is true for an element without content, so forms with no
                            // descriptions or an empty container are skipped without being parsed
                            // further or saved.
                            if (doc.Element("controlDescriptions") != null && !doc.Element("controlDescriptions").IsEmpty)
                            {
                                // Tracks whether this form changed, so unchanged forms are not
                                // written back.
                                bool formUpdateNote = false;

                                foreach (var phonefieldName in phonefieldNames)
                                {
                                    if (doc.Descendants("control").Where(arg => arg.Attribute("id").Value == phonefieldName).Count() == 0)
                                    {
                                        sb.AppendLine(
                                            "Das Feld " + phonefieldName + " ist nicht auf dem Formular mit der Id: " + formXml.Key.ToString());
                                    }
                                    else
                                    {
                                        // Single throws on duplicate control ids; there is no try
                                        // block in this method, so that exception leaves the
                                        // method.
                                        var field = doc.Descendants("control").Where(arg => arg.Attribute("id").Value == phonefieldName).Single();

                                        if (field.Attribute("uniqueid") != null)
                                        {
                                            uniqueId = field.Attribute("uniqueid").Value;
                                        }
                                        else
                                        {
                                            sb.AppendLine("Delete - uniqueId ist nicht vorhanden. Feld: " + phonefieldName);
                                            // Without a uniqueid no description can point to the
                                            // field, so there is nothing to remove.
                                            continue;
                                        }

                                        if (doc.Descendants("controlDescription").Where(arg => arg.Attribute("forControl").Value == uniqueId).Count() > 0)
                                        {
                                            // Single throws if two descriptions point to the same
                                            // control; the count check above only excludes the
                                            // case of zero.
                                            var controlDescription = doc.Descendants("controlDescription")
                                                .Where(arg => arg.Attribute("forControl").Value == uniqueId)
                                                .Single();

                                            if (controlDescription != null)
                                            {
                                                // The first descendant is the first customControl
                                                // written by AddTapiCustomControl, whose id
                                                // attribute holds the saved class id.
                                                var column = controlDescription.Descendants().First();
                                                if (column != null)
                                                {
                                                    // Example: a field whose class id was {A} before the
                                                    // control was added has {A} in this entry, and the
                                                    // next statement puts {A} back on the control.
                                                    string oldControlTapiId = column.Attribute("id").Value;

                                                    // Custom Control wieder in Standard umändern
                                                    doc.Descendants("control").Where(arg => arg.Attribute("id").Value == phonefieldName).Single()
                                                        .Attribute("classid").Value = oldControlTapiId;
                                                }
                                            }

                                            // ControlDescription wieder entfernen
                                            doc.Descendants("controlDescription").Where(arg => arg.Attribute("forControl").Value == uniqueId).Remove();

                                            sb.AppendLine(
                                                "DeleteTapiCustomControl - Control entfernt von Feld " + phonefieldName + " - FormId: "
                                                + formXml.Key.ToString());

                                            formUpdateNote = true;
                                        }
                                        else
                                        {
                                            sb.AppendLine(
                                                "DeleteTapiCustomControl - Tapi Custom Control ist nicht vorhanden. Feld: " + phonefieldName
                                                + " - FormId: " + formXml.Key.ToString());
                                        }
                                    }
                                }

                                // Only changed forms are written back, and the entity is marked
                                // for publishing.
                                if (formUpdateNote)
                                {
                                    UpdateForm(context, doc.ToString(), formXml.Key, entityName);
                                    existsCustomControl = true;
                                }
                                else
                                {
                                    sb.AppendLine("UpdateForm ist nicht notwendig - " + entityName);
                                }
                            }
                            else
                            {
                                sb.AppendLine(
                                    "DeleteTapiCustomControl - controlDescriptions ist leer - FormId: " + formXml.Key.ToString());
                            }
                        }

                        if (existsCustomControl)
                        {
                            // This method publishes directly, one request per changed entity,
                            // instead of returning a publish parameter XML.
                            Publish(context, entityName);
                        }
                        else
                        {
                            sb.AppendLine("Publish ist nicht notwendig - " + entityName);
                        }

                        // The log write sits inside the entity loop, so each processed entity adds
                        // an event log entry containing the trace of all entities handled before
                        // it.
                        ConfigLog.EventlogWrite(
                            "DeleteTapiCustomControl" + Environment.NewLine + sb.ToString(), 
                            EventLogEntryType.Information);
                    }
                }
            }
        }

        /// <summary>
        ///     Der auszuführende Geschäftsprozess für dieses Plugin.
        /// </summary>
        /// <param name="context">
        ///     Der <see cref="Plugin.LocalPluginContext" /> welcher bereitgestellt werden soll:
        ///     https://msdn.microsoft.com/en-us/library/gg334278.aspx#bkmk_Example2
        /// </param>
        public static string DeleteAllTapiCustomControls(LocalPluginContext context)
        {
            DateTime zeitStart = DateTime.Now;

            StringBuilder sb = new StringBuilder();
            // Selects every form whose XML text contains the custom control name, with no
            // configuration involved; null means no form matched.
            Dictionary<Guid, FormInfo> formXmlList = GetTapiCustomControlForms(context);

            // The null case returns an empty string, while a non-null list that changes nothing
            // still returns the XML frame with no entities.
            if (formXmlList == null)
            {
                sb.AppendLine("DeleteAllTapiCustomControls - formXmlList ist null -> return");
                ConfigLog.EventlogWrite(
                    "DeleteAllTapiCustomControls" + Environment.NewLine + sb.ToString(), 
                    EventLogEntryType.Information);
                return string.Empty;
            }

            string entityName = string.Empty;
            string formularName = string.Empty;
            List<string> updatedEntities = new List<string>();

            foreach (var formXml in formXmlList)
            {
                // EntityName holds the string form of the objecttypecode attribute returned by the
                // service, and that string is both logged and put into the publish XML.
                entityName = formXml.Value.EntityName;
                formularName = formXml.Value.FormularName;
                sb.AppendLine("DeleteAllTapiCustomControls - " + entityName + " - " + formularName);

                string uniqueId = string.Empty;
                XElement doc = XElement.Parse(formXml.Value.FormXml);

                // Forms whose text matched but which have no non-empty controlDescriptions element
                // are left alone.
                if (doc.Element("controlDescriptions") != null && !doc.Element("controlDescriptions").IsEmpty)
                {
                    var all = doc.Descendants("customControl").Where(arg => arg.Attribute("name")?.Value == "TorvarixAG.Controls.TapiControl").Count();

                    bool formUpdateNote = false;
                    List<string> phonefieldNames;
                    try
                    {
                        phonefieldNames = new List<string>();

                        // Field names are recovered from the form itself rather than from
                        // configuration, which lets this method remove controls whose
                        // configuration entry no longer exists.
                        foreach (var customControl in doc.Descendants("customControl"))
                        {
                            if (customControl.HasAttributes)
                            {
                                if (customControl.Attribute("name") != null)
                                {
                                    if (customControl.Attribute("name").Value == "TorvarixAG.Controls.TapiControl")
                                    {
                                        // The name is read from the parameters/Value element that
                                        // AddTapiCustomControl writes only into the named
                                        // customControl entry; a missing Value element throws, and
                                        // the catch below ends the field collection for this form.
                                        string phonefieldName = customControl.Descendants("parameters").Descendants("Value").SingleOrDefault()
                                            .Value.ToString();
                                        phonefieldNames.Add(phonefieldName);
                                    }
                                }
                            }
                        }

                        sb.AppendLine("DeleteAllTapiCustomControls - " + entityName + " - " + formularName + " - phonefieldNames.Count: " + phonefieldNames.Count.ToString());

                        // Each recovered name then goes through the same lookup, restore and
                        // removal steps as in DeleteTapiCustomControl.
                        foreach (var phonefieldName in phonefieldNames)
                        {
                            sb.AppendLine("DeleteAllTapiCustomControls - phonefieldName: " + phonefieldName);

                            if (doc.Descendants("control").Where(arg => arg.Attribute("id").Value == phonefieldName).Count() == 0)
                            {
                                sb.AppendLine(
                                    "Das Feld " + phonefieldName + " ist nicht auf dem Formular mit der Id: " + formXml.Key.ToString());
                            }
                            else
                            {
                                // Single throws on duplicate control ids; the exception is caught
                                // below, and changes already made to this form are still saved
                                // when the flag is set.
                                var field = doc.Descendants("control").Where(arg => arg.Attribute("id").Value == phonefieldName).Single();

                                if (field.Attribute("uniqueid") != null)
                                {
                                    uniqueId = field.Attribute("uniqueid").Value;
                                }
                                else
                                {
                                    sb.AppendLine("DeleteAllTapiCustomControls - uniqueId ist nicht vorhanden. Feld: " + phonefieldName);
                                    // A field without a uniqueid cannot be the target of a
                                    // description, so it is skipped.
                                    continue;
                                }

                                if (doc.Descendants("controlDescription").Where(arg => arg.Attribute("forControl").Value == uniqueId).Count() > 0)
                                {
                                    var controlDescription = doc.Descendants("controlDescription")
                                        .Where(arg => arg.Attribute("forControl").Value == uniqueId)
                                        .Single();

                                    if (controlDescription != null)
                                    {
                                        // The first descendant of the description is the entry
                                        // that holds the saved class id, which depends on the
                                        // entry order written by AddTapiCustomControl.
                                        var column = controlDescription.Descendants().First();
                                        if (column != null)
                                        {
                                            string oldControlTapiId = column.Attribute("id").Value;

                                            // Custom Control wieder in Standard umändern
                                            doc.Descendants("control").Where(arg => arg.Attribute("id").Value == phonefieldName).Single()
                                                .Attribute("classid").Value = oldControlTapiId;
                                        }
                                    }

                                    // ControlDescription wieder entfernen
                                    doc.Descendants("controlDescription").Where(arg => arg.Attribute("forControl").Value == uniqueId).Remove();

                                    sb.AppendLine(
                                        "DeleteAllTapiCustomControls - Control entfernt von Feld " + phonefieldName + " - FormId: "
                                        + formXml.Key.ToString() + " - " + entityName);

                                    formUpdateNote = true;
                                }
                                else
                                {
                                    sb.AppendLine(
                                        "DeleteAllTapiCustomControls - Tapi Custom Control ist nicht vorhanden. Feld: " + phonefieldName
                                        + " - FormId: " + formXml.Key.ToString());
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        sb.AppendLine("DeleteAllTapiCustomControls Exception: " + e.Message + " - " + entityName);
                    }

                    if (formUpdateNote)
                    {
                        sb.AppendLine("Update Form - " + entityName + " - Id: " + formXml.Key.ToString() + " (" + formularName + ")");
                        UpdateForm(context, doc.ToString(), formXml.Key, entityName);

                        // An entity is listed once, however many of its forms changed.
                        if (!updatedEntities.Contains(entityName))
                        {
                            updatedEntities.Add(entityName);
                        }
                    }
                    else
                    {
                        sb.AppendLine("UpdateForm ist nicht notwendig - " + entityName);
                    }
                }
                sb.AppendLine();
            }

            StringBuilder publishParameterXml = new StringBuilder();
            publishParameterXml.Append("<importexportxml>");
            publishParameterXml.Append("<entities>");

            // Only entities with at least one saved form are listed; the elapsed-time lines only
            // log timings, and no publish request is sent here.
            foreach (var entity in updatedEntities)
            {
                publishParameterXml.Append("<entity>" + entity + "</entity>");
                sb.AppendLine("DeleteAllTapiCustomControls - Publish " + entity);

                sb.AppendLine("DeleteAllTapiCustomControls - vor Publish " + entity + " - Dauer bis hierhin: " + (DateTime.Now - zeitStart).TotalSeconds.ToString() + " Sekunden.");
                sb.AppendLine("DeleteAllTapiCustomControls - nach Publish " + entity + " - Dauer bis hierhin: " + (DateTime.Now - zeitStart).TotalSeconds.ToString() + " Sekunden.");
            }

            publishParameterXml.Append("</entities>");
            publishParameterXml.Append("</importexportxml>");

            sb.AppendLine("DeleteAllTapiCustomControls - publishParameterXml: " + Environment.NewLine + publishParameterXml.ToString());

            ConfigLog.EventlogWrite(
                "DeleteAllTapiCustomControls" + Environment.NewLine + sb.ToString(), 
                EventLogEntryType.Information);

            // With no changed entity the result is
            // "<importexportxml><entities></entities></importexportxml>", not an empty string.
            return publishParameterXml.ToString();
        }

        /// <summary>
        /// Add Tapi Scripts to entities
        /// </summary>
        /// <param name="context">
        /// The context.
        /// </param>
        /// <param name="addedEntities">
        /// The added Entities.
        /// </param>
        public static void AddTapiScripts(LocalPluginContext context, List<string> addedEntities)
        {
            StringBuilder sb = new StringBuilder();

            // Each name is a logical entity name that GetObjectTypeCode turns into the code used
            // to select that entity's forms.
            foreach (string logicalName in addedEntities)
            {
                sb.AppendLine("LogicalName: " + logicalName);
                string objectTypeCode = GetObjectTypeCode(context, logicalName);

                // GetTapiForms returns null when no form matches, and the empty dictionary turns
                // that into a loop with no iterations.
                Dictionary<Guid, FormInfo> forms = GetTapiForms(context, objectTypeCode) ?? new Dictionary<Guid, FormInfo>();

                string entityName = string.Empty;
                // The library template is built once per entity and reused for every form of that
                // entity.
                XElement formLibraries = TapiMethods.GetFormLibrariesXml(logicalName);
                foreach (var forminfo in forms)
                {
                    entityName = forminfo.Value.EntityName;
                    XElement doc = XElement.Parse(forminfo.Value.FormXml);
                    // Element searches only the direct children of the form root, so the container
                    // is expected at root level and is created there when it is missing.
                    XElement formLibrariesNode = doc.Element("formLibraries");

                    if (formLibrariesNode == null)
                    {
                        formLibrariesNode = new XElement("formLibraries");
                        doc.Add(formLibrariesNode);
                    }

                    foreach (XElement library in formLibraries.Elements())
                    {
                        // RemoveDuplicate is called with the key attribute of each library before
                        // the library is appended, so the form's existing libraries are handled by
                        // that key.
                        Tools.RemoveDuplicate(formLibrariesNode, library, "libraryUniqueId");

                        // The XElement copy constructor makes a deep copy, so the template stays
                        // detached and can be appended to the next form as well.
                        formLibrariesNode.Add(new XElement(library));
                    }

                    // Form parameters follow the same steps as the libraries, keyed by their name
                    // attribute.
                    XElement formParameter = TapiMethods.GetFormParametersXml();
                    XElement formParametersNode = doc.Element("formparameters");

                    if (formParametersNode == null)
                    {
                        formParametersNode = new XElement("formparameters");
                        doc.Add(formParametersNode);
                    }

                    foreach (XElement parameter in formParameter.Elements())
                    {
                        Tools.RemoveDuplicate(formParametersNode, parameter, "name");

                        formParametersNode.Add(new XElement(parameter));
                    }

                    // The events are keyed by event name, and each key holds the handler elements
                    // for that event.
                    Dictionary<string, List<XElement>> events = TapiMethods.GetEventsXml(entityName);

                    XElement eventsNode = doc.Element("events");

                    if (eventsNode == null)
                    {
                        eventsNode = new XElement("events");
                        doc.Add(eventsNode);
                    }

                    foreach (KeyValuePair<string, List<XElement>> currentEvent in events)
                    {
                        XElement eventNode = null;

                        // The loop keeps the last event element whose name attribute equals the
                        // key; events without a name attribute are ignored, and no match leaves
                        // eventNode null.
                        foreach (var element in
                            eventsNode.Elements("event")
                                .Select(element => new { element, nameAttribute = element.Attribute("name") })
                                .Where(a => a.nameAttribute != null && a.nameAttribute.Value == currentEvent.Key)
                                .Select(a => a.element))
                        {
                            eventNode = element;
                        }

                        if (eventNode == null)
                        {
                            // A missing event is created with application and active set to
                            // "false" and an empty Handlers element, so the handler steps below
                            // always have a container.
                            eventNode = new XElement(
                                "event", 
                                new XAttribute("name", currentEvent.Key), 
                                new XAttribute("application", "false"), 
                                new XAttribute("active", "false"), 
                                new XElement("Handlers"));
                            eventsNode.Add(eventNode);
                        }

                        // An existing event may lack a Handlers child, which is why it is checked
                        // again here instead of relying on the creation above.
                        XElement handlersNode = eventNode.Element("Handlers");

                        if (handlersNode == null)
                        {
                            handlersNode = new XElement("Handlers");
                            eventNode.Add(handlersNode);
                        }

                        foreach (XElement handler in currentEvent.Value)
                        {
                            // Handlers are matched on handlerUniqueId before a copy of each is
                            // appended.
                            Tools.RemoveDuplicate(handlersNode, handler, "handlerUniqueId");

                            handlersNode.Add(new XElement(handler));
                        }
                    }

                    // Every form is saved whether or not anything changed, and this method sends
                    // no publish request.
                    UpdateForm(context, doc.ToString(), forminfo.Key, entityName);
                }
            }

            // The trace here only lists the logical names that were processed, not the individual
            // edits.
            ConfigLog.EventlogWrite("AddTapiScripts" + Environment.NewLine + sb.ToString(), EventLogEntryType.Information);
        }

        /// <summary>
        /// Füge der Ausgehender Anruf-Aktivität die Tapi-Scripte hinzu
        /// </summary>
        /// <param name="context">
        /// The context.
        /// </param>
        public static void AddPhonecallTapiScripts(LocalPluginContext context)
        {
            StringBuilder sb = new StringBuilder();

            // Forms are selected with the fixed code that GetObjectTypeCode also returns for
            // "phonecall", and null becomes an empty dictionary.
            Dictionary<Guid, FormInfo> forms = GetPhonecallForms(context) ?? new Dictionary<Guid, FormInfo>();

            string entityName = string.Empty;
            // The library template for "phonecall" is built once and a copy is appended to each
            // form.
            XElement formLibraries = TapiMethods.GetFormLibrariesXml("phonecall");
            foreach (var form in forms)
            {
                entityName = form.Value.EntityName;
                XElement doc = XElement.Parse(form.Value.FormXml);
                XElement formLibrariesNode = doc.Element("formLibraries");

                if (formLibrariesNode == null)
                {
                    formLibrariesNode = new XElement("formLibraries");
                    doc.Add(formLibrariesNode);
                    // Unlike AddTapiScripts, every structural change is logged, so the event log
                    // shows which containers had to be created.
                    sb.AppendLine("Add formLibrariesNode");
                }

                foreach (XElement library in formLibraries.Elements())
                {
                    Tools.RemoveDuplicate(formLibrariesNode, library, "libraryUniqueId");

                    // A deep copy keeps the shared template unattached, so it can be appended
                    // again for the next form.
                    formLibrariesNode.Add(new XElement(library));
                    sb.AppendLine("formLibrariesNode Add element");
                }

                XElement formParameter = TapiMethods.GetFormParametersXml();
                XElement formParametersNode = doc.Element("formparameters");

                if (formParametersNode == null)
                {
                    formParametersNode = new XElement("formparameters");
                    doc.Add(formParametersNode);
                    sb.AppendLine("formNode Add formParametersNode");
                }

                foreach (XElement parameter in formParameter.Elements())
                {
                    Tools.RemoveDuplicate(formParametersNode, parameter, "name");

                    formParametersNode.Add(new XElement(parameter));
                    sb.AppendLine("formParametersNode Add element");
                }

                // entityName is the string form of the form's objecttypecode attribute, not the
                // logical name "phonecall".
                Dictionary<string, List<XElement>> events = TapiMethods.GetEventsXml(entityName);

                XElement eventsNode = doc.Element("events");

                if (eventsNode == null)
                {
                    eventsNode = new XElement("events");
                    doc.Add(eventsNode);
                    sb.AppendLine("formNode Add eventNode");
                }

                foreach (KeyValuePair<string, List<XElement>> currentEvent in events)
                {
                    XElement eventNode = null;

                    // The last event whose name attribute matches the key wins; elements without a
                    // name attribute are skipped.
                    foreach (var element in
                        eventsNode.Elements("event")
                            .Select(element => new { element, nameAttribute = element.Attribute("name") })
                            .Where(a => a.nameAttribute != null && a.nameAttribute.Value == currentEvent.Key)
                            .Select(a => a.element))
                    {
                        eventNode = element;
                    }

                    if (eventNode == null)
                    {
                        // New events start with application and active set to "false" and an empty
                        // Handlers child.
                        eventNode = new XElement(
                            "event", 
                            new XAttribute("name", currentEvent.Key), 
                            new XAttribute("application", "false"), 
                            new XAttribute("active", "false"), 
                            new XElement("Handlers"));
                        eventsNode.Add(eventNode);
                        sb.AppendLine("UpdateScripts - eventsNode Add eventNode");
                    }

                    XElement handlersNode = eventNode.Element("Handlers");

                    if (handlersNode == null)
                    {
                        handlersNode = new XElement("Handlers");
                        eventNode.Add(handlersNode);
                        sb.AppendLine("eventNode Add handlersNode");
                    }

                    foreach (XElement handler in currentEvent.Value)
                    {
                        Tools.RemoveDuplicate(handlersNode, handler, "handlerUniqueId");

                        handlersNode.Add(new XElement(handler));
                        sb.AppendLine("handlersNode Add handler");
                    }
                }

                sb.AppendLine();

                // Each form is written back before the next one is processed; one publish for
                // "phonecall" follows after the loop.
                UpdateForm(context, doc.ToString(), form.Key, entityName);
            }

            // Veröffentlichen
            sb.AppendLine("AddPhonecallTapiScripts - vor Publish");

            // Publish is reached even when no phonecall form was found, because it runs after the
            // loop unconditionally.
            Publish(context, "phonecall");
            sb.AppendLine("AddPhonecallTapiScripts - nach Publish");

            ConfigLog.EventlogWrite("AddPhonecallTapiScripts" + Environment.NewLine + sb.ToString(), EventLogEntryType.Information);
        }

        /// <summary>
        /// Der auszuführende Geschäftsprozess für dieses Plugin.
        /// </summary>
        /// <param name="context">
        ///     Der <see cref="Plugin.LocalPluginContext"/> welcher bereitgestellt werden soll:
        /// https://msdn.microsoft.com/en-us/library/gg334278.aspx#bkmk_Example2
        /// </param>
        public static void DeleteAllTapiScriptsOld(LocalPluginContext context, List<string> entities)
        {
            DateTime zeitStart = DateTime.Now;

            StringBuilder sb = new StringBuilder();
            // Forms are found by text search for either script name, and null becomes an empty
            // dictionary.
            Dictionary<Guid, FormInfo> formXmlList = GetTapiScriptForms(context) ?? new Dictionary<Guid, FormInfo>();

            string entityName = string.Empty;
            string formularName = string.Empty;
            List<string> updatedEntities = new List<string>();

            foreach (var formXml in formXmlList)
            {
                try
                {
                    entityName = formXml.Value.EntityName;
                    // The two named entities are never touched, whatever the entities list says.
                    if (entityName == "donau_tapiprotocol" || entityName == "donau_tapiinterface")
                    {
                        continue;
                    }

                    // An empty entities list means all entities; a non-empty list restricts the
                    // removal to the entities it names.
                    if (entities.Count > 0 && !entities.Contains(entityName))
                    {
                        sb.AppendLine("DeleteAllTapiScripts - Scripts von " + entityName + " werden nicht entfernt.");
                        continue;
                    }

                    // Phonecall forms use a different script library name from the other entities,
                    // and every count and removal below depends on this choice.
                    string scriptName = "donau_/tapi/Form.js";
                    if (entityName == "phonecall")
                    {
                        scriptName = "donau_/tapi/PhonecallForm.js";
                    }

                    formularName = formXml.Value.FormularName;
                    sb.AppendLine("DeleteAllTapiScripts - " + entityName + " - " + formularName);

                    XElement doc = XElement.Parse(formXml.Value.FormXml);
                    bool formUpdateNote = false;

                    // Only forms with a non-empty events element are examined; all others are
                    // neither changed nor saved.
                    if (doc.Element("events") != null && !doc.Element("events").IsEmpty)
                    {
                        int handlerCount =
                            doc.Descendants("Handler").Where(arg => arg.Attribute("libraryName")?.Value == scriptName).Count();
                        sb.AppendLine("HandlerCount: " + handlerCount.ToString());

                        int libraryCount = doc.Descendants("Library").Where(arg => arg.Attribute("name")?.Value == scriptName).Count();
                        sb.AppendLine("LibraryCount: " + libraryCount.ToString());

                        int queryStringParameterCount =
                            doc.Descendants("querystringparameter").Where(arg => arg.Attribute("name")?.Value == "donau_tapi").Count();
                        sb.AppendLine("queryStringParameterCount: " + queryStringParameterCount.ToString());

                        // Only two cases lead to changes: a single handler, or several handlers,
                        // each with exactly one library and one query string parameter; any other
                        // combination leaves the form unchanged.
                        if (handlerCount == 1 && libraryCount == 1 && queryStringParameterCount == 1)
                        {
                            // 1 Handler, 1 Library, 1 querystringparameter (donau_tapi)
                            // -> Handler, Library und querystringparameter löschen
                            string handlerUniqueId = doc.Descendants("Handler")
                                .Where(arg => arg.Attribute("libraryName")?.Value == scriptName)
                                .SingleOrDefault()
                                .Attribute("handlerUniqueId")
                                .Value.ToString();
                            sb.AppendLine("remove - handlerUniqueId: " + handlerUniqueId);

                            string libraryUniqueId = doc.Descendants("Library")
                                .Where(arg => arg.Attribute("name")?.Value == scriptName)
                                .SingleOrDefault()
                                .Attribute("libraryUniqueId")
                                .Value.ToString();
                            sb.AppendLine("remove - libraryUniqueId: " + libraryUniqueId);

                            // Removing by handlerUniqueId drops every Handler with that id
                            // anywhere in the form, not only the one that was counted.
                            doc.Descendants("Handler").Where(arg => arg.Attribute("handlerUniqueId").Value == handlerUniqueId).Remove();
                            doc.Descendants("Library").Where(arg => arg.Attribute("libraryUniqueId").Value == libraryUniqueId).Remove();
                            sb.AppendLine("remove - querystringparameter: donau_tapi");
                            // Reading Value without a null check throws for a querystringparameter
                            // without a name attribute; the catch below then skips the rest of
                            // this form.
                            doc.Descendants("querystringparameter").Where(arg => arg.Attribute("name").Value == "donau_tapi").Remove();

                            formUpdateNote = true;
                        }
                        else if (handlerCount > 1 && libraryCount == 1 && queryStringParameterCount == 1)
                        {
                            // Mehrere Handler, 1 Library, 1 querystringparameter (donau_tapi)
                            // -> Tapi-Handler, Library und querystringparameter löschen

                            List<string> handlerUniqueIdList = new List<string>();

                            // Only handlers whose handlerUniqueId contains the marker
                            // "donau_tapi_form" are collected, so other handlers on the same
                            // library stay on the form.
                            foreach (var handler in doc.Descendants("Handler"))
                            {
                                if (handler.HasAttributes && handler.Attribute("libraryName") != null)
                                {
                                    if (handler.Attribute("libraryName").Value == scriptName && handler.Attribute("handlerUniqueId").Value.Contains("donau_tapi_form"))
                                    {
                                        string handlerUniqueId = handler.Attribute("handlerUniqueId").Value.ToString();
                                        sb.AppendLine("addToList - handlerUniqueId: " + handlerUniqueId);

                                        // The id list is deduplicated, so each distinct id is
                                        // removed only once.
                                        if (!handlerUniqueIdList.Contains(handlerUniqueId))
                                        {
                                            handlerUniqueIdList.Add(handlerUniqueId);
                                        }
                                    }
                                }
                            }

                            foreach (var handlerUniqueId in handlerUniqueIdList)
                            {
                                sb.AppendLine("remove - handlerUniqueId: " + handlerUniqueId);
                                doc.Descendants("Handler").Where(arg => arg.Attribute("handlerUniqueId").Value == handlerUniqueId).Remove();
                            }

                            string libraryUniqueId = doc.Descendants("Library")
                                .Where(arg => arg.Attribute("name")?.Value == scriptName)
                                .SingleOrDefault()
                                .Attribute("libraryUniqueId")
                                .Value.ToString();
                            sb.AppendLine("remove - libraryUniqueId: " + libraryUniqueId);

                            doc.Descendants("Library").Where(arg => arg.Attribute("libraryUniqueId").Value == libraryUniqueId).Remove();
                            sb.AppendLine("remove - querystringparameter: donau_tapi");
                            doc.Descendants("querystringparameter").Where(arg => arg.Attribute("name").Value == "donau_tapi").Remove();

                            formUpdateNote = true;
                        }

                        // Prüfen, ob ein FormLibraries-Knoten leer ist und in diesem Fall auch entfernen
                        int formLibrariesCount = doc.Descendants("formLibraries").Descendants().Count();
                        sb.AppendLine("FormLibrariesCount: " + formLibrariesCount.ToString());

                        if (formLibrariesCount == 0)
                        {
                            sb.AppendLine("Knoten formLibraries entfernen");
                            // Removing an empty container does not set formUpdateNote here, so it
                            // is saved only if one of the cases above also changed the form.
                            doc.Descendants("formLibraries").Remove();
                        }

                        // Sicherung des Update
                        if (formUpdateNote)
                        {
                            sb.AppendLine("UpdateForm - " + formXml.Key.ToString() + " - " + entityName);
                            UpdateForm(context, doc.ToString(), formXml.Key, entityName);

                            // An entity is recorded once, so it is published once, however many of
                            // its forms changed.
                            if (!updatedEntities.Contains(entityName))
                            {
                                updatedEntities.Add(entityName);
                            }
                        }
                        else
                        {
                            sb.AppendLine("UpdateForm ist nicht notwendig - " + entityName);
                        }
                    }

                    sb.AppendLine();
                }
                catch (Exception e)
                {
                    sb.AppendLine("DeleteAllTapiScripts Exception: " + e.Message + " - " + entityName);
                }
            }

            sb.AppendLine();

            foreach (var entity in updatedEntities)
            {
                sb.AppendLine("DeleteAllTapiScripts - Publish " + entity);

                sb.AppendLine("DeleteAllTapiScripts - vor Publish " + entity + " - Dauer bis hierher: " + (DateTime.Now - zeitStart).TotalSeconds.ToString() + " Sekunden.");
                // Each updated entity gets its own publish request, with elapsed seconds logged
                // before and after.
                Publish(context, entity);
                sb.AppendLine("DeleteAllTapiScripts - nach Publish " + entity + " - Dauer bis hierher: " + (DateTime.Now - zeitStart).TotalSeconds.ToString() + " Sekunden.");
            }

            ConfigLog.EventlogWrite(
                "DeleteAllTapiScripts" + Environment.NewLine + sb.ToString(), 
                EventLogEntryType.Information);
        }

        /// <summary>
        /// The delete all tapi scripts.
        /// </summary>
        /// <param name="context">
        /// The context.
        /// </param>
        /// <param name="entities">
        /// The entities.
        /// </param>
        public static void DeleteAllTapiScripts(LocalPluginContext context, List<string> entities)
        {
            StringBuilder sb = new StringBuilder();
            // This method selects forms with the same text search as DeleteAllTapiScriptsOld.
            Dictionary<Guid, FormInfo> formXmlList = GetTapiScriptForms(context) ?? new Dictionary<Guid, FormInfo>();

            string entityName = string.Empty;
            string formularName = string.Empty;
            List<string> updatedEntities = new List<string>();

            foreach (var formXml in formXmlList)
            {
                try
                {
                    entityName = formXml.Value.EntityName;
                    if (entityName == "donau_tapiprotocol" || entityName == "donau_tapiinterface")
                    {
                        continue;
                    }

                    // Entities left out by the list are skipped silently, with no log line.
                    if (entities.Count > 0 && !entities.Contains(entityName))
                    {
                        continue;
                    }

                    // The script name depends on the entity, just as in DeleteAllTapiScriptsOld.
                    string scriptName = "donau_/tapi/Form.js";
                    if (entityName == "phonecall")
                    {
                        scriptName = "donau_/tapi/PhonecallForm.js";
                    }

                    formularName = formXml.Value.FormularName;
                    sb.AppendLine("DeleteAllTapiScripts - " + entityName + " - " + formularName);
                    sb.AppendLine();

                    XElement doc = XElement.Parse(formXml.Value.FormXml);
                    bool formUpdateNote = false;

                    // Handlers, library and query string parameter are handled independently, so
                    // any mix of counts removes what is present instead of requiring exactly one
                    // of each.
                    int handlerCount = doc.Descendants("Handler").Where(arg => arg.Attribute("libraryName")?.Value == scriptName).Count();
                    sb.AppendLine("HandlerCount: " + handlerCount.ToString());

                    if (handlerCount > 0)
                    {
                        List<string> handlerUniqueIdList = new List<string>();

                        foreach (var handler in doc.Descendants("Handler"))
                        {
                            if (handler.HasAttributes && handler.Attribute("libraryName") != null)
                            {
                                // Only handlers carrying the marker in their handlerUniqueId are
                                // removed; for example, three handlers on the script with two of
                                // them marked remove two, and the form is still flagged because
                                // the count was above zero.
                                if (handler.Attribute("libraryName").Value == scriptName && handler.Attribute("handlerUniqueId").Value.Contains("donau_tapi_form"))
                                {
                                    string handlerUniqueId = handler.Attribute("handlerUniqueId").Value.ToString();
                                    sb.AppendLine("addToList - handlerUniqueId: " + handlerUniqueId);

                                    if (!handlerUniqueIdList.Contains(handlerUniqueId))
                                    {
                                        handlerUniqueIdList.Add(handlerUniqueId);
                                    }
                                }
                            }
                        }

                        foreach (var handlerUniqueId in handlerUniqueIdList)
                        {
                            sb.AppendLine("remove - handlerUniqueId: " + handlerUniqueId);
                            // Removal by id removes every Handler with that handlerUniqueId,
                            // including matches in other events.
                            doc.Descendants("Handler").Where(arg => arg.Attribute("handlerUniqueId").Value == handlerUniqueId).Remove();
                        }

                        formUpdateNote = true;
                        sb.AppendLine();
                    }

                    int libraryCount = doc.Descendants("Library").Where(arg => arg.Attribute("name")?.Value == scriptName).Count();
                    sb.AppendLine("LibraryCount: " + libraryCount.ToString());

                    if (libraryCount > 0)
                    {
                        // SingleOrDefault throws when two libraries share the script name; the
                        // catch then skips this form without saving it.
                        string libraryUniqueId = doc.Descendants("Library")
                            .Where(arg => arg.Attribute("name")?.Value == scriptName)
                            .SingleOrDefault()
                            .Attribute("libraryUniqueId")
                            .Value.ToString();
                        sb.AppendLine("remove - libraryUniqueId: " + libraryUniqueId);

                        doc.Descendants("Library").Where(arg => arg.Attribute("libraryUniqueId").Value == libraryUniqueId).Remove();

                        formUpdateNote = true;
                        sb.AppendLine();
                    }

                    int queryStringParameterCount =
                        doc.Descendants("querystringparameter").Where(arg => arg.Attribute("name")?.Value == "donau_tapi").Count();
                    sb.AppendLine("queryStringParameterCount: " + queryStringParameterCount.ToString());

                    if (queryStringParameterCount > 0)
                    {
                        sb.AppendLine("remove - querystringparameter: donau_tapi");
                        // Every query string parameter with that name is removed; reading Value
                        // without a null check throws for one that has no name attribute.
                        doc.Descendants("querystringparameter").Where(arg => arg.Attribute("name").Value == "donau_tapi").Remove();

                        formUpdateNote = true;
                        sb.AppendLine();
                    }

                    // Prüfen, ob ein FormLibraries-Knoten leer ist und in diesem Fall auch entfernen
                    int formLibrariesCount = doc.Descendants("formLibraries").Descendants().Count();
                    sb.AppendLine("FormLibrariesCount: " + formLibrariesCount.ToString());

                    if (formLibrariesCount == 0)
                    {
                        sb.AppendLine("Knoten formLibraries entfernen");
                        doc.Descendants("formLibraries").Remove();

                        // Unlike DeleteAllTapiScriptsOld, removing the empty container counts as a
                        // change here.
                        formUpdateNote = true;
                    }

                    // Sicherung des Update
                    if (formUpdateNote)
                    {
                        sb.AppendLine("UpdateForm - " + formXml.Key.ToString() + " - " + entityName + " (" + formularName + ")");
                        UpdateForm(context, doc.ToString(), formXml.Key, entityName);

                        if (!updatedEntities.Contains(entityName))
                        {
                            // updatedEntities is filled but only used to avoid duplicates; this
                            // method sends no publish request.
                            updatedEntities.Add(entityName);
                        }
                    }
                    else
                    {
                        sb.AppendLine("UpdateForm ist nicht notwendig - " + entityName);
                    }

                    sb.AppendLine();
                }
                catch (Exception e)
                {
                    sb.AppendLine("DeleteAllTapiScripts Exception: " + e.Message + " - " + entityName);
                }
            }

            sb.AppendLine();

            // One event log entry covers all forms handled by this call.
            ConfigLog.EventlogWrite(
                "DeleteAllTapiScripts" + Environment.NewLine + sb.ToString(), 
                EventLogEntryType.Information);
        }

        /// <summary>
        ///     Get Form guid + xml from entity
        /// </summary>
        /// <param name="context">The context</param>
        /// <param name="objectTypeCode">The objecttypecode</param>
        private static Dictionary<Guid, FormInfo> getFormXml(LocalPluginContext context, string objectTypeCode)
        {
            Dictionary<Guid, FormInfo> formXmlList = new Dictionary<Guid, FormInfo>();

            try
            {
                // The object type code goes directly into the fetch XML, and the query also
                // requires type equal to 2.
                string fetchXml = "<fetch mapping='logical' version='1.0'>" + "<entity name='systemform'>" + "<attribute name='formxml' />" + "<attribute name='name' />"
                                  + "<filter type='and'>" + "<condition attribute='objecttypecode' operator='eq' value='" + objectTypeCode + "' />" + "<condition attribute='type' operator='eq' value='2' />" + "</filter>" + "</entity>"
                                  + "</fetch>";

                EntityCollection forms = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(fetchXml));
                // The fetch selects formxml and name, so a FormInfo here gets its EntityName only
                // if the returned record still carries objecttypecode.
                foreach (Entity form in forms.Entities)
                {
                    StringBuilder logText = new StringBuilder();
                    FormInfo formInfos = new FormInfo();

                    if (form.Contains("name"))
                    {
                        formInfos.FormularName = form.Attributes["name"].ToString();
                        logText.Append(" - FormularName: " + formInfos.FormularName);
                    }

                    if (form.Contains("objecttypecode"))
                    {
                        formInfos.EntityName = form.Attributes["objecttypecode"].ToString();
                        logText.Append(" - EntityName: " + formInfos.EntityName);
                    }

                    // A form without formxml is left out of the result, so every entry in the
                    // result has XML to parse.
                    if (form.Contains("formxml"))
                    {
                        formInfos.FormXml = form.Attributes["formxml"].ToString();
                        logText.Append(" - Id: " + form.Id.ToString());
                        formXmlList.Add(form.Id, formInfos);
                    }

                    logText.AppendLine();
                }
            }
            catch (Exception ex)
            {
                ConfigLog.EventlogWrite("getFormXml - Exception - " + ex.Message, EventLogEntryType.Error);
            }

            return formXmlList;
        }

        /// <summary>
        ///     Get the objecttypecode from entity
        /// </summary>
        /// <param name="context">the context</param>
        /// <param name="entityName">the entity name</param>
        public static string GetObjectTypeCode(LocalPluginContext context, string entityName)
        {
            string objectTypeCode = "0";

            // The listed names map to fixed codes without a metadata request; any other name goes
            // through the entity metadata.
            switch (entityName)
            {
                case "account":
                    objectTypeCode = "1";
                    break;
                case "contact":
                    objectTypeCode = "2";
                    break;
                case "lead":
                    objectTypeCode = "4";
                    break;
                case "systemuser":
                    objectTypeCode = "8";
                    break;
                case "phonecall":
                    objectTypeCode = "4210";
                    break;
                default:
                    int? objecttypecodeFromEntity = getObjectTypecode(context, entityName);
                    // A null code from metadata keeps the "0" marker, which callers treat as an
                    // unresolved entity.
                    if (objecttypecodeFromEntity.HasValue)
                    {
                        objectTypeCode = objecttypecodeFromEntity.ToString();
                    }

                    break;
            }

            return objectTypeCode;
        }

        /// <summary>
        /// Get the objecttypecode from entity
        /// </summary>
        /// <param name="context">The context</param>
        /// <param name="entityname">The entityname</param>
        private static int? getObjectTypecode(LocalPluginContext context, string entityname)
        {
            // EntityFilters.Entity limits the response to entity-level metadata, and
            // RetrieveAsIfPublished false returns the published definition.
            RetrieveEntityRequest request = new RetrieveEntityRequest()
                {
                    LogicalName = entityname, 
                    EntityFilters = EntityFilters.Entity, 
                    RetrieveAsIfPublished = false
                };

            // The metadata request runs through OrganizationServiceSystem; its errors are not
            // caught here, so they reach the caller.
            RetrieveEntityResponse response = (RetrieveEntityResponse)context.OrganizationServiceSystem.Execute(request);

            EntityMetadata entityMetadata = response.EntityMetadata;

            // ObjectTypeCode is nullable in the SDK metadata, and that nullable value is passed
            // through unchanged.
            return entityMetadata.ObjectTypeCode;
        }

        /// <summary>
        /// Does the same metadata lookup as getObjectTypecode for the fixed protocol entity name
        /// and returns its nullable object type code.
        /// </summary>
        private static int? getTapiProtocolObjectTypecode(LocalPluginContext context)
        {
            RetrieveEntityRequest request = new RetrieveEntityRequest()
            {
                LogicalName = "donau_tapiprotocol",
                EntityFilters = EntityFilters.Entity,
                RetrieveAsIfPublished = false
            };

            RetrieveEntityResponse response = (RetrieveEntityResponse)context.OrganizationServiceSystem.Execute(request);

            EntityMetadata entityMetadata = response.EntityMetadata;

            return entityMetadata.ObjectTypeCode;
        }

        /// <summary>
        ///     Get all phonefields from outcall entities
        /// </summary>
        /// <param name="context">The context</param>
        private static string GetOutcallFields(LocalPluginContext context)
        {
            // Asks for the configuration record whose name is "OutcallPhoneFields" and only its
            // string value attribute.
            string fetchXml = "<fetch mapping='logical' version='1.0' >" + "<entity name='donau_configuration'>" + "<filter><condition value='OutcallPhoneFields' attribute='donau_name' operator='eq' /></filter>"
                              + "<attribute name='donau_value_str' />" + "</entity>" + "</fetch>";

            EntityCollection entityCollection = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(fetchXml));

            if (entityCollection.Entities.Count > 0)
            {
                // When several records match, only the first one returned is used.
                Entity entity = entityCollection.Entities[0];

                if (entity.Contains("donau_value_str"))
                {
                    return entity.Attributes["donau_value_str"].ToString();
                }
            }

            // An empty string covers both a missing record and a record without a value, and
            // callers treat the two cases the same.
            return string.Empty;
        }

        /// <summary>
        /// Gets the Tapi Script Forms
        /// </summary>
        /// <param name="context">The context</param>
        private static Dictionary<Guid, FormInfo> GetTapiScriptForms(LocalPluginContext context)
        {
            Dictionary<Guid, FormInfo> formXmlList = new Dictionary<Guid, FormInfo>();

            // In a like condition "_" matches any single character, so "[_]" makes it match only a
            // literal underscore; the or filter catches forms that mention either script.
            string fetchXml = "<fetch mapping='logical' version='1.0'>"
                              + "<entity name='systemform'>"
                              + "<attribute name='name' />"
                              + "<attribute name='objecttypecode' />"
                              + "<attribute name='formxml' />"
                              + "<filter type='or'>"
                              + "<condition attribute='formxml' operator='like' value='%donau[_]/tapi/PhonecallForm.js%' />"
                              + "<condition attribute='formxml' operator='like' value='%donau[_]/tapi/Form.js%' />"
                              + "</filter>"
                              + "<order attribute='objecttypecode' />"
                              + "</entity>"
                              + "</fetch>";

            EntityCollection forms = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(fetchXml));
            // A query with no results returns null rather than an empty dictionary, so callers
            // have to check for null.
            if (forms.Entities.Count > 0)
            {
                foreach (Entity form in forms.Entities)
                {
                    FormInfo formInfos = new FormInfo();

                    if (form.Contains("objecttypecode"))
                    {
                        // EntityName holds the string form of the objecttypecode value, which the
                        // delete methods compare against logical entity names such as "phonecall".
                        formInfos.EntityName = form.Attributes["objecttypecode"].ToString();
                    }

                    if (form.Contains("name"))
                    {
                        formInfos.FormularName = form.Attributes["name"].ToString();
                    }

                    if (form.Contains("formxml"))
                    {
                        formInfos.FormXml = form.Attributes["formxml"].ToString();
                        formXmlList.Add(form.Id, formInfos);
                    }
                }

                return formXmlList;
            }

            return null;
        }

        /// <summary>
        /// Gets the Phonecall Tapi Forms
        /// </summary>
        /// <param name="context">The context</param>
        private static Dictionary<Guid, FormInfo> GetPhonecallForms(LocalPluginContext context)
        {
            Dictionary<Guid, FormInfo> formXmlList = new Dictionary<Guid, FormInfo>();

            string fetchXml = "<fetch mapping='logical' version='1.0'>"
                              + "<entity name='systemform'>"
                              + "<attribute name='name' />"
                              + "<attribute name='objecttypecode' />"
                              + "<attribute name='type' />"
                              + "<attribute name='formxml' />"
                              + "<filter type='and'>"
                              + "<condition attribute='objecttypecode' operator='eq' value='4210' />"
                              + "<condition attribute='type' operator='eq' value='2' />"
                              + "</filter>"
                              + "<order attribute='objecttypecode' />"
                              + "</entity>"
                              + "</fetch>";

            // This query runs through OrganizationService, while most other queries in this class
            // use OrganizationServiceSystem.
            EntityCollection forms = context.OrganizationService.RetrieveMultiple(new FetchExpression(fetchXml));
            if (forms.Entities.Count > 0)
            {
                foreach (Entity form in forms.Entities)
                {
                    FormInfo formInfos = new FormInfo();

                    if (form.Contains("objecttypecode"))
                    {
                        formInfos.EntityName = form.Attributes["objecttypecode"].ToString();
                    }

                    if (form.Contains("name"))
                    {
                        formInfos.FormularName = form.Attributes["name"].ToString();
                    }

                    if (form.Contains("formxml"))
                    {
                        formInfos.FormXml = form.Attributes["formxml"].ToString();
                        formXmlList.Add(form.Id, formInfos);
                    }
                }

                return formXmlList;
            }

            // Null signals that no form matched; AddPhonecallTapiScripts turns it into an empty
            // dictionary.
            return null;
        }

        /// <summary>
        /// Gets the Tapi Forms
        /// </summary>
        /// <param name="context">The context</param>
        /// <param name="objectTypeCode">The objecttypecode</param>
        private static Dictionary<Guid, FormInfo> GetTapiForms(LocalPluginContext context, string objectTypeCode)
        {
            Dictionary<Guid, FormInfo> formXmlList = new Dictionary<Guid, FormInfo>();

            // The same object type code and type filter as in getFormXml, but objecttypecode is
            // requested here, so EntityName gets filled.
            string fetchXml =
                "<fetch mapping='logical' version='1.0'>"
                + "<entity name='systemform'>"
                + "<attribute name='name' />"
                + "<attribute name='objecttypecode' />"
                + "<attribute name='type' />"
                + "<attribute name='formxml' />"
                + "<filter type='and'>"
                + "<condition attribute='objecttypecode' operator='eq' value='" + objectTypeCode + "' />"
                + "<condition attribute='type' operator='eq' value='2' />"
                + "</filter>"
                + "<order attribute='objecttypecode' />"
                + "</entity>"
                + "</fetch>";

            // Like GetPhonecallForms, this goes through OrganizationService rather than
            // OrganizationServiceSystem.
            EntityCollection forms = context.OrganizationService.RetrieveMultiple(new FetchExpression(fetchXml));
            if (forms.Entities.Count > 0)
            {
                foreach (Entity form in forms.Entities)
                {
                    FormInfo formInfos = new FormInfo();

                    if (form.Contains("objecttypecode"))
                    {
                        formInfos.EntityName = form.Attributes["objecttypecode"].ToString();
                    }

                    if (form.Contains("name"))
                    {
                        formInfos.FormularName = form.Attributes["name"].ToString();
                    }

                    if (form.Contains("formxml"))
                    {
                        formInfos.FormXml = form.Attributes["formxml"].ToString();
                        formXmlList.Add(form.Id, formInfos);
                    }
                }

                return formXmlList;
            }

            return null;
        }

        /// <summary>
        /// Gets the TapiCustomControl Forms
        /// </summary>
        /// <param name="context">The context</param>
        private static Dictionary<Guid, FormInfo> GetTapiCustomControlForms(LocalPluginContext context)
        {
            Dictionary<Guid, FormInfo> formXmlList = new Dictionary<Guid, FormInfo>();

            // The like condition matches any form, of any type, whose XML text contains the
            // control name anywhere.
            string fetchXml = "<fetch mapping='logical' version='1.0'>"
                              + "<entity name='systemform' >"
                              + "<attribute name='name' />"
                              + "<attribute name='objecttypecode' />"
                              + "<attribute name='formxml' />"
                              + "<filter>"
                              + "<condition attribute='formxml' operator='like' value='%TorvarixAG.Controls.TapiControl%' />"
                              + "</filter>"
                              + "<order attribute='objecttypecode' />"
                              + "</entity>"
                              + "</fetch>";

            EntityCollection forms = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(fetchXml));
            if (forms.Entities.Count > 0)
            {
                foreach (Entity form in forms.Entities)
                {
                    FormInfo formInfos = new FormInfo();

                    if (form.Contains("objecttypecode"))
                    {
                        formInfos.EntityName = form.Attributes["objecttypecode"].ToString();
                    }

                    if (form.Contains("name"))
                    {
                        formInfos.FormularName = form.Attributes["name"].ToString();
                    }

                    if (form.Contains("formxml"))
                    {
                        formInfos.FormXml = form.Attributes["formxml"].ToString();
                        formXmlList.Add(form.Id, formInfos);
                    }
                }

                return formXmlList;
            }

            // Null means no form contains the control name; DeleteAllTapiCustomControls checks for
            // it before looping.
            return null;
        }

        /// <summary>
        ///     Update the entity form
        /// </summary>
        /// <param name="context">The context</param>
        /// <param name="formXmlStr">The form xml</param>
        /// <param name="formId">The form id</param>
        /// <param name="entityName">The entityname</param>
        private static void UpdateForm(LocalPluginContext context, string formXmlStr, Guid formId, string entityName)
        {
            try
            {
                // Only the id and formxml are set, so the update writes just the form XML and
                // leaves the other columns as they are.
                Entity _systemform = new Entity("systemform");
                _systemform.Id = formId;
                _systemform.Attributes["formxml"] = formXmlStr;

                context.OrganizationServiceSystem.Update(_systemform);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers go on and may still count the entity
                // as updated or publish it.
                ConfigLog.EventlogWrite(
                    "UpdateForm Exception: " + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + "Entity: " + entityName, 
                    EventLogEntryType.Error);
            }
        }

        /// <summary>
        ///     Publish Entity
        /// </summary>
        /// <param name="context">The context</param>
        /// <param name="entityName">The entityname</param>
        private static void Publish(LocalPluginContext context, string entityName)
        {
                try
                {
                    // The entity name is lowercased and wrapped in the same importexportxml frame
                    // that the Add and DeleteAll custom control methods return.
                    string publishParameterXml = "<importexportxml><entities><entity>" + entityName.ToLower() + "</entity></entities></importexportxml>";
                    PublishXmlRequest publish = new PublishXmlRequest() { ParameterXml = publishParameterXml };
                    context.OrganizationServiceSystem.Execute(publish);
                }
                catch (Exception ex)
                {
                    // A failed publish is only logged as an error; the calling method carries on.
                    ConfigLog.EventlogWrite(
                        "Publish Exception: " + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + "Entity: " + entityName, 
                        EventLogEntryType.Error);
                }
        }

        /// <summary>
        /// A value type with public fields that default to null; it carries one form's XML, the
        /// string form of its objecttypecode and its display name between the query helpers and the
        /// edit methods.
        /// </summary>
        public struct FormInfo
        {
            public string FormXml;

            public string EntityName;

            public string FormularName;
        }
    }
}
