/*
 * Installer found through RunInstaller that registers the service to start automatically as
 * LocalService after TapiSrv and Eventlog. Its hooks prepare and clean up the "CRM Tapi Interface"
 * event log: before install the source is created and the log set to overwrite when full. After
 * uninstall the source is removed, and the log is deleted unless the source "CRM Tapi Manager" is
 * still registered. The service is stopped before uninstall and started once the install is
 * committed. Exceptions from each hook's main action are logged to Application and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;

namespace CRMTapiConnectorService
{
    /// <summary>
    /// Defines the <see cref="ProjectInstaller" />.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private static object _eventLogLogging = new object();
        private const string ProtokollName = "CRM Tapi Interface";
        private const string SourceName = "CRM Tapi Connector";
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
        /// <summary>
        /// Bound to the service by name in the constructor; the hooks use it to query, stop and
        /// start the service.
        /// </summary>
        private ServiceController _sc = new ServiceController();

        public Torvarix.SysTools.SysLog AppLog = new Torvarix.SysTools.SysLog(_eventLogLogging, "Application", "CRMTapiConnector");
        public ProjectInstaller()
        {
            InitializeComponent();
            _sc.ServiceName = "CrmTapiConnector";
        }

        /// <summary>
        /// Sends a stop only when the service is not already stopped; ServiceController.Stop
        /// returns without waiting for the stopped state.
        /// </summary>
        private void ServiceInstaller1BeforeUninstall(object sender, InstallEventArgs e)
        {
            if (_sc.Status != ServiceControllerStatus.Stopped)
            {
                try
                {
                    _sc.Stop();
                    AppLog.Log(EventLogEntryType.SuccessAudit,
                        "Service: " + _sc.ServiceName + Environment.NewLine +
                        "serviceInstaller1_BeforeUninstall" + Environment.NewLine +
                        "Dienst beenden" + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    AppLog.Log(EventLogEntryType.Error,
                        "Service: " + _sc.ServiceName + Environment.NewLine +
                        "ProjectInstaller - serviceInstaller1_BeforeUninstall" + Environment.NewLine +
                        ex.Message + Environment.NewLine +
                        "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                }
            }
        }
        /// <summary>
        /// Creates the source when either the log or the source is missing; CreateEventSource also
        /// creates the log if it does not exist yet. A failure, for example a source already
        /// registered under another log, is logged and the handler returns normally.
        /// </summary>
        private void ServiceInstaller1BeforeInstall(object sender, InstallEventArgs e)
        {
            try
            {
                if (!EventLog.Exists(ProtokollName) || !EventLog.SourceExists(SourceName))
                {
                    EventLog.CreateEventSource(SourceName, ProtokollName);
                    ChangeEventLogOverflowAction(ProtokollName);
                    AppLog.Log(EventLogEntryType.SuccessAudit,
                        "Service: " + _sc.ServiceName + Environment.NewLine +
                        "serviceInstaller1_BeforeInstall" + Environment.NewLine +
                        "Eventlog: Protokoll angelegt" + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                AppLog.Log(EventLogEntryType.Error,
                    "Service: " + _sc.ServiceName + Environment.NewLine +
                    "ProjectInstaller - serviceInstaller1_BeforeInstall" + Environment.NewLine +
                    "Eventlog-Protokoll anlegen" + Environment.NewLine +
                    ex.Message + Environment.NewLine +
                    "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
        }
        /// <summary>
        /// Sets the log to overwrite old entries when full, passing its current
        /// MinimumRetentionDays so only the action changes; a log that does not exist is left
        /// alone.
        /// </summary>
        public static void ChangeEventLogOverflowAction(string logName)
        {
            if (EventLog.Exists(logName))
            {
                EventLog evtLog = new EventLog(logName);
                int days = evtLog.MinimumRetentionDays;
                evtLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, days);
            }
        }

        /// <summary>
        /// Removes this service's source, then deletes the whole log only when "CRM Tapi Manager"
        /// is not registered as a source, so a log still carrying that source is kept.
        /// </summary>
        private void ServiceInstaller1AfterUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                if (EventLog.Exists(ProtokollName))
                {
                    EventLog.DeleteEventSource(SourceName);
                    // Danach das Protokoll löschen, wenn es die Event Source "CRM Tapi Manager" nicht gibt
                    if (!EventLog.SourceExists("CRM Tapi Manager"))
                    {
                        EventLog.Delete(ProtokollName);
                        AppLog.Log(EventLogEntryType.SuccessAudit,
                            "Service: " + _sc.ServiceName + Environment.NewLine +
                            "serviceInstaller1_AfterUninstall" + Environment.NewLine +
                            "Eventlog-Protokoll gelöscht" + Environment.NewLine);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Log(EventLogEntryType.Error,
                    "Service: " + _sc.ServiceName + Environment.NewLine +
                    "ProjectInstaller - serviceInstaller1_AfterUninstall" + Environment.NewLine +
                    "Eventlog-Protokoll löschen" + Environment.NewLine +
                    ex.Message + Environment.NewLine +
                    "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
            }
        }

        /// <summary>
        /// Starts the service after the install is committed unless it is already running; Start
        /// returns without waiting for the running state.
        /// </summary>
        private void ServiceInstaller1Committed(object sender, InstallEventArgs e)
        {
            if (_sc.Status != ServiceControllerStatus.Running)
            {
                try
                {
                    _sc.Start();
                    AppLog.Log(EventLogEntryType.SuccessAudit,
                        "Service: " + _sc.ServiceName + Environment.NewLine +
                        "serviceInstaller1_Committed" + Environment.NewLine +
                        "Dienst starten" + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    AppLog.Log(EventLogEntryType.Error,
                        "Service: " + _sc.ServiceName + Environment.NewLine +
                        "ProjectInstaller - serviceInstaller1_Committed: Dienst starten" + Environment.NewLine +
                         ex.Message + Environment.NewLine +
                        "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
                }
            }
        }

        #region Component Designer generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// The service runs as LocalService with no credentials. ServicesDependedOn makes the
        /// service control manager start TapiSrv and the event log service first, and Automatic
        /// launches the service at boot. Adding both installers registers the process account and
        /// the service entry together.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalService;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceInstaller1.Description = "Gets the Tapilines for CRM Tapi Interface";
            this.serviceInstaller1.DisplayName = SourceName;
            this.serviceInstaller1.ServiceName = "CRMTapiConnector";
            this.serviceInstaller1.ServicesDependedOn = new string[] { "TapiSrv", "Eventlog" };
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            this.serviceInstaller1.Committed += new InstallEventHandler(this.ServiceInstaller1Committed);
            this.serviceInstaller1.AfterUninstall += new InstallEventHandler(this.ServiceInstaller1AfterUninstall);
            this.serviceInstaller1.BeforeInstall += new InstallEventHandler(this.ServiceInstaller1BeforeInstall);
            this.serviceInstaller1.BeforeUninstall += new InstallEventHandler(this.ServiceInstaller1BeforeUninstall);
            this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });
        }
    }
}
