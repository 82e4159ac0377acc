/*
 * Event arguments carrying a log message with its target and host; all three values are fixed in
 * the constructor and exposed through read-only properties.
 */
using CrmTapiManager.Properties;
using Torvarix.SysTools;
using Microsoft.Xrm.Sdk;
using System;
using System.Net.Sockets;

namespace CrmTapiManager
{
    public class WriteLogEventArgs : EventArgs
    {
        private string logMessage;
        private string logTarget;
        private string logHost;

        public WriteLogEventArgs(string msg, string target, string host)
        {
            logMessage = msg;
            logTarget = target;
            logHost = host;
        }

        public string LogMessage => logMessage;

        public string LogTarget => logTarget;

        public string LogHost => logHost;
    }
}
