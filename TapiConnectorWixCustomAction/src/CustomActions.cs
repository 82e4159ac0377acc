/*
 * Windows Installer custom actions that set up and remove a dedicated Windows event log with its
 * source, and that turn a password property into reversible AES cipher text and back. The setup
 * action creates the source and log, then enlarges the log through ChangeEventLogOverflowAction.
 * The remove action deletes the source and drops the log only when a second source is absent. The
 * encrypt action reads UCCXPASSWORD and writes Base64 text to UCCXPASSWORD_E, and the decrypt
 * action reverses it; both rely on Encrypt and Decrypt deriving key and IV the same way from the
 * same password and salt. Progress and errors go to a SysLog writer bound to the Application log.
 */
using Torvarix.SysTools;
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Diagnostics;
using System.Security.Cryptography;

namespace TapiConnectorWixCustomAction
{
    /// <summary>
    /// Holds only static entry points with no shared state; each action builds its own SysLog.
    /// </summary>
    public class CustomActions
    {
        /// <summary>
        /// Reports Failure to the installer when the source cannot be created or the log cannot be
        /// resized.
        /// </summary>
        [CustomAction] //Setup
        public static ActionResult CustomAction1(Session session)
        {
            // Messages go to the Application log, which exists before the dedicated log is
            // created.
            SysLog sl = new SysLog(new object(), "Application", "CRMTapiConnector");
            String logString;

            try
            {
                // The branch runs when either the log or the source is missing; if both exist
                // nothing changes and the action succeeds.
                if (!EventLog.Exists("CRM Tapi Interface") || !EventLog.SourceExists("CRM Tapi Connector"))
                {
                    try
                    {
                        // Creating the source also creates the log when it is absent. Any
                        // exception from this call or from the resize below lands in the inner
                        // catches and returns Failure.
                        EventLog.CreateEventSource("CRM Tapi Connector", "CRM Tapi Interface");
                        // Must follow CreateEventSource, because ChangeEventLogOverflowAction does
                        // nothing while the log does not exist.
                        ChangeEventLogOverflowAction("CRM Tapi Interface");
                        System.DateTime dt = System.DateTime.Now;
                        dt = dt.ToLocalTime();
                        logString = dt.ToString() + " - TapiConnectorSetup - Eventprotokoll CRM Tapi Interface mit Source CRM Tapi Connector angelegt" + Environment.NewLine;
                        sl.Log(EventLogEntryType.Information, logString, 0, 0);
                    }
                    catch (System.Security.SecurityException e)
                    {
                        System.DateTime dt = System.DateTime.Now;
                        dt = dt.ToLocalTime();
                        string sString = dt.ToString() + " - TapiConnectorSetup - CostumAction1 - SecurityException" + Environment.NewLine + "Source: " + e.Source + Environment.NewLine + e.Message + Environment.NewLine + "StackTrace: " + e.StackTrace + Environment.NewLine;
                        sl.Log(EventLogEntryType.Error, sString);

                        return ActionResult.Failure;
                    }
                    catch (Exception e)
                    {
                        System.DateTime dt = System.DateTime.Now;
                        dt = dt.ToLocalTime();
                        string sString = dt.ToString() + " - TapiConnectorSetup - CostumAction1 - CreateEventSource" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine;
                        sl.Log(EventLogEntryType.Error, sString);

                        return ActionResult.Failure;
                    }
                }

                return ActionResult.Success;
            }
            catch (System.Security.SecurityException e)
            {
                System.DateTime dt = System.DateTime.Now;
                dt = dt.ToLocalTime();
                string sString = dt.ToString() + " - TapiConnectorSetup - CostumAction1 - SecurityException" + Environment.NewLine + "Source: " + e.Source + Environment.NewLine + e.Message + Environment.NewLine + "StackTrace: " + e.StackTrace + Environment.NewLine;
                sl.Log(EventLogEntryType.Error, sString);

                return ActionResult.Failure;
            }
            catch (Exception e)
            {
                System.DateTime dt = System.DateTime.Now;
                dt = dt.ToLocalTime();
                string sString = dt.ToString() + " - TapiConnectorSetup - CostumAction1" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name + Environment.NewLine;
                sl.Log(EventLogEntryType.Error, sString);

                return ActionResult.Failure;
            }
        }


