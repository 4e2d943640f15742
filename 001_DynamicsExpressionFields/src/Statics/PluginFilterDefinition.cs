/*
 * Gathers the logical name of the sdkmessagefilter entity and the logical names of its columns as
 * compile-time constants.
 */
namespace DynamicsExpressionFields.Statics
{
	public static class PluginFilterDefinition
	{
		public const string EntityName = "sdkmessagefilter";

		public static class Columns
		{
			public const string Id = "sdkmessagefilterid";
			/// <summary>
			/// Holds the same string as PluginStepDefinition.Columns.SdkMessageId.
			/// </summary>
			public const string SdkMessageId = "sdkmessageid";
			public const string PrimaryObjectTypeCode = "primaryobjecttypecode";
			public const string CustomizationLevel = "customizationlevel";
			public const string SecondaryObjectTypeCode = "secondaryobjecttypecode";
			public const string IsCustomProcessingStepAllowed = "iscustomprocessingstepallowed";
			public const string Availability = "availability";
			public const string IsVisible = "isvisible";
		}
	}
}
