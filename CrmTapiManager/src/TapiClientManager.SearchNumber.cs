/*
 * Decides whether a caller number is excluded from logging, forwards a TAPI action's byte buffer
 * to a client socket, and resolves an incoming number to matching records. The exclusion check
 * compares the caller number against a comma-separated list of exact numbers and numeric ranges.
 * Forwarding sends the buffer and, on a socket failure, hands the socket to CloseSocket.
 * CloseSocket shuts the socket down, starts an asynchronous disconnect that DisconnectCallback
 * completes, and then closes it. The number search looks the number up exactly in the shared
 * _sortedListInternTelephonNumbers index and runs the user's fuzzy search only when no exact hit
 * was retrieved. Every hit is passed to ProcessRetrieve2 in a fixed typecode order, capped by the
 * line's incallmax setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;


namespace CrmTapiManager
{
    public partial class TapiClientManager
    {
        #region Methode zum Protokoll verweigern

        /// <summary>
        /// Returns true when callerNumber matches any entry of the comma-separated noRecord list.
        /// An entry is either an exact number or a "min-max" range. An empty or null list returns
        /// false without logging.
        /// </summary>
        public bool GetNoProtocol(string noRecord, string callerNumber, string tapiline)
        {
            // Starts as false and only ever switches to true. The loop does not stop at the first
            // match, so later entries are still compared and logged.
            var noProtocol = false;
            try
            {
                if (!string.IsNullOrEmpty(noRecord))
                {
                    // Each entry is trimmed before use, so "100, 200" and "100,200" give the same
                    // entries.
                    var numbsplit = noRecord.Split(',');
                    if (numbsplit.Length > 0)
                    {
                        foreach (var t in numbsplit)
                        {
                            var noNumber = t.Trim();
                            // An entry is treated as a range only if it contains a dash and the
                            // whole caller number parses as a long. If the caller number does not
                            // parse, a range entry such as "100-200" falls through to the exact
                            // string comparison below.
                            if (noNumber.IndexOf('-') != -1 && long.TryParse(callerNumber, out var intCallerNumber))
                            {
                                var rangeNoNumber = noNumber.Split('-');
                                // An entry with more than one dash, such as "1-2-3", splits into
                                // three parts and is skipped without a log line.
                                if (rangeNoNumber.Length == 2)
                                {
                                    var rangeMinStr = rangeNoNumber[0].Trim();
                                    var rangeMaxStr = rangeNoNumber[1].Trim();
                                    WriteLog(EventLogEntryType.Information, "GetNoProtocol" + Environment.NewLine +
                                                                            "rangeMin: " + rangeMinStr + Environment.NewLine +
                                                                            "rangeMax: " + rangeMaxStr);
                                    if (long.TryParse(rangeMinStr, out var intRangeMin) && long.TryParse(rangeMaxStr, out var intRangeMax))
                                    {
                                        WriteLog(EventLogEntryType.Information, "GetNoProtocol - Die Nummer " + intCallerNumber + " wird mit dem Bereich von '" + intRangeMin + "' bis '" + intRangeMax + "' verglichen.");
                                        // Both bounds are exclusive. For the entry "100-200",
                                        // caller 150 matches, but callers 100 and 200 do not.
                                        if (intRangeMin < intCallerNumber && intCallerNumber < intRangeMax)
                                        {
                                            WriteLog(EventLogEntryType.Information, "GetNoProtocol" + Environment.NewLine +
                                                                                    "Die Nummer: " + callerNumber + " soll nicht protokolliert werden" + Environment.NewLine +
                                                                                    "Tapiline: " + tapiline + Environment.NewLine);
                                            noProtocol = true;
                                        }
                                    }
                                    else
                                    {
                                        WriteLog(EventLogEntryType.Warning, "GetNoProtocol - '" + rangeMinStr + "' und/oder '" + rangeMaxStr + "' lässt sich nicht in eine ganze Zahl umwandeln");
                                    }
                                }

                            }
                            else
                            {
                                WriteLog(EventLogEntryType.Information, "GetNoProtocol - Die eingehende Nummer '" + callerNumber + "' wird mit '" + noNumber + "' verglichen.");
                                // A long entry is only logged here. It is still compared below
                                // like any other entry.
                                if (noNumber.Length > 12)
                                    WriteLog(EventLogEntryType.Information, "GetNoProtocol" + Environment.NewLine +
                                                                            "Die Nummer: " + noNumber + Environment.NewLine +
                                                                            "ist zu lang" + Environment.NewLine +
                                                                            "Trennzeichen: ;" + Environment.NewLine, 6);
                                // Ordinal string equality with no normalisation. "0123" and "123"
                                // do not match, and neither do numbers that differ only by a
                                // leading "+".
                                if (noNumber == callerNumber)
                                {
                                    var output = "GetNoProtocol" + Environment.NewLine +
                                                    "Die Nummer: " + noNumber + " soll nicht protokolliert werden" + Environment.NewLine +
                                                    "Tapiline: " + tapiline + Environment.NewLine;

                                    WriteLog(EventLogEntryType.Information, output);
                                    noProtocol = true;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Any exception is logged, and the method returns whatever noProtocol held at that
                // point. A match found before the failure is kept.
                WriteLog(EventLogEntryType.Error, "GetNoProtocol" + Environment.NewLine +
                                                    e.Message + Environment.NewLine +
                                                    "ExceptionType: " + e.GetType().Name + Environment.NewLine);
            }
            return noProtocol;
        }
        #endregion

        #region TapiAktion auf dem Socket weiterleiten

        /// <summary>
        /// Sends the action's serialised buffer over the given client socket. Socket failures are
        /// handled here and do not reach the caller. A null socket returns without logging, and a
        /// disconnected socket only logs the line name.
        /// </summary>
        private void RelayTapiAction(TapiAction tapiActionObject, Socket socket)
        {
            if (socket == null) return;
            if (!socket.Connected)
            {
                WriteLog(EventLogEntryType.Information, "RelayTapiAction" + Environment.NewLine +
                                                        "Der Benutzer mit der Tapiline " + tapiActionObject.CurrLinename + " ist nicht angemeldet");
                return;
            }
            try
            {
                // GetBuffer supplies the exact bytes that go on the wire. The same array is used
                // for the log, the send buffer size and the send.
                var buffer = tapiActionObject.GetBuffer();

                var enc = new UTF8Encoding();
                // For incoming calls only, the payload is logged as UTF-8 starting at byte offset
                // 2. A buffer shorter than two bytes makes GetString throw
                // ArgumentOutOfRangeException, which the general handler below logs before closing
                // the socket.
                if (tapiActionObject.Type==TapiActionType.incall)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine(enc.GetString(buffer, 2, buffer.Length - 2));
                    WriteLog(EventLogEntryType.Information, "RelayTapiAction - " + sb, 4);
                }

                // The send buffer is sized to this message before each send, so it follows the
                // length of the current buffer.
                socket.SendBufferSize = buffer.Length;
                WriteLog(EventLogEntryType.Information, "RelayTapiAction - Länge: " + buffer.Length, 6);

                // The log line that follows reports buffer.Length as the forwarded byte count.
                socket.Send(buffer);
                WriteLog(EventLogEntryType.Information, "RelayTapiAction - Type: " + tapiActionObject.Type + Environment.NewLine +
                                                        "Tapiline: " + tapiActionObject.CurrLinename + Environment.NewLine +
                                                        buffer.Length + " bytes weitergeleitet" + Environment.NewLine +
                                                        "RemoteEndpoint: " + socket.RemoteEndPoint, 4);
            }
            catch (ObjectDisposedException oEx)
            {
                // A disposed socket is only logged at Information. It is not passed to CloseSocket
                // again.
                WriteLog(EventLogEntryType.Information, "RelayTapiAction" + Environment.NewLine +
                                                        "ObjectDisposedException" + Environment.NewLine +
                                                        oEx.Message + Environment.NewLine +
                                                        "Tapiline: " + tapiActionObject.CurrLinename
                            , 6);
            }
            catch (SocketException se)
            {
                // Error code 10054 closes the socket silently. Every other socket error code is
                // logged with line, code and message type before the socket is closed.
                if (se.ErrorCode != 10054)
                {
                    var vLine = "Connector_Action:RelayTapiAction" + Environment.NewLine +
                                    "SocketException";
                    vLine += Environment.NewLine + "Tapiline: " + tapiActionObject.CurrLinename;
                    vLine += Environment.NewLine + "SocketException - ErrorCode: " + se.ErrorCode;
                    vLine += Environment.NewLine + "ErrorMessage: " + se.Message;
                    vLine += Environment.NewLine + "Messagetype: " + tapiActionObject.Type;
                    WriteLog(EventLogEntryType.Information, vLine, 6);
                    CloseSocket(ref socket);
                }
                else
                {
                    CloseSocket(ref socket);
                }

            }
            catch (Exception e)
            {
                // Any other failure, including the decode error above, is logged as Error, and the
                // socket is closed.
                var vLine = "Connector_Action:RelayTapiAction - Exception";
                vLine += Environment.NewLine + "Tapiline: " + tapiActionObject.CurrLinename;
                vLine += Environment.NewLine + "ErrorMessage: " + e.Message;
                vLine += Environment.NewLine + "Messagetype: " + tapiActionObject.Type;
                WriteLog(EventLogEntryType.Error, vLine + Environment.NewLine);
                CloseSocket(ref socket);

            }
        }
        
        /// <summary>
        /// Tears a socket down in three independent steps: Shutdown, BeginDisconnect and Close.
        /// Each step has its own try block, so a failure in one step does not skip the later ones.
        /// </summary>
        private void CloseSocket(ref Socket sock)
        {
            WriteLog(EventLogEntryType.Information, "CloseSocket aufgerufen" + Environment.NewLine +
                                                    "Connected: " + (sock != null && sock.Connected) + Environment.NewLine, 4);
            // Shutdown and BeginDisconnect run only while the socket reports Connected. Close
            // below runs for any non-null socket.
            if (sock != null)
                if (sock.Connected)
                {
                    try
                    {
                        // Both directions are shut down before the disconnect is started.
                        sock.Shutdown(SocketShutdown.Both);
                        WriteLog(EventLogEntryType.Information, "CloseSocket - Shutdown ausgeführt" + Environment.NewLine, 5);
                    }
                    catch (SocketException ex)
                    {
                        WriteLog(EventLogEntryType.Error, "User_Connection - CloseSocket" + Environment.NewLine +
                                                            "Shutdown - SocketException" + Environment.NewLine +
                                                            ex.Message + Environment.NewLine);
                    }
                    catch (ObjectDisposedException oEx)
                    {
                        WriteLog(EventLogEntryType.Information, "User_Connection - CloseSocket - ObjectDisposedException" + Environment.NewLine + oEx.Message, 6);
                    }

                    catch (Exception ex)
                    {
                        WriteLog(EventLogEntryType.Error, "User_Connection - CloseSocket" + Environment.NewLine +
                                                            "Shutdown" + ex.Message + Environment.NewLine +
                                                            "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                    }

                    try
                    {
                        // Passing false means the socket is not kept for reuse. The socket itself
                        // is the async state, so DisconnectCallback can call EndDisconnect on it.
                        sock.BeginDisconnect(false, DisconnectCallback, sock);
                        WriteLog(EventLogEntryType.Information, "CloseSocket - BeginDisconnect ausgeführt" + Environment.NewLine, 5);
                    }
                    catch (SocketException ex)
                    {
                        WriteLog(EventLogEntryType.Error, "User_Connection - CloseSocket" + Environment.NewLine +
                                                            "BeginDisconnect - SocketException" + Environment.NewLine +
                                                            ex.Message + Environment.NewLine);
                    }
                    catch (ObjectDisposedException oEx)
                    {
                        WriteLog(EventLogEntryType.Information, "User_Connection - CloseSocket - ObjectDisposedException" + Environment.NewLine + oEx.Message, 6);
                    }

                    catch (Exception ex)
                    {
                        WriteLog(EventLogEntryType.Error, "User_Connection - CloseSocket" + Environment.NewLine +
                                                            "BeginDisconnect" + Environment.NewLine +
                                                            ex.Message + Environment.NewLine +
                                                            "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                    }
                }

            // Close is called right after BeginDisconnect is started, without waiting for the
            // callback.
            if (sock != null)
                try
                {
                    sock.Close();
                    // Clears the caller's variable through ref, but only when Close did not throw.
                    // If it threw, the reference stays set.
                    sock = null;
                    WriteLog(EventLogEntryType.Information, "CloseSocket - Close ausgeführt" + Environment.NewLine, 5);
                }
                catch (SocketException ex)
                {
                    WriteLog(EventLogEntryType.Error, "User_Connection - CloseSocket" + Environment.NewLine +
                                                        "Close" + Environment.NewLine +
                                                        ex.Message + Environment.NewLine);
                }
                catch (ObjectDisposedException oEx)
                {
                    WriteLog(EventLogEntryType.Information, "User_Connection - CloseSocket - ObjectDisposedException" + Environment.NewLine + oEx.Message, 6);
                }

                catch (Exception ex)
                {
                    WriteLog(EventLogEntryType.Error, "User_Connection - CloseSocket" + Environment.NewLine +
                                                        "Close" + Environment.NewLine +
                                                        ex.Message + Environment.NewLine +
                                                        "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                }
        }

        /// <summary>
        /// Completion callback for the BeginDisconnect started in CloseSocket. Close usually runs
        /// before this callback, so EndDisconnect can meet a disposed socket. That case is logged
        /// at Information rather than as an error.
        /// </summary>
        private void DisconnectCallback(IAsyncResult ar)
        {
            try
            {
                // The socket arrives through AsyncState because CloseSocket passed it as the state
                // argument.
                var sock = (Socket)ar.AsyncState;
                sock.EndDisconnect(ar);
                WriteLog(EventLogEntryType.Information, "User_Connection - DisconnectCallback: EndDisconnect erfolgreich" + Environment.NewLine);
            }
            catch (ObjectDisposedException oEx)
            {
                WriteLog(EventLogEntryType.Information, "User_Connection - DisconnectCallback - ObjectDisposedException" + Environment.NewLine + oEx.Message, 6);
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "User_Connection - DisconnectCallback" + Environment.NewLine +
                                                    ex.Message + Environment.NewLine +
                                                    "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
        }


        #endregion

        
        #region Telefonnummer suchen

        /// <summary>
        /// Returns the records found for num, collected through ProcessRetrieve2, and sets
        /// datasetPhoneNumber. The maximum hit count and the fuzzy-search switch are read per user
        /// and line from the popup data. The exact search runs first. The fuzzy search runs only if
        /// fuzzy search is enabled and the exact search retrieved nothing.
        /// </summary>
        public ArrayList SearchNumber(string num, ClientKey userKey, FuzzySearch userFuzzySearch, out string datasetPhoneNumber)
        {
            // Set before any return, so the early exit below hands back an empty string and an
            // empty list.
            datasetPhoneNumber = string.Empty;

            var foundNumbers = new ArrayList();
            // The non-short-circuit "|" evaluates both tests; comparing null with "anonymous" is
            // harmless. A null, empty or "anonymous" number skips both searches.
            if (string.IsNullOrEmpty(num) | num == "anonymous")
            {
                WriteLog(EventLogEntryType.Information, "SearchNumber - Die Nummer " + num + " kann nicht gesucht werden oder wurde unterdrückt" + Environment.NewLine, 3, 1111);
                return foundNumbers;
            }

            // incallmax caps the number of retrieves per search, and fuzzysearch enables the
            // second, fuzzy pass.
            GetPopupDatenFromLine(userKey.UserID, userKey.Tapiline, out var popupdaten);
            var maxFounds = popupdaten.incallmax;
            var doFuzzySearch = popupdaten.fuzzysearch;
            var infoLine = "SearchNumber - " + num + " - Tapiline: " + userKey.Tapiline + " - MaxFounds: " + maxFounds + " - Name der Tapiline: " + userKey.Name;
            WriteLog(EventLogEntryType.Information, infoLine, 3, 1115);

            var foundMatch = false;
            var start = DateTime.Now;

            // The key must equal num character for character. Any variant spelling of the number
            // is left to the fuzzy search.
            if (_sortedListInternTelephonNumbers.ContainsKey(num))
            {
                var telephonNumbers = _sortedListInternTelephonNumbers[num];
                var endtime = DateTime.Now;
                var lapsTimeSpan = endtime.Subtract(start);
                var sb = new StringBuilder("SearchNumber - Bei der scharfen Suche in der internen Telefonnummernliste für die Nummer " +
                                           num + " wurden " +
                                           telephonNumbers.Count + " Einträge gefunden" + Environment.NewLine +
                                           "Es sind " +
                                           _sortedListInternTelephonNumbers.Count + " Einträge in der internen Liste." + Environment.NewLine);
                // A zero duration is left out of the log, since the lookup often takes less time
                // than the clock can resolve.
                if (lapsTimeSpan.TotalMilliseconds > 0)
                    sb.AppendLine("Dauer der Suche: " + lapsTimeSpan.TotalMilliseconds + " Millisekunden");

                // Hits are retrieved grouped by typecode: first 8, then 2, 4 and 1, and finally
                // the pass for 0, which takes every typecode other than those four. This ordering
                // decides which records survive the maxFounds cap.
                int[] typecodes = { 8, 2, 4, 1, 0 };
                var countOfTotalFounds = 0;
                // Example: maxFounds 2 and typecodes [1, 8, 8, 8]. In the 8 pass the first two 8s
                // are retrieved and the third raises the count to 3, which breaks. The 2 and 4
                // passes find nothing. In the 1 pass the item raises the count to 4, which breaks
                // again, so the typecode 1 record is never retrieved.
                foreach (var typecode in typecodes)
                {
                    sb.AppendLine("aktueller Typecode: " + typecode);
                    foreach (var telephonNumberItem in telephonNumbers)
                    {
                        if (typecode != 0 && telephonNumberItem.Typecode == typecode)
                        {
                            countOfTotalFounds++;
                            // break leaves only the inner loop. The outer loop continues, but
                            // because the counter is already above maxFounds, every later pass
                            // breaks at its first matching item.
                            if (countOfTotalFounds > maxFounds)
                                break;
                            var id = telephonNumberItem.Id;
                            var type = telephonNumberItem.Typecode;
                            // ProcessRetrieve2 returns the list to keep using, so its result
                            // replaces foundNumbers rather than being ignored.
                            foundNumbers = ProcessRetrieve2(num, id, type, userKey, foundNumbers, out var newCustomer);
                            endtime = DateTime.Now;
                            var lapsTimeOut = endtime.Subtract(start);
                            sb.AppendLine("Typecode: " + telephonNumberItem.Typecode + " - Id: " + telephonNumberItem.Id + " - Retrieve nach " + lapsTimeOut.TotalSeconds + " Sekunden abgeschossen");
                            // foundMatch is set only after an actual retrieve. An index hit with
                            // maxFounds 0, or with no items, leaves it false and lets the fuzzy
                            // search run.
                            foundMatch = true;
                        }
                        else if (typecode == 0 && telephonNumberItem.Typecode != 8 && telephonNumberItem.Typecode != 4
                            && telephonNumberItem.Typecode != 2 && telephonNumberItem.Typecode != 1)
                        {
                            countOfTotalFounds++;
                            if (countOfTotalFounds > maxFounds)
                                break;
                            var id = telephonNumberItem.Id;
                            var vType = telephonNumberItem.Typecode;
                            foundNumbers = ProcessRetrieve2(num, id, vType, userKey, foundNumbers, out var newCustomer);
                            endtime = DateTime.Now;
                            var lapsTimeOut = endtime.Subtract(start);
                            sb.AppendLine("Typecode: " + telephonNumberItem.Typecode + " - Id: " + telephonNumberItem.Id + " - Retrieve nach " + lapsTimeOut.TotalSeconds + " Sekunden abgeschossen");
                            foundMatch = true;
                        }
                    }

                    sb.AppendLine();
                }

                endtime = DateTime.Now;
                var lapsTime = endtime.Subtract(start);
                WriteLog(EventLogEntryType.Information, sb + Environment.NewLine +
                                                        "SearchNumber - Gesamtzeit fuer die scharfe Suche: " + lapsTime.TotalSeconds + " Sekunden", 3, 1120);
            }
            else
            {
                WriteLog(EventLogEntryType.Information, "SearchNumber - Die Nummer " + num + " wurde bei der scharfen Suche in der internen Telefonnummernliste nicht gefunden", 3, 1122);
            }

            var sbFuzzySearch=new StringBuilder();
            // The non-short-circuit "&" evaluates both flags. The fuzzy pass needs no exact
            // retrieve and fuzzy search enabled for this line.
            if (!foundMatch & doFuzzySearch)
            {
                var vLine = "SearchNumber - Die Nummer " + num + " wurden im CRM nicht gefunden - Tapiline: " + userKey.Tapiline + " - unscharf suchen";
                WriteLog(EventLogEntryType.Information, vLine, 3, 1123);

                var start2 = DateTime.Now;
                WriteLog(EventLogEntryType.Information, "SearchNumber - Zeitmessung unscharfe Rufnummernsuche - Anfang: " + start2.ToString("o") + Environment.NewLine, 4);

                try
                {
                    // An empty default keeps the count log and the evaluation loops valid when the
                    // search throws or the index is null.
                    var fuzzyList = new List<TelephonNumberItems>();
                    var start3 = DateTime.Now;
                    try
                    {
                        if (_sortedListInternTelephonNumbers != null)
                        {
                            // The shared fuzzy-search counter is changed with Interlocked, so
                            // concurrent callers do not lose updates.
                            Interlocked.Increment(ref AnzahlFuzzySearch);
                            WriteLog(EventLogEntryType.Information, "SearchNumber - unscharfe Suche nach Nummer " + num + " starten");
                            // maxFounds is handed to the fuzzy search as well. The loops below
                            // still enforce the cap themselves.
                            fuzzyList = userFuzzySearch.StartFuzzySearch(_sortedListInternTelephonNumbers, num, maxFounds);
                            WriteLog(EventLogEntryType.Information, "SearchNumber - unscharfe Suche nach Nummer " + num + " beendet");
                            Interlocked.Decrement(ref AnzahlFuzzySearch);
                        }
                        else
                        {
                            WriteLog(EventLogEntryType.Warning, "SearchNumber - Die interne Tabelle für Telefonnummern ist nicht vorhanden");
                        }
                    }
                    catch (NullReferenceException nrEx)
                    {
                        WriteLog(EventLogEntryType.Error, "SearchNumber - StartFuzzySearch - NullReferenceException" + Environment.NewLine +
                                                            nrEx.Message + Environment.NewLine +
                                                            "StackTrace: " + nrEx.StackTrace + Environment.NewLine);
                    }
                    catch (Exception e)
                    {
                        WriteLog(EventLogEntryType.Error, "SearchNumber - StartFuzzySearch" + Environment.NewLine +
                                                            e.Message + Environment.NewLine +
                                                            "ExceptionType: " + e.GetType().Name + Environment.NewLine);
                    }
                    // This time covers only the StartFuzzySearch call. The total time, measured
                    // from start2, is logged at the end.
                    var end2 = DateTime.Now;
                    var lapsTimeGetRetrieveList = end2.Subtract(start3);

                    sbFuzzySearch.AppendLine("Benötigte Zeit zum unscharfen Suchen in der internen Telefonnummernliste: " + lapsTimeGetRetrieveList.TotalSeconds + " Sekunden" +
                                        " - Tapiline: " + userKey.Tapiline + " - Nummer: " + num + " - Funde: " + fuzzyList.Count);
                    
                    try
                    {
                        // Same typecode ordering and cap as the exact search. The counter starts
                        // again at 0 because no exact retrieve happened when this branch runs.
                        int[] typecodes = { 8, 2, 4, 1, 0 };
                        var countOfTotalFounds = 0;
                        foreach (var typecode in typecodes)
                        {
                            sbFuzzySearch.AppendLine("aktueller Typecode: " + typecode);
                            foreach (var telephonNumberItem in fuzzyList)
                            {
                                if (typecode != 0 && telephonNumberItem.Typecode == typecode)
                                {
                                    countOfTotalFounds++;
                                    if (countOfTotalFounds > maxFounds)
                                        break;
                                    var id = telephonNumberItem.Id;
                                    var type = telephonNumberItem.Typecode;
                                    // Each retrieve is timed on its own here, unlike the exact
                                    // search, which logs the time elapsed since the search began.
                                    var start4 = DateTime.Now;
                                    foundNumbers = ProcessRetrieve2(num, id, type, userKey, foundNumbers, out var newCustomer);
                                    end2 = DateTime.Now;
                                    var lapsTimeOut = end2.Subtract(start4);
                                    sbFuzzySearch.AppendLine("Treffer bei unscharfer Suche - Typecode: " + telephonNumberItem.Typecode + " - " + countOfTotalFounds + ". Fund - Dauer des Retrieves: " + lapsTimeOut.TotalSeconds + " Sekunden");
                                }
                                else if (typecode == 0 && telephonNumberItem.Typecode != 8 && telephonNumberItem.Typecode != 4
                                    && telephonNumberItem.Typecode != 2 && telephonNumberItem.Typecode != 1)
                                {
                                    countOfTotalFounds++;
                                    if (countOfTotalFounds > maxFounds)
                                        break;
                                    var id = telephonNumberItem.Id;
                                    var vType = telephonNumberItem.Typecode;
                                    var start4 = DateTime.Now;
                                    foundNumbers = ProcessRetrieve2(num, id, vType, userKey, foundNumbers, out var newCustomer);
                                    end2 = DateTime.Now;
                                    var lapsTimeOut = end2.Subtract(start4);
                                    sbFuzzySearch.AppendLine("Treffer bei unscharfer Suche - Typecode: " + telephonNumberItem.Typecode + " - " + countOfTotalFounds + ". Fund - Dauer des Retrieves: " + lapsTimeOut.TotalSeconds + " Sekunden");
                                }
                            }

                            sbFuzzySearch.AppendLine();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while evaluating hits keeps the records already added to
                        // foundNumbers and continues with the logging below.
                        WriteLog(EventLogEntryType.Error, "SearchNumber - FuzzySearch - Treffer auswerten" + Environment.NewLine +
                                                            ex.Message + Environment.NewLine +
                                                            "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                    }

                }
                catch (NullReferenceException nrEx)
                {
                    WriteLog(EventLogEntryType.Error, "SearchNumber - FuzzySearch - NullReferenceException" + Environment.NewLine +
                                                        nrEx.Message + Environment.NewLine +
                                                        "StackTrace: " + nrEx.StackTrace + Environment.NewLine);
                }
                catch (Exception e)
                {
                    WriteLog(EventLogEntryType.Error, "SearchNumber - FuzzySearch" + Environment.NewLine +
                                                        e.Message + Environment.NewLine +
                                                        "ExceptionType: " + e.GetType().Name + Environment.NewLine);
                }

                // The end time is taken after both inner blocks, so the total includes the search,
                // the retrieves and any exception handling.
                var end3 = DateTime.Now;
                WriteLog(EventLogEntryType.Information, "SearchNumber - Zeitmessung unscharfe Rufnummernsuche - Ende: " + end3.ToString("o") + Environment.NewLine, 4);

                var lapsTimeFuzzySearch = end3 - start2;
                sbFuzzySearch.AppendLine("Benötigte Gesamtzeit für die unscharfe Suche: " + lapsTimeFuzzySearch.TotalSeconds + " Sekunden");
                WriteLog(EventLogEntryType.Information, "SearchNumber - Benötigte Gesamtzeit für die unscharfe Suche: " +
                                                        lapsTimeFuzzySearch.TotalSeconds + " Sekunden" + Environment.NewLine +
                                                        sbFuzzySearch, 3, 1124);
            }

            // sbFuzzySearch is empty when the fuzzy pass was skipped, so this line then shows only
            // the line and number.
            WriteLog(EventLogEntryType.Information, "SearchNumber - Telefonnummernliste durchsuchen - Tapiline: " + userKey.Tapiline + " - Number: " + num + Environment.NewLine + sbFuzzySearch, 5);
            if (foundNumbers.Count>0)
            {
                var sb = new StringBuilder("SearchNumber - gefundene Einträge" + Environment.NewLine + Environment.NewLine);
                // Every element of foundNumbers must be a FoundDaten, because the foreach casts
                // each item and any other type throws InvalidCastException here.
                foreach (FoundDaten item in foundNumbers)
                {
                    sb.AppendLine("Id: " + item.ID);
                    sb.AppendLine("Name: " + item.Name);
                    sb.AppendLine("Typecode: " + item.Typecode);
                    sb.AppendLine();
                }

                WriteLog(EventLogEntryType.Information, sb.ToString(), 3, 1125);
            }

            // Set on every non-early return, whether or not anything was found. For example, num
            // "12345" gives "+12345".
            datasetPhoneNumber = "+" + num;
            return foundNumbers;
        }
        #endregion


    }

}
