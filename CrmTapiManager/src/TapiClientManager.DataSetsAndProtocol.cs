/*
 * Creates and updates records through the shared organizationService of the Xrm SDK. It writes two
 * kinds of donau_tapiinterface records (standard and location), name/value entries in
 * donau_configuration, and one donau_tapiprotocol call-log record per call, and it moves a user's
 * link from one tapiinterface record to another. A call's record is created by NewProtocol when
 * the call is offered, and its id comes back to the caller. UpdateProtocol, called directly or
 * through UpdateProtocolThread, later writes the connected time, or on "disconnected" the end time
 * and a duration. That duration is measured from the connecting time that RetrieveConnectingTime
 * reads back through the user's own service. The methods shown catch their exceptions and report
 * them through WriteLog, so callers learn of failure only from a Guid.Empty or default return
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Security.Principal;
using System.Diagnostics;

using Microsoft.Win32;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

using System.Resources;

namespace CrmTapiManager
{
    public partial class TapiClientManager
    {
        /// <summary>
        /// Builds a donau_tapiinterface entity named "Standard" that holds the given port and
        /// manager string, creates it and returns the id the server assigns. On any failure it logs
        /// and returns Guid.Empty, so callers must test the result for Guid.Empty instead of
        /// catching exceptions.
        /// </summary>
        public Guid NewStandardDataSet(int userPort, string tapiManager) 
        {
            // Logged before the try, so the call and its arguments are recorded even when creation
            // fails.
            WriteLog(EventLogEntryType.Information, "NewStandardDataSet aufgerufen - TapiPort: " + userPort.ToString() + " - TapiManager: " + tapiManager);
            try
            {
                Microsoft.Xrm.Sdk.Entity tapiInterface = new Microsoft.Xrm.Sdk.Entity("donau_tapiinterface");
                tapiInterface["donau_name"] = "Standard";
                // The config type comes from StandardDatenSetType.Standard; this field is what
                // tells these records apart from the location records built in NewLocationDataSet,
                // which use StandardDatenSetType.Location.
                tapiInterface["donau_configtype"] = new Microsoft.Xrm.Sdk.OptionSetValue(StandardDatenSetType.Standard);
                tapiInterface["donau_inport"] = userPort;
                tapiInterface["donau_tapimanager"] = tapiManager;
                // Create returns the new record's id; this is the only path that returns a
                // non-empty Guid.
                return organizationService.Create(tapiInterface);
            }
            catch (SoapException sex)
            {
                // A SoapException gets its own branch so that the XML of its Detail element is
                // written to the log along with the message.
                WriteLog(EventLogEntryType.Error, "NewTapiInterfaceStandardDataSet - SoapException" + System.Environment.NewLine + sex.Message + System.Environment.NewLine + "Details: " + sex.Detail.InnerXml);
                return Guid.Empty;
            }
            catch (Exception e)
            {            
                // Every other exception type is logged by name and message, and the method still
                // returns Guid.Empty instead of rethrowing.
                WriteLog(EventLogEntryType.Error, "NewTapiInterfaceStandardDataSet" + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name + System.Environment.NewLine + e.Message);
                return Guid.Empty;
            }            
        }

        /// <summary>
        /// Clears the parent lookup of one donau_tapiinterface record. An empty id does nothing.
        /// Errors are only logged, so the caller gets no sign of whether the parent was removed.
        /// </summary>
        private void UpdateStandardDataSet(Guid id)
        {
            try
            {
                if (id != Guid.Empty)
                {
                    // The entity carries only its id and the one attribute below; an Update with
                    // this sparse entity changes only the attributes present, so every other field
                    // of the record keeps its value.
                    Microsoft.Xrm.Sdk.Entity tapiInterface = new Microsoft.Xrm.Sdk.Entity("donau_tapiinterface");
                    tapiInterface["donau_tapiinterfaceid"] = id;
                    // Assigning null to the lookup and sending it in an Update clears the stored
                    // reference, instead of leaving it untouched.
                    tapiInterface["donau_parentid"] = null;
                    organizationService.Update(tapiInterface);
                    WriteLog(EventLogEntryType.Information, "UpdateStandardDataSet - übergeordneten Datensatz entfernt" + System.Environment.NewLine + "Id: " + id.ToString());           
                }
            }
            catch (Exception e)
            {
                WriteLog(EventLogEntryType.Error, "UpdateStandardDataSet - übergeordneten Datensatz entfernen - ExceptionType: " + e.GetType().Name + System.Environment.NewLine + e.Message);
            }
        }

        /// <summary>
        /// Creates one donau_configuration record holding a name and a string value. There is no
        /// check for an existing name, so two calls with the same name create two records. The new
        /// id is discarded and failures are only logged, so the caller cannot tell whether the
        /// entry was saved.
        /// </summary>
        public void NewConfigDataSet(string name, string value)
        {
            try
            {
                Microsoft.Xrm.Sdk.Entity entConfig = new Microsoft.Xrm.Sdk.Entity("donau_configuration");
                entConfig["donau_name"] = name; 
                // The application option is always the fixed value 946410002, so every record made
                // here falls under that same option.
                entConfig["donau_application_opt"] = new Microsoft.Xrm.Sdk.OptionSetValue(946410002);
                entConfig["donau_value_str"] = value;
                organizationService.Create(entConfig);
            }
            catch (Exception e)
            {
                WriteLog(EventLogEntryType.Error, "NewConfigDataSet" + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name + System.Environment.NewLine + e.Message);
            }
        }       
        
        /// <summary>
        /// Creates a donau_tapiinterface record named "Standort" with location defaults, optionally
        /// under a parent record, and returns its id or Guid.Empty on failure.
        /// </summary>
        public Guid NewLocationDataSet(Guid parent)
        {
            try 
	        {	            
                Microsoft.Xrm.Sdk.Entity tapiInterface = new Microsoft.Xrm.Sdk.Entity("donau_tapiinterface");
                tapiInterface["donau_name"] = "Standort";
                tapiInterface["donau_configtype"] = new Microsoft.Xrm.Sdk.OptionSetValue(StandardDatenSetType.Location);
                // With an empty parent the lookup is left unset, so the record is created without
                // a parent rather than with a reference to an empty id.
                if (parent != Guid.Empty)
	            {
                    tapiInterface["donau_parentid"] = new Microsoft.Xrm.Sdk.EntityReference("donau_tapiinterface", parent);
	            }
                // These four defaults are written on every new location record and no parameter
                // changes them here: country code 49, national and international prefix "0", and 3
                // for donau_maxleninternnumber.
                tapiInterface["donau_countrycode"] = 49; 
                tapiInterface["donau_nationalprefix"] = "0"; 
                tapiInterface["donau_internationalprefix"] = "0"; 
                tapiInterface["donau_maxleninternnumber"] = 3; 
                // The id is kept in a local variable so that the log entry can be written before
                // it is returned.
                Guid newId = organizationService.Create(tapiInterface);
                WriteLog(EventLogEntryType.Information, "Standortdatensatz in der Entität TapiInterface angelegt" + System.Environment.NewLine);
                return newId;
	        }
            catch (SoapException sex)
            {
                // As in NewStandardDataSet, the SOAP fault detail XML is logged and Guid.Empty is
                // returned.
                WriteLog(EventLogEntryType.Error, "NewTapiInterfaceLocalDataSet - SoapException" + System.Environment.NewLine + sex.Message + System.Environment.NewLine + "Details: " + sex.Detail.InnerXml);
                return Guid.Empty;
            }
            catch (Exception e)
            {                
                WriteLog(EventLogEntryType.Error, "NewLocationDataSet" + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name + System.Environment.NewLine + e.Message);
                return Guid.Empty;
            }            
        }       
        
        #region "New Protocol"

        /// <summary>
        /// Looks up the uilanguageid of the user's usersettings row with a FetchXML query and
        /// returns it as a string. It falls back to "1033" when no row or more than one row comes
        /// back, when the attribute is absent, or when the query throws.
        /// </summary>
        public string GetUserLanguage(ClientKey userClient)
        {
            // The default that every fallback path returns; it is replaced only on the single
            // success path.
            string userLCID = "1033";
            try
            {
                // The user id is put into the condition with Guid.ToString, which gives the
                // standard hyphenated form that FetchXML accepts for an id.
                string query = "<fetch mapping='logical' version='1.0'><entity name='usersettings'><attribute name='uilanguageid' /><filter type='and'><condition attribute='systemuserid' operator='eq' value='" + userClient.UserID.ToString() + "' /></filter></entity></fetch>";
                EntityCollection userSettings = organizationService.RetrieveMultiple(new Microsoft.Xrm.Sdk.Query.FetchExpression(query));
                // Exactly one row is required; zero rows or two rows both fall through to the
                // default, so an empty result yields "1033".
                if (userSettings.Entities.Count == 1)
                {
                    if (userSettings.Entities[0].Contains("uilanguageid"))
                    {
                        // The attribute's value is turned into text with ToString, so the caller
                        // receives a string and must parse it itself if it needs a number.
                        string language = userSettings.Entities[0].Attributes["uilanguageid"].ToString();
                        WriteLog(EventLogEntryType.Information, "GetUserLanguage - LCID: " + language);
                        return language;
                    }
                }
            }
            catch (Exception e)
            {
                WriteLog(EventLogEntryType.Error, "GetUserLanguage - Exception - " + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name + System.Environment.NewLine);
            }
            // Reached after a caught exception as well as after an empty or ambiguous result, so
            // both cases log and return the default.
            WriteLog(EventLogEntryType.Information, "GetUserLanguage - DefaultValue-LCID: " + userLCID);
            return userLCID;
        }               

        /// <summary>
        /// Creates the donau_tapiprotocol record for one call and returns its id. The return is
        /// Guid.Empty when the user id is empty or creation fails. Log lines are gathered in sb and
        /// written as a single entry at the end, so one call produces one information entry plus
        /// any error entries.
        /// </summary>
        public Guid NewProtocol(TapiAction tapiActionObj, ClientKey userKey, string number, string direction, TapiProtocolFoundEntities foundEntities)
        {
            string linename = tapiActionObj.CurrLinename;
            string partyline = string.Empty;
            StringBuilder sb = new StringBuilder();
            
            // The party line depends on direction: "in" takes CalledNumber, "out" takes
            // CallerNumber, and any other value leaves it an empty string. The separate number
            // argument is stored as given.
            if (direction == "in")
            {
                partyline = tapiActionObj.CalledNumber;
            }
            else if (direction == "out") 
            {
                partyline = tapiActionObj.CallerNumber;
            }

            // new Guid() equals Guid.Empty, so the method returns an empty id unless the create
            // request below succeeds.
            Guid protId = new Guid();

            // Without a user id nothing is created and sb stays empty, yet the empty log entry at
            // the end is still written.
            if (userKey.UserID != Guid.Empty)
            {
                sb.AppendLine("NewProtocol - " + linename);
                if (!string.IsNullOrEmpty(userKey.Orgname))
                {
                    sb.AppendLine("NewProtocol - Organization: " + userKey.Orgname);
                }
                sb.AppendLine("NewProtocol - Number: " + number);
                sb.AppendLine("NewProtocol - Partyline: " + partyline); 
                sb.AppendLine("NewProtocol - Protocol-Extention: " + userKey.protocolExtention.ToString());
                try
                {                                                         
                    Microsoft.Xrm.Sdk.Entity newProtocol = new Microsoft.Xrm.Sdk.Entity("donau_tapiprotocol");

                    // set OwnerID
                    try
                    {  
                        // Owner is set to the systemuser from the client key, so the record is
                        // owned by the user whose line took the call.
                        newProtocol["ownerid"] = new Microsoft.Xrm.Sdk.EntityReference("systemuser", userKey.UserID);
                    }
                    catch (Exception e)
                    {
                        WriteLog(EventLogEntryType.Error, "NewProtocol - SetOwner" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name);
                    }

                    // set data
                    try
                    {
                        // donau_direction is true only for "out"; "in" and any unknown direction
                        // both store false.
                        if (direction == "in")
                        {
                            newProtocol["donau_direction"] = false;
                        }
                        else if (direction == "out")
                        {
                            newProtocol["donau_direction"] = true;
                        }
                        else
                        {
                            newProtocol["donau_direction"] = false;
                        }

                        newProtocol["donau_partyline"] = partyline;
                        newProtocol["donau_tapiline"] = linename;
                        newProtocol["donau_number"] = number;
                        // The offering time is the local clock converted to UTC;
                        // RetrieveConnectingTime later reads this attribute back and logs it.
                        newProtocol["donau_offering"] = DateTime.Now.ToUniversalTime();

                        // The links to account, contact and lead are added only when
                        // protocolExtention equals 946410001. Each link is set on its own and only
                        // for a non-empty id; for example, an account found with no contact and no
                        // lead sets donau_account_id alone.
                        if (userKey.protocolExtention == 946410001)
                        {    
                            sb.AppendLine("NewProtocol - Set Protocol-Extention");
                            if (foundEntities.AccountId != Guid.Empty)
                            {
                                sb.AppendLine("NewProtocol - AccountId: " + foundEntities.AccountId.ToString());
                                newProtocol["donau_account_id"] = new Microsoft.Xrm.Sdk.EntityReference("account", foundEntities.AccountId);
                            }
                            else
                            {
                                sb.AppendLine("NewProtocol - Protocol-Extention: AccountId is empty.");
                            }
                            if (foundEntities.ContactId != Guid.Empty)
                            {
                                sb.AppendLine("NewProtocol - ContactId: " + foundEntities.ContactId.ToString());
                                newProtocol["donau_contact_id"] = new Microsoft.Xrm.Sdk.EntityReference("contact", foundEntities.ContactId);
                            }
                            else
                            {
                                sb.AppendLine("NewProtocol - Protocol-Extention: ContactId is empty.");
                            }
                            if (foundEntities.LeadId != Guid.Empty)
                            {
                                sb.AppendLine("NewProtocol - LeadId: " + foundEntities.LeadId.ToString());
                                newProtocol["donau_lead_id"] = new Microsoft.Xrm.Sdk.EntityReference("lead", foundEntities.LeadId);
                            }
                            else
                            {
                                sb.AppendLine("NewProtocol - Protocol-Extention: LeadId is empty.");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception while filling attributes is logged, but creation below
                        // still runs with whatever attributes had been set before it.
                        WriteLog(EventLogEntryType.Error, "NewProtocol - Exception" + System.Environment.NewLine + e.Message + System.Environment.NewLine);
                    }

                    try
                    {
                        // Creation goes through Execute with a CreateRequest, and the new id is
                        // read from the CreateResponse.
                        Microsoft.Xrm.Sdk.Messages.CreateRequest createRequest = new Microsoft.Xrm.Sdk.Messages.CreateRequest
                        {
                            Target = newProtocol
                        };
                        protId = ((Microsoft.Xrm.Sdk.Messages.CreateResponse)organizationService.Execute(createRequest)).id;

                        // The success summary records the new id together with the line, number
                        // and direction.
                        sb.AppendLine("NewProtocol - created" + System.Environment.NewLine + "Protocol-Id: " + protId.ToString() + System.Environment.NewLine + "Tapiline: " + userKey.Tapiline + System.Environment.NewLine + "Name der Tapiline: " + userKey.Name + System.Environment.NewLine + "Nummer: " + number + System.Environment.NewLine + "Richtung: " + direction);
                    }
                    catch (TimeoutException tex)
                    {
                        // Each failure type is logged with its own details; in all of them protId
                        // stays Guid.Empty and is returned that way.
                        WriteLog(EventLogEntryType.Error, "NewProtocol - create Protocol - TimeoutException" + System.Environment.NewLine + tex.Message + System.Environment.NewLine + "Tapiline: " + linename);
                    }
                    catch (WebException wex)
                    {
                        WriteLog(EventLogEntryType.Error, "NewProtocol - create Protocol - WebException" + System.Environment.NewLine + wex.Message + System.Environment.NewLine + "Status: " + wex.Status.ToString());
                    }
                    catch (MessageSecurityException msx)
                    {
                        // The inner exception is logged when present, since it usually carries the
                        // specific cause of the security failure.
                        if (msx.InnerException != null)
                        {
                            WriteLog(EventLogEntryType.Error, "NewProtocol - create Protocol - MessageSecurityException" + System.Environment.NewLine + msx.Message + System.Environment.NewLine + "innerException: " + msx.InnerException.Message + " - InnerExceptionType: " + msx.InnerException.GetType().Name + System.Environment.NewLine + "Tapiline: " + linename);
                        }
                        else
                        {
                            WriteLog(EventLogEntryType.Error, "NewProtocol - create Protocol - MessageSecurityException" + System.Environment.NewLine + msx.Message + System.Environment.NewLine + "Tapiline: " + linename);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any other failure during the create request is logged by type, still
                        // without rethrowing, so an empty id is returned.
                        WriteLog(EventLogEntryType.Error, "NewProtocol - create Protocol" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name + System.Environment.NewLine + "Tapiline: " + linename);
                    }
                }
                catch (Exception e)
                {
                    WriteLog(EventLogEntryType.Error, "NewProtocol - Exception" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name + System.Environment.NewLine);
                }                        
            } 
            // The collected lines are written even when creation failed, so the summary and the
            // error entries appear side by side.
            WriteLog(EventLogEntryType.Information, sb.ToString());
            return protId;
        }

        #endregion

        #region "UpdateProtocol"

        /// <summary>
        /// Reads the protocol record back through userKey.userService with all columns, logs its
        /// offering and connecting values, and parses donau_connecting into a DateTime. If the
        /// service is null, the attribute is missing or an error occurs, it returns the current UTC
        /// time, so the caller computes a duration near zero, which UpdateProtocol turns into 1
        /// minute.
        /// </summary>
        private DateTime RetrieveConnectingTime(Guid protId, ClientKey userKey)
        {
            // The default result used by every path that does not parse a stored connecting time.
            DateTime ct = DateTime.Now.ToUniversalTime();
            try
            {
                if (userKey.userService != null)
                {
                    // Logs token details of the user service before the request, so that security
                    // failures caught below can be matched with that token.
                    ShowUserServiceTokenInfo(userKey.userService, "RetrieveConnectingTime");
                    // ColumnSet(true) asks for every attribute of the record, not only the two
                    // that are read here.
                    ColumnSet colSet = new ColumnSet(true);
                    Entity entity = userKey.userService.Retrieve("donau_tapiprotocol", protId, colSet);
                    // connectiontime
                    StringBuilder sb = new StringBuilder("RetrieveConnectingTime - Tapiline: " + userKey.Tapiline + Environment.NewLine);
                    sb.AppendLine("ProtokollId: " + protId.ToString());
                    if (entity.Attributes.Contains("donau_offering"))
                    {
                        // The offering value is only logged; it plays no part in the returned
                        // time.
                        string offering = entity.Attributes["donau_offering"].ToString();
                        sb.AppendLine("Beginn des Anrufs: " + offering);
                    }
                    else
                    {
                        sb.AppendLine("Der Start des Anrufs ist nicht verfügbar");
                    }
                    if (entity.Attributes.Contains("donau_connecting"))
                    {
                        string connecting = entity.Attributes["donau_connecting"].ToString();
                        sb.AppendLine("Verbindungsaufbau: " + connecting);
                        // The stored value is turned into text and parsed back. If parsing fails,
                        // TryParse sets ct to DateTime.MinValue, and that is the value the method
                        // returns after the warning is logged.
                        if (!DateTime.TryParse(connecting, out ct))
                        {
                            WriteLog(EventLogEntryType.Warning, "RetrieveConnectingTime - ConnectingTime " + connecting + " konnte nicht konvertiert werden");
                        }
                    }
                    else
                    {
                        sb.AppendLine("Der Verbindungsaufbau ist nicht verfügbar");
                    }                    
                    WriteLog(EventLogEntryType.Information, sb.ToString());
                }
                else
                {
                    // Without a user service no request is made and the current UTC default is
                    // returned.
                    WriteLog(EventLogEntryType.Information, "RetrieveConnectingTime - Tapiline: " + userKey.Tapiline + " - UserService2011 == null" + System.Environment.NewLine, 6);
                }
            }
            catch (MessageSecurityException msx)
            {
                if (msx.InnerException != null)
                {
                    WriteLog(EventLogEntryType.Error, "RetrieveConnectingTime - MessageSecurityException" + System.Environment.NewLine + msx.Message + System.Environment.NewLine + "InnerException: " + msx.InnerException.Message + System.Environment.NewLine + "InnerExceptionType: " + msx.InnerException.GetType().Name);
                }
                else
                {
                    WriteLog(EventLogEntryType.Error, "RetrieveConnectingTime - MessageSecurityException" + System.Environment.NewLine + msx.Message);
                }
            }
            catch (SoapException sex)
            {
                // A SOAP fault is logged with the inner text of its detail element; ct keeps its
                // default.
                WriteLog(EventLogEntryType.Error, "RetrieveConnectingTime - SoapException" + System.Environment.NewLine + sex.Detail.InnerText);
            }
            catch (Exception e)
            {
                // The user id is added to the log so that the failing user can be identified; ct
                // keeps its default.
                WriteLog(EventLogEntryType.Error, "RetrieveConnectingTime - Exception" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "UserId: " + userKey.UserID.ToString() + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name);
            }
            return ct;
        }

        /// <summary>
        /// Its single object parameter fits the ParameterizedThreadStart and WaitCallback
        /// delegates. It unpacks an UpdateProtocolParams and passes its fields to UpdateProtocol.
        /// </summary>
        public void UpdateProtocolThread(Object parameter)
        {
            UpdateProtocolParams params_o = (UpdateProtocolParams)parameter;
            string linename = params_o.Linename;
            string action = params_o.Command;
            Guid protocolId = params_o.ProtocolId;
            ClientKey client = params_o.Client;

            try
            {
                // The catch keeps any exception that escapes UpdateProtocol inside this method,
                // since an unhandled exception on a worker thread ends the .NET process.
                UpdateProtocol(linename, action, protocolId, client);
            }
            catch (Exception e)
            {
                WriteLog(EventLogEntryType.Error, "UpdateProtocolThread" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name + System.Environment.NewLine);
            }
        }

        /// <summary>
        /// Sends a sparse update to one protocol record. "connected" sets donau_connecting;
        /// "disconnected" sets donau_disconnecting and donau_duration; any other action sends an
        /// update that carries only the id. A text summary is built in log and written once at the
        /// end.
        /// </summary>
        public void UpdateProtocol(string linename, string action, Guid protId, ClientKey userKey)
        {            
            string log = "UpdateProtocol - " + linename;
            if (!string.IsNullOrEmpty(userKey.Orgname))
            {
                log += System.Environment.NewLine + "Organization: " + userKey.Orgname;
            }
            log += System.Environment.NewLine + "Tapiline: " + userKey.Tapiline;
            log += System.Environment.NewLine + "Name der Tapiline: " + userKey.Name;
            log += System.Environment.NewLine + "Action: " + action;
            log += System.Environment.NewLine + "ProtocolId: " + protId.ToString();

            try
            {
                Microsoft.Xrm.Sdk.Entity updateProtocol = new Microsoft.Xrm.Sdk.Entity("donau_tapiprotocol");
                try
                {
                    // The primary id attribute identifies which record the UpdateRequest changes.
                    updateProtocol["donau_tapiprotocolid"] = protId;
                    if (action == "connected")
                    {
                        // This UTC time is what RetrieveConnectingTime reads back later, so the
                        // "connected" update must be stored before "disconnected" runs, or the
                        // duration is measured from that method's fallback value.
                        updateProtocol["donau_connecting"] = DateTime.Now.ToUniversalTime();
                    }
                    if (action == "disconnected")
                    {
                        try
                        {
                            try
                            {
                                // The end time is set in its own try, so a failure here still lets
                                // the duration step below run.
                                updateProtocol["donau_disconnecting"] = DateTime.Now.ToUniversalTime();
                            } 
                            catch (Exception e)
                            {
                                WriteLog(EventLogEntryType.Error, "UpdateProtocol - Set DueDate" + System.Environment.NewLine + e.Message + System.Environment.NewLine);
                            }                           
                            try
                            {
                                // The duration is measured from the stored connecting time to the
                                // current UTC time.
                                DateTime cToapiTime = RetrieveConnectingTime(protId, userKey);
                                WriteLog(EventLogEntryType.Information, "UpdateProtocol - ConnectingTime: " + cToapiTime.ToString("s"), 4);
                                TimeSpan ts = (DateTime.Now.ToUniversalTime() - cToapiTime);
                                StringBuilder connectingTimeOutput = new StringBuilder();
                                if (ts.Hours > 0)
                                    connectingTimeOutput.Append(ts.Hours.ToString() + " Hours, ");
                                if (ts.Minutes > 0)
                                    connectingTimeOutput.Append(ts.Minutes.ToString() + " Minutes, ");
                                if (ts.Seconds > 0)
                                    connectingTimeOutput.Append(ts.Seconds.ToString() + " Seconds");
                                // Minutes are cut down to whole numbers and anything under one
                                // becomes 1, so the stored duration is at least 1. For example, 45
                                // seconds gives TotalMinutes 0.75, which truncates to 0 and is
                                // stored as 1; 2 minutes 59 seconds gives 2.98, which is stored as
                                // 2.
                                if ((int)ts.TotalMinutes < 1)
                                {
                                    updateProtocol["donau_duration"] = 1;
                                    WriteLog(EventLogEntryType.Information, "TAPI-Protocol - Duration 1 minute");
                                }
                                else
                                {
                                    updateProtocol["donau_duration"] = (int)ts.TotalMinutes;
                                    WriteLog(EventLogEntryType.Information, "TAPI-Protocol - Duration " + ((int)ts.TotalMinutes).ToString() + " minute");
                                }
                            }
                            catch (KeyNotFoundException knfex)
                            {
                                // A missing key while computing the duration is logged with its
                                // stack trace; donau_duration is then left out of the update.
                                WriteLog(EventLogEntryType.Error, "UpdateProtocol - KeyNotFoundException - Duration" + System.Environment.NewLine + knfex.Message + System.Environment.NewLine + "StackTrace: " + knfex.StackTrace);
                            }
                            catch (Exception e)
                            {
                                WriteLog(EventLogEntryType.Error, "UpdateProtocol - Duration" + System.Environment.NewLine + e.Message + System.Environment.NewLine);
                            }
                        }
                        catch (ObjectDisposedException ode)
                        {
                            // These catches sit around the whole "disconnected" branch; the inner
                            // catches already handle most failures, so a failure there does not
                            // stop the update request below.
                            WriteLog(EventLogEntryType.Error, "UpdateProtocol - Operation: disconnected" + System.Environment.NewLine + "ObjectDisposedException" + System.Environment.NewLine + "ObjectName: " + ode.ObjectName + System.Environment.NewLine + ode.Message + System.Environment.NewLine);
                        }
                        catch (Exception e)
                        {
                            WriteLog(EventLogEntryType.Error, "UpdateProtocol - Operation: disconnected" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "Source: " + e.Source + System.Environment.NewLine);
                        }                           
                    }                    
                }
                catch (ObjectDisposedException ede)
                {
                    WriteLog(EventLogEntryType.Error, "UpdateProtocol - ObjectDisposedException" + System.Environment.NewLine + "Tapiline: " + linename + System.Environment.NewLine + "Action: " + action + System.Environment.NewLine + ede.Message + System.Environment.NewLine);
                }                
                catch (SoapException sex)
                {
                    WriteLog(EventLogEntryType.Error, "UpdateProtocol - SoapException" + System.Environment.NewLine + "Tapiline: " + linename + System.Environment.NewLine + "Action: " + action + System.Environment.NewLine + sex.Detail.InnerText + System.Environment.NewLine);
                }                
                catch (Exception e)
                {
                    WriteLog(EventLogEntryType.Error, "UpdateProtocol - Exception" + System.Environment.NewLine + "Tapiline: " + linename + System.Environment.NewLine + "Action: " + action + System.Environment.NewLine + e.Message + System.Environment.NewLine);
                }

                // The update is sent even if filling the entity failed partway, and it carries
                // whatever attributes were set.
                try
                {
                    Microsoft.Xrm.Sdk.Messages.UpdateRequest updateRequest = new Microsoft.Xrm.Sdk.Messages.UpdateRequest
                    {
                        Target = updateProtocol
                    };
                    // Execute with an UpdateRequest changes only the attributes present in
                    // updateProtocol.
                    organizationService.Execute(updateRequest);
                    log += System.Environment.NewLine + "Update success";
                }
                catch (FaultException fex)
                {
                    // The inner exception is logged when present, with the line and action, so the
                    // failing call can be found.
                    if (fex.InnerException != null)
                    {
                        WriteLog(EventLogEntryType.Error, "UpdateProtocol - Update - FaultException" + System.Environment.NewLine + fex.Message + System.Environment.NewLine + "InnerException: " + fex.InnerException.Message + System.Environment.NewLine + "InnerExceptionType: " + fex.InnerException.GetType().Name + System.Environment.NewLine + "Tapiline: " + linename + " - Aktion: " + action);
                    }
                    else
                    {
                        WriteLog(EventLogEntryType.Error, "UpdateProtocol - Update - FaultException" + System.Environment.NewLine + fex.Message + System.Environment.NewLine + "Tapiline: " + linename + " - Aktion: " + action);
                    }
                }
                catch (MessageSecurityException msx)
                {
                    if (msx.InnerException != null)
                    {
                        WriteLog(EventLogEntryType.Error, "UpdateProtocol - Update - MessageSecurityException" + System.Environment.NewLine + msx.Message + System.Environment.NewLine + "InnerException: " + msx.InnerException.Message + System.Environment.NewLine + "InnerExceptionType: " + msx.InnerException.GetType().Name + System.Environment.NewLine + "Tapiline: " + linename + " - Aktion: " + action);
                    }
                    else
                    {
                        WriteLog(EventLogEntryType.Error, "UpdateProtocol - Update - MessageSecurityException" + System.Environment.NewLine + msx.Message + System.Environment.NewLine + "Tapiline: " + linename + " - Aktion: " + action);
                    }
                }
                catch (Exception e)
                {
                    // Only this general catch appends "Update failed" to the summary; the
                    // FaultException and MessageSecurityException catches above write only their
                    // own error entries.
                    log += System.Environment.NewLine + "Update failed";
                    WriteLog(EventLogEntryType.Error, "UpdateProtocol - Update" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name + System.Environment.NewLine + "Tapiline: " + linename + " - Aktion: " + action);
                }
            }
            catch (FaultException fex)
            {
                // These outer catches cover failures outside the inner blocks, such as while
                // building the entity.
                if (fex.InnerException != null)
                {
                    WriteLog(EventLogEntryType.Error, "UpdateProtocol - FaultException" + System.Environment.NewLine + fex.Message + System.Environment.NewLine + "InnerException: " + fex.InnerException.Message + System.Environment.NewLine + "InnerExceptionType: " + fex.InnerException.GetType().Name);
                }
                else
                {
                    WriteLog(EventLogEntryType.Error, "UpdateProtocol - FaultException" + System.Environment.NewLine + fex.Message);
                }
            }
            catch (MessageSecurityException msx)
            {
                if (msx.InnerException != null)
                {
                    WriteLog(EventLogEntryType.Error, "UpdateProtocol - MessageSecurityException" + System.Environment.NewLine + msx.Message + System.Environment.NewLine + "InnerException: " + msx.InnerException.Message + System.Environment.NewLine + "InnerExceptionType: " + msx.InnerException.GetType().Name);
                }
                else
                {
                    WriteLog(EventLogEntryType.Error, "UpdateProtocol - MessageSecurityException" + System.Environment.NewLine + msx.Message);
                }
            }
            catch (Exception e)
            {
                WriteLog(EventLogEntryType.Error, "UpdateProtocol" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name + System.Environment.NewLine);
            }
            // The summary is written on every path, after any error entries.
            WriteLog(EventLogEntryType.Information, log + System.Environment.NewLine);
        }
        #endregion

        /// <summary>
        /// Moves a user from one donau_tapiinterface record to another. It first clears
        /// donau_benutzerid on CurrDatasetId, then points donau_benutzerid of NewDatasetId at
        /// UserId. Each step returns early when it fails, so a failed removal leaves the new record
        /// unchanged. If the removal succeeds but the assignment fails, the user is linked to
        /// neither record.
        /// </summary>
        public void Update_TapiInterface_UserDataSet(TapiAction tapiActionObject)
        {
            StringBuilder sbLog = new StringBuilder();
            sbLog.AppendLine("Update_TapiInterface_UserDataSet");
            sbLog.AppendLine("neue Tapiline: " + tapiActionObject.NewLinename);
            sbLog.AppendLine("neue DatasetId: " + tapiActionObject.NewDatasetId.ToString());            
            sbLog.AppendLine("alte Tapiline: " + tapiActionObject.CurrLinename);
            sbLog.AppendLine("alte DatasetId: " + tapiActionObject.CurrDatasetId.ToString());
            sbLog.AppendLine("BenutzerId: " + tapiActionObject.UserId.ToString());
            // The old and new ids are logged before any change, so a partial move can be traced
            // from the log.
            WriteLog(EventLogEntryType.Information, sbLog.ToString());

            try
            {
                // An empty current id skips the removal; this is the case when the user had no
                // record before.
                if (tapiActionObject.CurrDatasetId != Guid.Empty)
                {
                    Microsoft.Xrm.Sdk.Entity curr_tapiDataSet = new Microsoft.Xrm.Sdk.Entity("donau_tapiinterface");
                    try
                    {
                        curr_tapiDataSet["donau_tapiinterfaceid"] = tapiActionObject.CurrDatasetId;
                        WriteLog(EventLogEntryType.Information, "Update_TapiInterface_UserDataSet - Id für alten Datensatz gesetzt");
                    }
                    catch (Exception e)
                    {
                        WriteLog(EventLogEntryType.Error, "Update_TapiInterface_UserDataSet - 1:" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name + System.Environment.NewLine);
                        return;
                    }
                    try
                    {
                        // Null clears the user lookup on the old record when the sparse entity is
                        // sent as an Update.
                        curr_tapiDataSet["donau_benutzerid"] = null;
                        WriteLog(EventLogEntryType.Information, "Update_TapiInterface_UserDataSet - Benutzer von altem Datensatz entfernt");
                    }
                    catch (Exception e)
                    {
                        WriteLog(EventLogEntryType.Error, "Update_TapiInterface_UserDataSet - 2:" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name + System.Environment.NewLine);
                        return;
                    }

                    try
                    {
                        // Only the id and the cleared lookup are sent, so the old record's other
                        // attributes stay as they are.
                        organizationService.Update(curr_tapiDataSet);
                        WriteLog(EventLogEntryType.Information, "Update_TapiInterface_UserDataSet - alten Datensatz aktualisiert");
                    }
                    catch (Exception e)
                    {
                        WriteLog(EventLogEntryType.Error, "Update_TapiInterface_UserDataSet - 3:" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name + System.Environment.NewLine);
                        return;
                    }
                    
                    WriteLog(EventLogEntryType.Information, "Tapi-Nutzer aus altem Tapi-Interface-Datensatz entfernt" + System.Environment.NewLine);
                }
                // Assignment needs both a new record id and a user id; with either one empty only
                // the removal happens, which simply unassigns the user.
                if (tapiActionObject.NewDatasetId != Guid.Empty && tapiActionObject.UserId != Guid.Empty)
                {
                    Microsoft.Xrm.Sdk.Entity new_tapiDataSet = new Microsoft.Xrm.Sdk.Entity("donau_tapiinterface");
                    new_tapiDataSet["donau_tapiinterfaceid"] = tapiActionObject.NewDatasetId;
                    WriteLog(EventLogEntryType.Information, "Update_TapiInterface_UserDataSet - Id für neuen Datensatz gesetzt");
                    try
                    {
                        // The user is linked as a reference to systemuser with the given id.
                        new_tapiDataSet["donau_benutzerid"] = new Microsoft.Xrm.Sdk.EntityReference("systemuser", tapiActionObject.UserId);
                        WriteLog(EventLogEntryType.Information, "Update_TapiInterface_UserDataSet - Benutzer von neuem Datensatz gesetzt");
                    }
                    catch (Exception e)
                    {
                        WriteLog(EventLogEntryType.Error, "Update_TapiInterface_UserDataSet - 4:" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name + System.Environment.NewLine);
                        return;
                    }
                    try
                    {
                        organizationService.Update(new_tapiDataSet);
                        WriteLog(EventLogEntryType.Information, "Update_TapiInterface_UserDataSet - neuen Datensatz aktualisiert");
                    }
                    catch (FaultException fex)
                    {
                        // For a FaultException the SOAP action is logged along with the message,
                        // and the method returns without the success entry.
                        WriteLog(EventLogEntryType.Error, "Update_TapiInterface_UserDataSet - FaultException - 5:" + System.Environment.NewLine + fex.Message + System.Environment.NewLine + "Action: " + fex.Action);
                        return;
                    }
                    catch (Exception e)
                    {
                        WriteLog(EventLogEntryType.Error, "Update_TapiInterface_UserDataSet - 5:" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name + System.Environment.NewLine);
                        return;
                    }                    
                    string msg = "Tapi-Nutzer zu neuem Tapi-Interface-Datensatz hinzugefügt" + System.Environment.NewLine;
                    WriteLog(EventLogEntryType.Information, msg);
                }
            }
            catch (Exception e)
            {
                // A catch-all for anything not handled in the steps above; it logs and returns
                // like the others.
                WriteLog(EventLogEntryType.Error, "Update_TapiInterface_UserDataSet" + System.Environment.NewLine + e.Message + System.Environment.NewLine + "ExceptionType: " + e.GetType().Name + System.Environment.NewLine);
            }
        }
    }
}
