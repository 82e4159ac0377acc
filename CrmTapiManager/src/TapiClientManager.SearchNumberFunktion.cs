/*
 * Looks up CRM records for telephony events and forwards phone-number search results to connected
 * clients. RetieveDataSet builds a FetchXML query from the per-typecode settings in
 * _sortedListFetchInfos and runs it through the user's organization service. For typecode 2 it
 * also follows parentcustomerid to read the parent account's name, and it reports its outcome as
 * the string "success", "again" or "fail". SearchNumberFunktion calls SearchNumber, stamps the
 * call numbers onto each hit, picks single-match contact, account and lead ids for the returned
 * TapiProtocolFoundEntities, and relays the action object over a TCP socket and/or a WebSocket
 * depending on the inverse and no-popup flags; WebSocketSendAsync performs those WebSocket sends.
 */
#region Imports

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.Query;
using System.Security;
using System.Collections;
using System.Web.Services.Protocols;
using System.Net.Sockets;
using System.Net;
using System.ServiceModel.Security;
using Microsoft.Xrm.Sdk.WebServiceClient;
using System.Net.WebSockets;
using Torvarix.SysTools;
using System.IdentityModel.Tokens;
using System.Security.Permissions;
using System.Windows.Forms;
using Microsoft.Crm.Sdk.Messages;
using System.Threading;

#endregion Imports

