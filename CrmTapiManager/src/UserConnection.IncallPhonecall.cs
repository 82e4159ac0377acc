/*
 * Handles the closing side and a few checks for one user connection. A socket is torn down in
 * three separately guarded stages (shutdown, disconnect, close), and then the connection thread is
 * ended. A callback completes an asynchronous disconnect. An outcall client's version is compared
 * with the manager's version. An incoming phone call is answered by rewriting the received action
 * into an acknowledgement and relaying it over the given socket, and a helper strips a dialing
 * prefix from a called number. Caught failures are reported through WriteLog instead of being
 * thrown to the caller.
 */
namespace CrmTapiManager
{
    using Torvarix.SysTools;
    using System;
    using System.Diagnostics;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    internal partial class UserConnection
    {
        #region Methoden : PrivateMethoden

        /// <summary>
        /// Methode schließt die Sockets bzw. die Verbindung zum Server
        /// </summary>
        /// <param name="sock"></param>
        /// <param name="socketArt"></param>
        private void CloseSocket(ref Socket sock, string socketArt)
        {
            // Shutdown and Disconnect are tried only on a connected socket. Close further down
            // runs for any non-null socket, so an unconnected socket is still released.
            if (sock != null &&
                sock.Connected)
            {
                // Each stage has its own try block, so a failure in Shutdown does not stop
                // Disconnect or Close from running.
                try
                {
                    sock.Shutdown(SocketShutdown.Both);

                    WriteLog(EventLogEntryType.Information, "CloseSocket - Shutdown ausgeführt" +
                        Environment.NewLine + "ThreadId: " + this._currThread.ManagedThreadId +
                        " - SocketArt: " + socketArt, 4, 7601);
                }
                catch (SocketException ex)
                {
                    // Any other error code is logged as a warning. The three listed codes produce
                    // no log entry at all.
                    if (ex.ErrorCode != 10054 && //-- Remoteseite hat die Verbindung geschlossen         
                        ex.ErrorCode != 995 &&   //-- ’blockierte’ Operation was durch Close Methode abgebrochen wurde 
                        ex.ErrorCode != 10053)   //-- Wegen Timeout- oder Protokollfehler abgebrochen  
                    {
                        WriteLog(EventLogEntryType.Warning, "User_Connection - CloseSocket" + Environment.NewLine +
                            "Shutdown - SocketException" + Environment.NewLine + ex.Message +
                            Environment.NewLine + "ErrorCode: " + ex.ErrorCode, 1, 7699);
                    }
                }
                catch (ObjectDisposedException ex)
                {
                    WriteLog(EventLogEntryType.Information, "User_Connection - CloseSocket - ObjectDisposedException - " +
                        ex.Message, 6, 7699);
                }
                catch (Exception ex)
                {
                    WriteLog(EventLogEntryType.Error, "User_Connection - CloseSocket" +
                        Environment.NewLine + "Shutdown" + ex.Message +
                        Environment.NewLine + "ExceptionType: " + ex.GetType().Name, 0, 7699);
                }

                try
                {
                    // Passing false means the socket is not prepared for reuse, so after this call
                    // it can only be closed.
                    sock.Disconnect(false);

                    WriteLog(EventLogEntryType.Information, "CloseSocket - Disconnect ausgeführt" +
                        Environment.NewLine + "ThreadId: " + this._currThread.ManagedThreadId +
                        " - SocketArt: " + socketArt, 4, 7602);
                }
                catch (SocketException ex)
                {
                    if (ex.ErrorCode != 10054 && //-- Remoteseite hat die Verbindung geschlossen         
                        ex.ErrorCode != 995 &&   //-- ’blockierte’ Operation was durch Close Methode abgebrochen wurde 
                        ex.ErrorCode != 10053)   //-- Wegen Timeout- oder Protokollfehler abgebrochen  
                    {
                        WriteLog(EventLogEntryType.Warning, "User_Connection - CloseSocket" +
                            Environment.NewLine + "BeginDisconnect - SocketException" +
                            Environment.NewLine + ex.Message, 1, 7699);
                    }
                }
                catch (ObjectDisposedException ex)
                {
                    WriteLog(EventLogEntryType.Information, "User_Connection - CloseSocket - ObjectDisposedException - " +
                        ex.Message, 6, 7699);
                }
                catch (Exception ex)
                {
                    WriteLog(EventLogEntryType.Error, "User_Connection - CloseSocket" +
                        Environment.NewLine + "BeginDisconnect" +
                        Environment.NewLine + ex.Message + Environment.NewLine +
                        "ExceptionType: " + ex.GetType().Name, 0, 7699);
                }
            }

            // This is reached whether or not the socket was connected and whether or not the
            // earlier stages threw.
            if (sock != null)
            {
                try
                {
                    sock.Close();
                    // The socket is passed by ref, so nulling it here also clears the caller's
                    // variable. If Close throws, this line is skipped and the caller keeps a
                    // non-null reference.
                    sock = null;

                    WriteLog(EventLogEntryType.Information, "CloseSocket - Close ausgeführt" +
                        Environment.NewLine + "ThreadId: " + this._currThread.ManagedThreadId +
                        " - SocketArt: " + socketArt, 4, 7603);
                }
                catch (SocketException ex)
                {
                    if (ex.ErrorCode != 10054 && //-- Remoteseite hat die Verbindung geschlossen         
                        ex.ErrorCode != 995 &&   //-- ’blockierte’ Operation was durch Close Methode abgebrochen wurde 
                        ex.ErrorCode != 10053)   //-- Wegen Timeout- oder Protokollfehler abgebrochen  
                    {
                        WriteLog(EventLogEntryType.Warning, "User_Connection - CloseSocket" +
                            Environment.NewLine + "Close" + Environment.NewLine + ex.Message, 1, 7699);
                    }
                }
                catch (ObjectDisposedException ex)
                {
                    WriteLog(EventLogEntryType.Information, "User_Connection - CloseSocket - ObjectDisposedException - " +
                        ex.Message, 6, 7699);
                }
                catch (Exception ex)
                {
                    WriteLog(EventLogEntryType.Error, "User_Connection - CloseSocket" +
                        Environment.NewLine + "Close" + Environment.NewLine + ex.Message +
                        Environment.NewLine + "ExceptionType: " + ex.GetType().Name, 0, 7699);
                }
            }

            // This entry is logged and ExitThread is called in every case, including a null socket
            // on entry or a failure in any stage.
            WriteLog(EventLogEntryType.Information, socketArt + " - Socket geschlossen", 5, 7604);

            ExitThread();
        }

        /// <summary>
        /// CallBackmethode für den disconnect
        /// </summary>
        /// <param name="ar"></param>
        private void DisconnectCallback(IAsyncResult ar)
        {
            try
            {
                // AsyncState must be the Socket that was handed to BeginDisconnect. Any other
                // object makes the cast throw, and the general catch below logs that as an error.
                Socket sokt = (Socket)ar.AsyncState;

                sokt.EndDisconnect(ar);
                // Success is written straight to _tapiLog rather than going through WriteLog.
                this._tapiLog.Log(EventLogEntryType.Information, "User_Connection - DisconnectCallback: EndDisconnect erfolgreich", 7602);
            }
            catch (ObjectDisposedException ex)
            {
                WriteLog(EventLogEntryType.Information, "User_Connection - DisconnectCallback - ObjectDisposedException - " +
                    ex.Message, 6, 7999);
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "User_Connection - DisconnectCallback" +
                    Environment.NewLine + ex.Message +
                    Environment.NewLine + "ExceptionType: " + ex.GetType().Name, 0, 7999);
            }
        }

