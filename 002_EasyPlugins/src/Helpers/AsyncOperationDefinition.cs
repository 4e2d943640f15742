/*
 * Logical names of the system job record, with the state and status numbers that are compared
 * against it, kept as plain constants.
 */
namespace EasyPlugins.Helpers
{
    /// <summary>
    /// The platform's system job record, which holds the bulk-delete jobs of the schedules.
    /// </summary>
    public static class AsyncOperationDefinition
    {
        public const string EntityName = "asyncoperation";

        public static class Columns
        {
            public const string Id = "asyncoperationid";
            public const string Name = "name";
            public const string State = "statecode";
            public const string Status = "statuscode";
        }

        public static class State
        {
            /// <summary>
            /// CrmServer sets statecode 3 with statuscode 30 once a bulk-delete job has finished.
            /// </summary>
            public const int Completed = 3;
        }

        public static class Status
        {
            public const int WaitingForResources = 0;
            /// <summary>
            /// CrmServer.RunJobsDue runs a job only while its statuscode is 10.
            /// </summary>
            public const int Waiting = 10;
            public const int Canceled = 32;
        }
    }
}