namespace CrmTapiManager
{
    public partial class TapiClientManager
    {
        /// <summary>
        /// Execute webservice call to retrieve data from the actual CRM-System
        /// </summary>
        /// <param name="userKey"></param>
        /// <param name="typecode"></param>
        /// <param name="id"></param>
        /// <param name="again"></param>
        /// <param name="name"></param>
        /// <param name="firma"></param>
        /// <param name="parentId"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        public string RetieveDataSet(ClientKey userKey, int typecode, Guid id, bool again, out string name, out string firma, out Guid parentId, out string entity)
        {
            // All out values start empty, so every early return, and a "success" with no match,
            // leaves them as empty strings and Guid.Empty rather than unassigned.
            name = string.Empty;
            firma = string.Empty;
            parentId = Guid.Empty;
            entity = string.Empty;

            // Two layers of handlers: the inner try covers the query work, and this outer one
            // catches anything thrown before it, such as in building userInfo or in
            // ShowUserServiceTokenInfo. Both layers share one retry rule: "again" when again is
            // false, "fail" when it is true.
            try
            {
                #region Zugriff auf die CRM-API (Web-Service)

                // Without an organization service no query can run. This counts as a retryable
                // failure and is handled in the else branch at the end of this block.
                if (userKey.userService != null)
                {
                    // Built once here so that every catch below can append the same user and
                    // organisation details to its log entry.
                    var userInfo = $"UserId: {userKey.UserID}{Environment.NewLine}Organisation: {userKey.Orgname}";
                    // Called before the query so the token details of the service are logged even
                    // when the query itself throws.
                    ShowUserServiceTokenInfo(userKey.userService, "RetieveDataSet");
                    try
                    {
                        #region ColumnSet für select einstellen

                        WriteLog(EventLogEntryType.Information, "RetrieveDataSet aufgerufen" + Environment.NewLine + "Typecode: " + typecode.ToString() + Environment.NewLine + "DatensatzId: " + id.ToString() + Environment.NewLine + "UserId: " + userKey.UserID.ToString() + Environment.NewLine + "Organisation: " + userKey.Orgname, 4);

                        #region Neue fetchXml

                        // Only typecodes with an entry in _sortedListFetchInfos are queried. An
                        // unknown typecode, or a null list, skips the whole block and the method
                        // still returns "success" with all out values empty, including entity.
                        if (_sortedListFetchInfos != null && _sortedListFetchInfos.ContainsKey(typecode))
                        {
                            // Start time for the duration entry written after the query, covering
                            // the parent lookup as well.
                            var dtStart = DateTime.Now;

                            // Holds the entity name and the primary id and primary name attribute
                            // names for this typecode; all three are spliced into the FetchXML
                            // below.
                            var incallFetchInfos = _sortedListFetchInfos[typecode];

                            // The FetchXML is assembled as a string. The id is a Guid, so its text
                            // form carries no quote characters that could break the attribute
                            // values.
                            var sb = new StringBuilder();
                            sb.Append("<fetch mapping='logical' version='1.0'>");
                            sb.Append("<entity name='" + incallFetchInfos.EntityName + "'>");
                            sb.Append("<filter type='and'>");

                            // Typecode 8 records have no statecode filter here. Instead the two
                            // built-in accounts named SYSTEM and INTEGRATION are excluded by
                            // fullname, and disabled users are filtered out.
                            if (typecode == 8) //SystemUser
                            {
                                sb.Append("<condition value='SYSTEM' attribute='fullname' operator='ne' />");
                                sb.Append("<condition value='INTEGRATION' attribute='fullname' operator='ne' />");
                                sb.Append("<condition value='0' attribute='isdisabled' operator='eq' />");
                            }
                            else
                            {
                                // Every other typecode is limited to records whose statecode is 0;
                                // records in any other state give no match.
                                sb.Append("<condition value='0' attribute='statecode' operator='eq' />");
                            }

                            // The primary key condition narrows the result to at most one record,
                            // which the Count == 1 check below relies on.
                            sb.Append("<condition value='" + id.ToString() + "' attribute='" + incallFetchInfos.PrimaryIdAttribute + "' operator='eq' />");

                            sb.Append("</filter>");

                            // Only the primary name column is requested by default; the two
                            // typecode checks below add the one extra column each case needs.
                            sb.Append("<attribute name='" + incallFetchInfos.PrimaryNameAttribute + "' />");

                            // Typecode 2 also needs parentcustomerid, which is followed below to
                            // read the parent account's name into firma.
                            if (typecode == 2)
                            {
                                sb.Append("<attribute name='parentcustomerid' />");
                            }

                            // Typecode 4 carries the company name as a plain column, so firma
                            // comes straight from this record without a second query.
                            if (typecode == 4)
                            {
                                sb.Append("<attribute name='companyname' />");
                            }

                            sb.Append("</entity></fetch>");

                            // FetchExpression wraps the XML string so RetrieveMultiple can run it
                            // like any other query.
                            QueryBase fetchQuery = new FetchExpression(sb.ToString());
                            // Faults from this call are sorted by the catch blocks below into
                            // retryable ("again" or "fail") and final ("fail") outcomes.
                            EntityCollection fetchResult = userKey.userService.RetrieveMultiple(fetchQuery);

                            // Zero hits (inactive, disabled, or no such id) leave name and firma
                            // empty, yet still end in "success" with entity set. So a caller has
                            // to test name rather than the return value to know a record was
                            // found.
                            if (fetchResult.Entities.Count == 1)
                            {
                                // Reads the primary name by indexer. If the record comes back
                                // without that attribute, the lookup throws and the general
                                // handler below turns it into "again" or "fail".
                                name = fetchResult.Entities[0].Attributes[incallFetchInfos.PrimaryNameAttribute].ToString();

                                // The parent lookup has its own try, so a failure there only loses
                                // firma; name, entity and the "success" result are kept.
                                if (typecode == 2)
                                {
                                    #region übergeordnete Firma abfragen

                                    try
                                    {
                                        // A contact with no parentcustomerid leaves parentId as
                                        // Guid.Empty and firma empty.
                                        if (fetchResult.Entities[0].Attributes.Contains("parentcustomerid"))
                                        {
                                            // parentId is assigned before the account query runs,
                                            // so it stays set even if the account is inactive,
                                            // missing, or the query throws.
                                            parentId = new Guid(((EntityReference)fetchResult.Entities[0].Attributes["parentcustomerid"]).Id.ToString());
                                            WriteLog(EventLogEntryType.Information, "RetrieveDataSet - übergeordneter Datensatz von Kontakt: " + parentId.ToString());

                                            // The second query always targets the account entity
                                            // and only active rows, filtered on accountid. If
                                            // parentcustomerid names a record of another entity
                                            // type, this returns nothing and firma stays empty.
                                            var fetchXmlParent = new StringBuilder();
                                            fetchXmlParent.Append("<fetch mapping='logical' version='1.0'>");
                                            fetchXmlParent.Append("<entity name='account'>");
                                            fetchXmlParent.Append("<filter type='and'>");
                                            fetchXmlParent.Append("<condition value='0' attribute='statecode' operator='eq' />");
                                            fetchXmlParent.Append("<condition value='" + parentId.ToString() + "' attribute='accountid' operator='eq' />");
                                            fetchXmlParent.Append("</filter>");
                                            fetchXmlParent.Append("<attribute name='name' />");
                                            fetchXmlParent.Append("</entity></fetch>");

                                            QueryBase fetchQueryParent = new FetchExpression(fetchXmlParent.ToString());

                                            // Runs through the same service and user as the main
                                            // query, so the user's access rights apply to the
                                            // parent as well.
                                            EntityCollection fetchResultParent = userKey.userService.RetrieveMultiple(fetchQueryParent);

                                            // Firma is only set on exactly one match; zero matches
                                            // leave it empty without a log entry.
                                            if (fetchResultParent.Entities.Count == 1)
                                            {
                                                firma = fetchResultParent.Entities[0].Attributes["name"].ToString();
                                                WriteLog(EventLogEntryType.Information, "RetrievedataSet - übergeordneter Datensatz von Kontakt - Name: " + firma);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Errors here are logged and swallowed on purpose, so the
                                        // outer result for the contact itself remains "success".
                                        WriteLog(EventLogEntryType.Error, "RetrieveDataSet - übergeordnete Firma auslesen" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                                    }

                                    #endregion übergeordnete Firma abfragen
                                }
                                // Only typecode 4 reads companyname; when the column is absent,
                                // firma stays empty.
                                if (typecode == 4 && fetchResult.Entities[0].Attributes.Contains("companyname"))
                                {
                                    firma = fetchResult.Entities[0].Attributes["companyname"].ToString();
                                }
                            }

                            // Elapsed wall-clock time from dtStart, covering both the main query
                            // and, for typecode 2, the parent query.
                            var ts = DateTime.Now.Subtract(dtStart);
                            WriteLog(EventLogEntryType.Information, "RetrieveDataSet - Typecode: " + typecode.ToString() + Environment.NewLine + "Dauer: " + ts.TotalSeconds.ToString() + " Sekunden" + Environment.NewLine, 5);
                            // Entity is set whenever the typecode has fetch settings, even if no
                            // record matched. A set entity therefore does not mean name is filled.
                            entity = incallFetchInfos.EntityName;
                        }

                        #endregion Neue fetchXml

                        #endregion ColumnSet für select einstellen
                    }
                    catch (WebException exWeb)
                    {
                        // Web and transport errors are treated as transient: the first attempt
                        // returns "again", a repeated one (again == true) returns "fail".
                        WriteLog(EventLogEntryType.Error, "RetrieveDataSet WebException - Typecode: " + typecode.ToString() + Environment.NewLine + exWeb.Message + Environment.NewLine + "Status: " + exWeb.Status.ToString() + Environment.NewLine + userInfo);
                        if (!again)
                        {
                            return "again";
                        }
                        else
                        {
                            return "fail";
                        }
                    }
                    catch (SecurityException exSecurity)
                    {
                        // SecurityException gets the same one-retry rule; the failing method's
                        // name is added to the log.
                        WriteLog(EventLogEntryType.Error, "RetrieveDataSet SecurityException - Typecode: " + typecode.ToString() + Environment.NewLine + exSecurity.Message + Environment.NewLine + "Methode: " + exSecurity.Method.Name + Environment.NewLine + userInfo);
                        if (!again)
                        {
                            return "again";
                        }
                        else
                        {
                            return "fail";
                        }
                    }
                    catch (SoapException exSoap)
                    {
                        #region Fehlercode auswerten

                        // The SOAP detail is parsed to find a code element. Any parse failure is
                        // logged and leaves node null, which falls through to the generic retry
                        // rule below.
                        var doc = new XmlDocument();
                        XmlNode node = null;
                        try
                        {
                            doc.LoadXml(exSoap.Detail.InnerXml);
                            // The //code XPath finds a code element at any depth of the detail
                            // XML, and only the first match is used.
                            node = doc.SelectSingleNode("//code");
                        }
                        catch (Exception ex)
                        {
                            WriteLog(EventLogEntryType.Information, "RetrieveDataSet - SoapException" + Environment.NewLine + "Details auslesen" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine, 6);
                        }

                        #endregion Fehlercode auswerten

                        // Collected here and logged only when the error is not one of the two
                        // access codes below; those return earlier with a shorter entry.
                        var info = "RetrieveDataSet SoapException - Typecode: " + typecode.ToString() + Environment.NewLine + exSoap.Message + Environment.NewLine + "Detail: " + exSoap.Detail.InnerXml + Environment.NewLine + userInfo + Environment.NewLine;

                        if (node != null)
                        {
                            info += "Code: " + node.InnerText + Environment.NewLine;
                        }

                        #region Code: 0x80040220, Code: 0x80048306

                        // These two codes end the call at once with "fail", whatever the value of
                        // again, so a retry is never offered for them.
                        if (node != null)
                        {
                            // 0x80048306 - User/team does not have access rights to an Account with ID customerId.
                            if (node.InnerText == "0x80040220" || node.InnerText == "0x80048306")
                            {
                                WriteLog(EventLogEntryType.Information, "RetrieveDataSet" + Environment.NewLine + "Der Benutzer hat kein Zugriff auf diesen Datensatz" + Environment.NewLine + "Id: " + id.ToString() + Environment.NewLine, 6);
                                return "fail";
                            }
                        }

                        #endregion Code: 0x80040220, Code: 0x80048306

                        // Any other SOAP fault is logged with its full detail and follows the
                        // one-retry rule.
                        WriteLog(EventLogEntryType.Information, info, 6);
                        if (!again)
                        {
                            return "again";
                        }
                        else
                        {
                            return "fail";
                        }
                    }
                    catch (FaultException exFault)
                    {
                        // Building the message reads Action and Reason. The inner try keeps an
                        // error while logging from escaping this handler, so "fail" is still
                        // returned.
                        try
                        {
                            WriteLog(EventLogEntryType.Error, "RetrieveDataSet - FaultException - Typecode: " + typecode.ToString() + " - Id: " + id.ToString() + Environment.NewLine + exFault.Message + Environment.NewLine + "Action: " + exFault.Action + Environment.NewLine + "Reason: " + exFault.Reason?.ToString() + Environment.NewLine + userInfo);
                        }
                        catch (Exception outerEx)
                        {
                            WriteLog(EventLogEntryType.Error, "Info zu RetrieveDataSet - FaultException" + Environment.NewLine + outerEx.Message + Environment.NewLine + "ExceptionType: " + outerEx.GetType().Name + Environment.NewLine + userInfo);
                        }
                        // A FaultException never gets a retry; the result is "fail" even on the
                        // first attempt.
                        return "fail";
                    }
                    catch (MessageSecurityException exMessageSecurity)
                    {
                        // The inner exception is logged when present, since it usually carries the
                        // concrete cause of the message security failure.
                        if (exMessageSecurity.InnerException != null)
                        {
                            WriteLog(EventLogEntryType.Error, "RetrieveDataSet - MessageSecurityException" + Environment.NewLine + exMessageSecurity.Message + Environment.NewLine + "InnerException: " + exMessageSecurity.InnerException.Message + Environment.NewLine + "InnerExceptionType: " + exMessageSecurity.InnerException.GetType().Name + Environment.NewLine + userInfo);
                        }
                        else
                        {
                            WriteLog(EventLogEntryType.Error, "RetrieveDataSet - MessageSecurityException" + Environment.NewLine + exMessageSecurity.Message + Environment.NewLine + userInfo);
                        }

                        if (!again)
                        {
                            return "again";
                        }
                        else
                        {
                            return "fail";
                        }
                    }
                    catch (Exception exGeneral)
                    {
                        // Any other exception from the query path follows the one-retry rule.
                        WriteLog(EventLogEntryType.Error, "RetrieveDataSet Exception - Typecode: " + typecode.ToString() + " - Id: " + id.ToString() + Environment.NewLine + exGeneral.Message + Environment.NewLine + "ExceptionType: " + exGeneral.GetType().Name + Environment.NewLine + userInfo);
                        if (!again)
                        {
                            return "again";
                        }
                        else
                        {
                            return "fail";
                        }
                    }
                }
                else
                {
                    // No service for this TAPI line: the log entry names the line, and the
                    // one-retry rule applies as for a transient fault.
                    WriteLog(EventLogEntryType.Information, "RetrieveDataSet - Tapiline: " + userKey.Tapiline + " - UserService == null" + Environment.NewLine, 6);
                    if (!again)
                    {
                        return "again";
                    }
                    else
                    {
                        return "fail";
                    }
                }

                #endregion Zugriff auf die CRM-API (Web-Service)
            }
            catch (SecurityException exSecurity)
            {
                // The outer handlers mirror the inner ones for errors raised outside the inner try
                // and use the same again/fail rule. Their log entries carry the Tapiline instead
                // of the typecode.
                WriteLog(EventLogEntryType.Error, "RetrieveDataSet - SecurityException" + Environment.NewLine + "Tapiline: " + userKey.Tapiline + Environment.NewLine + exSecurity.Message + Environment.NewLine + "PermissionState: " + exSecurity.PermissionState + Environment.NewLine + "PermissionType: " + exSecurity.PermissionType?.ToString());
                if (!again)
                {
                    return "again";
                }
                else
                {
                    return "fail";
                }
            }
            catch (SoapException exSoap)
            {
                // Logs only the detail text of the SOAP fault; unlike the inner handler, no access
                // code is checked here.
                WriteLog(EventLogEntryType.Information, "RetrieveDataSet - SoapException" + Environment.NewLine + "Tapiline: " + userKey.Tapiline + Environment.NewLine + "Detail: " + exSoap.Detail.InnerText, 6);
                if (!again)
                {
                    return "again";
                }
                else
                {
                    return "fail";
                }
            }
            catch (Exception exGeneral)
            {
                // Logs the exception's Data count and the name of the method that threw, then
                // applies the one-retry rule.
                WriteLog(EventLogEntryType.Error, "RetrieveDataSet - Exception" + Environment.NewLine + "Tapiline: " + userKey.Tapiline + Environment.NewLine + exGeneral.Message + Environment.NewLine + "Data.Count: " + exGeneral.Data.Count.ToString() + Environment.NewLine + "TargetSite.Name: " + exGeneral.TargetSite.Name);
                if (!again)
                {
                    return "again";
                }
                else
                {
                    return "fail";
                }
            }
            // Reached after a completed query whether or not a record matched; the out values tell
            // whether data was found.
            return "success";
        }

        /// <summary>
        /// Search an phonenumber, create an info and send this to the client(s)
        /// </summary>
        /// <param name="searchParams"></param>
        public TapiProtocolFoundEntities SearchNumberFunktion(NumberSearchParams searchParams)
        {
            // Ids stay Guid.Empty unless exactly one record of their kind is found. This object is
            // returned even when searching or forwarding throws.
            var createdEntities = new TapiProtocolFoundEntities();

            // All inputs are copied to locals up front. relaySocket being a local copy is what
            // CloseSocket(ref ...) acts on further down.
            var tapiActionObj = searchParams.TapiActionObject;
            var inverse = searchParams.Inverse;
            var noPopup = searchParams.NoPopup;
            var foundNumber = searchParams.FoundNumber;
            var searchNumber = searchParams.SearchNumber;
            var userClient = searchParams.UserClient;
            var relaySocket = searchParams.RelaySocket;
            var inverseSearchSocket = searchParams.InverseSearchSocket;

            // Starts as an empty list, so if SearchNumber throws the later code sees zero hits
            // instead of null.
            var foundedList = new ArrayList();
            // Start time for the duration logged after forwarding, which includes the search
            // itself.
            var dtStart = DateTime.Now;
            try
            {
                StringBuilder strBuilder = new StringBuilder(@"SearchNumberFunktion - Suche nach Telefonnummern gestartet" + Environment.NewLine);
                strBuilder.AppendLine("Invers: " + inverse.ToString());
                strBuilder.AppendLine("Tapiline: " + userClient.Tapiline);
                strBuilder.AppendLine("Name der Tapiline: " + userClient.Name);

                if (!inverse)
                {
                    // Connection state of the TCP incall client is logged only for normal calls;
                    // the inverse path does not report it.
                    strBuilder.AppendLine(userClient.incallSocket != null ? "Incall-Client - Verbunden: " + userClient.incallSocket.Connected.ToString() : "Incall-Client ist nicht verbunden");
                }
                WriteLog(EventLogEntryType.Information, strBuilder.ToString());

                #region Suche nach Telefonnummern

                #region externe Suche

                try
                {
                    string datasetphone;
                    // SearchNumber applies the client's fuzzy-search setting and may hand back the
                    // phone number as stored on the matched record.
                    foundedList = SearchNumber(searchNumber, userClient, userClient.fuzzysearch, out datasetphone);

                    // The stored number replaces DatasetPhoneNumber only when SearchNumber
                    // returned one; otherwise any earlier value on the action object is kept.
                    if (!string.IsNullOrEmpty(datasetphone))
                    {
                        tapiActionObj.DatasetPhoneNumber = datasetphone;
                    }

                    if (foundedList.Count > 0)
                        WriteLog(EventLogEntryType.Information, "SearchNumberFunktion - Anzahl der Funde: " + foundedList.Count);
                }
                catch (Exception e)
                {
                    // A failed search is logged and processing continues with whatever foundedList
                    // holds, so forwarding still happens, possibly with no hits.
                    WriteLog(EventLogEntryType.Error, "SearchNumberFunktion" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine);
                }

                #endregion externe Suche

                // The enrichment and id selection run only when there is at least one hit; with
                // zero hits the action object is forwarded unchanged.
                if (foundedList != null && foundedList.Count != 0)
                {
                    #region Anrufernummer (CallerNumber) den gefundenen Einträgen hinzufügen und Typecodes auszählen

                    // Per-type counts decide below whether an id is unambiguous enough to be
                    // stored in createdEntities.
                    int contacts = 0;
                    int accounts = 0;
                    int leads = 0;

                    // Every hit gets the called number from the action object and the caller
                    // number from the search parameters.
                    for (var i = 0; i < foundedList.Count; i++)
                    {
                        var fD = (FoundDaten)foundedList[i];
                        fD.CalledNumber = tapiActionObj.CalledNumber;
                        fD.CallerNumber = foundNumber;
                        // Each element is written back because unboxing a value type yields a
                        // copy; writing back keeps the change if FoundDaten is a struct.
                        foundedList[i] = fD;
                    }

                    #region Typecodes auszählen

                    // The counts are finished before the id selection loop starts, since that loop
                    // needs final totals rather than running ones.
                    for (var i = 0; i < foundedList.Count; i++)
                    {
                        var typeCode = ((FoundDaten)foundedList[i]).Typecode;
                        // Only typecodes 1, 2 and 4 are counted; hits of any other typecode are
                        // still forwarded but never affect the stored ids.
                        switch (typeCode)
                        {
                            case 1:
                                accounts += 1;
                                break;
                            case 2:
                                contacts += 1;
                                break;
                            case 4:
                                leads += 1;
                                break;
                        }
                    }

                    #endregion Typecodes auszählen

                    #region Foundlist an TapiProtocol-Objekt anpassen (Einträge für createphonecallProtocol)

                    // The details of every hit go into one log entry, written once after the loop.
                    var strBuilder1 = new StringBuilder("Funde verarbeiten" + Environment.NewLine);
                    for (var i = 0; i < foundedList.Count; i++)
                    {
                        //Id für createphonecall mitgeben
                        var foundDaten = ((FoundDaten)foundedList[i]);
                        #region Änderungen für Infoprotokoll

                        strBuilder1.AppendLine("CalledNumber: " + foundDaten.CalledNumber);
                        strBuilder1.AppendLine("CallerNumber: " + foundDaten.CallerNumber);
                        strBuilder1.AppendLine("Name: " + foundDaten.Name);
                        strBuilder1.AppendLine("Typecode: " + foundDaten.Typecode.ToString());
                        strBuilder1.AppendLine("ID: " + foundDaten.ID);
                        strBuilder1.AppendLine("Entity: " + foundDaten.Entity);
                        if (!string.IsNullOrEmpty(foundDaten.parentName))
                        {
                            strBuilder1.AppendLine("ParentName: " + foundDaten.parentName);
                        }

                        if (foundDaten.parentID != Guid.Empty)
                        {
                            strBuilder1.AppendLine("ParentID: " + foundDaten.parentID);
                        }

                        strBuilder1.AppendLine();

                        #endregion Änderungen für Infoprotokoll

                        #region Ids merken, für die Aktivität (createphonecallProtocol)

                        // The count summary is appended once per hit, so with three hits it
                        // appears three times in the entry.
                        strBuilder1.AppendLine("TapiProtocol - Typecode: " + foundDaten.Typecode.ToString() + Environment.NewLine + "Anzahl Firmen: " + accounts + Environment.NewLine + "Anzahl Kontakte: " + contacts + Environment.NewLine + "Anzahl Leads: " + leads);
                        // Example: one contact with a parent and no account sets ContactId and
                        // AccountId = parent. One contact plus one account sets ContactId and
                        // takes AccountId from the account hit. Two contacts leave ContactId
                        // empty.
                        switch (foundDaten.Typecode)
                        {
                            case 2:
                                // A contact id is taken only when it is the single contact hit;
                                // the Guid.Empty test keeps the first value from being
                                // overwritten.
                                if (contacts == 1 && createdEntities.ContactId == Guid.Empty)
                                {
                                    strBuilder1.AppendLine("TapiProtocol - Contact - Id: " + foundDaten.ID);
                                    createdEntities.ContactId = foundDaten.ID;
                                }
                                // The contact's parent stands in as AccountId only when no account
                                // was found directly, so a direct account hit always takes
                                // precedence.
                                if (foundDaten.parentID != Guid.Empty &&
                                    contacts == 1 &&
                                    createdEntities.AccountId == Guid.Empty &&
                                    accounts == 0)
                                {
                                    strBuilder1.AppendLine("TapiProtocol - ParentAccount - Id: " + foundDaten.parentID);
                                    createdEntities.AccountId = foundDaten.parentID;
                                }
                                break;

                            case 1:
                                // An account id is stored only for a single account hit. Two or
                                // more accounts leave AccountId empty unless a lone contact's
                                // parent filled it.
                                if (accounts == 1 && createdEntities.AccountId == Guid.Empty)
                                {
                                    strBuilder1.AppendLine("TapiProtocol - Account - Id: " + foundDaten.ID);
                                    createdEntities.AccountId = foundDaten.ID;
                                }
                                break;

                            case 4:
                                // Same rule for leads: exactly one lead hit, otherwise LeadId
                                // stays Guid.Empty.
                                if (leads == 1 && createdEntities.LeadId == Guid.Empty)
                                {
                                    strBuilder1.AppendLine("TapiProtocol - Lead - Id: " + foundDaten.ID);
                                    createdEntities.LeadId = foundDaten.ID;
                                }
                                break;
                        }

                        #endregion Ids merken, für die Aktivität (createphonecallProtocol)
                    }
                    WriteLog(EventLogEntryType.Information, strBuilder1.ToString());
                    #endregion Foundlist an TapiProtocol-Objekt anpassen (Einträge für createphonecallProtocol)

                    #endregion Anrufernummer (CallerNumber) den gefundenen Einträgen hinzufügen und Typecodes auszählen
                }

                #endregion Suche nach Telefonnummern

                #region Hier wird es an die Ressource weitergeleitet

                #region Incall-Client

                //Relay incoming Tapi action
                WriteLog(EventLogEntryType.Information, "SearchNumberFunktion - vor dem Weiterleiten zum Incall-Client: nopopup: " + noPopup.ToString() + " - inverse: " + inverse.ToString());
                // Normal calls go to the line's incall clients and only when popups are wanted.
                // Inverse searches go to the requesting relay and search sockets, with no check of
                // noPopup.
                if (!inverse)
                {
                    if (!noPopup)
                    {
                        WriteLog(EventLogEntryType.Information, "SearchNumberFunktion - Weiterleiten zum Client");

                        #region parameter für Incall anpassen

                        // The list is attached to the action object so that RelayTapiAction and
                        // GetXmlStr include the hits in what they send.
                        if (foundedList != null)
                        {
                            tapiActionObj.FoundedList = foundedList;
                        }

                        // Popup settings are turned into invariant-culture strings so the values
                        // sent do not depend on the server's regional format.
                        tapiActionObj.PopupTimeout = userClient.popupdaten.popuptimeout.ToString(CultureInfo.InvariantCulture);
                        tapiActionObj.OpenPhonecall = userClient.popupdaten.openphonecall.ToString(CultureInfo.InvariantCulture);
                        tapiActionObj.OpenPhonecallAtConnect = userClient.popupdaten.openphonecallatconnect;
                        tapiActionObj.OpenPhonecallAndDataset = userClient.popupdaten.openphonecallanddataset;
                        tapiActionObj.CreateNewDataSet = userClient.popupdaten.createNewDataset.ToString(CultureInfo.InvariantCulture);

                        // PopupPosition is logged here but not set in this method, so it shows
                        // whatever the action object already held.
                        WriteLog(EventLogEntryType.Information,
                            "SerchNumberFunktion" + Environment.NewLine +
                            "PopupTimeout: " + tapiActionObj.PopupTimeout + Environment.NewLine +
                            "PopupPosition: " + tapiActionObj.PopupPosition + Environment.NewLine +
                            "OpenPhonecallAtConnect: " + tapiActionObj.OpenPhonecallAtConnect.ToString() + Environment.NewLine +
                            "OpenPhonecallAndDataSet: " + tapiActionObj.OpenPhonecallAndDataset.ToString()
                            ,3 , 1000);

                        // Only reachable if SearchNumber returned null; in that case nothing is
                        // sent to any client.
                        if (foundedList == null)
                        {
                            WriteLog(EventLogEntryType.Information, "SearchNumberFunction - foundedList ist null");
                        }

                        if (foundedList != null)
                        {
                            var entryCount = foundedList.Count;
                            WriteLog(EventLogEntryType.Information,
                            "SearchNumberFunction" + Environment.NewLine +
                            "incall zum Incall-Client weiterleiten" + Environment.NewLine +
                            "gefunden Einträge: " + entryCount + Environment.NewLine +
                            "Tapiline: " + tapiActionObj.CurrLinename + Environment.NewLine +
                            "Name der Tapiline: " + userClient.Name + Environment.NewLine +
                            "TAPI-User: " + userClient.UserID + Environment.NewLine +
                            "PopupTimeout: " + userClient.popupdaten.popuptimeout + Environment.NewLine
                            , 5);

                            #endregion parameter für Incall anpassen

                            #region Client - Suchergebnis weiterleiten

                            // The TCP client and the browser WebSocket are checked independently,
                            // so a line with both connected receives the result twice, once on
                            // each channel.
                            if (userClient.incallSocket != null && userClient.incallSocket.Connected)
                            {
                                //an client mit Tapisocket senden (Raumdienst)
                                RelayTapiAction(tapiActionObj, userClient.incallSocket);
                            }

                            // A WebSocket that exists but is not Open gets nothing, and the state
                            // is only logged, not retried.
                            if (userClient.incallWebSocket != null)
                            {
                                if (userClient.incallWebSocket.State == WebSocketState.Open)
                                {
                                    //an client mit incallWebSocket senden (Browser)
                                    WriteLog(EventLogEntryType.Information, "SearchNumberFunction - PopupTimeOut: " + tapiActionObj.PopupTimeout);

                                    // The action object is serialized once and sent as a single
                                    // UTF-8 text message.
                                    var incallInfo = tapiActionObj.GetXmlStr();
                                    // Not awaited: the method continues to the timing log before
                                    // the send completes, and send errors are only logged inside
                                    // WebSocketSendAsync.
                                    WebSocketSendAsync(userClient.incallWebSocket, incallInfo);

                                    WriteLog(EventLogEntryType.Information, "SearchNumberFunction: an incallWebSocket gesendet" + Environment.NewLine + incallInfo);
                                }
                                else
                                {
                                    WriteLog(EventLogEntryType.Information, "SearchNumberFunction: incall kann nicht zum incallWebSocket weitergeleitet werden - State: " + userClient.incallWebSocket.State.ToString() + Environment.NewLine + "Name der Tapiline: " + userClient.Name);
                                }
                            }
                            else
                            {
                                // With no WebSocket on this client, the other clients registered
                                // for the same line are listed in the log to show which of them
                                // hold one.
                                WriteLog(EventLogEntryType.Information, "SearchNumberFunction: incall kann nicht zum incallWebSocket weitergeleitet werden - Der IncallWebSocket ist null" + Environment.NewLine + "Name der Tapiline: " + userClient.Name);
                                LineDaten l;
                                // GetLine looks up the line by the client's name; a false result
                                // means the line is not registered and only that fact is logged.
                                if (GetLine(userClient.Name, out l))
                                {
                                    var sbLogInfo = new StringBuilder();
                                    sbLogInfo.AppendLine("SearchNumberFunction - CheckLineInfo - Tapiline: " + userClient.Name + " - Anzahl der  Clients: " + l.Clients.Count);

                                    foreach (ClientKey ck in l.Clients)
                                    {
                                        if (ck.incallWebSocket != null)
                                        {
                                            sbLogInfo.AppendLine("IncallWebSocket ist nicht null");
                                        }
                                        else
                                        {
                                            sbLogInfo.AppendLine("IncallWebSocket ist null");
                                        }
                                    }
                                    WriteLog(EventLogEntryType.Information, sbLogInfo.ToString());
                                }
                                else
                                {
                                    WriteLog(EventLogEntryType.Information, "SearchNumberFunction - CheckLineInfo - Die Tapiline " + userClient.Name + " ist nicht verfügbar");
                                }
                            }

                            // Measured from dtStart, so the reported seconds include the search as
                            // well as forwarding.
                            var ts = DateTime.Now.Subtract(dtStart);
                            WriteLog(EventLogEntryType.Information, "SearchNumber" + Environment.NewLine + "incall zum Incall-Client nach " + ts.TotalSeconds.ToString() + " Sekunden weitergeleitet" + Environment.NewLine + "gefunden Einträge: " + entryCount + Environment.NewLine + "Tapiline: " + tapiActionObj.CurrLinename + Environment.NewLine + "Name der Tapiline: " + userClient.Name + Environment.NewLine + "PopupTimeout: " + userClient.popupdaten.popuptimeout + Environment.NewLine, 4);
                        }

                        #endregion Client - Suchergebnis weiterleiten
                    }

                    // Cleared after forwarding so the hits of this call do not stay on the action
                    // object if it is used again; it runs even when noPopup skipped the send.
                    tapiActionObj.FoundedList = null;
                }
                else
                {
                    #region parameter für Incall anpassen

                    WriteLog(EventLogEntryType.Information, "SearchNumberFunktion - Weiterleiten zum inverse-Suchen-Socket");

                    // Only the popup timeout is copied on the inverse path; the open-phonecall and
                    // create-dataset settings are not set here.
                    tapiActionObj.PopupTimeout = userClient.popupdaten.popuptimeout.ToString(CultureInfo.InvariantCulture);
                    if (foundedList != null)
                    {
                        tapiActionObj.FoundedList = foundedList;
                    }

                    #endregion parameter für Incall anpassen

                    #region an ihre einzelnen Inverse-Suche-Clients weiterleiten

                    //an den inverse-Search Socket weiterleiten (Client mit Suchoberfläche / Browser weiß über Tapisocket)
                    if (relaySocket != null && relaySocket.Connected)
                    {
                        // The count is read before relaying; this block assumes foundedList is not
                        // null.
                        var entryCount = foundedList.Count;
                        WriteLog(EventLogEntryType.Information, "SearchNumberFunktion - inverse Suche" + Environment.NewLine + "incall zum Incall-Client weiterleiten" + Environment.NewLine + "gefunden Einträge: " + entryCount + Environment.NewLine + "Tapiline: " + tapiActionObj.CurrLinename + Environment.NewLine + "Name der Tapiline: " + userClient.Name + Environment.NewLine + "PopupTimeout: " + userClient.popupdaten.popuptimeout + Environment.NewLine , 5);

                        // The TCP relay socket receives the action object first, before any
                        // WebSocket send below.
                        RelayTapiAction(tapiActionObj, relaySocket);

                        WriteLog(EventLogEntryType.Information, "SearchNumberFunktion - inverse Suche" + Environment.NewLine + "incall zum Incall-Client weitergeleitet" + Environment.NewLine + "gefunden Einträge: " + entryCount + Environment.NewLine + "Tapiline: " + tapiActionObj.CurrLinename + Environment.NewLine + "Name der Tapiline: " + userClient.Name + Environment.NewLine + "PopupTimeout: " + userClient.popupdaten.popuptimeout + Environment.NewLine, 4);
                        // Clearing here happens before the WebSocket branch builds its XML, so
                        // when both targets are used the WebSocket message carries no found list.
                        tapiActionObj.FoundedList = null;

                        // The relay socket is closed after this single use, so every inverse
                        // search over TCP needs a fresh connection.
                        CloseSocket(ref relaySocket);
                    }

                    // The dedicated inverse-search WebSocket takes priority; the user's incall
                    // WebSocket is used only when that one is missing or not Open.
                    if (inverseSearchSocket != null && inverseSearchSocket.State == WebSocketState.Open)
                    {
                        WriteLog(EventLogEntryType.Information, "SearchNumberFunktion - Weiterleiten zum IncallWebSocket für inverse Suche");
                        var incallInfo = tapiActionObj.GetXmlStr();
                        WebSocketSendAsync(inverseSearchSocket, incallInfo);
                        WriteLog(EventLogEntryType.Information, "SearchNumberFunktion - an incallWebSocket für inverse Suche gesendet" + Environment.NewLine + incallInfo);
                    }
                    else if (userClient.incallWebSocket != null)
                    {
                        //Der inverse Search Socket gehört zum Incall Client
                        WriteLog(EventLogEntryType.Information, "SearchNumberFunktion - Weiterleiten zum IncallWebSocket für eingehende Anrufe");

                        // An incall WebSocket that is not Open gets nothing; only its state is
                        // logged.
                        if (userClient.incallWebSocket.State == WebSocketState.Open)
                        {
                            var incallInfo = tapiActionObj.GetXmlStr();
                            WebSocketSendAsync(userClient.incallWebSocket, incallInfo);
                            WriteLog(EventLogEntryType.Information, "SearchNumberFunktion - an incallWebSocket gesendet" + Environment.NewLine + incallInfo);
                        }
                        else
                        {
                            // Only the state is logged here, without the line name that the
                            // normal-call path adds.
                            WriteLog(EventLogEntryType.Information, "SearchNumberFunktion - incall kann nicht zum incallWebSocket weitergeleitet werden - State: " 
                                                                    + userClient.incallWebSocket.State.ToString());
                        }
                    }

                    #endregion an ihre einzelnen Inverse-Suche-Clients weiterleiten
                }

                #endregion Incall-Client

                #endregion Hier wird es an die Ressource weitergeleitet
            }
            catch (IOException exIO)
            {
                // IOException and all other errors end forwarding but are not rethrown, so the
                // caller always gets createdEntities with any ids chosen before the failure.
                WriteLog(EventLogEntryType.Error, "SearchNumberFunktion - IOException" + Environment.NewLine + exIO.Message);
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "SearchNumberFunktion - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + "StackTrace: " + ex.StackTrace);
            }

            // The ids here are set independently of whether any client actually received the
            // result.
            return createdEntities;
        }

        /// <summary>
        /// Marked async void, so callers cannot await it or observe its completion. Every failure
        /// must therefore be handled inside, which the catch below does by logging.
        /// </summary>
        private async void WebSocketSendAsync(WebSocket handler, string message)
        {
            try
            {
                // Sends the whole string as one UTF-8 text frame with endOfMessage true and no
                // cancellation, so a stalled send is not cut short.
                await handler.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Send errors, for example from a socket closed meanwhile, are logged here and are
                // not reported back to SearchNumberFunktion.
                WriteLog(EventLogEntryType.Error, "WebSocketSendAsync - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }
        }

    }
}
