/*
 * Handles the asynchronous post-delete event. A deleted field-trigger or scheduled-trigger
 * definition goes to ManageScheduledTriggers as a Delete in the Post stage. The platform's Delete
 * target is an EntityReference rather than an Entity, so a new empty Entity of the primary type
 * fills the first slot, and the pre-image carries the removed values. For other entities the
 * post-delete triggers are loaded with the synchronous flag false. Each trigger runs through
 * ProcessTrigger with the pre-image, post-image and target.
 */
using EasyPlugins.DataModels;
using EasyPlugins.Helpers;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using System.Web.Services.Protocols;

namespace EasyPlugins
{
	public class AsynchronousPostDeleteStep : IPlugin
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
                    SharedFunctions.ManageScheduledTriggers(crmService, new Entity(context.PrimaryEntityName), PluginsHelper.GetPreImageEntity(context), context.UserId, CrudOperation.Delete, PluginOperationType.Post, false);
				else
				{
					var triggers = SharedFunctions.GetTriggers(crmService, context.PrimaryEntityName, SharedFunctions.PluginStep.PostDelete, false)
						.Entities.Select(ent => new FieldTrigger(ent)).ToList();
					// Returning early skips reading the images when no trigger is registered for
					// this entity and step.
					if (triggers.Count == 0)
						return;
					// The pre-image holds the values the deleted record had, the only full copy of
					// its data available at this point.
					var preImage = PluginsHelper.GetPreImageEntity(context);
					var postImage = PluginsHelper.GetPostImageEntity(context);
					var target = PluginsHelper.GetTargetEntity(context);
					foreach (var trigger in triggers)
						SharedFunctions.ProcessTrigger(trigger, preImage, postImage, target, context.PrimaryEntityId, context.UserId, organizationService, crmService, context.Depth);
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
