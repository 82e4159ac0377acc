/*
 * Reads connector settings from the local-machine registry and keeps them as public fields for the
 * TapiSdk that owns the instance. ReadRegistryConfig gets the server name, port and keep-alive
 * interval through GetRegistryValue, which opens the key once, caches it and returns the value as
 * text plus an optional parsed int. ReadUCCXRegistry opens the key on its own, falling back to the
 * Wow6432Node path, reads the UCCX credentials, decrypts the password with Decrypt and then splits
 * NumberUCCX into four lists of single numbers and ranges. Every method logs through the SysLog
 * the constructor creates, so the constructor must run before any read. ReadUCCXRegistry also
 * raises WriteRegistryError when the key cannot be opened, and sends number parse results to the
 * owner's WriteLineInfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.IO;
using Torvarix.SysTools;

namespace Torvarix
{
    /// <summary>
    /// Fields keep their defaults (null, 0, or 20 for the keep-alive) until a read sets them. A
    /// read that fails partway can leave fields set by its earlier steps, so callers should check
    /// the bool or logs before using them.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Both constants are handed to the SysLog constructor together with the logging object
        /// passed to Config.
        /// </summary>
        public const string eventProtokoll = "CRM Tapi Interface";
        public const string eventSource = "CRM Tapi Connector";

        /// <summary>
        /// Set by ReadRegistryConfig from CRMTapiManagerServer before the port is checked. It
        /// therefore stays set even when that call later returns false because of a bad port.
        /// </summary>
        public string TapiManagerServerName;
        /// <summary>
        /// Assigned only after the value passes the 4502 to 4534 check. Otherwise it keeps its
        /// previous value, which is 0 on a new instance.
        /// </summary>
        public int TapiManagerPort;
        public string LogArt;
        public string LogFile;

        /// <summary>
        /// Starts at 20 and is replaced only by ReadRegistryConfig when the registry holds a
        /// positive number.
        /// </summary>
        public int KeepAliveIntervall = 20;

        // UCCX
        public string USER_NAME_UCCX;
        /// <summary>
        /// Holds the result of Decrypt, not the stored Base64 text. It is assigned even when
        /// decryption fails, so it can be an empty string.
        /// </summary>
        public string PASSWORD_UCCX;
        /// <summary>
        /// Assigned only when UrlUCCX is non-empty, so a later read that finds no value leaves an
        /// earlier URL in place.
        /// </summary>
        public string URL_UCCX;
        /// <summary>
        /// Like URL_UCCX, assigned only when ResponsePathUCCX is non-empty.
        /// </summary>
        public string RESPONSE_PFAD_UCCX;
        /// <summary>
        /// Internal single numbers from NumberUCCX, each parsed as an int.
        /// </summary>
        public List<int> Numbers_UCCX;
        /// <summary>
        /// International single numbers kept as the raw entry text, including the leading plus.
        /// </summary>
        public List<string> Numbers_International_UCCX;
        /// <summary>
        /// Internal from-to ranges parsed as ulong, so their ends may be larger than the int limit
        /// of Numbers_UCCX.
        /// </summary>
        public List<NumberRange> Number_Range_UCCX;
        /// <summary>
        /// International ranges, stored with the plus removed from both ends.
        /// </summary>
        public List<NumberRange> Number_International_Range_UCCX;

        /// <summary>
        /// Built from one from-to entry of NumberUCCX. An instance is only stored after startNumber
        /// has been checked to be lower than endNumber.
        /// </summary>
        public struct NumberRange
        {
            public ulong startNumber;
            public ulong endNumber;
        }

        /// <summary>
        /// Handlers receive this Config as source and the message text wrapped in
        /// WriteErrorMsgEventArgs.
        /// </summary>
        public delegate void WriteRegistryErrorEventHandler(object source, WriteErrorMsgEventArgs e);
        /// <summary>
        /// Raised through WriteRegErr. In the code shown, ReadUCCXRegistry raises it when the key
        /// cannot be opened under either registry path.
        /// </summary>
        public event WriteRegistryErrorEventHandler WriteRegistryError;

        /// <summary>
        /// The owner given to the constructor. ReadUCCXRegistry sends both the accepted and the
        /// rejected number list text to its WriteLineInfo.
        /// </summary>
        public TapiSdk TapiSdkObject;


        /// <summary>
        /// Created first in the constructor; every method here logs through it, including the error
        /// paths.
        /// </summary>
        public SysLog TapiLog;

        /// <summary>
        /// Cache used only by GetRegistryValue, and it opens only the path without Wow6432Node.
        /// ReadUCCXRegistry opens a separate key each time it runs and ignores this field.
        /// </summary>
        private RegistryKey RegKey;

        /// <summary>
        /// eventLogLogging is passed to SysLog unchanged. TapiLog is created before the cast, so it
        /// is already set if the cast throws.
        /// </summary>
        public Config(object eventLogLogging, object parent)
        {
            TapiLog = new SysLog(eventLogLogging, eventProtokoll, eventSource);

            // The parent object must be a TapiSdk; any other type throws InvalidCastException
            // here, before the instance is usable.
            TapiSdkObject = (TapiSdk)parent;
        }

        /// <summary>
        /// Forwards a configuration error to subscribers; an exception thrown by a handler is
        /// logged instead of reaching the caller.
        /// </summary>
        public void WriteRegErr(string msg)
        {
            try
            {
                // The null check skips the call when nobody subscribed. With several handlers, a
                // throw in one stops the later ones and is logged once below.
                if (WriteRegistryError != null)
                {
                    WriteRegistryError(this, new WriteErrorMsgEventArgs(msg));
                }
            }
            catch (Exception exc)
            {
                // Unlike most entries in this class, this one is logged without an event id
                // argument.
                TapiLog.Log(EventLogEntryType.Error, "TapiSdk - WriteRegErr" + Environment.NewLine + exc.Message + Environment.NewLine
                    + "ExceptionType: " + exc.GetType().Name + Environment.NewLine);
            }
        }

        /// <summary>
        /// Registry-Daten lesen
        /// </summary>
        public bool ReadRegistryConfig()
        {

            #region // Tapi-Manager-Server

            // Servername lesen
            int port;
            // The out port is unused for a string read; an empty result covers a missing key, a
            // missing value and a read error alike.
            string value = GetRegistryValue("CRMTapiManagerServer", "string", out port);

            // Nothing is assigned on this path, so TapiManagerServerName keeps any value from an
            // earlier call.
            if (string.IsNullOrEmpty(value))
            {
                TapiLog.Log(EventLogEntryType.Error, "ReadRegistryConfig - Der CrmTapiManagerServerName ist leer", 10200);

                return false;
            }
            // Set before the port check, so a false return caused by the port still leaves the new
            // server name stored.
            TapiManagerServerName = value;

            // Port-Nummer lesen
            int portNumber;
            // A missing, empty or non-numeric value yields 0, which fails the range check below,
            // so the port is never left unchecked.
            GetRegistryValue("CRMTapiManagerPort", "int", out portNumber); // liefert 0 wenn der Wert nicht zum dgn Datentyp passt

            // Accepted range is 4502 to 4534 inclusive; for example 4501 and 4535 both stop the
            // read and return false.
            if ((portNumber< 4502) || (portNumber >4534))
            {
                // The port is read as an int, so a value stored as the text "4510" is accepted
                // just like a numeric value of 4510.
                TapiLog.Log(EventLogEntryType.Error, "Der TapiManagerPort aus der Registry muss zwischen 4502 und 4534 liegen. - Port: " + portNumber, 10200);

                return false;
            }
            // Reached only for 4502 to 4534. For example, 4520 is stored, while 0 from a missing
            // value stops the read above.
            TapiManagerPort = portNumber;


            // KeepAliveInterval lesen
            int keepAliveTime;
            // Zero, negative or unreadable values keep the default of 20, so only a positive
            // number overrides it.
            GetRegistryValue("ConnectionKeepAliveIntervall", "int", out keepAliveTime);
            if (keepAliveTime > 0)

            {
                // A value of 60 replaces the default, while -5, 0 or a non-numeric string leave it
                // at 20.
                KeepAliveIntervall = keepAliveTime;
            }


                #endregion

                // Returning true means server and port were both set; the keep-alive interval is
                // optional.
                return true;
        }

        /// <summary>
        /// Wert aus der Registry lesen
        /// </summary>
        public string GetRegistryValue(string value, string type, out int intValue)
        {
            // Empty text and an intValue of 0 are the result of every failure path. Callers
            // therefore cannot tell a missing key from a missing value or a read error.
            string retVal = string.Empty;
            // intValue is set before any return, so the out parameter is assigned on early exits
            // too. It stays 0 when type is not "int" or the text does not parse.
            intValue = 0;

            // The opened key is cached on first success, so later calls reuse it; after a failure
            // the next call tries to open it again.
            if (RegKey == null)
            {
                RegistryKey regkey;
                try
                {
                    // OpenSubKey with only a name opens the key read-only, which is enough because
                    // this class never writes to the registry.
                    regkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Torvarix\CRMTapiConnector");
                }
                catch (Exception e)
                {
                    string errorMsg2 = "Die Registry konnte nicht gelesen werden" + Environment.NewLine
                        + @"Schlüssel: SOFTWARE\Torvarix\CRMTapiConnector" + Environment.NewLine + e.Message;
                    TapiLog.Log(EventLogEntryType.Error, errorMsg2, 10200);

                    return retVal; 
                }
           

                // OpenSubKey returns null when the key path does not exist, which is a separate
                // case from the exceptions caught above.
                if (regkey == null)
                {
                    TapiLog.Log(EventLogEntryType.Error, @"Der Registry-Pfad SOFTWARE\Torvarix\CRMTapiConnector ist nicht vorhanden", 10200);
                    return retVal;
                }

                // Cached only after a non-null open, so later calls skip the open and read from
                // this key directly.
                RegKey = regkey;
            }

            try
            {
                // GetValue is called twice, so the value is read once for the null check and again
                // for the text.
                if (RegKey.GetValue(value) != null)
                {
                    // ToString turns any registry type into text, so a DWORD of 4510 becomes
                    // "4510" and parses back to 4510 below.
                    retVal = RegKey.GetValue(value).ToString();
                    if (!string.IsNullOrEmpty(retVal))
                    {
                        // The comparison is case-sensitive, so "Int" or "string" skip parsing and
                        // only the text is returned.
                        if (type == "int")
                        {
                            int intVal;
                            // A value such as "45x" fails TryParse. intValue then stays 0, while
                            // retVal still returns "45x".
                            if (int.TryParse(retVal, out intVal))
                            {
                                intValue = intVal;
                            }
                        }
                        // The full value is written to the log. A caller reading a secret through
                        // this method would therefore log it.
                        TapiLog.Log(EventLogEntryType.Information, "GetRegistryValue - " + value + ": " + retVal + " aus Registry gelesen", 10220, 5);
                    }
                    else
                    {
                        // A value that exists but is empty falls through to return the empty
                        // retVal, the same result as a missing value.
                        TapiLog.Log(EventLogEntryType.Information, "GetRegistryValue - Der Wert für " + value + " ist leer", 10200);
                    }
                }
                else
                {
                    TapiLog.Log(EventLogEntryType.Information,
                        "GetRegistryValue - Der Wert für " + value + " ist in der Registry nicht enthalten", 10200);
                }
            }
            catch (System.Security.SecurityException exc)
            {
                // Permission details are added only when both properties are available; otherwise
                // just the message is logged.
                if (exc.PermissionState != null && exc.PermissionType != null)
                {
                    TapiLog.Log(EventLogEntryType.Error,
                        "GetRegistryValue - " + value + " lesen - SecurityException" + Environment.NewLine
                        + exc.Message + Environment.NewLine + "PermissionState: " + exc.PermissionState
                        + Environment.NewLine + "PermissionType: " + exc.PermissionType.Name, 10200);
                }
                else
                {
                    TapiLog.Log(EventLogEntryType.Error,
                        "GetRegistryValue - " + value + " lesen - SecurityException" + Environment.NewLine + exc.Message, 10200);
                }
            }
            catch (Exception exc)
            {
                TapiLog.Log(EventLogEntryType.Error, "GetRegistryValue - " + value + " lesen" + Environment.NewLine +
                        exc.Message + Environment.NewLine + "ExceptionType: " + exc.GetType().Name, 10200);
            }

            // After a caught exception, retVal holds whatever text was read before the throw, or
            // the empty string.
            return retVal;
        }

        /// <summary>
        /// UCCX-Registry-Daten lesen
        /// </summary>
        public void ReadUCCXRegistry()
        {
            // The locals start empty so that the IsNullOrEmpty checks below treat a skipped read
            // the same as an empty value.
            string numberUccxString = string.Empty;
            string urlUccx = string.Empty;
            string responsePathUccx = string.Empty;
            string UserNameUCCX, PasswordUCCX;

            RegistryKey regkey;
            try
            {
                // The plain path is tried first; the Wow6432Node path is tried only when this
                // returns null.
                regkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Torvarix\CRMTapiConnector");
                TapiLog.Log(EventLogEntryType.Information, "ReadUCCXRegistry - Registry-Objekt initialisiert" + Environment.NewLine + @"SOFTWARE\Torvarix\CRMTapiConnector", 10210);
            }
            catch (Exception exc)
            {
                string em1 = "Die Registry konnte nicht gelesen werden" + Environment.NewLine
                    + @"Schlüssel: SOFTWARE\Torvarix\CRMTapiConnector" + Environment.NewLine + exc.Message;
                TapiLog.Log(EventLogEntryType.Error, em1 + Environment.NewLine);
                // The same text goes to the log and to WriteRegistryError subscribers, and the
                // method stops without changing any field.
                WriteRegErr(em1);

                return;
            }

            // A null key means the path does not exist, not that the open failed, so the second
            // path is tried instead of stopping.
            if (regkey == null)
            {
                try
                {
                    // Wow6432Node is the branch where 32-bit applications keep their entries on
                    // 64-bit Windows.
                    regkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Torvarix\CRMTapiConnector");
                    TapiLog.Log(EventLogEntryType.Information, "ReadUCCXRegistry - Registry-Objekt initialisiert" + Environment.NewLine + @"SOFTWARE\Wow6432Node\Torvarix\CRMTapiConnector", 10210);
                }
                catch (Exception exc)
                {
                    string em1 = "Die Registry konnte nicht gelesen werden" + Environment.NewLine
                     + @"Schlüssel: SOFTWARE\Wow6432Node\Torvarix\CRMTapiConnector" + Environment.NewLine + exc.Message;
                    TapiLog.Log(EventLogEntryType.Error, em1 + Environment.NewLine, 10200);
                    WriteRegErr(em1);
                    return;
                }
            }
         


            // Reached when neither path exists; subscribers get one message that names both paths.
            if (regkey == null)
            {
                string em1 = "Beim Lesen der Registry ist ein Fehler aufgetreten" + Environment.NewLine
                     + @"Schlüssel: SOFTWARE\Torvarix\CRMTapiConnector" + Environment.NewLine 
                     + @"Schlüssel: SOFTWARE\Wow6432Node\Torvarix\CRMTapiConnector";
                    TapiLog.Log(EventLogEntryType.Error, em1 + Environment.NewLine, 10200);
                WriteRegErr(em1);

                return;
            }

            try
            {

                // isGood and isGood2 together decide whether the number, URL and response path
                // values are read at all.
                bool isGood = false;
                // Registrydaten für eine sichere Verbindung zu UCCX lesen
                if (regkey.GetValue("UserNameUCCX") != null)
                {
                    var retVal = regkey.GetValue("UserNameUCCX");
                    // Only an exactly empty string counts as empty, so a value of a single space
                    // is accepted as a user name.
                    if (retVal.ToString() != String.Empty)
                    {
                        UserNameUCCX = retVal.ToString();
                        USER_NAME_UCCX = UserNameUCCX;
                        TapiLog.Log(EventLogEntryType.Information, "Der Registry-Eintrag „UserNameUCCX“ wurde gelesen", 23130);
                        isGood = true;
                    }
                    else
                    {
                        TapiLog.Log(EventLogEntryType.Information, "Die UCCX- Erweiterung des TapiConnectors ist nicht verfügbar" + Environment.NewLine
                                          + "Der Registry-Eintrag „UserNameUCCX“ ist leer.", 23160, 0);
                    }
                }

                bool isGood2 = false;
                // As with the user name, an absent PasswordUCCX writes no log entry and leaves
                // isGood2 false.
                if (regkey.GetValue("PasswordUCCX") != null)
                {
                    var retVal = regkey.GetValue("PasswordUCCX");
                    if (retVal.ToString() != String.Empty)
                    {
                        PasswordUCCX = retVal.ToString();
                        // The stored value is Base64 ciphertext. Any decrypt failure comes back as
                        // an empty string, which the check below treats as not read.
                        PASSWORD_UCCX = Decrypt<AesManaged>(PasswordUCCX, "passwort", "salt");
                        if (!String.IsNullOrEmpty(PASSWORD_UCCX))
                        {
                            TapiLog.Log(EventLogEntryType.Information, "Der Registry-Eintrag „PasswordUCCX“ wurde gelesen", 23130);
                            isGood2 = true;
                        }
                        else
                        {
                            TapiLog.Log(EventLogEntryType.Information, "Der Registry-Eintrag „PasswordUCCX“ wurde nicht gelesen", 23130);
                            isGood2 = false;
                        }
                    }
                    else
                    {
                        TapiLog.Log(EventLogEntryType.Information, "Die UCCX- Erweiterung des TapiConnectors ist nicht verfügbar" + Environment.NewLine
                                         + "Der Registry-Eintrag „PasswordUCCX“ ist leer.", 23160, 0);
                    }
                }
                // Numbers, URL and response path are read only when both user name and decrypted
                // password are present.
                if (isGood & isGood2)
                {
                    // NumberUCCX is optional here; when it is missing, the lists are still cleared
                    // and the URL and path are still read.
                    if (regkey.GetValue("NumberUCCX") != null)
                    {
                        numberUccxString = regkey.GetValue("NumberUCCX").ToString();
                    }

                    if (string.IsNullOrEmpty(numberUccxString))
                    {
                        TapiLog.Log(EventLogEntryType.Information, "Die UCCX- Erweiterung des TapiConnectors ist nicht verfügbar" + Environment.NewLine 
                            + "Der Registry-Eintrag „NumberUCCX“ ist nicht vorhanden oder leer.", 23140, 0);
                    }

                    // The lists must be created before this point; they are cleared so a repeated
                    // read never keeps numbers from an earlier one.
                    Numbers_UCCX.Clear();
                    Numbers_International_UCCX.Clear();
                    Number_Range_UCCX.Clear();
                    Number_International_Range_UCCX.Clear();

                    // With an empty NumberUCCX the four lists simply stay empty after the Clear
                    // calls above.
                    if (!String.IsNullOrEmpty(numberUccxString))
                    {
                        TapiLog.Log(EventLogEntryType.Information, "Der Registry-Eintrag „NumberUCCX“ '" + numberUccxString 
                            + "' wurde gelesen", 23110);


                        // Entries are comma separated; no whitespace is trimmed, so "100, 200"
                        // fails on " 200".
                        var maskedNumbers = numberUccxString.Split(new char[] { ',' });

                        // isWrong and wrongStr record only the first bad entry, because every
                        // failure path leaves the loop with break.
                        bool isWrong = false;
                        string wrongStr = string.Empty;
                        // sb collects each non-empty entry as it is read. It is printed only on
                        // success, when it lists every entry, one per line.
                        System.Text.StringBuilder sb = new System.Text.StringBuilder();

                        // The pattern is anchored only at the start, so it requires a leading
                        // digit 1 to 9 but accepts any trailing text, e.g. "12a"; int or ulong
                        // parsing then rejects such text where it is applied.
                        var regNr = new System.Text.RegularExpressions.Regex("^[1-9]{1}\\d*");

                        // Entries are processed in order. An entry after the first bad one is
                        // never looked at.
                        for (int i = 0; i < maskedNumbers.Length; i++)
                        {
                            var maskedNumber = maskedNumbers[i];

                            // An empty entry, as from "100,,200" or a trailing comma, rejects the
                            // whole value and leaves all lists empty.
                            if (string.IsNullOrEmpty(maskedNumber))
                            {
                                var msg1 = "Der Registry-Eintrag „NumberUCCX“ '" + numberUccxString + "' kann nicht als Nummer(n) interpretiert werden.";
                                TapiLog.Log(EventLogEntryType.Error, msg1, 23170);
                                TapiSdkObject.WriteLineInfo(msg1);
                                Numbers_UCCX.Clear();
                                Numbers_International_UCCX.Clear();
                                Number_Range_UCCX.Clear();
                                Number_International_Range_UCCX.Clear();
                                // Unlike the isWrong path below, this return leaves the whole
                                // method, so UrlUCCX and ResponsePathUCCX are not read in this
                                // case.
                                return;
                            }

                            sb.AppendLine(maskedNumber);

                            #region // interne Nummer von - bis lesen

                            // An entry with no hyphen is a single number. A negative entry such as
                            // "-5" takes the range path, where its empty first part fails the
                            // pattern.
                            if (!maskedNumber.Contains("-"))
                            {
                                // International single numbers are stored as text with their plus
                                // sign; only the part after the plus is checked.
                                if (maskedNumber.StartsWith("+"))
                                {
                                    // internationale Nummer
                                    if (regNr.IsMatch(maskedNumber.TrimStart(new char[] { '+' })))
                                    {
                                        Numbers_International_UCCX.Add(maskedNumber);
                                    } else
                                    {
                                        isWrong = true;
                                        wrongStr = "Diese Nummer kann nicht als internationale Nummer interpretiert werden: " + maskedNumber;
                                        break;
                                    }
                                    // Skips the internal single-number checks below once an
                                    // international entry has been stored.
                                    continue;
                                }
                                
                                // The first digit must be 1 to 9, so "0" and "0123" are rejected,
                                // while "100" passes and is parsed below.
                                if (regNr.IsMatch(maskedNumber))
                                {
                                    int nr;
                                    // Internal single numbers must fit an int; for example
                                    // "3000000000" matches the pattern but fails here and rejects
                                    // the value.
                                    if (int.TryParse(maskedNumber, out nr))
                                    {
                                        // Duplicates are not filtered, so "100,100" stores 100
                                        // twice.
                                        Numbers_UCCX.Add(nr);
                                    } else
                                    {
                                        isWrong = true;
                                        wrongStr = "Diese Nummer kann nicht interpretiert werden: " + maskedNumber;
                                        break;
                                    }
                                } else
                                {
                                    isWrong = true;
                                    wrongStr = "Diese Nummer kann nicht interpretiert werden: " + maskedNumber;
                                    break;
                                }

                                continue;
                            }

                            // Nummer-Bereich von-bis
                            var maskedNumberParts = maskedNumber.Split(new char[] { '-' });
                            // A range needs exactly one hyphen; "1-2-3" has three parts and is
                            // rejected.
                            if (maskedNumberParts.Length == 2)
                            {
                                string fromNumber = maskedNumberParts[0];
                                // Both parts come straight from the split with no trimming, so
                                // "100 -200" fails the pattern on "100 ".
                                string toNumber = maskedNumberParts[1];

                                ulong fromNr;
                                ulong toNr;

                                // A range is international only when both ends start with a plus;
                                // a plus on only one end falls through to the internal check,
                                // which then fails.
                                if (fromNumber.StartsWith("+") && toNumber.StartsWith("+"))
                                {
                                    // internationale Nummer
                                    if (regNr.IsMatch(fromNumber.TrimStart(new char[] { '+' })) && regNr.IsMatch(toNumber.TrimStart(new char[] { '+' })))
                                    {
                                        // ulong holds up to 20 digits. A part that overflows, or
                                        // one with trailing text such as "4930x", fails TryParse
                                        // and rejects the entry.
                                        if (ulong.TryParse(fromNumber.TrimStart(new char[] { '+' }), out fromNr) && ulong.TryParse(toNumber.TrimStart(new char[] { '+' }), out toNr))
                                        {
                                            // The start must be strictly below the end, so
                                            // "100-100" and "200-100" are rejected.
                                            if (fromNr < toNr)
                                            {
                                                // Range ends are stored as ulong without the plus
                                                // sign, so "+4930100-+4930199" becomes 4930100 to
                                                // 4930199.
                                                NumberRange nr = new NumberRange
                                                {
                                                    startNumber = fromNr,
                                                    endNumber = toNr
                                                };

                                                // Overlapping or duplicate ranges are stored as
                                                // given; no check compares them with earlier ranges.
                                                Number_International_Range_UCCX.Add(nr);
                                            } else
                                            {
                                                isWrong = true;
                                                wrongStr = "Dieser Bereich kann nicht als internationaler Bereich interpretiert werden: " + maskedNumber;
                                                break;
                                            }
                                        } else
                                        {
                                            isWrong = true;
                                            wrongStr = "Dieser Bereich kann nicht als internationaler Bereich interpretiert werden: " + maskedNumber;
                                            break;
                                        }
                                        
                                    } else
                                    {
                                        isWrong = true;
                                        wrongStr = "Dieser Bereich kann nicht als internationaler Bereich interpretiert werden: " + maskedNumber;
                                        break;
                                    }
                                   
                                    // Skips the internal range checks once an international range
                                    // has been stored.
                                    continue;
                                }

                                // A part with a leading plus fails this pattern, so a range like
                                // "+100-200" ends up rejected here.
                                if (regNr.IsMatch(fromNumber) && regNr.IsMatch(toNumber))
                                {
                                    // Internal ranges use ulong, not int. For example,
                                    // "3000000000-3000000099" is accepted here even though
                                    // "3000000000" alone is rejected as a single number.
                                    if (ulong.TryParse(fromNumber.TrimStart(new char[] { '+' }), out fromNr) && ulong.TryParse(toNumber.TrimStart(new char[] { '+' }), out toNr))
                                    {
                                        if (fromNr < toNr)
                                        {
                                            NumberRange nr = new NumberRange
                                            {
                                                startNumber = fromNr,
                                                endNumber = toNr
                                            };

                                            // Same order rule as the international range:
                                            // "100-199" is stored, while "199-100" is rejected.
                                            Number_Range_UCCX.Add(nr);
                                        } else
                                        {
                                            isWrong = true;
                                            wrongStr = "Dieser Bereich kann nicht interpretiert werden: " + maskedNumber;
                                            break;
                                        }
                                    } else
                                    {
                                        isWrong = true;
                                        wrongStr = "Dieser Bereich kann nicht interpretiert werden: " + maskedNumber;
                                        break;
                                    }
                                } else
                                {
                                    isWrong = true;
                                    wrongStr = "Dieser Bereich kann nicht interpretiert werden: " + maskedNumber;
                                    break;
                                }

                                    
                            } else
                            {
                                // Reached when the entry has two or more hyphens. For example,
                                // "1-2-3" splits into three parts.
                                isWrong = true;
                                wrongStr = "Dieser Bereich kann nicht interpretiert werden: " + maskedNumber;
                                break;
                            }

                            #endregion
                        }

                        // One bad entry discards every entry already parsed, so the lists are
                        // either fully valid or empty.
                        if (isWrong)
                        {

                            var msg1 = "Der Registry-Eintrag „NumberUCCX“ '" + numberUccxString 
                                + "' kann nicht als Nummer(n) interpretiert werden." + Environment.NewLine + wrongStr;
                            // The message holds the full registry value and the reason for the
                            // first bad entry, and it goes to both the log and the owner.
                            TapiLog.Log(EventLogEntryType.Error, msg1, 23170);
                            TapiSdkObject.WriteLineInfo(msg1);
                            Numbers_UCCX.Clear();
                            Numbers_International_UCCX.Clear();
                            Number_Range_UCCX.Clear();
                            Number_International_Range_UCCX.Clear();
                        }
                        else
                        {
                            // sb appends each entry on its own line, so the owner sees every
                            // accepted entry listed under the raw value.
                            var msg2 = "Der Registry-Eintrag „NumberUCCX“ " + numberUccxString + " aus der Registry wurde als Nummer interpretiert." + Environment.NewLine + sb;
                            TapiSdkObject.WriteLineInfo(msg2);
                            TapiLog.Log(EventLogEntryType.Information, msg2, 23180);
                        }
                    }

                    // URL and response path are read even when the number list was empty or
                    // rejected.
                    if (regkey.GetValue("UrlUCCX") != null)
                    {
                        urlUccx = regkey.GetValue("UrlUCCX").ToString();
                    }
                    
                    // When the URL is empty, URL_UCCX is not changed, so any earlier value stays
                    // in place.
                    if (!string.IsNullOrEmpty(urlUccx))
                    {
                        URL_UCCX = urlUccx;
                        TapiLog.Log(EventLogEntryType.Information, "Der Registry-Eintrag „UrlUCCX“ " + urlUccx + " wurde gelesen", 23120);
                    } else
                    {
                        TapiLog.Log(EventLogEntryType.Information, "Die UCCX- Erweiterung des TapiConnectors ist nicht verfügbar" + Environment.NewLine
                        + "Der Registry-Eintrag „UrlUCCX“ ist nicht vorhanden oder leer.", 23150, 0);
                    }

                    if (regkey.GetValue("ResponsePathUCCX") != null)
                    {
                        responsePathUccx = regkey.GetValue("ResponsePathUCCX").ToString();
                    }
                   
                    // Same rule as the URL: an empty value only writes a log entry and leaves
                    // RESPONSE_PFAD_UCCX as it was.
                    if (!string.IsNullOrEmpty(responsePathUccx))
                    {
                        RESPONSE_PFAD_UCCX = responsePathUccx;
                        TapiLog.Log(EventLogEntryType.Information, "Der Registry-Eintrag „ResponsePathUCCX“ " + responsePathUccx + " wurde gelesen", 23130);
                    } else
                    {
                        TapiLog.Log(EventLogEntryType.Information, "Die UCCX- Erweiterung des TapiConnectors ist nicht verfügbar" + Environment.NewLine
                                         + "Der Registry-Eintrag „ResponsePathUCCX“ ist nicht vorhanden oder leer.", 23160, 0);
                    }
                }

            }
            catch (Exception exc)
            {
                // Any exception ends the method here. Fields and lists set before the throw keep
                // their new values, and nothing is raised to subscribers.
                TapiLog.Log(EventLogEntryType.Error, "ReadUCCXRegistry - Exception"  
                    + Environment.NewLine + exc.Message + Environment.NewLine + "ExceptionType: " + exc.GetType().Name);
            }

        }


        /// <summary>
        /// Key and IV both come from the same PBKDF2 stream of password and salt, key first; for
        /// AES with a 256-bit key that is 32 bytes of key, then 16 bytes of IV. Reordering the two
        /// reads changes both.
        /// </summary>
        public string Decrypt<T>(string text, string password, string salt) where T : SymmetricAlgorithm, new()
        {
            try
            {
                // The salt is encoded as UTF-16, and the default iteration count of the
                // derive-bytes class is used; both must match the side that encrypted the value.
                System.Security.Cryptography.Rfc2898DeriveBytes rfc2898DeriveBytes = new System.Security.Cryptography.Rfc2898DeriveBytes(password, System.Text.Encoding.Unicode.GetBytes(salt));
                // The new() constraint allows creating T directly. Its default KeySize and
                // BlockSize then fix how many derived bytes are taken.
                SymmetricAlgorithm symmetricAlgorithm = (SymmetricAlgorithm)System.Activator.CreateInstance<T>();
                // The shift by 3 turns bits into bytes, so a 128-bit block size asks for 16 bytes.
                byte[] rgbKey = rfc2898DeriveBytes.GetBytes(symmetricAlgorithm.KeySize >> 3);
                byte[] rgbIV = rfc2898DeriveBytes.GetBytes(symmetricAlgorithm.BlockSize >> 3);
                // The decryptor uses the algorithm's default mode and padding, CBC with PKCS7 for
                // SymmetricAlgorithm, which the encrypting side must also use.
                System.Security.Cryptography.ICryptoTransform transform = symmetricAlgorithm.CreateDecryptor(rgbKey, rgbIV);
                // The stored text must be Base64; invalid Base64, a wrong key or bad padding is
                // logged and returns an empty string.
                using (MemoryStream memoryStream = new MemoryStream(System.Convert.FromBase64String(text)))
                {
                    // In Read mode the CryptoStream decrypts as the reader pulls bytes. Padding is
                    // checked at the end of the data, so a wrong key usually throws there.
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, System.Security.Cryptography.CryptoStreamMode.Read))
                    {
                        // The plain text is decoded as UTF-16, matching the encoding used for the
                        // salt.
                        using (System.IO.StreamReader streamReader = new System.IO.StreamReader(cryptoStream, System.Text.Encoding.Unicode))
                        {
                            // Returning inside the using blocks disposes the reader, then the
                            // crypto stream, then the memory stream.
                            return streamReader.ReadToEnd();
                        }
                    }
                }
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                if (ex.InnerException != null)
                {
                    TapiLog.Log(EventLogEntryType.Error, "Decrypt - TargetInvocationException" + System.Environment.NewLine
                        + ex.Message + System.Environment.NewLine + "StackTrace: " + ex.StackTrace
                        + System.Environment.NewLine + "InnerException:" + ex.InnerException.Message);
                } else
                {
                    TapiLog.Log(EventLogEntryType.Error, "Decrypt - TargetInvocationException" + System.Environment.NewLine
                        + ex.Message + System.Environment.NewLine + "StackTrace: " + ex.StackTrace);
                }
                // An empty string is the only failure signal. ReadUCCXRegistry treats it as a
                // password that could not be read.
                return string.Empty;
            }
            catch (Exception exc)
            {
                TapiLog.Log(EventLogEntryType.Error, "Decrypt - Exception" + System.Environment.NewLine
                        + exc.Message + System.Environment.NewLine + "ExceptionType: " + exc.GetType().Name);

                // Covers bad Base64, padding errors and any other failure, all reported to the
                // caller as an empty string.
                return string.Empty;
            }
        }
    }
}
