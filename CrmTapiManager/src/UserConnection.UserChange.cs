/*
 * Handles requests from a connected client that concern which telephony line a user works on,
 * using the shared `_userServer.Daten` store and replying over the client's socket.
 * `ProcessUserChange` and `ProcessQuickUserChange` re-read TapiInterface data through
 * `FetchTapiInterface`, stamp a success time and acknowledge through `AckTapiAction`.
 * `ProcessQuickUserChangeInit` asks `ProcessFetchTapiUser` for the lines shared with the user,
 * caps them at 128 and sends the length-prefixed XML from `GetBufferQuickUserChange` straight on
 * the socket. `ProcessInverseSearch` resolves the user's line and hands the matching client to
 * `ProcessConnectorIncall`. `CheckIncallConnection` decides the connection state by comparing
 * client and manager versions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Torvarix.SysTools;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using System.Net.Sockets;
using System.IO;
using System.Xml;
using System.Web.Services.Protocols;
using System.Threading;
using System.Data;

namespace CrmTapiManager
{
    internal partial class UserConnection
    {
        /// <summary>
        /// Commands are compared as exact, case-sensitive strings. "userchangeinit" only
        /// acknowledges, "userchange" re-reads one dataset without replying, "userchangeall"
        /// re-reads everything and replies with the result, and any other command is only logged.
        /// The first check and the following if/else-if chain are separate statements, but no
        /// command can match both. Every exception is caught here, so the caller never sees a
        /// failure.
        /// </summary>
        void ProcessUserChange(TapiAction tapiActionObject, Socket handler)
        {
            try
            {
                string newTapiline;
                bool licenseAvailable;
                bool licensed;


                string str = "ProcessUserChange - Type: " + tapiActionObject.Type.ToString() + Environment.NewLine +
                    "Command: " + tapiActionObject.Command;
                WriteLog(EventLogEntryType.Information, str);

                if (tapiActionObject.Command == "userchangeinit")
                {
                    WriteLog(EventLogEntryType.Information, "userchange - userchangeinit empfangen" +
                        Environment.NewLine + "Tapiline: " + tapiActionObject.CurrLinename);

                    // This changes the caller's object in place, so from here on it carries the
                    // ack type, and the outer catch blocks also log the ack type.
                    tapiActionObject.Type = TapiActionType.userchangeack;
                    // Without a socket, nothing is sent and the command is only logged.
                    if (handler != null)
                    {
                        try
                        {
                            AckTapiAction(tapiActionObject, handler);
                            WriteLog(EventLogEntryType.Information, "userchangeack zurückgeschickt");
                        }
                        catch (Exception ex)
                        {
                            string str1 = "Feature_Action - ProcessUserChange" + Environment.NewLine +
                                "Send userchangeack zum Silverlight-Incall" + Environment.NewLine + ex.Message + Environment.NewLine +
                                "ExceptionType: " + ex.GetType().Name;
                            WriteLog(EventLogEntryType.Error, str1);
                        }
                    }
                }
                // lies TapiInterface-Entity neu aus
                if (tapiActionObject.Command == "userchange")
                {
                    WriteLog(EventLogEntryType.Information, "userchange - command: userchange empfangen" +
                        Environment.NewLine + "Tapiline: " + tapiActionObject.CurrLinename + Environment.NewLine);

                    // Blocks the thread handling this connection for two seconds before the fetch
                    // starts.
                    Thread.Sleep(2000);

                    bool fetchWarning2;
                    // The time is taken before the fetch and set back one second. If the fetch
                    // starts at time T, the stored success time is T minus one second, so it does
                    // not postdate the read.
                    DateTime modified2 = DateTime.Now.AddSeconds(-1);

                    // Re-reads only the dataset named in the request. The line, license and
                    // licensed outputs are required by the signature but not used here.
                    _userServer.Daten.FetchTapiInterface(false, tapiActionObject.CurrDatasetId,
                        true, out fetchWarning2, out newTapiline, out licenseAvailable, out licensed);
                    // On failure the success time is left unchanged and `TapiEntitiesAvailableAct`
                    // is triggered, unless the data layer reports that it is closing.
                    if (fetchWarning2)
                    {
                        WriteLog(EventLogEntryType.Information,
                            "ProcessUserChange - FetchTapiInterface - fehlgeschlagen" + Environment.NewLine);
                        // fetch failed
                        if (_userServer != null && _userServer.Daten != null && !_userServer.Daten.Closing)
                        {
                            _userServer.Daten.TapiEntitiesAvailableAct();
                        }
                    }
                    else
                    {
                        _userServer.Daten.DateTimeFetchTapiInterfaceSucessModified = modified2;
                    }
                }
                else if (tapiActionObject.Command == "userchangeall")
                {
                    // Same two-second block as the single-dataset case.
                    Thread.Sleep(2000);

                    bool fetchWarning1;
                    DateTime modified1 = DateTime.Now.AddSeconds(-1);

                    // Reads all datasets instead of one. The returned text is passed back to the
                    // client as the acknowledgement message.
                    string fetchInfo = _userServer.Daten.FetchTapiInterface(true, Guid.Empty,
                        true, out fetchWarning1, out newTapiline, out licenseAvailable, out licensed);

                    // Unlike the "userchange" branch, a failed fetch here does not call
                    // `TapiEntitiesAvailableAct`; the failure only reaches the client through the
                    // Error field.
                    if (!fetchWarning1)
                    {
                        _userServer.Daten.DateTimeFetchTapiInterfaceSucessModified = modified1;
                    }

                    WriteLog(EventLogEntryType.Information,
                        "ProcessUserChange" + Environment.NewLine + "userchangeall: " + fetchInfo + " - zurückgeschicken" + Environment.NewLine);

                    // The reply reuses the request object: the type becomes the ack, `AckMsg`
                    // carries the fetch text and `Error` carries the warning flag as the string
                    // "true" or "false".
                    tapiActionObject.Type = TapiActionType.userchangeack;
                    tapiActionObject.AckMsg = fetchInfo;

                    if (fetchInfo != string.Empty)
                    {
                        WriteLog(EventLogEntryType.Information, "ProcessUserChangeAll - fetchInfo: " + fetchInfo);
                    }
                    tapiActionObject.Error = fetchWarning1 ? "true" : "false";
                    if (handler != null) // Info Silverlight zurueckschicken
                    {
                        try
                        {
                            // Socket failures are logged at Information level, while null
                            // references (with their stack trace) and other exceptions are logged
                            // as errors. None of them is rethrown.
                            AckTapiAction(tapiActionObject, handler);
                        }
                        catch (NullReferenceException ex)
                        {
                            string str2 = "Feature_Action - ProcessUserChange - Sende zurueck - Type: " +
                                tapiActionObject.Type.ToString() + Environment.NewLine +
                                "ExceptionType: NullReferenceException" + Environment.NewLine + ex.Message + Environment.NewLine +
                                "StackTrace: " + ex.StackTrace + Environment.NewLine;
                            WriteLog(EventLogEntryType.Error, str2);
                        }
                        catch (SocketException ex)
                        {
                            string str3 = "Feature_Action - ProcessUserChange - Sende zurueck - Type: " +
                                tapiActionObject.Type.ToString() + Environment.NewLine +
                                "ExceptionType: SocketException" + Environment.NewLine + ex.Message + Environment.NewLine +
                                "ErrorCode: " + ex.ErrorCode.ToString() + Environment.NewLine;

                            WriteLog(EventLogEntryType.Information, str3);
                        }
                        catch (Exception ex)
                        {
                            string str4 = "Feature_Action - ProcessUserChange - Sende zurueck - Type: " +
                                tapiActionObject.Type.ToString() + Environment.NewLine + ex.Message + Environment.NewLine +
                                "ExceptionType: " + ex.GetType().Name + Environment.NewLine;

                            WriteLog(EventLogEntryType.Error, str4);
                        }
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                string str5 = "Feature_Action - ProcessUserChange: global - Sende zurueck - Type: " +
                    tapiActionObject.Type.ToString() + Environment.NewLine + ex.Message + Environment.NewLine +
                    "ExceptionType: NullReferenceException" + Environment.NewLine +
                    "Command: " + tapiActionObject.Command + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine;
                WriteLog(EventLogEntryType.Error, str5);
            }
            catch (Exception ex)
            {
                string str6 = "Feature_Action - ProcessUserChange: global - Sende zurueck - Type: " +
                    tapiActionObject.Type.ToString() + Environment.NewLine + ex.Message + Environment.NewLine +
                    "ExceptionType: " + ex.GetType().Name + Environment.NewLine + "Command: " + tapiActionObject.Command + Environment.NewLine;
                WriteLog(EventLogEntryType.Error, str6);
            }
        }


        /// <summary>
        /// Picks the line for the search, then calls `ProcessConnectorIncall` for the client on
        /// that line whose `UserID` equals the requesting user. This happens only when the line is
        /// licensed and the client's maximum internal-number length is not negative. If `GetLine`
        /// finds no line, nothing further happens and nothing is logged.
        /// </summary>
        void ProcessInverseSearch(TapiAction tapiActionObject, Socket handler)
        {
            WriteLog(EventLogEntryType.Information, "ProcessInverseSearch - CurrLinename: " + tapiActionObject.CurrLinename, 4);

            LineDaten line;
            Popupdaten popupsize;
            // Looks up the user's stored line. The popup size returned alongside it is used only
            // in the log below.
            string pendingTapiline = _userServer.Daten.GetLineFromUser(tapiActionObject.UserId, out popupsize);

            WriteLog(EventLogEntryType.Information, "ProcessInverseSearch - PopupSize: " + popupsize.popupwidth.ToString() +
                "x" + popupsize.popupheight.ToString(), 4);

            // A line named in the request wins; otherwise the user's stored line is used and
            // written back into the request. Example: request line "" with stored "L1" gives "L1"
            // in both places; request "L2" with stored "L1" searches "L2".
            if (string.IsNullOrEmpty(tapiActionObject.CurrLinename))
            {
                if (!string.IsNullOrEmpty(pendingTapiline))
                {
                    tapiActionObject.CurrLinename = pendingTapiline;
                }
            }
            else
            {
                pendingTapiline = tapiActionObject.CurrLinename;
            }

            StringBuilder str = new StringBuilder();
            str.AppendLine("ProcessInverseSearch - Type: " + tapiActionObject.Type.ToString());
            str.AppendLine("UserId: " + tapiActionObject.UserId.ToString());
            str.AppendLine("Tapiline: " + pendingTapiline);
            str.AppendLine("CallerNumber: " + tapiActionObject.CallerNumber);
            str.AppendLine("CalledNumber: " + tapiActionObject.CalledNumber);
            WriteLog(EventLogEntryType.Information, str.ToString());

            if (_userServer.Daten.GetLine(pendingTapiline, out line))
            {
                // The license check sits inside the loop, so an unlicensed line writes one log
                // entry per client. On a licensed line, each client belonging to another user also
                // writes one detail entry.
                for (int i = 0; i < line.Clients.Count; i++)
                {
                    if (line.licensed)
                    {
                        if (line.Clients[i].UserID == tapiActionObject.UserId)
                        {
                            // Zero passes this check; only a negative length blocks the search and
                            // raises a warning.
                            if (line.Clients[i].telefondaten.maxleninternnumber >= 0)
                            {
                                ProcessConnectorIncall(line.Clients[i], tapiActionObject, false, true,
                                    handler);
                            }
                            else
                            {
                                string text1 = "Inverssuche: Die maximale Länge " +
                                    line.Clients[i].telefondaten.maxleninternnumber.ToString() +
                                    " der internen Nummer aus dem TapiInterface-Datensatz ist ungültig";
                                WriteLog(EventLogEntryType.Warning, text1);
                            }
                        }
                        else
                        {
                            string text1 = "Inverssuche:" + tapiActionObject.Type.ToString() +
                                " empfangen - Tapiline: " + tapiActionObject.CurrLinename + Environment.NewLine + "ist keinem Benutzer zugeordnet";
                            WriteLog(EventLogEntryType.Information, text1, 6);
                        }
                    }
                    else
                    {
                        string text1 = "Inverssuche: Die Tapiline " + tapiActionObject.CurrLinename +
                            " ist nicht lizensiert - MessageType: " + tapiActionObject.Type.ToString() +
                            Environment.NewLine;
                        WriteLog(EventLogEntryType.Information, text1, 6);
                    }
                }
            }
        }

        /// <summary>
        /// eingeloggter User, Liste verfügbarer Tapileitungen zurückschicken
        /// </summary>
        /// <param name="tapiActionObject"></param>
        /// <param name="handler"></param>
        void ProcessQuickUserChangeInit(TapiAction tapiActionObject, Socket handler)
        {
            WriteLog(EventLogEntryType.Information, "ProcessQuickUserChangeInit" + Environment.NewLine +
                "UserId: " + tapiActionObject.UserId + Environment.NewLine + "Organisation: " +
                tapiActionObject.Organisation + Environment.NewLine);

            // A failed query returns null, which becomes an empty list, so the client still gets a
            // reply with no lines.
            SortedList freigegebene_Leitungen = this.ProcessFetchTapiUser(tapiActionObject.UserId) ?? new SortedList();

            // begrenze auf maximale Grenze
            SortedList sortedList = new SortedList();
            // When over the cap, the line names are sorted and the first 128 are taken. For each
            // taken name, every interface id carrying that name that is not yet present is added.
            // Example: names A, A, B with a cap of 2 gives both A ids on the first pass and
            // nothing new on the second. If a name sits on both sides of position 128, all ids
            // with that name are kept. The result is keyed by id, so it iterates in id order, not
            // name order.
            if (freigegebene_Leitungen.Count > 128)  // Dialog kann nur 128 TapiLines aufnehmen
            {
                List<string> tapiline_list = freigegebene_Leitungen.Values.Cast<string>().ToList();
                tapiline_list.Sort();
                for (int count = 0; count < 128; count++)
                {
                    foreach (string key in freigegebene_Leitungen.Keys)
                    {
                        if(tapiline_list[count] == freigegebene_Leitungen[key].ToString() && !sortedList.ContainsKey(key))
                        {
                            sortedList.Add(key,tapiline_list[count]);
                        }
                    }
                }
                freigegebene_Leitungen = sortedList;
            }

            #region Log raus
            StringBuilder availableLinenames = new StringBuilder();
            foreach (string value in freigegebene_Leitungen.Values)
            {
                availableLinenames.AppendLine(value);
            }
            #endregion

            // Builds the complete reply, including the two-byte length prefix, before the socket
            // is checked.
            byte[] buffer_msg = GetBufferQuickUserChange(freigegebene_Leitungen);

            try
            {
                // `Connected` reflects the socket state as of its last operation, so a peer that
                // has already gone can still pass this check and fail in `Send`.
                if ((handler != null) && handler.Connected) 
                {
                    // Sets the socket's send buffer to the exact message size before the single
                    // `Send` call.
                    handler.SendBufferSize = buffer_msg.Length; 

                    WriteLog(EventLogEntryType.Information,
                        "ProcessQuickUserChangeInit - Länge: " + buffer_msg.Length.ToString());

                    handler.Send(buffer_msg);

                    WriteLog(EventLogEntryType.Information,
                        "ProcessQuickUserChangeInit - Die Nachricht wurde gesendet. - Länge: " +
                        buffer_msg.Length.ToString() + " bytes" + Environment.NewLine);
                }
                else
                {
                    WriteLog(EventLogEntryType.Information,
                        "ProcessQuickUserChangeInit" + Environment.NewLine +
                        "Die Nachricht kann nicht gesendet werden. Der Socket ist nicht verfügbar" + Environment.NewLine, 6);
                }
            }
            catch (SocketException ex)
            {
                string str3 = "ProcessQuickUserChangeInit - SocketException" + Environment.NewLine + ex.Message + Environment.NewLine +
                    "ErrorCode: " + ex.ErrorCode.ToString() + Environment.NewLine;

                WriteLog(EventLogEntryType.Error, str3);
            }
            catch (Exception ex)
            {
                string str4 = "ProcessQuickUserChangeInit - Exception" + Environment.NewLine + ex.Message + Environment.NewLine +
                    "ExceptionType: " + ex.GetType().Name + Environment.NewLine;
                WriteLog(EventLogEntryType.Error, str4);
            }
        }


        /// <summary>
        /// liest Telefonieleitungen des Users aus (für QuickChange Popup - ApplicationObject: Client <-> Manager)
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        SortedList ProcessFetchTapiUser(Guid userId)
        {
            // Returns a map from TapiInterface id (without braces) to line name, or null if the
            // service call or a row's id conversion fails.
            SortedList freigegebene_Leitungen = new SortedList();
            StringBuilder strBldr = new StringBuilder();

            try
            {
                #region Query
                // The organization service is obtained for the requesting user.
                IOrganizationService organizationService = _userServer.Daten.GetUserService(userId);

                // Selects TapiInterface records with configtype 4, ordered by line name ascending.
                // Each record is outer-joined to its share rows (access mask not 0), to the
                // shared-with system user, and through the team to that team's members. One
                // interface therefore yields one row per share and team member.
                QueryBase query1 = new FetchExpression("<fetch mapping='logical' version='1.0' >" +
                    "<entity name='donau_tapiinterface'>" +
                    "<link-entity alias='POA' link-type='outer' from='objectid' name='principalobjectaccess'>" +
                    "<attribute name='accessrightsmask' />" +
                    "<link-entity alias='SYU' link-type='outer' to='principalid' name='systemuser'>" +
                    "<attribute name='systemuserid' /></link-entity>" +
                    "<filter type='and' >" + 
                    "<condition value='0' attribute='accessrightsmask' operator='ne' /></filter>" +
                    "<link-entity link-type='outer' to='principalid' alias='TEAM' name='team'>" +
                    "<link-entity link-type='outer' alias='TM' from='teamid' name='teammembership'>" +
                    "<attribute name='systemuserid' /></link-entity></link-entity></link-entity>" +
                    "<attribute name='donau_tapiline' /><attribute name='donau_tapiinterfaceid' />" +
                    "<filter ><condition value='4' attribute='donau_configtype' operator='eq' /></filter>" +
                    "<order descending='0' attribute='donau_tapiline' /></entity></fetch>");

                #endregion

                #region Fetch
                EntityCollection retrieveMultiple3 = organizationService.RetrieveMultiple(query1);
                if (retrieveMultiple3 != null)
                {
                    string tapiInterfaceId = string.Empty;
                    string tapiLinename = string.Empty;
                    string maskstr = string.Empty;
                    Guid userGuid = Guid.Empty;
                    Guid teamGuid = Guid.Empty;

                    // Only the mask and the two user ids are reset per row. If a row lacks the
                    // interface id or line name, the values from the previous row are reused.
                    foreach (Entity entity in retrieveMultiple3.Entities)
                    {
                        maskstr = string.Empty;
                        userGuid = Guid.Empty;
                        teamGuid = Guid.Empty;
                        if (entity.Attributes.Contains("donau_tapiinterfaceid")) { tapiInterfaceId = entity.Attributes["donau_tapiinterfaceid"].ToString(); }
                        // Strips surrounding braces, so ids from either GUID text form give the
                        // same key.
                        if (tapiInterfaceId.StartsWith("{")) { tapiInterfaceId = tapiInterfaceId.TrimStart("{".ToCharArray()); }
                        if (tapiInterfaceId.EndsWith("}")) { tapiInterfaceId = tapiInterfaceId.TrimEnd("}".ToCharArray()); }

                        if (entity.Attributes.Contains("donau_tapiline")) { tapiLinename = entity.Attributes["donau_tapiline"].ToString(); }

                        // Attributes from linked entities arrive under "alias.attribute" names,
                        // wrapped in `AliasedValue`.
                        if (entity.Attributes.Contains("POA.accessrightsmask")) { maskstr = ((AliasedValue)entity.Attributes["POA.accessrightsmask"]).Value.ToString(); }

                        // These conversions sit outside the inner try, so a malformed id goes to
                        // the outer catch and the whole method returns null.
                        if (entity.Attributes.Contains("SYU.systemuserid")) { userGuid = new Guid(((AliasedValue)entity.Attributes["SYU.systemuserid"]).Value.ToString()); }

                        if (entity.Attributes.Contains("TM.systemuserid")) { teamGuid = new Guid(((AliasedValue)entity.Attributes["TM.systemuserid"]).Value.ToString()); }

                        try
                        {
                            // Rows without a share mask come from interfaces with no share row and
                            // are skipped.
                            if (!string.IsNullOrEmpty(maskstr))
                            {
                                strBldr.Append("Tapiline: " + tapiLinename + "; - Maske: " + maskstr);
                                if (userGuid != Guid.Empty) {strBldr.Append("; - User: " + userGuid.ToString());}
                                if (teamGuid != Guid.Empty){strBldr.Append("; - Team: " + teamGuid.ToString());}
                                strBldr.AppendLine();

                                int mask;
                                // The mask must contain the value 2. Example: mask 6 (binary 110)
                                // qualifies; mask 5 (binary 101) does not.
                                if (int.TryParse(maskstr, out mask) && (mask & 2) == 2)
                                {
                                    // A line counts as shared with the user either directly or
                                    // through a team the user belongs to. Both comparisons are
                                    // made against the same user id.
                                    if (userGuid == userId || teamGuid == userId)
                                    {
                                        // Several rows can repeat one interface; only its first
                                        // qualifying row is kept.
                                        if (!freigegebene_Leitungen.ContainsKey(tapiInterfaceId))
                                        {
                                            freigegebene_Leitungen.Add(tapiInterfaceId, tapiLinename);
                                        }
                                    }
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog(EventLogEntryType.Error, "ProcessFetchTapiUser - Freigaben auswerten" + Environment.NewLine + ex.Message + Environment.NewLine +
                                "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                        }
                    }
                }
                #endregion
            }

            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "ProcessFetchTapiUser - Exception" + Environment.NewLine + ex.Message + Environment.NewLine +
                    "ExceptionType: " + ex.GetType().Name);
                return null;
            }

            // Lists every evaluated share at detail level 5, including those that did not qualify.
            WriteLog(EventLogEntryType.Information, "ProcessFetchTapiUser - Freigaben - aktueller User: " + userId.ToString() + Environment.NewLine + 
                strBldr?.ToString(),5);

            return freigegebene_Leitungen;
        }
        /// <summary>
        /// erstellt xml für Quickchange, fügt zus. Länge 2 Byte hinzu
        /// </summary>
        /// <param name="list"></param>
        /// <returns>gibt Buffer mit vorangestellter Länge zurück</returns>
        byte[] GetBufferQuickUserChange(SortedList list)
        {
            // Produces a `tapiaction` element named "quickuserchangeinitack" holding one
            // `availableLine` (with `tapiinterfaceid` and `tapiline`) per entry, in key order. The
            // UTF-8 bytes are preceded by a two-byte length.
            StringBuilder availableLines = new StringBuilder();
            StringBuilder xmlString = new StringBuilder();

            XmlTextWriter writer = new XmlTextWriter(new StringWriter(xmlString)) { Formatting = Formatting.None };
            writer.WriteStartDocument();
            writer.WriteStartElement("tapiaction");
            writer.WriteStartAttribute("name");
            writer.WriteString("quickuserchangeinitack");
            writer.WriteEndAttribute();
            writer.WriteStartElement("quickuserchange");
            int anz = 0;
            foreach (string key in list.Keys)
            {
                writer.WriteStartElement("availableLine");
                writer.WriteStartElement("tapiinterfaceid");
                writer.WriteString(key);
                writer.WriteEndElement();
                writer.WriteStartElement("tapiline");
                writer.WriteString(list[key].ToString());
                availableLines.AppendLine(list[key].ToString());
                writer.WriteEndElement();
                writer.WriteEndElement();
                anz++;
                // Checked after each entry is written, so the entry that passes 65000 characters
                // is still included and later ones are dropped. The count is in characters, while
                // the prefix below counts UTF-8 bytes.
                if(xmlString.ToString().Length > 65000) { break; }
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();

            // `GetBytes` does not add a byte order mark, so the payload starts directly with the
            // XML text.
            byte[] buffer_msg = new UTF8Encoding().GetBytes(xmlString.ToString());

            this._tapiLog.Log(EventLogEntryType.Information, "getBufferQuickUserChange" + Environment.NewLine +
                "Länge der Nachricht: " + buffer_msg.Length.ToString() + " bytes" + Environment.NewLine +
                "Anzahl der verfügbaren Tapilines: " + anz.ToString() + Environment.NewLine +
                "verfügbare Tapilines" + Environment.NewLine + availableLines?.ToString() + Environment.NewLine);

            // The two-byte length from `Tools.IntToByte2` goes in front of the payload. Example: a
            // 300-byte XML text gives a 302-byte buffer, with the length in bytes 0–1 and the XML
            // in bytes 2–301.
            byte[] intbuff = Tools.IntToByte2(buffer_msg.Length);


            byte[] tofetch = new byte[buffer_msg.Length + 2];
            intbuff.CopyTo(tofetch, 0);
            buffer_msg.CopyTo(tofetch, 2);
            return tofetch;
        }

        /// <summary>
        /// sendet QuickUserChange-Informationen (ApplicationObject: Client -> Manager)
        /// </summary>
        /// <param name="tapiActionObject"></param>
        /// <param name="handler"></param>
        void ProcessQuickUserChange(TapiAction tapiActionObject, Socket handler)
        {
            StringBuilder strBld = new StringBuilder();
            strBld.AppendLine("ProcessQuickUserChange");
            strBld.AppendLine("neue Tapiline: " + tapiActionObject.NewLinename);
            strBld.AppendLine("neue DatasetId: " + tapiActionObject.NewDatasetId.ToString());
            strBld.AppendLine("alte Tapiline: " + tapiActionObject.CurrLinename);
            strBld.AppendLine("alte DatasetId: " + tapiActionObject.CurrDatasetId.ToString());
            strBld.AppendLine("BenutzerId: " + tapiActionObject.UserId.ToString());
            WriteLog(EventLogEntryType.Information, strBld.ToString());

            try
            {
                // The stored assignment is updated first, so the two fetches below read the
                // changed data for both the old and the new dataset.
                _userServer.Daten.Update_TapiInterface_UserDataSet(tapiActionObject);

                bool fetchWarning1;
                bool fetchWarning2;
                String newTapiline;
                bool licenseAvailable;

                // Each fetch stamps its own time, taken before it starts. If both succeed, the
                // second stamp overwrites the first; if only the first succeeds, its stamp stays.
                DateTime modified1 = DateTime.Now.AddSeconds(-1);
                string fetchInfo = _userServer.Daten.FetchTapiInterface(false, tapiActionObject.CurrDatasetId, true, out fetchWarning1, out newTapiline, out licenseAvailable, out _);
                if (!fetchWarning1)
                {
                    _userServer.Daten.DateTimeFetchTapiInterfaceSucessModified = modified1;
                }
                WriteLog(EventLogEntryType.Information, fetchInfo);

                DateTime modified2 = DateTime.Now.AddSeconds(-1);
                fetchInfo = _userServer.Daten.FetchTapiInterface(false, tapiActionObject.NewDatasetId, true, out fetchWarning2, out newTapiline, out licenseAvailable, out _);
                if (!fetchWarning2)
                {
                    _userServer.Daten.DateTimeFetchTapiInterfaceSucessModified = modified2;
                }
                WriteLog(EventLogEntryType.Information, fetchInfo);

                // The ack goes out whatever the fetch results were; no error field is set here.
                tapiActionObject.Type = TapiActionType.quickuserchangeack;
                if (handler != null)
                {
                    try
                    {
                        AckTapiAction(tapiActionObject, handler);

                        WriteLog(EventLogEntryType.Information, "ProcessQuickUserChange - quickuserchangeack zurückgeschickt");
                    }
                    catch (Exception ex)
                    {
                        string str1 = "Feature_Action - ProcessQuickUserChange" + Environment.NewLine +
                            "Send quickuserchangeack zum Silverlight-Incall" + Environment.NewLine + ex.Message + Environment.NewLine +
                            "ExceptionType: " + ex.GetType().Name + Environment.NewLine;
                        WriteLog(EventLogEntryType.Error, str1);
                    }
                }

            }
            catch (Exception ex)
            {
                string text1 = "ProcessQuickUserChange" + Environment.NewLine + ex.Message + Environment.NewLine +
                    "ExceptionType: " + ex.GetType().Name + Environment.NewLine;
                WriteLog(EventLogEntryType.Error, text1);
            }
        }

        /// <summary>
        /// prüft Verbindungsstatus - für den aktuellen client ist die 'linename' bereits bekannt
        /// ist 'linename' nicht bekannt, warte bis userchange vom Client kommt
        /// </summary>
        /// <param name="s"></param>
        /// <param name="test"></param>
        /// <param name="errorMsg"></param>
        /// <returns>Verbindungsstatus</returns>
        private bool CheckIncallConnection(Socket s, bool test, out string errorMsg)
        {
            // Returns false when no client version or no manager version is known. Otherwise it
            // returns true, both when major and minor versions match and when they differ; a
            // mismatch only fills `errorMsg`. Example: manager 3.2.x with client 3.2.y counts as a
            // match, while client 3.1 is a mismatch that still returns true.
            errorMsg = string.Empty;
            bool connected;
            try
            {
                if (IncallVersion == null)
                {
                    return false;
                }
                if (_userServer != null && _userServer.Daten != null && _userServer.Daten.ManagerVersionObj != null)
                {
                    Version managerVersionObj = _userServer.Daten.ManagerVersionObj;
                    string text1 = string.Empty;
                    // The status text is filled only when a line name is known. Otherwise an empty
                    // text is logged at level 4 on a match.
                    if (!string.IsNullOrEmpty(Linename) && IncallVersion != null && managerVersionObj != null)
                    {
                        text1 = "CheckIncallConnection - IncallVersion: " + IncallVersion?.ToString() + " - ManagerVersion: " + managerVersionObj;
                    }

                    if (managerVersionObj != null && IncallVersion != null)
                    {
                        // version muss übereinstimmen - Nachkommanummern können variieren
                        if (managerVersionObj.Major == IncallVersion.Major && managerVersionObj.Minor == IncallVersion.Minor)
                        {
                            // In test mode the ack is not sent, so the check can be run without
                            // writing to the client.
                            if (!test)
                            {
                                // The ack carries the line name currently held by this connection.
                                TapiAction ackTapiActionObject = new TapiAction(_eventLogLogging) { Type = TapiActionType.ack, CurrLinename = Linename };
                                AckTapiAction(ackTapiActionObject, s);
                            }

                            connected = true;
                            WriteLog(EventLogEntryType.Information, text1, 4);
                        }
                        else
                        {
                            WriteLog(EventLogEntryType.Warning, "Die Versionen von Incall-Client und TapiManager stimmen nicht überein. - Linename: " + Linename +
                                Environment.NewLine + "TapiIncall-Version: " + IncallVersion?.ToString() + Environment.NewLine + "TapiManager-Version: " + managerVersionObj?.ToString() + Environment.NewLine);

                            errorMsg = "Die Versionen von Incall-Client und TapiManager stimmen nicht überein";
                            connected = true;
                        }
                    }
                    else
                    {
                        connected = false;
                    }
                }
                else { connected = false; }
            }
            catch (Exception ex)
            {
                string text1 = "Incall_Action - CheckIncallConnection" + Environment.NewLine + ex.Message + Environment.NewLine +
                    "ExceptionType: " + ex.GetType().Name + Environment.NewLine;
                WriteLog(EventLogEntryType.Error, text1);
                connected = false;
            }
            return connected;
        }

    }
}
