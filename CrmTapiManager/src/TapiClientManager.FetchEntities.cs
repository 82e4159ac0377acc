/*
 * Builds or updates an in-memory table that maps converted phone numbers to the CRM records
 * holding them, and returns a readable report of the run. The first part reads each configured
 * entity's attribute metadata once. It keeps only those configured fields that exist as String
 * attributes, notes whether a statecode attribute exists, and caches the primary id attribute per
 * object type code in _sortedListFetchInfos. The second part pages FetchXML queries for each
 * entity. A full load (modifiedon false) fills a fresh table that replaces
 * _sortedListInternTelephonNumbers at the end. An incremental run edits the live table in place,
 * pausing while AnzahlFuzzySearch is nonzero. dateTimeLastSuccessModified is the start point for
 * incremental queries and only advances after a run without failures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace CrmTapiManager
{
    /// <summary>
    /// Die Klasse realisiert die Funktionalitäten des TAPI-Managers, welche über die TAPI-Javascript-Methoden aufgerufen werden können.
    /// </summary>
    public partial class TapiClientManager
    {
        /// <summary>
        /// Fügt der internen Telefonnummertabelle alle Aktiven Telefonnummern hinzu
        /// </summary>
        /// <param name="error">Rückgabe, ob ein Fehler aufgetreten ist</param>
        /// <param name="modifiedon">für das Aktualisieren der internen Tabelle</param>
        /// <param name="mode">bei dem Wert "trace" wird die Ausführlich protokolliert</param>
        public string FetchEntities(out bool error, bool modifiedon, string mode, int lcid)
        {
            // The three environment values are only used for the start log and to set
            // systemAccount, which decides below whether the last-success time is converted to UTC
            // before it goes into the modifiedon condition.
            string username = Environment.UserName;
            string userDomainName = Environment.UserDomainName;
            string machineName = Environment.MachineName;
            bool systemAccount;
            // StartsWith is case-sensitive here. For example, user name "HOST1$" on machine
            // "HOST1" gives true, while "operator" on the same machine gives false.
            if (username.StartsWith(machineName))
            { 
                systemAccount = true;
            }
            else
            {
                systemAccount = false;
            }
            // The log shows the LCID member, not the lcid argument. The report language further
            // down is also chosen by LCID.
            WriteLog(EventLogEntryType.Information, "FetchEntities"
                + Environment.NewLine
                + "Account: " + username
                + Environment.NewLine
                + "UserDomainName: " + userDomainName
                + Environment.NewLine
                + "MachineName: " + machineName
                + Environment.NewLine
                + "SystemAccount: " + systemAccount.ToString()
                + Environment.NewLine
                + "LCID: " + LCID.ToString()
                + Environment.NewLine
                + "Update: " + modifiedon.ToString());
            // error starts false and is only set by failures found after this point. The early
            // return below for a failed configuration leaves it false, so callers can tell that
            // case only from the returned text.
            error = false;
            // configChanged is received but not read in this method; verbindungsfehler picks the
            // log level and the follow-up action below.
            bool verbindungsfehler, configChanged;
            // No metadata or record query runs unless FetchConfiguration reports success. When the
            // failure is not flagged as a connection error, FetchConfigurationAct is invoked
            // before returning. In both cases the tables and dateTimeLastSuccessModified stay as
            // they were.
            if (!FetchConfiguration(true, out verbindungsfehler, out configChanged))
            {
                if (verbindungsfehler)
                {
                    WriteLog(EventLogEntryType.Warning, "FetchEntities - FetchConfiguration - fehlgeschlagen");
                }
                else
                {
                    WriteLog(System.Diagnostics.EventLogEntryType.Information, "FetchEntities - FetchConfiguration - OK");
                    FetchConfigurationAct();
                }
                return "FetchConfiguration fehlgeschlagen";
            }
            // Waits 100 ms before any metadata request is sent.
            System.Threading.Thread.Sleep(100);
            // Used only on a full load. Records are collected here and swapped in as a whole at
            // the end, so the live table stays intact while the load runs. Incremental runs ignore
            // it and edit _sortedListInternTelephonNumbers directly.
            var sortedListInternTelephonNumbers_new = new SortedList<string, List<TelephonNumberItems>>();
            // Accumulates the text returned to the caller: durations in trace mode, per-entity
            // counts and, at the end, table size and entry count.
            var stringBuilder = new StringBuilder();
            // Checked before any CRM call. With no service the method returns at once with error
            // set, and nothing is changed.
            if (organizationService == null)
            {
                WriteLog(EventLogEntryType.Error, "FetchEntities - Es wurde kein CrmService geladen");
                error = true;
                return "Es wurde kein CrmService geladen";
            }
            // modId is declared outside all loops. Each record's id overwrites it, and when a
            // record lacks the id attribute the previous record's id (or Guid.Empty for the first
            // record) stays in place.
            Guid modId;
            modId = new Guid();
            // Passing true forces a collection first, so the baseline excludes garbage. The
            // difference computed at the end is therefore the net heap growth of the whole run.
            long startMemory = GC.GetTotalMemory(true);
            // This is a second reference to the same dictionary, not a copy. The field-validation
            // loop below reads _incallphonefields directly, which is the same object.
            Dictionary<string, List<string>> incallPhonefields_for_method = _incallphonefields;
            // Collects per-run results keyed by entity name: type code, validated phone fields and
            // the statecode flag. Being a SortedList, it makes the query phase visit entities in
            // key order.
            var idic_IncallPhonefields_for_this_method = new SortedList<string, IncallPhonefields>();
            // Lists every accepted entity/field pair. It is written to the log after both phases,
            // even when a phase ended early.
            StringBuilder incallPhoneFields_List_forTrace = new StringBuilder();
            try
            {
                try
                {
                    // Any exception that escapes the per-entity handlers, including
                    // InvalidOperationException, lands in the catches after this loop. That ends
                    // metadata collection for the remaining entities, but the query phase still
                    // runs with whatever entries were gathered.
                    foreach (string entityname in incallPhonefields_for_method.Keys)
                    {
                        var incalPhonefieldList_from_Method = new List<string>();
                        // Becomes true only if a statecode attribute is seen while scanning for a
                        // configured field. An entity with no configured fields therefore keeps
                        // false and gets no active-only filter.
                        bool statecode_is_element_of_Enitity = false;
                        // Stays 0 until metadata is read. Entities that fail before that point are
                        // skipped, so 0 never reaches the result map.
                        int typeCode = 0;
                        AttributeMetadata[] metadata = null;
                        try
                        {
                            RetrieveEntityResponse metadataResponse = null;
                            try
                            {
                                DateTime RetrieveEntityRequestBegin = DateTime.Now;

                                // Only attribute metadata is requested. With RetrieveAsIfPublished
                                // false the published definition is read, so unpublished field
                                // changes are not seen.
                                var metadataRequest = new RetrieveEntityRequest
                                {
                                    // pleaaase be sure to request metadata as expected by default
                                    EntityFilters = EntityFilters.Attributes,
                                    RetrieveAsIfPublished = false,
                                    LogicalName = entityname
                                };
                                try
                                {
                                    if(metadataRequest != null)
                                    { 
                                        WriteLog(EventLogEntryType.Information, "FetchEntities - RetrieveEntityRequest auf " + entityname, 4, 4100);
                                        // Execute throws for service faults. The handlers below
                                        // decide per exception type whether to skip the entity,
                                        // continue, or abort the whole method.
                                        metadataResponse = (RetrieveEntityResponse)organizationService.Execute(metadataRequest);
                                        WriteLog(EventLogEntryType.Information, "FetchEntities - RetrieveEntityRequest - Execute auf Entität " + entityname + " ausgeführt", 4, 4100);
                                    }
                                }
                                catch (WebException webexp)
                                {
                                    // Only logged here. metadataResponse stays null, so the null
                                    // check below sets error and moves on to the next entity.
                                    WriteLog(EventLogEntryType.Error, "FetchEntities - RetrieveEntityRequest - Execute - WebException"
                                        + Environment.NewLine
                                        + webexp.Message
                                        + Environment.NewLine
                                        + "Status: " + webexp.Status.ToString());
                                }
                                catch (MessageSecurityException ex)
                                {
                                    // Unlike every other handler in this phase, this one returns
                                    // "" from the whole method. Remaining entities, the query
                                    // phase, the table swap and InitPhoneNumberTableFinishedAct
                                    // are all skipped, and error keeps whatever value it already
                                    // had.
                                    if (ex.InnerException != null)
                                    {
                                        String msg = "FetchEntities - RetrieveEntityRequest - Execute - MessageSecurityException"
                                        + Environment.NewLine
                                        + ex.Message
                                        + Environment.NewLine
                                        + "InnerException: " + ex.InnerException.Message
                                        + Environment.NewLine
                                        + "InnerExceptionType: " + ex.InnerException.GetType().Name;
                                        // The comparison uses the exact type name, so only the
                                        // non-generic FaultException matches. A FaultException<T>
                                        // reports a name with a backtick suffix and its Reason is
                                        // not read.
                                        String innerexception_name = ex.InnerException.GetType().Name;
                                        if (innerexception_name == "FaultException")
                                        {
                                            try
                                            {
                                                // Reading the fault reason is wrapped separately so
                                                // that a failure here only adds an information entry
                                                // and the security error below is still logged.
                                                msg = msg + " - FaultException - Reason: " + ((FaultException)ex.InnerException).Reason?.ToString();
                                            }
                                            catch (Exception exp)
                                            {
                                                WriteLog(EventLogEntryType.Information, "FetchEntities - Reason von FaultException abrufen - Exception: " + exp.Message, 6);
                                            }
                                        }
                                        WriteLog(EventLogEntryType.Error, msg);
                                    }
                                    else
                                    {
                                        WriteLog(EventLogEntryType.Error, "FetchEntities - RetrieveEntityRequest - Execute - MessageSecurityException"
                                            + Environment.NewLine
                                            + ex.Message);
                                    }
                                    return "";
                                }
                                catch (FaultException ex)
                                {
                                    if (ex.InnerException != null)
                                    {
                                        // The inner exception's stack trace and the requested
                                        // logical name and filters are included so that the
                                        // failing entity can be identified from the log alone.
                                        String msg = "FetchEntities - RetrieveEntityRequest - Execute - FaultException" + Environment.NewLine + "" + ex.Message + Environment.NewLine + "InnerException: " + ex.InnerException.Message + Environment.NewLine + "InnerExceptionType: " + ex.InnerException.GetType().Name + Environment.NewLine + "StackTrace: " + ex.InnerException.StackTrace;
                                        if (metadataRequest != null)
                                        {
                                            msg = msg + Environment.NewLine + "LogicalName: " + metadataRequest.LogicalName + Environment.NewLine + "EntityFilters: " + metadataRequest.EntityFilters.ToString();
                                        }
                                        WriteLog(EventLogEntryType.Error, msg);
                                    }
                                    else
                                    {
                                        WriteLog(EventLogEntryType.Error, "FetchEntities - RetrieveEntityRequest - Execute - FaultException"
                                            + Environment.NewLine + ex.Message);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    // Any other failure of Execute is logged with its type. The
                                    // response stays null, which leads to the error-and-skip path
                                    // below.
                                    WriteLog(EventLogEntryType.Error, "FetchEntities - RetrieveEntityRequest - Execute"
                                        + Environment.NewLine + exp.Message
                                        + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                                    if (exp.InnerException != null)
                                    {
                                        WriteLog(EventLogEntryType.Error, "FetchEntities - RetrieveEntityRequest - Execute" +
                                            Environment.NewLine +
                                            "InnerException: " + exp.InnerException.Message + 
                                            " - Type: " + exp.InnerException.GetType().Name);
                                    }
                                }
                                // Doing something with the metadata...
                                if (metadataResponse != null)
                                {
                                    // These names come from the server metadata, not from
                                    // configuration. The primary id attribute later becomes a
                                    // FetchXML column and the source of each record's id.
                                    string primaryNameAttribute = metadataResponse.EntityMetadata.PrimaryNameAttribute;
                                    string primaryIdAttribute = metadataResponse.EntityMetadata.PrimaryIdAttribute;
                                    // ObjectTypeCode is nullable in the SDK metadata. If it is
                                    // null, the cast throws, and the generic catch of this block
                                    // sets error and skips the entity.
                                    typeCode = (int)metadataResponse.EntityMetadata.ObjectTypeCode;
                                    WriteLog(EventLogEntryType.Information, "FetchEntities - Entity: " 
                                            + entityname 
                                            + " - PrimaryAttribute: " + primaryNameAttribute
                                            + " - primaryIdAttribute: " + primaryIdAttribute
                                            + " - Typecode: " + typeCode.ToString(), 4, 4100);
                                    try
                                    {
                                        // The first registration per type code wins and is never
                                        // replaced in this method. The query phase looks the type
                                        // code up here to add the primary id column and to read
                                        // record ids.
                                        if ((_sortedListFetchInfos != null) && (!_sortedListFetchInfos.ContainsKey(typeCode)))
                                        {
                                            var fetchInfo = new IncallFetchInfos();
                                            fetchInfo.EntityName = entityname;
                                            fetchInfo.PrimaryIdAttribute = primaryIdAttribute;
                                            fetchInfo.PrimaryNameAttribute = primaryNameAttribute;
                                            _sortedListFetchInfos.Add(typeCode, fetchInfo);
                                        }
                                    }
                                    catch (Exception exp)
                                    {
                                        WriteLog(EventLogEntryType.Error, "FetchEntities - metataden speichern"
                                            + Environment.NewLine + exp.Message
                                            + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                                    }
                                    // Kept for the field check below, which runs after the timing
                                    // log.
                                    metadata = metadataResponse.EntityMetadata.Attributes;
                                }
                                else
                                {
                                    // A missing response always marks the run as failed, which
                                    // keeps dateTimeLastSuccessModified from advancing. The entity
                                    // gets no entry in the result map and so no query.
                                    error = true;
                                    continue;
                                }
                                DateTime RetrieveEntityRequestEnd = DateTime.Now;
                                // Measured from just before the request to after the metadata has
                                // been stored. The duration goes to the report only in "trace"
                                // mode, but it is always logged.
                                TimeSpan RetrieveEntityRequestDuration = RetrieveEntityRequestEnd.Subtract(RetrieveEntityRequestBegin);
                                if (mode == "trace")
                                {
                                    stringBuilder.AppendLine("Alle Felder der Entität " + entityname + " auslesen" 
                                        + Environment.NewLine 
                                        + "Dauer: " + RetrieveEntityRequestDuration.TotalSeconds.ToString() + " Sekunden"
                                        + Environment.NewLine);
                                }
                                WriteLog(EventLogEntryType.Information, "FetchEntities - RetrieveEntityRequest - Dauer: " + RetrieveEntityRequestDuration.TotalSeconds.ToString() + " Sekunden - Entität: " + entityname, 5);
                            }
                            catch (SoapException soapex)
                            {
                                // SoapException and WebException at this level skip the entity
                                // without setting error. They do not on their own stop the success
                                // time from advancing; the generic handler below does.
                                WriteLog(EventLogEntryType.Error, "FetchEntities - RetrieveEntityRequest - SoapException" +
                                    Environment.NewLine + "Telefonfelder der Entity: " + entityname + " sollen gelesen werden" +
                                    Environment.NewLine + "ErrorMessage: " + soapex.Message +
                                    Environment.NewLine + "Detail:" + soapex.Detail.InnerXml);
                                continue;
                            }
                            catch (WebException webex)
                            {
                                WriteLog(EventLogEntryType.Error, "FetchEntities - RetrieveEntityRequest - WebException"
                                    + Environment.NewLine + webex.Message
                                    + Environment.NewLine + "Status: " + webex.Status.ToString());
                                continue;
                            }
                            catch (Exception exp)
                            {
                                WriteLog(EventLogEntryType.Error, "FetchEntities - RetrieveEntityRequest"
                                    + Environment.NewLine + exp.Message
                                    + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                                error = true;
                                continue;
                            }
                            WriteLog(EventLogEntryType.Information, "FetchEntities - Metadaten auslesen beendet", 5);
                            try
                            {
                                if (metadata != null)
                                {
                                    // Each configured field name is checked against the server's
                                    // attribute list. Only names that match an attribute of type
                                    // String are queried later; all others are logged and dropped.
                                    foreach (string phonefield in _incallphonefields[entityname])
                                    {
                                        try
                                        {
                                            bool phonefieldListItemFound = false;
                                            // The scan does not stop at a match. It always runs
                                            // over all attributes, so statecode is detected
                                            // wherever it sits, at the cost of fields × attributes
                                            // comparisons.
                                            foreach (Microsoft.Xrm.Sdk.Metadata.AttributeMetadata metadataAttribute in metadata)
                                            {
                                                try
                                                {
                                                    if (metadataAttribute.LogicalName == phonefield)
                                                    {
                                                        // AttributeType is nullable. For an attribute
                                                        // without a type, .Value throws, the catch just
                                                        // below logs it, and scanning continues with the
                                                        // next attribute.
                                                        if (metadataAttribute.AttributeType.Value == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.String)
                                                        {
                                                            // A field that is configured for one entity is only
                                                            // added once per entity here, because each
                                                            // configured name is scanned for exactly once.
                                                            incalPhonefieldList_from_Method.Add(phonefield);
                                                            incallPhoneFields_List_forTrace.AppendLine("Entität: " + entityname + " - Feld: " + phonefield);
                                                            phonefieldListItemFound = true;
                                                        }
                                                        else
                                                        {
                                                            WriteLog(EventLogEntryType.Error, "FetchEntities - Das Feld " + metadataAttribute.LogicalName + " vom Type " + metadataAttribute.AttributeType.Value.ToString() + " wurde nicht als Telefonfeld interpretiert");
                                                        }
                                                    }
                                                    // This check runs for every attribute in every pass.
                                                    // The flag then decides whether the query adds
                                                    // statecode = 0.
                                                    if (metadataAttribute.LogicalName == "statecode")
                                                    {
                                                        statecode_is_element_of_Enitity = true;
                                                    }
                                                }
                                                catch (Exception exp)
                                                {
                                                    WriteLog(EventLogEntryType.Error, "FetchEntities - Telefonfelder zu Liste hinzufügen"
                                                        + Environment.NewLine + exp.Message
                                                        + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                                                }
                                            }
                                            // A configured name that is not a String attribute of
                                            // the entity, or that does not exist, ends up here.
                                            // The name is excluded from the FetchXML, so it never
                                            // causes a query fault.
                                            if (!phonefieldListItemFound)
                                            {
                                                WriteLog(EventLogEntryType.Error, "FetchEntities - Das Telefonfeld " + phonefield + " ist kein Feld der Entität " + entityname + Environment.NewLine);
                                            }
                                        }
                                        catch (Exception exp)
                                        {
                                            WriteLog(EventLogEntryType.Error, "FetchEntities - Entity-Attribute durchgehen"
                                                + Environment.NewLine + exp.Message
                                                + Environment.NewLine + "ExceptionType: " + exp.GetType().Name
                                                + Environment.NewLine);
                                        }
                                    }
                                }
                                WriteLog(EventLogEntryType.Information, "FetchEntities - Überprüfung der Telefonfelder beendet", 5);
                            }
                            catch (Exception exp)
                            {
                                WriteLog(EventLogEntryType.Error, "FetchEntities - Dictionary der Telefonfelder durchgehen"
                                    + Environment.NewLine + exp.Message
                                    + Environment.NewLine + "ExceptionType: " + exp.GetType().Name
                                    + Environment.NewLine);
                                // Only reached if something outside the per-field handlers throws.
                                // The entity is then skipped without setting error.
                                continue;
                            }
                            // Reads the same type code that was already stored above. It throws
                            // only under the same conditions as the first read.
                            typeCode = (int)metadataResponse.EntityMetadata.ObjectTypeCode;
                            WriteLog(EventLogEntryType.Information, "FetchEntities - Typecode " + typeCode.ToString() + " gespeichert", 5);

        /* **** Teil I - Ende **** */
                        }
                        catch (SoapException soapex)
                        {
                            // Outer handlers for the whole per-entity block set error and skip the
                            // entity, so any of these failures keeps dateTimeLastSuccessModified
                            // unchanged for this run.
                            WriteLog(EventLogEntryType.Error, "FetchEntities - SoapException"
                                + Environment.NewLine + soapex.Detail.InnerText
                                + Environment.NewLine);
                            error = true;
                            continue;
                        }
                        catch (WebException webex)
                        {
                            WriteLog(EventLogEntryType.Error, "FetchEntities - RetrieveEntityRequest - WebException" +
                                    Environment.NewLine + webex.Message +
                                    Environment.NewLine + "Entity: " + entityname +
                                    Environment.NewLine + "StackTrace: " + webex.StackTrace +
                                    Environment.NewLine);
                            error = true;
                            continue;
                        }
                        catch (Exception exp)
                        {
                            WriteLog(EventLogEntryType.Error, "FetchEntities - RetrieveEntityRequest"
                                + Environment.NewLine
                                + "ExceptionType: " + exp.GetType().Name
                                + Environment.NewLine + exp.Message
                                + "Entity: " + entityname);
                            error = true;
                            continue;
                        }
                        // An entity whose configured fields all failed validation still gets an
                        // entry here, carrying an empty field list.
                        if (!idic_IncallPhonefields_for_this_method.ContainsKey(entityname))
                        {
                            var incallPhonefields = new IncallPhonefields
                                {
                                    Typecode = typeCode,
                                    AvailablePhoneFields = incalPhonefieldList_from_Method,
                                    Statecode = statecode_is_element_of_Enitity
                                };
                            idic_IncallPhonefields_for_this_method.Add(entityname, incallPhonefields);
                        }
                    }
                    WriteLog(EventLogEntryType.Information, "FetchEntities - Entitäten durchgehen beendet", 5);
                }
                catch (InvalidOperationException ioe)
                {
                    WriteLog(EventLogEntryType.Error, "FetchEntities - InvalidOperationException - Telefonfelder zusammenstellen" +
                        Environment.NewLine + ioe.Message);
                }
                catch (Exception exp)
                {
                    WriteLog(EventLogEntryType.Error, "FetchEntities - Telefonfelder zusammenstellen"
                        + Environment.NewLine + exp.Message
                        + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                }

                try
                {

        /* **** Teil II - Beginn **** */
            
                    var updateLogSB = new StringBuilder();
                    // Cleared by failures that do not always set error, such as a failed removal
                    // or insert. Both this flag and error must stay clean for the incremental
                    // start point to advance.
                    var fetchStateMgs = true;
                    DateTime begin = DateTime.Now;
                    // The stored start point is one second before this run began. Example: a run
                    // starting at 10:00:05 stores 10:00:04, and the next incremental query asks
                    // for modifiedon ≥ 10:00:04, so changes from that second are read again.
                    DateTime current = begin.AddSeconds(-1);

                    // Incremental runs also log the previous success time, which is the lower
                    // bound the queries below will use.
                    if (modifiedon)
                    {
                        WriteLog(EventLogEntryType.Information, "FetchEntities - Aktualisierung der internen Tabelle starten - " 
                            + current.ToString("yyyy-MM-dd HH:mm:ss")
                            + Environment.NewLine + "FetchEntities - letzte erfolgreiche Aktualisierung der internen Telefonnummernliste: " + dateTimeLastSuccessModified.ToString("yyyy-MM-dd HH:mm:ss"), 3, 4000);
                    }
                    else
                    {
                        WriteLog(EventLogEntryType.Information, "FetchEntities - Aktualisierung der internen Tabelle starten - " + current.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    // Entities are processed one after another in key order. Each entity's pages
                    // must finish before the next entity starts.
                    foreach (var entity in idic_IncallPhonefields_for_this_method)
                    {
                        // Stopping here returns "" without swapping the table, advancing the start
                        // point or calling InitPhoneNumberTableFinishedAct. A partial full load is
                        // therefore discarded.
                        if(Closing)
                        {
                            WriteLog(EventLogEntryType.Information, "FetchEntities - Die Aktualisierung der Telefonnummernliste wird unterbrochen. Der Dienst wurde beendet");
                            return "";
                        }
                        /* **** Beginn der Zeitmessung */
                        DateTime tablesyncStart = DateTime.Now;

                        var incallPhonefieldListItem = entity.Value;
                        // Every table entry created for this entity carries this type code, and
                        // the duplicate check compares it together with the record id.
                        int typeCode = incallPhonefieldListItem.Typecode;
                        var phonefieldList = incallPhonefieldListItem.AvailablePhoneFields;
                        // Pages are numbered from 1. The number goes into the fetch element and
                        // only increases after a page has been returned and processed.
                        int pageNumber = 1;
                        // Counts records of this entity that had at least one non-empty phone
                        // value across all pages. It feeds the summary line in the report.
                        int recordCount = 0;
                        // Lower bound for full loads. Records modified on or after this date are
                        // all included.
                        var defaultDateTime = new DateTime(1990, 01, 01);
                        if (phonefieldList != null)
                        {
                            try
                            {
                                // Holds the duration of the latest RetrieveMultiple call. It is
                                // subtracted from the page total to get the processing time.
                                TimeSpan duration_fetch = TimeSpan.Zero;
                                EntityCollection items = null;
                                do
                                {
                                    DateTime fetchExpStart = DateTime.Now;
                                
                                    var fetchXML = new StringBuilder();
                                    // Each page rebuilds the whole query and differs only in this
                                    // page number. No paging cookie is sent.
                                    fetchXML.Append("<fetch mapping='logical' page='" + pageNumber + "' version='1.0' >");
                                    // Die Page-Eigenschaft für das fetch-Element wird intern nicht genutzt. Wenn ein Fetch nicht alle Datensätze auf einmal zurückgibt, wird Page in RetrieveMultiple um die entsprechende Option erweitert.
                                    // Wird vom Benutzer ein 'count' festgelegt, so ist die Default-Einstellung 5000 überschrieben
                                    // Quelle: https://msdn.microsoft.com/en-us/library/gg309461.aspx#BKMK_PageNumberPerformanceExample
                                    fetchXML.Append("<entity name='" + entity.Key + "'>");
                                    // systemuser gets its own filter: it never gets the statecode
                                    // condition and instead filters on fullname and isdisabled.
                                    if (entity.Key != "systemuser") // User haben kein Statuscode-Attribute
                                    {
                                        fetchXML.Append("<filter type='and'>");
                                        // Records are limited to statecode 0 only when the
                                        // metadata check found a statecode attribute.
                                        if (entity.Value.Statecode)
                                        {
                                            // Wenn es ein Statuscode-Attribute der Entität gibt, dürfen nur aktive Datensätze eingetragen werden
                                            fetchXML.Append("<condition value='0' attribute='statecode' operator='eq' />");
                                        }
                                        if (modifiedon)
                                        {
                                            // For a machine account the stored time is converted
                                            // to UTC before formatting. For any other account it
                                            // is written as it is stored, without conversion.
                                            if (systemAccount)
                                            {
                                                fetchXML.Append("<condition value='" + dateTimeLastSuccessModified.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "' attribute='modifiedon' operator='ge' />");
                                            }
                                            else
                                            {
                                                fetchXML.Append("<condition value='" + dateTimeLastSuccessModified.ToString("yyyy-MM-dd HH:mm:ss") + "' attribute='modifiedon' operator='ge' />");
                                            }
                                        }
                                        else
                                        {
                                            // A full load still sends a modifiedon condition,
                                            // using the fixed 1990-01-01 bound converted to UTC.
                                            fetchXML.Append("<condition value='" + defaultDateTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "' attribute='modifiedon' operator='ge' />");
                                        }
                                    }
                                    else
                                    {
                                        fetchXML.Append("<filter type='and' >");
                                        // These conditions drop users named SYSTEM or INTEGRATION
                                        // and users marked as disabled, in addition to applying
                                        // the same modifiedon bound as other entities.
                                        fetchXML.Append("<condition value='SYSTEM' attribute='fullname' operator='ne' />");
                                        fetchXML.Append("<condition value='INTEGRATION' attribute='fullname' operator='ne' />");
                                        fetchXML.Append("<condition value='0' attribute='isdisabled' operator='eq' />");
                                        if (modifiedon)
                                        {
                                            if (systemAccount)
                                            {
                                                fetchXML.Append("<condition value='" + dateTimeLastSuccessModified.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "' attribute='modifiedon' operator='ge' />");
                                            }
                                            else
                                            {
                                                fetchXML.Append("<condition value='" + dateTimeLastSuccessModified.ToString("yyyy-MM-dd HH:mm:ss") + "' attribute='modifiedon' operator='ge' />");
                                            }
                                        }
                                        else
                                        {
                                            fetchXML.Append("<condition value='" + defaultDateTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "' attribute='modifiedon' operator='ge' />");
                                        }
                                    }
                                    // The or-group is nested inside the and-filter opened above,
                                    // and the first closing tag ends it. Example: for fields
                                    // telephone1 and mobilephone on an entity with statecode, the
                                    // filter reads statecode = 0 AND modifiedon ≥ X AND
                                    // (telephone1 not-null OR mobilephone not-null).
                                    fetchXML.Append("<filter type='or' >");
                                    foreach (var phonefield in phonefieldList)
                                    {
                                        fetchXML.Append("<condition attribute='" + phonefield + "' operator='not-null' />");
                                    }
                                    fetchXML.Append("</filter>");
                                    fetchXML.Append("</filter>");
                                    // The primary id column is requested only when the metadata
                                    // phase cached it for this type code. Without it, records
                                    // carry no id and modId is not updated.
                                    if (_sortedListFetchInfos.ContainsKey(entity.Value.Typecode))
                                    {
                                        string primaryIdAttribute = _sortedListFetchInfos[entity.Value.Typecode].PrimaryIdAttribute;
                                        fetchXML.Append("<attribute name='" + primaryIdAttribute + "' />");
                                    }
                                    // modifiedon is requested so that incremental runs can log how
                                    // long after the start point each record changed.
                                    fetchXML.Append("<attribute name='modifiedon'/>");
                                    foreach (var phonefield in phonefieldList)
                                    {
                                        // Only validated String fields are listed, and these are
                                        // the only values the record loop turns into table
                                        // entries.
                                        fetchXML.Append("<attribute name='" + phonefield + "' />");
                                    }
                                    fetchXML.Append("</entity></fetch>");
                                    // Resetting items first makes sure that a page which fails in
                                    // any handler ends the paging loop, instead of reusing the
                                    // previous page's result.
                                    items = null;
                                    try
                                    {
                                        DateTime fetchCrmQueryFetchInformationServiceBegin = DateTime.Now;
                                        QueryBase query = new FetchExpression(fetchXML.ToString());
                                        // The call returns one page of records. MoreRecords on the
                                        // result decides whether the loop asks for the next page
                                        // number.
                                        items = organizationService.RetrieveMultiple(query);
                                        DateTime fetchCrmQueryFetchInformationServiceEnd = DateTime.Now;
                                        duration_fetch = fetchCrmQueryFetchInformationServiceEnd.Subtract(fetchCrmQueryFetchInformationServiceBegin);
                                        // The full FetchXML and the call duration are logged for
                                        // each page under event id 4200.
                                        WriteLog(EventLogEntryType.Information, "FetchEntities" 
                                            + Environment.NewLine 
                                            + fetchXML
                                            + Environment.NewLine + "Dauer: " + duration_fetch.TotalSeconds.ToString() + " Sekunden", 3, 4200);
                                    }
                                    catch (SoapException soapex)
                                    {
                                        WriteLog(EventLogEntryType.Error, "FetchEntities - SoapException" +
                                            Environment.NewLine + soapex.Detail.InnerText +
                                            Environment.NewLine + fetchXML +
                                            Environment.NewLine);
                                        error = true;
                                        // After a failed page, continue jumps to the loop
                                        // condition, which ends paging for this entity because
                                        // items is still null.
                                        continue;
                                    }
                                    catch (WebException webex)
                                    {
                                        WriteLog(EventLogEntryType.Error, "FetchEntities - WebException" +
                                                Environment.NewLine + webex.Message +
                                                Environment.NewLine + "Entity: " + entity.Key +
                                                Environment.NewLine);
                                        // A WebException is the only failure that is retried.
                                        // Every five seconds the same FetchXML is sent again, and
                                        // any exception on a retry leads to another attempt. The
                                        // loop ends only when a call succeeds, and Closing is not
                                        // checked inside it.
                                        bool retry = true;
                                        var number_of_retries = 1;
                                        do
                                        {
                                            // The pause comes before each attempt, including the
                                            // first retry, so the earliest repeat happens five
                                            // seconds after the failure.
                                            System.Threading.Thread.Sleep(5000);
                                            try
                                            {
                                                WriteLog(EventLogEntryType.Information, "FetchEntities - " + number_of_retries.ToString() + ". neuer Versuch" +
                                                    Environment.NewLine);
                                                DateTime fetchCrmQueryFetchInformationServiceBegin = DateTime.Now;
                                                QueryBase query = new FetchExpression(fetchXML.ToString());
                                                items = organizationService.RetrieveMultiple(query);
                                                DateTime fetchCrmQueryFetchInformationServiceEnd = DateTime.Now;
                                                duration_fetch = fetchCrmQueryFetchInformationServiceEnd.Subtract(fetchCrmQueryFetchInformationServiceBegin);
                                                // number_of_retries only grows on failure, so on
                                                // success it equals the number of attempts made.
                                                // Example: success on the third attempt logs "nach
                                                // 15 Sekunden", matching three five-second pauses.
                                                _tapiLog.Log(EventLogEntryType.Information, "FetchEntities - neuer Versuch nach " + number_of_retries * 5 + " Sekunden erfolgreich"
                                                    + Environment.NewLine + fetchXML
                                                    + Environment.NewLine + "Dauer: " + duration_fetch.TotalSeconds.ToString() + " Sekunden", 5);
                                                retry = false;
                                            }
                                            catch (Exception webexp)
                                            {
                                                WriteLog(EventLogEntryType.Error, 
                                                    "FetchEntities - Exception1" 
                                                    + Environment.NewLine
                                                    + webexp.Message
                                                    + Environment.NewLine + "ExceptionType: " + webexp.GetType().Name
                                                    + Environment.NewLine + fetchXML);
                                                number_of_retries++;
                                            }
                                        }
                                        while (retry);
                                    }
                                    catch (MessageSecurityException ex)
                                    {
                                        // As with SoapException, continue goes to the loop
                                        // condition with items null, so paging for this entity
                                        // stops and error is set.
                                        if (ex.InnerException != null)
                                        {
                                            WriteLog(EventLogEntryType.Error, "FetchEntities - MessageSecurityException" + Environment.NewLine + ex.Message
                                                + Environment.NewLine + "InnerException: " + ex.InnerException.Message
                                                + Environment.NewLine + fetchXML);
                                        }
                                        else
                                        {
                                            WriteLog(EventLogEntryType.Error, "FetchEntities - MessageSecurityException" + Environment.NewLine + ex.Message
                                                + Environment.NewLine + fetchXML);
                                        }
                                        error = true;
                                        continue;
                                    }
                                    catch (FaultException ex)
                                    {
                                        WriteLog(EventLogEntryType.Error, "FetchEntities - FaultException" + Environment.NewLine + ex.Message
                                            + Environment.NewLine + fetchXML
                                            + Environment.NewLine);
                                        error = true;
                                        continue;
                                    }
                                    catch (Exception exp)
                                    {
                                        WriteLog(EventLogEntryType.Error, 
                                            "FetchEntities - Exception2" 
                                            + Environment.NewLine
                                            + exp.Message
                                            + Environment.NewLine + "ExceptionType: " + exp.GetType().Name
                                            + Environment.NewLine + fetchXML);
                                        error = true;
                                        continue;
                                    }

                                    // After a successful call or retry, items is only null if
                                    // RetrieveMultiple itself returned null. This branch logs
                                    // that, and the loop condition then ends paging.
                                    if (items == null)
                                    {
                                        WriteLog(EventLogEntryType.Information, "FetchEntities - Es wurde keine Daten empfangen - Entity: " + entity.Key + " - Page: " + pageNumber.ToString());
                                    }
                                    else
                                    {
                                        // Reference time for the page. All wait and progress logs
                                        // below report seconds elapsed since this point.
                                        DateTime refresh_sortedList_begin = DateTime.Now;
                                        // Collects one conversion line per non-empty phone value
                                        // on this page. It is written once after the page, at log
                                        // level 7.
                                        StringBuilder conversionLog = new StringBuilder();
                                        foreach (var item in items.Entities)
                                        {
                                            // Checked per record, so a stop request ends even a
                                            // long page quickly. Like the per-entity check, it
                                            // returns "" and drops all pending results.
                                            if (Closing)
                                            {
                                                WriteLog(EventLogEntryType.Information, "FetchEntities - Die Aktualisierung der Telefonnummernliste wird unterbrochen. Der Dienst wurde beendet");
                                                return "";
                                            }
                                            string primaryIdAttribute;

                                            try
                                            {
                                                // Records of an entity whose type code was never
                                                // cached skip id extraction entirely and keep the
                                                // modId of an earlier record.
                                                if (_sortedListFetchInfos.ContainsKey(entity.Value.Typecode))
                                                {
                                                    primaryIdAttribute = _sortedListFetchInfos[entity.Value.Typecode].PrimaryIdAttribute;
                                                    if (item.Attributes.Contains(primaryIdAttribute))
                                                    {
                                                        // The id value is converted through its string form.
                                                        // A value that Guid cannot parse throws, and the
                                                        // catch below skips only this record.
                                                        modId = new Guid(item.Attributes[primaryIdAttribute].ToString());
                                                    }
                                                    if (modifiedon)
                                                    {
                                                        if (item.Attributes.Contains("modifiedon"))
                                                        {
                                                            // Only used for the log below. The stored success
                                                            // time is converted to UTC here regardless of
                                                            // systemAccount.
                                                            var testid = System.DateTime.Parse(item.Attributes["modifiedon"].ToString());
                                                            var timespan_testid = testid.Subtract(dateTimeLastSuccessModified.ToUniversalTime());
                                                            WriteLog(EventLogEntryType.Information, "FetchEntities - " + entity.Key + " - "
                                                                + "Datensatz verändert vor: " + timespan_testid.TotalSeconds.ToString() + " Sekunden");
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception exp)
                                            {
                                                WriteLog(EventLogEntryType.Error,
                                                    "FetchEntities - id auslesen - Entität: " + entity.Key
                                                    + Environment.NewLine + exp.Message
                                                    + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                                                // A record whose id cannot be read is skipped
                                                // entirely, without setting either failure flag.
                                                continue;
                                            }

                                            // On an incremental run, every existing entry for this
                                            // record's id is removed before its current numbers
                                            // are added back. This way, numbers that were changed
                                            // or cleared in CRM drop out of the live table.
                                            if (modifiedon)
                                            {
                                                try
                                                {
                                                    DateTime refreshLocalPhoneNumberListTopLevelBegin = DateTime.Now;
                                                    DateTime current2 = DateTime.Now;
                                                    var ts = current2.Subtract(refresh_sortedList_begin);
                                                    WriteLog(EventLogEntryType.Information, 
                                                        "FetchEntities - Interne Telefonnummernliste komplett durchgehen und nach Id "
                                                        + modId.ToString() + " suchen nach " + ts.TotalSeconds.ToString()
                                                        + " Sekunden", 5);
                                                    // Non-generic SortedList used only as a set of keys,
                                                    // with values left null. It holds numbers whose
                                                    // entry lists became empty, so that they can be
                                                    // removed after the scan.
                                                    var removeIdStart = new System.Collections.SortedList();
                                                    while (true)
                                                    {
                                                        // CompareExchange with 0 as both the new value and
                                                        // the comparand writes nothing new, so it works as
                                                        // an atomic read of the counter. The loop polls
                                                        // every five seconds until no fuzzy search is
                                                        // counted, with no upper time limit.
                                                        if (Interlocked.CompareExchange(ref AnzahlFuzzySearch, 0, 0) == 0)
                                                        {
                                                            break;
                                                        }
                                                        DateTime tasta = DateTime.Now;
                                                        var taa = tasta.Subtract(refresh_sortedList_begin);
                                                        WriteLog(EventLogEntryType.Information,
                                                                          "FetchEntities - Das Aktualisieren der internen Telefonnummerntabelle ist im Moment nicht möglich"
                                                                          + " - Teil 1: Id des veränderten Datensatzes suchen"
                                                                          + Environment.NewLine
                                                                          + "bisher gewartet: "
                                                                          + taa.TotalSeconds.ToString()
                                                                          + " Sekunden - Id: "
                                                                          + modId.ToString()
                                                                          + Environment.NewLine
                                                                          + "Anzahl der unscharfen Suchen: "
                                                                          + AnzahlFuzzySearch.ToString());
                                                        Thread.Sleep(5000);
                                                    }
                                                    DateTime current3 = DateTime.Now;
                                                    var ts2 = current3.Subtract(refresh_sortedList_begin);
                                                    WriteLog(EventLogEntryType.Information, "FetchEntities - Beginn der Aktualisierung der internen Tabelle"
                                                        + " nach " + ts2.TotalSeconds.ToString() + " Sekunden - Id: " + modId.ToString() + Environment.NewLine
                                                        + "RefreshIntervall: " + RefreshTelephoneNumber.ToString() + " Sekunden"
                                                        + " - Teil 1: Id des veränderten Datensatzes suchen"
                                                        + Environment.NewLine + "Anzahl der unscharfen Suchen: " + AnzahlFuzzySearch.ToString(), 6);
                                                    // Every number in the live table is scanned for the
                                                    // record id, so each changed record costs a pass
                                                    // over the whole table.
                                                    foreach (var list in _sortedListInternTelephonNumbers)
                                                    {
                                                        foreach (var telephonenumberlistitem in list.Value)
                                                        {
                                                            try
                                                            {
                                                                // At most one entry per number is removed, namely
                                                                // the first one with this id, and the break follows.
                                                                // The break is needed because continuing to
                                                                // enumerate a List after Remove would throw.
                                                                if (telephonenumberlistitem.Id == modId)
                                                                {
                                                                    if (list.Value.Remove(telephonenumberlistitem))
                                                                    {
                                                                        DateTime current4 = DateTime.Now;
                                                                        var ts3 = current4.Subtract(refreshLocalPhoneNumberListTopLevelBegin);
                                                                        WriteLog(EventLogEntryType.Information, 
                                                                            "FetchEntities - Eintrag in Telefonnummernliste entfernt nach "
                                                                            + ts3.TotalSeconds.ToString() + " Sekunden" + Environment.NewLine
                                                                            + "Id: " + modId.ToString() + " - Nummer: " + list.Key + Environment.NewLine
                                                                            + "Anzahl der Einträge für diese Nummer: " + list.Value.Count.ToString(), 6);
                                                                    }
                                                                    else
                                                                    {
                                                                        WriteLog(EventLogEntryType.Information, "FetchEntities - Eintrag mit der id " 
                                                                            + modId.ToString() + " in Telefonnummernliste konnte nicht entfernt werden", 6);
                                                                    }
                                                                    // Keys are only collected here, not removed.
                                                                    // Removing a key from
                                                                    // _sortedListInternTelephonNumbers while the foreach
                                                                    // above is enumerating it would throw.
                                                                    if ((list.Value.Count == 0) && (!removeIdStart.ContainsKey(list.Key)))
                                                                    {
                                                                        removeIdStart.Add(list.Key, null);
                                                                    }
                                                                    break;
                                                                }
                                                            }
                                                            catch (Exception exp)
                                                            {
                                                                WriteLog(EventLogEntryType.Error, 
                                                                    "FetchEntities - Eintrag entfernen - Id: " + modId.ToString() 
                                                                    + Environment.NewLine + exp.Message
                                                                    + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                                                                fetchStateMgs = false;
                                                            }
                                                        }
                                                    }
                                                    DateTime current5 = DateTime.Now;
                                                    var ts4 = current5.Subtract(refresh_sortedList_begin);
                                                    WriteLog(EventLogEntryType.Information, "FetchEntities - Ende der Aktualisierung der internen Tabelle"
                                                        + " nach " + ts4.TotalSeconds.ToString() + " Sekunden - Id: " + modId.ToString() + Environment.NewLine
                                                        + "RefreshIntervall: " + RefreshTelephoneNumber.ToString() + " Sekunden"
                                                        + " - Teil 1: Id des veränderten Datensatzes suchen"
                                                        + Environment.NewLine + "Anzahl der unscharfen Suchen: " + AnzahlFuzzySearch.ToString(), 6);
                                                    if(removeIdStart.Count != 0)
                                                    {
                                                        DateTime current6 = DateTime.Now;
                                                        var ts5 = current6.Subtract(refreshLocalPhoneNumberListTopLevelBegin);
                                                        WriteLog(EventLogEntryType.Information,
                                                            "FetchEntities - Interne Telefonnummernliste komplett durchgehen und nach Id "
                                                            + modId.ToString() + " suchen" + Environment.NewLine
                                                            + "Gesamtdauer: " + ts5.TotalSeconds.ToString() + " Sekunden");
                                                        // Each emptied number is removed in a separate step,
                                                        // and the counter is checked again before each
                                                        // removal because a fuzzy search may have started
                                                        // since the scan.
                                                        foreach (string phonenumberid in removeIdStart.Keys)
                                                        {
                                                            WriteLog(EventLogEntryType.Information, "FetchEntities - Eintrag für Nummer " + phonenumberid + " aus interner Telefonnummernliste entfernen", 4);
                                                            while (true)
                                                            {
                                                                if (Interlocked.CompareExchange(ref AnzahlFuzzySearch, 0, 0) == 0)
                                                                {
                                                                    break;
                                                                }
                                                                DateTime tastb = DateTime.Now;
                                                                var tab = tastb.Subtract(refresh_sortedList_begin);
                                                                WriteLog(EventLogEntryType.Information,
                                                                                  "FetchEntities - Das Aktualisieren der internen Telefonnummerntabelle ist im Moment nicht möglich"
                                                                                  + " - Teil 2: Telefonnummer des veränderten Datensatzes aus Telefonnummernliste entfernen"
                                                                                  + Environment.NewLine
                                                                                  + "bisher gewartet: "
                                                                                  + tab.TotalSeconds.ToString()
                                                                                  + " Sekunden - Nummer: "
                                                                                  + phonenumberid
                                                                                  + Environment.NewLine
                                                                                  + "Anzahl der unscharfen Suchen: "
                                                                                  + AnzahlFuzzySearch.ToString());
                                                                Thread.Sleep(5000);
                                                            }
                                                            DateTime current7 = DateTime.Now;
                                                            var ts8 = current7.Subtract(refresh_sortedList_begin);
                                                            WriteLog(EventLogEntryType.Information, "FetchEntities - Beginn der Aktualisierung der internen Tabelle"
                                                                + " nach " + ts8.TotalSeconds.ToString() + " Sekunden" + Environment.NewLine
                                                                + "RefreshIntervall: " + RefreshTelephoneNumber.ToString() + " Sekunden"
                                                                + " - Teil 2: Telefonnummer des veränderten Datensatzes aus Telefonnummernliste entfernen"
                                                                + " - Nummer: " + phonenumberid
                                                                + Environment.NewLine + "Anzahl der unscharfen Suchen: " + AnzahlFuzzySearch.ToString(), 4);
                                                            try
                                                            {
                                                                // Removal is guarded by ContainsKey, so a number
                                                                // that was already removed only skips this step and
                                                                // is not treated as a failure.
                                                                if (_sortedListInternTelephonNumbers.ContainsKey(phonenumberid))
                                                                {
                                                                    if (_sortedListInternTelephonNumbers.Remove(phonenumberid))
                                                                    {
                                                                        if (modifiedon)
                                                                        {
                                                                            WriteLog(EventLogEntryType.Information, "FetchEntities - Eintrag für Nummer " + phonenumberid + " wurde aus interner Telefonnummernliste entfernt", 4);
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        if (modifiedon)
                                                                        {
                                                                            WriteLog(EventLogEntryType.Information, "FetchEntities - Eintrag für Nummer " + phonenumberid + " in Telefonnummernliste konnte nicht entfernt werden");
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            catch (Exception exp)
                                                            {
                                                                WriteLog(EventLogEntryType.Error, "FetchEntities - Eintrag für Nummer " + phonenumberid + " aus interner Telefonnummernliste entfernen"
                                                                    + Environment.NewLine + exp.Message
                                                                    + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                                                                fetchStateMgs = false;
                                                            }
                                                            DateTime current8 = DateTime.Now;
                                                            var ts9 = current8.Subtract(refresh_sortedList_begin);
                                                            WriteLog(EventLogEntryType.Information, "FetchEntities - Ende der Aktualisierung der internen Tabelle"
                                                                + " nach " + ts9.TotalSeconds.ToString() + " Sekunden" + Environment.NewLine
                                                                + "RefreshIntervall: " + RefreshTelephoneNumber.ToString() + " Sekunden"
                                                                + " - Teil 2: Telefonnummer des veränderten Datensatzes aus Telefonnummernliste entfernen"
                                                                + " - Nummer: " + phonenumberid
                                                                + Environment.NewLine + "Anzahl der unscharfen Suchen: " + AnzahlFuzzySearch.ToString(), 4);
                                                        }
                                                    }
                                                }
                                                catch (Exception exp)
                                                {
                                                    WriteLog(EventLogEntryType.Error, "FetchEntities - Id " + modId.ToString() + " in der internen Telefonnummernliste suchen"
                                                        + Environment.NewLine + exp.Message
                                                        + Environment.NewLine + "ExceptionType: " + exp.GetType().Name
                                                        + Environment.NewLine + "Anzahl der unscharfen Suchen: " + AnzahlFuzzySearch.ToString());
                                                    fetchStateMgs = false;
                                                    // This break leaves the record loop, not just this
                                                    // block. The rest of this page's records are
                                                    // skipped, but the page summary still runs and
                                                    // paging continues while MoreRecords is true.
                                                    break;
                                                }
                                            }
                                            // Set when any phone field of this record holds a
                                            // non-empty value, even if the converted number is
                                            // empty or already listed. It decides whether the
                                            // record counts toward recordCount.
                                            bool somethingInserted = false;
                                            foreach (var phonefield in incallPhonefieldListItem.AvailablePhoneFields)
                                            {
                                                try
                                                {
                                                    // Records are returned when at least one phone field
                                                    // is non-null, so any other listed field can be
                                                    // missing from the attribute collection.
                                                    if (item.Attributes.Contains(phonefield)) // kann bei datetimelastsuccessmodified Abfrage auftreten
                                                    {
                                                        string numb = item.Attributes[phonefield].ToString();
                                                        if (!String.IsNullOrEmpty(numb))
                                                        {
                                                            // The table key is the converted form, not the raw
                                                            // CRM value. Entries for an empty converted number
                                                            // are skipped in both branches below.
                                                            string origNumb = PreConvertTelefonNumber(numb);
                                                            conversionLog.AppendLine("FetchEntities - Die Nummer " + numb + " wurde zu " + origNumb + " konvertiert");
                                                            // Each entry ties a number to one record through the
                                                            // current modId and this entity's type code.
                                                            var telephonenumberItem = new TelephonNumberItems { Typecode = typeCode, Id = modId };
                                                            // Incremental runs write straight into the live
                                                            // table and first wait until no fuzzy search is
                                                            // counted. Full loads write into the private new
                                                            // table without waiting.
                                                            if (modifiedon)
                                                            {
                                                                while (true)
                                                                {
                                                                    if (Interlocked.CompareExchange(ref AnzahlFuzzySearch, 0, 0) == 0)
                                                                    {
                                                                        break;
                                                                    }
                                                                    DateTime tastc = DateTime.Now;     
                                                                    var tac = tastc.Subtract(refresh_sortedList_begin);
                                                                    WriteLog(EventLogEntryType.Information,
                                                                                      "FetchEntities - Das Aktualisieren der internen Telefonnummerntabelle ist im Moment nicht möglich"
                                                                                      + " - Teil 3: Nummer in interne Telefonnummernliste eintragen"
                                                                                      + Environment.NewLine
                                                                                      + "bisher gewartet: "
                                                                                      + tac.TotalSeconds.ToString()
                                                                                      + " Sekunden"
                                                                                      + Environment.NewLine
                                                                                      + "Anzahl der unscharfen Suchen: "
                                                                                      + AnzahlFuzzySearch.ToString());
                                                                    Thread.Sleep(5000);
                                                                }
                                                                DateTime current9 = DateTime.Now;
                                                                var ts10 = current9.Subtract(refresh_sortedList_begin);
                                                                WriteLog(EventLogEntryType.Information, "FetchEntities - Beginn der Aktualisierung der internen Tabelle"
                                                                    + " nach " + ts10.TotalSeconds.ToString() + " Sekunden" + Environment.NewLine
                                                                    + "RefreshIntervall: " + RefreshTelephoneNumber.ToString() + " Sekunden"
                                                                    + " - Teil 3: Nummer in interne Telefonnummernliste eintragen - Nummer: " + origNumb
                                                                    + " - Id: " + modId.ToString()
                                                                    + Environment.NewLine + "Anzahl der unscharfen Suchen: " + AnzahlFuzzySearch.ToString(), 6);
                                                                // modifiedon abgefragt, da geändert werden soll
                                                                if (!String.IsNullOrEmpty(origNumb))
                                                                {
                                                                    if (modifiedon)
                                                                    {
                                                                        WriteLog(EventLogEntryType.Information, "FetchEntities - Eintrag für Nummer " + origNumb + " soll eingefügt werden", 6);
                                                                    }
                                                                    // If the number already exists, the record is
                                                                    // appended to that number's list. Otherwise a new
                                                                    // list holding only this entry is created under the
                                                                    // number.
                                                                    if (_sortedListInternTelephonNumbers.ContainsKey(origNumb))
                                                                    {
                                                                        List<TelephonNumberItems> tniL = _sortedListInternTelephonNumbers[origNumb];
                                                                        var tph = new StringBuilder("FetchEntities - Telefonnummer in interne Liste eintragen"
                                                                            + Environment.NewLine + "Id: " + telephonenumberItem.Id + " - Typecode: " + telephonenumberItem.Typecode.ToString() 
                                                                            + Environment.NewLine + "Ein Eintrag für die Nummer " + origNumb + " aus dem Telefonfeld " + phonefield + " ist schon " + tniL.Count + " mal vorhanden" );
                                                                        if (modifiedon)
                                                                        {
                                                                            WriteLog(EventLogEntryType.Information, tph.ToString(), 4);
                                                                        }
                                                                        bool exist = false;
                                                                        foreach (var tn in tniL)
                                                                        {
                                                                            // The duplicate test compares id and type code.
                                                                            // Example: a contact whose telephone1 and
                                                                            // mobilephone both convert to the same number gets
                                                                            // one entry. The second field finds a match and adds
                                                                            // nothing.
                                                                            if (tn.Id == telephonenumberItem.Id && tn.Typecode == telephonenumberItem.Typecode)
                                                                            {
                                                                                exist = true;
                                                                            }
                                                                        }
                                                                        if (!exist)
                                                                        {
                                                                            _sortedListInternTelephonNumbers[origNumb].Add(telephonenumberItem);
                                                                            if (modifiedon)
                                                                            {
                                                                                WriteLog(EventLogEntryType.Information, "FetchEntities - Eintrag für Nummer " + origNumb + " eingefügt - neue Anzahl der Einträge für diese Nummer: " + _sortedListInternTelephonNumbers[origNumb].Count.ToString() + Environment.NewLine, 4);
                                                                            }
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        var tniL = new List<TelephonNumberItems>() { telephonenumberItem };
                                                                        _sortedListInternTelephonNumbers.Add(origNumb, tniL);
                                                                        if (modifiedon)
                                                                        {
                                                                            WriteLog(EventLogEntryType.Information, "FetchEntities - Eintrag für Nummer " + origNumb + " in interne Telefonnummernliste eingetragen - Id: " + telephonenumberItem.Id.ToString(), 6);
                                                                        }
                                                                    }
                                                                }
                                                                DateTime current11 = DateTime.Now;
                                                                var ts12 = current11.Subtract(refresh_sortedList_begin);
                                                                WriteLog(EventLogEntryType.Information, "FetchEntities - Ende der Aktualisierung der internen Tabelle"
                                                                    + " nach " + ts12.TotalSeconds.ToString() + " Sekunden" + Environment.NewLine
                                                                    + "RefreshIntervall: " + RefreshTelephoneNumber.ToString() + " Sekunden"
                                                                    + " - Teil 3: Nummer in interne Telefonnummernliste eintragen - Nummer: " + origNumb
                                                                    + " - Id: " + modId.ToString()
                                                                    + Environment.NewLine + "Anzahl der unscharfen Suchen: " + AnzahlFuzzySearch.ToString(), 6);
                                                            }
                                                            else
                                                            {
                                                                if(!String.IsNullOrEmpty(origNumb))
                                                                {
                                                                    // Same insert-or-append rule as the live branch,
                                                                    // applied to the table that replaces the live one at
                                                                    // the end of a full load.
                                                                    if(sortedListInternTelephonNumbers_new.ContainsKey(origNumb))
                                                                    {
                                                                        List<TelephonNumberItems> tniL = sortedListInternTelephonNumbers_new[origNumb];
                                                                        var tph = new StringBuilder("FetchEntities - Nummer eintragen"
                                                                            + Environment.NewLine + "Id: " + telephonenumberItem.Id + " - Typecode: " + telephonenumberItem.Typecode.ToString() 
                                                                            + Environment.NewLine + "Ein Eintrag für die Nummer " + origNumb + " aus dem Telefonfeld " + phonefield + " ist schon " + tniL.Count + " mal vorhanden" );
                                                                        if (modifiedon)
                                                                        {
                                                                            WriteLog(EventLogEntryType.Information, tph.ToString());
                                                                        }
                                                                        bool exist = false;
                                                                        foreach (var tn in tniL)
                                                                        {
                                                                            if (tn.Id == telephonenumberItem.Id && tn.Typecode == telephonenumberItem.Typecode)
                                                                            {
                                                                                exist = true;
                                                                            }
                                                                        }
                                                                        if (!exist)
                                                                        {
                                                                            sortedListInternTelephonNumbers_new[origNumb].Add(telephonenumberItem);
                                                                            if (modifiedon)
                                                                            {
                                                                                WriteLog(EventLogEntryType.Information, "FetchEntities - Eintrag für Nummer " + origNumb + " eingefügt - neue Anzahl der Einträge für diese Nummer: " + sortedListInternTelephonNumbers_new[origNumb].Count.ToString());
                                                                            }
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        var tniL = new List<TelephonNumberItems>() { telephonenumberItem };
                                                                        sortedListInternTelephonNumbers_new.Add(origNumb, tniL);
                                                                        DateTime current12 = DateTime.Now;
                                                                        var ts13 = current12.Subtract(refresh_sortedList_begin);
                                                                        if (modifiedon)
                                                                        {
                                                                            WriteLog(EventLogEntryType.Information, "FetchEntities - Eintrag für Nummer " + origNumb + " in interne Telefonnummernliste nach " + ts13.TotalSeconds.ToString() + " Sekunden eingetragen" + " - Typecode: " + telephonenumberItem.Typecode.ToString() + " - Id: " + modId.ToString());
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            // Set for any non-empty raw value, whether or not an
                                                            // entry was actually added.
                                                            somethingInserted = true;
                                                        }
                                                    }
                                                }
                                                catch (Exception exp)
                                                {
                                                    WriteLog(EventLogEntryType.Error, "FetchEntities - phonefieldList auslesen - Exception"
                                                        + Environment.NewLine + exp.Message
                                                        + Environment.NewLine + "ExceptionType: " + exp.GetType().Name
                                                        + Environment.NewLine);
                                                    fetchStateMgs = false;
                                                }
                                            } // Ende des foreach
                                            if(somethingInserted)
                                            {
                                                // Counts records, not numbers. A record with three
                                                // filled phone fields adds one.
                                                recordCount++;
                                            }
                                        }
                                        WriteLog(EventLogEntryType.Information, conversionLog.ToString(), 7);
                                        // An empty page does not produce the "table updated"
                                        // entry, but the timing lines below are still written.
                                        if (items.Entities.Count > 0)
                                        {
                                            TimeSpan refresh_sortedList_duration = DateTime.Now.Subtract(refresh_sortedList_begin);
                                            WriteLog(EventLogEntryType.Information, 
                                                "FetchEntities - interne Tabelle aktualisiert - Dauer: " + refresh_sortedList_duration.TotalSeconds.ToString() 
                                                + " Sekunden - Anzahl der Datensätze: " + items.Entities.Count.ToString()
                                                + " - Seite: " + pageNumber.ToString()
                                                + " - Entität: " + entity.Key,
                                                3, 4200);
                                        }
                                        /* **** Ende der Zeitmessung */
                                        DateTime fetchExpEnd = DateTime.Now;
                                        TimeSpan fetchDuration = fetchExpEnd.Subtract(fetchExpStart);
                                        try
                                        {
                                            // Processing time equals page time minus query time.
                                            // Example: if the page took 3.0 s in total and
                                            // RetrieveMultiple 1.2 s, the insert time is 1.8 s.
                                            TimeSpan fetchExpDuration = fetchDuration.Subtract(duration_fetch);
                                            WriteLog(EventLogEntryType.Information, 
                                                "FetchEntities - Aktualisieren der internen Telefonnummernliste" 
                                                + Environment.NewLine
                                                + "Gesamtdauer des Fetches und der Aktualisierung: " + fetchDuration.TotalSeconds.ToString() + " Sekunden" 
                                                + Environment.NewLine
                                                + "Dauer des Einfügens in die Telefonnummerntabelle: " + fetchExpDuration.TotalSeconds.ToString() + " Sekunden"
                                                + Environment.NewLine
                                                + "Entität: " + entity.Key 
                                                + " - Seite: " + pageNumber.ToString(), 5);
                                            // The per-page timing table is only gathered on full
                                            // loads and written once after all entities.
                                            if (!modifiedon)
                                            {
                                                updateLogSB.AppendLine("Fetch: " + duration_fetch.TotalSeconds.ToString() + " Sekunden" 
                                                    + " - Einfügen: " + fetchExpDuration.TotalSeconds.ToString() + " Sekunden" 
                                                    + " - Gesamt: " + fetchDuration.TotalSeconds.ToString()  + " Sekunden - Entität: " 
                                                    + entity.Key + " - Seite: " 
                                                    + pageNumber.ToString() 
                                                    + " - Anzahl der Datensätze: " 
                                                    + items.Entities.Count.ToString());
                                            }
                                        }
                                        catch (Exception exp)
                                        {
                                            WriteLog(EventLogEntryType.Error, "FetchEntities - Dauer der Aktualisieren der internen Telefonnummernliste ausgeben"
                                                + Environment.NewLine + exp.Message
                                                + Environment.NewLine + "ExceptionType: " + exp.GetType().Name
                                                + Environment.NewLine);
                                        }
                                        // In trace mode each page adds a duration line to the
                                        // report. Full loads also name the page, while incremental
                                        // runs only name the entity.
                                        if (mode == "trace")
                                        {
                                            if (!modifiedon)
                                            {
                                                stringBuilder.AppendLine("FetchEntities - Aktualisieren der internen Telefonnummernliste" 
                                                    + Environment.NewLine 
                                                    + "Dauer: " + fetchDuration.TotalSeconds.ToString() + " Sekunden"
                                                    + " - Entität: " + entity.Key + " - Seite: " + pageNumber.ToString() + Environment.NewLine);
                                            }
                                            else
                                            {
                                                stringBuilder.AppendLine("FetchEntities - Aktualisieren der internen Telefonnummernliste" 
                                                    + Environment.NewLine
                                                    + "Dauer: " + fetchDuration.TotalSeconds.ToString()
                                                    + " Sekunden - Entität: " + entity.Key);
                                            }
                                        }
                                        // Only non-null pages get here. The loop then continues
                                        // while the service reports MoreRecords, requesting
                                        // pageNumber on the next pass.
                                        pageNumber++;
                                    }
                                } while (items != null && items.MoreRecords);
                            }
                            catch (NullReferenceException nex)
                            {
                                // An exception that escapes the paging loop ends work on this
                                // entity only. It sets both error and fetchStateMgs, so the start
                                // point does not advance.
                                WriteLog(EventLogEntryType.Error, "FetchEntities - NullReferenceException - Entität " + entity.Key + " auslesen"
                                    + Environment.NewLine + nex.Message
                                    + Environment.NewLine + "StackTrace: " + nex.StackTrace
                                    + Environment.NewLine);
                                error = true;
                                fetchStateMgs = false;
                            }
                            catch (Exception exp)
                            {
                                WriteLog(EventLogEntryType.Error, "FetchEntities - Exception - Entität " + entity.Key + " auslesen"
                                    + Environment.NewLine + "TargetSite: " + exp.TargetSite?.ToString()
                                    + Environment.NewLine + "Message: " + exp.Message
                                    + Environment.NewLine + "ExceptionType: " + exp.GetType().Name
                                    + Environment.NewLine);
                                error = true;
                                fetchStateMgs = false;
                            }
                        }
                        else
                        {
                            // Logged when the entity's field list is missing. No query is sent for
                            // it.
                            WriteLog(EventLogEntryType.Information, "FetchEntities - Die Liste der Telefonfelder für die Entität " + entity.Key + " ist leer" + Environment.NewLine, 6);
                        }
                        DateTime tablesyncEnd = DateTime.Now;
                        TimeSpan entityDuration = tablesyncEnd.Subtract(tablesyncStart);
                        // The report only gets a line when at least one record was counted, or in
                        // trace mode. The text is German when LCID is 1031, otherwise English, and
                        // an "s" is appended to the entity name when more than one record was
                        // counted.
                        if (recordCount > 0)
                        {
                            if (recordCount > 1)
                            {
                                if (LCID == 1031)
                                {
                                stringBuilder.AppendLine(recordCount.ToString() + " aktive " + entity.Key + "s mit Telefonnummern aktualisiert"
                                    + Environment.NewLine + "Dauer: " + entityDuration.TotalSeconds.ToString() + " Sekunden"
                                    + Environment.NewLine);
                                }
                                else
                                {
                                    stringBuilder.AppendLine(recordCount.ToString() + " active " + entity.Key + "s updated with phone numbers"
                                    + Environment.NewLine + "Duration: " + entityDuration.TotalSeconds.ToString() + " Seconds"
                                    + Environment.NewLine);
                                }
                            }
                            else
                            {
                                if (LCID == 1031)
                                {
                                stringBuilder.AppendLine(recordCount.ToString() + " aktive " + entity.Key + " mit Telefonnummern aktualisiert"
                                    + Environment.NewLine + "Dauer: " + entityDuration.TotalSeconds.ToString() + " Sekunden"
                                    + Environment.NewLine);
                                }
                                else
                                {
                                    stringBuilder.AppendLine(recordCount.ToString() + " active " + entity.Key + " updated with phone numbers"
                                    + Environment.NewLine + "Duration: " + entityDuration.TotalSeconds.ToString() + " Seconds"
                                    + Environment.NewLine);
                                }
                            }
                        }
                        else if (mode == "trace")
                        {
                            if (LCID == 1031)
                            {
                                stringBuilder.AppendLine("keine aktiven " + entity.Key + "s mit Telefonnummern aktualisiert"
                                + Environment.NewLine + "Dauer: " + entityDuration.TotalSeconds.ToString() + " Sekunden"
                                + Environment.NewLine);
                            }
                            else
                            {
                                stringBuilder.AppendLine(" no active " + entity.Key + "s updated with phone numbers"
                                + Environment.NewLine + "Duration: " + entityDuration.TotalSeconds.ToString() + " Seconds"
                                + Environment.NewLine);
                            }
                        }
                    }
                    // The incremental start point only advances when no step cleared
                    // fetchStateMgs or set error. After a failed query, removal or insert, the next incremental run
                    // re-reads everything since the previous successful point.
                    if (fetchStateMgs && !error)
                    {
                        dateTimeLastSuccessModified = current;
                        // The duration runs from current, which lies one second before the start.
                        // Example: a run ending at 10:00:34 with current at 10:00:04 reports 30 s.
                        DateTime end2 = DateTime.Now;
                        var refreshInternalTableDuration = end2.Subtract(current);
                        WriteLog(EventLogEntryType.Information, "FetchEntities - Aktualisierung der internen Tabelle erfolgreich - Dauer: " + refreshInternalTableDuration.TotalSeconds.ToString() + " Sekunden - nächstes Update ab dem Zeitpunkt: " + dateTimeLastSuccessModified.ToString("yyyy-MM-dd HH:mm:ss"), 4);
                    }
                    // On full loads, the collected per-page timing lines are written as one entry
                    // under event id 4200.
                    if (!modifiedon)
                    {
                        WriteLog(EventLogEntryType.Information, updateLogSB.ToString(), 3, 4200);
                    }
                }
                catch (Exception exp)
                {
                    WriteLog(EventLogEntryType.Error, "FetchEntities - Fetch ausführen und Ergebnissen verarbeiten"
                        + Environment.NewLine + exp.Message
                        + Environment.NewLine + "ExceptionType: " + exp.GetType().Name);
                }
        /* **** Teil II - Ende **** */

            }
            catch (Exception exp)
            {
                // Last-resort handler for both phases. The code below still runs afterward, so a
                // full load can still swap in the table gathered so far if the swap condition
                // holds.
                WriteLog(EventLogEntryType.Error, "FetchEntities - IncallPhonefieds - aussen"
                    + Environment.NewLine + exp.Message
                    + Environment.NewLine + "ExceptionType: " + exp.GetType()?.ToString());
            }
            WriteLog(EventLogEntryType.Information, "FetchEntities - Telefonfelder für interne Tabelle"
                + Environment.NewLine + incallPhoneFields_List_forTrace, 5);
            // Heap growth since the baseline is converted to MB with two decimals. Example: a
            // growth of 5,242,880 bytes gives 5.0. The value covers everything allocated during
            // the run, not just the table.
            double telephonenumbertable_memory = Math.Round(((GC.GetTotalMemory(false) - startMemory) / 1048576.0), 2);
            // The size is only stored after a full load. Incremental runs report the value from
            // the last full load.
            if (!modifiedon)
            {
                _telephoneNumberListSize = telephonenumbertable_memory;
            }
            if (!modifiedon)
            {
                // The report lists the new table's size and number count only when the full load
                // found at least one number.
                if (sortedListInternTelephonNumbers_new.Count > 0)
                {
                    if (LCID == 1031)
                    {
                        stringBuilder.AppendLine("FetchEntities - Größe der internen Telefonnummernliste: " + _telephoneNumberListSize.ToString() + " MB" 
                            + Environment.NewLine + "Anzahl der Einträge in der internen Liste: " + sortedListInternTelephonNumbers_new.Count.ToString());
                    }
                    else
                    {
                        stringBuilder.AppendLine("FetchEntities - Internal phone number list size: " + _telephoneNumberListSize.ToString() + " MB" 
                            + Environment.NewLine + "Number of entries in the internal list: " + sortedListInternTelephonNumbers_new.Count.ToString());
                    }
                }
                // The new table replaces the live one when no error was flagged, or when the live
                // table is empty. Example: a first load that failed for one entity still installs
                // the numbers of the other entities, but a later failing full load keeps the
                // previous table.
                if (!error || _sortedListInternTelephonNumbers.Count == 0)
                {
                    // The lock is taken on the object being replaced. After the assignment, the
                    // field refers to a different object.
                    lock (_sortedListInternTelephonNumbers)
                    {
                        _sortedListInternTelephonNumbers = sortedListInternTelephonNumbers_new;
                    }
                }
                // Called after every full load that reaches this point, whether or not the table
                // was replaced. Early returns never get here.
                InitPhoneNumberTableFinishedAct();
            }
            else
            {
                // An incremental run reports the live table's current number count together with
                // the size stored by the last full load.
                if (_sortedListInternTelephonNumbers.Count > 0)
                {
                    if (LCID == 1031)
                    {
                        stringBuilder.AppendLine("FetchEntities - Größe der internen Telefonnummernliste: " + _telephoneNumberListSize.ToString() + " MB"
                            + Environment.NewLine + "Anzahl der Einträge in der internen Liste: " + _sortedListInternTelephonNumbers.Count.ToString());
                    }
                    else
                    {
                        stringBuilder.AppendLine("FetchEntities - Internal phone number list size: " + _telephoneNumberListSize.ToString() + " MB"
                            + Environment.NewLine + "Number of entries in the internal list: " + _sortedListInternTelephonNumbers.Count.ToString());
                    }
                }
            }
            // The report is returned even when error is set. Callers use the out flag to tell a
            // failed run from a clean one.
            return stringBuilder.ToString();
        }
    }
}
