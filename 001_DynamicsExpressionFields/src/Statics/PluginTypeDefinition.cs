/*
 * Constants for the plugintype entity's logical name and its id and name columns.
 */
namespace DynamicsExpressionFields.Statics
{
	public static class PluginTypeDefinition
	{
		public const string EntityName = "plugintype";
		
		public static class Columns
		{
			public const string Id = "plugintypeid";
			public const string Name = "name";
		}
	}
}
