/*
 * Entry point that runs CRMTapiConnector as the process's only service, after hooking a handler
 * that writes any unhandled exception to the Application event log under the source
 * "CRMTapiConnector".
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace CRMTapiConnectorService
{
    /// <summary>
    /// Defines the <see cref="Program" />.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The Main.
        /// </summary>
        static void Main()
        {
            // Registered before ServiceBase.Run, so exceptions on any thread, including the SDK
            // thread the service starts, reach the handler.
            System.AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;

            ServiceBase[] servicesToRun;
            servicesToRun = new ServiceBase[] { new CRMTapiConnector() };
            ServiceBase.Run(servicesToRun);
        }

        private static void CurrentDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            EventLog AppLog = new EventLog("Application", Environment.MachineName, "CRMTapiConnector");
            // The cast fails if the thrown object is not an Exception, and TargetSite.Name fails
            // when there is no target method; the catch then writes a shorter entry with that
            // secondary error's type and message.
            try
            {
                System.Exception ex = (System.Exception)e.ExceptionObject;
                string exceptionType = ex.GetType().Name;
                string message = ex.Message;
                string helplink = ex.HelpLink;
                string strackTrace = ex.StackTrace;
                string targetSite = ex.TargetSite.Name;
                AppLog.WriteEntry(
                    "getUnhandledExceptionInfo: " + Environment.NewLine +
                    "Type: " + exceptionType + Environment.NewLine +
                    "Message: " + message + Environment.NewLine +
                    "Helplink: " + helplink + Environment.NewLine +
                    "Source: " + Environment.NewLine +
                    "StackTrace: " + strackTrace + Environment.NewLine +
                    "TargetSite: " + targetSite, EventLogEntryType.Error);
            }
            catch (System.Exception exp)
            {
                AppLog.WriteEntry(
                    "getUnhandledExceptionInfo: " + Environment.NewLine +
                    "Type: " + exp.GetType().Name + Environment.NewLine +
                    "Message: " + exp.Message, EventLogEntryType.Error);
            }
        }
    }
}
