/*
 * Handles the synchronous post-delete event. A deleted trigger definition is passed to
 * ManageScheduledTriggers with the context's target and the pre-image, as a Delete in the Post
 * stage with the synchronous flag true. For other entities the synchronous post-delete triggers
 * are loaded, and each runs through ProcessTrigger with the pre-image, post-image and target.
 */
using EasyPlugins.DataModels;
using EasyPlugins.Helpers;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using System.Web.Services.Protocols;

namespace EasyPlugins
{
	public class SynchronousPostDeleteStep : IPlugin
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
                    SharedFunctions.ManageScheduledTriggers(crmService, PluginsHelper.GetTargetEntity(context), PluginsHelper.GetPreImageEntity(context), context.UserId, CrudOperation.Delete, PluginOperationType.Post, true);
				else
				{
					// The true flag is the counterpart of the false flag passed by the
					// asynchronous delete step for the same PostDelete stage.
					var triggers = SharedFunctions.GetTriggers(crmService, context.PrimaryEntityName, SharedFunctions.PluginStep.PostDelete, true)
						.Entities.Select(ent => new FieldTrigger(ent)).ToList();
					if (triggers.Count == 0)
						return;
					// The pre-image carries the deleted record's values, which a delete request
					// does not otherwise include.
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
				// Throwing InvalidPluginExecutionException here cancels the delete and returns
				// only this message. The original exception and its stack trace are not attached.
				throw new InvalidPluginExecutionException(e.Message);
			}
		}
	}
}