        /// <summary>
        /// The source is deleted first and the log only afterwards, and only when no source named
        /// CRM Tapi Manager is registered, so a log still used by that other source is kept.
        /// </summary>
        [CustomAction] //Remove
        public static ActionResult CustomAction2(Session session)
        {
            SysLog sl = new SysLog(new object(), "Application", "CRMTapiConnector");
            String logString;

            try
            {
                if (EventLog.Exists("CRM Tapi Interface"))
                {
                    if (EventLog.SourceExists("CRM Tapi Connector"))
                    {
                        EventLog.DeleteEventSource("CRM Tapi Connector");
                    }

                    // SourceExists looks in all logs, so a CRM Tapi Manager source registered
                    // under any log keeps this one. EventLog.Delete removes the log together with
                    // any sources still in it.
                    if (!EventLog.SourceExists("CRM Tapi Manager"))
                    {
                        EventLog.Delete("CRM Tapi Interface");
                        System.DateTime dt = System.DateTime.Now;
                        dt = dt.ToLocalTime();
                        logString = dt.ToString() + " - TapiConnectorSetup - Eventprotokoll CRM Tapi Interface gelöscht" + Environment.NewLine;
                        sl.Log(EventLogEntryType.Information, logString, 0, 0);
                    }
                }

                return ActionResult.Success;

            }
            catch (Exception e)
            {
                DateTime dt = System.DateTime.Now;
                dt = dt.ToLocalTime();
                string errorString = dt.ToString() + " - TapiConnectorSetup - CostumAction2" + Environment.NewLine + e.Message;
                sl.Log(EventLogEntryType.Error, errorString);

                return ActionResult.Failure;
            }
        }


        public static void ChangeEventLogOverflowAction(string logName)
        {
            // Does nothing when the log is missing.
            if (EventLog.Exists(logName))
            {
                EventLog efLog = new EventLog(logName);
                // The current retention value is read and passed back unchanged; with
                // OverwriteAsNeeded the retention argument does not decide which entries are
                // overwritten.
                int tmpRetendationDays = efLog.MinimumRetentionDays;
                // 51200 KB / 1024 = 50 MB.
                efLog.MaximumKilobytes = 51200; //50 MB
                efLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, tmpRetendationDays);
            }
        }


        /// <summary>
        /// Always returns Success, so a failed encryption is only logged and does not stop the
        /// installation; in that case UCCXPASSWORD_E keeps whatever value it had.
        /// </summary>
        [CustomAction]
        public static ActionResult CustomActionEncryptUCCXPw(Session session)
        {
            SysLog sl = new SysLog(new object(), "Application", "CRMTapiConnector");

            sl.Log(EventLogEntryType.Information, "Start CustomActionEncryptUCCXPw", 0, 0);

            try
            {
                string uccxPassword = session["UCCXPASSWORD"];
                string uccxUsername = session["UCCXUSERNAME"];

                sl.Log(EventLogEntryType.Information, "CustomActionEncryptUCCXPw - Registryeinträge aus Session geholt", 0, 0);

                // User name and password must both be non-empty; otherwise UCCXPASSWORD_E is
                // cleared so no earlier cipher text remains.
                if (!String.IsNullOrEmpty(uccxUsername) && !String.IsNullOrEmpty(uccxPassword))
                {
                    sl.Log(EventLogEntryType.Information, "CustomActionEncryptUCCXPw - Das UCCX Passwort soll verschlüsselt werden.", 0, 0);

                    // Encrypt catches its own errors and signals them with an empty string, which
                    // the check below turns into an error entry.
                    string encryptPassword = Encrypt<AesManaged>(value: uccxPassword, password: "passwort", salt: "salt");

                    if (!String.IsNullOrEmpty(encryptPassword))
                    {
                        sl.Log(EventLogEntryType.Information, "CustomActionEncryptUCCXPw - Das UCCX Passwort wurde verschlüsselt.", 0, 0);

                        session["UCCXPASSWORD_E"] = encryptPassword;

                        sl.Log(EventLogEntryType.Information, "CustomActionEncryptUCCXPw - Das UCCX Passwort wurde verschlüsselt in der Registry abgelegt.", 0, 0);
                    }
                    else
                    {
                        sl.Log(EventLogEntryType.Error, "CustomActionEncryptUCCXPw - Das UCCX Passwort konnte nicht verschlüsselt werden.");
                    }
                }
                else
                {
                    session["UCCXPASSWORD_E"] = string.Empty;
                }


            }
            catch (System.Reflection.TargetInvocationException e)
            {
                if (e.InnerException != null)
                {
                    sl.Log(EventLogEntryType.Error, "TapiConnectorSetup - CustomActionEncryptUCCXPw - TargetInvocationException" + Environment.NewLine + e.Message + Environment.NewLine + "StackTrace: " + e.StackTrace + Environment.NewLine + "InnerException:" + e.InnerException.Message);
                }
                else
                {
                    sl.Log(EventLogEntryType.Error, "TapiConnectorSetup - CustomActionEncryptUCCXPw - TargetInvocationException" + Environment.NewLine + e.Message + Environment.NewLine + "StackTrace: " + e.StackTrace);
                }
            }
            catch (Exception e)
            {
                sl.Log(EventLogEntryType.Error, "TapiConnectorSetup - CustomActionEncryptUCCXPw - Exception" + Environment.NewLine + e.Message + Environment.NewLine + "ExceptionType: " + e.GetType().Name);
            }

            return ActionResult.Success;
        }


