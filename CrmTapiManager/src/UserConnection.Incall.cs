/*
 * Handles an incoming call on a TAPI line. The call is registered in the line's call table and the
 * line, the caller's own line (when the caller number belongs to another line) and the connected
 * clients are logged. Then the caller number is converted, a number search runs, an inbound
 * protocol record may be created, and the code decides whether the popup is suppressed.
 * CheckNoPopup is called by ProcessConnectorIncall before the search. The changed line state goes
 * back to the shared store through UpdateLineTapiInterface, several times and partly under
 * lock(this). Nearly every failure is caught and logged, and processing goes on where the catch
 * allows.
 */
using Torvarix.SysTools;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace CrmTapiManager
{
	partial class UserConnection
	{
		/// <summary>
		/// prüfen, ob noPopup für den Anrufer gesetzt ist
		/// </summary>
		/// <param name="callerNumber">Nummer des Anrufers</param>
		/// <param name="tapiline">Tapiline</param>
		/// <param name="noPopup">Option NoPopup aus dem Tapi Interface</param>
		private bool CheckNoPopup(string callerNumber, string tapiline, string noPopup)
		{
			// The result starts as false and is only ever set to true. An exception anywhere in
			// the parsing is logged and also yields false.
			bool noPopupForCaller = false;
			try
			{
				// An empty option or an empty caller number returns false without any parsing. The
				// option is a comma-separated list whose items are single numbers or ranges
				// written as "min-max".
				if (!string.IsNullOrEmpty(noPopup) && !string.IsNullOrEmpty(callerNumber))
				{
					// wenn NoPopup für den Agenten gesetzt ist, denn prüfen, ob das für den eingehenden Anruf so passen soll
					string[] noPopupArray = noPopup.Split(new char[] { ',' });
					if (noPopupArray.Length > 0)
					{
						// The loop does not stop at the first match, so later items are still
						// compared and logged, but a match already found is never undone.
						foreach (string item in noPopupArray)
						{
							string noPopupNumber = item.Trim();
							// An item counts as a range only if it contains '-' and the whole
							// caller number parses as a long. Otherwise the item goes to the exact
							// text comparison below, so a range item can then only match a caller
							// number written identically.
							if (noPopupNumber.IndexOf('-') != -1 && long.TryParse(callerNumber, out long numberCaller))
							{
								string[] noPopupRangeArray = noPopupNumber.Split(new char[] { '-' });
								// An item with more than one '-', such as "1-2-3", splits into
								// three parts and is ignored without a log entry.
								if (noPopupRangeArray.Length == 2)
								{
									string rangeMinStr = noPopupRangeArray[0].Trim();
									string rangeMaxStr = noPopupRangeArray[1].Trim();
									WriteLog(EventLogEntryType.Information, "CheckNoPopup" + Environment.NewLine + "rangeMin: " + rangeMinStr + Environment.NewLine + "rangeMax: " + rangeMaxStr);
									if (long.TryParse(rangeMinStr, out long rangeMin) && long.TryParse(rangeMaxStr, out long rangeMax))
									{
										WriteLog(EventLogEntryType.Information, "CheckNoPopup - Die eingehende Nummer wird mit dem Bereich von '" + rangeMin + "' bis '" + rangeMax + "' verglichen.");
										// Both bounds are exclusive. With "100-200", caller 150
										// suppresses the popup, but 100 and 200 do not.
										if ((rangeMin < numberCaller) && (numberCaller < rangeMax))
										{
											WriteLog(EventLogEntryType.Information, "CheckNoPopup - Für die eingehende Nummer soll kein Popup angezeigt werden" + Environment.NewLine + "Tapiline: " + tapiline + Environment.NewLine);
											noPopupForCaller = true;
										}
									}
									else
									{
										// Bounds that are not integers only produce a warning, and
										// that item then matches nothing.
										WriteLog(EventLogEntryType.Warning, "CheckNoPopup - '" + rangeMinStr + "' und/oder '" + rangeMaxStr + "' lässt sich nicht in eine ganze Zahl umwandeln");
									}
								}
							}
							else
							{
								WriteLog(EventLogEntryType.Information, "CheckNoPopup - Die eingehende Nummer wird mit '" + noPopupNumber + "' verglichen.");
								// An item longer than 12 characters is only logged, and it is
								// still compared below.
								if (noPopupNumber.Length > 12)
								{
									WriteLog(EventLogEntryType.Information, "CheckNoPopup - Die Nummer: " + noPopupNumber + Environment.NewLine + "ist zu lang" + Environment.NewLine + "Trennzeichen: ;" + Environment.NewLine, 6);
								}
								// This is an exact string comparison: the item is trimmed but the
								// caller number is not, so "123" does not match " 123".
								if (noPopupNumber == callerNumber)
								{
									string logTxt = "CheckNoPopup - Für die eingehende Nummer soll kein Popup angezeigt werden" + Environment.NewLine + "Tapiline: " + tapiline + Environment.NewLine;
									WriteLog(EventLogEntryType.Information, logTxt);
									noPopupForCaller = true;
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				WriteLog(EventLogEntryType.Error, "CheckNoPopup - Exception " + ex.Message + " - ExceptionType: " + ex.GetType().Name);
			}

			// The caller receives true if at least one item matched, otherwise false.
			return noPopupForCaller;
		}

		/// <summary>
		/// eingehenden Anruf an alle Agenten verteilen, die für die Tapiline eingetragen sind.
		/// Außerdem ein Protkoll für eingehende Telefonate anlegen.
		/// </summary>
		/// <param name="userClient">Infos zum Telefonnutzer (auch Agent)</param>
		/// <param name="tapiActionObj">TapiObject für die eingehende Nummer</param>
		/// <param name="protocol">soll ein Protkoll angelegt werden</param>
		/// <param name="inverse">bei Telefonnummern beim eingehenden Anruf die nationale Vorwahl entfernen und die internationale Vorwahl führt durch ein + ersetzen</param>
		/// <param name="relaySocket">Socket des CtiOverIp-Servers</param>
		private void ProcessConnectorIncall(ClientKey userClient, TapiAction tapiActionObj, bool protocol, bool inverse, System.Net.Sockets.Socket relaySocket)
		{
			try
			{
				System.Text.StringBuilder logIncall = new System.Text.StringBuilder();

				// Without stored line data for the current line nothing is registered or logged
				// beyond this message, and the method ends.
				if (_userServer.Daten.GetLine(tapiActionObj.CurrLinename, out LineDaten lineInfo) == false)
				{
					WriteLog(EventLogEntryType.Information, tapiActionObj.Type.ToString() + " empfangen" + Environment.NewLine + "Der Tapiline " + tapiActionObj.CurrLinename + " wurde kein Tapi-Benutzer zugewiesen.");
					return;
				}

				string callIdentity = tapiActionObj.CallIdentity;
				// In inverse mode the call-count log and the registration of the call in
				// lineInfo.Calls are skipped. Later steps that look up callIdentity in the table
				// therefore find nothing.
				if (!inverse)
				{
					logIncall.AppendLine("ProcessConnectorIncall - CallIdentity: " + callIdentity + " - Anzahl der Calls für die Tapiline " + tapiActionObj.CurrLinename + ": " + lineInfo.Calls.Count.ToString());
				}

				if (!inverse && lineInfo.Calls.Count > 0)
				{
					System.Text.StringBuilder oldCalls = new System.Text.StringBuilder("ProcessConnectorIncall - aktuelle Calls auf Tapiline " + tapiActionObj.CurrLinename + Environment.NewLine);
					foreach (TapiCall item in lineInfo.Calls.Values)
					{
						oldCalls.AppendLine("TapiCallKey: " + item.tapiCallKey);
					}
					logIncall.AppendLine(oldCalls.ToString());
				}

				if (!inverse)
				{
					// A call is added only once per CallIdentity, with status "incall". A repeated
					// identity just leaves a log line, and only if the identity is not empty.
					if (!lineInfo.Calls.ContainsKey(callIdentity))
					{
						TapiCall callInfo = new TapiCall();
						callInfo.linestatus = "incall";
						callInfo.tapiCallKey = callIdentity;
						callInfo.TapiAction = tapiActionObj;
						lineInfo.Calls.Add(callIdentity, callInfo);
						logIncall.AppendLine("ProcessConnectorIncall - Call mit Key " + callIdentity + " hinzugefügt");
					}
					else
					{
						if (!string.IsNullOrEmpty(callIdentity))
							logIncall.AppendLine("ProcessConnectorIncall - Der Call " + callIdentity + " ist schon auf der Tapiline " + tapiActionObj.CurrLinename);
					}
				}

				// debug incallSocket if null or not Connected
				if (userClient.incallSocket == null)
				{
					// These branches only record the state of the requesting client's TCP socket
					// for the log and do not change the flow.
					logIncall.AppendLine("ProcessConnectorIncall - Tapiline: " + userClient.Tapiline + " - incallSocket ist nicht verbunden");
				}
				else
				{
					// debug incallClient if null or empty
					if (!string.IsNullOrEmpty(userClient.incallClient))
					{
						logIncall.AppendLine("ProcessConnectorIncall - Tapiline: " + userClient.Tapiline + " - incallSocket - Verbunden: " + userClient.incallSocket.Connected.ToString() + " - incallClient: " + userClient.incallClient);
					}
					else
					{
						logIncall.AppendLine("ProcessConnectorIncall - Tapiline: " + userClient.Tapiline + " - incallSocket - Verbunden: " + userClient.incallSocket.Connected.ToString());
					}
				}

				// wenn gültiger Anruf an Connector, dann auf die Tapiline verteilen
				try
				{
					// Under the instance lock, redirectNumber is cleared on the line and the line
					// is written back to the store before any further processing.
					lock (this)
					{
						lineInfo.redirectNumber = string.Empty;
						_userServer.Daten.UpdateLineTapiInterface(tapiActionObj.CurrLinename, lineInfo, "ProcessConnectorIncall");
					}

					string tapilineFromColleague = string.Empty;
					// A default LineDaten is used so that the logging below can read Calls and
					// redirectNumber even when the caller number maps to no line.
					LineDaten callerLineInfo = new LineDaten();
					if (!string.IsNullOrEmpty(tapiActionObj.CallerNumber))
					{
						// If the caller number belongs to a known line, that line's data is
						// fetched, but it is used only for the log text below.
						tapilineFromColleague = _userServer.Daten.GetTapilineFromCallerNumber(tapiActionObj.CallerNumber);
						if (!string.IsNullOrEmpty(tapilineFromColleague))
						{
							logIncall.AppendLine("ProcessConnectorIncall - Tapiline: " + userClient.Tapiline + " - CallerLine von Tapiline: " + tapiActionObj.CallerNumber + " ist " + tapilineFromColleague);
						}
						if (!string.IsNullOrEmpty(tapilineFromColleague))
						{
							try
							{
								callerLineInfo = _userServer.Daten.GetLineDatenFromTapiline(tapilineFromColleague);
								logIncall.AppendLine("ProcessConnectorIncall - Tapiline: " + userClient.Tapiline + " - callerLineInfo" + Environment.NewLine + "CallerNumber: " + tapiActionObj.CallerNumber + Environment.NewLine + "CallerLine: " + tapilineFromColleague + Environment.NewLine + "Tapiline: " + userClient.Tapiline);
							}
							catch (Exception ex)
							{
								// A failed lookup is only logged, and callerLineInfo keeps its
								// default.
								WriteLog(EventLogEntryType.Error, "ProcessConnectorIncall - Weiterleitungsinformationen ausgeben" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
							}
						}
					}

					// logText gathers a summary of the call, the caller's line and the connected
					// clients. It goes once to the event log at level 4 and once to the test tool.
					System.Text.StringBuilder logText = new System.Text.StringBuilder();
					logText.AppendLine("Connector_Action: ProcessConnectorIncall");

					if (!string.IsNullOrEmpty(userClient.Tapiline))
					{
						logText.AppendLine("Tapiline: " + userClient.Tapiline);
					}

					if (!string.IsNullOrEmpty(userClient.Name))
					{
						logText.AppendLine("Name der Tapiline: " + userClient.Name);
					}

					if (!string.IsNullOrEmpty(tapilineFromColleague))
					{
						logText.AppendLine("Callerline: " + tapilineFromColleague);
					}
					if (callerLineInfo.Calls != null)
					{
						foreach (TapiCall item in callerLineInfo.Calls.Values)
						{
							if (!string.IsNullOrEmpty(item.linestatus) && !string.IsNullOrEmpty(item.tapiCallKey))
							{
								logText.AppendLine("Status der Callerline: " + item.linestatus + " - Call: " + item.tapiCallKey);
							}
						}
					}
					if (!string.IsNullOrEmpty(callerLineInfo.redirectNumber))
					{
						logText.AppendLine("RedirectNumber der Callerline: " + callerLineInfo.redirectNumber);
						logText.AppendLine();
					}

					if (!string.IsNullOrEmpty(tapiActionObj.CallerNumber))
					{
						logText.AppendLine("CallerNumber: " + tapiActionObj.CallerNumber);
					}
					if (!string.IsNullOrEmpty(tapiActionObj.CalledNumber))
					{
						logText.AppendLine("CalledNumber: " + tapiActionObj.CalledNumber);
					}
					if (!string.IsNullOrEmpty(tapiActionObj.ConnectedIdNumber))
					{
						logText.AppendLine("ConnectedIdNumber: " + tapiActionObj.ConnectedIdNumber);
					}
					if (!string.IsNullOrEmpty(tapiActionObj.RedirectingIdNumber))
					{
						logText.AppendLine("RedirectingIdNumber: " + tapiActionObj.RedirectingIdNumber);
					}
					if (!string.IsNullOrEmpty(tapiActionObj.RedirectionIdNumber))
					{
						logText.AppendLine("RedirectionIdNumber: " + tapiActionObj.RedirectionIdNumber);
					}
					if (!string.IsNullOrEmpty(tapiActionObj.CallIdentity))
					{
						logText.AppendLine("CallIdentity: " + tapiActionObj.CallIdentity);
					}

					if (!string.IsNullOrEmpty(userClient.Orgname))
					{
						logText.AppendLine("Organisation: " + userClient.Orgname);
					}

					if (lineInfo.Calls != null)
					{
						if (lineInfo.Calls.Values != null)
						{
							foreach (TapiCall item in lineInfo.Calls.Values)
							{
								if (!string.IsNullOrEmpty(item.linestatus) && !string.IsNullOrEmpty(item.tapiCallKey))
								{
									logText.AppendLine("letzter Linestatus: " + item.linestatus + " - Call: " + item.tapiCallKey);
								}
							}
						}
					}

					logText.AppendLine();
					logText.AppendLine("Anzahl der Clients: " + lineInfo.Clients.Count.ToString());
					foreach (ClientKey client in lineInfo.Clients)
					{
						ClientKey item = client;
						// Only clients with a connected TCP socket or an open WebSocket are
						// listed, although the count above covers all clients of the line.
						if ((item.incallSocket != null && item.incallSocket.Connected) || (item.incallWebSocket != null && item.incallWebSocket.State == WebSocketState.Open))
						{
							logText.AppendLine("Tapiline: " + item.Tapiline);
							logText.AppendLine("Name der Tapiline: " + item.Name);
							logText.AppendLine("MaxFounds: " + item.popupdaten.incallmax.ToString());
							logText.AppendLine("MaxlenInternNumber: " + item.telefondaten.maxleninternnumber.ToString());
							if (!string.IsNullOrEmpty(item.telefondaten.noprotocol))
							{
								logText.AppendLine("NoProtocol: " + item.telefondaten.noprotocol);
							}
							if (!string.IsNullOrEmpty(item.telefondaten.nopopup))
							{
								logText.AppendLine("NoPopup: " + item.telefondaten.nopopup);
							}
							logText.AppendLine();
						}
					}
					WriteLog(EventLogEntryType.Information, logText.ToString(), 4);
					WriteLogTesttool(logText.ToString(), "user", userClient.Tapiline);

					// The direction is set on the local line data and takes effect only once it is
					// written back under the lock below, under userClient.Tapiline rather than
					// CurrLinename.
					lineInfo.direction = "incall";
					logIncall.AppendLine("ProcessConnectorIncall - Tapiline: " + tapiActionObj.CurrLinename + " - Richtung auf eingehend gesetzt - Linestatus auf incall gesetzt - ConnectorHost: " + connectorHost);

					lock (this)
					{
						_userServer.Daten.UpdateLineTapiInterface(userClient.Tapiline, lineInfo, "ProcessConnectorIncall");
						logIncall.AppendLine("ProcessConnectorIncall - UpdateLineTapiInterface ausgeführt");
					}
				}
				catch (Exception ex)
				{
					// A failure in this first stage is logged with marker "1", and the method
					// still continues to the search and protocol stage.
					WriteLog(EventLogEntryType.Error, "ProcessConnectorIncall - 1" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
				}

				try
				{
					logIncall.AppendLine("ProcessConnectorIncall - Anzahl der TAPI-Nutzer für die Tapiline " + userClient.Tapiline + ": " + lineInfo.Clients.Count.ToString());
					// With an empty UserID the noPopup check, the number search, the protocol and
					// the popup decision are all skipped; only the collected log is written.
					if (userClient.UserID != Guid.Empty)
					{
						try
						{
							// The noPopup check uses the caller number as received, before
							// conversion.
							bool noPopup = CheckNoPopup(tapiActionObj.CallerNumber, userClient.Tapiline, userClient.telefondaten.nopopup);

							// eingehende Telefonnummer konvertieren (wenn eine gültige Telefonnummer angezeigt werden soll)
							string searchNumber = _userServer.Daten.ConvertIncallNumber(tapiActionObj.CallerNumber, userClient.telefondaten, inverse, out string protNumber);
							string foundNumber = "empty";
							// With no protocol number: if the called number is also empty, the
							// method returns at once, so logIncall is never written. Otherwise
							// protNumber becomes a "suppressed" text, German for user language
							// 1031 and English for any other, and foundNumber stays "empty".
							if (string.IsNullOrEmpty(protNumber))
							{
								if (string.IsNullOrEmpty(tapiActionObj.CalledNumber))
								{
									WriteLog(EventLogEntryType.Information, "ProcessConnectorIncall - Die Nummer des Anrufers und des Angerufenen ist leer." + Environment.NewLine + "Es wird kein Popup angezeigt und auch kein TAPI-Protokoll erstellt.", 3, 2090);
									return;
								}
								else
								{
									if (_userServer.Daten.GetUserLanguage(userClient) == "1031")
									{
										protNumber = "Rufnummer unterdrückt";
									}
									else
									{
										protNumber = "Phone number suppressed";
									}
								}
							}
							else
							{
								// With protocol on, the converted number is shown; otherwise the
								// raw caller number is. For example, with protocol false the
								// caller number is kept unchanged.
								foundNumber = protocol ? protNumber : tapiActionObj.CallerNumber;
							}
							logIncall.AppendLine("ProcessConnectorIncall - konvertierte Nummer: " + searchNumber);

							{
								try
								{
									if (userClient.UserID != Guid.Empty)
									{
										System.DateTime startSearchNumberFunktion = System.DateTime.Now;
										// From here on tapiActionObj.CallerNumber holds
										// foundNumber, so GetNoProtocol and NewProtocol below see
										// that value, not the original. Popup settings are
										// formatted with the invariant culture so decimal
										// separators do not depend on the server locale.
										tapiActionObj.CallerNumber = foundNumber;
										tapiActionObj.PopupHeight = userClient.popupdaten.popupheight.ToString(CultureInfo.InvariantCulture);
										tapiActionObj.PopupWidth = userClient.popupdaten.popupwidth.ToString(CultureInfo.InvariantCulture);
										tapiActionObj.PopupPosition = userClient.popupdaten.popupposition.ToString(CultureInfo.InvariantCulture);
										tapiActionObj.PopupTimeout = userClient.popupdaten.popuptimeout.ToString(CultureInfo.InvariantCulture);
										logIncall.AppendLine("ProcessConnectorIncall - PopupTimeout: " + tapiActionObj.PopupTimeout);
										logIncall.AppendLine("ProcessConnectorIncall - PopupPosition: " + tapiActionObj.PopupPosition);

										// All inputs of the search go in one parameter object. The
										// entities it returns are passed on to the protocol
										// record.
										NumberSearchParams numberSearchParams = new NumberSearchParams()
										{
											TapiActionObject = tapiActionObj,
											Inverse = inverse,
											Protocol = protocol,
											NoPopup = noPopup,
											ProtNumber = protNumber,
											FoundNumber = foundNumber,
											SearchNumber = searchNumber,
											LineInfo = lineInfo,
											UserClient = userClient,
											RelaySocket = relaySocket
										};

										TapiProtocolFoundEntities tapiProtocolFoundEntities = _userServer.Daten.SearchNumberFunktion(numberSearchParams);

										// The elapsed time covers only the number search and is
										// logged in seconds.
										var dauer = System.DateTime.Now.Subtract(startSearchNumberFunktion);
										logIncall.AppendLine("ProcessConnectorIncall - Gesamtdauer der Verarbeitung der eingehenden Telefonnummer: " + dauer.TotalSeconds.ToString() + " Sekunden");

										// A protocol is created only when requested and when the
										// noprotocol setting does not exclude the (now replaced)
										// caller number on this line.
										if (protocol && _userServer.Daten.GetNoProtocol(userClient.telefondaten.noprotocol, tapiActionObj.CallerNumber, tapiActionObj.CurrLinename) == false)
										{
											try
											{
												Guid protId = _userServer.Daten.NewProtocol(tapiActionObj, userClient, protNumber, "in", tapiProtocolFoundEntities);
												// The new protocol id is attached only when the call
												// was registered above, so in inverse mode it is not
												// stored. The entry is reassigned after the change,
												// which keeps the change even if TapiCall is a value
												// type.
												if (lineInfo.Calls.ContainsKey(callIdentity))
												{
													var calls = lineInfo.Calls[callIdentity];
													calls.ProtokollId = protId;
													lineInfo.Calls[callIdentity] = calls;
												}
												_userServer.Daten.UpdateLineTapiInterface(tapiActionObj.CurrLinename, lineInfo, "ProcessConnectorIncall");
											}
											catch (Exception ex)
											{
												// A failure while creating the protocol is logged
												// and does not stop the popup decision below.
												WriteLog(EventLogEntryType.Error, "neuesProtokoll anlegen - " + tapiActionObj.CurrLinename + Environment.NewLine + ex.Message + Environment.NewLine);
											}
										}
									}
									else
									{
										WriteLog(EventLogEntryType.FailureAudit, "Die UserId für die Tapiline " + tapiActionObj.CurrLinename + " ist nicht vorhanden" + Environment.NewLine);
									}
								}
								catch (Exception ex)
								{
									WriteLog(EventLogEntryType.Error, "Die Tapiline " + tapiActionObj.CurrLinename + " kann nicht protokolliert werden" + Environment.NewLine + ex.Message + Environment.NewLine);
								}
							}

							// The non-short-circuit | evaluates both operands. Inverse mode always
							// takes the popup branch, even when the caller is on the noPopup list.
							if (!noPopup | inverse)
							{
								logIncall.AppendLine("ProcessConnectorIncall - Für den eingehenden Anruf auf Tapiline " + tapiActionObj.CurrLinename + " soll ein Popup angezeigt werden");
							}
							else
							{
								logIncall.AppendLine("ProcessConnectorIncall - Für den eingehenden Anruf auf Tapiline " + tapiActionObj.CurrLinename + " soll kein Popup angezeigt werden");
								// Only the suppressed case writes the line state back here; the
								// popup case only adds a log line.
								_userServer.Daten.UpdateLineTapiInterface(tapiActionObj.CurrLinename, lineInfo, "ProcessConnectorIncall");
							}
						}
						catch (Exception ex)
						{
							// A failure in the check, the conversion or the popup decision is
							// logged here, and the collected log is still written afterwards.
							WriteLog(EventLogEntryType.Error, "nopopup prüfen" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
						}
					}
				}
				catch (Exception ex)
				{
					// The marker "2" separates failures in this second stage from those in the
					// first stage.
					WriteLog(EventLogEntryType.Error, "ProcessConnectorIncall - 2" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
				}

				// All step messages of both stages are written as one event log entry, unless the
				// early return above skipped it.
				WriteLog(EventLogEntryType.Information, logIncall.ToString());
			}
			catch (Exception ex)
			{
				// This catch handles failures outside the two inner stages, such as in the line
				// lookup or the call registration, and then logIncall is not written.
				WriteLog(EventLogEntryType.Error, "ConnectorAction - ProcessConnectorIncall" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
			}
		}
	}
}
