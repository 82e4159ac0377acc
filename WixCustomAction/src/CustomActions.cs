/*
 * Windows Installer custom actions that pass values between installer session properties and the
 * machine. CustomActionCrmPw turns entered passwords and a connection string into AES-encrypted
 * Base64 properties. CustomActionServiceDecryptPw later decrypts the service password and lists
 * local-machine certificates in a combo box. CustomActionInst and CustomActionUninst register and
 * remove two event sources in a custom event log. CheckServiceUrl validates the entered CRM
 * settings, builds the organization service URL and hands off to CheckSystemService, which
 * connects, logs in, probes two entities and checks Windows features and the WebSocket port.
 * Results reach the dialogs only through session properties: status texts, icon names and
 * URL_VALID.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Torvarix.SysTools;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Deployment.WindowsInstaller;
using System.Management.Automation;

namespace WixCustomAction
{
    /// <summary>
    /// Holds only static members and no fields, so the actions share nothing in memory. Data moves
    /// between them only through installer session properties. For example, the _E properties
    /// written by CustomActionCrmPw are read back by CustomActionServiceDecryptPw, and the
    /// CERTIFICATE combo box rows it creates feed the https check in CheckServiceUrl.
    /// </summary>
    public class CustomActions
    {
        /// <summary>
        /// Reads CRMUSERNAME, CRMPASSWORD, SERVICEPASSWORD and CONNECTIONSTRING and writes an
        /// encrypted Base64 copy of each into the matching _E property, or an empty string when the
        /// source value is missing. All three use the same literal password and salt, so Decrypt
        /// must be given identical literals to recover them. Returns Failure on any exception or
        /// when the encrypted connection string fails the Base64 shape check, and Success
        /// otherwise.
        /// </summary>
        [CustomAction]
        public static ActionResult CustomActionCrmPw(Session session)
        {
            // Each action builds its own SysLog from "Application" and a source name; no logger
            // instance is kept between calls.
            SysLog sl = new SysLog(new object(), "Application", "CRMTapiManager");
            sl.Log(EventLogEntryType.Information, "CustomActionCrmPw aufgerufen");

            string crmpassword;
            string encryptpw_crm;
            string crmusername;

            string serviceuserpassword;
            string encryptpw_service;

            string connectionstring;
            string encryptpw_connectionstring;

            bool isbase64;

            try
            {
                // Windows Installer returns an empty string for a property that was never set,
                // which is why every test below uses IsNullOrEmpty rather than a null check.
                crmpassword = session["CRMPASSWORD"];
                crmusername = session["CRMUSERNAME"];

                // The CRM password is encrypted only when a username accompanies it. A password
                // without a username, or a username without a password, leaves CRMPASSWORD_E
                // empty.
                if (!string.IsNullOrEmpty(crmusername) && !string.IsNullOrEmpty(crmpassword))
                {
                    // Encrypt derives key and IV from the same two literals on every call, so
                    // equal plaintexts give equal ciphertext here.
                    encryptpw_crm = Encrypt<AesManaged>(crmpassword, "passwort", "salt");
                    session["CRMPASSWORD_E"] = encryptpw_crm;
                    sl.Log(EventLogEntryType.Information, "CustomActionCrmPw  - CRM Passwort verschlüsselt");
                }
                else
                {
                    session["CRMPASSWORD_E"] = string.Empty;
                }

                if (string.IsNullOrEmpty(crmusername))
                {
                    session["CRMPASSWORD_E"] = string.Empty;
                }


                // The service password is encrypted on its own, independent of whether any CRM
                // username was entered.
                if (!string.IsNullOrEmpty(session["SERVICEPASSWORD"]))
                {
                    serviceuserpassword = session["SERVICEPASSWORD"];
                    encryptpw_service = Encrypt<AesManaged>(serviceuserpassword, "passwort", "salt");
                    session["SERVICEPASSWORD_E"] = encryptpw_service;

                    sl.Log(EventLogEntryType.Information, "CustomActionCrmPw - Der Servicepasswort wurde verschlüsselt.");
                }
                else
                {
                    session["SERVICEPASSWORD_E"] = string.Empty;
                }

                sl.Log(EventLogEntryType.Information, "CustomActionCrmPw - Vor dem Auslesen des ConnectionString für die Verschlüsselung.");
                // The connection string is read between two log entries, so the log shows whether
                // reading the property itself got that far.
                connectionstring = session["CONNECTIONSTRING"];
                sl.Log(EventLogEntryType.Information, "CustomActionCrmPw - Nach dem Auslesen des ConnectionString für die Verschlüsselung.");
                if (!string.IsNullOrEmpty(connectionstring))
                {
                    sl.Log(EventLogEntryType.Information, "CustomActionCrmPw - Vor der Verschlüsselung des ConnectionString.");
                    encryptpw_connectionstring = Encrypt<AesManaged>(connectionstring, "passwort", "salt");
                    sl.Log(EventLogEntryType.Information, "CustomActionCrmPw - Nach der Verschlüsselung des ConnectionString.");
                    // The encrypted text is stored only if it passes IsBase64String: a length
                    // divisible by four and only Base64 characters. Otherwise CONNECTIONSTRING_E
                    // is emptied and the action fails.
                    isbase64 = IsBase64String(encryptpw_connectionstring);
                    if (isbase64)
                    {
                        session["CONNECTIONSTRING_E"] = encryptpw_connectionstring;
                        sl.Log(EventLogEntryType.Information, "CustomActionCrmPw - Der ConnectionString wurde verschlüsselt.");
                    }
                    else
                    {
                        sl.Log(EventLogEntryType.Error, "CustomActionCrmPw - Der ConnectionString wurde nicht verschlüsselt." + Environment.NewLine +
                                                        "Länge: " + encryptpw_connectionstring.Length);
                        session["CONNECTIONSTRING_E"] = string.Empty;
                        // Failure is reported back to Windows Installer as a failed custom action,
                        // unlike the validation actions further down, which report problems only
                        // through properties.
                        return ActionResult.Failure;
                    }

                }
                else
                {
                    sl.Log(EventLogEntryType.Information, "CustomActionCrmPw - Ein ConnectionString ist nicht vorhanden");
                    session["CONNECTIONSTRING_E"] = string.Empty;
                }
            }
            catch (TargetInvocationException ex)
            {
                // A TargetInvocationException wraps the real error from a reflected call. The
                // inner exception's message and type are therefore logged next to the full
                // property dump from GetExceptionDetails. This catch must precede the general
                // Exception catch to be reachable.
                StringBuilder exceptiondetails = GetExceptionDetails(ex);
                if (ex.InnerException != null)
                {
                    sl.Log(EventLogEntryType.Error, "TapiManagerSetup - CustomActionCrmPw - TargetInvocationException" + Environment.NewLine +
                                                     ex.Message + Environment.NewLine +
                                                    "InnerException: " + ex.InnerException.Message +
                                                    "InnerException Type: " + ex.InnerException.GetType().Name + Environment.NewLine +
                                                    "Exception Details: " + Environment.NewLine + exceptiondetails.ToString()
                                                    );
                }
                else
                {
                    sl.Log(EventLogEntryType.Error, "TapiManagerSetup - CustomActionCrmPw - TargetInvocationException" + Environment.NewLine +
                                                    ex.Message + Environment.NewLine + "Exception Details: " + Environment.NewLine + exceptiondetails.ToString());

                }
                return ActionResult.Failure;
            }
            catch (Exception ex)
            {
                // Any other exception is logged with its type name and the GetExceptionDetails
                // dump, and the action fails.
                StringBuilder exceptiondetails = GetExceptionDetails(ex);
                sl.Log(EventLogEntryType.Error, "TapiManagerSetup - CustomActionCrmPw - Exception" + Environment.NewLine +
                                                ex.Message + Environment.NewLine +
                                                "ExceptionType: " + ex.GetType().Name + Environment.NewLine +
                                               "Exception Details: " + Environment.NewLine + exceptiondetails.ToString());
                return ActionResult.Failure;
            }

            // Reached only when no step threw and the connection-string check passed or was
            // skipped because the string was empty.
            return ActionResult.Success;
        }

        /// <summary>
        /// First decrypts SERVICEPASSWORD_E back into SERVICEPASSWORD, then adds one CERTIFICATE
        /// combo box row per certificate in the local machine store. Returns Failure only when the
        /// certificate block throws. An exception during decryption is caught by the outer handler,
        /// logged, and the method still returns Success.
        /// </summary>
        [CustomAction]
        public static ActionResult CustomActionServiceDecryptPw(Session session)
        {
            SysLog sl = new SysLog(new object(), "Application", "CRMTapiManager");
            sl.Log(EventLogEntryType.Information, "CustomActionServiceDecryptPw aufgerufen");
            try
            {
                if (!string.IsNullOrEmpty(session["SERVICEPASSWORD_E"]))
                {
                    // Uses the same literal password and salt as CustomActionCrmPw. Different
                    // literals would derive another key, and Decrypt would then usually throw
                    // while checking the padding.
                    session["SERVICEPASSWORD"] = Decrypt<AesManaged>(session["SERVICEPASSWORD_E"], "passwort", "salt");
                }
                else
                {
                    // Assigning null removes the property from the session, so an empty _E value
                    // leaves no service password set.
                    session["SERVICEPASSWORD"] = null;
                }

                X509Store store;
                X509Certificate2Collection certificates;
                View comboBoxView;
                int i;

                try
                {
                    // The constructor taking only a StoreLocation opens the personal (My) store of
                    // the local machine. ReadOnly is enough because the certificates are only
                    // listed, never changed.
                    store = new X509Store(StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadOnly);
                    certificates = store.Certificates;
                    sl.Log(EventLogEntryType.Information, "Anzahl der Zertifikate: " + certificates.Count);


                    // The ComboBox table's columns are Property, Order, Value and Text, matching
                    // the four record fields filled below. The view is executed before rows are
                    // added through it.
                    comboBoxView = session.Database.OpenView("SELECT * FROM ComboBox");
                    comboBoxView.Execute();
                    for (i = 0; i < certificates.Count; i++)
                    {
                        // The combo box text uses the certificate's friendly name when it has one,
                        // and its thumbprint otherwise.
                        string displayname = "leer";
                        if (!string.IsNullOrEmpty(certificates[i].FriendlyName))
                        {
                            displayname = certificates[i].FriendlyName;
                        }
                        else
                        {
                            displayname = certificates[i].Thumbprint;
                        }
                        // Field 1 ties the row to the CERTIFICATE property, so choosing an item
                        // sets that property. Field 2 orders rows by their store index. Field 3 is
                        // the thumbprint stored into CERTIFICATE. Field 4 is the visible text in
                        // the form "name (valid-from - valid-to)", with both dates in the current
                        // culture's short date format.
                        var combobox = session.Database.CreateRecord(4);
                        combobox.SetString(1, "CERTIFICATE");
                        combobox.SetInteger(2, i);
                        combobox.SetString(3, certificates[i].Thumbprint);
                        combobox.SetString(4, displayname + " (" + certificates[i].NotBefore.ToShortDateString() + " - " + certificates[i].NotAfter.ToShortDateString() + ")");
                        // InsertTemporary adds the row only to the in-memory database of the
                        // running installation; nothing is written into the package.
                        comboBoxView.Modify(ViewModifyMode.InsertTemporary, combobox);

                        sl.Log(EventLogEntryType.Information, "Thumbprint: " + certificates[i].Thumbprint + " - FriendlyName: " + certificates[i].FriendlyName);

                    }

                    // Closing the view releases it once all rows have been inserted; the success
                    // return follows directly.
                    comboBoxView.Close();

                    return ActionResult.Success;
                }
                catch (Exception ex)
                {
                    // Any failure while opening the store or inserting rows is logged with a local
                    // timestamp, and the action fails.
                    var timestamp = DateTime.Now.ToLocalTime();
                    string log = timestamp.ToString() + " - TapiManagerSetup - Zertifikate abrufen" + Environment.NewLine +
                                        ex.Message;
                    sl.Log(EventLogEntryType.Error, log);
                    return ActionResult.Failure;
                }
            }
            catch (Exception ex)
            {
                // Errors before the certificate block end here, such as a SERVICEPASSWORD_E that
                // isn't Base64 or was encrypted with another key. They are logged, and execution
                // continues to the Success return below.
                sl.Log(EventLogEntryType.Error, "TapiManagerSetup - CustomActionServiceDecryptPw - Exception" + Environment.NewLine +
                                        ex.Message + Environment.NewLine +
                                        "ExeptionType: " + ex.GetType().Name);
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Registers two event sources in the same custom event log and caps the log's size after
        /// each creation. Each source has its own guarded block. A failure in the first block
        /// returns Failure before the second source is attempted. Existing registrations are left
        /// untouched, so running the action again does nothing when both sources already exist.
        /// </summary>
        [CustomAction]
        public static ActionResult CustomActionInst(Session session)
        {
            var result = ActionResult.Success;
            SysLog sl = new SysLog(new object(), "Application", "CRMTapiManager");
            sl.Log(EventLogEntryType.Information, "TapiManagerSetup - Custom-Action für Installation gestartet");

            string Event;
            try
            {
                sl.Log(EventLogEntryType.Information, "TapiManagerSetup - Custom-Action für Installation gestartet - Eventlog soll angelegt werden");
                // The source is created when either the log or the source is missing. If the log
                // is missing but the source is already registered under another log,
                // CreateEventSource throws, and the inner catch makes the action fail.
                if (EventLog.Exists("CRM Tapi Interface") == false || !EventLog.SourceExists("CRM Tapi Manager"))
                {
                    try
                    {
                        // Registering the first source in a log that doesn't exist yet creates
                        // that log. That is why the size policy can only be applied after this
                        // call.
                        EventLog.CreateEventSource("CRM Tapi Manager", "CRM Tapi Interface");

                        //Wenn Max Results Size auf 51200 KB, gesetzt ist, dann Opetaion auf Overwrite as Needed setzen um zusätzlich etwas die Grösse der Eventlog einschränken
                        ChangeEventLogOverflowAction("CRM Tapi Interface");

                        var timestamp = DateTime.Now.ToLocalTime();
                        Event = timestamp.ToString() + " - TapiManagerSetup - Eventprotokoll CRM Tapi Interface mit Source CRM Tapi Manager angelegt" + Environment.NewLine;
                        sl.Log(EventLogEntryType.SuccessAudit, Event);

                        result = ActionResult.Success;
                    }
                    catch (System.Security.SecurityException se)
                    {
                        string log = DateTime.Now.ToLocalTime().ToString() + " - TapiManagerSetup - CostumAction1 - SecurityException" + Environment.NewLine +
                                       "Source: " + se.Source + Environment.NewLine +
                                       se.Message + Environment.NewLine +
                                       "StackTrace: " + se.StackTrace + Environment.NewLine;
                        sl.Log(EventLogEntryType.Error, log);
                        return ActionResult.Failure;
                    }
                    catch (Exception ex)
                    {
                        string log = DateTime.Now.ToLocalTime().ToString() + " - TapiManagerSetup - CostumAction1 - CreateEventSource" + Environment.NewLine +
                                        ex.Message + Environment.NewLine +
                                        "ExceptionType: " + ex.GetType().Name + Environment.NewLine;
                        sl.Log(EventLogEntryType.Error, log);
                        return ActionResult.Failure;
                    }
                }
            }
            catch (System.Security.SecurityException se)
            {
                // Catches exceptions from the EventLog.Exists and SourceExists probes themselves,
                // which sit outside the inner try. SourceExists throws SecurityException when some
                // event logs cannot be read under the current account.
                string log = DateTime.Now.ToLocalTime().ToString() + " - TapiManagerSetup - CostumAction1 - SecurityException" + Environment.NewLine +
                "Source: " + se.Source + Environment.NewLine +
                se.Message + Environment.NewLine +
                "StackTrace: " + se.StackTrace + Environment.NewLine;
                sl.Log(EventLogEntryType.Error, log);
                return ActionResult.Failure;
            }
            catch (Exception ex)
            {
                string log = DateTime.Now.ToLocalTime().ToString() + " - TapiManagerSetup - CostumAction1" + Environment.NewLine +
                            ex.Message + Environment.NewLine +
                            "ExceptionType: " + ex.GetType().Name + Environment.NewLine;
                sl.Log(EventLogEntryType.Error, log);
                return ActionResult.Failure;
            }

            // The second source goes through the same check-create-cap sequence. It is reached
            // only when the first block either created its source or found it already present.
            try
            {
                if (EventLog.Exists("CRM Tapi Interface") == false || !EventLog.SourceExists("CRM Tapi Monitoring"))
                {
                    try
                    {
                        // The monitoring source joins the same log as the first source, so the
                        // size policy applied next affects one shared log.
                        EventLog.CreateEventSource("CRM Tapi Monitoring", "CRM Tapi Interface");
                        
                        //Wenn Max Results Size auf 51200 KB, gesetzt ist, dann Opetaion auf Overwrite as Needed setzen um zusätzlich etwas die Grösse der Eventlog einschränken
                        ChangeEventLogOverflowAction("CRM Tapi Interface");

                        var timestamp = DateTime.Now.ToLocalTime();
                        Event = timestamp.ToString() + " - TapiManagerSetup - Eventprotokoll CRM Tapi Interface mit Source CRM Tapi Monitoring angelegt" + Environment.NewLine;
                        sl.Log(EventLogEntryType.SuccessAudit, Event);

                        result = ActionResult.Success;
                    }
                    catch (System.Security.SecurityException se)
                    {
                        string log = DateTime.Now.ToLocalTime().ToString() + " - TapiManagerSetup - CostumAction1 - SecurityException" + Environment.NewLine +
                          "Source: " + se.Source + Environment.NewLine +
                          se.Message + Environment.NewLine +
                          "StackTrace: " + se.StackTrace + Environment.NewLine;
                        sl.Log(EventLogEntryType.Error, log);
                        return ActionResult.Failure;
                    }
                    catch (Exception ex)
                    {
                        string log = DateTime.Now.ToLocalTime().ToString() + " - TapiManagerSetup - CostumAction1 - CreateEventSource" + Environment.NewLine +
                                        ex.Message + Environment.NewLine +
                                        "ExceptionType: " + ex.GetType().Name + Environment.NewLine;
                        sl.Log(EventLogEntryType.Error, log);
                        return ActionResult.Failure;
                    }
                }
            }
            catch (System.Security.SecurityException se)
            {
                string log = DateTime.Now.ToLocalTime().ToString() + " - TapiManagerSetup - CostumAction1 - SecurityException" + Environment.NewLine +
                  "Source: " + se.Source + Environment.NewLine +
                  se.Message + Environment.NewLine +
                  "StackTrace: " + se.StackTrace + Environment.NewLine;
                sl.Log(EventLogEntryType.Error, log);
                return ActionResult.Failure;
            }
            catch (Exception ex)
            {
                string log = DateTime.Now.ToLocalTime().ToString() + " - TapiManagerSetup - CostumAction1" + Environment.NewLine +
                        ex.Message + Environment.NewLine +
                            "ExceptionType: " + ex.GetType().Name + Environment.NewLine;
                sl.Log(EventLogEntryType.Error, log);
                return ActionResult.Failure;
            }

            // result is still Success here, because every failure path above returns Failure
            // directly.
            return result;
        }

        /// <summary>
        /// Removes both event sources. It then deletes the whole custom log, but only if a third
        /// source is no longer registered. Any exception is logged and returns Failure. A log that
        /// is already gone counts as success.
        /// </summary>
        [CustomAction]
        public static ActionResult CustomActionUninst(Session session)
        {
            SysLog sl = new SysLog(new object(), "Application", "CRMTapiManager");
            sl.Log(EventLogEntryType.Information, "TapiManagerSetup - Custom-Action für Deinstallation gestartet");

            string Event;
            try
            {
                // When the log is absent nothing is deleted, and the action still returns Success.
                if (EventLog.Exists("CRM Tapi Interface"))
                {
                    // Each source is deleted only if registered, because DeleteEventSource throws
                    // for an unknown source.
                    if (EventLog.SourceExists("CRM Tapi Manager"))
                    {
                        EventLog.DeleteEventSource("CRM Tapi Manager");
                    }
                    if (EventLog.SourceExists("CRM Tapi Monitoring"))
                    {
                        EventLog.DeleteEventSource("CRM Tapi Monitoring");
                    }
                    // The log is deleted only once the third source has no registration left.
                    // Deleting a log also removes every source still attached to it, so this check
                    // keeps that source's registration intact.
                    if (!EventLog.SourceExists("CRM Tapi Connector"))
                    {
                        EventLog.Delete("CRM Tapi Interface");

                        var timestamp = DateTime.Now.ToLocalTime();
                        Event = timestamp.ToString() + " - TapiManagerSetup - Eventprotokoll CRM Tapi Interface gelöscht" + Environment.NewLine;
                        sl.Log(EventLogEntryType.SuccessAudit, Event);
                    }
                }
                return ActionResult.Success;
            }
            catch (Exception ex2)
            {
                var timestamp = DateTime.Now.ToLocalTime();
                // Failures during removal carry a local timestamp and the exception message; the
                // type name is not logged here.
                string log = timestamp.ToString() + " - TapiManagerSetup - CostumAction2" + Environment.NewLine +
                            ex2.Message;
                sl.Log(EventLogEntryType.Error, log);
                return ActionResult.Failure;
            }
        }


        /// <summary>
        /// Checks only the shape of the string after trimming; it does not decode it. The length
        /// must be a multiple of four, and the string may contain only A–Z, a–z, 0–9, '+' and '/',
        /// followed by at most three '='. "QUJD" passes, "QUJ" fails on length, "QU=D" fails
        /// because '=' may appear only at the end, and an empty string passes. A null argument
        /// throws from Trim.
        /// </summary>
        public static bool IsBase64String(string s)
        {
            s = s.Trim();
            return (s.Length % 4 == 0) && Regex.IsMatch(s, @"^[a-zA-Z0-9\+/]*={0,3}$", RegexOptions.None);
        }

        /// <summary>
        /// Does nothing when the named log doesn't exist. Otherwise it sets the maximum size to
        /// 51200 KB, which is 800 × 64 KB and so meets the rule that event log sizes are multiples
        /// of 64 KB. It then switches the log to overwriting old entries as needed. The current
        /// MinimumRetentionDays is passed through unchanged, because the day count is only used
        /// with OverwriteOlder.
        /// </summary>
        public static void ChangeEventLogOverflowAction(string logName)
        {
            if (EventLog.Exists(logName))
            {
                EventLog dlog = new EventLog(logName);
                int days = dlog.MinimumRetentionDays;
                dlog.MaximumKilobytes = 51200; //50 MB
                dlog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, days);
            }
        }

        /// <summary>
        /// Verschlüsselt den angegebenen Text.
        /// </summary>
        /// <param name="value">Der Wert, welcher verschlüsselt werden soll.</param>
        /// <param name="password">Das verwendete Passwort.</param>
        /// <param name="salt">Das verwendete Salt.</param>
        /// <returns>Der verschlüsselte Text.</returns>
        public static string Encrypt<T>(string value, string password, string salt)
            where T : System.Security.Cryptography.SymmetricAlgorithm, new()
        {
            // PBKDF2 (Rfc2898DeriveBytes, HMAC-SHA1 with 1000 iterations by default) stretches the
            // password over the UTF-16 bytes of the salt. "salt" is 8 bytes in UTF-16, exactly the
            // minimum salt length the class accepts, so a shorter salt string would throw here.
            System.Security.Cryptography.DeriveBytes rgb = new System.Security.Cryptography.Rfc2898DeriveBytes(password, Encoding.Unicode.GetBytes(salt));

            // The new() constraint makes this instantiation possible. T chooses the cipher, and
            // its default KeySize and BlockSize determine how many bytes are derived below.
            System.Security.Cryptography.SymmetricAlgorithm algorithm = new T();

            // Shifting right by 3 divides bits by 8. For AesManaged, 256 >> 3 = 32 key bytes and
            // 128 >> 3 = 16 IV bytes. Both come from one derivation stream in this order, so the
            // IV is bytes 33 to 48 of the output, and Decrypt must draw them in the same order.
            byte[] rgbKey = rgb.GetBytes(algorithm.KeySize >> 3);
            byte[] rgbIV = rgb.GetBytes(algorithm.BlockSize >> 3);

            // The encryptor uses the algorithm's default mode and padding, which for AesManaged
            // are CBC and PKCS7. Decrypt relies on the same defaults.
            System.Security.Cryptography.ICryptoTransform transform = algorithm.CreateEncryptor(rgbKey, rgbIV);

            using (MemoryStream buffer = new MemoryStream())
            {
                using (System.Security.Cryptography.CryptoStream stream = new System.Security.Cryptography.CryptoStream(buffer, transform, System.Security.Cryptography.CryptoStreamMode.Write))
                {
                    // The text is written as UTF-16 (Encoding.Unicode). Decrypt reads with the
                    // same encoding, so the two must change together.
                    using (StreamWriter writer = new StreamWriter(stream, Encoding.Unicode))
                    {
                        writer.Write(value);
                    }
                }

                // The closing order gives the complete ciphertext. Closing the writer flushes its
                // characters, closing the CryptoStream writes the final padded block, and only
                // then is the buffer read. ToArray still works after the CryptoStream has closed
                // the MemoryStream. Example: a three-character value is 6 bytes of UTF-16 text and
                // fits in one 16-byte block, which Base64 turns into 24 characters.
                return Convert.ToBase64String(buffer.ToArray());
            }
        }

        /// <summary>
        /// Entschlüsselt den angegebenen Text.
        /// </summary>
        /// <param name="text">Der Wert, welcher entschlüsselt werden soll.</param>
        /// <param name="password">Das verwendete Passwort.</param>
        /// <param name="salt">Das verwendete Salt.</param>
        /// <returns>Der entschlüsselte Text.</returns>
        public static string Decrypt<T>(string text, string password, string salt)
            where T : System.Security.Cryptography.SymmetricAlgorithm, new()
        {
            // Key and IV must be derived exactly as in Encrypt: same password, same salt, key
            // first and IV second. Otherwise the final block's padding usually fails to validate
            // when it is read.
            System.Security.Cryptography.DeriveBytes rgb = new System.Security.Cryptography.Rfc2898DeriveBytes(password, Encoding.Unicode.GetBytes(salt));

            System.Security.Cryptography.SymmetricAlgorithm algorithm = new T();

            byte[] rgbKey = rgb.GetBytes(algorithm.KeySize >> 3);
            byte[] rgbIV = rgb.GetBytes(algorithm.BlockSize >> 3);

            System.Security.Cryptography.ICryptoTransform transform = algorithm.CreateDecryptor(rgbKey, rgbIV);

            // Convert.FromBase64String throws FormatException for text that isn't Base64, before
            // any decryption starts.
            using (MemoryStream buffer = new MemoryStream(Convert.FromBase64String(text)))
            {
                using (System.Security.Cryptography.CryptoStream stream = new System.Security.Cryptography.CryptoStream(buffer, transform, System.Security.Cryptography.CryptoStreamMode.Read))
                {
                    using (StreamReader reader = new StreamReader(stream, Encoding.Unicode))
                    {
                        // ReadToEnd pulls all plaintext through the decryptor. The padding is
                        // checked when the last block is read, which is where a wrong key surfaces
                        // as a CryptographicException.
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Reads REGCRMTAPIWEBSOCKETPORT and logs its value without changing any property. Returns
        /// Failure only if reading or logging throws.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveRequirement(Session session)
        {
            SysLog sl = new SysLog(new object(), "Application", "CRMTapiManager");
            sl.Log(EventLogEntryType.Information, "TapiManagerSetup - Custom-Action 'RemoveRequirement' gestartet");

            try
            {
                string portwebsocket = session["REGCRMTAPIWEBSOCKETPORT"];
                sl.Log(EventLogEntryType.Information, "RemoveRequirement - " + portwebsocket);

                return ActionResult.Success;
            }
            catch (Exception ex2)
            {
                string log;
                var timestamp = DateTime.Now.ToLocalTime();
                log = timestamp.ToString() + " - TapiManagerSetup - CostumAction2" + Environment.NewLine +
                            ex2.Message;
                sl.Log(EventLogEntryType.Error, log);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Validates the CRM settings entered in the dialog and reports the result through
        /// properties rather than the return value; every return statement yields Success.
        /// URL_VALID becomes "1" only after CheckSystemService passes, and is cleared otherwise.
        /// CRM_SERVICE_VALID and SERVICE_USER_VALID carry the messages, and their _ICO properties
        /// carry Icon_Red or Icon_Green. Three routes exist: a server URL for every type except
        /// ConnectionString, a connection string for that type, or an error when the route's input
        /// is missing.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckServiceUrl(Session session)
        {
            SysLog sl = new SysLog(new object(), "Application", "CRMTapiManager");
            sl.Log(EventLogEntryType.Information, "CheckServiceUrl aufgerufen");

            // InstalledUICulture is the UI language of the installed operating system, not of the
            // current user. Only LCID 1031 selects the German texts in these methods; every other
            // value, including other German locales, gets English.
            int lcid = System.Globalization.CultureInfo.InstalledUICulture.LCID;

            // Cleared first so a message from an earlier run of this action can't remain visible.
            session["SERVICE_USER_VALID"] = string.Empty;

            string crmservicefailed;
            string userfailed;
            string urlfailed;
            string connectionstringfailed;
            string notsupportedprotokol;
            // These localized texts are combined with specific reasons in the failure branches
            // below.
            if (lcid == 1031)
            {
                userfailed = "Der Service-Account kann nicht überprüft werden.";
                crmservicefailed = "Der CRM Service kann nicht erstellt werden.";
                urlfailed = "Die URL zum CRM-Service ist nicht angegeben.";
                connectionstringfailed = "Der Connection-String ist nicht angegeben.";
                notsupportedprotokol = "Das http-Protokoll ist nur mit dem CRM Type 'OnPremise' gültig." + Environment.NewLine +
                                       "Ändern Sie bitte das Protokoll auf https.";
            }
            else
            {
                userfailed = "The service account can not be verified.";
                crmservicefailed = "The CRM service can not be created.";
                urlfailed = "The URL for the CRM service is not specified.";
                connectionstringfailed = "The connection-string is not specified.";
                notsupportedprotokol = "The http protocol is only valid with the CRM Type 'OnPremise'." + Environment.NewLine +
                                       "Please change the protocol to https.";
            }

            string serviceuser;
            serviceuser = session["SERVICEACCOUNT"];

            // Each input is copied to an _OLD property as soon as it is read. An early return
            // below therefore leaves the _OLD properties of later inputs as they were.
            session["SERVICEACCOUNT_OLD"] = serviceuser;

            // An empty service account stops validation before any CRM input is examined. Both
            // status areas turn red, and URL_VALID is cleared.
            if (string.IsNullOrEmpty(serviceuser))
            {
                sl.Log(EventLogEntryType.Error, "CheckServiceUrl - Der ServiceAccount ist leer.");
                session["URL_VALID"] = null;
                if(lcid == 1031)
                {
                  // The {\txt_red} prefix is Windows Installer text-style syntax: a Text control
                  // shows the rest of the string in the text style named txt_red.
                  session["SERVICE_USER_VALID"] = @"{\txt_red}Der ServiceAccount ist leer.";
                }
                else
                {
                    session["SERVICE_USER_VALID"] = @"{\txt_red}The service account is empty.";
                }
                session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                session["CRM_SERVICE_VALID"] = @"{\txt_red}" + crmservicefailed;
                session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";
                // Returning Success keeps the installation running; the dialog learns of the
                // failure only through the properties set above.
                return ActionResult.Success;
            }

            string servicepassword;
            servicepassword = session["SERVICEPASSWORD"];

            session["SERVICEPASSWORD_OLD"] = servicepassword;

            string crmtype;
            crmtype = session["CRMTYPE"];

            session["CRMTYPE_OLD"] = crmtype;

            string crmusername;
            crmusername = session["CRMUSERNAME"];

            session["CRMUSERNAME_OLD"] = crmusername;

            string crmpassword;
            crmpassword = session["CRMPASSWORD"];

            session["CRMPASSWORD_OLD"] = crmpassword;

            string connectionstring = session["CONNECTIONSTRING"];

            session["CONNECTIONSTRING_OLD"] = connectionstring;

            Uri serviceurl = null;
            // The URL route runs for every CRMTYPE except ConnectionString, and only when
            // CRMSERVERURL has a value. ConnectionString with a non-empty CONNECTIONSTRING takes
            // the second route. Everything else falls to the error branch at the end.
            if (!string.IsNullOrEmpty(session["CRMSERVERURL"]) && crmtype != "ConnectionString")
            {
                string serverurl = session["CRMSERVERURL"];

                session["CRMSERVERURL_OLD"] = serverurl;

                string org;
                org = session["REGORG"];

                session["REGORG_OLD"] = org;

                // OnPremise and InternalIFD need the organization name, because it becomes a path
                // segment of the service URL built below.
                if ((crmtype == "OnPremise"
                    || crmtype == "InternalIFD")
                        && string.IsNullOrEmpty(org))
                {
                    if(lcid == 1031)
                    {
                      session["CRM_SERVICE_VALID"] = crmservicefailed + Environment.NewLine +
                                                           "Die CRM Organisation ist nicht angegeben.";
                    }
                    else
                    {
                        session["CRM_SERVICE_VALID"] = crmservicefailed + Environment.NewLine +
                                                     "The CRM organization is not specified.";
                    }
                    session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";
                    session["SERVICE_USER_VALID"] = @"{\txt_red}" + userfailed;
                    session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                    session["URL_VALID"] = null;

                    return ActionResult.Success;
                }

                sl.Log(EventLogEntryType.Information, "CheckServiceUrl - Organisation: " + org +
                                                                        " - CRMType: " + crmtype);


                // Only the "http" prefix is tested here; the scheme-specific rules follow.
                if (!serverurl.StartsWith("http"))
                {
                    sl.Log(EventLogEntryType.Error, "CheckServiceUrl - Die ServerUrl " + serverurl + " ist keine gültige Url.");
                    if(lcid == 1031)
                    {
                      session["CRM_SERVICE_VALID"] = crmservicefailed + Environment.NewLine +
                                                   "Die ServerUrl '" + serverurl + "' ist keine gültige Url.";
                    }
                    else
                    {
                        session["CRM_SERVICE_VALID"] = crmservicefailed + Environment.NewLine +
                                                     "The server url ' " + serverurl + "' is not a valid url.";
                    }
                    session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";
                    session["SERVICE_USER_VALID"] = @"{\txt_red}" + userfailed;
                    session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                    session["URL_VALID"] = null;; 

                    return ActionResult.Success;
                }
               
                // HTTPS needs a selected certificate. CERTIFICATE is the property that the combo
                // box rows added by CustomActionServiceDecryptPw set to the chosen thumbprint.
                if (serverurl.StartsWith("https://"))
                {
                    string certificate;
                    certificate = session["CERTIFICATE"];

                    session["CERTIFICATE_OLD"] = certificate;

                    if (string.IsNullOrEmpty(certificate))
                    {
                        if(lcid == 1031)
                        {
                          session["CRM_SERVICE_VALID"] = "Der CRM Service '" + serverurl + "' benötigt ein Zertifikat.";
                        }
                        else
                        {
                            session["CRM_SERVICE_VALID"] = "The CRM service ' " + serverurl + "' requires a certificate.";
                        }
                        session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";
                        session["SERVICE_USER_VALID"] = userfailed;
                        session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                        session["URL_VALID"] = null; ;

                        return ActionResult.Success;
                    }
                }
                else if (serverurl.StartsWith("http://") && crmtype != "OnPremise")
                {
                    session["CRM_SERVICE_VALID"] = notsupportedprotokol;
                    session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";
                    session["SERVICE_USER_VALID"] = userfailed;
                    session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                    session["URL_VALID"] = null; ;

                    return ActionResult.Success;
                }

                // TrimEnd removes every trailing slash, so "host/" and "host//" both become "host"
                // before the suffix test.
                if (serverurl.EndsWith("/"))
                {
                    serverurl = serverurl.TrimEnd('/');
                }

                // A URL that doesn't already end in the 2011 organization endpoint is completed.
                // For OnPremise, a base of host with REGORG org1 becomes
                // host/org1/XRMServices/2011/Organization.svc. For other types only the endpoint
                // suffix is appended. A URL already ending in the endpoint is kept as entered,
                // organization included.
                if (!serverurl.EndsWith(@"/XRMServices/2011/Organization.svc"))
                {
                    if (crmtype == "OnPremise" || crmtype == "InternalIFD")
                    {
                        serverurl = serverurl + @"/" + org;
                    }

                    serverurl += @"/XRMServices/2011/Organization.svc";
                }

                // UriKind.Absolute rejects relative strings, and IsWellFormedUriString also
                // rejects unescaped characters such as spaces, so a typo here ends validation with
                // a message rather than an exception.
                if (Uri.IsWellFormedUriString(serverurl, UriKind.Absolute))
                {
                    serviceurl = new Uri(serverurl);
                    sl.Log(EventLogEntryType.Information, "CheckServiceUrl - ServerUrl: " + serverurl);
                }
                else
                {
                    sl.Log(EventLogEntryType.Error, "CheckServiceUrl - Die ServerUrl " + serverurl + " ist keine gültige Url.");
                    if(lcid == 1031)
                    {
                      session["CRM_SERVICE_VALID"] = @"{\txt_red}" + crmservicefailed + Environment.NewLine +
                                                   "Die ServerUrl '" + serverurl + "' ist keine gültige Url.";
                    }
                    else
                    {
                        session["CRM_SERVICE_VALID"] = @"{\txt_red}" + crmservicefailed + Environment.NewLine +
                                                    "The server url ' " + serverurl + "' is not a valid url.";
                    }
                    session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";
                    session["SERVICE_USER_VALID"] = @"{\txt_red}" + userfailed;
                    session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                    session["URL_VALID"] = null;; 

                    return ActionResult.Success;
                }

                if (serviceurl != null)
                {
                    try
                    {
                        // A CRM username without a password is rejected before any connection
                        // attempt. When both are empty, CheckSystemService falls back to the
                        // current Windows credentials.
                        if (!string.IsNullOrEmpty(crmusername)
                                        && string.IsNullOrEmpty(crmpassword))
                        {
                            session["URL_VALID"] = null;
                            if(lcid == 1031)
                            {
                              session["SERVICE_USER_VALID"] = @"{\txt_red}Das Passwort des CRM Benutzers ist leer.";
                            }
                            else
                            {
                                session["SERVICE_USER_VALID"] = @"{\txt_red}The CRM user's password is empty.";
                            }
                            session["SERVICE_USER_VALID_ICO"] = "Icon_Red"; ;
                            session["CRM_SERVICE_VALID"] = @"{\txt_red}" + crmservicefailed;
                            session["CRM_SERVICE_VALID_ICO"] = "Icon_Red"; ;

                            return ActionResult.Success;
                        }

                        // CheckSystemService writes the detailed texts and icons itself; here only
                        // its overall result is mapped onto URL_VALID.
                        if (CheckSystemService(session, serviceurl, crmusername, crmpassword, connectionstring, crmtype))
                        {
                            session["URL_VALID"] = "1";
                        }
                        else
                        {
                            session["URL_VALID"] = null;
                        }
                    }
                    catch(Exception ex)
                    {
                        // An exception escaping CheckSystemService is logged and only clears
                        // URL_VALID. The status texts keep whatever that method had written before
                        // it threw.
                        sl.Log(EventLogEntryType.Error, "CheckServiceUrl - " + ex.Message + Environment.NewLine +
                                                "ExceptionType: " + ex.GetType().Name);

                        session["URL_VALID"] = null;
                    }
                   
                }

            }
            else if(crmtype == "ConnectionString" && !string.IsNullOrEmpty(connectionstring))
            {
                // serviceurl is still null on this route; CheckSystemService uses only the
                // connection string for ConnectionString.
                if (CheckSystemService(session, serviceurl, crmusername, crmpassword, connectionstring, crmtype))
                {
                    session["URL_VALID"] = "1";
                }
                else
                {
                    session["URL_VALID"] = null;
                }

            }
            else
            {
                // Reached when the chosen route has no input: a missing server URL for URL-based
                // types, or an empty connection string for ConnectionString.
                if (crmtype != "ConnectionString")
                {
                    session["CRM_SERVICE_VALID"] = @"{\txt_red}" + crmservicefailed + Environment.NewLine + urlfailed;
                }
                else
                {
                    session["CRM_SERVICE_VALID"] = @"{\txt_red}" + crmservicefailed + Environment.NewLine + connectionstringfailed;
                }
                session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";
                session["SERVICE_USER_VALID"] = @"{\txt_red}" + userfailed;
                session["SERVICE_USER_VALID_ICO"] = "Icon_Red"; ;
                session["URL_VALID"] = null; ;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Builds an organization service client by one of two routes, then runs the checks in a
        /// fixed order. The order is: WhoAmI login, configuration entity metadata and query,
        /// tapiinterface entity metadata and query, a service-account note, Windows features, and
        /// the WebSocket port. The first failing step appends its message, sets the matching icon
        /// to red and returns false. True is returned only when every step passes. Messages
        /// accumulate by appending to the session properties.
        /// </summary>
        public static bool CheckSystemService(Session session, Uri serverUrl, string userName, string userPassword, string connectionString, string crmType)
        {
            SysLog sl = new SysLog(new object(), "Application", "CRMTapiManager");

            int lcid = System.Globalization.CultureInfo.InstalledUICulture.LCID;

            string furtherchecks;
            if (lcid == 1031)
            {
               furtherchecks = "Die weiteren Überprüfungen können nicht durchgeführt werden.";
            }
            else
            {
                furtherchecks = "The further checks cannot be carried out.";
            }

            // Both texts start empty and are built by appending, so the caller sees only messages
            // from this call.
            session["SERVICE_USER_VALID"] = string.Empty;
            session["CRM_SERVICE_VALID"] = string.Empty;

            Microsoft.Xrm.Sdk.IOrganizationService serviceProxy = null;

            // Connection-string route. It is taken only for CRMTYPE ConnectionString; other types
            // use the URL block below.
            if (!string.IsNullOrEmpty(connectionString) && crmType == "ConnectionString")
            {
                try
                {
                    // Assigning SecurityProtocol affects every later connection in this process,
                    // not only this client. It replaces the enabled protocol set rather than
                    // adding to it, so only TLS 1.2 remains.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // CrmServiceClient connects inside its constructor and reports connection
                    // problems through LastCrmError, which is why that property is examined below
                    // instead of relying on an exception.
                    serviceProxy = new Microsoft.Xrm.Tooling.Connector.CrmServiceClient(connectionString);

                    if (serviceProxy != null)
                    {
                        if(lcid == 1031)
                        {
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "Der Service ist über den Connection-String erreichbar." + Environment.NewLine;
                        }
                        else
                        {
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "The service can be reached via the connection string." + Environment.NewLine;
                        }
                        session["CRM_SERVICE_VALID_ICO"] = "Icon_Green";

                        // When LastCrmError has text, the "reachable" message set just above is
                        // replaced rather than appended, so the dialog shows only the error line
                        // and the log hint.
                        if (!string.IsNullOrEmpty(((Microsoft.Xrm.Tooling.Connector.CrmServiceClient)serviceProxy).LastCrmError))
                        {
                            string lasterrordetails = ((Microsoft.Xrm.Tooling.Connector.CrmServiceClient)serviceProxy).LastCrmError;
                            // Splitting on the characters of NewLine ('\r' and '\n') keeps the
                            // text up to the first line break. "Unable to Login\r\nDetails" gives
                            // "Unable to Login"; the full text goes to the log.
                            string lasterror = lasterrordetails.Split(Environment.NewLine.ToCharArray())[0];

                            session["CRM_SERVICE_VALID"] =
                                                           "LastCrmError: " + lasterror;
                            if(lcid == 1031)
                            {
                              session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                             "Die Details zum LastCrmError befindet sich im Application-Log";
                            }
                            else
                            {
                                session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                              "The details of LastCrmError can be found in the application log";
                            }
                            sl.Log(EventLogEntryType.Error, ((Microsoft.Xrm.Tooling.Connector.CrmServiceClient)serviceProxy).LastCrmError);
                            session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";

                            if(lcid == 1031)
                            {
                                session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                            }
                            else
                            {
                                session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                            }
                            session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                            return false;
                        }
                    }
                    else
                    {
                        if (lcid == 1031)
                        {
                           session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"]
                                                               + @"{Das Service-Objekt konnte nicht erstellt werden." + Environment.NewLine
                                                                 + serverUrl + Environment.NewLine;
                        }
                        else
                        {
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"]
                                                               + @"{The Service object could not be created." + Environment.NewLine
                                                                 + serverUrl + Environment.NewLine;
                        }
                        session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";
                        if(lcid == 1031)
                        {
                          session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                        }
                        else
                        {
                            session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                        }
                        session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                        return false;
                    }

                }
                catch (Exception ex)
                {
                    // Any exception while building the client ends this route. The message shows
                    // the exception message and type, plus the inner exception's message when
                    // there is one. The full GetExceptionDetails dump goes only to the log.
                    if (lcid == 1031)
                    {
                        session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "Fehler bei der Überprüfen der notwendigen Zugangsdaten" + Environment.NewLine +
                                                        ex.Message + Environment.NewLine +
                                                        "ExceptionType: " + ex.GetType().Name;
                    }
                    else
                    {
                        session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "Error checking the necessary access data" + Environment.NewLine +
                                                        ex.Message + Environment.NewLine +
                                                        "ExceptionType: " + ex.GetType().Name;
                    }
                    session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";

                    if (ex.InnerException != null)
                    {
                        StringBuilder exceptiondetails = GetExceptionDetails(ex);

                        if (lcid == 1031)
                        {
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                            "InnerException-Message: " + ex.InnerException.Message;
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                            "Die Details zu der InnerException befindet sich im Application-Log";
                        }
                        else
                        {
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                            "InnerException-Message: " + ex.InnerException.Message;
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                            "The details of the InnerException can be found in the application log";
                        }
                        sl.Log(EventLogEntryType.Error, "CheckSystemService" + Environment.NewLine +
                                                        exceptiondetails.ToString());
                    }
                    else
                    {
                        sl.Log(EventLogEntryType.Error, "CheckSystemService" + Environment.NewLine +
                                                       ex.Message + Environment.NewLine +
                                                        "ExceptionType: " + ex.GetType().Name);
                    }
                    if(lcid == 1031)
                    {
                      session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                    }
                    else
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                    }
                    session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                    return false;
                }
            }

            // URL route for non-ConnectionString types. With ConnectionString, the block above has
            // either returned or left serviceProxy set, so this block is skipped.
            if (serverUrl != null && crmType != "ConnectionString")
            {
                try
                {
                    System.ServiceModel.Description.ClientCredentials clientCredentials = new System.ServiceModel.Description.ClientCredentials();
                    // Username and password are used only as a pair. Otherwise Windows
                    // authentication uses DefaultNetworkCredentials, the credentials of the
                    // current security context.
                    if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(userPassword))
                    {
                        sl.Log(EventLogEntryType.Information, "CheckSystemService - Url-Check mit Credentials - " + userName);
                        clientCredentials.UserName.UserName = userName;
                        clientCredentials.UserName.Password = userPassword;
                    }
                    else
                    {
                        sl.Log(EventLogEntryType.Information, "CheckSystemService - Url-Check ohne Credentials");
                        clientCredentials.Windows.ClientCredential = System.Net.CredentialCache.DefaultNetworkCredentials;
                    }

                    // TLS 1.2 is set again here because this route doesn't pass through the
                    // connection-string block.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    // The arguments are the organization URL, a null home-realm URI, the client
                    // credentials and null device credentials.
                    serviceProxy = new Microsoft.Xrm.Sdk.Client.OrganizationServiceProxy(serverUrl, null, clientCredentials, null);

                    if (serviceProxy != null)
                    {
                        if(lcid == 1031)
                        {
                            // {\txt_green} shows the success line in the txt_green text style, and
                            // the service URL is echoed on the next line.
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"]
                                                                + @"{\txt_green}Die Service-Url ist erreichbar." + Environment.NewLine
                                                                + serverUrl + Environment.NewLine;
                        }
                        else
                        {
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"]
                                                                + @"{\txt_green}The service url is reachable." + Environment.NewLine
                                                                + serverUrl + Environment.NewLine;
                        }
                        session["CRM_SERVICE_VALID_ICO"] = "Icon_Green";
                    }
                    else
                    {
                        if (lcid == 1031)
                        {
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"]
                                                              + @"{Das Service-Objekt konnte nicht erstellt werden." + Environment.NewLine
                                                              + serverUrl + Environment.NewLine;
                        }
                        else
                        {
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"]
                                                              + @"{The Service object could not be created." + Environment.NewLine
                                                              + serverUrl + Environment.NewLine;
                        }
                        session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";
                        if(lcid == 1031)
                        {
                            session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                        }
                        else
                        {
                            session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                        }
                        session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                        return false;
                    }
                }
                catch (System.ServiceModel.Security.MessageSecurityException ex)
                {
                    // MessageSecurityException and FaultException both derive from
                    // CommunicationException, not from each other. Each is caught separately
                    // before the general Exception, which would otherwise take them.
                    if(lcid == 1031)
                    {
                      session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "Fehler bei der Überprüfen der notwendigen Zugangsdaten - MessageSecurityException" + Environment.NewLine +
                                                    ex.Message;
                    }
                    else
                    {
                        session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "Error checking the necessary access data - MessageSecurityException" + Environment.NewLine +
                                                     ex.Message;
                    }
                    session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";

                    if (ex.InnerException != null)
                    {
                        StringBuilder exceptiondetails = GetExceptionDetails(ex);
                        if (lcid == 1031)
                        {
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                            "InnerException-Message: " + ex.InnerException.Message;
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                           "Die Details zu der InnerException befindet sich im Application-Log";
                        }
                        else
                        {
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                            "InnerException-Message: " + ex.InnerException.Message;
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                           "The details of the InnerException can be found in the application log";
                        }
                        sl.Log(EventLogEntryType.Error, "CheckSystemService - MessageSecurityException" + Environment.NewLine +
                                                         exceptiondetails.ToString());
                    }
                    else
                    {
                        sl.Log(EventLogEntryType.Error, "CheckSystemService - MessageSecurityException" + Environment.NewLine +
                                                         ex.Message);
                    }

                    if(lcid == 1031)
                    {
                       session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                    }
                    else
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                    }
                    session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                    return false;
                }
                catch (System.ServiceModel.FaultException ex)
                {
                    if(lcid == 1031)
                    {
                      session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "Fehler bei der Überprüfen der notwendigen Zugangsdaten - FaultException" + Environment.NewLine +
                                                    ex.Message;
                    }
                    else
                    {
                        session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "Error checking the necessary access data - FaultException" + Environment.NewLine +
                                                     ex.Message;
                    }
                    // For a FaultException the full dump, including Data entries and the fault
                    // code, is always built and logged, whether or not an inner exception exists.
                    StringBuilder exceptiondetails = GetExceptionDetails(ex);
                    if (lcid == 1031)
                    {
                        session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                       "Die Details zu der Exception befindet sich im Application-Log";
                    }
                    else
                    {
                        session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                       "The details of the Exception can be found in the application log";
                    }
                    session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";
                    if (lcid == 1031)
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                    }
                    else
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                    }
                    session["SERVICE_USER_VALID_ICO"] = "Icon_Red";

                    sl.Log(EventLogEntryType.Error, "CheckSystemService - FaultException" + Environment.NewLine +
                                                     exceptiondetails.ToString());

                    return false;
                }
                catch (Exception ex)
                {
                    if(lcid == 1031)
                    {
                      // Any other failure while preparing the proxy reports message and type. When
                      // an inner exception exists, its message is added and the full dump is
                      // logged.
                      session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "Fehler bei der Überprüfen der notwendigen Zugangsdaten" + Environment.NewLine +
                                                    ex.Message + Environment.NewLine +
                                                    "ExceptionType: " + ex.GetType().Name;
                    }
                    else
                    {
                        session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "Error checking the necessary access data" + Environment.NewLine +
                                                    ex.Message + Environment.NewLine +
                                                    "ExceptionType: " + ex.GetType().Name;
                    }
                    session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";

                    if (ex.InnerException != null)
                    { 
                        StringBuilder exceptiondetails = GetExceptionDetails(ex);
                        if (lcid == 1031)
                        {
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                            "InnerException-Message: " + ex.InnerException.Message;
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                        "Die Details zu der InnerException befindet sich im Application-Log";
                        }
                        else
                        {
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                            "InnerException-Message: " + ex.InnerException.Message;
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                        "The details of the InnerException can be found in the application log";
                        }
                        sl.Log(EventLogEntryType.Error, "CheckSystemService" + Environment.NewLine +
                                                        exceptiondetails.ToString());
                    }
                    else
                    {
                        sl.Log(EventLogEntryType.Error, "CheckSystemService" + Environment.NewLine +
                                                        ex.Message + Environment.NewLine +
                                                             "ExceptionType: " + ex.GetType().Name);
                    }
                    if(lcid == 1031)
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                    }
                    else
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                    }
                    session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                    return false;
                }

            }

            // serviceProxy is still null when neither route ran. This happens, for example, for
            // CRMTYPE ConnectionString with an empty CONNECTIONSTRING, or for a URL-based type
            // called with a null serverUrl.
            if (serviceProxy == null)
            {
                if(lcid == 1031)
                {
                    session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "Der Organisation-Service ist NULL." + Environment.NewLine;
                }
                else
                {
                    session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "The organisation service is NULL." + Environment.NewLine;
                }
                session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";
                if(lcid == 1031)
                {
                    session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                }
                else
                {
                    session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                }
                session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                return false;
            }
            else
            {
                try
                {
                    // WhoAmIRequest is the first request this method sends through the proxy, so
                    // wrong credentials or an unreachable server show up here. Success appends a
                    // login message and turns the service icon green.
                    WhoAmIRequest req = new WhoAmIRequest();
                    WhoAmIResponse resp = (WhoAmIResponse)serviceProxy.Execute(req);
                    if (resp != null)
                    {
                        if(lcid == 1031)
                        {
                           session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "Die Anmeldung am CRM war erfolgreich. (WhoAmIRequest)" + Environment.NewLine;
                        }
                        else
                        {
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "The login to the CRM was successful. (WhoAmIRequest)" + Environment.NewLine;
                        }
                        session["CRM_SERVICE_VALID_ICO"] = "Icon_Green";
                    }
                }
                catch (System.ServiceModel.Security.MessageSecurityException mex)
                {
                    if(lcid == 1031)
                    {
                        // A security failure at login shows the inner exception's message when
                        // present and logs the full dump. The user area then reports that further
                        // checks cannot run.
                        session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "MessageSecurityException beim WhoAmIRequest" + Environment.NewLine +
                                                        mex.Message;
                    }
                    else
                    {
                        session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "MessageSecurityException at WhoAmIRequest" + Environment.NewLine +
                                                       mex.Message;
                    }
                    if (mex.InnerException != null)
                    {
                        StringBuilder exceptiondetails = GetExceptionDetails(mex);
                        if (lcid == 1031)
                        {
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                                "InnerException-Message: " + mex.InnerException.Message;
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                                "Die Details zu der Exception befindet sich im Application-Log";
                        }
                        else
                        {
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                           "InnerException-Message: " + mex.InnerException.Message;
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                                "The details of the Exception can be found in the application log";
                        }

                        sl.Log(EventLogEntryType.Error, "CheckSystemService WhoAmIRequest - MessageSecurityException " + Environment.NewLine +
                                                         exceptiondetails.ToString());
                    }
                    else
                    {
                        sl.Log(EventLogEntryType.Error, "CheckSystemService WhoAmIRequest - MessageSecurityException - " + mex.Message);
                    }


                    session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";
                    if(lcid == 1031)
                    {
                       session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                    }
                    else
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                    }
                    session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                    return false;
                }
                catch (System.ServiceModel.FaultException fex)
                {
                    if(lcid == 1031)
                    {
                       session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "FaultException beim WhoAmIRequest" + Environment.NewLine +
                                                        fex.Message;
                    }
                    else
                    {
                        session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "WhoAmIRequest FaultException" + Environment.NewLine +
                                                        fex.Message;
                    }
                    // As with the proxy setup, a FaultException at login always has its full dump
                    // logged, with only a pointer to the log shown in the dialog.
                    StringBuilder exceptiondetails = GetExceptionDetails(fex);
                    if (lcid == 1031)
                    {
                        session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                       "Die Details zu der Exception befindet sich im Application-Log";
                    }
                    else
                    {
                        session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                       "The details of the Exception can be found in the application log";
                    }
                    session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";
                    if (lcid == 1031)
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                    }
                    else
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                    }
                    session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                    sl.Log(EventLogEntryType.Error, "CheckSystemService WhoAmIRequest - FaultException" + Environment.NewLine +
                                                     exceptiondetails.ToString());

                    return false;
                }
                catch (Exception ex)
                {
                    if(lcid == 1031)
                    {
                       // Any other login failure shows message and type, always logs the full
                       // dump, and stops further checks.
                       session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "Fehler beim WhoAmIRequest" + Environment.NewLine +
                                                        ex.Message + Environment.NewLine +
                                                        "ExceptionType: " + ex.GetType().Name;
                    }
                    else
                    {
                        session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + "WhoAmIRequest error" + Environment.NewLine +
                                                        ex.Message + Environment.NewLine +
                                                        "ExceptionType: " + ex.GetType().Name;
                    }
                    session["CRM_SERVICE_VALID_ICO"] = "Icon_Red";
                    StringBuilder exceptiondetails = GetExceptionDetails(ex);
                    if (lcid == 1031)
                    {
                        session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                     "Die Details zu der Exception befindet sich im Application-Log";
                    }
                    else
                    {
                        session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"] + Environment.NewLine +
                                                     "The details of the Exception can be found in the application log";
                    }
                    sl.Log(EventLogEntryType.Error, "CheckSystemService WhoAmIRequest" + Environment.NewLine +
                                                         exceptiondetails.ToString());
                    if(lcid == 1031)
                    {
                      session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                    }
                    else
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + furtherchecks;
                    }
                    session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                    return false;
                }

                // SERVICE_USER_VALID is cleared again, so the user-side texts that follow start
                // fresh once login has succeeded.
                session["SERVICE_USER_VALID"] = string.Empty;

                // Each entity is checked in two stages: metadata retrieval shows the entity
                // exists, then a query shows this account can read it. A failing stage has already
                // appended its own text, so only the icon is set here before returning false.
                if (IsDonauConfigEntityAvailable(session, serviceProxy, lcid))
                {
                    // LicenceKey is the name value looked up in the configuration entity. Only
                    // whether the query runs matters, not how many records match.
                    if (IsConfigDataSet(session, serviceProxy, "LicenceKey", lcid))
                    {
                        if(lcid == 1031)
                        {
                           session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "Der CRM-Service hat Zugriff auf die Konfigurations-Entität." + Environment.NewLine;
                        }
                        else
                        {
                            session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "The CRM service has access to the configuration entity." + Environment.NewLine;
                        }
                        session["SERVICE_USER_VALID_ICO"] = "Icon_Green";
                    }
                    else
                    {
                        session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                        return false;
                    }
                }
                else
                {
                    session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                    return false;
                }

                // Same two-stage pattern for the tapiinterface entity, run only after the
                // configuration entity passed both stages.
                if (IsTapiInterfaceEntityAvailable(session, serviceProxy, lcid))
                {
                    if (IsDataSet(session, serviceProxy, lcid))
                    {
                        if(lcid == 1031)
                        {
                            session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "Der CRM-Service hat Zugriff auf die TapiInterface-Entität." + Environment.NewLine;
                        }
                        else
                        {
                            session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "The CRM service has access to the tapiinterface entity." + Environment.NewLine;
                        }
                        
                        session["SERVICE_USER_VALID_ICO"] = "Icon_Green";
                    }
                    else
                    {
                        session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                        return false;
                    }
                }
                else
                {
                    session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                    return false;
                }

                // The note names SERVICEACCOUNT, not userName. It is added only for URL-based
                // types when a CRM username was given.
                if (crmType != "ConnectionString" && !string.IsNullOrEmpty(userName))
                {
                    if(lcid == 1031)
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "Der Dienst wird mit dem Benutzer '" + session["SERVICEACCOUNT"] + "' installiert."
                                                        + Environment.NewLine;
                    }
                    else
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "The service is installed with the user '" + session["SERVICEACCOUNT"] + "'."
                                                      + Environment.NewLine;
                    }
                    session["SERVICE_USER_VALID_ICO"] = "Icon_Green";
                }

                // When Get-WindowsFeature is not available, the features can't be checked. A note
                // that both are required is appended, but the method does not return false and
                // goes on to the port check.
                if (IsGetWindowsFeatures(session))
                {
					// Each feature check appends its own installed or not-installed line. The
					// first missing feature ends the whole check with false.
					if(!RunPS("Windows-Identity-Foundation", session, lcid))
                    {
                        return false;
                    }

                    if (!RunPS("Web-WebSockets", session, lcid))
                    {
                        return false;
                    }
                }
                else
                {
                    if (lcid == 1031)
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"]
                                + "Die Features 'WebSockets' und 'Windows-Identity-Foundation' sind erforderlich." + Environment.NewLine;
                    }
                    else
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"]
                                + "The Features 'WebSockets' and 'Windows Identity Foundation' are required." + Environment.NewLine;
                    }
                }


                try
                {
                    // CheckWebSocketPort writes its own texts; its result decides the final state
                    // of the user icon.
                    if (!CheckWebSocketPort(session, lcid))
                    {
                        session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                        return false;
                    }
                    session["SERVICE_USER_VALID_ICO"] = "Icon_Green";
                }
                catch (Exception ex)
                {
                    // Unexpected port-check errors are reported in the service text rather than
                    // the user text, while the user icon turns red.
                    if (lcid == 1031)
                    {
                        session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"]
                                + "Die Prüfung des WebSocket-Port ist fehlgeschlagen." + Environment.NewLine
                                + ex.Message;
                    }
                    else
                    {
                        session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"]
                                + "CheckWebSocketPort is failed." + Environment.NewLine
                                + ex.Message;
                    }
                    session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                    return false;
                }

            }

            // Reached only when every check in the else branch passed; the null-proxy branch
            // returns false before this.
            return true;
        }

        /// <summary>
        /// Builds a readable dump of an exception by reflecting over its public properties. Each
        /// non-null property gets its name followed by its value on separate lines. Data entries
        /// are listed for FaultException only. InnerException is expanded recursively between
        /// marker lines. If reading a property throws, the error is logged and the text gathered so
        /// far is returned.
        /// </summary>
        public static StringBuilder GetExceptionDetails(System.Exception ex)
        {
            SysLog sl = new SysLog(new object(), "Application", "CRMTapiManager");

            StringBuilder sb = new StringBuilder();

            try
            {

                sb.AppendLine("ExceptionType: " + ex.GetType().Name);
                sb.AppendLine();
                // GetProperties returns properties in no guaranteed order, so the sections of the
                // dump may appear in any order.
                System.Reflection.PropertyInfo[] pi = ex.GetType().GetProperties();

                foreach (var item in pi)
                {
                    // Calling GetValue on an indexer without index arguments would throw, so
                    // indexers are skipped.
                    if (item.GetIndexParameters().Length == 0) //Keine Indexer die mit [..] referenziert werden
                    {
                        // Null-valued properties are skipped entirely, so a missing InnerException
                        // adds no section and ends the recursion.
                        if (item.GetValue(ex) != null)
                        {

                            // Data is listed only for FaultException, as "key: value" lines; for
                            // other exception types the Data property is left out.
                            if (ex is System.ServiceModel.FaultException && item.Name == "Data")
                            {
                                if (ex.Data != null && ex.Data.Count > 0)
                                {
                                    sb.AppendLine("Data.Count: " + ex.Data.Count);
                                    sb.AppendLine("Name: " + item.Name);
                                    foreach (System.Collections.DictionaryEntry dataItem in ex.Data)
                                    {
                                        // The ?. operators print a null key or value as an empty
                                        // string instead of throwing.
                                        sb.AppendLine(dataItem.Key?.ToString() + ": " + dataItem.Value?.ToString());
                                    }
                                    sb.AppendLine();
                                }

                            }
                            else if (item.Name != "InnerException" && item.Name != "Data")
                            {

                                sb.AppendLine(item.Name);
                                // The format is chosen by the runtime type name of the value.
                                // TargetSite's RuntimeMethodInfo prints only the method name. A
                                // FaultCode prints its Name, and its SubCode's name when present.
                                // Anything unlisted falls back to ToString.
                                switch (item.GetValue(ex).GetType().Name)
                                {
                                    case "String":
                                        sb.AppendLine(item.GetValue(ex).ToString());
                                        break;
                                    case "FaultReason":
                                        sb.AppendLine(((System.ServiceModel.FaultReason)item.GetValue(ex)).ToString());
                                        break;
                                    case "FaultCode":
                                        sb.AppendLine(((System.ServiceModel.FaultCode)item.GetValue(ex)).Name);
                                        if (((System.ServiceModel.FaultCode)item.GetValue(ex)).SubCode != null)
                                        {
                                            sb.AppendLine(Environment.NewLine + "SubCode" + Environment.NewLine + ((System.ServiceModel.FaultCode)item.GetValue(ex)).SubCode.Name);
                                        }
                                        break;
                                    case "RuntimeMethodInfo":
                                        sb.AppendLine(((System.Reflection.MethodInfo)item.GetValue(ex)).Name);
                                        break;
                                    default:
                                        sb.AppendLine(item.GetValue(ex).ToString());
                                        break;

                                }
                                sb.AppendLine();
                            }
                            else if (item.Name == "InnerException")
                            {
                                sb.AppendLine("--------------------------- InnerException Start --------------------------");
                                // Each level of an exception chain adds one nested block between
                                // the start and end markers, built by the same method.
                                sb.AppendLine(GetExceptionDetails(ex.InnerException).ToString());
                                sb.AppendLine("---------------------------- InnerException End ---------------------------");
                                sb.AppendLine();
                            }
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                // A null ex also ends here: GetType throws, the error is logged, and an empty
                // builder is returned.
                sl.Log(EventLogEntryType.Error, "GetExceptionDetails - Exception" + Environment.NewLine +
                                                ex2.Message + Environment.NewLine +
                                                "Type: " + ex2.GetType().Name);
            }

            return sb;
        }

        /// <summary>
        /// Requests the metadata of the configuration entity. True means the request ran without
        /// error. False means the proxy was null, with no message, or the request threw. In that
        /// case a not-present message with the inner or outer exception message is appended to
        /// SERVICE_USER_VALID, and the icon turns red.
        /// </summary>
        public static bool IsDonauConfigEntityAvailable(Session session, Microsoft.Xrm.Sdk.IOrganizationService serviceProxy, int lcid)
        {
            bool isDataSet = false;

            // An absent entity and missing rights both end in the catch blocks, so either produces
            // the "does not exist" text.
            Microsoft.Xrm.Sdk.Messages.RetrieveEntityRequest request = new Microsoft.Xrm.Sdk.Messages.RetrieveEntityRequest
            {
                LogicalName = "donau_configuration",
            };

            try
            {
                if (serviceProxy != null)
                {
                    serviceProxy.Execute(request);
                    isDataSet = true;
                }
            }
            catch (System.ServiceModel.Security.MessageSecurityException mex)
            {
                // A MessageSecurityException prefers its inner exception's message, which usually
                // carries the concrete reason.
                if (mex.InnerException != null)
                {
                    string exceptionmessage = mex.InnerException.Message;
                    if (lcid == 1031)
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "Die Konfigurations-Entität ist nicht vorhanden."
                                                         + Environment.NewLine + exceptionmessage
                                                         + Environment.NewLine + "ExceptionType: MessageSecurityException"
                                                         + Environment.NewLine;
                    }
                    else
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "The configuration entity does not exist."
                                                      + Environment.NewLine + exceptionmessage
                                                      + Environment.NewLine + "ExceptionType: MessageSecurityException"
                                                      + Environment.NewLine;
                    }
                }

                else
                {
                    if (lcid == 1031)
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "Die Konfigurations-Entität ist nicht vorhanden."
                                                        + Environment.NewLine + mex.Message
                                                        + Environment.NewLine + "ExceptionType: MessageSecurityException"
                                                        + Environment.NewLine;
                    }
                    else
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "The configuration entity does not exist."
                                                        + Environment.NewLine + mex.Message
                                                        + Environment.NewLine + "ExceptionType: MessageSecurityException"
                                                        + Environment.NewLine;
                    }
                }
                session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
            }
            catch (Exception ex)
            {
                // Any other exception reports message and type name in the same not-present
                // wording.
                if (lcid == 1031)
                {
                    session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"]
                                                    + "Die Konfigurations-Entität ist nicht vorhanden." + Environment.NewLine
                                                    + ex.Message
                                                    + Environment.NewLine + "ExceptionType: " + ex.GetType().Name
                                                    + Environment.NewLine;
                }
                else
                {
                    session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"]
                                                  + "The configuration entity does not exist." + Environment.NewLine
                                                  + ex.Message
                                                  + Environment.NewLine + "ExceptionType: " + ex.GetType().Name
                                                  + Environment.NewLine;
                }
                session["SERVICE_USER_VALID_ICO"] = "Icon_Red";


            }
            return isDataSet;
        }

        /// <summary>
        /// Same metadata probe as for the configuration entity, applied to the tapiinterface
        /// entity, with its own messages.
        /// </summary>
        public static bool IsTapiInterfaceEntityAvailable(Session session, Microsoft.Xrm.Sdk.IOrganizationService serviceProxy, int lcid)
        {
            bool isDataSet = false;

            Microsoft.Xrm.Sdk.Messages.RetrieveEntityRequest request = new Microsoft.Xrm.Sdk.Messages.RetrieveEntityRequest
            {
                LogicalName = "donau_tapiinterface",
            };

            try
            {
                if (serviceProxy != null)
                {
                    serviceProxy.Execute(request);
                    isDataSet = true;
                }
            }
            catch (System.ServiceModel.Security.MessageSecurityException mex)
            {
                // The inner exception's message is preferred when present; otherwise the outer
                // message is used.
                if (mex.InnerException != null)
                {
                    string exceptionmessage = mex.InnerException.Message;
                    if (lcid == 1031)
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "Die TapiInterface-Entität ist nicht vorhanden."
                                                        + Environment.NewLine + exceptionmessage
                                                        + Environment.NewLine + "ExceptionType: MessageSecurityException"
                                                        + Environment.NewLine;
                    }
                    else
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "The tapiinterface entity is not present."
                                                        + Environment.NewLine + exceptionmessage
                                                        + Environment.NewLine + "ExceptionType: MessageSecurityException"
                                                        + Environment.NewLine;
                    }
                }

                else
                {
                    if (lcid == 1031)
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "Die TapiInterface-Entität ist nicht vorhanden."
                                                        + Environment.NewLine + mex.Message
                                                        + Environment.NewLine + "ExceptionType: MessageSecurityException"
                                                        + Environment.NewLine;
                    }
                    else
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "The tapiinterface entity is not present."
                                                        + Environment.NewLine + mex.Message
                                                        + Environment.NewLine + "ExceptionType: MessageSecurityException"
                                                        + Environment.NewLine;
                    }
                }
                session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
            }
            catch (Exception ex)
            {
                if (lcid == 1031)
                {
                    session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"]
                                                    + "Die TapiInterface-Entität ist nicht vorhanden." + Environment.NewLine
                                                    + ex.Message
                                                    + Environment.NewLine + "ExceptionType: " + ex.GetType().Name
                                                    + Environment.NewLine;
                }
                else
                {
                    session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"]
                                                + "The tapiinterface entity is not present" + Environment.NewLine
                                                + ex.Message
                                                + Environment.NewLine + "ExceptionType: " + ex.GetType().Name
                                                + Environment.NewLine;
                }

                session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
            }
            return isDataSet;
        }

        /// <summary>
        /// Runs a FetchXML query on the configuration entity, filtering the name attribute with
        /// 'like' against the given name. A FaultException or any other exception appends a
        /// no-access message and turns the icon red.
        /// </summary>
        private static bool IsConfigDataSet(Session session, Microsoft.Xrm.Sdk.IOrganizationService serviceProxy, string name, int lcid)
        {
            bool isDataSet = false;

            // SecurityElement.Escape turns XML-special characters into entities, so a'b becomes
            // a&apos;b and the name keeps the single-quoted value attribute well-formed.
            string fetchxml = "<fetch mapping='logical' version='1.0'>" +
                                                "<entity name='donau_configuration'>" +
                                                "<attribute name='donau_name' />" +
                                                "<filter>" +
                                                "<condition attribute='donau_name' operator='like' value='" + System.Security.SecurityElement.Escape(name) + "' />" +
                                                "</filter>" +
                                                "</entity>" +
                                                "</fetch>";

            try
            {
                if (serviceProxy != null)
                {
                    var fetchExpression = new Microsoft.Xrm.Sdk.Query.FetchExpression(fetchxml);

                    // The returned collection is discarded: true means only that the query ran
                    // under this account, even when no record matches.
                    serviceProxy.RetrieveMultiple(fetchExpression);
                    isDataSet = true;
                }
            }
            catch (FaultException fex)
            {
                // A FaultException is reported as missing access, and the text asks the user to
                // check password and access rights.
                if (fex.InnerException != null)
                {
                    string exceptionmessage = fex.InnerException.Message;
                    if (lcid == 1031)
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "Der CRM-Service hat keinen Zugriff auf die Konfigurations-Entität."
                                                        + Environment.NewLine + exceptionmessage + Environment.NewLine + "ExceptionType:: FaultException"
                                                        + Environment.NewLine + "Überprüfen Sie bitte das Passwort und die Zugriffsrechte."
                                                        + Environment.NewLine;
                    }
                    else
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "The CRM service does not have access to the configuration entity."
                                                        + Environment.NewLine + exceptionmessage
                                                        + Environment.NewLine + "ExceptionType:: FaultException"
                                                        + Environment.NewLine + "Please check the password and the access rights."
                                                        + Environment.NewLine;
                    }
                }
                else
                {
                    if (lcid == 1031)
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "Der CRM-Service hat keinen Zugriff auf die Konfigurations-Entität."
                                                        + Environment.NewLine + fex.Message + Environment.NewLine + "ExceptionType:: FaultException"
                                                        + Environment.NewLine + "Überprüfen Sie bitte das Passwort und die Zugriffsrechte."
                                                        + Environment.NewLine;
                    }
                    else
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "The CRM service does not have access to the configuration entity."
                                                       + Environment.NewLine + fex.Message + Environment.NewLine + "ExceptionType:: FaultException"
                                                       + Environment.NewLine + "Please check the password and the access rights."
                                                       + Environment.NewLine;
                    }
                }
                session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
            }
            catch (Exception ex)
            {
                if (lcid == 1031)
                {
                    session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "Der CRM-Service hat keinen Zugriff auf die Konfigurations-Entität."
                                                     + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: "
                                                     + ex.GetType().Name + Environment.NewLine;
                }
                else
                {
                    session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "The CRM service does not have access to the configuration entity."
                                                    + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: "
                                                    + ex.GetType().Name + Environment.NewLine;
                }
                session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
            }
            return isDataSet;
        }

        /// <summary>
        /// Runs a fixed FetchXML query on the tapiinterface entity for records whose configtype is
        /// like '1', with the same success rule and messages as IsConfigDataSet.
        /// </summary>
        private static bool IsDataSet(Session session, Microsoft.Xrm.Sdk.IOrganizationService serviceProxy, int lcid)
        {
            bool isDataSet = false;

            string fetchxml = @"<fetch mapping='logical' version='1.0' ><entity name='donau_tapiinterface'><filter type='and' ><condition value='1' attribute='donau_configtype' operator='like' /></filter></entity></fetch>";

            try
            {
                if (serviceProxy != null)
                {
                    var fetchExpression = new Microsoft.Xrm.Sdk.Query.FetchExpression(fetchxml);

                    // Only whether the query runs matters; the number of records returned is not
                    // inspected.
                    serviceProxy.RetrieveMultiple(fetchExpression);
                    isDataSet = true;
                }
            }
            catch (FaultException fex)
            {
                if (fex.InnerException != null)
                {
                    string exceptionmessage = fex.InnerException.Message;
                    if (lcid == 1031)
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "Der CRM-Service hat keinen Zugriff auf die TapiInterface-Entität."
                                                       + Environment.NewLine + exceptionmessage + Environment.NewLine + "ExceptionType:: FaultException"
                                                       + Environment.NewLine + "Überprüfen Sie bitte das Passwort und die Zugriffsrechte."
                                                       + Environment.NewLine;
                    }
                    else
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "The CRM service does not have access to the tapiinterface entity."
                                                       + Environment.NewLine + exceptionmessage + Environment.NewLine + "ExceptionType:: FaultException"
                                                       + Environment.NewLine + "Please check the password and the access rights."
                                                       + Environment.NewLine;
                    }
                }
                else
                {
                    if (lcid == 1031)
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "Der CRM-Service hat keinen Zugriff auf die TapiInterface-Entität."
                                                     + Environment.NewLine + fex.Message + Environment.NewLine + "ExceptionType:: FaultException"
                                                     + Environment.NewLine + "Überprüfen Sie bitte das Passwort und die Zugriffsrechte."
                                                     + Environment.NewLine;
                    }
                    else
                    {
                        session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "The CRM service does not have access to the tapiinterface entity."
                                                    + Environment.NewLine + fex.Message + Environment.NewLine + "ExceptionType:: FaultException"
                                                    + Environment.NewLine + "Please check the password and the access rights."
                                                    + Environment.NewLine;
                    }
                }
                session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
            }
            catch (Exception ex)
            {
                if (lcid == 1031)
                {
                    session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "Der CRM-Service hat keinen Zugriff auf die TapiInterface-Entität."
                                                 + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: "
                                                 + ex.GetType().Name + Environment.NewLine;
                }
                else
                {
                    session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "The CRM service does not have access to the tapiinterface entity."
                                                + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: "
                                                + ex.GetType().Name + Environment.NewLine;
                }
                session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
            }
            return isDataSet;
        }

        /// <summary>
        /// Runs get-command in a new PowerShell instance and looks for a command whose string form
        /// is exactly Get-WindowsFeature. Returns false both when the command is not found and when
        /// PowerShell fails. In the failure case it also appends the error and turns the user icon
        /// red.
        /// </summary>
        private static bool IsGetWindowsFeatures(Session session)
        {
            try
            {
                using (PowerShell ps = PowerShell.Create())
                {

                    string command = "get-command";

                    ps.AddScript(command);
                    // Invoke returns every available command. The comparison is ordinal and
                    // case-sensitive on each result's string form.
                    var results = ps.Invoke();

                    for (int i = 0; i < results.Count; i++)
                    {
                        if (results[i].ToString() == "Get-WindowsFeature")
                        {
                            return true;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
				session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "IsGetWindowsFeatures" + ex.Message + Environment.NewLine;
                session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                return false;
            }
            return false;
        }

        /// <summary>
        /// Asks Get-WindowsFeature whether one named feature is installed. It appends an installed
        /// or not-installed line and returns true only for an installed feature. Exceptions append
        /// the message, turn the icon red and return false.
        /// </summary>
        private static bool RunPS(string feature, Session session, int lcid)
        {
            bool Valid = false;

            try
            {
                using (PowerShell ps = PowerShell.Create())
                {

                    // Single quotes are doubled so the name stays inside PowerShell's
                    // single-quoted string: a'b becomes 'a''b'. A null feature becomes an empty
                    // string. The pipeline keeps installed features and outputs only their names.
                    string command = @"Get-WindowsFeature '" + (feature ?? string.Empty).Replace("'", "''") + @"' | ? {$_.Installed -match ""True""} | Select -exp Name";

                    ps.AddScript(command);
                    var results = ps.Invoke();

                    // Exactly one result equal to the requested name counts as installed. Zero
                    // results, for a feature that isn't installed or a name that doesn't exist,
                    // count as not installed, as does more than one result.
                    if (results.Count == 1 && results[0].ToString() == feature)
                    {
                        if(lcid == 1031)
                        {
                            session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + feature + " ist installiert" + Environment.NewLine;
                        }
                        else
                        {
                            session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + feature + " is installed" + Environment.NewLine;
                        }
                        Valid = true;
                    }
                    else
                    {
                        if (lcid == 1031)
                        {
                            session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + feature + " ist nicht installiert" + Environment.NewLine;
                        }
                        else
                        {
                            session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + feature + " is not installed" + Environment.NewLine;
                        }
                        session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                        Valid = false;
                    }
                }
                return Valid;
            }
            catch (Exception ex)
            {
                session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "RunPS" + ex.Message + Environment.NewLine;
                session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                return false;
            }
        }

        /// <summary>
        /// Only tests that REGCRMTAPIWEBSOCKETPORT is non-empty; the value is never parsed or
        /// probed as a port. A non-empty value appends a manual-setup notice to CRM_SERVICE_VALID
        /// and returns true. An empty value appends a message to SERVICE_USER_VALID, turns that
        /// icon red and returns false.
        /// </summary>
        private static bool CheckWebSocketPort(Session session, int lcid)
        {
            string portwebsocket;
            portwebsocket = session["REGCRMTAPIWEBSOCKETPORT"];
		
            try
            {

                // With port 8080, for example, the service text gains "Websocket port 8080 must be
                // set up manually" in the chosen language, and the check still passes.
                if (!string.IsNullOrEmpty(portwebsocket))
                {
                        if (lcid == 1031)
                        {
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"]
                                                           + "Der Websocket-Port " + portwebsocket + " muss manuell eingerichtet werden." + Environment.NewLine
                                                           + "Eine Beschreibung dazu steht im Installationshandbuch." + Environment.NewLine;
                        }
                        else
                        {
                            session["CRM_SERVICE_VALID"] = session["CRM_SERVICE_VALID"]
                                                          + "Websocket port " + portwebsocket + " must be set up manually." + Environment.NewLine
                                                          + "For a description, see the Installation Guide." + Environment.NewLine;
                        }
                }
                else
                {
                        if (lcid == 1031)
                        {
                            session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "Der WebSocket-Port ist leer";
                        }
                        else
                        {
                            session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "The WebSocket-Port is empty";
                        }
                        session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                        return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                if (lcid == 1031)
                {
                    // Any exception is reported with the port value, message and type name in the
                    // user text, and the check fails.
                    session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "Der WebSocket-Port " + portwebsocket
                                                    + " ist nicht verfügbar." + Environment.NewLine
                                                    + ex.Message + Environment.NewLine
                                                    + "ExceptionType: " + ex.GetType().Name + Environment.NewLine;
                }
                else
                {
                    session["SERVICE_USER_VALID"] = session["SERVICE_USER_VALID"] + "The WebSocket port " + portwebsocket
                                                + " is not available." + Environment.NewLine
                                                + ex.Message + Environment.NewLine
                                                + "ExceptionType: " + ex.GetType().Name + Environment.NewLine;
                }
                session["SERVICE_USER_VALID_ICO"] = "Icon_Red";
                return false;
            }
        }
    }
}
