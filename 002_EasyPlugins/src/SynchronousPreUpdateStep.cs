using Microsoft.Xrm.Sdk;
using EasyPlugins.DataModels;
using EasyPlugins.Helpers;
using System;
using System.Linq;

namespace EasyPlugins
{
    /// <summary>
    /// Runs before a record is updated; processes the pre-update triggers for the record's type, or
    /// keeps scheduled triggers in step when a trigger definition itself changes.
    /// </summary>
    public class SynchronousPreUpdateStep : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                // Obtain the execution context service from the service provider.
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                // Obtain the org service factory service from the service provider
                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

                // Use the org service factory to create service objects using different users
                IOrganizationService userService = factory.CreateOrganizationService(context.UserId);
                IOrganizationService adminService = factory.CreateOrganizationService(null);

                //check if call is a field trigger or scheduled trigger
                if (context.PrimaryEntityName == FieldTriggerDefinition.EntityName || context.PrimaryEntityName == ScheduledTriggerDefinition.EntityName)
                {
                    // The target holds only the changed fields, so the pre-image is passed too,
                    // supplying the definition's earlier values.
                    SharedFunctions.ManageScheduledTriggers(adminService, PluginsHelper.GetTargetEntity(context), PluginsHelper.GetPreImageEntity(context), context.UserId, CrudOperation.Update, PluginOperationType.Pre, true);
                    return;
                }

                var fields = SharedFunctions.GetTriggers(adminService, context.PrimaryEntityName, SharedFunctions.PluginStep.PreUpdate, true);
                var fieldTriggers = fields.Entities.Select(ent => new FieldTrigger(ent)).ToList();

                if (fieldTriggers.Count == 0)
                {
                    //no triggers found to process, exiting
                    return;
                }
                var preImage = PluginsHelper.GetPreImageEntity(context);
                var target = PluginsHelper.GetTargetEntity(context);
                // The target holds only changed attributes; merging it over the pre-image gives
                // the full record, e.g. pre-image {a=1,b=2} and target {b=5} give {a=1,b=5}.
                var merged = PluginsHelper.Merge(target, preImage);//merge target and preImage to get the entity as it will look after the operation.
                foreach (var trigger in fieldTriggers)
                {
                    // Triggers get the old state, the merged new state and the raw change set, so
                    // they can compare before and after.
                    SharedFunctions.ProcessTrigger(trigger, preImage, merged, target, context.PrimaryEntityId, context.UserId, userService, adminService, context.Depth);
                }
            }
            catch (System.Web.Services.Protocols.SoapException soapEx)
            {
                throw new InvalidPluginExecutionException(soapEx.Message);
            }
            catch (System.Exception ex)
            {
                // Throwing this exception cancels the update and returns the message to the
                // caller.
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }
    }
}
