/*
 * Holds nine string constants, all with the EasyPlugins prefix, each pairing synchronous or
 * asynchronous with pre or post and with create, update or delete. The values match
 * PluginStepDefinition.Initial one for one, so a change here needs the same change there.
 */
namespace DynamicsExpressionFields.Statics
{
	public static class PluginDefinition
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
}
