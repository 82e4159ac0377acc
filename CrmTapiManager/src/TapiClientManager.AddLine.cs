/*
 * Registers phone lines and their clients in the shared TapiLines and ConnectorLines dictionaries,
 * and builds the CRM organization service that the rest of the class uses. AddLineTapiInterface
 * holds the TapiLines lock while it checks the CRM user. It then either stores a new LineDaten or
 * merges the client into an existing line through GetLine and UpdateLineTapiInterface.
 * CheckTapiConnector and AddLineTapiConnector key ConnectorLines by host and by line name under
 * the ConnectorLines lock, and SearchConnectorHost matches on the stored host. QuitAllUsers pushes
 * a reconnect fault to every client socket. An AddSystemService overload must set
 * organizationService before AddLineTapiInterface handles a user with a non-empty UserID.
 */
using Torvarix.SysTools;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using Microsoft.Xrm.Sdk.Messages;
using CrmTapiManager.Properties;

namespace CrmTapiManager
{
	public partial class TapiClientManager
	{
		/// <summary>
		/// Returns true unless the CRM lookup or the line handling throws; error tells the caller
		/// whether the line was really stored or merged. Worked cases: a disabled user gives true,
		/// error true and an empty addlineResult. A new line gives true and error false. A failure
		/// while merging into an existing line still gives true, but error is true and the
		/// exception text is in addlineResult.
		/// </summary>
		public bool AddLineTapiInterface(ClientKey userKey, bool lineLicensed, out string addlineResult, out bool error)
		{
			// The label passed to each ShowAllIncallSocketInfo call marks its checkpoint in this
			// method, so log output can be matched to the step that produced it.
			ShowAllIncallSocketInfo("AddLineTapiInterface - 1");
			WriteLog(EventLogEntryType.Information,
				"AddLineTapiInterface - Name: " + userKey.Name + Environment.NewLine +
				"Tapiline: " + userKey.Tapiline + Environment.NewLine +
				"Groesse des TAPI-Popups: " + userKey.popupdaten.popupwidth.ToString() + "x" + userKey.popupdaten.popupheight.ToString() + Environment.NewLine +
				"lizensiert: " + lineLicensed.ToString(), 4, 4600);

			#region "-- Socket Initialisierung --"

			// The socket is looked up by line and user and stored on userKey before the lock is
			// taken. The key appended to an existing line's Clients further down therefore carries
			// this socket, which may be null.
			Socket incallSocket = GetIncallSocket(userKey.Tapiline, userKey.UserID);
			userKey.incallSocket = incallSocket;

			if (userKey.incallSocket != null)
			{
				WriteLog(EventLogEntryType.Information, "AddLineTapiInterface - Name: " + userKey.Name + " - IncallSocket - Connected: " + userKey.incallSocket.Connected.ToString());
			}
			else
			{
				WriteLog(EventLogEntryType.Information, "AddLineTapiInterface - Name: " + userKey.Name + " - IncallSocket ist null", 4);
			}

			#endregion

			// Reuses a service already on the key; otherwise it asks GetUserService for one and
			// leaves the key unchanged if none comes back. Any exception here is only logged, and
			// registration goes on.
			try
			{
				if (userKey.userService != null)
				{
					WriteLog(EventLogEntryType.Information,
						"AddLineTapiInterface - Crm-UserService2011 != null" + Environment.NewLine +
						"Tapiline: " + userKey.Tapiline + Environment.NewLine, 6);
				}
				else
				{
					IOrganizationService userService = GetUserService(userKey.UserID);
					if (userService != null)
					{
						userKey.userService = userService;
					}
				}
			}
			catch (Exception ex3)
			{
				WriteLog(EventLogEntryType.Error, "AddLineTapiInterface - CrmUserService" + Environment.NewLine +
					ex3.Message + Environment.NewLine +
					"ExceptionType: " + ex3.GetType().Name + Environment.NewLine);
			}

			// error starts true and is cleared only on the success paths below, so any path that
			// skips them reports an error.
			error = true;

			// Eine Rückmeldung mit Text soll in jedem Fall vorhanden sein
			addlineResult = string.Empty;

			ShowAllIncallSocketInfo("AddLineTapiInterface - 1a");

			// The finally below releases TapiLines on every path, including the early return in
			// the Add catch and exceptions not caught here (only SoapException is handled).
			Monitor.Enter(TapiLines);
			// Monitor locks are reentrant, so GetLine and UpdateLineTapiInterface can lock
			// TapiLines again from inside this block without blocking.
			try
			{

			ShowAllIncallSocketInfo("AddLineTapiInterface - 1b");

			string tapiline = userKey.Tapiline;
			string username = userKey.Name;

			// Only the isdisabled attribute is requested for the systemuser.
			ColumnSet nameCols = new ColumnSet("isdisabled");

			bool result;

			try
			{
				bool userIsDisabled;
				// An empty UserID skips the CRM call and treats the user as enabled; otherwise
				// organizationService must already be set by AddSystemService.
				if (userKey.UserID != Guid.Empty)
				{
					// The cast assumes the retrieved systemuser carries "isdisabled"; a missing
					// attribute throws KeyNotFoundException, which is caught by the inner handler
					// only if it happens inside it, so here it escapes the method.
					userIsDisabled = (bool)organizationService.Retrieve("systemuser", userKey.UserID, nameCols).Attributes["isdisabled"];
				}
				else
				{
					userIsDisabled = false;
				}

				// A disabled user is not registered, yet result is true; error stays true and
				// addlineResult stays empty.
				if (userIsDisabled)
				{
					WriteLog(EventLogEntryType.Information,
						"AddLineTapiInterface - UserId: " + userKey.UserID.ToString() + Environment.NewLine +
						"Dieser User wurde deaktiviert. Er wird deshalb nicht im TapiManager angemeldet.");
					result = true;
				}
				else
				{
					try
					{
						#region "--- TapiLines.Add(newLineDaten) ---"
						// Built from userKey with the licence flag. It is stored only when the
						// line is new, or passed to UpdateLineTapiInterface when a client with the
						// same TapiInterfaceDataSetId is already on the line.
						LineDaten newLineDaten = new LineDaten(userKey)
						{
							licensed = lineLicensed
						};

						ShowIncallSocketInfo(newLineDaten, "AddLineTapiInterface - newLineDaten 1");

						ShowAllIncallSocketInfo("AddLineTapiInterface - 1c");

						// The check and the Add below both run under the TapiLines lock, so no
						// other locker can insert the same key between them.
						if (TapiLines.ContainsKey(tapiline) == false)
						{
							// tapiline was copied from userKey.Tapiline at entry; the two differ
							// only if the key's Tapiline is changed elsewhere in the meantime.
							if (tapiline != userKey.Tapiline)
							{
								WriteLog(EventLogEntryType.Information, "AddLineTapiInterface - Key: " + tapiline + " - userKey.Tapiline: " + userKey.Tapiline);
							}

							try
							{
								TapiLines.Add(tapiline, newLineDaten);
								WriteLog(EventLogEntryType.Information, "AddLineTapiInterface - Tapiline " + tapiline + " zu Dictionary hinzugefügt");
								error = false;
							}
							catch (Exception ex1)
							{
								addlineResult = ex1.Message;
								WriteLog(EventLogEntryType.Error, "AddLineTapiInterface - Tapiline: " + tapiline + " sollte zu Dictionary hinzugefügt werden - " + addlineResult);
								error = false;
								// Returns with error false, so callers only see the failure
								// through the false result and addlineResult.
								return false;
							}

							// The line is stored either way; the licence flag changes only the
							// message returned to the caller.
							if (lineLicensed)
							{
								addlineResult = "Die Tapiline " + Environment.NewLine + tapiline + Environment.NewLine + "wurde im Tapi-Manager angemeldet und lizensiert.";
								WriteLog(EventLogEntryType.Information, "AddLineTapiInterface - Die Tapiline " + tapiline + " aus dem CRM-TapiInterface wurde im TapiManager lizensiert.");
							}
							else
							{
								WriteLog(EventLogEntryType.Information, "AddLineTapiInterface - CrmTapiManager - Demoversion" + Environment.NewLine +
									"Die Tapiline " + tapiline + " ist nicht lizensiert und kann deshalb nicht angemeldet werden.");
								addlineResult = "Demoversion: Die Tapiline " + Environment.NewLine + tapiline + Environment.NewLine + "wurde im Tapi-Manager nicht angemeldet." + Environment.NewLine;
							}
						}

						else
						{
							ShowAllIncallSocketInfo("AddLineTapiInterface - 2");
							try
							{
								LineDaten tempLineDaten;
								// If GetLine does not find the line, nothing is merged, error is
								// still cleared and addlineResult stays empty.
								if (GetLine(tapiline, out tempLineDaten))
								{
									bool tapiIntefaceDataSetIdExists = false;

									// The loop does not stop at the first match, so every client
									// with the same TapiInterfaceDataSetId triggers its own update
									// with newLineDaten. In this case addlineResult is left empty.
									for (int i = 0; i < tempLineDaten.Clients.Count; i++)
									{
										if (tempLineDaten.Clients[i].TapiInterfaceDataSetId == userKey.TapiInterfaceDataSetId)
										{
											StringBuilder exists = new StringBuilder("AddLineTapiInterface - Der Datensatz mit Id " + userKey.TapiInterfaceDataSetId + " ist bereits vorhanden" + Environment.NewLine);
											exists.AppendLine("Name der Tapiline: " + userKey.Name + " - Tapi-Benutzer: " + userKey.UserID + " - Tapiline: " + userKey.Tapiline);
											exists.AppendLine("Groesse des TAPI-Popups - UserKey: " + userKey.popupdaten.popupwidth.ToString() + "x" + userKey.popupdaten.popupheight.ToString());
											if (tempLineDaten.Clients[i].incallSocket != null)
											{
												exists.AppendLine("Incall-Socket - Connected: " + tempLineDaten.Clients[i].incallSocket.Connected.ToString());
											}
											WriteLog(EventLogEntryType.Information, exists.ToString(), 5);

											ShowAllIncallSocketInfo("AddLineTapiInterface - 3a");
											UpdateLineTapiInterface(tapiline, newLineDaten, "AddlineTapiInterface - neue Linedaten");

											ShowAllIncallSocketInfo("AddLineTapiInterface - 3b");
											tapiIntefaceDataSetIdExists = true;
										}
									}

									// With no matching data set, userKey joins the existing line's
									// clients and the whole line is written back with
									// UpdateLineTapiInterface.
									if (tapiIntefaceDataSetIdExists == false)
									{
										WriteLog(EventLogEntryType.Information, "AddLineTapiInterface - Der Datensatz mit Id " + userKey.TapiInterfaceDataSetId +
											" ist noch nicht vorhanden - soll angelegt werden" + Environment.NewLine +
											"Name der Tapiline: " + userKey.Name + " - Tapi-Benutzer: " + userKey.UserID + " - Tapiline: " + userKey.Tapiline, 5);

										tempLineDaten.Clients.Add(userKey);
										// The client is appended even when the line is unlicensed;
										// only the returned text differs.
										if (lineLicensed)
										{
											WriteLog(EventLogEntryType.Information, "AddLineTapiInterface - Zu der Tapiline " + tapiline + " wird ein weiterer TAPI-Benutzer hinzugefügt - Name der Tapiline: " + username);
											addlineResult = "Zu der Tapiline " + tapiline + " wird ein weiterer TAPI-Benutzer hinzugefügt" + Environment.NewLine +
												"Name der Tapiline: " + username;
										}
										else
										{
											WriteLog(EventLogEntryType.Information, "AddLineTapiInterface - Die Tapiline " + tapiline + " kann nicht angemeldet und lizensiert werden.");
											addlineResult = "Der Datensatz fuer die Tapiline " + Environment.NewLine + tapiline + Environment.NewLine + "konnte nicht angemeldet und lizensiert werden";
										}
										ShowAllIncallSocketInfo("AddLineTapiInterface - 4a");
										UpdateLineTapiInterface(tapiline, tempLineDaten, "AddlineTapiInterface - alte Linedaten");

										ShowAllIncallSocketInfo("AddLineTapiInterface - 4b");
									}
								}
								error = false;
							}
							catch (Exception ex2)
							{
								// The exception text becomes the caller's addlineResult and error
								// is set, while result is still set to true afterwards.
								WriteLog(EventLogEntryType.Error, "AddLineTapiInterface - Tapiline-Daten aktualisieren" + Environment.NewLine +
									ex2.Message + Environment.NewLine + "ExceptionType: " + ex2.GetType().Name + Environment.NewLine);
								addlineResult = ex2.Message;
								error = true;
							}
							ShowAllIncallSocketInfo("AddLineTapiInterface - 5");
						}

						// Reached for both a new and an existing line; only an exception escaping
						// the branches above turns result to false.
						result = true;
						#endregion
					}
					catch (Exception ex)
					{
						// error is left as it was here: true, unless the Add had already cleared
						// it before the exception.
						WriteLog(EventLogEntryType.Error, "AddLineTapiInterface - Tapiline: " + tapiline + Environment.NewLine +
							ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
						result = false;
					}
				}
			}
			catch (SoapException ex)
			{
				// Only SoapException is caught at this level, which covers a failing systemuser
				// Retrieve.
				WriteLog(EventLogEntryType.Error, "GetUserService - SoapException: " + userKey.Tapiline + Environment.NewLine +
					ex.Detail.InnerText + Environment.NewLine);
				result = false;
			}

			return result;
			}
			finally
			{
				Monitor.Exit(TapiLines);
			}
		}

		/// <summary>
		/// Returns the stored LineDaten for the key, or default(LineDaten) when the line is not
		/// registered, so callers have to test for that default.
		/// </summary>
		public LineDaten GetLineDatenFromTapiline(string tapiline)
		{
			LineDaten lineDaten = default(LineDaten);

			if (TapiLines.ContainsKey(tapiline))
			{
				return TapiLines[tapiline];
			}
			else
			{
				return lineDaten;
			}
		}

		/// <summary>
		/// überprüft, ob ein TapiConnector von diesem Host schon einmal angemeldet war
		/// </summary>
		public bool CheckTapiConnector(string remoteEndpoint, Socket s, out Socket oldSocket)
		{
			// Returns true when no ConnectorLines entry has this host as its ServerIP. The host is
			// the endpoint text before the first colon; for example, server1:5000 gives server1.
			bool newTapiConnector = true;
			string connectorHost = remoteEndpoint.Split(':')[0];

			Monitor.Enter(ConnectorLines);
			// The entry keyed by host records the connector socket s and the host as ServerIP,
			// which is what SearchConnectorHost later matches on.
			ConnectorLineDaten newLineDaten = new ConnectorLineDaten()
			{
				ConnectorSocket = s,
				CallerNumber = string.Empty,
				ServerIP = connectorHost,
			};

			// A known host gets its entry added or replaced with the new socket, while oldSocket
			// hands back the socket stored before.
			if (SearchConnectorHost(connectorHost, out oldSocket) == true)
			{
				WriteLog(EventLogEntryType.Information, "CheckTapiConnector - Ein TapiConnector von " + connectorHost + " war schon einmal angemeldet");

				if (!ConnectorLines.ContainsKey(connectorHost))
				{
					ConnectorLines.Add(connectorHost, newLineDaten);
				}
				else
				{
					ConnectorLines[connectorHost] = newLineDaten;
					WriteLog(EventLogEntryType.Information, "CheckTapiConnector - Ein TapiConnector von " + connectorHost + " ist bereits angemeldet - Aktualisiert");
				}

				newTapiConnector = false;
			}
			else
			{
				WriteLog(EventLogEntryType.Information, "CheckTapiConnector - Ein TapiConnector von " + connectorHost + " ist noch nicht angemeldet");

				// For an unknown host, an existing entry under the same key is left unchanged;
				// such an entry can only exist if its ServerIP differs from the host.
				if (!ConnectorLines.ContainsKey(connectorHost))
				{
					ConnectorLines.Add(connectorHost, newLineDaten);
				}
			}

			StringBuilder lineNames = new StringBuilder();
			lineNames.AppendLine("angemeldete Tapi-Connectoren (und Lines)");

			// Lists every key, host names and line names alike, because both share ConnectorLines.
			foreach (string key in ConnectorLines.Keys)
			{
				lineNames.AppendLine(key);
			}

			WriteLogEventTrigger(lineNames.ToString(), string.Empty, "general");

			Monitor.Exit(ConnectorLines);

			return newTapiConnector;
		}

		/// <summary>
		/// sucht, ob ein bestimmter Host schon einmal angemeldet war
		/// </summary>
		public bool SearchConnectorHost(string serverIP, out Socket oldSocket)
		{
			// Linear scan over the values that returns the first match. Entries added by
			// AddLineTapiConnector leave ServerIP out of their initializer, so matches come from
			// entries stored by CheckTapiConnector, which calls this while holding the lock.
			bool result = false;
			oldSocket = null;

			foreach (ConnectorLineDaten cld in ConnectorLines.Values)
			{
				if (cld.ServerIP == serverIP)
				{
					oldSocket = cld.ConnectorSocket;
					result = true;
					break;
				}
			}
			return result;
		}

		public string GetOutcallProtNumber(string calledNumber, string prefixAmt)
		{
			// bspw. wird die Amtsholung 0 vor der Rufnummer gewählt - prefixAmt ist 0
			// dann soll nur die Rufnummer ohne 0 in der Historie landen
			if (!string.IsNullOrEmpty(prefixAmt))
			{
				// Only a leading prefix is stripped: with prefixAmt 0, 0301234 becomes 301234,
				// while 3010 stays unchanged.
				if (calledNumber.StartsWith(prefixAmt))
				{
					return calledNumber.Substring(prefixAmt.Length);
				}
				else
				{
					return calledNumber;
				}
			}
			else
			{
				return calledNumber;
			}
		}

		/// <summary>
		/// neue Line in das Dictionary "ConnectorLines" aufnehmen
		/// </summary>
		public bool AddLineTapiConnector(TapiAction tapiActionObj, Socket connectorSocket)
		{
			// The ConnectorLines lock is held for the whole registration, including the CRM user
			// data set check, and is released on both return paths.
			Monitor.Enter(ConnectorLines);
			bool return_value;

			string remoteEndpoint = string.Empty;
			string logString = "AddLineTapiConnector";
			try
			{
				// Any exception while reading the remote endpoint, such as on a closed socket,
				// leaves remoteEndpoint empty. The method then returns false below without
				// registering the line.
				remoteEndpoint = connectorSocket.RemoteEndPoint.ToString();
				logString += " - RemoteEndpoint: " + remoteEndpoint + Environment.NewLine;
			}
			catch (Exception ex)
			{
				WriteLog(EventLogEntryType.Error, "AddLineTapiConnector - RemoteEndPoint" + Environment.NewLine +
					ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
			}

			if (remoteEndpoint == string.Empty)
			{
				WriteLog(EventLogEntryType.Information,
					"AddLineTapiConnector - RemoteEndpoint ist nicht verfügbar" + Environment.NewLine +
					"Der Socket wird geschossen" + Environment.NewLine, 6);
				Monitor.Exit(ConnectorLines);
				return false;
			}

			#region "--- Tapiline aus Dictionary ConnectorLines anlegen ---"
			try
			{
				ConnectorLineDaten newLineDaten = new ConnectorLineDaten()
				{
					ConnectorSocket = connectorSocket,
					CallerNumber = tapiActionObj.CallerNumber,
				};

				// Keyed by the line name, so a reconnect of the same line overwrites the earlier
				// socket and caller number; both branches return true.
				if (ConnectorLines.ContainsKey(tapiActionObj.CurrLinename) == false)
				{
					ConnectorLines.Add(tapiActionObj.CurrLinename, newLineDaten);
					logString += "Die Tapiline " + tapiActionObj.CurrLinename + " wurde vom TapiConnector angemeldet.";
					return_value = true;
				}
				else
				{
					logString += "Die Tapiline " + tapiActionObj.CurrLinename + " wurde bereits vom TapiConnector angemeldet - Update";
					ConnectorLines[tapiActionObj.CurrLinename] = newLineDaten;
					return_value = true;
				}

				WriteLog(EventLogEntryType.Information, logString, 5);
			}
			catch (Exception ex)
			{
				WriteLog(EventLogEntryType.Error, "AddLineTapiConnector" + Environment.NewLine + ex.Message);
				return_value = false;
			}

			try
			{
				// Makes sure the line has a user data set at LocationDataSetId; a failure here is
				// only logged and does not change the returned value.
				if (isUserDataSet(tapiActionObj.CurrLinename) == false)
				{
					NewUserDataSet(tapiActionObj.CurrLinename, LocationDataSetId);
				}
			}
			catch (Exception exNewUser)
			{
				WriteLog(EventLogEntryType.Error, "isUserDataSet - ExceptionType: " + exNewUser.GetType().Name + Environment.NewLine + exNewUser.Message + Environment.NewLine +
					"Es konnte nicht ermittelt werden, ob der Benutzerdatensatz für die Tapiline " + tapiActionObj.CurrLinename + " schon angelegt wurde.");
			}

			Monitor.Exit(ConnectorLines);
			#endregion

			return return_value;
		}

		public int GetLineTapiConnectorCount()
		{
			// Counts host entries from CheckTapiConnector as well as lines.
			return ConnectorLines.Count;
		}

		public bool IsConnectorLine(string linename)
		{
			bool result = false;

			Monitor.Enter(ConnectorLines);

			// Also true for a connector host name, because hosts and line names share the
			// dictionary's keys.
			if (ConnectorLines.ContainsKey(linename))
			{
				result = true;
			}

			Monitor.Exit(ConnectorLines);

			return result;
		}

		/// <summary>
		/// sendet allen Clients die Nachricht: fault - reconnect
		/// </summary>
		public bool QuitAllUsers()
		{
			// One fault message with the command reconnect is serialized once, and the same buffer
			// is sent to every client socket of every line.
			TapiAction quitTapiClienten = new TapiAction(this._eventLogLogging)
			{
				Type = TapiActionType.fault,
				Command = "reconnect",
				ErrorMsg = "Der CrmTapiManager wurde beendet",
			};
			byte[] quitTapiClientenBuffer = quitTapiClienten.GetBuffer();

			foreach (LineDaten ld in TapiLines.Values)
			{
				for (int j = 0; j < ld.Clients.Count; j++)
				{
					// Clients without an incall socket are skipped.
					if (ld.Clients[j].incallSocket != null)
					{
						try
						{
							Socket sender;
							sender = ld.Clients[j].incallSocket;
							// The send buffer is sized to the message before each send.
							sender.SendBufferSize = quitTapiClientenBuffer.Length;
							sender.Send(quitTapiClientenBuffer);
							WriteLog(EventLogEntryType.Information, "QuitAllUsers gesendet", 5);
						}
						catch (ObjectDisposedException oex)
						{
							// A disposed socket is logged at information level, and the loop moves
							// on to the next client.
							WriteLog(EventLogEntryType.Information, "QuitAllUsers - ObjectDisposedException" + Environment.NewLine + oex.Message, 6);
						}
						catch (SocketException sex)
						{
							// Resets reported with code 10054 are not logged; any other socket
							// error is logged with its code.
							if (sex.ErrorCode != 10054)
							{
								// Die vorhandene Verbindung wurde vom Remotehost geschlossen
								WriteLog(EventLogEntryType.Error, "QuitAllUsers - SocketException" + Environment.NewLine +
									"Tapiline: " + ld.Clients[j].Tapiline + Environment.NewLine +
									sex.Message + Environment.NewLine + "ErrorCode: " + sex.ErrorCode.ToString() + Environment.NewLine);
							}
						}
						catch (Exception ex4)
						{
							WriteLog(EventLogEntryType.Error, "QuitAllUsers" + Environment.NewLine +
								"Tapiline: " + ld.Clients[j].Tapiline + Environment.NewLine +
								ex4.Message + Environment.NewLine + "ExceptionType: " + ex4.GetType().Name + Environment.NewLine);
						}
					}
				}
			}
			// Always true, because send failures for single clients are only logged.
			return true;
		}

		/// <summary>
		/// Baut den Service bspw. für WhoAmIRequest() t.a.c. auf
		/// </summary>
		public bool AddSystemService(string orgUniqueName, Uri serverUrl, string username, string password)
		{
			// Builds an OrganizationServiceProxy from the URL and checks it with WhoAmI; returns
			// false for a null URL or for any exception.
			bool serviceOk = false;
			WriteLog(EventLogEntryType.Information, "AddSystemService - Uri: " + serverUrl, 0);

			// Stored before the URL is checked, so they are kept even when no service is built.
			this._username = username;
			this._password = password;

			if (serverUrl != null)
			{
				try
				{
					ClientCredentials cc = new ClientCredentials();

					// If either the user name or the password is missing, the process's default
					// Windows credentials are used instead of the given pair.
					if ((string.IsNullOrEmpty(username)) || (string.IsNullOrEmpty(password)))
					{
						cc.Windows.ClientCredential = CredentialCache.DefaultNetworkCredentials;
						WriteLog(EventLogEntryType.Information, "AddSystemService - mit DefaultNetworkCredentials");
					}
					else
					{
						cc.UserName.UserName = username;
						cc.UserName.Password = password;
						WriteLog(EventLogEntryType.Information, "AddSystemService - mit UserCredentials");
					}

					// This setting is process-wide and replaces the protocol selection for every
					// later connection in the process.
					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; // damit die Onlineanmeldung (online.dynamics.com) funktioniert
					// organizationService, _serviceUri and _crmServiceStart are replaced before
					// the WhoAmI check, so they hold the new proxy even if that check throws and
					// false is returned.
					this.organizationService = new OrganizationServiceProxy(serverUrl, null, cc, null);
					_serviceUri = serverUrl;
					_crmServiceStart = DateTime.Now;

					WriteLog(EventLogEntryType.Information, "AddSystemService - OrganizationService erstellt");

					WhoAmIRequest inCallRequest = new WhoAmIRequest();
					WhoAmIResponse inCallResponse = (WhoAmIResponse)this.organizationService.Execute(inCallRequest);

					if (inCallResponse != null)
					{
						// Without a given name, the organization id in N format (32 hex digits)
						// becomes OrgUniqueName.
						if (!string.IsNullOrEmpty(orgUniqueName))
						{
							OrgUniqueName = orgUniqueName;
						}
						else
						{
							OrgUniqueName = inCallResponse.OrganizationId.ToString("N"); // Ohne Bindestriche
						}

						WriteLog(EventLogEntryType.Information,
							"AddSystemService - WhoAmIRequest erfolgreich - UseId: " + inCallResponse.UserId.ToString() +
							" - OrgId: " + inCallResponse.OrganizationId.ToString() + " - OrgUniqueName: " + OrgUniqueName);
					}

					// Set whenever Execute does not throw, even if the response is null and
					// OrgUniqueName is left unchanged.
					serviceOk = true;
				}
				catch (InvalidOperationException ex)
				{
					WriteLog(EventLogEntryType.Error, "AddSystemService - InvalidOperationException" + Environment.NewLine +
						ex.Message);
				}
				catch (Exception ex)
				{
					WriteLog(EventLogEntryType.Error, "AddSystemService - Exception" + Environment.NewLine +
						ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
				}
			}

			return serviceOk;
		}

		/// <summary>
		/// Connects through CrmServiceClient and returns true only if no LastCrmError is reported
		/// and WhoAmI succeeds. statusbuilder collects the connection details and is logged only at
		/// the end, so the early returns skip that log.
		/// </summary>
		public bool AddSystemService(string orgUniqueName, string connectionString)
		{
			bool serviceOk = false;
			// Stored before the empty check; an empty string builds nothing and returns false
			// after logging an empty status.
			this._connectionString = connectionString;

			StringBuilder statusbuilder = new StringBuilder();

			if (!string.IsNullOrEmpty(connectionString))
			{
				try
				{
					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; // damit die Onlineanmeldung (online.dynamics.com) funktioniert
					organizationService = new Microsoft.Xrm.Tooling.Connector.CrmServiceClient(connectionString);
					_crmServiceStart = DateTime.Now;

					statusbuilder.AppendLine("AddSystemService - mit ConnectionString erfolgreich");
					// A non-empty LastCrmError means the client failed to connect without
					// throwing; the method returns false, but organizationService keeps the failed
					// client.
					if (!string.IsNullOrEmpty(((Microsoft.Xrm.Tooling.Connector.CrmServiceClient)organizationService).LastCrmError))
					{
						string lastErr = ((Microsoft.Xrm.Tooling.Connector.CrmServiceClient)organizationService).LastCrmError;
						WriteLog(EventLogEntryType.Error, "LastCrmError: " + lastErr);
						return false;
					}

					if (((Microsoft.Xrm.Tooling.Connector.CrmServiceClient)organizationService).CrmConnectOrgUriActual != null)
					{
						statusbuilder.AppendLine("AddSystemService - AbsoluteUri: " + ((Microsoft.Xrm.Tooling.Connector.CrmServiceClient)organizationService).CrmConnectOrgUriActual.AbsoluteUri);
					}

					// For OAuth the signed-in user id is recorded; for any other type, just the
					// type name.
					if (((Microsoft.Xrm.Tooling.Connector.CrmServiceClient)organizationService).ActiveAuthenticationType == Microsoft.Xrm.Tooling.Connector.AuthenticationType.OAuth)
					{
						if (((Microsoft.Xrm.Tooling.Connector.CrmServiceClient)organizationService).OAuthUserId != null)
						{
							statusbuilder.AppendLine("AddSystemService mit ConnectionString - OAuthUserId: " +
								((Microsoft.Xrm.Tooling.Connector.CrmServiceClient)organizationService).OAuthUserId);
						}
						else
						{
							statusbuilder.AppendLine("AddSystemService mit ConnectionString - OAuthUserId is null");
						}
					}
					else
					{
						statusbuilder.AppendLine("AddSystemService - AuthenticationType: " +
							((Microsoft.Xrm.Tooling.Connector.CrmServiceClient)organizationService).ActiveAuthenticationType.ToString());
					}

					try
					{
						WhoAmIRequest inCallRequest = new WhoAmIRequest();
						WhoAmIResponse inCallResponse = (WhoAmIResponse)organizationService.Execute(inCallRequest);

						if (inCallResponse != null)
						{
							statusbuilder.AppendLine("AddSystemService (connectionString) - WhoAmIRequest erfolgreich - UseId: " + inCallResponse.UserId.ToString() +
								" - OrgId: " + inCallResponse.OrganizationId.ToString());

							// An explicit name wins; otherwise the unique name reported by the
							// connected client is used.
							if (!string.IsNullOrEmpty(orgUniqueName))
							{
								OrgUniqueName = orgUniqueName;
							}
							else
							{
								// OrgUniqueName über ConnectedOrgUniqueName
								OrgUniqueName = ((Microsoft.Xrm.Tooling.Connector.CrmServiceClient)organizationService).ConnectedOrgUniqueName;
							}
						}
					}
					catch (Exception ex)
					{
						// A failed WhoAmI aborts with false before OrgUniqueName is set.
						WriteLog(EventLogEntryType.Error, "AddSystemService - WhoAmIRequest - Exception" + Environment.NewLine +
							ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
						return false;
					}

					statusbuilder.AppendLine("AddSystemService - OrgUniqueName: " + OrgUniqueName);

					serviceOk = true;
				}
				catch (InvalidOperationException ex)
				{
					WriteLog(EventLogEntryType.Error, "AddSystemService (connectionString) - InvalidOperationException" + Environment.NewLine +
						ex.Message);
				}
				catch (Exception ex)
				{
					WriteLog(EventLogEntryType.Error, "AddSystemService (connectionString) - Exception" + Environment.NewLine +
						ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
				}
			}

			WriteLog(EventLogEntryType.Information, statusbuilder.ToString());

			return serviceOk;
		}
	}
}
