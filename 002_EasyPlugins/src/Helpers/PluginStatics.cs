/*
 * Holds enums for CRUD operation and pre or post timing, plus the pipeline stage numbers 10, 20
 * and 40.
 */
namespace EasyPlugins.Helpers
{
    public enum CrudOperation
    {
        Create,
        Update,
        Delete
    }

    public enum PluginOperationType
    {
        Pre,
        Post
    }

    public static class PluginStatics
    {
        public const int PreValidationStage = 10;
        public const int PreOperationStage = 20;
        public const int PostOperationStage = 40;
    }
}
