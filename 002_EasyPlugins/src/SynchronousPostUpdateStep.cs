/*
 * Handles the synchronous post-update event. A changed trigger definition goes to
 * ManageScheduledTriggers with the target and the post-image, as an Update in the Post stage with
 * the synchronous flag true. For other entities the synchronous post-update triggers are loaded.
 * Each trigger runs through ProcessTrigger with the pre-image, the target merged with the
 * pre-image, and the raw target. Any exception becomes an InvalidPluginExecutionException, which
 * rolls back the update.
 */
using EasyPlugins.DataModels;
using EasyPlugins.Helpers;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using System.Web.Services.Protocols;

namespace EasyPlugins
{
	public class SynchronousPostUpdateStep : IPlugin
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
                    SharedFunctions.ManageScheduledTriggers(crmService, PluginsHelper.GetTargetEntity(context), PluginsHelper.GetPostImageEntity(context), context.UserId, CrudOperation.Update, PluginOperationType.Post, true);
				else
				{
					var triggers = SharedFunctions.GetTriggers(crmService, context.PrimaryEntityName, SharedFunctions.PluginStep.PostUpdate, true)
						.Entities.Select(ent => new FieldTrigger(ent)).ToList();
					// Exits before reading any image when no synchronous post-update trigger
					// exists for this entity.
					if (triggers.Count == 0)
						return;
					var preImage = PluginsHelper.GetPreImageEntity(context);
					var target = PluginsHelper.GetTargetEntity(context);
					// The target holds only the attributes sent in the update. Merging it with the
					// pre-image yields a record that also carries the fields this update left
					// unchanged.
					var merged = PluginsHelper.Merge(target, preImage);
					foreach (var trigger in triggers)
						SharedFunctions.ProcessTrigger(trigger, preImage, merged, target, context.PrimaryEntityId, context.UserId, organizationService, crmService, context.Depth);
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
