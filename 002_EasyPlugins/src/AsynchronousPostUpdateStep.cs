/*
 * Handles the asynchronous post-update event. For a field-trigger or scheduled-trigger definition,
 * the target is passed to ManageScheduledTriggers in both record slots, as an Update in the Post
 * stage with the synchronous flag false. For other entities the post-update triggers are loaded.
 * Each trigger runs through ProcessTrigger with three records: the pre-image, a record built by
 * merging target and pre-image, and the raw target. Exceptions are rethrown as
 * InvalidPluginExecutionException with the message only.
 */
using EasyPlugins.DataModels;
using EasyPlugins.Helpers;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using System.Web.Services.Protocols;

namespace EasyPlugins
{
	public class AsynchronousPostUpdateStep : IPlugin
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
                    SharedFunctions.ManageScheduledTriggers(crmService, PluginsHelper.GetTargetEntity(context), PluginsHelper.GetTargetEntity(context), context.UserId, CrudOperation.Update, PluginOperationType.Post, false);
                else
                {
                    var triggers = SharedFunctions.GetTriggers(crmService, context.PrimaryEntityName, SharedFunctions.PluginStep.PostUpdate, false)
                        .Entities.Select(ent => new FieldTrigger(ent)).ToList();
                    if (triggers.Count == 0)
                        return;
                    var preImage = PluginsHelper.GetPreImageEntity(context);
                    var target = PluginsHelper.GetTargetEntity(context);
                    // An Update target carries only the attributes that changed. Combining it with
                    // the pre-image gives a fuller picture of the record after the update, and
                    // triggers receive this merged record where the create and delete steps pass a
                    // post-image.
                    var merged = PluginsHelper.Merge(target, preImage);
                    // The unmerged target is passed as well, which keeps the set of attributes
                    // sent in this update available separately.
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
