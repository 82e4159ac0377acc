/*
 * Manages licences for the TAPI lines held in TapiLines, writes text dumps of lines and connector
 * lines, shows the internal phone number table in a modal grid, and lists, removes or deletes web
 * resources of the crmtapiinterface solution through organizationService. The free licence count
 * is the total in LizenzDaten.Tapilines minus the lines flagged licensed. SetNextLicense,
 * CheckTapiline and ClearLicense take the TapiLines lock while they read or change those flags.
 * StartFetchConfiguration and StartFetchEntities wrap the configuration fetch and the phone number
 * fetch with timing, logging, status text and follow-up actions.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CrmTapiManager
{
    public partial class TapiClientManager
    {
        /// <summary>
        /// Anzahl der freien Lizenzen
        /// </summary>
        /// <returns>Anzahl der freien Lizenzen</returns>
        public int GetAvailableLicenses()
        {
            // Starts from the total licence count and subtracts one for each line already flagged
            // licensed; e.g. 5 licences and 3 licensed lines leave 2.
            var licenses = LizenzDaten.Tapilines;
            int UsdLicenses = 0;
            foreach(var tapiline in TapiLines.Values)
            {
                if (tapiline.licensed)
                {
                    licenses--;
                }
            }
            // A negative remainder is clamped to 0, so callers never see a negative count; e.g. 3
            // licences and 4 licensed lines give -1, which is returned as 0.
            if(licenses > 0)
            {
                UsdLicenses = licenses;
            }
            return UsdLicenses;
        }

        private void SetNextLicense()
        {
            // The free count is taken before the lock is acquired, so it reflects TapiLines as
            // read at that moment.
            int freeLicenses = GetAvailableLicenses();
            lock (TapiLines)
            {
                StringBuilder stringBuilder = new StringBuilder("SetNextLicense" + Environment.NewLine);
                string nextUnlicensedTapiline = string.Empty;
                // Only the first unlicensed line in the dictionary's key order is considered, and
                // the loop stops there whether or not a licence is free, so at most one line is
                // licensed per call.
                foreach (var tapiline in TapiLines.Keys)
                {
                    if (!TapiLines[tapiline].licensed)
                    {
                        stringBuilder.AppendLine("Die Tapiline " + tapiline + " ist nicht lizensiert");
                        // With no free licence, nextUnlicensedTapiline stays empty, so nothing
                        // changes and the text built so far is never logged.
                        if (freeLicenses <= 0)
                        {
                            break;
                        }
                        // die Tapiline, die nicht lizensiert ist soll jetzt lizensiert werden
                        nextUnlicensedTapiline = tapiline;
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(nextUnlicensedTapiline))
                {
                    // The entry is read, its flag is set and the entry is assigned back under the
                    // same key, so the dictionary holds the changed entry whatever kind of type
                    // LineDaten is.
                    var tapilinedaten = TapiLines[nextUnlicensedTapiline];
                    tapilinedaten.licensed = true;
                    TapiLines[nextUnlicensedTapiline] = tapilinedaten;
                    stringBuilder.Append("Die Tapiline " + nextUnlicensedTapiline + " wurde neu lizensiert");
                    WriteLog(EventLogEntryType.Information, stringBuilder.ToString());
                }
            }
            // The full listing is logged after the lock has been released.
            ShowAllLines("SetNextLicense");
        }

        private void ShowAllLines(string quelle)
        {
            // An empty dictionary only produces a warning and no listing.
            if (TapiLines.Count == 0)
            {
                WriteLog(EventLogEntryType.Warning, "ShowAllLines von " + quelle + " - Anzahl der Tapilines: " + TapiLines.Count);
                return;
            }
            StringBuilder stringBuilder = new StringBuilder("ShowAllLines von " + quelle + " - Anzahl der unterschiedlichen Tapilines: " + TapiLines.Count + Environment.NewLine);
            // Writes one row per client of each line, so a line without clients counts in the
            // header but has no row; each row repeats its line's licensed flag.
            foreach (var item in TapiLines.Values)
            {
                foreach(var client in item.Clients)
                {
                    stringBuilder.Append("Tapiline: " + client.Tapiline + " - UserId: " + client.UserID + 
                        " - Name der Tapiline: " + client.Name  + " - lizensiert: " + item.licensed);
                    stringBuilder.AppendLine();
                }
            }
            if (stringBuilder.Length > 0)
            {
                WriteLog(EventLogEntryType.Information, stringBuilder.ToString(), 4);
            }
        }

        /// <summary>
        /// Counts the TapiLines entries whose licensed flag is set, which is the used part of the
        /// total that GetAvailableLicenses also works from.
        /// </summary>
        private int GetLicensedLineCount()
        {
            int licensedLineCount = 0;
            foreach(LineDaten q in TapiLines.Values)
            {
                if (q.licensed)
                {
                    licensedLineCount++;
                }
            }
            return licensedLineCount;
        }

        public string GetTapilineFromCallerNumber(string callerNumber)
        {
            string tapiline = string.Empty;
            try
            {
                // A linear search returns the key of the first ConnectorLines entry whose
                // CallerNumber equals the given number exactly; with no match the result stays the
                // empty string.
                foreach (string key in ConnectorLines.Keys)
                {
                    if (ConnectorLines[key].CallerNumber == callerNumber)
                    {
                        tapiline = key;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception during the scan is logged and the empty string is returned, because
                // the key is assigned only right before the loop is left.
                WriteLog(EventLogEntryType.Error, "GetTapilineFromCallerNumber" + Environment.NewLine
                    + ex.Message + Environment.NewLine
                    + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
            return tapiline;
        }
        public StringBuilder GetAllUserlines()
        {
            StringBuilder stringBuilder = new StringBuilder();
            // For each line, writes a header with its client count, then for each client its name,
            // popup and phone settings, socket state and fuzzy search algorithm; line-level values
            // such as licensed, outcallReconnected and direction are repeated for every client.
            foreach (var key in TapiLines.Keys)
            {
                stringBuilder.AppendLine(key + " - Anzahl der TAPI-Nutzer: " + TapiLines[key].Clients.Count);
                for (int i = 0; i < TapiLines[key].Clients.Count; i++)
                {
                    stringBuilder.AppendLine(" - Name: " + TapiLines[key].Clients[i].Name);
                    stringBuilder.AppendLine(" - Lizensiert: " + TapiLines[key].licensed);
                    stringBuilder.AppendLine(" - IncallClient: " + TapiLines[key].Clients[i].incallClient);
                    stringBuilder.AppendLine(" - IncallReconnected: " + TapiLines[key].Clients[i].incallReconnected);
                    stringBuilder.AppendLine(" - OncallReconnected: " + TapiLines[key].outcallReconnected);
                    stringBuilder.AppendLine(" - Richtung: " + TapiLines[key].direction);
                    stringBuilder.AppendLine(" - unscharf Suchen: " + TapiLines[key].Clients[i].popupdaten.fuzzysearch);
                    stringBuilder.AppendLine(" - popuptimeout: " + TapiLines[key].Clients[i].popupdaten.popuptimeout);
                    stringBuilder.AppendLine(" - Telefonanruf öffnen : " + TapiLines[key].Clients[i].popupdaten.openphonecall);
                    stringBuilder.AppendLine(" - maximale Trefferanzahl : " + TapiLines[key].Clients[i].popupdaten.incallmax);
                    stringBuilder.AppendLine(" - kein Popup: " + TapiLines[key].Clients[i].telefondaten.nopopup);
                    stringBuilder.AppendLine(" - kein Protokoll: " + TapiLines[key].Clients[i].telefondaten.noprotocol);
                    // RemoteEndPoint is read only while the socket reports it is connected, and a
                    // missing socket is written as null.
                    if (TapiLines[key].Clients[i].incallSocket != null)
                    {
                        stringBuilder.AppendLine(" - IncallSocket - Connected: " + TapiLines[key].Clients[i].incallSocket.Connected);
                        if (TapiLines[key].Clients[i].incallSocket.Connected)
                        {
                            stringBuilder.AppendLine(" - IncallSocket.RemoteEndpoint: " + TapiLines[key].Clients[i].incallSocket.RemoteEndPoint);
                        }
                    }
                    else
                    {
                        stringBuilder.AppendLine(" - IncallSocket: null");
                    }
                    stringBuilder.AppendLine(" - Suchalgorithmus für unscharfe Suche: " + Environment.NewLine + TapiLines[key].Clients[i].fuzzysearch.Algo + Environment.NewLine);                    
                }
                stringBuilder.AppendLine();
            }
            return stringBuilder;
        }

        public StringBuilder GetAllConnectorlines()
        {
            StringBuilder stringBuilder = new StringBuilder();
            // Only the keys of ConnectorLines are listed, one per line of text.
            foreach(var oneline in ConnectorLines.Keys)
            {
                stringBuilder.AppendLine(oneline);
            }
            return stringBuilder;
        }
        public void GetNumberTable()
        {
            WriteLog(EventLogEntryType.Information, "GetNumberTable - Start");
            // Progress goes to the "numbers" event trigger once at the start and again after every
            // 10000 phone numbers.
            WriteLogEventTrigger("Anzeige der Telefonnummern gestartet" + Environment.NewLine + "Anzahl der Einträge: " + _sortedListInternTelephonNumbers.Count, null, "numbers");
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add("Nummer");
            dataTable.Columns.Add("Typecode");
            dataTable.Columns.Add("Id");
            int entriesCount = 0;
            foreach(var item in _sortedListInternTelephonNumbers)
            {
                // A number mapped to one record gives one row with the plain number; a number
                // shared by several records gives one row per record with its index appended, e.g.
                // three records for X give "X (0)", "X (1)" and "X (2)".
                if (item.Value.Count == 1)
                {
                    DataRow dataRow = dataTable.NewRow();
                    dataRow["Nummer"] = item.Key;
                    dataRow["Typecode"] = item.Value[0].Typecode;
                    dataRow["Id"] = item.Value[0].Id;
                    dataTable.Rows.Add(dataRow);
                }
                else
                {
                    for(int i = 0; i < item.Value.Count; i++)
                    {
                        DataRow dataRow = dataTable.NewRow();
                        dataRow["Nummer"] = item.Key + " (" + i + ")";
                        dataRow["Typecode"] = item.Value[i].Typecode;
                        dataRow["Id"] = item.Value[i].Id;
                        dataTable.Rows.Add(dataRow);
                    }
                }
                // entriesCount counts distinct numbers, not rows, so a shared number adds several
                // rows but only one to the count.
                entriesCount++;
                if(entriesCount % 10000 == 0)
                {
                    WriteLogEventTrigger("Anzeige der Telefonnummern - " + entriesCount + " Einträge gelesen", null, "numbers");
                }
            }

            DataGridView dataGridView = new DataGridView() 
                { 
                    DataSource = dataTable, 
                    RowHeadersVisible = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    Dock = DockStyle.Fill 
                };
            
            Form form = new Form()
            {
                Height = 600,
                Width = 800,
                Text = "interne Telefonnummern-Tabelle",
                StartPosition = FormStartPosition.CenterScreen,
                Controls = { dataGridView }
            };
            // ShowDialog blocks the calling thread until the window is closed, so the end entry is
            // logged only after that.
            form.ShowDialog();
            WriteLog(EventLogEntryType.Information, "GetNumberTable - Ende");
        }
        public List<string> ShowTapiWebresourcen()
        {
            List<string> result = new List<string>();
            // The FetchXML reads the first page, up to 5000 rows, of web resources linked through
            // solutioncomponent to the solution whose unique name is crmtapiinterface.
            string fetch = @"<fetch mapping='logical' version='1.0' count='5000' page='1' paging-cookie='' aggregate='false' distinct='0'><entity name='webresource'><attribute name='name' /><attribute name='webresourceid' /><link-entity name='solutioncomponent' link-type='inner' from='objectid' to='webresourceid'><link-entity name='solution' link-type='inner' from='solutionid' to='solutionid'><filter type='and'><condition attribute='uniquename' operator='eq' value='crmtapiinterface' /></filter></link-entity></link-entity></entity></fetch>";
            foreach (Entity entity in organizationService.RetrieveMultiple(new FetchExpression(fetch)).Entities)
            {
                // Resources whose name has the prefix are listed with name and id only; every
                // other resource is marked "alt", and its dependency text is fetched from
                // ShowWebResourceDependies, which costs one or two extra service calls per
                // resource.
                if (entity.Attributes["name"].ToString().StartsWith("donau_/"))
                {
                    result.Add($"Name: {entity.Attributes["name"].ToString()} - Id: {entity.Attributes["webresourceid"].ToString()}");
                }
                else
                {
                    string webResDep = ShowWebResourceDependies(new Guid(entity.Attributes["webresourceid"].ToString()));
                    result.Add(Environment.NewLine + $"Name: {entity.Attributes["name"].ToString()} - Id: {entity.Attributes["webresourceid"].ToString()} ----- alt  - Abhängigkeiten: {webResDep}{Environment.NewLine}");
                }
            }
            return result;
        }
        /// <summary>
        /// List Webresource Dependencies
        /// </summary>
        private string ShowWebResourceDependies(Guid webresourceid)
        {
            // The same ComponentType value 61 and the web resource id are passed in all three
            // component requests in this file.
            RetrieveDependentComponentsRequest request = new RetrieveDependentComponentsRequest()
            {
                ComponentType = 61,
                ObjectId = webresourceid // webresource GUID
            };
            RetrieveDependentComponentsResponse response = (RetrieveDependentComponentsResponse)organizationService.Execute(request);
            // A resource with no dependent components returns "none" and skips the second request.
            if (!response.EntityCollection.Entities.Any())
            {
                return "none";
            }
            StringBuilder result = new StringBuilder("Anzahl der Abhängigkeiten: " + response.EntityCollection.Entities.Count + Environment.NewLine);
            // wofür werden die Webresourcen genutzt
            // Create the request

            RetrieveDependenciesForDeleteRequest dependenciesWebRes = new RetrieveDependenciesForDeleteRequest()
            {
                ComponentType = 61,
                ObjectId = webresourceid // webresource GUID
            };
            // The second request lists the components that would block deleting the resource, and
            // only their logical names are appended, one per line.
            RetrieveDependenciesForDeleteResponse dependenciesResp = (RetrieveDependenciesForDeleteResponse)organizationService.Execute(dependenciesWebRes);
            for (int i = 0; i < dependenciesResp.EntityCollection.Entities.Count; i++)
            {
                result.AppendLine("Abhängigkeiten: " + dependenciesResp.EntityCollection.Entities[i].LogicalName);
            }
            return result.ToString();
        }
        /// <summary>
        /// RemoveTapiWebresource
        /// </summary>
        public string RemoveTapiWebresource(Guid webresourceid)
        {
            try
            {
                // Takes the web resource out of the crmtapiinterface solution only; the web
                // resource record itself is not deleted by this request.
                RemoveSolutionComponentRequest removeSolutionComponentRequest = new RemoveSolutionComponentRequest()
                {
                    SolutionUniqueName = "crmtapiinterface",
                    ComponentType = 61,
                    ComponentId = webresourceid,
                };
                organizationService.Execute(removeSolutionComponentRequest);
                // The outcome is returned as text: a fixed word on success or the exception
                // message on failure, so callers tell them apart by comparing strings.
                return "entfernt";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// DeleteTapiWebresource
        /// </summary>
        public string DeleteTapiWebresource(Guid webresourceid)
        {
            try
            {
                // Deletes the web resource record itself; as with removal, a failure is returned
                // as the exception message and is not thrown.
                this.organizationService.Delete("webresource", webresourceid);
                return "gelöscht";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Returns true only when the line exists, is licensed, and has a client whose UserID
        /// matches userId or, when userId is Guid.Empty, whose TapiInterfaceDataSetId matches
        /// datasetId.
        /// </summary>
        public bool CheckTapiline(string tapiline, Guid userId, Guid datasetId)
        {
            WriteLog(EventLogEntryType.Information, "CheckTapiline - Tapiline: " + tapiline + " - UserId: " + userId + " - DatasetId: " + datasetId, 4);
            bool result = false;
            // Takes the same TapiLines lock that SetNextLicense and ClearLicense use, so a licence
            // flag cannot change while the clients are checked.
            Monitor.Enter(TapiLines);
            if(TapiLines.ContainsKey(tapiline))
            {
                foreach(var user in TapiLines[tapiline].Clients)
                {
                    // Which id is compared depends only on the userId argument, so every client is
                    // compared the same way; the loop runs on after a match, and result is only
                    // ever set to true.
                    if (userId != Guid.Empty)
                    {
                        if (user.UserID == userId && TapiLines[tapiline].licensed)
                        {
                            result = true;
                        }
                    }
                    else if (user.TapiInterfaceDataSetId == datasetId && TapiLines[tapiline].licensed)
                    {
                        result = true;
                    }
                }
            }
            Monitor.Exit(TapiLines);
            return result;
        }

        /// <summary>
        /// Clearing the flag of a known line frees one licence for GetAvailableLicenses, while an
        /// unknown line is ignored without a log entry.
        /// </summary>
        public void ClearLicense(string tapiline)
        {
            Monitor.Enter(TapiLines);
            if(TapiLines.ContainsKey(tapiline))
            {
                var tapilinedaten = TapiLines[tapiline];
                tapilinedaten.licensed = false;
                TapiLines[tapiline] = tapilinedaten;
                WriteLog(EventLogEntryType.Information, "ClearLicense von Tapiline " + tapiline);
            }
            Monitor.Exit(TapiLines);
        }
        /// <summary>
        /// StartFetchConfiguration
        /// </summary>
        public string StartFetchConfiguration()
        {
            // connectionerror is declared outside the try so the catch can set it and the code
            // after the try can read it.
            bool connectionerror = false;
            try
            {
                DateTime now = DateTime.Now;
                bool configchanged;
                // When the fetch fails, a connection error returns "newstart" at once; any other
                // failure runs FetchConfigurationAct and returns "error".
                if(!FetchConfiguration(true, out connectionerror, out configchanged))
                {
                    if (connectionerror)
                    {
                        WriteLog(EventLogEntryType.Warning, "StartFetchConfiguration - FetchConfiguration - fehlgeschlagen");
                        return "newstart";
                    }
                    else
                    {
                        FetchConfigurationAct();
                        return "error";
                    }                        
                }
                else
                {
                    // Elapsed time is the difference between DateTime.Now before and after the
                    // fetch, logged in seconds together with the changed flag.
                    var dateTime = DateTime.Now;
                    var ts = dateTime.Subtract(now);
                    WriteLog(EventLogEntryType.Information, "StartFetchConfiguration - FetchConfiguration - Dauer: " + ts.TotalSeconds + " Sekunden - Changed: " + configchanged);
                }
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "StartFetchConfiguration - FetchConfiguration - Error:" + Environment.NewLine +
                    ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
                connectionerror = true;
            }

            // Reached after a successful fetch or after a caught exception. A connection error,
            // an exception among them, triggers the entity availability action, but only while
            // the manager is not closing.
            if (connectionerror)
            {
                WriteLog(EventLogEntryType.Warning, "StartFetchConfiguration - FetchConfiguration - fehlgeschlagen");
                if (!Closing)
                {
                    TapiEntitiesAvailableAct();
                }
            }
            else
            {
                WriteLog(EventLogEntryType.Information, "StartFetchConfiguration - FetchConfiguration - OK");
                FetchConfigurationAct();
            }
            // The success path and the caught-exception path both end here with "success".
            return "success";
        }
        /// <summary>
        /// Holen der Telefonnummern
        /// </summary>
        /// <param name="parameter">LCID</param>
        private void StartFetchEntities(object parameter)
        {
            // The object parameter must hold a boxed int LCID; the cast runs before the try, so
            // any other value throws out of this method uncaught.
            int lcid = (int)parameter;
            LCID = lcid;
            try
            {
                // Raised while this fetch runs and lowered in the finally below.
                Interlocked.Increment(ref AnzahlUpdates);
                FetchStatus = "Initialisierung der Telefonnummernliste gestartet";
                DateTime now = DateTime.Now;
                bool fetchEntitiesError;
                // FetchEntities reports errors through the out flag, which is copied into
                // FetchEntitiesError so other code can read it.
                string result = FetchEntities(out fetchEntitiesError, false, "release", lcid);
                FetchEntitiesError = fetchEntitiesError;
                DateTime dateTime = DateTime.Now;
                TimeSpan ts = dateTime.Subtract(now);
                WriteLog(EventLogEntryType.Information, "StartFetchEntities - FetchEntities - Dauer: " + ts.TotalSeconds + " Sekunden" + Environment.NewLine
                    , 5, 4000);
                // LCID 1031 gives German status text with a dd.MM.yyyy date and a 24-hour time;
                // any other LCID gives English text with the full en-US date and time followed by
                // a 12-hour time with AM/PM.
                if (lcid == 1031)
                {
                    InitFetchStatus = "Letzte Aktualisierung der Telefonnummern: " + Environment.NewLine + DateTime.Now.ToString("dd.MM.yyyy") + " um " + DateTime.Now.ToString("HH:mm:ss") + Environment.NewLine + Environment.NewLine + result;
                }
                else
                {
                    var ci = CultureInfo.CreateSpecificCulture("en-US");
                    InitFetchStatus = "Last update of phone numbers: " + Environment.NewLine + DateTime.Now.ToString(ci) + " at " + DateTime.Now.ToString("hh:mm:ss tt") + Environment.NewLine + Environment.NewLine + result;
                }
                // FetchStatus first holds the start message and ends as the final status text; if
                // an exception is thrown, it keeps the start message.
                FetchStatus = InitFetchStatus;

                WriteLog(EventLogEntryType.Information, "StartFetchEntities - FetchEntities - FetchStatus:" + Environment.NewLine
                    + FetchStatus, 3, 4000);
            }
            catch (InvalidProgramException ex)
            {
                // An InvalidProgramException is caught on its own so that its stack trace and
                // target site are logged along with the message.
                WriteLog(EventLogEntryType.Error, "StartFetchEntities - FetchEntities - InvalidProgramException" + Environment.NewLine
                    + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine
                    + "TargetSite: " + ex.TargetSite.Name + Environment.NewLine);
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "StartFetchEntities - FetchEntities" + Environment.NewLine 
                    + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
            finally
            {
                // The decrement sits in finally, so AnzahlUpdates goes back to its earlier value
                // after every run, whether the fetch succeeds or fails.
                Interlocked.Decrement(ref AnzahlUpdates);
            }
        }
    }
}
