using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;

namespace Plugin
{
    /// <summary>
    /// Base class of the plug-ins (the Developer Toolkit's pattern): the CRM calls Execute, which
    /// builds the LocalPluginContext and runs the handler registered for the step's stage, message
    /// and primary entity (an empty entity name matches every entity).
    /// </summary>
    public abstract class Plugin : IPlugin
    {
        protected readonly List<Tuple<int, string, string, Action<LocalPluginContext>>> RegisteredEvents = new List<Tuple<int, string, string, Action<LocalPluginContext>>>();

        public void Execute(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
                throw new ArgumentNullException("serviceProvider");

            var localContext = new LocalPluginContext(serviceProvider);
            var context = localContext.PluginExecutionContext;
            var action = RegisteredEvents
                .Where(e => e.Item1 == context.Stage && e.Item2 == context.MessageName && (string.IsNullOrEmpty(e.Item3) || e.Item3 == context.PrimaryEntityName))
                .Select(e => e.Item4).FirstOrDefault();
            if (action != null)
                action(localContext);
        }
    }

    /// <summary>
    /// What a plug-in step gets from the CRM: the execution context, the tracing service and the
    /// organization services of the calling user and of the system user.
    /// </summary>
    public class LocalPluginContext
    {
        public LocalPluginContext(IServiceProvider serviceProvider)
        {
            PluginExecutionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            TracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            OrganizationService = factory.CreateOrganizationService(PluginExecutionContext.UserId);
            OrganizationServiceSystem = factory.CreateOrganizationService(null);
        }

        public IPluginExecutionContext PluginExecutionContext { get; private set; }

        public ITracingService TracingService { get; private set; }

        public IOrganizationService OrganizationService { get; private set; }

        public IOrganizationService OrganizationServiceSystem { get; private set; }

        public void Trace(string message)
        {
            if (TracingService != null && !string.IsNullOrWhiteSpace(message))
                TracingService.Trace("{0}", message);
        }
    }
}
