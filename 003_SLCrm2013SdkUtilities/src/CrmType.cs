namespace SL.Crm2013Sdk
{
    /// <summary>
    /// The kinds of value that SetAttribute writes, and the kinds of attribute that the UI tells
    /// apart by their metadata (the Attribute... values).
    /// </summary>
    public enum CrmType
    {
        Guid,
        EntityReference,
        PartyList,
        OptionSet,
        Integer,
        Double,
        Decimal,
        Money,
        Boolean,
        DateTime,
        AttributeNone,
        AttributeBoolean,
        AttributeDateTime,
        AttributeDecimal,
        AttributeDouble,
        AttributeInteger,
        AttributeLookup,
        AttributeMoney,
        AttributePicklist,
        AttributeUniqueidentifier
    }
}
