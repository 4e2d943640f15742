namespace DynamicsExpressionFields.Statics
{
	/// <summary>
	/// The system job record that runs a schedule.
	/// </summary>
	public static class AsyncOperationDefinition
	{
		public const string EntityName = "asyncoperation";

		public static class Columns
		{
			public const string Id = "asyncoperationid";
		}
	}
}
