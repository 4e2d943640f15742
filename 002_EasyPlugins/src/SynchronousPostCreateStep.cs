/*
 * Handles the synchronous post-create event, which runs inside the same transaction as the create.
 * Trigger definitions go to ManageScheduledTriggers with the target and post-image, as a Create in
 * the Post stage with the synchronous flag true. Other entities have their synchronous post-create
 * triggers loaded, wrapped as FieldTrigger objects and run one by one through ProcessTrigger.
 * Because the step is synchronous, the InvalidPluginExecutionException thrown on any failure is
 * reported to the caller and the create is rolled back.
 */
using EasyPlugins.DataModels;
using EasyPlugins.Helpers;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using System.Web.Services.Protocols;

namespace EasyPlugins
{
	public class SynchronousPostCreateStep : IPlugin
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
                    SharedFunctions.ManageScheduledTriggers(crmService, PluginsHelper.GetTargetEntity(context), PluginsHelper.GetPostImageEntity(context), context.UserId, CrudOperation.Create, PluginOperationType.Post, true);
				else
				{
					var triggers = SharedFunctions.GetTriggers(crmService, context.PrimaryEntityName, SharedFunctions.PluginStep.PostCreate, true)
						.Entities.Select(ent => new FieldTrigger(ent)).ToList();
					// With no matching triggers there is nothing to do, so the images are never
					// read.
					if (triggers.Count == 0)
						return;
					var postImage = PluginsHelper.GetPostImageEntity(context);
					var target = PluginsHelper.GetTargetEntity(context);
					// The pre-image is null because a newly created record had no earlier state.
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
