/*
 * Installs a handler that writes any unhandled exception to the local Application event log under
 * the source CRMTapiManager, then hands the CrmTapiManager service to the service control manager.
 */
namespace CRMTapiManagerService
{
	using System;
	using System.Diagnostics;
	using System.ServiceProcess;

	internal static class Program
	{
		/// <summary>
		///     The main entry point for the application.
		/// </summary>
		private static void Main()
		{
			// Subscribed before ServiceBase.Run, which blocks while the service runs, so failures
			// during service startup are logged too.
			AppDomain.CurrentDomain.UnhandledException += CurrentDonainUnhandledException;

			var servicesToRun = new ServiceBase[]
				{new CrmTapiManager()};
			ServiceBase.Run(servicesToRun);
		}

		private static void CurrentDonainUnhandledException(object sender , UnhandledExceptionEventArgs e)
		{
			EventLog eventlog;
			// "." is the local machine.
			eventlog = new EventLog("Application" , "." , "CRMTapiManager");

			try
			{
				Exception exp = (Exception)e.ExceptionObject;
				string stype = exp.GetType().Name;
				string smessage = exp.Message;
				string shelplink = exp.HelpLink;
				string sstacktrace = exp.StackTrace;
				string stargetsite = exp.TargetSite.Name;

				eventlog.WriteEntry("getUnhandledExceptionInfo: " + Environment.NewLine + "Type: " + stype + Environment.NewLine + "Message: " + smessage + Environment.NewLine + "Helplink: " + shelplink + Environment.NewLine + "Source: " + Environment.NewLine + "StackTrace: " + sstacktrace + Environment.NewLine + "TargetSite: " + stargetsite , EventLogEntryType.Error);
			}
			catch (Exception exception2)
			{
				// Reached when reading the exception's details throws; only the type and message
				// of that second exception are logged.
				eventlog.WriteEntry("getUnhandledExceptionInfo: " + Environment.NewLine + "Type: " + exception2.GetType().Name + Environment.NewLine + "Message: " + exception2.Message , EventLogEntryType.Error);
			}
		}
	}
}
