/*
 * Tracks the state of one named item for an entity: the Guids of its plugin, step, filter, message
 * and images, a Processing flag, and an Updated/Error outcome with error text. The constructor
 * starts ImagesIds as an empty list so callers can add entries without a null check.
 */
using SL.Crm2013Sdk.CrmOrganizationService;
using System;
using System.Collections.Generic;

namespace DynamicsExpressionFields.DataModels
{
    public class PluginCreationItem
    {
        public EntityMetadata Entity { get; set; }

        public string Name { get; set; }

        public bool Processing { get; set; }

        //Guids
        public Guid PluginId { get; set; }
        public Guid StepId { get; set; }
        public Guid FilterId { get; set; }
        public Guid MessageId { get; set; }
        public List<PluginCreationImageItem> ImagesIds { get; set; }

        //Update status
        public bool Updated { get; set; }
        public bool Error { get; set; }
        public string ErrorText { get; set; }

        public PluginCreationItem()
        {
            this.ImagesIds = new List<PluginCreationImageItem>();
        }
    }

    /// <summary>
    /// Pairs one image's Guid with its Post flag and a property name.
    /// </summary>
    public class PluginCreationImageItem
    {
        public Guid ImageId { get; set; }
        public bool Post { get; set; }
        public string PropertyName { get; set; }
    }
}