        /// <summary>
        /// Reverses CustomActionEncryptUCCXPw and gets the original text back only when Encrypt and
        /// Decrypt use the same algorithm, password and salt. Always returns Success.
        /// </summary>
        [CustomAction]
        public static ActionResult CustomActionDecryptUCCXPw(Session session)
        {
            SysLog sl = new SysLog(new object(), "Application", "CRMTapiConnector");
            sl.Log(EventLogEntryType.Information, "Start CustomActionDecryptUCCXPw", 0, 0);

            try
            {
                if (!String.IsNullOrEmpty(session["UCCXPASSWORD_E"]))
                {
                    // On a failed decryption Decrypt returns an empty string, so UCCXPASSWORD ends
                    // up empty rather than holding cipher text.
                    session["UCCXPASSWORD"] = Decrypt<AesManaged>(text: session["UCCXPASSWORD_E"], password: "passwort", salt: "salt");
                    sl.Log(EventLogEntryType.Information, "CustomActionDecryptUCCXPw - UCCX Passwort entschlüsselt", 0, 0);
                }
                else
                {
                    // An empty cipher text leaves UCCXPASSWORD without a value.
                    session["UCCXPASSWORD"] = null;
                }
            }
            catch (Exception e)
            {
                sl.Log(EventLogEntryType.Error, "TapiConnectorSetup - CustomActionDecryptUCCXPw - Exception" + Environment.NewLine + e.Message + Environment.NewLine + "ExeptionType: " + e.GetType().Name);
            }

            return ActionResult.Success;
        }


