namespace DynamicsExpressionFields.Statics
{
	/// <summary>
	/// The trigger record: the same logical names and numbers as the plug-in's
	/// EasyPlugins.Helpers.FieldTriggerDefinition, which reads what this UI saves.
	/// </summary>
	public static class FieldTriggerDefinition
	{
		public const string EntityName = "ep_fieldtrigger";

		public static class Columns
		{
			public const string Id = "ep_fieldtriggerid";
			public const string Name = "ep_name";
			public const string Entity = "ep_entity";
			public const string TriggerType = "ep_triggertype";
			public const string PreCreate = "ep_precreate";
			public const string PostCreate = "ep_postcreate";
			public const string PreUpdate = "ep_preupdate";
			public const string PostUpdate = "ep_postupdate";
			public const string PreDelete = "ep_predelete";
			public const string PostDelete = "ep_postdelete";
			public const string Synchronous = "ep_synchronous";
			public const string ActionsXml = "ep_actionsxml";
			public const string RulesXml = "ep_rulesxml";
			public const string Active = "ep_active";
			public const string Order = "ep_order";
			public const string IsPeriodic = "ep_isperiodic";
			public const string Period = "ep_period";
			public const string PeriodUnit = "ep_periodunit";
			public const string StartDate = "ep_startdate";
		}

		/// <summary>
		/// Saved as an int. The first four names are one kind, the field trigger that runs on a
		/// record's create, update or delete (0, the plug-in's TriggerTypes.Field); Scheduled is
		/// the plug-in's TriggerTypes.Scheduled.
		/// </summary>
		public enum TriggerType
		{
			PerRecord = 0,
			CrmFieldTrigger = PerRecord,
			Plugin = PerRecord,
			EntityTrigger = PerRecord,
			Scheduled = 1
		}

		/// <summary>
		/// How a scheduled trigger's schedule stands, as the trigger list checks it.
		/// </summary>
		public enum ProcessState
		{
			Ok,
			NoProcess,
			NoScheduleEntity,
			ProcessStopped
		}
	}
}
