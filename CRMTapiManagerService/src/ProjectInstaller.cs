using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;


namespace CRMTapiManagerService
{
    /// <summary>
    /// ACHTUNG: je nach dem welcher Service angepasst / kompiliert wird müssen von der ProjectInstaller.cs
    /// am Anfang und am Ende jeder Methode folgende Werte geändert werden:
    ///		1. ProtokollName
    ///		2. SourceName
    ///		3. AppLog: CrmTapiManager!
    ///		4. sc.ServiceName
    /// </summary>
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
	{
        /// <summary>
        /// Name des zu erstellenden Eventlog - Protokolles
        /// </summary>
        private const string ProtokollName = "CRM Tapi Interface";

        /// <summary>
        /// max. 254 Zeichen für LogSource, Präfix verkürzt freien Text
        /// </summary>
        private const string SourceName = "CRM Tapi Manager";

		// Indikator zwischen den Calls !!!
		private static Object _eventLogLogging = new Object();

        ServiceController sc = new ServiceController();
        public Torvarix.SysTools.SysLog AppLog = new Torvarix.SysTools.SysLog(_eventLogLogging, "Application", "CRMTapiManager");

        public ProjectInstaller()
		{
			InitializeComponent();
            // This must match serviceInstaller1.ServiceName ("CrmTapiManager") from the designer,
            // or the Start and Stop calls act on a different service.
            sc.ServiceName = "CrmTapiManager";
			AppLog.Log(EventLogEntryType.Information, "ProjectInstaller gestartet" + Environment.NewLine);
		}

        #region eigene Events

        /// <summary>
        /// Aktion vor dem Deinstallieren
        /// Werte aus dem Aufruf sind hier möglich
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void serviceInstaller1_BeforeUninstall(object sender, InstallEventArgs e)
        {
			// Stopping is skipped when the service is already stopped. A failed Stop is only
			// logged, and the wait below decides the outcome.
			if (sc.Status != ServiceControllerStatus.Stopped )
			{
				try
				{
					sc.Stop();
                    AppLog.Log(EventLogEntryType.SuccessAudit, "Service: " + sc.ServiceName + Environment.NewLine + "serviceInstaller1_BeforeUninstall" + Environment.NewLine + "Dienst beenden" + Environment.NewLine);
                }
				catch(Exception ex)
				{
                    AppLog.Log(EventLogEntryType.Error, "Service: " + sc.ServiceName + Environment.NewLine + "ProjectInstaller - serviceInstaller1_BeforeUninstall" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + "ServiceStatus: " + sc.Status.ToString() + Environment.NewLine);
                }
			}
            TimeSpan timeout = TimeSpan.FromSeconds(5);
            // WaitForStatus is outside the try, so a service still running after 5 s throws here
            // and the exception propagates out of BeforeUninstall.
            sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
        }

        /// <summary>
        /// Aktion vor dem Installieren
        /// Werte aus dem Aufruf sind hier möglich
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void serviceInstaller1_BeforeInstall(object sender, InstallEventArgs e)
        {
            AppLog.Log(EventLogEntryType.Information, "Service: " + sc.ServiceName + Environment.NewLine + "serviceInstaller1_BeforeInstall" + Environment.NewLine);

			try
            {
                // If the log or the source is missing, an attempt is made to register both. If the
                // source is already registered, CreateEventSource fails, and the catch only logs
                // this, so installation continues.
                if (!EventLog.Exists(ProtokollName) || !EventLog.SourceExists(SourceName))
                {
                    EventLog.CreateEventSource(SourceName, ProtokollName);
                    AppLog.Log(EventLogEntryType.Information, "Service: " + sc.ServiceName + Environment.NewLine + "serviceInstaller1_BeforeInstall" + Environment.NewLine + "Eventlog: Protokoll angelegt" + Environment.NewLine);
                }

            }
			catch(Exception ex)
			{
                AppLog.Log(EventLogEntryType.Error, "Service: " + sc.ServiceName + Environment.NewLine + "ProjectInstaller - serviceInstaller1_BeforeInstall" + Environment.NewLine + "Eventlog-Protokoll anlegen" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
		}

		/// <summary>
		/// Greift letztendlich auf die library zu
		/// </summary>
		/// <param name="logName"></param>
		public void ChangeEventLogOverflowAction(string logName)
		{
			AppLog.Log(EventLogEntryType.Information, "ChangeEventLogOverflowAction - " + logName);

			// The log is created in BeforeInstall. If that step failed, the log does not exist and
			// the size and overflow settings are silently skipped.
			if ( EventLog.Exists( logName ) )
			{
				System.Diagnostics.EventLog log = new System.Diagnostics.EventLog(logName);						
				// 51200 KB = 50 MB, or 800 blocks of 64 KB.
				long lMaxFileSize	= 51200;												
				// The retention days only take effect with OverwriteOlder. The current value is
				// passed back because ModifyOverflowPolicy requires one.
				int iDays = log.MinimumRetentionDays;	//just in case.						
				log.MaximumKilobytes = lMaxFileSize;
				log.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded,iDays);
			}
		}

        /// <summary>
        /// Event bezieht sich auf den Install / Uninstall-Prozess (Neustart)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void serviceInstaller1_AfterUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                if (EventLog.Exists(ProtokollName))
                {
                    // This service's own source is removed first, so the check below only sees
                    // sources that other components have registered.
                    EventLog.DeleteEventSource(SourceName);

                    // The shared log is removed only when the sibling source "CRM Tapi Connector"
                    // is no longer registered, so a still-installed component keeps its log.
                    if (!EventLog.SourceExists("CRM Tapi Connector"))
                    {
                        EventLog.Delete(ProtokollName); // Protokoll löschen
                        AppLog.Log(EventLogEntryType.SuccessAudit, "Service: " + sc.ServiceName + Environment.NewLine + "serviceInstaller1_AfterUninstall" + Environment.NewLine + "Eventlog-Protokoll gelöscht" + Environment.NewLine);
                    }
                    else
                    {
                        // This literal duplicates ProtokollName, so renaming the log means
                        // changing both.
                        AppLog.Log(EventLogEntryType.FailureAudit, "Service: " + sc.ServiceName + Environment.NewLine + "serviceInstaller1_AfterUninstall" + Environment.NewLine + "Eventlog-Protokoll konnte nicht gelöscht werden" + Environment.NewLine + "ProtokollName: " + "CRM Tapi Interface" + Environment.NewLine + "Die Source 'CRM Tapi Connector' existiert noch");
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Log(EventLogEntryType.Error, "Service: " + sc.ServiceName + Environment.NewLine + "ProjectInstaller - serviceInstaller1_AfterUninstall" + Environment.NewLine + "Eventlog-Protokoll löschen" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
        }

        /// <summary>
        /// Dienst nach dem Commit starten
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void serviceInstaller1_Committed(object sender, InstallEventArgs e)
        {
            // Only a service that is not already running is started. A start failure is logged and
            // does not fail the installation.
            if (sc.Status  != ServiceControllerStatus.Running )
			{
				try
				{
					sc.Start();
                    AppLog.Log(EventLogEntryType.SuccessAudit, "Service: " + sc.ServiceName + Environment.NewLine + "serviceInstaller1_Committed" + Environment.NewLine + "Dienst starten" + Environment.NewLine);
                }
				catch(Exception ex)
				{
                    AppLog.Log(EventLogEntryType.Error, "Service: " + sc.ServiceName + Environment.NewLine + "ProjectInstaller - serviceInstaller1_Committed: Dienst starten" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + "ServiceSataus: " + sc.Status.ToString() + Environment.NewLine);
                }
			}
		}

        /// <summary>
        /// Aktion beim Abschluss der Installation
        /// Werte aus dem Aufruf sind hier möglich
        /// </summary>
        /// <param name="savedState">IDictionary, which contains the state of the computer </param>
		/// <exception cref="InstallException">if the installation fails and needs to be rolled back</exception>
        public override void Commit(System.Collections.IDictionary savedState)
        {
            // This runs after AfterInstall has already started the service. It stops the service
            // and waits up to 5 s, and base.Commit then raises Committed, whose handler starts it
            // again.
            sc.Refresh();
            if (sc.Status != ServiceControllerStatus.Stopped)
            {
                try
                {
                    sc.Stop();
                    AppLog.Log(EventLogEntryType.SuccessAudit, "Service: " + sc.ServiceName + Environment.NewLine + "SetupHelper: Commit" + Environment.NewLine + "Dienst beenden" + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    AppLog.Log(EventLogEntryType.Error, "Service: " + sc.ServiceName + Environment.NewLine + "SetupHelper - Commit: Dienst beenden" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + "ServiceStatus: " + sc.Status.ToString() + Environment.NewLine);
                }
            }
            TimeSpan timeout = TimeSpan.FromSeconds(5);
            // WaitForStatus throws System.ServiceProcess.TimeoutException after 5 s. It sits
            // outside the try, so the exception propagates and base.Commit is not reached.
            sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            // Invoke the Commit method of the base class.
            base.Commit(savedState);
        }

        /// <summary>
        /// Aktion nach Abschluß des Installation
        /// Werte aus dem Aufruf sind hier möglich
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            // This runs after BeforeInstall, so the log created there can be sized now.
            ChangeEventLogOverflowAction(ProtokollName);
            AppLog.Log(EventLogEntryType.Information, "Service: " + sc.ServiceName + Environment.NewLine + "serviceInstaller1_AfterInstall - ChangeEventLogOverflowAction - " + ProtokollName + Environment.NewLine);

            // The service is started already here, before Commit. Commit then stops it, and
            // Committed starts it again.
            if (sc.Status != ServiceControllerStatus.Running)
            {
                try
                {
                    sc.Start();
                    AppLog.Log(EventLogEntryType.Information, "Service: " + sc.ServiceName + Environment.NewLine + "serviceInstaller1_Committed" + Environment.NewLine + "Dienst starten" + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    AppLog.Log(EventLogEntryType.Error, "Service: " + sc.ServiceName + Environment.NewLine + "ProjectInstaller - serviceInstaller1_Committed: Dienst starten" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + "ServiceSataus: " + sc.Status.ToString() + Environment.NewLine);
                }
            }
        }
		#endregion

		private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
		{

		}
    }
}
