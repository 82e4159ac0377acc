/*
 * Turns telephone numbers into one uniform digit form, fetches CRM records for a matched number,
 * reads popup sizes from CRM interface records, and looks up line and client data.
 * ProcessRetrieve2 runs a retrieve through RetieveDataSet and, if that returns "again", fetches a
 * new user service and tries exactly once more. The two number converters strip or replace dialing
 * prefixes using settings from StandardDatenTapiInterface or a Telefondaten value. The lookup
 * methods read the shared TapiLines and ConnectorLines dictionaries. GetLine, GetIncallSocket and
 * GetConnectorLineInfo take a Monitor lock on them; the user-based lookups read TapiLines without
 * one.
 */
using Torvarix.SysTools;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using Microsoft.Xrm.Tooling.Connector;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;
using System.Windows.Forms;

namespace CrmTapiManager
{
    /// <summary>
    /// verwaltet die CRM-Benutzer, die an der Taoiverarbeitung teilnehmen
    /// </summary>
    public partial class TapiClientManager
    {
        #region private Hilfsfunktionen
        /// <summary>
        /// Retrieves the record identified by guid and typecode and, if it has a non-empty name,
        /// appends a FoundDaten to foundedList and sets gefunden. The list passed in is changed in
        /// place and also returned, so callers can chain calls over several candidates.
        /// RetieveDataSet returns a status string. "success" means the outputs are valid, "again"
        /// means the connection should be rebuilt, and any other value just leaves gefunden false.
        /// Every exception is logged and swallowed, so the caller always gets the list back.
        /// </summary>
        private ArrayList ProcessRetrieve2(string num, Guid guid, int typecode, ClientKey userKey, ArrayList foundedList, out bool gefunden)
        {
            // Set first so that every early exit, including a caught exception, reports "not
            // found".
            gefunden = false;
            try
            {
                // The timestamp brackets only the retrieve call, so the logged duration leaves out
                // the logging that follows.
                DateTime startTime = DateTime.Now;
                // The false flag marks the first attempt; the retry further down passes true.
                string retrieveResult = RetieveDataSet(userKey, typecode, guid, false, out string name, out string parentAccount, out Guid parentAccountId, out string entity);
                if (retrieveResult == "success")
                {
                    TimeSpan executionTime = DateTime.Now.Subtract(startTime);

                    string logtext = "Retrieve erfolgreich" + Environment.NewLine
                            + "- Id: " + guid + Environment.NewLine
                            + "- typecode: " + typecode + Environment.NewLine
                            + "- name: " + name + Environment.NewLine
                            + "- Dauer des Retrieves: " + executionTime.TotalSeconds + " Sekunden" + Environment.NewLine
                            + "- Tapiline: " + userKey.Tapiline + Environment.NewLine
                            + "- Nummer: " + num + Environment.NewLine;
                    // The parent firm and its id are logged only when a parent name came back. An
                    // empty Guid is left out even if a name exists.
                    if (!string.IsNullOrEmpty(parentAccount))
                    {
                        logtext += "- firma: " + parentAccount + Environment.NewLine;
                        if (parentAccountId != Guid.Empty) logtext += "- firmenId: " + parentAccountId + Environment.NewLine;
                    }
                    WriteLog(EventLogEntryType.Information, logtext, 4);

                    // The FoundDaten is created even when the name is empty, but it is only added
                    // to the list when a name is present.
                    FoundDaten founded = new FoundDaten();
                    // A successful retrieve with an empty name is still treated as no match:
                    // gefunden stays false and nothing is added.
                    if (!string.IsNullOrEmpty(name))
                    {
                        string stext = "gefunden" +
                            Environment.NewLine + "ID: " + guid +
                            Environment.NewLine + "Typecode: " + typecode;
                        stext += Environment.NewLine + "Nummer: " + num;
                        stext += Environment.NewLine + "Name: " + name;
                        if (!string.IsNullOrEmpty(parentAccount))
                        {
                            stext += Environment.NewLine + "Übergeordnete Firma - ID: " + parentAccountId;
                            stext += Environment.NewLine + "Übergeordnete Firma: " + parentAccount;
                        }
                        WriteLog(EventLogEntryType.Information, stext, 6);
                        founded.ID = guid;
                        founded.Typecode = typecode;
                        founded.Entity = entity;
                        founded.Name = name;

                        // Parent fields are set to Guid.Empty and string.Empty when there is no
                        // parent, so consumers can test for empty values instead of leftovers.
                        if (!string.IsNullOrEmpty(parentAccount))
                        {
                            founded.parentID = parentAccountId;
                            founded.parentName = parentAccount;
                        }
                        else
                        {
                            founded.parentID = Guid.Empty;
                            founded.parentName = string.Empty;
                        }
                        gefunden = true;
                        foundedList.Add(founded);
                    }
                }
                else if (retrieveResult == "again")
                {
                    // wenn der Retrieve nicht erfolgreich war. bitte eine neue Connection versuchen
                    WriteLog(EventLogEntryType.Information, "CRM-Zugriff fehlgeschlagen"
                        + Environment.NewLine
                        + Environment.NewLine + "Tapiline: " + userKey.Tapiline
                        + Environment.NewLine, 6);
                    // A separate try block keeps a failure while rebuilding the service from
                    // reaching the outer handler, so it gets its own log text including the
                    // exception type.
                    try
                    {
                        // The new service is stored on userKey before the retry, so the second
                        // RetieveDataSet call can use it.
                        userKey.userService = GetUserService(userKey.UserID);
                        WriteLog(EventLogEntryType.Information, "UserService neu initialisiert - Retrieve neu ausfuehren"
                            + Environment.NewLine + "Tapiline: " + userKey.Tapiline
                            + Environment.NewLine + "Organisation: " + userKey.Orgname
                            + Environment.NewLine);
                        // The retry is timed on its own, so the logged duration covers only the
                        // second attempt.
                        DateTime executionStart = DateTime.Now;
                        // There is only one retry; any status other than "success" here ends with
                        // the error log below and gefunden stays false.
                        if (RetieveDataSet(userKey, typecode, guid, true, out name, out parentAccount, out parentAccountId, out entity) == "success")
                        {
                            TimeSpan executionTime = DateTime.Now.Subtract(executionStart);

                            string logsuccess = "Retrieve erfolgreich" + Environment.NewLine
                            + "- Id: " + guid + Environment.NewLine
                            + "- typecode: " + typecode + Environment.NewLine
                            + "- name: " + name + Environment.NewLine
                            + "- Dauer des Retrieves: " + executionTime.TotalSeconds + " Sekunden" + Environment.NewLine
                            + "- Tapiline: " + userKey.Tapiline + Environment.NewLine
                            + "- Nummer: " + num + Environment.NewLine;
                            if (!string.IsNullOrEmpty(parentAccount))
                            {
                                logsuccess += "- firma: " + parentAccount + Environment.NewLine;
                                if (parentAccountId != Guid.Empty) logsuccess += "- firmenId: " + parentAccountId + Environment.NewLine;
                            }
                            // No third WriteLog argument is passed here, unlike the first
                            // attempt's success log.
                            WriteLog(EventLogEntryType.Information, logsuccess);

                            FoundDaten founded = new FoundDaten();
                            // Same rule as the first attempt: only a non-empty name produces a
                            // list entry and sets gefunden.
                            if (!string.IsNullOrEmpty(name))
                            {
                                string stext = "gefunden" +
                                    Environment.NewLine + "ID: " + guid +
                                    Environment.NewLine + "Typecode: " + typecode;
                                stext += Environment.NewLine + "Nummer: " + num;
                                stext += Environment.NewLine + "Name: " + name;
                                if (!string.IsNullOrEmpty(parentAccount))
                                {
                                    stext += Environment.NewLine + "Übergeordnete Firma - ID: " + parentAccountId;
                                    stext += Environment.NewLine + "Übergeordnete Firma: " + parentAccount;
                                }
                                WriteLog(EventLogEntryType.Information, stext + Environment.NewLine);
                                founded.ID = guid;
                                founded.Typecode = typecode;
                                founded.Entity = entity;
                                founded.Name = name;
                                if (!string.IsNullOrEmpty(parentAccount))
                                {
                                    founded.parentID = parentAccountId;
                                    founded.parentName = parentAccount;
                                }
                                else
                                {
                                    founded.parentID = Guid.Empty;
                                    founded.parentName = string.Empty;
                                }
                                gefunden = true;
                                foundedList.Add(founded);
                            }
                        }
                        else
                        {
                            // Reached for "again" as well as any other status on the second
                            // attempt, so no further reconnect follows.
                            WriteLog(EventLogEntryType.Error, "Fehler beim erneuten Ausführen des Retrieves");
                        }
                    }
                    catch (Exception e2)
                    {
                        WriteLog(EventLogEntryType.Error, "UserService neu initialisieren - Exception"
                            + Environment.NewLine + e2.Message
                            + Environment.NewLine + "ExceptionType: " + e2.GetType().Name
                            + Environment.NewLine);
                    }
                }
            }
            catch (Exception e)
            {
                WriteLog(EventLogEntryType.Error, "ProcesssRetrieve2 - searchNumber - gefunden"
                    + Environment.NewLine + e.Message
                    + Environment.NewLine);
            }
            // The same list instance passed in, possibly with one more entry.
            return foundedList;
        }

