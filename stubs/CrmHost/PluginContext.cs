// Stand-in for what the CRM 2013 pipeline hands a plug-in step: its execution context, and the
// service provider with the organization service factory.
using System;
using Microsoft.Xrm.Sdk;

namespace CrmHost
{
    public class PluginContext : IPluginExecutionContext
    {
        public PluginContext(string message, int stage, int mode, string entityName, Guid entityId, Guid userId, int depth)
        {
            MessageName = message;
            Stage = stage;
            Mode = mode;
            PrimaryEntityName = entityName;
            PrimaryEntityId = entityId;
            UserId = userId;
            // InitiatingUserId always equals UserId here, while CRM keeps the two apart when a
            // step runs impersonated.
            InitiatingUserId = userId;
            Depth = depth;
            InputParameters = new ParameterCollection();
            OutputParameters = new ParameterCollection();
            SharedVariables = new ParameterCollection();
            PreEntityImages = new EntityImageCollection();
            PostEntityImages = new EntityImageCollection();
            // Every synchronous step (mode 0) reports being in a transaction here, stage 10
            // included, whereas CRM runs pre-validation outside the transaction at depth 1.
            IsInTransaction = mode == 0;
            OperationCreatedOn = DateTime.UtcNow;
        }

        public int Stage { get; private set; }
        public IPluginExecutionContext ParentContext { get; private set; }
        public int Mode { get; private set; }
        public int IsolationMode { get; private set; }
        public int Depth { get; private set; }
        public string MessageName { get; private set; }
        public string PrimaryEntityName { get; private set; }
        public Guid? RequestId { get; private set; }
        public string SecondaryEntityName { get; private set; }
        public ParameterCollection InputParameters { get; private set; }
        public ParameterCollection OutputParameters { get; private set; }
        public ParameterCollection SharedVariables { get; private set; }
        public Guid UserId { get; private set; }
        public Guid InitiatingUserId { get; private set; }
        public Guid BusinessUnitId { get; private set; }
        public Guid OrganizationId { get; private set; }
        public string OrganizationName { get; private set; }
        public Guid PrimaryEntityId { get; private set; }
        public EntityImageCollection PreEntityImages { get; private set; }
        public EntityImageCollection PostEntityImages { get; private set; }
        public EntityReference OwningExtension { get; private set; }
        public Guid CorrelationId { get; private set; }
        public bool IsExecutingOffline { get; private set; }
        public bool IsOfflinePlayback { get; private set; }
        public bool IsInTransaction { get; private set; }
        public Guid OperationId { get; private set; }
        public DateTime OperationCreatedOn { get; private set; }
    }

    /// <summary>
    /// Gives a step its context and a factory whose services run as the given user, or as the
    /// system user for null, at the step's depth.
    /// </summary>
    public class PluginServiceProvider : IServiceProvider, IOrganizationServiceFactory
    {
        private readonly CrmServer _server;
        private readonly PluginContext _context;

        public PluginServiceProvider(CrmServer server, PluginContext context)
        {
            _server = server;
            _context = context;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext))
            {
                return _context;
            }
            if (serviceType == typeof(IOrganizationServiceFactory))
            {
                return this;
            }
            // Any other type, ITracingService included, gives null here, while the CRM pipeline's
            // provider also supplies a tracing service.
            return null;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return new OrganizationService(_server, userId.HasValue ? userId.Value : CrmServer.SystemUserId, _context.Depth);
        }
    }
}