        /// <summary>
        /// überprüft, ob die Outcallversion zur Managerversion passt
        /// </summary>
        /// <param name="outcallVersion"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        private bool CheckOutcallConnection(Version outcallVersion, out string errorMsg)
        {
            // errorMsg is filled only on a real version mismatch. When an exception is caught, it
            // stays empty even though the method still returns false.
            errorMsg = string.Empty;
            bool versionsMatch;

            try
            {
                Version managerVersion = this._userServer.Daten.ManagerVersionObj;
                string infoMsg = "Outcall_Action - CheckOutcallConnection" +
                    Environment.NewLine + "OutcallVersion: " + outcallVersion +
                    Environment.NewLine + "ManagerVersion: " + managerVersion;

                // Only Major and Minor are compared, so differences in build and revision are
                // accepted. Outcall 3.2.9 against manager 3.2.1 matches, while 3.1.0 against 3.2.0
                // does not.
                if (managerVersion.Major == outcallVersion.Major &&
                    managerVersion.Minor == outcallVersion.Minor)
                {
                    versionsMatch = true;
                    WriteLog(EventLogEntryType.Information, infoMsg + Environment.NewLine);
                }
                else
                {
                    WriteLog(EventLogEntryType.Error, "Die Versionen von Outcall-Client und TapiManager stimmen nicht überein." +
                        Environment.NewLine + "TapiOutcall-Version: " + outcallVersion +
                        Environment.NewLine + "TapiManager-Version: " + managerVersion + Environment.NewLine);

                    errorMsg = "Die Versionen von Outcall-Client und TapiManager stimmen nicht überein";
                    versionsMatch = false;
                }
            }
            catch (Exception ex)
            {
                // A null outcallVersion or ManagerVersionObj lands here through a
                // NullReferenceException on the Major access, and the method returns false.
                string err = "Outcall_Action - CheckOutcallConnection" + Environment.NewLine +
                    ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine;

                WriteLog(EventLogEntryType.Error, err);
                versionsMatch = false;
            }

            return versionsMatch;
        }

