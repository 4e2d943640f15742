/*
 * Tests the extension methods on the SL.Crm2013Sdk proxy entity types. SetAttribute turns a raw
 * value into the proxy type for a CrmType and stores it under a lower-cased key, and leaves the
 * field untouched when the value cannot be converted. The Get readers trim and lower-case the
 * name, unwrap AliasedValue and the proxy wrappers, and return a fixed default for an absent key.
 * The static lookups map entity names to object type codes and back, and give an entity's primary
 * id attribute name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SL.Crm2013Sdk.CrmOrganizationService;
using SL.Crm2013Sdk.Utilities;
using Xunit;

namespace SL.Crm2013Sdk.Tests
{
    public class DynamicsExtensionsTests
    {
        [Fact]
        public void SetAttributeWritesEachTypeAsTheProxyTypeUnderALowerCasedKey()
        {
            // Each call below passes the value in a different shape, a string for Money, an int
            // for OptionSet and a Guid for EntityReference, and the asserts read back the
            // converted proxy type.
            var id = Guid.NewGuid();
            var entity = new Entity { LogicalName = "account" };
            // With AttributeNone the value is stored as given.
            entity.SetAttribute("Name", CrmType.AttributeNone, "Contoso", 0, null);
            // The string "12.5" is parsed into a Money value of 12.5m.
            entity.SetAttribute("Revenue", CrmType.Money, "12.5", 0, null);
            entity.SetAttribute("IndustryCode", CrmType.OptionSet, 2, 0, null);
            // The last argument names the referenced entity, and "Account" is stored as "account"
            // in the reference.
            entity.SetAttribute("ParentAccountId", CrmType.EntityReference, id, 0, "Account");
            // The UTC kind of the DateTime is kept.
            entity.SetAttribute("Founded", CrmType.DateTime, new DateTime(2001, 5, 4, 10, 0, 0, DateTimeKind.Utc), 0, null);

            Assert.Equal("Contoso", entity["name"]);
            Assert.Equal(12.5m, ((Money)entity["revenue"]).Value);
            Assert.Equal(2, ((OptionSetValue)entity["industrycode"]).Value);
            var reference = (EntityReference)entity["parentaccountid"];
            Assert.Equal("account", reference.LogicalName);
            Assert.Equal(id, reference.Id);
            Assert.Equal(DateTimeKind.Utc, ((DateTime)entity["founded"]).Kind);

            // Because keys are lower-cased, "Name" and "name" are the same key, so this write
            // replaces the value instead of adding a second entry.
            entity.SetAttribute("name", CrmType.AttributeNone, "Fabrikam", 0, null);
            Assert.Equal(1, entity.Attributes.Count(a => a.Key == "name"));
        }

        [Fact]
        public void AValueThatDoesNotParseLeavesTheFieldAsItWas()
        {
            var entity = new Entity { LogicalName = "account" };
            // "40" parses, so the later "many" fails to parse and leaves 40 in place.
            entity.SetAttribute("numberofemployees", CrmType.Integer, "40", 0, null);
            entity.SetAttribute("numberofemployees", CrmType.Integer, "many", 0, null);
            // "perhaps" is not a boolean and the field did not exist, so no key is added.
            entity.SetAttribute("donotemail", CrmType.Boolean, "perhaps", 0, null);

            Assert.Equal(40, entity["numberofemployees"]);
            Assert.False(entity.Attributes.ContainsKey("donotemail"));
        }

        [Fact]
        public void PartyListsTakeEntitiesOneGuidOrAListOfGuids()
        {
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();
            var entity = new Entity { LogicalName = "email" };
            var party = new Entity { LogicalName = "activityparty" };
            // A list of entities is stored as is, so the same activityparty instance comes back.
            entity.SetAttribute("to", CrmType.PartyList, new List<Entity> { party }, 0, "contact");
            // A single Guid becomes one activityparty whose partyid references the lower-cased
            // target entity.
            entity.SetAttribute("cc", CrmType.PartyList, first, 0, "Contact");
            // A list of Guids yields one party per Guid, in the same order.
            entity.SetAttribute("bcc", CrmType.PartyList, new List<Guid> { first, second }, 0, "systemuser");
            // A Guid array is not among the accepted shapes, so no "from" attribute is written.
            entity.SetAttribute("from", CrmType.PartyList, new[] { first }, 0, "systemuser");

            Assert.Same(party, ((EntityCollection)entity["to"]).Entities.Single());
            var cc = (EntityReference)((EntityCollection)entity["cc"]).Entities.Single()["partyid"];
            Assert.Equal("contact", cc.LogicalName);
            Assert.Equal(first, cc.Id);
            Assert.Equal(new[] { first, second }, ((EntityCollection)entity["bcc"]).Entities.Select(e => e.GetId("partyid")));
            Assert.False(entity.Attributes.ContainsKey("from"));
        }

        [Fact]
        public void GetMethodsReadPlainAndAliasedValuesAndGiveDefaultsForAbsentOnes()
        {
            var id = Guid.NewGuid();
            var entity = new Entity { LogicalName = "contact" };
            // Plain and aliased values are mixed so that each reader has to unwrap AliasedValue as
            // well as the proxy type.
            entity.Attributes.Add("revenue", new Money { Value = 3.5m });
            entity.Attributes.Add("a.revenue", new AliasedValue { Value = new Money { Value = 7m } });
            entity.Attributes.Add("a.name", new AliasedValue { Value = "Contoso" });
            entity.Attributes.Add("a.parentid", new AliasedValue { Value = new EntityReference { Id = id, Name = "Parent" } });
            entity.Attributes.Add("a.code", new AliasedValue { Value = new OptionSetValue { Value = 4 } });
            entity.Attributes.Add("a.count", new AliasedValue { Value = 9 });
            entity.Attributes.Add("a.flag", new AliasedValue { Value = true });
            entity.Attributes.Add("a.when", new AliasedValue { Value = new DateTime(2020, 1, 2) });

            // " Revenue " is trimmed and lower-cased to find "revenue".
            Assert.Equal(3.5m, entity.GetDecimal(" Revenue "));
            // Money 3.5 read as an int gives 3, so the fraction is dropped rather than rounded,
            // which would give 4.
            Assert.Equal(3, entity.GetInt("revenue"));
            Assert.Equal(7m, entity.GetDecimal("a.revenue"));
            Assert.Equal("Contoso", entity.GetString("A.Name"));
            // GetString on an EntityReference returns its Name, and GetId returns its Id.
            Assert.Equal("Parent", entity.GetString("a.parentid"));
            Assert.Equal(id, entity.GetId("a.parentid"));
            Assert.Equal(4, entity.GetOptionSetValue("a.code"));
            Assert.Equal(9, entity.GetInt("a.count"));
            Assert.True(entity.GetBoolean("a.flag"));
            Assert.Equal(new DateTime(2020, 1, 2), entity.GetDate("a.when"));

            // Each reader has its own default for an absent key: -1 for option sets, Guid.Empty,
            // an empty string and DateTime.MinValue.
            Assert.Equal(-1, entity.GetOptionSetValue("missing"));
            Assert.Equal(Guid.Empty, entity.GetId("missing"));
            Assert.Equal(string.Empty, entity.GetString("missing"));
            Assert.Equal(DateTime.MinValue, entity.GetDate("missing"));
        }

        [Fact]
        public void TypeCodesAndPrimaryIdNames()
        {
            // The name lookup ignores case, so "Task" gives 4212. A custom entity gives -1 and an
            // unknown code gives an empty string.
            Assert.Equal(4212, DynamicsExtensions.GetObjectTypeCode("Task"));
            Assert.Equal("contact", DynamicsExtensions.GetObjectName(2));
            Assert.Equal(-1, DynamicsExtensions.GetObjectTypeCode("ep_fieldtrigger"));
            Assert.Equal(string.Empty, DynamicsExtensions.GetObjectName(99999));
            // Email and serviceappointment both take activityid, while account takes accountid.
            Assert.Equal("activityid", DynamicsExtensions.GetPrimaryIdAttributeName("email"));
            Assert.Equal("activityid", DynamicsExtensions.GetPrimaryIdAttributeName("serviceappointment"));
            Assert.Equal("accountid", DynamicsExtensions.GetPrimaryIdAttributeName("account"));
        }
    }
}
