// Replacement for the generated CRM 2013 SOAP proxy SL.Crm2013Sdk.CrmOrganizationService (made
// from the Organization.svc/web WSDL, not in the repo): the data contracts and members that
// 003 and the Silverlight part use, the service contract with BeginExecute / EndExecute, and a
// client that sends the request through WCF as a generated client does.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace SL.Crm2013Sdk.CrmOrganizationService
{
    #region Records

    /// <summary>
    /// A key and a value, both settable, as the proxy's collections hold them.
    /// </summary>
    [DataContract(Name = "KeyValuePairOf{0}{1}", Namespace = "http://schemas.datacontract.org/2004/07/System.Collections.Generic")]
    public class KeyValuePair<TKey, TValue>
    {
        [DataMember(Name = "key")]
        public TKey Key { get; set; }

        [DataMember(Name = "value")]
        public TValue Value { get; set; }
    }

    /// <summary>
    /// Values by name; reading a name that is absent throws, as the SDK's collections do.
    /// </summary>
    [CollectionDataContract(Name = "AttributeCollection", Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", ItemName = "KeyValuePairOfstringanyType")]
    public class AttributeCollection : ObservableCollection<KeyValuePair<string, object>>
    {
        public bool ContainsKey(string key)
        {
            return this.Any(p => p.Key == key);
        }

        public object this[string key]
        {
            get
            {
                var pair = this.FirstOrDefault(p => p.Key == key);
                if (pair == null)
                {
                    throw new KeyNotFoundException(key);
                }
                return pair.Value;
            }
            set
            {
                var pair = this.FirstOrDefault(p => p.Key == key);
                if (pair == null)
                {
                    Add(new KeyValuePair<string, object> { Key = key, Value = value });
                }
                else
                {
                    pair.Value = value;
                }
            }
        }
    }

    [CollectionDataContract(Name = "ParameterCollection", Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", ItemName = "KeyValuePairOfstringanyType")]
    public class ParameterCollection : AttributeCollection
    {
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class Entity
    {
        public Entity()
        {
            Attributes = new AttributeCollection();
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string LogicalName { get; set; }

        /// <summary>
        /// Only Id, LogicalName and Attributes are contract members here; the SDK's Entity also
        /// carries FormattedValues, RelatedEntities and EntityState, for which this type has no
        /// members.
        /// </summary>
        [DataMember]
        public AttributeCollection Attributes { get; set; }

        public object this[string attributeName]
        {
            get { return Attributes[attributeName]; }
            set { Attributes[attributeName] = value; }
        }

        /// <summary>
        /// The value as T; the default of T when the attribute is absent.
        /// </summary>
        public T GetAttributeValue<T>(string attributeName)
        {
            return Attributes.ContainsKey(attributeName) && Attributes[attributeName] != null ? (T)Attributes[attributeName] : default(T);
        }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class EntityReference
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string LogicalName { get; set; }

        [DataMember]
        public string Name { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class EntityCollection
    {
        public EntityCollection()
        {
            Entities = new ObservableCollection<Entity>();
        }

        [DataMember]
        public ObservableCollection<Entity> Entities { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class OptionSetValue
    {
        [DataMember]
        public int Value { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class Money
    {
        [DataMember]
        public decimal Value { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class AliasedValue
    {
        [DataMember]
        public object Value { get; set; }
    }

    #endregion

    #region Metadata

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata")]
    public enum AttributeTypeCode
    {
        [EnumMember] Boolean = 0,
        [EnumMember] Customer = 1,
        [EnumMember] DateTime = 2,
        [EnumMember] Decimal = 3,
        [EnumMember] Double = 4,
        [EnumMember] Integer = 5,
        [EnumMember] Lookup = 6,
        [EnumMember] Memo = 7,
        [EnumMember] Money = 8,
        [EnumMember] Owner = 9,
        [EnumMember] PartyList = 10,
        [EnumMember] Picklist = 11,
        [EnumMember] State = 12,
        [EnumMember] Status = 13,
        [EnumMember] String = 14,
        [EnumMember] Uniqueidentifier = 15,
        /// <summary>
        /// CalendarRules (16), ManagedProperty (19) and EntityName (20) of the SDK's enum have no
        /// member here, so a value of those kinds has no match in this type.
        /// </summary>
        [EnumMember] Virtual = 17,
        [EnumMember] BigInt = 18
    }

    /// <summary>
    /// Which parts of an entity's metadata a RetrieveEntity or RetrieveAllEntities returns.
    /// </summary>
    [Flags]
    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata")]
    public enum EntityFilters
    {
        [EnumMember] Entity = 1,
        [EnumMember] Attributes = 2,
        /// <summary>
        /// The SDK's enum also has Default (1), Privileges (4) and All (15); only these three flags
        /// exist here.
        /// </summary>
        [EnumMember] Relationships = 8
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class LocalizedLabel
    {
        [DataMember]
        public string Label { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class Label
    {
        /// <summary>
        /// The SDK's Label also holds LocalizedLabels, one per language; here only the user's
        /// localized label is kept.
        /// </summary>
        [DataMember]
        public LocalizedLabel UserLocalizedLabel { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class BooleanManagedProperty
    {
        [DataMember]
        public bool Value { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class ManyToManyRelationshipMetadata
    {
        [DataMember]
        public string IntersectEntityName { get; set; }

        [DataMember]
        public string Entity1LogicalName { get; set; }

        [DataMember]
        public string Entity2LogicalName { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class EntityMetadata
    {
        [DataMember]
        public string LogicalName { get; set; }

        [DataMember]
        public int? ObjectTypeCode { get; set; }

        [DataMember]
        public string PrimaryIdAttribute { get; set; }

        [DataMember]
        public Label DisplayName { get; set; }

        [DataMember]
        public BooleanManagedProperty IsCustomizable { get; set; }

        [DataMember]
        public bool? CanTriggerWorkflow { get; set; }

        [DataMember]
        public ObservableCollection<AttributeMetadata> Attributes { get; set; }

        [DataMember]
        public ObservableCollection<ManyToManyRelationshipMetadata> ManyToManyRelationships { get; set; }
    }

    /// <summary>
    /// Only the lookup, state and status subtypes are declared; the SDK's other attribute metadata
    /// types, picklist included, have no class here.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata")]
    [KnownType(typeof(LookupAttributeMetadata))]
    [KnownType(typeof(StateAttributeMetadata))]
    [KnownType(typeof(StatusAttributeMetadata))]
    public class AttributeMetadata
    {
        [DataMember]
        public string LogicalName { get; set; }

        [DataMember]
        public AttributeTypeCode? AttributeType { get; set; }

        [DataMember]
        public string AttributeOf { get; set; }

        [DataMember]
        public bool? IsValidForCreate { get; set; }

        [DataMember]
        public bool? IsValidForRead { get; set; }

        [DataMember]
        public bool? IsValidForUpdate { get; set; }

        [DataMember]
        public Label DisplayName { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class LookupAttributeMetadata : AttributeMetadata
    {
        [DataMember]
        public string[] Targets { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata")]
    [KnownType(typeof(StatusOptionMetadata))]
    public class OptionMetadata
    {
        [DataMember]
        public int? Value { get; set; }

        [DataMember]
        public Label Label { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class StatusOptionMetadata : OptionMetadata
    {
        [DataMember]
        public int? State { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class OptionSetMetadata
    {
        public OptionSetMetadata()
        {
            Options = new ObservableCollection<OptionMetadata>();
        }

        [DataMember]
        public ObservableCollection<OptionMetadata> Options { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class StateAttributeMetadata : AttributeMetadata
    {
        [DataMember]
        public OptionSetMetadata OptionSet { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Metadata")]
    public class StatusAttributeMetadata : AttributeMetadata
    {
        [DataMember]
        public OptionSetMetadata OptionSet { get; set; }
    }

    #endregion

    #region Queries

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class ColumnSet
    {
        /// <summary>
        /// The SDK's ColumnSet also lists Columns by name; here a query can ask only for all
        /// columns or for none.
        /// </summary>
        [DataMember]
        public bool AllColumns { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public enum ConditionOperator
    {
        /// <summary>
        /// Only two of the SDK's many condition operators exist here.
        /// </summary>
        [EnumMember] Equal,
        [EnumMember] In
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public enum LogicalOperator
    {
        [EnumMember] And,
        [EnumMember] Or
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public enum JoinOperator
    {
        [EnumMember] Inner,
        /// <summary>
        /// The SDK's JoinOperator also has Natural, which is absent here.
        /// </summary>
        [EnumMember] LeftOuter
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public enum OrderType
    {
        /// <summary>
        /// The SDK's OrderType also has Descending; only ascending order can be asked for here.
        /// </summary>
        [EnumMember] Ascending
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class ConditionExpression
    {
        [DataMember]
        public string AttributeName { get; set; }

        [DataMember]
        public ConditionOperator Operator { get; set; }

        [DataMember]
        public ObservableCollection<object> Values { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class FilterExpression
    {
        [DataMember]
        public ObservableCollection<ConditionExpression> Conditions { get; set; }

        [DataMember]
        public ObservableCollection<FilterExpression> Filters { get; set; }

        [DataMember]
        public LogicalOperator FilterOperator { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class LinkEntity
    {
        [DataMember]
        public string EntityAlias { get; set; }

        [DataMember]
        public JoinOperator JoinOperator { get; set; }

        [DataMember]
        public string LinkFromEntityName { get; set; }

        [DataMember]
        public string LinkFromAttributeName { get; set; }

        [DataMember]
        public string LinkToEntityName { get; set; }

        [DataMember]
        public string LinkToAttributeName { get; set; }

        /// <summary>
        /// The SDK's LinkEntity also has LinkCriteria and nested LinkEntities, so a link here
        /// cannot be filtered or chained.
        /// </summary>
        [DataMember]
        public ColumnSet Columns { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class OrderExpression
    {
        [DataMember]
        public string AttributeName { get; set; }

        [DataMember]
        public OrderType OrderType { get; set; }
    }

    /// <summary>
    /// The SDK's PagingInfo has Count, PageNumber, PagingCookie and ReturnTotalRecordCount; this
    /// one has no members, so a query here cannot ask for a page.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class PagingInfo
    {
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    public class QueryExpression
    {
        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public ColumnSet ColumnSet { get; set; }

        [DataMember]
        public FilterExpression Criteria { get; set; }

        [DataMember]
        public ObservableCollection<LinkEntity> LinkEntities { get; set; }

        [DataMember]
        public ObservableCollection<OrderExpression> Orders { get; set; }

        [DataMember]
        public PagingInfo PageInfo { get; set; }
    }

    #endregion

    #region Service

    /// <summary>
    /// A request by name with its parameters by name, e.g. "Create" with "Target".
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    [KnownType(typeof(Entity))]
    [KnownType(typeof(EntityReference))]
    [KnownType(typeof(EntityCollection))]
    [KnownType(typeof(OptionSetValue))]
    [KnownType(typeof(Money))]
    [KnownType(typeof(AliasedValue))]
    [KnownType(typeof(QueryExpression))]
    [KnownType(typeof(EntityFilters))]
    [KnownType(typeof(EntityMetadata))]
    [KnownType(typeof(EntityMetadata[]))]
    [KnownType(typeof(ObservableCollection<EntityMetadata>))]
    public class OrganizationRequest
    {
        public OrganizationRequest()
        {
            Parameters = new ParameterCollection();
        }

        [DataMember]
        public string RequestName { get; set; }

        [DataMember]
        public ParameterCollection Parameters { get; set; }

        public object this[string parameterName]
        {
            get { return Parameters[parameterName]; }
            set { Parameters[parameterName] = value; }
        }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    [KnownType(typeof(Entity))]
    [KnownType(typeof(EntityCollection))]
    [KnownType(typeof(EntityMetadata))]
    [KnownType(typeof(ObservableCollection<EntityMetadata>))]
    public class OrganizationResponse
    {
        public OrganizationResponse()
        {
            Results = new ParameterCollection();
        }

        /// <summary>
        /// The SDK's response also carries ResponseName, which this type lacks.
        /// </summary>
        [DataMember]
        public ParameterCollection Results { get; set; }

        public object this[string resultName]
        {
            get { return Results[resultName]; }
        }
    }

    [ServiceContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts/Services", Name = "IOrganizationService")]
    public interface IOrganizationService
    {
        /// <summary>
        /// Only Execute is in this contract; the proxy generated from the WSDL also has Create,
        /// Retrieve, Update, Delete and the other service operations.
        /// </summary>
        [OperationContract(AsyncPattern = true, Action = "http://schemas.microsoft.com/xrm/2011/Contracts/Services/IOrganizationService/Execute",
            ReplyAction = "http://schemas.microsoft.com/xrm/2011/Contracts/Services/IOrganizationService/ExecuteResponse")]
        IAsyncResult BeginExecute(OrganizationRequest request, AsyncCallback callback, object asyncState);

        OrganizationResponse EndExecute(IAsyncResult result);
    }

    /// <summary>
    /// Sends Execute to the organization service's SOAP endpoint through WCF.
    /// </summary>
    public class OrganizationServiceClient : ClientBase<IOrganizationService>, IOrganizationService
    {
        public OrganizationServiceClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public IAsyncResult BeginExecute(OrganizationRequest request, AsyncCallback callback, object asyncState)
        {
            return Channel.BeginExecute(request, callback, asyncState);
        }

        public OrganizationResponse EndExecute(IAsyncResult result)
        {
            return Channel.EndExecute(result);
        }
    }

    #endregion
}
