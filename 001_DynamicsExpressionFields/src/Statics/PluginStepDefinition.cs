/*
 * Gathers string constants for the sdkmessageprocessingstep entity: its logical name, its column
 * names, and two sets of nine step names. The Initial and Custom sets differ only in prefix,
 * EasyPlugins versus CustomPlugins, and share the same suffixes. A step name can therefore be
 * moved from one set to the other by swapping the prefix.
 */
using System;

namespace DynamicsExpressionFields.Statics
{
	public static class PluginStepDefinition
	{
		public const string EntityName = "sdkmessageprocessingstep";

		public static class Columns
		{
			/// <summary>
			/// Holds the same string as PluginImageDefinition.Columns.StepId.
			/// </summary>
			public const string Id = "sdkmessageprocessingstepid";
			/// <summary>
			/// The member is called PluginType, but its value is plugintypeid, the same string as
			/// PluginTypeDefinition.Columns.Id.
			/// </summary>
			public const string PluginType = "plugintypeid";
			public const string Rank = "rank";
			public const string SdkMessageId = "sdkmessageid";
			public const string Stage = "stage";
			public const string CustomizationLevel = "customizationlevel";
			public const string Mode = "mode";
			/// <summary>
			/// Holds the same string as PluginFilterDefinition.Columns.Id.
			/// </summary>
			public const string SdkMessageFilterId = "sdkmessagefilterid";
			public const string InvocationSource = "invocationsource";
			public const string AsyncAutoDelete = "asyncautodelete";
			public const string EventHandler = "eventhandler";
			public const string SolutionId = "solutionid";
			public const string SupportingSolutionId = "supportingsolutionid";
			public const string IsManaged = "ismanaged";
			public const string IsCustomizable = "iscustomizable";
			public const string IsHidden = "ishidden";
			public const string Name = "name";
		}

		/// <summary>
		/// These values are identical to those in PluginDefinition, so the two classes must be
		/// changed together to stay in step.
		/// </summary>
		public static class Initial
		{
			public const string AsynchronousPostCreateStep = "EasyPlugins.AsynchronousPostCreateStep";
			public const string AsynchronousPostUpdateStep = "EasyPlugins.AsynchronousPostUpdateStep";
			public const string AsynchronousPostDeleteStep = "EasyPlugins.AsynchronousPostDeleteStep";
			public const string SynchronousPostCreateStep = "EasyPlugins.SynchronousPostCreateStep";
			public const string SynchronousPostUpdateStep = "EasyPlugins.SynchronousPostUpdateStep";
			public const string SynchronousPostDeleteStep = "EasyPlugins.SynchronousPostDeleteStep";
			public const string SynchronousPreCreateStep = "EasyPlugins.SynchronousPreCreateStep";
			public const string SynchronousPreUpdateStep = "EasyPlugins.SynchronousPreUpdateStep";
			public const string SynchronousPreDeleteStep = "EasyPlugins.SynchronousPreDeleteStep";
		}

		public static class Custom
		{
			public const string AsynchronousPostCreateStep = "CustomPlugins.AsynchronousPostCreateStep";
			public const string AsynchronousPostUpdateStep = "CustomPlugins.AsynchronousPostUpdateStep";
			public const string AsynchronousPostDeleteStep = "CustomPlugins.AsynchronousPostDeleteStep";
			public const string SynchronousPostCreateStep = "CustomPlugins.SynchronousPostCreateStep";
			public const string SynchronousPostUpdateStep = "CustomPlugins.SynchronousPostUpdateStep";
			public const string SynchronousPostDeleteStep = "CustomPlugins.SynchronousPostDeleteStep";
			public const string SynchronousPreCreateStep = "CustomPlugins.SynchronousPreCreateStep";
			public const string SynchronousPreUpdateStep = "CustomPlugins.SynchronousPreUpdateStep";
			public const string SynchronousPreDeleteStep = "CustomPlugins.SynchronousPreDeleteStep";
		}
	}
}
