using System;
using EasyPlugins.DataModels;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace EasyPlugins.Helpers
{
    /// <summary>
    /// Reads the execution context of a step and the records it holds.
    /// </summary>
    public static class PluginsHelper
    {
        /// <summary>
        /// Image aliases as the steps are registered by the UI.
        /// </summary>
        public const string PreImageAlias = "preImage";
        public const string PostImageAlias = "postImage";

        /// <summary>
        /// The record being created or updated; null on delete, whose Target is an
        /// EntityReference.
        /// </summary>
        public static Entity GetTargetEntity(IPluginExecutionContext context)
        {
            if (!context.InputParameters.Contains("Target"))
            {
                return null;
            }
            return context.InputParameters["Target"] as Entity;
        }

        public static Entity GetPreImageEntity(IPluginExecutionContext context)
        {
            return context.PreEntityImages.Contains(PreImageAlias) ? context.PreEntityImages[PreImageAlias] : null;
        }

        public static Entity GetPostImageEntity(IPluginExecutionContext context)
        {
            return context.PostEntityImages.Contains(PostImageAlias) ? context.PostEntityImages[PostImageAlias] : null;
        }

        /// <summary>
        /// The record as it is after the operation: the image's attributes, overwritten by the
        /// target's.
        /// </summary>
        public static Entity Merge(Entity target, Entity image)
        {
            if (image == null)
            {
                return target;
            }
            if (target == null)
            {
                return image;
            }
            var merged = new Entity(target.LogicalName) { Id = target.Id != Guid.Empty ? target.Id : image.Id };
            foreach (var attribute in image.Attributes)
            {
                merged[attribute.Key] = attribute.Value;
            }
            foreach (var attribute in target.Attributes)
            {
                merged[attribute.Key] = attribute.Value;
            }
            return merged;
        }

        public static string ReplaceAll(string text, string key, string value)
        {
            return text.Replace(key, value);
        }

        public static CrmComplexObject ToComplexObject(EntityReference reference)
        {
            return new CrmComplexObject(reference.Id, reference.LogicalName, reference.Name);
        }

        /// <summary>
        /// An int column or an option set's code; the default when the column is absent.
        /// </summary>
        public static int GetInteger(this Entity entity, string attribute, int defaultValue)
        {
            if (!entity.Contains(attribute) || entity[attribute] == null)
            {
                return defaultValue;
            }
            var value = entity[attribute];
            if (value is OptionSetValue)
            {
                return ((OptionSetValue)value).Value;
            }
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Retrieve that gives null when the record does not exist.
        /// </summary>
        public static Entity RetrieveEntity(this IOrganizationService service, string entityName, Guid id, ColumnSet columns)
        {
            try
            {
                return service.Retrieve(entityName, id, columns);
            }
            catch
            {
                return null;
            }
        }
    }
}
