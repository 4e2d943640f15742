/*
 * Constants for the sdkmessage entity's logical name and its id and name columns.
 */
namespace DynamicsExpressionFields.Statics
{
	public static class PluginMessageDefinition
	{
		public const string EntityName = "sdkmessage";
		
		public static class Columns
		{
			public const string Id = "sdkmessageid";
			public const string Name = "name";
		}
	}
}
