/*
 * Brings the TAPI customization solution's entity set in line with a selection.
 * UpdateTapiEntitiesPrepare compares the selected entity metadata ids with those already in the
 * solution and works out which logical names to add and remove. It then exports the solution
 * unmanaged, rewrites the ribbon and form-script parts of customizations.xml in memory, and
 * returns the repacked archive as Base64. The code reads the static members globalButton,
 * withoutPhonecallAndDirectCall and SolutionUniqueName, which the partial class shares, and it
 * calls GetCustomizationSolution before any solution lookup. UpdateScripts merges libraries,
 * parameters and event handlers into a form's XML, and PublishTapiEntities publishes all
 * customizations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System.Xml.Linq;
using System.Diagnostics;

namespace Torvarix.Crm.TapiInterface.Configurator
{
  public static partial class TapiMethods
  {
    /// <summary>
    /// Returns string.Empty when it takes the early no-export exit, and otherwise returns the
    /// modified solution zip as Base64. Note that selectedEntities is the caller's list and may
    /// gain the phonecall and activitypointer ids.
    /// </summary>
    public static string UpdateTapiEntitiesPrepare(Plugin.LocalPluginContext context, List<Guid> selectedEntities)
    {
      // Start time for the "Dauer bis hierher" log lines, which report the elapsed seconds at each
      // stage.
      DateTime now = DateTime.Now;


      StringBuilder sbLog = new StringBuilder();
      context.Trace("UpdateTapiEntitiesPrepare: Start");
      sbLog.AppendLine("UpdateTapiEntitiesPrepare: Start");


      sbLog.AppendLine("UpdateTapiEntitiesPrepare - withoutPhonecall: " + withoutPhonecallAndDirectCall);
      sbLog.AppendLine("UpdateTapiEntitiesPrepare - globalButton: " + globalButton);
      sbLog.AppendLine();
      sbLog.AppendLine("UpdateTapiEntitiesPrepare - selectedEntities.Count: " + selectedEntities.Count);


      // Called first, before the entity, ribbon and direct-call checks below query the
      // customization solution.
      GetCustomizationSolution(context);
      List<string> entities = new List<string>();
      // Returns the metadata ids of the entities currently in the solution and fills entities with
      // their logical names, which are used only for the direct-call check.
      List<Guid> currentEntities = Tools.GetCustomizationEntityMetaIds(context, out entities);
      bool isDirectCallConfig = false;
      // Stops at the first entity with a direct-call configuration. A single match is enough to
      // rule out the early return below.
      foreach (string entity in entities)
      {
        if (Tools.CheckDirectCallConfig(context, entity))
        {
          isDirectCallConfig = true;
          break;
        }
      }
      sbLog.AppendLine("UpdateTapiEntitiesPrepare - currentEntities.Count: " + currentEntities.Count);


      bool isOldRibbonDiff = Tools.CheckOldRibbonDiff(context);
      bool isNewRibbonDiff = Tools.CheckNewRibbonDiff(context);
      sbLog.AppendLine("UpdateTapiEntitiesPrepare - IsOldRibbonDiff: " + isOldRibbonDiff);
      sbLog.AppendLine("UpdateTapiEntitiesPrepare - IsNewRibbonDiff: " + isNewRibbonDiff);
      sbLog.AppendLine("UpdateTapiEntitiesPrepare - isDirectCallConfig: " + isDirectCallConfig);
      // The export is skipped only when all of these hold: there is no old-style ribbon diff, no
      // direct-call configuration, globalButton is set, both lists are non-empty, and the new
      // ribbon diff is already present. If any one of them fails, the full export and rewrite path
      // runs.
      if (!isOldRibbonDiff && !isDirectCallConfig && globalButton && currentEntities.Count > 0 && selectedEntities.Count > 0)
      {

        if (isNewRibbonDiff)
        {
          sbLog.AppendLine("UpdateTapiEntitiesPrepare - Dauer bis hierher: " + (DateTime.Now - now).TotalSeconds + " Sekunden.");
          ConfigLog.EventlogWrite("UPDATETAPIENTITIESPREPARE - NO EXPORT SOLUTION", sbLog.ToString(), EventLogEntryType.Information);

          ConfigLog.WriteLogToCrm(context.OrganizationService, "UPDATETAPIENTITIESPREPARE - Without Export" + Environment.NewLine + "Stage: " + context.PluginExecutionContext.Stage + Environment.NewLine + "MessageName: " + context.PluginExecutionContext.MessageName + Environment.NewLine + "PrimaryEntity: " + context.PluginExecutionContext.PrimaryEntityName + Environment.NewLine + "Tiefe: " + context.PluginExecutionContext.Depth, string.Empty, null, EventLogEntryType.Information);

          return string.Empty;
        }
      }
      // Phonecall is forced into a non-empty selection unless withoutPhonecallAndDirectCall is
      // set. An empty selection stays empty, so it still means remove everything.
      Guid phoneMetadataId = Tools.GetMetaIdByLogicalName(context, "phonecall");
      if (!withoutPhonecallAndDirectCall && selectedEntities.Count > 0 && !selectedEntities.Contains(phoneMetadataId))
      {
        selectedEntities.Add(phoneMetadataId);
      }
      Guid activityPointerMetadataId = Tools.GetMetaIdByLogicalName(context, "activitypointer");
      // When globalButton is off, activitypointer is forced into the selection in the same way,
      // again only if the selection is non-empty.
      if (!globalButton && selectedEntities.Count > 0 && !selectedEntities.Contains(activityPointerMetadataId))
      {
        selectedEntities.Add(activityPointerMetadataId);
      }

      List<string> addEntityNames = new List<string>();
      List<string> removeEntityNames = new List<string>();

      // Entitäten, die der Solution hinzugefügt werden müssen
      var addEntityIds = selectedEntities.Where(entity => !currentEntities.Contains(entity)).ToList();
      // addEntityIds only feeds this log count. The name lists below are computed separately.
      sbLog.AppendLine("UpdateTapiEntitiesPrepare - addEntityIds.Count: " + addEntityIds.Count);


      // Four branches cover the combinations of the two flags. In each branch, every forced entity
      // is always put in the add list and is kept out of the remove list unless the selection is
      // empty.
      if (globalButton && withoutPhonecallAndDirectCall)
      {
        addEntityNames = selectedEntities.Where(entity => !currentEntities.Contains(entity)).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();
        removeEntityNames = currentEntities.Where(entity => !selectedEntities.Contains(entity)).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();
      }
      else if (globalButton && !withoutPhonecallAndDirectCall)
      {
        // Example: current {account, phonecall, contact} and selected {account} become selected
        // {account, phonecall}. The add list is then {phonecall}, because account is already
        // present and phonecall is forced, and the remove list is {contact}.
        addEntityNames = selectedEntities.Where(entity => !currentEntities.Contains(entity) || entity == phoneMetadataId).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();
        // Phonecall is excluded from removal. The Count == 0 clause makes an empty selection
        // remove it along with everything else, because phonecall was not added to an empty list
        // above.
        removeEntityNames = currentEntities.Where(entity => (entity != phoneMetadataId || selectedEntities.Count == 0) && !selectedEntities.Contains(entity)).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();
      }
      else if (!globalButton && withoutPhonecallAndDirectCall)
      {
        addEntityNames = selectedEntities.Where(entity => !currentEntities.Contains(entity) || entity == activityPointerMetadataId).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();
        removeEntityNames = currentEntities.Where(entity => (entity != activityPointerMetadataId || selectedEntities.Count == 0) && !selectedEntities.Contains(entity)).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();
      }
      else
      {
        // Both forced entities are in play here. Example: an empty selection removes every current
        // entity, including phonecall and activitypointer.
        addEntityNames = selectedEntities.Where(entity => !currentEntities.Contains(entity) || entity == phoneMetadataId || entity == activityPointerMetadataId).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();

        removeEntityNames = currentEntities.Where(entity => (entity != phoneMetadataId && entity != activityPointerMetadataId || selectedEntities.Count == 0) && !selectedEntities.Contains(entity)).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();
      }
      sbLog.AppendLine("UpdateTapiEntitiesPrepare - addEntityNames.Count: " + addEntityNames.Count);
      sbLog.AppendLine("UpdateTapiEntitiesPrepare - removeEntityNames.Count: " + removeEntityNames.Count);


      // Without the global button, activitypointer itself must be a solution component. It is
      // added through the system service without its required components.
      if (!globalButton && !Tools.IsEntityInSolution(context, activityPointerMetadataId, SolutionUniqueName))
      {
        context.Trace("UpdateTapiEntitiesPrepare: Add ActivityPointer");
        sbLog.AppendLine("UpdateTapiEntitiesPrepare: Add ActivityPointer");
        AddSolutionComponentRequest addActivitypointerRequest = new AddSolutionComponentRequest
        {
          ComponentId = activityPointerMetadataId,
          ComponentType = (int)componenttype.Entity,
          AddRequiredComponents = false,
          SolutionUniqueName = SolutionUniqueName
        };

        context.OrganizationServiceSystem.Execute(addActivitypointerRequest);
      }



      // Application Ribbon zur Solution hinzufügen
      string fetch = $@"<fetch mapping='logical' version='1.0' ><entity name='solutioncomponent'><filter ><condition value='50' attribute='componenttype' operator='eq' /></filter><attribute name='solutioncomponentid' /><link-entity to='solutionid' name='solution'><filter ><condition value='donau_tapicustomizations' attribute='uniquename' operator='eq' /></filter></link-entity></entity></fetch>";
      // Looks for a component of type 50 in the solution with the unique name given in the fetch.
      // The application ribbon is added only when that query returns no rows.
      if (!context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(fetch)).Entities.Any())
      {
        // Selects ribbon customizations that have no entity and that belong to the fixed solution
        // id in the filter.
        string fetchXml = $@"<fetch mapping='logical' version='1.0' ><entity name='ribboncustomization'><filter ><condition attribute='entity' operator='null' /><condition value='FD140AAE-4DF4-11DD-BD17-0019B9312238' attribute='solutionid' operator='eq' /></filter><attribute name='ribboncustomizationid' /></entity></fetch>";
        EntityCollection applicationRIbbon = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(fetchXml));
        // FirstOrDefault yields Guid.Empty when the query returns no rows.
        AddSolutionComponentRequest applicationRibbonRequest = new AddSolutionComponentRequest
        {
          AddRequiredComponents = false,
          ComponentId = applicationRIbbon.Entities.Select(item => (Guid)item["ribboncustomizationid"]).FirstOrDefault(),
          ComponentType = 50, // Ribbon customization
          SolutionUniqueName = SolutionUniqueName
        };
        context.OrganizationServiceSystem.Execute(applicationRibbonRequest);
      }

      sbLog.AppendLine("UpdateTapiEntitiesPrepare - Dauer bis hierher: " + (DateTime.Now - now).TotalSeconds + " Sekunden.");

      // Lösung exportieren
      ExportSolutionRequest exportRequest =
        new ExportSolutionRequest { Managed = false, SolutionName = SolutionUniqueName };
      // An unmanaged export, so the archive contains editable customizations.xml content that can
      // be modified and returned.
      ExportSolutionResponse exportResponse =
        (ExportSolutionResponse)
        context.OrganizationServiceSystem.Execute(exportRequest);
      context.Trace("UpdateTapiEntitiesPrepare: Export Solution");
      sbLog.AppendLine("UpdateTapiEntitiesPrepare: Export Solution");
      sbLog.AppendLine("UpdateTapiEntitiesPrepare - Dauer bis hierher: " + (DateTime.Now - now).TotalSeconds + " Sekunden.");
      ConfigLog.EventlogWrite("UPDATETAPIENTITIESPREPARE - EXPORT SOLUTION", sbLog.ToString(), EventLogEntryType.Information);

      ConfigLog.WriteLogToCrm(context.OrganizationService, "UPDATETAPIENTITIESPREPARE - Before Export" + Environment.NewLine + "Stage: " + context.PluginExecutionContext.Stage + Environment.NewLine + "MessageName: " + context.PluginExecutionContext.MessageName + Environment.NewLine + "PrimaryEntity: " + context.PluginExecutionContext.PrimaryEntityName + Environment.NewLine + "Tiefe: " + context.PluginExecutionContext.Depth, string.Empty, null, EventLogEntryType.Information);

      // zipFile outlives the inner streams. It is read by WriteLogToCrm and turned into the Base64
      // result after the zip writer has been disposed.
      using (MemoryStream zipFile = new MemoryStream())
      {
        using (MemoryStream tempFile = new MemoryStream())
        {
          // Loads the exported bytes into a seekable stream, because ZipFile needs random access
          // to read the archive's directory.
          tempFile.Write(exportResponse.ExportSolutionFile, 0, exportResponse.ExportSolutionFile.Length);
          using (ICSharpCode.SharpZipLib.Zip.ZipFile tempZipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(tempFile))
          {
            // Every entry of the exported archive is rewritten into newZip. Only
            // customizations.xml has its content replaced.
            using (ICSharpCode.SharpZipLib.Zip.ZipOutputStream newZip = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(zipFile))
            {
              // Lösung modifizieren und in zip-Archiv speichern
              foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry zipEntry in tempZipFile)
              {
                Stream zipEntryInputStream = tempZipFile.GetInputStream(zipEntry);
                // The comparison is case-insensitive but matches only an entry whose full name is
                // customizations.xml, so a copy inside a folder is not matched.
                if (zipEntry.Name.ToLower() == "customizations.xml")
                {
                  XElement rootNode = XElement.Load(zipEntryInputStream);
                  // Descendants finds Entity elements at any depth, not only direct children of
                  // the root.
                  foreach (XElement entity in
                    rootNode.Descendants(XName.Get("Entity")))
                  {
                    XElement entityNode = entity.Element("Name");
                    if (entityNode != null)
                    {
                      // The name is lower-cased before it is compared with the remove and add name
                      // lists and passed to the XML helpers.
                      string logicalName = entityNode.Value.ToLowerInvariant();
                      ConfigLog.EventlogWrite("UPDATETAPIENTITIESPREPARE - " + logicalName.ToUpperInvariant(), "LogicalName: " + logicalName, EventLogEntryType.Information);

                      XElement ribbonDiffNode = entity.Element("RibbonDiffXml");
                      // An entity without RibbonDiffXml is left untouched, including its FormXml.
                      if (ribbonDiffNode != null)
                      {
                        // The old ribbon diff is stripped for every entity that has a ribbon diff,
                        // before the add or remove decision is made.
                        RemoveOldRibbonDiff(logicalName, ribbonDiffNode);
                        XElement formXmlNode = entity.Element("FormXml");
                        XElement formLibrariesXml = GetFormLibrariesXml(logicalName);
                        // The libraries are logged only when GetFormLibrariesXml returns something
                        // other than an empty element named empty.
                        if (formLibrariesXml.ToString() != "<empty />")
                        {
                          ConfigLog.EventlogWrite(formLibrariesXml.ToString(), EventLogEntryType.Information);
                        }
                        Dictionary<string, List<XElement>> eventsXml = GetEventsXml(logicalName);

                        // Entität muss entfernt werden
                        if (removeEntityNames.Contains(logicalName))
                        {
                          ConfigLog.EventlogWrite("removeEntityNames contains " + logicalName, EventLogEntryType.Information);

                          // Form cleanup needs FormXml. Without it, only the ribbon diff is
                          // removed.
                          if (formXmlNode != null)
                          {
                            foreach (XElement library in formLibrariesXml.Elements())
                            {
                              Tools.RemoveDuplicate(formXmlNode, library, "libraryUniqueId");
                              // After each library, formLibraries elements left without children
                              // are deleted, so no empty container remains in the form.
                              formXmlNode.Descendants("formLibraries").Where(node => !node.HasElements).Remove();
                            }
                            // Flattens the handlers of every event type, so handlers are cleaned
                            // up regardless of which event they belong to.
                            foreach (XElement handler in eventsXml.Values.SelectMany(handlerList => handlerList))
                            {
                              Tools.RemoveDuplicate(formXmlNode, handler, "handlerUniqueId");
                            }
                          }
                          RemoveRibbonDiff(logicalName, ribbonDiffNode);
                        }
                        // Entität wird hinzugefügt
                        else if (addEntityNames.Contains(logicalName))
                        {
                          // Of the entities being added, only activitypointer receives a ribbon
                          // diff here. Every other name is only logged.
                          if (logicalName == "activitypointer")
                          {
                            AddRibbonDiff(logicalName, ribbonDiffNode);
                          }
                          else
                          {
                            ConfigLog.EventlogWrite("AddRibbonDiff nicht für " + logicalName, EventLogEntryType.Information);
                          }
                        }
                        ConfigLog.EventlogWrite("--------------------------------------------", false, EventLogEntryType.Information);
                      }
                    }
                  }

                  // Application Ribbon-Diff muss angepasst werden
                  XElement appRibbonDiff = rootNode.Element("RibbonDiffXml");
                  if (appRibbonDiff != null)
                  {
                    RemoveOldRibbonDiff("applicationribbon", appRibbonDiff);

                    // The forced phonecall and activitypointer additions happen only when the
                    // selection was already non-empty, so this test reflects the caller's original
                    // selection.
                    if (selectedEntities.Count > 0)
                    {
                      AddRibbonDiff("applicationribbon", appRibbonDiff);
                    }
                    else
                    {
                      RemoveRibbonDiff("applicationribbon", appRibbonDiff);
                    }
                  }
                  // The modified XML is saved to a new stream and rewound. Without the Seek, the
                  // copy below would start at the end of the stream and write an empty entry.
                  MemoryStream outStr = new MemoryStream();
                  rootNode.Save(outStr);
                  outStr.Seek(0, SeekOrigin.Begin);
                  // Swapping the stream lets the shared copy step below handle both changed and
                  // unchanged entries.
                  zipEntryInputStream = outStr;
                }

                // Kopie der Lösung um ggf. geänderten Content erweitern
                newZip.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry(zipEntry.Name));
                // The new ZipEntry carries only the name, so each entry is written with fresh
                // metadata, and its content is copied through a 4096-byte buffer.
                StreamUtils.Copy(zipEntryInputStream, newZip, new byte[4096]);
              }
            }
          }
        }

        context.Trace("UpdateTapiEntitiesPrepare: Modify Solution and build Zip File");
        ConfigLog.EventlogWrite("UPDATETAPIENTITIESPREPARE",
          "UpdateTapiEntitiesPrepare: Modify Solution and build Zip File" + Environment.NewLine +
          "Dauer bis hierher: " + (DateTime.Now - now).TotalSeconds + " Sekunden.", EventLogEntryType.Information);
        context.Trace("UpdateTapiEntitiesPrepare: Ende");
        ConfigLog.EventlogWrite("UPDATETAPIENTITIESPREPARE - SOLUTION ZIP", "UpdateTapiEntitiesPrepare: Ende", EventLogEntryType.Information);

        ConfigLog.WriteLogToCrm(context.OrganizationService, "UPDATETAPIENTITIESPREPARE - ZipFile" + Environment.NewLine + "Stage: " + context.PluginExecutionContext.Stage + Environment.NewLine + "MessageName: " + context.PluginExecutionContext.MessageName + Environment.NewLine + "PrimaryEntity: " + context.PluginExecutionContext.PrimaryEntityName + Environment.NewLine + "Tiefe: " + context.PluginExecutionContext.Depth, string.Empty, zipFile, EventLogEntryType.Information);


        // Runs after newZip has been disposed, so the archive is finished before its bytes are
        // read. MemoryStream.ToArray still works on a closed stream.
        return Convert.ToBase64String(zipFile.ToArray());
      }
    }

    /// <summary>
    /// Merges three parts into formNode: the given form libraries, the parameters from
    /// GetFormParametersXml, and the event handlers from GetEventsXml for entityName. Each missing
    /// container is created first, and before each copy is added, RemoveDuplicate is called with
    /// that part's key attribute.
    /// </summary>
    private static void UpdateScripts(XElement formNode, string entityName, XElement formLibrariesXml)
    {
      ConfigLog.EventlogWrite("UpdateScripts ------------- Start ----------------" + Environment.NewLine +
        "EntityName: " + entityName + Environment.NewLine + "FormLibraryXml:" +
        Environment.NewLine + formLibrariesXml, EventLogEntryType.Information);

      // <formLibraries>
      XElement formLibrariesNode = formNode.Element("formLibraries");
      if (formLibrariesNode == null)
      {
        formLibrariesNode = new XElement("formLibraries");
        formNode.Add(formLibrariesNode);
        ConfigLog.EventlogWrite("UpdateScripts - formNode Add formLibrariesNode", EventLogEntryType.Information);
      }
      foreach (XElement library in formLibrariesXml.Elements())
      {
        Tools.RemoveDuplicate(formLibrariesNode, library, "libraryUniqueId");
        // new XElement(library) adds a copy, so the template element stays in formLibrariesXml and
        // can be reused for later forms.
        formLibrariesNode.Add(new XElement(library));
        ConfigLog.EventlogWrite("UpdateScripts - formLibrariesNode Add element", EventLogEntryType.Information);
      }

      // <formparameters>
      XElement formParametersXml = GetFormParametersXml();
      XElement formparametersNode = formNode.Element("formparameters");
      if (formparametersNode == null)
      {
        formparametersNode = new XElement("formparameters");
        formNode.Add(formparametersNode);
        ConfigLog.EventlogWrite("UpdateScripts - formNode Add formParametersNode", EventLogEntryType.Information);
      }
      foreach (XElement parameter in formParametersXml.Elements())
      {
        // Parameters are keyed on their name attribute, unlike libraries and handlers, which use
        // unique-id attributes.
        Tools.RemoveDuplicate(formparametersNode, parameter, "name");
        formparametersNode.Add(new XElement(parameter));
        ConfigLog.EventlogWrite("UpdateScripts - formParametersNode Add element", EventLogEntryType.Information);
      }

      //<events>
      Dictionary<string, List<XElement>> eventsXml = GetEventsXml(entityName);
      XElement eventsNode = formNode.Element("events");
      if (eventsNode == null)
      {
        eventsNode = new XElement("events");
        formNode.Add(eventsNode);
        ConfigLog.EventlogWrite("UpdateScripts - formNode Add eventNode", EventLogEntryType.Information);
      }

      foreach (KeyValuePair<string, List<XElement>> currentEvent in eventsXml)
      {
        XElement eventNode = null;
        // The loop keeps assigning, so when several event elements share the same name, the last
        // one wins. Elements without a name attribute are ignored.
        foreach (XElement node in eventsNode.Elements("event").Select(element => new
        { element, nameAttribute = element.Attribute("name") }).Where(a =>
            a.nameAttribute != null &&
            a.nameAttribute.Value == currentEvent.Key).Select(a => a.element))
        {
          eventNode = node;
        }
        if (eventNode == null)
        {
          // A new event is created with application and active set to "false" and an empty
          // Handlers child, which the code below then fills.
          eventNode = new XElement("event",
            new XAttribute("name", currentEvent.Key), new XAttribute("application", "false"),
            new XAttribute("active", "false"), new XElement("Handlers"));
          eventsNode.Add(eventNode);
          ConfigLog.EventlogWrite("UpdateScripts - eventsNode Add eventNode", EventLogEntryType.Information);
        }

        // This check covers an existing event that has no Handlers element.
        XElement handlerNode = eventNode.Element("Handlers");
        if (handlerNode == null)
        {
          handlerNode = new XElement("Handlers");
          eventNode.Add(handlerNode);
          ConfigLog.EventlogWrite("UpdateScripts - eventNode Add handlersNode", EventLogEntryType.Information);
        }
        foreach (XElement handler in currentEvent.Value)
        {
          Tools.RemoveDuplicate(handlerNode, handler, "handlerUniqueId");
          handlerNode.Add(new XElement(handler));
          ConfigLog.EventlogWrite("UpdateScripts - handlersNode Add handler", EventLogEntryType.Information);
        }
      }
      ConfigLog.EventlogWrite("UpdateScripts ------------- Ende -----------------", EventLogEntryType.Information);
    }

    /// <summary>
    /// PublishAllXmlRequest publishes every pending customization in the organization, not just
    /// this solution's components. It runs through the system organization service.
    /// </summary>
    public static void PublishTapiEntities(Plugin.LocalPluginContext context)
    {
      // Publish aller Customizations
      PublishAllXmlRequest publishAll = new PublishAllXmlRequest();

      ConfigLog.EventlogWrite("PUPBLISHTAPIENTITIES: vor Publish Solution", EventLogEntryType.Information);
      context.OrganizationServiceSystem.Execute(publishAll);
      context.Trace("PUPBLISHTAPIENTITIES: Publish Solution");
      ConfigLog.EventlogWrite("PUPBLISHTAPIENTITIES: nach Publish Solution", EventLogEntryType.Information);
    }

    public static void PublishTapiEntity(Plugin.LocalPluginContext context)
    {
      PublishXmlRequest publishRequest = new PublishXmlRequest();
    }
  }
}
