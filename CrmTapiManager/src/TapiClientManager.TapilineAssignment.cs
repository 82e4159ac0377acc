/*
 * Maps tapilines to CRM users and keeps the user lookup on donau_tapiinterface records in step.
 * GetTapiUserFromLine takes the user of the first client registered on a line, and
 * GetTapiUserDomainName reads that systemuser's domainname. UnsignTapiline clears the lookup only
 * while it still points at the given user, whereas AssignTapiline sets it unconditionally. All
 * four public methods catch and log their exceptions, so callers only ever see an empty Guid, an
 * empty string or an unchanged record. The nested types are small data holders for popup size,
 * prefix settings, incall search metadata, licence type and phone number items.
 */
using CrmTapiManager.Properties;
using Torvarix.SysTools;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace CrmTapiManager
{
    public partial class TapiClientManager
    {
        /// <summary>
        /// Height comes before width in the constructor, so new PopupSize(300, 400) means 300 high
        /// and 400 wide.
        /// </summary>
        public struct PopupSize
        {
            public int Height;
            public int Width;

            public PopupSize(int height, int width)
            {
                this.Height = height;
                this.Width = width;
            }
        }

        public struct StandardDaten
        {
            public string landeskennzahl;
            public string auslandsvorwahl;
            public string inlandsvorwahl;
            public string ortsvorwahl;
        }
        /// <summary>
        /// Passes the socket that is to be closed on to event handlers; it is fixed at construction
        /// and exposed read-only.
        /// </summary>
        public class CloseClientSocketEventArgs : EventArgs
        {
            private Socket clientSocket;

            public CloseClientSocketEventArgs(Socket sock)
            {
                clientSocket = sock;
            }

            public Socket ClientSocket => clientSocket;
        }

        /// <summary>
        /// Logical name of an entity together with the names of its primary id and primary name
        /// attributes.
        /// </summary>
        public struct IncallFetchInfos
        {
            public string EntityName;
            public string PrimaryIdAttribute;
            public string PrimaryNameAttribute;
        }
        public struct IncallPhonefields
        {
            public int Typecode;
            public List<string> AvailablePhoneFields;
            public bool Statecode;
        }

        public enum LizenzType
        {
            /// <summary>
            /// Demoversion
            /// </summary>
            Demoversion,
            /// <summary>
            /// Vollversion
            /// </summary>
            Vollversion
        }

        /// <summary>
        /// Plain int constants, 1 and 2, so they compare directly with integer set-type values.
        /// </summary>
        public static class StandardDatenSetType
        {
            public const int Standard = 1;
            public const int Location = 2;
        }

        public struct TelephonNumberItems
        {
            public Guid Id;
            public int Typecode;
        }

        /// <summary>
        /// Returns Guid.Empty when the line is unknown, has no clients, its first client has an
        /// empty UserID, or the lookup throws. The warning is logged for the first three cases; an
        /// exception is logged as an error instead.
        /// </summary>
        public Guid GetTapiUserFromLine(string tapiline)
        {
            Guid userId = Guid.Empty;
            try
            {
                LineDaten linedaten;
                if (GetLine(tapiline, out linedaten))
                {
                    // Only index 0 is read, so when several clients share a line, the first one in
                    // the list decides the user.
                    if (linedaten.Clients.Count > 0)
                        userId = linedaten.Clients[0].UserID;
                }
                if (userId == Guid.Empty)
                {
                    WriteLog(EventLogEntryType.Warning, "Der Tapiline " + tapiline + " wurde kein TAPI-Benutzer zugewiesen", 1, 23360);
                }
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "GetTapiUserFromLine - Exception - " + ex.Message + " - ExceptionType: " + ex.GetType().Name + Environment.NewLine + "Der Active - Directory - Benutzername zu der Tapiline " + tapiline + " kann nicht ermittelt werden", 0, 23350);
            }

            return userId;
        }

        /// <summary>
        /// Returns an empty string when the retrieve fails. A missing or null domainname value also
        /// throws on the indexer or ToString, which the catch logs, and the result stays empty.
        /// </summary>
        public string GetTapiUserDomainName(Guid userId)
        {
            string domainname = string.Empty;

            try
            {
                ColumnSet columnSet = new ColumnSet(new string[] { "domainname" });
                Entity user = this.organizationService.Retrieve("systemuser", userId, columnSet);

                if (user != null)
                    domainname = user.Attributes["domainname"].ToString();
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "GetTapiUserDomainName - Exception - " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
            }
            return domainname;
        }

        /// <summary>
        /// Clears donau_benutzerid only while it still references userId, so a line that has
        /// already been handed to someone else keeps its new owner. For example, if the record
        /// points at user B and the call passes user A, nothing is written and an info entry is
        /// logged.
        /// </summary>
        public void UnsignTapiline(string tapiline, Guid datasetId, Guid userId)
        {
            try
            {
                // An empty dataset id makes the method do nothing, not even log.
                if (datasetId != Guid.Empty)
                {
                    // The current owner is read first. The update below uses a fresh Entity
                    // holding only the id, so only the lookup field is sent.
                    Entity current = organizationService.Retrieve("donau_tapiinterface", datasetId, new ColumnSet(new string[] { "donau_benutzerid" }));
                    EntityReference currentUser = current.GetAttributeValue<EntityReference>("donau_benutzerid");

                    Entity ds = new Entity("donau_tapiinterface")
                    {
                        ["donau_tapiinterfaceid"] = datasetId
                    };

                    //rectify datasets
                    if (currentUser != null && currentUser.Id != Guid.Empty)
                    {
                        if (currentUser.Id == userId)
                        {
                            //unset userId
                            ds["donau_benutzerid"] = null;
                            organizationService.Update(ds);

                            WriteLog(EventLogEntryType.Information, "UnsignTapiline - Tapi-Nutzer von Tapiline " + tapiline + " entfernt");
                        }
                        else
                        {
                            WriteLog(EventLogEntryType.Information, "UnsignTapiline -  Der Tapi-Nutzer von der Tapiline " + tapiline + " wurde nicht entfernt, weil diese Tapiline schon einem anderen Benutzer zugewiesen wurde.");
                        }
                    }
                    else
                    {
                        WriteLog(EventLogEntryType.Information, "UnsignTapiline - Der Tapi-Nutzer von der Tapiline " + tapiline + " wurde nicht entfernt, weil nicht vorhanden");
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "UnsignTapiline " + tapiline + " - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Overwrites donau_benutzerid with a systemuser reference without checking the previous
        /// owner. If either id is empty, nothing happens and nothing is logged.
        /// </summary>
        public void AssignTapiline(string tapiline, Guid datasetId, Guid userId)
        {
            try
            {
                if (datasetId != Guid.Empty && userId != Guid.Empty)
                {
                    Entity ds = new Entity("donau_tapiinterface")
                    {
                        ["donau_tapiinterfaceid"] = datasetId,
                        ["donau_benutzerid"] = new EntityReference("systemuser", userId)
                    };
                    organizationService.Update(ds);

                    WriteLog(EventLogEntryType.Information, "AssignTapiline - Tapi-Nutzer für die Tapiline " + tapiline + " zu neuem Tapi-Interface-Datensatz hinzugefügt");
                }
            }
            catch (Exception ex)
            {
                WriteLog(EventLogEntryType.Error, "AssignTapiline " + tapiline + " - Exception" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
            }
        }
    }

}