        /// <summary>
        /// Verarbeitet einen eingehenden Telefonanruf
        /// </summary>
        /// <param name="tapiActionObject"></param>
        /// <param name="userKey"></param>
        /// <param name="socket"></param>
        private void ProcessIncallPhonecall(TapiAction tapiActionObject, ClientKey userKey,
            Socket socket)
        {
            WriteLog(EventLogEntryType.Information, "ProcessIncallPhonecall" +
                        Environment.NewLine + "Name der Tapiline: " + userKey.Name +
                        Environment.NewLine + "CallIdentity: " + tapiActionObject.CallIdentity);
            
            // Linename is updated before the line lookup, so it changes even when the line is
            // unknown or nothing is sent.
            this.Linename = tapiActionObject.CurrLinename;

            if (this._userServer.Daten.GetLine(tapiActionObject.CurrLinename, out var line))
            {
                // An unlicensed line or a missing socket ends the method with no acknowledgement
                // and no further log entry.
                if (line.licensed && socket != null)
                {
                    //-- dem UserClient mitteilen, dass ein eingehender Telefonanruf angekommen ist
                    tapiActionObject.Type = TapiActionType.incallphonecallack;
                    // The received action object is reused and changed in place as the reply. Its
                    // type has just been switched to the acknowledgement, and here it takes the
                    // line's direction.
                    tapiActionObject.Direction = line.direction;

                    if (line.Calls != null &&
                        line.Calls.Values != null)
                    {
                        // All keys and then all call values go into one log entry, giving a
                        // snapshot of the line's calls at this moment.
                        StringBuilder sb = new StringBuilder("ProcessIncallPhonecall - Anzahl der Calls: " + line.Calls.Count + Environment.NewLine);

                        foreach (string key in line.Calls.Keys)
                        {
                            sb.AppendLine("TapiCall.Key: " + key);
                        }

                        sb.AppendLine();

                        foreach (TapiCall call in line.Calls.Values)
                        {
                            // LineStatus is overwritten only by a call whose tapiCallKey equals
                            // the action's CallIdentity. With no match, the incoming value is sent
                            // unchanged; if several calls match, the last one in enumeration order
                            // wins.
                            if (tapiActionObject.CallIdentity == call.tapiCallKey)
                            {
                                tapiActionObject.LineStatus = call.linestatus;
                                sb.AppendLine("aktuellen Linestatus auf '" + tapiActionObject.LineStatus + "' gesetzt");
                            }

                            sb.AppendLine("Value: tapiCallKey: " + call.tapiCallKey);
                            sb.AppendLine("Value: Linestatus: " + call.linestatus);
                            sb.AppendLine("Value: ProtokollId: " + call.ProtokollId.ToString());
                            sb.AppendLine();
                        }

                        WriteLog(EventLogEntryType.Information, sb.ToString());
                    }

                    try
                    {
                        // Exceptions from relaying are caught and logged here, so a failed send
                        // does not reach the caller.
                        RelayTapiAction(tapiActionObject, socket);

                        WriteLog(EventLogEntryType.Information, "ProcessIncallPhonecall - incallphonecallack an IncallPhoneCallSocket geschickt" +
                            Environment.NewLine + "Type: " + tapiActionObject.Type +
                            Environment.NewLine + "Richtung: " + line.direction +
                            Environment.NewLine + "Linestatus: " + tapiActionObject.LineStatus +
                            Environment.NewLine + "Name der Tapiline: " + userKey.Name);
                    }
                    catch (Exception ex)
                    {
                        string err = "ProcessIncallPhonecall" + Environment.NewLine +
                            Environment.NewLine + "Send Info an IncallSocket" +
                            Environment.NewLine + ex.Message +
                            Environment.NewLine + "ExceptionType: " + ex.GetType().Name;

                        WriteLog(EventLogEntryType.Error, err);
                    }
                }
            }
        }

        /// <summary>
        /// evtl. den Wählprefix aus der angerufenen Nummer entfernen
        /// </summary>
        /// <param name="calledNumber">angerufene Telefonnummert</param>
        /// <param name="prefixAmt">Regel für den Wählprefix</param>
        /// <returns>Telefonnummer vom Wählprefix befreit</returns>
        private string GetOutcallProtNumber(string calledNumber, string prefixAmt)
        {
            // A null or empty prefix rule returns the number unchanged.
            if (!string.IsNullOrEmpty(prefixAmt))
            {
                if (calledNumber.StartsWith(prefixAmt))
                {
                    // Only one leading occurrence is removed. With prefix "0", "0301234" becomes
                    // "301234" and "00049" becomes "0049", while "301234" is returned as is.
                    return calledNumber.Substring(prefixAmt.Length);
                }
            }

            // With a non-empty prefix, calledNumber must not be null, because StartsWith is called
            // on it first.
            return calledNumber;
        }

        #endregion

        #region Structures

        /// <summary>
        /// As a value type, assigning or passing it copies all three fields, so changing a copy
        /// leaves the stored original untouched.
        /// </summary>
        public struct BackgroundThreadInfo
        {
            public string Fkt;
            public int Aufrufe;
            public DateTime LastCall;
        }

        /// <summary>
        /// Copying this struct copies the Socket and array references, not the bytes, so every copy
        /// shares the same buffer.
        /// </summary>
        public struct ProcessTapiActionInfo
        {
            public Socket handler;
            public byte[] receivebytes;
        }

        /// <summary>
        /// Pairs a socket with a length; as a struct, it is copied on assignment rather than
        /// shared.
        /// </summary>
        public struct ReceiveInfo
        {
            public Socket handler;
            public int length;
        }

        #endregion
    }
}
