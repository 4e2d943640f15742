namespace EasyPlugins.Helpers
{
    /// <summary>
    /// One occurrence of a scheduled trigger: a bulk-delete job deletes this record at StartDate,
    /// which fires the trigger. The same logical names as the Silverlight part's
    /// Statics.ScheduledTriggerDefinition.
    /// </summary>
    public static class ScheduledTriggerDefinition
    {
        public const string EntityName = "ep_scheduledtrigger";

        public static class Columns
        {
            public const string Id = "ep_scheduledtriggerid";
            public const string Name = "ep_name";
            /// <summary>
            /// The trigger's id, stored as text.
            /// </summary>
            public const string TriggerId = "ep_triggerid";
            public const string Active = "ep_active";
            public const string IsPeriodic = "ep_isperiodic";
            public const string StartDate = "ep_startdate";
            public const string Period = "ep_period";
            public const string PeriodUnit = "ep_periodunit";
            /// <summary>
            /// The bulk-delete job's id, stored as text.
            /// </summary>
            public const string JobId = "ep_jobid";
            public const string Disable = "ep_disable";
        }
    }
}
