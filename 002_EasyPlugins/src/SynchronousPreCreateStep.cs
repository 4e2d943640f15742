/*
 * Handles the synchronous pre-create event, which runs before the record is written. A trigger
 * definition being created is passed to ManageScheduledTriggers with the target in both record
 * slots, as a Create in the Pre stage with the synchronous flag true. For other entities the
 * synchronous pre-create triggers are loaded, and each runs through ProcessTrigger with no
 * pre-image. A failure becomes an InvalidPluginExecutionException, which stops the create.
 */
using EasyPlugins.DataModels;
using EasyPlugins.Helpers;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using System.Web.Services.Protocols;

namespace EasyPlugins
{
	public class SynchronousPreCreateStep : IPlugin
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
                if (context.PrimaryEntityName == EasyPlugins.Helpers.FieldTriggerDefinition.EntityName ||
                    context.PrimaryEntityName == EasyPlugins.Helpers.ScheduledTriggerDefinition.EntityName)
                    SharedFunctions.ManageScheduledTriggers(crmService, PluginsHelper.GetTargetEntity(context), PluginsHelper.GetTargetEntity(context), context.UserId, CrudOperation.Create, PluginOperationType.Pre, true);
                else
                {
                    // PluginStep.PreCreate selects the triggers for this stage. The true flag
                    // matches the one passed by the other synchronous steps.
                    var triggers = SharedFunctions.GetTriggers(crmService, context.PrimaryEntityName, SharedFunctions.PluginStep.PreCreate, true)
                        .Entities.Select(ent => new FieldTrigger(ent)).ToList();
                    if (triggers.Count == 0)
                        return;
                    var postImage = PluginsHelper.GetPostImageEntity(context);
                    var target = PluginsHelper.GetTargetEntity(context);
                    // Depth, the platform's count of nested plug-in calls, is forwarded to
                    // ProcessTrigger with each trigger along with both services.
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
