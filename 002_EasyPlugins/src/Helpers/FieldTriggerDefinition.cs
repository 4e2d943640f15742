namespace EasyPlugins.Helpers
{
    /// <summary>
    /// The trigger record that the Silverlight part saves: the same logical names and numbers as
    /// its Statics.FieldTriggerDefinition.
    /// </summary>
    public static class FieldTriggerDefinition
    {
        public const string EntityName = "ep_fieldtrigger";

        public static class Columns
        {
            public const string Id = "ep_fieldtriggerid";
            public const string Name = "ep_name";
            public const string Entity = "ep_entity";
            public const string PreCreate = "ep_precreate";
            public const string PostCreate = "ep_postcreate";
            public const string PreUpdate = "ep_preupdate";
            public const string PostUpdate = "ep_postupdate";
            public const string PreDelete = "ep_predelete";
            public const string PostDelete = "ep_postdelete";
            public const string Synchronous = "ep_synchronous";
            public const string RulesXml = "ep_rulesxml";
            public const string ActionsXml = "ep_actionsxml";
            public const string Active = "ep_active";
            public const string Order = "ep_order";
            public const string TriggerType = "ep_triggertype";
            public const string IsPeriodic = "ep_isperiodic";
            public const string Period = "ep_period";
            public const string PeriodUnit = "ep_periodunit";
            public const string StartDate = "ep_startdate";
            /// <summary>
            /// The id of the schedule's process, stored as text.
            /// </summary>
            public const string ProcessId = "ep_processid";
        }

        /// <summary>
        /// Stored as an int. Field is the default kind (the UI's PerRecord, CrmFieldTrigger, Plugin
        /// and EntityTrigger); Scheduled triggers run on their schedule, not on a record.
        /// </summary>
        public static class TriggerTypes
        {
            public const int Field = 0;
            public const int Scheduled = 1;
        }
    }
}
