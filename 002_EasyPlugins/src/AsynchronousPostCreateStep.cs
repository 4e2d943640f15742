/*
 * Handles the asynchronous post-create event and routes it one of two ways. If the new record is
 * itself a field-trigger or scheduled-trigger definition, its target and post-image go to
 * SharedFunctions.ManageScheduledTriggers as a Create in the Post stage, with the synchronous flag
 * set to false. Otherwise the post-create triggers for the entity are loaded, wrapped as
 * FieldTrigger objects, and each is run through ProcessTrigger. Any exception reaches the platform
 * as an InvalidPluginExecutionException that holds only the original message.
 */
using EasyPlugins.DataModels;
using EasyPlugins.Helpers;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using System.Web.Services.Protocols;

namespace EasyPlugins
{
    public class AsynchronousPostCreateStep : IPlugin
    {
        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        public void Execute(IServiceProvider serviceProvider)
        {
            try
            {
                var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                var organizationService = factory.CreateOrganizationService(context.UserId); //service to create and so on, under user account
                var crmService = factory.CreateOrganizationService(null); //service to send triggers, under admin account

                //run logic
                if(context.PrimaryEntityName == EasyPlugins.Helpers.FieldTriggerDefinition.EntityName || 
                    context.PrimaryEntityName == EasyPlugins.Helpers.ScheduledTriggerDefinition.EntityName)
                    SharedFunctions.ManageScheduledTriggers(crmService, PluginsHelper.GetTargetEntity(context), PluginsHelper.GetPostImageEntity(context), context.UserId, CrudOperation.Create, PluginOperationType.Post, false);
                else
                {
                    // Triggers are read through the system-user service. If none match, the list
                    // is empty and the loop below does nothing.
                    var triggers = SharedFunctions.GetTriggers(crmService, context.PrimaryEntityName, SharedFunctions.PluginStep.PostCreate, false)
                        .Entities.Select(ent => new FieldTrigger(ent)).ToList();
                    var postImage = PluginsHelper.GetPostImageEntity(context);
                    var target = PluginsHelper.GetTargetEntity(context);
                    // A create has no earlier state, so the pre-image is null. Depth, the
                    // platform's count of nested plug-in calls, is forwarded along with both
                    // services.
                    foreach (var trigger in triggers)
                        SharedFunctions.ProcessTrigger(trigger, null, postImage, target, context.PrimaryEntityId, context.UserId, organizationService, crmService, context.Depth);
                }
            }
            catch (SoapException e)
            {
                throw new InvalidPluginExecutionException(e.Message);
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException(e.Message);
            }
        }
    }
}
