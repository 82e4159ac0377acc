using System;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.TapiInterface.Configurator
{
    /// <summary>
    /// The step the CRM calls: post-operation RetrieveMultiple. The configuration page sends its
    /// request XML (&lt;x method="COMMAND"&gt;...&lt;/x&gt;) as the value of the query's condition on
    /// donau_automation; the Dispatcher's answer goes back in the donau_automation attribute of the
    /// first record returned, and the buffered trace is written to the CRM.
    /// </summary>
    public class ConfiguratorPlugin : global::Plugin.Plugin
    {
        public ConfiguratorPlugin()
        {
            RegisteredEvents.Add(new Tuple<int, string, string, Action<Plugin.LocalPluginContext>>(40, "RetrieveMultiple", null, ExecuteRequest));
        }

        private static void ExecuteRequest(Plugin.LocalPluginContext localContext)
        {
            var context = localContext.PluginExecutionContext;
            string request = GetRequest(context.InputParameters["Query"]);
            if (string.IsNullOrEmpty(request))
                return;

            string info = "Stage: " + context.Stage + Environment.NewLine + "MessageName: " + context.MessageName + Environment.NewLine + "PrimaryEntity: " + context.PrimaryEntityName + Environment.NewLine + "Tiefe: " + context.Depth;
            try
            {
                using (var dispatcher = new Dispatcher())
                    Tools.ReturnText(dispatcher.ExecuteMethod(localContext, XElement.Parse(request)), context);
            }
            catch (Exception e)
            {
                ConfigLog.WriteLogToCrm(localContext.OrganizationService, "ExecuteMethod - Exception: " + e.Message + Environment.NewLine + info, e.StackTrace, null, EventLogEntryType.Error);
                throw new InvalidPluginExecutionException(e.Message, e);
            }
            ConfigLog.WriteLogToCrm(localContext.OrganizationService, "ExecuteMethod" + Environment.NewLine + info);
        }

        /// <summary>The value of the query's condition on donau_automation (QueryExpression or FetchXML).</summary>
        private static string GetRequest(object query)
        {
            var expression = query as QueryExpression;
            if (expression != null)
                return expression.Criteria.Conditions.Where(c => c.AttributeName == "donau_automation" && c.Values.Count > 0).Select(c => c.Values[0] as string).FirstOrDefault();
            var fetch = query as FetchExpression;
            if (fetch != null)
                return XElement.Parse(fetch.Query).Descendants("condition").Where(c => (string)c.Attribute("attribute") == "donau_automation").Select(c => (string)c.Attribute("value")).FirstOrDefault();
            return null;
        }
    }
}
