/*
 * Handles a record delete before it runs. When the deleted record is a field or scheduled trigger
 * definition, it passes the pre-image to scheduled-trigger management and stops. For any other
 * entity it loads the pre-delete field triggers for that entity through the admin service, wraps
 * each row as a FieldTrigger, and runs them in turn with the record images and the caller's
 * identity.
 */
using System;
using EasyPlugins.DataModels;
using EasyPlugins.Helpers;
using Microsoft.Xrm.Sdk;
using System.Linq;

namespace EasyPlugins
{
    public class SynchronousPreDeleteStep : IPlugin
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
                // A null user id gives a service running as the system user, and trigger lookup
                // and management go through it; userService is handed on for work done as the
                // caller.
                IOrganizationService adminService = factory.CreateOrganizationService(null);

                //check if call is a field trigger or scheduled trigger
                if (context.PrimaryEntityName == FieldTriggerDefinition.EntityName || context.PrimaryEntityName == ScheduledTriggerDefinition.EntityName)
                {
                    // The pre-image fills both the record and prior-state arguments, since a
                    // delete's Target is only an entity reference.
                    SharedFunctions.ManageScheduledTriggers(adminService, PluginsHelper.GetPreImageEntity(context), PluginsHelper.GetPreImageEntity(context), context.UserId, CrudOperation.Delete, PluginOperationType.Pre, true);
                    return;
                }

                var fields = SharedFunctions.GetTriggers(adminService, context.PrimaryEntityName, SharedFunctions.PluginStep.PreDelete, true);
                var fieldTriggers = fields.Entities.Select(ent => new FieldTrigger(ent)).ToList();

                // With no triggers, the images are never read.
                if (fieldTriggers.Count == 0)
                {
                    //no triggers found to process, exiting
                    return;
                }
                var preImage = PluginsHelper.GetPreImageEntity(context);
                var postImage = PluginsHelper.GetPostImageEntity(context);
                var target = PluginsHelper.GetTargetEntity(context);
                foreach (var trigger in fieldTriggers)
                {
                    SharedFunctions.ProcessTrigger(trigger, preImage, postImage, target, context.PrimaryEntityId, context.UserId, userService, adminService, context.Depth);
                }
            }
            catch (System.Web.Services.Protocols.SoapException soapEx)
            {
                throw new InvalidPluginExecutionException(soapEx.Message);
            }
            catch (System.Exception ex)
            {
                // Every error, SOAP or otherwise, is rethrown with only its message, which makes
                // the platform cancel the delete and show that text.
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }
    }
}