        /// <summary>
        /// Normalizes a number using the settings in StandardDatenTapiInterface. A number starting
        /// with '+' only has its non-digits removed. Otherwise the international or national prefix
        /// is stripped, or the country code and local area code are added, depending on how the
        /// digits begin.
        /// </summary>
        private string PreConvertTelefonNumber(string num)
        {
            string resultNumber;
            string auslandsvorwahl = StandardDatenTapiInterface.auslandsvorwahl;
            string inlandsvorwahl = StandardDatenTapiInterface.inlandsvorwahl;
            string ortsvorwahl = StandardDatenTapiInterface.ortsvorwahl;
            string landeskennzahl = StandardDatenTapiInterface.landeskennzahl;

            // Numbers starting with '+' are taken as already international, so no prefix rules
            // apply to them.
            if (!num.StartsWith("+"))
            {
                resultNumber = deleteNotNumericSigns(num);
                // If any of the international prefix, national prefix or country code is empty,
                // the number comes back with only its non-digits removed.
                if (!string.IsNullOrEmpty(auslandsvorwahl) && !string.IsNullOrEmpty(inlandsvorwahl) && !string.IsNullOrEmpty(landeskennzahl))
                {
                    // Combined international-plus-national prefix: both are cut off and nothing is
                    // added in front.
                    if (resultNumber.StartsWith(auslandsvorwahl + inlandsvorwahl))
                    {
                        int length = auslandsvorwahl.Length + inlandsvorwahl.Length;
                        resultNumber = resultNumber.Substring(length);
                    }
                    else if (resultNumber.StartsWith(inlandsvorwahl))
                    {
                        string temp = resultNumber.Substring(inlandsvorwahl.Length);
                        if (temp.Length <= 11) resultNumber = landeskennzahl + temp;
                    }
                    else
                    {
                        // A number with neither prefix is taken as local. With area code "30" and
                        // digits "1234567", "301234567" is 9 digits, so the result is
                        // "49301234567".
                        if (!string.IsNullOrEmpty(ortsvorwahl))
                        {
                            // The 11-digit limit applies to area code plus number, without the
                            // country code.
                            if ((ortsvorwahl + resultNumber).Length <= 11)
                            {
                                resultNumber = landeskennzahl + ortsvorwahl + resultNumber;
                            }
                        }
                    }
                }
            }
            else
            {
                resultNumber = deleteNotNumericSigns(num);
            }
            return resultNumber;
        }
        /// <summary>
        /// Keeps only the digit characters of num by joining every run matched by the pattern. "+49
        /// (30) 12-34" becomes "49301234".
        /// </summary>
        private string deleteNotNumericSigns(string num)
        {
            string resultNumber = string.Empty;
            try
            {
                // The pattern can match an empty string, so the match list also holds empty
                // matches between non-digit characters; joining them adds nothing.
                System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(@"[\d]*");
                System.Text.RegularExpressions.MatchCollection match = reg.Matches(num);
                if (match.Count > 0)
                {
                    for (int i = 0; i < match.Count; i++)
                    {
                        // In .NET, \d also matches non-ASCII Unicode digits, so those are kept as
                        // well.
                        resultNumber += match[i]?.ToString();
                    }
                }
                else
                {
                    resultNumber = num;
                }
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "PreConvertTelefonNumber - RegEx"
                    + Environment.NewLine + ex.Message
                    + Environment.NewLine + "ExceptionType: " + ex.GetType().Name
                    + Environment.NewLine);
                // On any regex failure the input is returned unchanged instead of an empty string.
                resultNumber = num;
            }
            return resultNumber;
        }
        #endregion

