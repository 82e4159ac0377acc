// Example host of the configurator plug-in (Torvarix.Crm.TapiInterface.Configurator), in the CRM's place: it does the CRM's part only. Over the
// CRM stand-in's organisation file it runs the RetrieveMultiple on donau_automation whose condition carries the
// request, builds the post-operation execution context and the service provider (tracing, and the organization
// services of the calling user and of the SYSTEM user), runs the plug-in step and prints its answer.
// Usage: PluginHost.exe <organisation file> "<x method='TEST' />" [user name]   (the trace goes to stderr)
using System;
using System.IO;
using System.Security;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Torvarix.Crm.TapiInterface.Configurator;

namespace PluginHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: PluginHost.exe <organisation file> <request xml> [user name]");
                return 2;
            }
            try
            {
                Console.WriteLine(Run(args[0], args[1], args.Length > 2 ? args[2] : null, Console.Error));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.GetType().Name + ": " + e.Message);
                return 1;
            }
        }

        /// <summary>Sends one request through the plug-in step and returns its answer.</summary>
        public static string Run(string organisationFile, string request, string userName, TextWriter trace)
        {
            string connection = "AuthType=OAuth;Url=http://127.0.0.1/torvarix;OrganizationFile=" + organisationFile + (userName == null ? string.Empty : ";Username=" + userName);
            var client = new CrmServiceClient(connection);
            if (!client.IsReady)
                throw new InvalidOperationException(client.LastCrmError);
            var whoAmI = (WhoAmIResponse)client.Execute(new WhoAmIRequest());
            Guid systemId = client.RetrieveMultiple(new FetchExpression("<fetch><entity name='systemuser'><attribute name='systemuserid' /><filter><condition attribute='fullname' operator='eq' value='SYSTEM' /></filter></entity></fetch>")).Entities[0].Id;

            var query = new FetchExpression("<fetch><entity name='donau_automation'><attribute name='donau_automation' /><filter><condition attribute='donau_automation' operator='eq' value='" + SecurityElement.Escape(request) + "' /></filter></entity></fetch>");
            var context = new RemoteExecutionContext
            {
                MessageName = "RetrieveMultiple", Stage = 40, Depth = 1, PrimaryEntityName = "donau_automation",
                UserId = whoAmI.UserId, InitiatingUserId = whoAmI.UserId, OrganizationId = whoAmI.OrganizationId, OrganizationName = client.ConnectedOrgUniqueName
            };
            context.InputParameters["Query"] = query;
            context.OutputParameters["BusinessEntityCollection"] = client.RetrieveMultiple(query);

            new ConfiguratorPlugin().Execute(new ServiceProvider(context, connection, systemId, trace));

            var result = (EntityCollection)context.OutputParameters["BusinessEntityCollection"];
            return result.Entities.Count > 0 ? result.Entities[0].GetAttributeValue<string>("donau_automation") : null;
        }

        private class ServiceProvider : IServiceProvider, IOrganizationServiceFactory, ITracingService
        {
            private readonly IPluginExecutionContext _context;
            private readonly string _connection;
            private readonly Guid _systemId;
            private readonly TextWriter _trace;

            public ServiceProvider(IPluginExecutionContext context, string connection, Guid systemId, TextWriter trace)
            {
                _context = context;
                _connection = connection;
                _systemId = systemId;
                _trace = trace;
            }

            public object GetService(Type serviceType)
            {
                if (serviceType == typeof(IPluginExecutionContext))
                    return _context;
                return serviceType == typeof(IOrganizationServiceFactory) || serviceType == typeof(ITracingService) ? this : null;
            }

            /// <summary>null is the SYSTEM user.</summary>
            public IOrganizationService CreateOrganizationService(Guid? userId)
                => new CrmServiceClient(_connection) { CallerId = userId ?? _systemId };

            public void Trace(string format, params object[] args)
                => _trace?.WriteLine(format, args);
        }
    }
}
