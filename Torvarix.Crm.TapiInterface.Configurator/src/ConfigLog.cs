/*
 * Buffers configuration trace messages in one static StringBuilder and later saves them to CRM as
 * a donau_eventlog record, with optional annotation attachments. Callers add entries through the
 * EventlogWrite overloads, which can also set the shared PlugInMethod and Appendix fields.
 * WriteLogToCrm then looks up a WriteConfigLog configuration record. Only if that record's bit
 * parses as true does it create the event log, attach an oversized trace, the Appendix text and
 * any zip stream. It clears the buffer either way, so entries keep piling up across calls until a
 * WriteLogToCrm call finishes without throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.TapiInterface.Configurator
{
    class ConfigLog
    {
        #region - Attribute
        /// <summary>
        /// Static, so entries from every caller land in one buffer; only WriteLogToCrm empties it,
        /// and only on its non-throwing path.
        /// </summary>
        private static readonly StringBuilder TraceLog = new StringBuilder();
        /// <summary>
        /// Set by the EventlogWrite overloads that take a method name; WriteLogToCrm adds it to the
        /// event log name, resets it after use, and compares it with "CLEANUP" to decide whether to
        /// create a missing switch record.
        /// </summary>
        public static string PlugInMethod = string.Empty;
        /// <summary>
        /// Written as a CRM_TAPI_Configuration.xml annotation whenever it is non-empty at the
        /// moment WriteLogToCrm creates a record.
        /// </summary>
        public static string Appendix = string.Empty;

        #endregion - Attribute

        #region - EventlogWriter
        /// <summary>
        /// With a timestamp, the entry gets a header line holding the date and the entry type name,
        /// then the message; without one, the type is dropped entirely. Each entry ends with a
        /// blank line, because AppendLine adds a newline after Environment.NewLine.
        /// </summary>
        private static void Trace(string msg, bool withDateTime, EventLogEntryType type)
        {
            if (withDateTime)
            {
                TraceLog.AppendLine(DateTime.Now.ToString("d MMM yyyy - HH:mm:ss.ffffff tt") + " - LogType: " + type + "\n" + msg + Environment.NewLine);
            }
            else
            {
                TraceLog.AppendLine(msg + Environment.NewLine);
            }
        }

        public static void EventlogWrite(string msg, EventLogEntryType entryType)
        {
            Trace(msg, true, entryType);
        }

        public static void EventlogWrite(string msg, bool withDateTime, EventLogEntryType entryType)
        {
            Trace(msg, withDateTime, entryType);
        }

        /// <summary>
        /// Overloads that take a method name overwrite PlugInMethod, so the last name set before
        /// WriteLogToCrm titles the whole buffered log, not only this entry.
        /// </summary>
        public static void EventlogWrite(string method, string msg, EventLogEntryType entryType)
        {
            PlugInMethod = method;
            Trace(msg, true, entryType);
        }

        /// <summary>
        /// Appendix is overwritten in the same way, so only the latest appended text is attached.
        /// </summary>
        public static void EventlogWrite(string method, string msg, string append, EventLogEntryType entryType)
        {
            PlugInMethod = method;
            Appendix = append;
            Trace(msg, true, entryType);
        }
                   
        /// <summary>
        /// Schreibt die aufgezeichneten Meldungen in den CRM TAPI Event-Log.
        /// </summary>
        public static void WriteLogToCrm(IOrganizationService service, string message, string stackTrace = "", MemoryStream zipAnnotation = null, EventLogEntryType entryType = EventLogEntryType.Information)
        {
            try
            {
                // With nothing buffered it returns before any query, so the switch lookup and the
                // CLEANUP record creation are skipped and the passed message is not recorded.
                if (string.IsNullOrEmpty(TraceLog.ToString()))
                {
                    return;
                }

                // prüfen, ob die Traceausgabe aktiv ist
                bool active = false;
                // Finds the WriteConfigLog switch record by name and application option; tracing
                // stays off unless such a record exists and its bit parses as true.
                QueryBase qs1 = new FetchExpression("<fetch mapping='logical' version='1.0'><entity name='donau_configuration'><attribute name='donau_value_bit' /><attribute name='donau_name' /><attribute name='donau_configurationid' /><filter type='and'><condition attribute='donau_application_opt' operator='eq' value='946410002' /><condition attribute='donau_name' operator='eq' value='WriteConfigLog' /></filter></entity></fetch>");
                EntityCollection ec1 = service.RetrieveMultiple(qs1);

                if (ec1.Entities.Count > 0)
                {
                    Entity e1 = ec1.Entities[0];
                    
                    if (e1.Contains("donau_value_bit"))
                    {
                        // The bit is read through ToString, so a boolean yields "True" or "False",
                        // which bool.TryParse accepts; on any parse failure active becomes false.
                        bool.TryParse(e1.Attributes["donau_value_bit"].ToString(), out active);
                    }
                }
                else if (ec1.Entities.Count == 0 && PlugInMethod == "CLEANUP")
                {
                    // hier wird der Config-Log Datensatz angelegt
                    CreateTapiConfigLogDataset(service, 946410002, "WriteConfigLog");
                }

                // Everything in this block runs only when the switch is on.
                if (active)
                {
                    Entity eventlog = new Entity("donau_eventlog");
                    eventlog.Attributes["donau_errorcode_int"] = 10;
                    eventlog.Attributes["donau_source_opt"] = new OptionSetValue(946410002);
                    if (entryType == EventLogEntryType.Error)
                    {
                        eventlog.Attributes["donau_stacktrace_str"] = stackTrace;
                    }
                    // The message joins the buffer before the size check, so it counts toward the
                    // limit and ends up inline or in the attachment with the rest.
                    TraceLog.AppendLine(message);
                    // Traces under 500000 characters are stored inline; larger ones are replaced
                    // by a pointer text and saved as a text annotation once the record exists.
                    if (TraceLog.Length < 500000)
                        eventlog.Attributes["donau_trace_str"] = TraceLog.ToString();
                    else
                        eventlog.Attributes["donau_trace_str"] = "EventLog  - CRM TAPI Schnittstelle befindet sich im Anhang.";

                    if (string.IsNullOrEmpty(PlugInMethod))
                    {
                        eventlog.Attributes["donau_name"] = "EventLog - CRM TAPI Schnittstelle - Konfiguration";
                        eventlog.Attributes["donau_message_str"] = "EventLog - CRM TAPI Schnittstelle - Konfiguration";
                    }
                    else
                    {
                        eventlog.Attributes["donau_name"] = "EventLog - CRM TAPI Schnittstelle - Konfiguration: " + PlugInMethod;
                        eventlog.Attributes["donau_message_str"] = "EventLog - CRM TAPI Schnittstelle - Konfiguration: " + PlugInMethod;
                        PlugInMethod = string.Empty;
                    }
                    // Entry types other than these three leave donau_entrytype unset.
                    switch (entryType)
                    {
                        case EventLogEntryType.Information:
                            eventlog.Attributes["donau_entrytype"] = new OptionSetValue(946410002);
                            break;
                        case EventLogEntryType.Warning:
                            eventlog.Attributes["donau_entrytype"] = new OptionSetValue(946410001);
                            break;
                        case EventLogEntryType.Error:
                            eventlog.Attributes["donau_entrytype"] = new OptionSetValue(946410000);
                            break;
                    }
                    // The record must exist first, because every annotation below links to it
                    // through objectid.
                    Guid eventId = service.Create(eventlog);
                    if (TraceLog.Length > 500000)
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        using (var writer = new StreamWriter(memoryStream))
                        {
                            writer.Write(TraceLog.ToString());
                            // Closing flushes the writer's buffered text into the stream;
                            // MemoryStream.ToArray still returns the bytes after the stream is
                            // closed.
                            writer.Close();
                            Entity annotation = new Entity("annotation");
                            annotation["documentbody"] = Convert.ToBase64String(memoryStream.ToArray());
                            // The short date follows the current culture's format.
                            annotation["filename"] = "CRM_TAPI_Schnittstelle_Log_" + DateTime.Now.ToShortDateString() + ".txt";
                            annotation["isdocument"] = true;
                            annotation["objectid"] = new EntityReference("donau_eventlog", eventId);
                            annotation["objecttypecode"] = "donau_eventlog";
                            annotation["subject"] = "CRM TAPI Schnittstelle";
                            service.Create(annotation);
                        }
                    }
                    if (!string.IsNullOrEmpty(Appendix))
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        using (var writer = new StreamWriter(memoryStream))
                        {
                            writer.Write(Appendix);
                            writer.Close();
                            Entity annotation = new Entity("annotation");
                            annotation["documentbody"] = Convert.ToBase64String(memoryStream.ToArray());
                            annotation["filename"] = "CRM_TAPI_Configuration.xml";
                            annotation["isdocument"] = true;
                            annotation["objectid"] = new EntityReference("donau_eventlog", eventId);
                            annotation["objecttypecode"] = "donau_eventlog";
                            annotation["subject"] = "CRM TAPI Schnittstelle";
                            service.Create(annotation);
                        }
                    }
                    if (zipAnnotation != null)
                    {
                        Entity annotation = new Entity("annotation");
                        // ToArray copies the whole stream regardless of its Position; the stream
                        // is not disposed here, so the caller keeps ownership.
                        annotation["documentbody"] = Convert.ToBase64String(zipAnnotation.ToArray());
                        annotation["filename"] = "donau_tapicustomizations.zip";
                        annotation["isdocument"] = true;
                        annotation["objectid"] = new EntityReference("donau_eventlog", eventId);
                        annotation["objecttypecode"] = "donau_eventlog";
                        annotation["subject"] = "CRM TAPI Config Import";
                        service.Create(annotation);
                    }
                }
                // Reached whether or not tracing is active, so with the switch off the buffered
                // entries are simply discarded.
                TraceLog.Clear();
            }
            catch (Exception e)
            {
                // Any failure, including one from a service call, is rethrown as a plugin
                // exception with code 10 that carries only the message; the buffer is not cleared
                // in that case.
                throw  new InvalidPluginExecutionException(OperationStatus.Failed, 10, e.Message);
            }
        }

        /// <summary>
        /// Creates the switch record with its bit false, so tracing stays off until someone sets
        /// it. WriteLogToCrm calls this only when the record is missing and PlugInMethod is
        /// CLEANUP.
        /// </summary>
        public static void CreateTapiConfigLogDataset(IOrganizationService service, int application_opt, string name)
        {
            try
            {
                Entity configuration = new Entity("donau_configuration");
                configuration["donau_name"] = name;
                configuration["donau_application_opt"] = new OptionSetValue(application_opt);
                configuration["donau_datatype_opt"] = new OptionSetValue(946410004);
                configuration["donau_value_bit"] = false;
                service.Create(configuration);
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(OperationStatus.Failed, 10, e.Message);
            }
        }
        #endregion - EventlogWriter
    }
}