        #region Public Funktionen

        /// <summary>
        /// prüft den Context einer Nummer der Inbound-Klasse
        /// </summary>
        /// <param name="num"></param>
        /// <param name="telefondaten"></param>
        /// <param name="inverse"></param>
        /// <param name="protocolNumber"></param>
        /// <returns></returns>
        public string ConvertIncallNumber(string num, Telefondaten telefondaten, bool inverse, out string protocolNumber)
        {
            // A null or empty num skips every step and returns this empty string, with
            // protocolNumber empty as well.
            string resultNumber = string.Empty;
            protocolNumber = string.Empty;

            try
            {
                if (!string.IsNullOrEmpty(num))
                {
                    resultNumber = num;
                    // A '+' number only loses the plus sign and is returned at once.
                    // protocolNumber then equals the result, and the Telefondaten settings are
                    // never read.
                    if (num.StartsWith("+"))
                    {
                        resultNumber = num.TrimStart('+');
                        WriteLog(EventLogEntryType.Information,
                            "ConvertIncallNumber - eingehende Nummer " + num + " zu " + resultNumber
                            + " konvertiert." + Environment.NewLine);
                        protocolNumber = resultNumber;
                        return resultNumber;
                    }

                    string auslandsvorwahl = telefondaten.prefixInternational;
                    string inlandsvorwahl = telefondaten.prefixNational;
                    string ortsvorwahl = telefondaten.ortskennzahl;
                    string rufnummer = telefondaten.rufnummer;
                    string landeskennzahl = telefondaten.prefixland;
                    string richtungskennzahl = telefondaten.richtungskennzahl;
                    int internmaxlen = telefondaten.maxleninternnumber;
                    WriteLog(EventLogEntryType.Information, "ConvertIncallNumber - maximale Länge der internen Nummer: " + internmaxlen);

                    // richtungskennzahl entfernen
                    if (!inverse)
                    {
                        // The length check keeps a number that consists only of the direction code
                        // from becoming empty.
                        if (!string.IsNullOrEmpty(richtungskennzahl) && (num.Length > richtungskennzahl.Length) && (num.StartsWith(richtungskennzahl)))
                        {
                            resultNumber = num.Substring(richtungskennzahl.Length);
                            WriteLog(EventLogEntryType.Information,
                                "ConvertIncallNumber - Richtungskennzahl: " + richtungskennzahl + " entfernt"
                                + Environment.NewLine + "vorher: " + num + Environment.NewLine + "danach: " + resultNumber + Environment.NewLine);
                        }
                        else
                        {
                            resultNumber = num;
                            WriteLog(EventLogEntryType.Information, "ConvertIncallNumber - Eine Richtungskennzahl ist nicht vorhanden - Nummer: " + num + Environment.NewLine);
                        }
                    }
                    else
                    {
                        resultNumber = num;
                    }
                    // Captured here, so the protocol number keeps international or national
                    // prefixes that later steps remove or replace.
                    protocolNumber = resultNumber;


                    // wenn die Anlage bei ein- und ausgehenden Telefonaten keine Richtungskennzahl anzeigt, muss die geprüft werden ob die Nummer mit der Auslandswahl beginnt
                    // und diese entfernt werden, die Auslandskennzahl und die Inlandsvorwahl
                    try
                    {
                        // Skipped when either prefix is empty, so the number then goes straight to
                        // the internal or national checks.
                        if (!string.IsNullOrEmpty(auslandsvorwahl) && !string.IsNullOrEmpty(inlandsvorwahl))
                        {
                            // The length test only compares against the international prefix, but
                            // StartsWith already requires the full combined prefix to be present.
                            if ((resultNumber.Length > auslandsvorwahl.Length) && (resultNumber.StartsWith(auslandsvorwahl + inlandsvorwahl)))
                            {
                                resultNumber = resultNumber.Substring(auslandsvorwahl.Length + inlandsvorwahl.Length);
                                WriteLog(EventLogEntryType.Information,
                                    "ConvertIncallNumber - Auslandsvorwahl " + auslandsvorwahl + " und Inlandsvorwahl " + inlandsvorwahl + " entfernt"
                                    + Environment.NewLine + "danach: " + resultNumber);
                                // An international number is returned right after both prefixes
                                // are cut off, without the country code or logging that the later
                                // steps add.
                                return resultNumber;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog(EventLogEntryType.Error, "ConvertIncallNumber - auf internationale Nummer prüfen"
                            + Environment.NewLine + ex.Message
                            + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                    }

                    // wenn die Anlage bei ausgehenden Telefonaten die ortsvorwahl wegläßt, kann auf interne Nummern geprüft werden
                    // voraussetzung bei der Anlage ist natürlich der Automatismum, dass interne Nummern auf lokale Nummern gemappt werden
                    WriteLog(EventLogEntryType.Information,
                        "ConvertIncallNumber - auf interne Nummer prüfen" + Environment.NewLine
                        + "maximale Länge der internen Nummer: " + internmaxlen + Environment.NewLine
                        + "länge der eingehenden Nummer: " + resultNumber.Length);
                    // A number no longer than maxleninternnumber counts as an internal extension.
                    // With a maximum of 0 or less, this check is turned off. Numbers that are
                    // short enough never reach the national and local branches below.
                    if ((internmaxlen > 0) && (resultNumber.Length <= internmaxlen))
                    {
                        // int-prefix entfernen geht bei Convert.OutgoingCall
                        if (!string.IsNullOrEmpty(ortsvorwahl) && !string.IsNullOrEmpty(rufnummer))
                        {
                            WriteLog(EventLogEntryType.Information,
                                "ConvertIncallNumber - Nummer: " + resultNumber + " als interne Nummer erkannt"
                                + Environment.NewLine + "Landeskennzahl " + landeskennzahl + " und Ortskennzahl " + ortsvorwahl + " sowie Rufnummer " + rufnummer + " davorsetzen");
                            resultNumber = landeskennzahl + ortsvorwahl + rufnummer + resultNumber;
                        }
                    }
                    else if (!string.IsNullOrEmpty(inlandsvorwahl))
                    {
                        if ((resultNumber.Length > inlandsvorwahl.Length) && resultNumber.StartsWith(inlandsvorwahl))
                        {
                            WriteLog(EventLogEntryType.Information,
                                "ConvertIncallNumber - Nummer: " + resultNumber + " als externe nationale Nummer erkannt"
                                + Environment.NewLine + "Inlandsvorwahl " + inlandsvorwahl + " mit Landeskennzahl " + landeskennzahl + " ersetzen");
                            // Only the national prefix is replaced; the remaining digits are
                            // assumed to already start with an area code.
                            resultNumber = landeskennzahl + resultNumber.Substring(inlandsvorwahl.Length);
                        }
                        else if (!resultNumber.StartsWith(landeskennzahl + ortsvorwahl))
                        {
                            WriteLog(EventLogEntryType.Information,
                                "ConvertIncallNumber - Nummer: " + resultNumber + " als externe lokale Nummer erkannt"
                                + Environment.NewLine + "Landeskennzahl " + landeskennzahl + " und Ortskennzahl " + ortsvorwahl + " davorsetzen"
                                + Environment.NewLine);
                            resultNumber = landeskennzahl + ortsvorwahl + resultNumber;
                        }
                    }
                    WriteLog(EventLogEntryType.Information,
                        "ConvertIncallNumber - eingehende Nummer " + num + " zu " + resultNumber
                        + " konvertiert." + Environment.NewLine);
                }
            }
            catch (NullReferenceException e)
            {
                WriteLog(EventLogEntryType.Error, "ConvertIncallNumber - NullReferenceException"
                    + Environment.NewLine + e.Message
                    + Environment.NewLine);
            }
            catch (Exception e)
            {
                WriteLog(EventLogEntryType.Error, "ConvertIncallNumber - " + num
                    + Environment.NewLine + e.Message
                    + Environment.NewLine + "ExceptionType: " + e.GetType().Name
                    + Environment.NewLine);
            }
            return resultNumber;
        }

        /// <summary>
        /// Liefert für eine Telefonleitung aus TapiLines die entsprechenden LineDaten zurück
        /// </summary>
        /// <param name="linename"></param>
        /// <param name="lineInfo"></param>
        /// <returns></returns>
        public bool GetLine(string linename, out LineDaten lineInfo)
        {
            // Holds the lock on TapiLines for the lookup and the client logging, so the LineDaten
            // cannot be swapped during the read by another caller that takes the same lock.
            Monitor.Enter(TapiLines);
            bool found = false;

            // An empty or null linename returns false with a default LineDaten and writes no log
            // entry, unlike a name that is missing from the dictionary.
            if (!string.IsNullOrEmpty(linename))
            {
                if (TapiLines.ContainsKey(linename))
                {
                    lineInfo = TapiLines[linename];
                    // Logs every client attached to the line; nothing is filtered here.
                    foreach (ClientKey client in lineInfo.Clients)
                    {
                        WriteLog(EventLogEntryType.Information, "GetLine - tapiline: " + linename + " - client.Tapiline: " + client.Tapiline, 5);
                    };
                    found = true;
                }
                else
                {
                    WriteLog(EventLogEntryType.Warning, "GetLine - Line " + linename + " ist nicht verfügbar."
                        + Environment.NewLine + "Bitte prüfen Sie ob die Tapiline " + linename + " einem CRM-Benutzer zugeordnet ist.");
                    // The caller gets a default LineDaten together with false and has to check the
                    // return value before using it.
                    lineInfo = default(LineDaten);
                    found = false;
                }
            }
            else
            {
                lineInfo = default(LineDaten);
                found = false;
            }
            Monitor.Exit(TapiLines);
            return found;
        }

        /// <summary>
        /// ermittelt die Parameter der Popupgröße
        /// </summary>
        /// <param name="tapiline"></param>
        /// <param name="dataSetId"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public PopupSize GetPopupSize(string tapiline, Guid dataSetId, out bool error)
        {
            // error is true only when the CRM query threw. A missing record or a non-numeric size
            // still returns defaults with error false.
            error = false;
            PopupSize popupsize = default(PopupSize);
            // Without a line name, no query is sent and the default size is returned right away.
            if (string.IsNullOrEmpty(tapiline))
            {
                return new PopupSize(102, 250);
            }
            else
            {
                try
                {
                    // The query selects the active interface record with this line and id, plus up
                    // to two ancestors through donau_parentid via outer joins aliased P1 and P2.
                    // Each of the three can contribute a width and height.
                    StringBuilder fetchb = new StringBuilder();
                    fetchb.Append("<fetch mapping='logical' version='1.0' >");
                    fetchb.Append("<entity name='donau_tapiinterface'>");
                    fetchb.Append("<filter type='and'>");
                    fetchb.Append("<condition value='0' attribute='statecode' operator='eq' />");
                    // The line name is XML-escaped before it goes into the FetchXML; the Guid's
                    // string form needs no escaping.
                    fetchb.Append("<condition value='" + System.Security.SecurityElement.Escape(tapiline) + "' attribute ='donau_tapiline' operator='eq' />");
                    fetchb.Append("<condition value='" + dataSetId.ToString() + "' attribute ='donau_tapiinterfaceid' operator='eq' />");
                    fetchb.Append("</filter>");
                    fetchb.Append("<attribute name='donau_tapiinterfaceid' />");
                    fetchb.Append("<attribute name='donau_popup_width' />");
                    fetchb.Append("<attribute name='donau_popup_height' />");
                    fetchb.Append("<link-entity link-type='outer' alias='P1' to='donau_parentid' name='donau_tapiinterface'>");
                    fetchb.Append("<attribute name='donau_tapiinterfaceid' />");
                    fetchb.Append("<attribute name='donau_popup_width' />");
                    fetchb.Append("<attribute name='donau_popup_height' />");
                    fetchb.Append("<link-entity link-type='outer' alias='P2' to='donau_parentid' name='donau_tapiinterface'>");
                    fetchb.Append("<attribute name='donau_tapiinterfaceid' />");
                    fetchb.Append("<attribute name='donau_popup_width' />");
                    fetchb.Append("<attribute name='donau_popup_height' />");
                    fetchb.Append("</link-entity></link-entity>");
                    fetchb.Append("</entity></fetch>");

                    QueryBase query = new FetchExpression(fetchb.ToString());
                    EntityCollection results = organizationService.RetrieveMultiple(query);
                    WriteLog(EventLogEntryType.Information, "GetPopupSize - Tapiline: " + tapiline + Environment.NewLine
                        + "Results: " + results.Entities.Count, 4);
                    // Starting values if no level of the hierarchy has a size attribute: width 250
                    // and height 102.
                    int popupwidth = 250;
                    int popupheight = 102;

                    // Zero or several matching records both lead to the default size, not an
                    // error.
                    if (results.Entities.Count == 1)
                    {
                        // Checked from grandparent to parent to the record itself. Each value
                        // found overwrites the one before, so the most specific level that has a
                        // value wins. Example: P2 width 300 and own width 400 give 400; P2 width
                        // 300 alone gives 300.
                        string[] prefix = { "P2.", "P1.", string.Empty };
                        foreach (string pref in prefix)
                        {
                            if (results.Entities[0].Contains(pref + "donau_popup_width"))
                            {
                                if (pref == "P2." || pref == "P1.")
                                {
                                    // Joined attributes come back wrapped in AliasedValue, so the
                                    // inner Value is unwrapped before parsing.
                                    string width = ((AliasedValue)(results.Entities[0].Attributes[pref + "donau_popup_width"])).Value.ToString();
                                    WriteLog(EventLogEntryType.Information, "Präfix: " + pref + " - Breite des Popup: " + width + " - Tapiline: " + tapiline, 4);
                                    // A value that cannot be parsed stops the whole lookup and
                                    // returns the default size. Sizes parsed from other levels are
                                    // dropped.
                                    if (!int.TryParse(width, out popupwidth))
                                    {
                                        WriteLog(EventLogEntryType.Warning, "Die Breite " + width + "des Popup kann nicht in eine ganze Zahl konvertiert werden" + Environment.NewLine
                                            + "Das Popup wird in der Standardgröße (100x250 Pixel) angezeigt");
                                        return new PopupSize(102, 250);
                                    }
                                }
                                else if (pref == string.Empty)
                                {
                                    // The record's own attribute is not aliased, so it is turned
                                    // into a string directly.
                                    string width = results.Entities[0].Attributes["donau_popup_width"].ToString();
                                    WriteLog(EventLogEntryType.Information, "Breite des Popups: " + width + " - Tapiline: " + tapiline, 4);
                                    if (!int.TryParse(width, out popupwidth))
                                    {
                                        WriteLog(EventLogEntryType.Warning, "Die Breite " + width + "des Popup kann nicht in eine ganze Zahl konvertiert werden" + Environment.NewLine
                                            + "Das Popup wird in der Standardgröße (100x250 Pixel) angezeigt");
                                        return new PopupSize(102, 250);
                                    }
                                }
                            }
                            // Height is checked separately from width, so width and height may
                            // come from different levels of the hierarchy.
                            if (results.Entities[0].Contains(pref + "donau_popup_height"))
                            {
                                if (pref == "P2." || pref == "P1.")
                                {
                                    string height = ((AliasedValue)(results.Entities[0].Attributes[pref + "donau_popup_height"])).Value.ToString();
                                    WriteLog(EventLogEntryType.Information, "Präfix: " + pref + " - Höhe des Popups: " + height + " - Tapiline: " + tapiline, 4);
                                    if (!int.TryParse(height, out popupheight))
                                    {
                                        WriteLog(EventLogEntryType.Warning, "Die Höhe " + height + "des Popup kann nicht in eine ganze Zahl konvertiert werden" + Environment.NewLine
                                            + "Das Popup wird in der Standardgröße (100x250 Pixel) angezeigt");
                                        return new PopupSize(102, 250);
                                    }
                                }
                                else if (pref == string.Empty)
                                {
                                    string height = results.Entities[0].Attributes["donau_popup_height"].ToString();
                                    WriteLog(EventLogEntryType.Information, "Höhe des Popups: " + height + " - Tapiline: " + tapiline, 4);
                                    if (!int.TryParse(height, out popupheight))
                                    {
                                        WriteLog(EventLogEntryType.Warning, "Die Höhe " + height + "des Popup kann nicht in eine ganze Zahl konvertiert werden" + Environment.NewLine
                                            + "Das Popup wird in der Standardgröße (100x250 Pixel) angezeigt");
                                        return new PopupSize(102, 250);
                                    }
                                }
                            }
                        }
                        // Reached only when exactly one record matched and every value found could
                        // be parsed.
                        popupsize.Width = popupwidth;
                        popupsize.Height = popupheight;
                    }
                    else
                    {
                        return new PopupSize(102, 250);
                    }
                }
                catch (SoapException e)
                {
                    WriteLog(EventLogEntryType.Error, "GetPopupSize - SoapException"
                        + Environment.NewLine + e.Message
                        + Environment.NewLine + "Details: " + e.Detail.InnerXml);
                    error = true;
                    return new PopupSize(102, 250);
                }
                catch (Exception e)
                {
                    WriteLog(EventLogEntryType.Error, "GetPopupSize"
                        + Environment.NewLine + e.Message
                        + Environment.NewLine + "ExceptionType: " + e.GetType().Name
                        + Environment.NewLine);
                    error = true;
                    return new PopupSize(102, 250);
                }
            }
            return popupsize;
        }

        /// <summary>
        /// ermittelt für eine Tapiline die im Employee des aktuellen Aufrufs hinterlegt ist
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="popupdaten"></param>
        /// <returns></returns>
        public string GetLineFromUser(Guid userId, out Popupdaten popupdaten)
        {
            // Finds a line for the user by scanning every client of every TapiLines entry.
            // Matching is on UserID only.
            string result = string.Empty;
            popupdaten = default(Popupdaten);
            // Takes the same dictionary reference without a lock, so the scan reads the shared
            // dictionary directly.
            Dictionary<string, LineDaten> localTapiLines = TapiLines;
            WriteLog(EventLogEntryType.Information, "GetLineFromUser: Anzahl aller Tapilines: " + localTapiLines.Values.Count);

            // An empty userId skips the scan and returns an empty string with default popup data.
            if (userId != Guid.Empty)
            {
                foreach (var line in localTapiLines.Values)
                {
                    foreach (var client in line.Clients)
                    {
                        if (userId == client.UserID)
                        {
                            result = client.Tapiline;
                            popupdaten = client.popupdaten;
                            // The break leaves only the inner loop. The outer loop keeps going
                            // through the other lines, so a matching client on a later line
                            // replaces the result and popup data.
                            break;
                        }
                    }
                }
            }
            WriteLog(EventLogEntryType.Information, "GetLineFromUser: " + userId + " - " + result);
            return result;
        }

        /// <summary>
        /// ermittelt für eine Tapiline im entsprechenden Employee
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="line"></param>
        /// <param name="popupdaten"></param>
        /// <returns></returns>
        public string GetPopupDatenFromLine(Guid userId, string line, out Popupdaten popupdaten)
        {
            // Like GetLineFromUser, but a client must match both the user and the given line. The
            // returned string is therefore either line itself or empty.
            string result = string.Empty;
            popupdaten = default(Popupdaten);
            Dictionary<string, LineDaten> localTapiLines = TapiLines;

            if (userId != Guid.Empty)
            {
                foreach (var localline in localTapiLines.Values)
                {
                    foreach (var client in localline.Clients)
                    {
                        if (userId == client.UserID && line == client.Tapiline)
                        {
                            result = client.Tapiline;
                            popupdaten = client.popupdaten;
                            // As in GetLineFromUser, the break ends only the scan of the current
                            // line's clients.
                            break;
                        }
                    }
                }
            }
            WriteLog(EventLogEntryType.Information, "GetPopupDatenFromLine - Anzahl der Tapilines: " + localTapiLines.Values.Count + " - UserId: " + userId + " - Tapiline: " + result);
            return result;
        }

        /// <summary>
        /// Collects every distinct line name where userId appears as a client, in the order the
        /// dictionary and client lists are walked. source is used only in the log entries.
        /// </summary>
        public List<string> GetLinesFromUser(Guid userId, string source)
        {
            try
            {
                List<Popupdaten> popupdaten = new List<Popupdaten>();
                List<string> listLines = new List<string>();
                Dictionary<string, LineDaten> localTapiLines = TapiLines;
                // An empty userId returns an empty list, not null.
                if (userId != Guid.Empty)
                {
                    // Builds a dump of every line's clients for one combined log entry. It is
                    // written once after the scan rather than once per client.
                    StringBuilder returnStringBuilder = new StringBuilder();
                    foreach (var localline in localTapiLines.Values)
                    {
                        returnStringBuilder.AppendLine("Clients.Count: " + localline.Clients.Count);
                        foreach (var client in localline.Clients)
                        {
                            returnStringBuilder.AppendLine("Tapiline: " + client.Tapiline + " - UserId: " + client.UserID);
                            // The Contains check keeps a line name from appearing twice when the
                            // user is listed on it through several clients.
                            if (userId == client.UserID && !listLines.Contains(client.Tapiline))
                            {
                                listLines.Add(client.Tapiline);
                                WriteLog(EventLogEntryType.Information, "GetLinesFromUser - " + source + " - " + client.Tapiline, 4, 9230);
                                popupdaten.Add(client.popupdaten);
                            }
                        }
                        returnStringBuilder.AppendLine();
                    }
                    WriteLog(EventLogEntryType.Information, "GetLinesFromUser - " + source + Environment.NewLine + returnStringBuilder, 5, 9230);
                }
                return listLines;
            }
            catch (Exception e)
            {
                WriteLog(EventLogEntryType.Error, "GetLinesFromUser - Exception" + Environment.NewLine + e.Message + " - ExceptionType: " + e.GetType().Name);
            }
            // Reached only after an exception, so callers must tell null (failure) apart from an
            // empty list (no lines).
            return null;
        }

        /// <summary>
        /// Returns the incoming-call socket of the user's client on the named line, under the
        /// TapiLines lock. The result is true whenever a client matches, even if its socket is
        /// null.
        /// </summary>
        public bool GetIncallSocket(string linename, Guid userId, out Socket incallSocket)
        {
            bool result = false;
            Monitor.Enter(TapiLines);
            incallSocket = null;

            if (TapiLines.ContainsKey(linename))
            {
                // The loop does not stop at the first match; with several clients for the same
                // user, the last one's socket is returned.
                foreach (var client in TapiLines[linename].Clients)
                {
                    if (client.UserID == userId)
                    {
                        incallSocket = client.incallSocket;
                        result = true;
                    }
                }
            }

            Monitor.Exit(TapiLines);
            return result;
        }

        /// <summary>
        /// Looks up connector data for a line under the ConnectorLines lock. A null name is caught
        /// before ContainsKey, which would otherwise throw. source shows up only in the log of the
        /// success case.
        /// </summary>
        public bool GetConnectorLineInfo(string linename, string source, out ConnectorLineDaten connectorLineInfo)
        {
            Monitor.Enter(ConnectorLines);
            bool result;
            if (linename != null && ConnectorLines.ContainsKey(linename))
            {
                connectorLineInfo = ConnectorLines[linename];
                WriteLog(EventLogEntryType.Information, "GetConnectorLineInfo - " + source + Environment.NewLine
                    + "Für die Tapiline " + linename + " sind Connector-Daten vorhanden" + Environment.NewLine);
                result = true;
            }
            else
            {
                // The default value together with false tells the caller that there is no
                // connector configuration for this line.
                connectorLineInfo = default(ConnectorLineDaten);
                WriteLog(EventLogEntryType.Information, "GetConnectorLineInfo" + Environment.NewLine
                    + "Für die Tapiline " + linename + " sind keine Connector-Daten vorhanden" + Environment.NewLine);
                result = false;
            }
            Monitor.Exit(ConnectorLines);
            return result;
        }
        #endregion
    }
}
