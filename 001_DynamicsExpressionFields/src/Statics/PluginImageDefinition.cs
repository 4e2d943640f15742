/*
 * Gathers the logical name of the sdkmessageprocessingstepimage entity and the logical names of
 * its columns as compile-time constants.
 */
namespace DynamicsExpressionFields.Statics
{
	public static class PluginImageDefinition
	{
		public const string EntityName = "sdkmessageprocessingstepimage";

		public static class Columns
		{
			public const string Id = "sdkmessageprocessingstepimageid";
			public const string CustomizationLevel = "customizationlevel";
			public const string ImageType = "imagetype";
			public const string MessagePropertyName = "messagepropertyname";
			public const string IsManaged = "ismanaged";
			public const string IsCustomizable = "iscustomizable";
			public const string SolutionId = "solutionid";
			public const string Name = "name";
			/// <summary>
			/// Holds the same string as PluginStepDefinition.Columns.Id.
			/// </summary>
			public const string StepId = "sdkmessageprocessingstepid";
			public const string EntityAlias = "entityalias";
		}
	}
}
