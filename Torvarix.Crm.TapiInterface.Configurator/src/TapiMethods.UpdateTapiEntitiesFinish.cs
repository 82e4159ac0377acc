/*
 * Reconciles the entities that carry telephony scripts and call attributes with the entity
 * metadata ids a caller selected, then returns parameter XML naming the entities touched.
 * UpdateTapiEntitiesFinish compares the selection with two readings of the current entities. It
 * then deletes and adds scripts through TapiCustomControl, removes entity components from the
 * customization solution and trims the In and Out attribute dictionaries. With an empty selection
 * it also removes a component of type 50. GetCustomizationSolution supplies the solution id for
 * one of those readings and creates the solution when the lookup finds none. Progress is gathered
 * in one StringBuilder and written to the event log and the CRM log after each stage.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using Plugin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Torvarix.Crm.TapiInterface.Configurator
{
	public static partial class TapiMethods
	{
		/// <summary>
		/// The steps run in a fixed order: diff, script removal, script addition, solution
		/// component removal, attribute update, then the empty-selection cleanup. An empty
		/// selectedEntities list removes every current entity, because each removal filter lets the
		/// protected ids through only when the count is zero. Failures in the two add-script calls
		/// are caught and logged so that later steps still run. The other service calls are not
		/// wrapped, so their exceptions leave the method before later steps.
		/// </summary>
		public static string UpdateTapiEntitiesFinish(LocalPluginContext context, List<Guid> selectedEntities)
		{
			// Start time for the elapsed-seconds figures appended after each stage.
			var timeStarted = DateTime.Now;
			// Cumulative trace text that is never cleared, so each event log write below repeats
			// every earlier stage.
			var test = new StringBuilder();

			context.Trace("UpdateTapiEntitiesFinish: Start");
			test.AppendLine("UpdateTapiEntitiesFinish: Start");
			test.AppendLine("UpdateTapiEntitiesFinish: selectedEntities.Count: " + selectedEntities.Count);

			// Metadata ids of phonecall and activitypointer, compared against the selection ids in
			// the branch filters below.
			var phoneMetadataId = Tools.GetMetaIdByLogicalName(context, "phonecall");
			var activityPointerMetadataId = Tools.GetMetaIdByLogicalName(context, "activitypointer");

			// Entities read through the customization solution id. GetCustomizationSolution may
			// create that solution as a side effect. This list feeds only removeEntityIdsOld,
			// which drives solution component removal.
			var currentEntitiesOld = Tools.GetCustomizationEntityMetaIds(context, GetCustomizationSolution(context));
			test.AppendLine("UpdateTapiEntitiesFinish: currentEntitiesOld.Count: " + currentEntitiesOld.Count);
			var taioInEntities = new List<string>();
			// Second reading through the out-parameter overload. This list drives script removal,
			// script additions and the attribute dictionary trimming.
			var currentEntities = Tools.GetCustomizationEntityMetaIds(context, out taioInEntities);
			test.AppendLine("UpdateTapiEntitiesFinish: currentEntities.Count: " + currentEntities.Count);

			var removeEntityIdsOld = new List<Guid>();
			var removeEntityIds = new List<Guid>();
			var removeEntityNames = new List<string>();
			var addEntityNames = new List<string>();

			// The two class flags choose which ids are protected from removal and forced into the
			// add list. With both flags set nothing is protected: remove = current minus selected,
			// add = selected minus current.
			if (globalButton && withoutPhonecallAndDirectCall)
			{
				removeEntityIdsOld = currentEntitiesOld.Where(entity => !selectedEntities.Contains(entity)).ToList();
				removeEntityIds = currentEntities.Where(entity => !selectedEntities.Contains(entity)).ToList();
				removeEntityNames = currentEntities.Where(entity => !selectedEntities.Contains(entity)).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();
				addEntityNames = selectedEntities.Where(entity => !currentEntities.Contains(entity)).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();
			}
			else if (globalButton && !withoutPhonecallAndDirectCall)
			{
				// Phonecall is kept unless the selection is empty, and it is always added again
				// when selected. Example: selected {A, phonecall} and current {A, B, phonecall}
				// give remove {B} and add {phonecall}; with an empty selection, remove is {A, B,
				// phonecall}.
				removeEntityIdsOld = currentEntitiesOld.Where(entity => (entity != phoneMetadataId || selectedEntities.Count == 0) && !selectedEntities.Contains(entity)).ToList();
				removeEntityIds = currentEntities.Where(entity => (entity != phoneMetadataId || selectedEntities.Count == 0) && !selectedEntities.Contains(entity)).ToList();
				removeEntityNames = currentEntities.Where(entity => (entity != phoneMetadataId || selectedEntities.Count == 0) && !selectedEntities.Contains(entity)).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();
				addEntityNames = selectedEntities.Where(entity => !currentEntities.Contains(entity) || entity == phoneMetadataId).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();
			}
			else if (!globalButton && withoutPhonecallAndDirectCall)
			{
				// Same rule as the previous branch, with activitypointer as the protected and
				// re-added id instead of phonecall.
				removeEntityIdsOld = currentEntitiesOld.Where(entity => (entity != activityPointerMetadataId || selectedEntities.Count == 0) && !selectedEntities.Contains(entity)).ToList();
				removeEntityIds = currentEntities.Where(entity => (entity != activityPointerMetadataId || selectedEntities.Count == 0) && !selectedEntities.Contains(entity)).ToList();
				removeEntityNames = currentEntities.Where(entity => (entity != activityPointerMetadataId || selectedEntities.Count == 0) && !selectedEntities.Contains(entity)).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();
				addEntityNames = selectedEntities.Where(entity => !currentEntities.Contains(entity) || entity == activityPointerMetadataId).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();
			}
			else
			{
				// Both phonecall and activitypointer are protected and re-added. Because && binds
				// tighter than ||, either id passes the removal filter only when the selection is
				// empty.
				removeEntityIdsOld = currentEntitiesOld.Where(entity => (entity != phoneMetadataId && entity != activityPointerMetadataId || selectedEntities.Count == 0) && !selectedEntities.Contains(entity)).ToList();
				removeEntityIds = currentEntities.Where(entity => (entity != phoneMetadataId && entity != activityPointerMetadataId || selectedEntities.Count == 0) && !selectedEntities.Contains(entity)).ToList();
				removeEntityNames = currentEntities.Where(entity => (entity != phoneMetadataId && entity != activityPointerMetadataId || selectedEntities.Count == 0) && !selectedEntities.Contains(entity)).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();
				addEntityNames = selectedEntities.Where(entity => !currentEntities.Contains(entity) || entity == phoneMetadataId || entity == activityPointerMetadataId).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();
			}

			test.AppendLine("UpdateTapiEntitiesFinish: removeEntityIdsOld.Count: " + removeEntityIdsOld.Count);
			test.AppendLine("UpdateTapiEntitiesFinish: removeEntityIds.Count: " + removeEntityIds.Count);
			test.AppendLine("UpdateTapiEntitiesFinish: removeEntityNames.Count: " + removeEntityNames.Count);
			test.AppendLine("UpdateTapiEntitiesFinish: addEntityNames.Count: " + addEntityNames.Count);

			// Union of removed and added names with duplicates dropped, kept in first-seen order,
			// for the publish list.
			var testEntities = new List<string>();
			foreach (var entity in removeEntityNames)
			{
				test.AppendLine("remove: " + entity);
				if (!testEntities.Contains(entity))
				{
					testEntities.Add(entity);
				}
			}
			foreach (var entity in addEntityNames)
			{
				test.AppendLine("add: " + entity);
				if (!testEntities.Contains(entity))
				{
					testEntities.Add(entity);
				}
			}

			// Parameter XML in the importexportxml/entities shape that publish requests take.
			// Phonecall and activitypointer are appended after the union whatever the selection
			// is.
			var publishParameterXml = new StringBuilder();
			publishParameterXml.Append("<importexportxml>");
			publishParameterXml.Append("<entities>");
			foreach (string enityName in testEntities)
			{
				publishParameterXml.Append("<entity>" + enityName + "</entity>");
			}
			publishParameterXml.Append("<entity>phonecall</entity>");
			publishParameterXml.Append("<entity>activitypointer</entity>");
			publishParameterXml.Append("</entities>");
			publishParameterXml.Append("</importexportxml>");
			test.AppendLine("UpdateTapiEntitiesFinish - publishParameterXml: " + System.Environment.NewLine + publishParameterXml.ToString());

			// Seconds elapsed since timeStarted. Sekunden and Tiefe (depth) are the German labels
			// these logs use.
			test.AppendLine("UpdateTapiEntitiesFinish - Init - Dauer bis hierher: " + (System.DateTime.Now - timeStarted).TotalSeconds.ToString() + " Sekunden.");
			// Writes the accumulated trace, then a CRM log entry holding only the plugin stage,
			// message, primary entity and depth. The same pair of writes follows each later stage.
			ConfigLog.EventlogWrite("UPDATETAPIENTITIESFINISH - INIT", test.ToString(), EventLogEntryType.Information);
			ConfigLog.WriteLogToCrm(context.OrganizationService, "UPDATETAPIENTITIESFINISH - Init" + Environment.NewLine +
																	  "Stage: " + context.PluginExecutionContext.Stage + Environment.NewLine +
																	  "MessageName: " + context.PluginExecutionContext.MessageName + Environment.NewLine +
																	  "PrimaryEntity: " + context.PluginExecutionContext.PrimaryEntityName + Environment.NewLine +
																	  "Tiefe: " + context.PluginExecutionContext.Depth);

			//
			// Scripts to entites
			//

			if (selectedEntities.Count == 0)
			{
				// With an empty selection, DeleteAllTapiScripts gets an empty list, while the next
				// branch passes the names to remove.
				ConfigLog.EventlogWrite("UpdateTapiEntitiesFinish - DeleteAllTapiScripts", EventLogEntryType.Information);
				var dummyList = new List<string>();
				TapiCustomControl.DeleteAllTapiScripts(context, dummyList);
			}
			else if (removeEntityNames.Count > 0)
			{
				ConfigLog.EventlogWrite("UpdateTapiEntitiesFinish - DeleteTapiScripts", EventLogEntryType.Information);
				foreach (var scriptEntity in removeEntityNames)
				{
					ConfigLog.EventlogWrite("UpdateTapiEntitiesFinish - DeleteTapiScripts: " + scriptEntity, EventLogEntryType.Information);
				}
				TapiCustomControl.DeleteAllTapiScripts(context, removeEntityNames);
			}
			else
			{
				// Entities are selected but none need removal, so no script deletion call is made.
				ConfigLog.EventlogWrite("UpdateTapiEntitiesFinish - DeleteNoTapiScripts", EventLogEntryType.Information);
			}
			test.AppendLine("UpdateTapiEntitiesFinish - Remove Scripts - Dauer bis hierher: " + (System.DateTime.Now - timeStarted).TotalSeconds.ToString() + " Sekunden.");
			ConfigLog.EventlogWrite("UPDATETAPIENTITIESFINISH - REMOVE SCRIPTS", test.ToString(), EventLogEntryType.Information);
			ConfigLog.WriteLogToCrm(context.OrganizationService, "UPDATETAPIENTITIESFINISH - Remove Scripts" + Environment.NewLine +
																	  "Stage: " + context.PluginExecutionContext.Stage + Environment.NewLine +
																	  "MessageName: " + context.PluginExecutionContext.MessageName + Environment.NewLine +
																	  "PrimaryEntity: " + context.PluginExecutionContext.PrimaryEntityName + Environment.NewLine +
																	  "Tiefe: " + context.PluginExecutionContext.Depth);

			// Phonecall scripts are added whenever anything is selected, whatever the diff found.
			// An exception is recorded in the trace and both logs, and the method carries on.
			if (selectedEntities.Count > 0)
			{
				try
				{
					TapiCustomControl.AddPhonecallTapiScripts(context);
				}
				catch (Exception ex )
				{
					test.AppendLine("AddPhonecallTapiScripts - Exception: " + ex.Message);
					test.AppendLine("UpdateTapiEntitiesFinish -  AddPhonecallTapiScripts(Exception) - Dauer bis hierher: " + (System.DateTime.Now - timeStarted).TotalSeconds.ToString() + " Sekunden.");
					ConfigLog.EventlogWrite("UPDATETAPIENTITIESFINISH - ADD PHONECALL SCRIPTS ERROR", test.ToString(), EventLogEntryType.Information);
					ConfigLog.WriteLogToCrm(context.OrganizationService, "UPDATETAPIENTITIESFINISH - AddPhonecallTapiScripts - Error" + Environment.NewLine +
																	  "Stage: " + context.PluginExecutionContext.Stage + Environment.NewLine +
																	  "MessageName: " + context.PluginExecutionContext.MessageName + Environment.NewLine +
																	  "PrimaryEntity: " + context.PluginExecutionContext.PrimaryEntityName + Environment.NewLine +
																	  "Tiefe: " + context.PluginExecutionContext.Depth);
				}

				test.AppendLine("UpdateTapiEntitiesFinish - AddPhonecallTapiScripts - Dauer bis hierher: " + (System.DateTime.Now - timeStarted).TotalSeconds.ToString() + " Sekunden.");
			}

			// Adds scripts for new entities, and in the non-default branches for the re-added
			// protected ids too. Failures are logged and skipped, as in the phonecall step.
			if (addEntityNames.Count > 0)
			{
				try
				{
					TapiCustomControl.AddTapiScripts(context, addEntityNames);
				}
				catch (Exception ex)
				{
					test.AppendLine("AddTapiScripts - Exception: " + ex.Message);
					test.AppendLine("UpdateTapiEntitiesFinish - Add Scripts(Exception) -  Dauer bis hierher: " + (System.DateTime.Now - timeStarted).TotalSeconds.ToString() + " Sekunden.");
					ConfigLog.EventlogWrite("UPDATETAPIENTITIESFINISH - ADD TAPI SCRIPTS ERROR", test.ToString(), EventLogEntryType.Information);
					ConfigLog.WriteLogToCrm(context.OrganizationService, "UPDATETAPIENTITIESFINISH - AddTapiScripts - Error" + Environment.NewLine +
																	  "Stage: " + context.PluginExecutionContext.Stage + Environment.NewLine +
																	  "MessageName: " + context.PluginExecutionContext.MessageName + Environment.NewLine +
																	  "PrimaryEntity: " + context.PluginExecutionContext.PrimaryEntityName + Environment.NewLine +
																	  "Tiefe: " + context.PluginExecutionContext.Depth);
				}

				test.AppendLine("UpdateTapiEntitiesFinish - AddTapiScripts - Dauer bis hierher: " + (System.DateTime.Now - timeStarted).TotalSeconds.ToString() + " Sekunden.");
			}

			test.AppendLine("UpdateTapiEntitiesFinish - Add Scripts - Dauer bis hierher: " + (System.DateTime.Now - timeStarted).TotalSeconds.ToString() + " Sekunden.");
			ConfigLog.EventlogWrite("UPDATETAPIENTITIESFINISH - ADD SCRIPTS", test.ToString(), EventLogEntryType.Information);
			ConfigLog.WriteLogToCrm(context.OrganizationService, "UPDATETAPIENTITIESFINISH - Add Scripts" + Environment.NewLine +
									  "Stage: " + context.PluginExecutionContext.Stage + Environment.NewLine +
									  "MessageName: " + context.PluginExecutionContext.MessageName + Environment.NewLine +
									  "PrimaryEntity: " + context.PluginExecutionContext.PrimaryEntityName + Environment.NewLine +
									  "Tiefe: " + context.PluginExecutionContext.Depth);

			//
			// attributes for calling
			//
			var removeEntitiesInTAPIInAttributes = false;
			// Each flag records whether its dictionary lost an entry, so UpdateTapiAttributes runs
			// only for a dictionary that changed.
			var removeEntitiesInTAPIOutAttributes = false;

			// Dictionaries keyed by entity logical name, read once for the In direction and once
			// for Out.
			var tapiInEntityDictionary = GetTapiAttributeList(context, "In");
			var tapiOutEntityDictionary = GetTapiAttributeList(context, "Out");

			// Remove Entities from Solution
			ConfigLog.EventlogWrite("UpdateTapiEntitiesFinish: removeEntityIdsOld.Count: " + removeEntityIdsOld.Count, EventLogEntryType.Information);
			// Components are removed through the system service, and only when IsEntityInSolution
			// confirms that the id belongs to SolutionUniqueName.
			foreach (var entityId in removeEntityIdsOld)
			{
				if (Tools.IsEntityInSolution(context, entityId, SolutionUniqueName))
				{
					ConfigLog.EventlogWrite("UpdateTapiEntitiesFinish - RemoveSolutionComponent: " + entityId, EventLogEntryType.Information);
					var removeSolutionComponentRequest = new RemoveSolutionComponentRequest
					{
						ComponentId = entityId,
						ComponentType = (int)componenttype.Entity,
						SolutionUniqueName = SolutionUniqueName
					};
					context.OrganizationServiceSystem.Execute(removeSolutionComponentRequest);

					context.Trace("UpdateTapiEntitiesFinish - Remove Entity: " + entityId);
				}
			}

			ConfigLog.EventlogWrite("UpdateTapiEntitiesFinish: removeEntityIds.Count: " + removeEntityIds.Count, EventLogEntryType.Information);
			// Each id is turned into its logical name to find and drop its In and Out entries. A
			// name missing from a dictionary leaves that dictionary and its flag unchanged.
			foreach (var entityId in removeEntityIds)
			{
				// TapiControl In Attributes
				var entityName = Tools.GetLogicalNameByMetaId(context, entityId);
				ConfigLog.EventlogWrite("UpdateTapiEntitiesFinish: removeEntity: " + entityName, EventLogEntryType.Information);
				if (tapiInEntityDictionary.ContainsKey(entityName))
				{
					tapiInEntityDictionary.Remove(entityName);

					removeEntitiesInTAPIInAttributes = true;
				}

				// TapiControl Out Attributes
				if (tapiOutEntityDictionary.ContainsKey(entityName))
				{
					tapiOutEntityDictionary.Remove(entityName);
					
					removeEntitiesInTAPIOutAttributes = true;
				}

			}

			// Writes back the trimmed In dictionary; this is skipped when no entry was removed.
			if (removeEntitiesInTAPIInAttributes)
			{
				UpdateTapiAttributes(context, tapiInEntityDictionary, "In");
			}

			if (removeEntitiesInTAPIOutAttributes)
			{
				ConfigLog.EventlogWrite("UpdateTapiEntitiesFinish: updateOutCallAttributes", EventLogEntryType.Information);
				UpdateTapiAttributes(context, tapiOutEntityDictionary, "Out");
			}

			test.AppendLine("UpdateTapiEntitiesFinish - Update Attributes - Dauer bis hierher: " + (System.DateTime.Now - timeStarted).TotalSeconds.ToString() + " Sekunden.");
			ConfigLog.EventlogWrite("UPDATETAPIENTITIESFINISH - UPDATE ATTRIBUTES", test.ToString(), EventLogEntryType.Information);
			ConfigLog.WriteLogToCrm(context.OrganizationService, "UPDATETAPIENTITIESFINISH - Update Attributes" + Environment.NewLine +
									  "Stage: " + context.PluginExecutionContext.Stage + Environment.NewLine +
									  "MessageName: " + context.PluginExecutionContext.MessageName + Environment.NewLine +
									  "PrimaryEntity: " + context.PluginExecutionContext.PrimaryEntityName + Environment.NewLine +
									  "Tiefe: " + context.PluginExecutionContext.Depth);

			// MetaId hack:
			if (selectedEntities.Count == 0)
			{
				// Runs only for an empty selection. It fetches the objectid of type-50 components
				// linked to the solution with this unique name.
				var queryFind = new FetchExpression(@"<fetch mapping='logical' version='1.0' ><entity name='solutioncomponent'><filter ><condition value='50' attribute='componenttype' operator='eq' /></filter><attribute name='objectid' /><link-entity to='solutionid' name='solution'><filter ><condition value='donau_tapicustomizations' attribute='uniquename' operator='eq' /></filter></link-entity></entity></fetch>");
				var query = context.OrganizationServiceSystem.RetrieveMultiple(queryFind);
				if (query.Entities.Any())
				{
					ConfigLog.EventlogWrite("UpdateTapiEntitiesFinish - RemoveSolutionComponent: ComponentType = 50", EventLogEntryType.Information);
					// Only the first returned objectid is removed, even when the fetch returns
					// several rows.
					var removeSolutionComponentRequest = new RemoveSolutionComponentRequest
					{
						ComponentId = query.Entities.Select(item => (Guid)item["objectid"]).FirstOrDefault(),
						ComponentType = 50,
						SolutionUniqueName = SolutionUniqueName
					};
					context.OrganizationServiceSystem.Execute(removeSolutionComponentRequest);
				}
			}

			context.Trace("UpdateTapiEntitiesFinish: Ende");
			ConfigLog.EventlogWrite("UpdateTapiEntitiesFinish: Ende", EventLogEntryType.Information);

			// The XML was built before any change was made, so later steps and their caught
			// failures do not alter what is returned.
			return publishParameterXml.ToString();
		}

		/// <summary>
		/// Returns the id of the solution whose uniquename matches the fetch literal, or creates a
		/// solution and returns the new id.
		/// </summary>
		public static Guid GetCustomizationSolution(LocalPluginContext context)
		{
			var hackAdress = @"<fetch mapping='logical' version='1.0' ><entity name='solution'><attribute name='solutionid' /><filter ><condition value='donau_tapicustomizations' attribute='uniquename' operator='eq' /></filter></entity></fetch>";

			var queryFind = new FetchExpression(hackAdress);
			var query = context.OrganizationServiceSystem.RetrieveMultiple(queryFind);

			// When rows are returned, the first row's solutionid is used.
			if (query.Entities.Count > 0)
			{
				// update
				return (Guid)query.Entities[0].Attributes["solutionid"];
			}
			else
			{
				// create
				var entity = new Entity("solution");
				// A new solution gets the publisher from GetPublisher plus the class's unique
				// name, friendly name and version values. Create returns its id.
				entity["publisherid"] = new EntityReference("publisher", GetPublisher(context));
				entity["uniquename"] = SolutionUniqueName;
				entity["friendlyname"] = SolutionFriendlyName;
				entity["version"] = CustomizationVersion;

				return context.OrganizationServiceSystem.Create(entity);
			}

		}

	}
}
