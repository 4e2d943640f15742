namespace DynamicsExpressionFields.Statics
{
	/// <summary>
	/// One planned run of a scheduled trigger: the same logical names as the plug-in's
	/// EasyPlugins.Helpers.ScheduledTriggerDefinition.
	/// </summary>
	public static class ScheduledTriggerDefinition
	{
		public const string EntityName = "ep_scheduledtrigger";

		public static class Columns
		{
			public const string Active = "ep_active";
			public const string Disable = "ep_disable";
			public const string IsPeriodic = "ep_isperiodic";
			public const string JobId = "ep_jobid";
			public const string Name = "ep_name";
			public const string Period = "ep_period";
			public const string PeriodUnit = "ep_periodunit";
			public const string StartDate = "ep_startdate";
			public const string TriggerId = "ep_triggerid";
		}
	}
}