        // Encrypt string
        public static string Encrypt<T>(string value, string password, string salt) where T : SymmetricAlgorithm, new()
        {
            // Encrypts value with T keyed through PBKDF2 and returns Base64, or an empty string on
            // any error; callers treat empty as failure.
            SysLog sl = new SysLog(new object(), "Application", "CRMTapiConnector");
            sl.Log(EventLogEntryType.Information, "Start Encrypt", 0, 0);

            try
            {
                // Rfc2898DeriveBytes applies PBKDF2 with its default iteration count. The salt is
                // taken as UTF-16 bytes, two per character, and the constructor rejects salts
                // under 8 bytes, so the salt string needs at least 4 characters.
                Rfc2898DeriveBytes passwordBytes = new Rfc2898DeriveBytes(password, System.Text.Encoding.Unicode.GetBytes(salt));
                sl.Log(EventLogEntryType.Information, "Function: Encrypt - Bytes erstellt", 0, 0);
                // new T() goes through reflection, so a throwing constructor surfaces as
                // TargetInvocationException, handled below.
                SymmetricAlgorithm algorithm = new T();
                // Key and IV are consecutive slices of one derived stream, key first. For
                // AesManaged the defaults are KeySize 256 and BlockSize 128, giving 32 key bytes
                // followed by 16 IV bytes. Decrypt must draw them in the same order to get the
                // same values.
                var keyBytes = passwordBytes.GetBytes(algorithm.KeySize / 8);
                var ivBytes = passwordBytes.GetBytes(algorithm.BlockSize / 8);
                var encryptor = algorithm.CreateEncryptor(keyBytes, ivBytes);
                sl.Log(EventLogEntryType.Information, "Function: Encrypt - Encryptor erstellt", 0, 0);
                using (var dataStream = new System.IO.MemoryStream())
                {
                    // The inner usings close the writer and CryptoStream before ToArray, which
                    // flushes the final padded block; reading earlier would lose the last block.
                    // MemoryStream.ToArray still works after the stream is closed.
                    using (var cryptoStream = new CryptoStream(dataStream, encryptor, CryptoStreamMode.Write))
                    using (var textWriter = new System.IO.StreamWriter(cryptoStream, System.Text.Encoding.Unicode))
                    {
                        // Text is written as UTF-16. For example, a 5-character password is 10
                        // bytes plus any byte-order mark, padded to one 16-byte AES block, so the
                        // result is 24 Base64 characters.
                        textWriter.Write(value);
                    }
                    sl.Log(EventLogEntryType.Information, "Function: Encrypt - verschlüsseltes Passwort erstellt", 0, 0);
                    return Convert.ToBase64String(dataStream.ToArray());
                }
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                if (e.InnerException != null)
                {
                    sl.Log(EventLogEntryType.Error, "TapiConnectorSetup - Encrypt - TargetInvocationException" + Environment.NewLine + e.Message + Environment.NewLine + "StackTrace: " + e.StackTrace + Environment.NewLine + "InnerException:" + e.InnerException.Message);
                }
                else
                {
                    sl.Log(EventLogEntryType.Error, "TapiConnectorSetup - Encrypt - TargetInvocationException" + Environment.NewLine + e.Message + Environment.NewLine + "StackTrace: " + e.StackTrace);
                }
                return string.Empty;

            }
            catch (Exception e)
            {
                sl.Log(EventLogEntryType.Error, "TapiConnectorSetup - Encrypt - Exception" + Environment.NewLine + e.Message + Environment.NewLine + "ExeptionType: " + e.GetType().Name);
                return string.Empty;

            }
        }


        // Decrypt string   
        public static string Decrypt<T>(string text, string password, string salt) where T : SymmetricAlgorithm, new()
        {


            // Mirrors Encrypt with the same derivation order, algorithm and UTF-16 text. Returns
            // an empty string on any error, such as null text, input that is not Base64
            // (FormatException), or a wrong key or damaged data, which usually fails the padding
            // check with CryptographicException.
            SysLog sl = new SysLog(new object(), "Application", "CRMTapiConnector");
            try
            {
                Rfc2898DeriveBytes passwordBytes = new Rfc2898DeriveBytes(password, System.Text.Encoding.Unicode.GetBytes(salt));
                SymmetricAlgorithm algorithm = new T();
                var keyBytes = passwordBytes.GetBytes(algorithm.KeySize / 8);
                var ivBytes = passwordBytes.GetBytes(algorithm.BlockSize / 8);
                var decryptor = algorithm.CreateDecryptor(keyBytes, ivBytes);
                using (var dataStream = new System.IO.MemoryStream(Convert.FromBase64String(text)))
                using (var cryptoStream = new CryptoStream(dataStream, decryptor, CryptoStreamMode.Read))
                using (var textReader = new System.IO.StreamReader(cryptoStream, System.Text.Encoding.Unicode))
                {
                    // ReadToEnd pulls every block through the decryptor, so padding is checked and
                    // stripped at the end of the stream.
                    return textReader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                sl.Log(EventLogEntryType.Error, "TapiConnectorSetup - Decrypt - Exception" + Environment.NewLine + e.Message + Environment.NewLine + "ExeptionType: " + e.GetType().Name);
                return string.Empty;

            }
        }


    }
}
