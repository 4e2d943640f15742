/*
 * Tests FieldExpression.ConvertValue, which turns an expression result into the value an attribute
 * of the given type takes. Each case builds a FieldExpression with only a type and optional
 * targets and converts one input. The cases cover numbers, text, dates, option sets, lookups,
 * party lists and a type with no conversion.
 */
using System;
using EasyPlugins.DataModels;
using EasyPlugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Xunit;

namespace EasyPlugins.Tests
{
    /// <summary>
    /// ConvertValue turns what an expression gave into the type of the attribute it writes.
    /// </summary>
    public class ConvertValueTests
    {
        /// <summary>
        /// Builds an expression holding only the type and the semicolon-separated targets. The
        /// second argument to ConvertValue is null in every case.
        /// </summary>
        private static object Convert(AttributeTypeCode type, object input, string targets = null)
        {
            return new FieldExpression { AttributeTypeCode = type, Targets = targets }.ConvertValue(input, null);
        }

        [Fact]
        public void NumbersTextAndDatesTakeTheAttributeType()
        {
            Assert.Equal(12.5m, Convert(AttributeTypeCode.Decimal, "12.5"));
            // 12.4m gives the integer 12.
            Assert.Equal(12, Convert(AttributeTypeCode.Integer, 12.4m));
            Assert.Equal(7L, Convert(AttributeTypeCode.BigInt, 7));
            Assert.Equal(2.5d, Convert(AttributeTypeCode.Double, 2.5m));
            Assert.Equal(30m, ((Money)Convert(AttributeTypeCode.Money, new Money(30m))).Value);
            // The text "True" parses to the boolean true.
            Assert.Equal(true, Convert(AttributeTypeCode.Boolean, "True"));
            Assert.Equal(new DateTime(2024, 3, 1), Convert(AttributeTypeCode.DateTime, "2024-03-01"));
            Assert.Equal("42", Convert(AttributeTypeCode.String, 42));
            // A null input to a text attribute gives an empty string, not null.
            Assert.Equal("", Convert(AttributeTypeCode.Memo, null));
        }

        [Fact]
        public void OptionSetsTakeTheCodeOfAComplexObjectOrANumber()
        {
            // An option set takes the Code of a complex object (3 here) and ignores its label.
            Assert.Equal(3, ((OptionSetValue)Convert(AttributeTypeCode.Picklist, new CrmComplexObject(3, "Red"))).Value);
            Assert.Equal(2, ((OptionSetValue)Convert(AttributeTypeCode.Status, 2m)).Value);
            // Text that is not a number gives the code -1.
            Assert.Equal(-1, ((OptionSetValue)Convert(AttributeTypeCode.State, "none")).Value);
        }

        [Fact]
        public void LookupsTakeTheOneTargetOrTheReference()
        {
            var id = Guid.NewGuid();
            // A bare Guid with one target becomes a reference to that target's entity.
            var fromGuid = (EntityReference)Convert(AttributeTypeCode.Lookup, id, "account");
            Assert.Equal("account", fromGuid.LogicalName);
            Assert.Equal(id, fromGuid.Id);
            // A complex object carries its own entity name, which is used even though two targets
            // are listed.
            var fromObject = (EntityReference)Convert(AttributeTypeCode.Owner, new CrmComplexObject(id, "systemuser", "Me"), "systemuser;team");
            Assert.Equal("systemuser", fromObject.LogicalName);
            // An empty Guid gives null instead of a reference.
            Assert.Null(Convert(AttributeTypeCode.Customer, Guid.Empty, "account"));
            Assert.Equal(id, Convert(AttributeTypeCode.Uniqueidentifier, id.ToString()));
        }

        [Fact]
        public void PartyListsReadIdsSeparatedBySemicolonsAndDropTheRest()
        {
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();
            // In "first;bad;second" the unparseable middle part is dropped. Two parties are left,
            // in input order, so index 1 holds the second id.
            var parties = (Entity[])Convert(AttributeTypeCode.PartyList, first + ";bad;" + second, "contact");
            Assert.Equal(2, parties.Length);
            Assert.Equal(second, ((EntityReference)parties[1]["partyid"]).Id);
            // A single EntityReference becomes a one-element party list.
            var one = (Entity[])Convert(AttributeTypeCode.PartyList, new EntityReference("account", first), "account");
            Assert.Equal("account", ((EntityReference)one[0]["partyid"]).LogicalName);
        }

        [Fact]
        public void AnUnhandledTypeGivesNullSoTheAttributeIsLeftOut()
        {
            Assert.Null(Convert(AttributeTypeCode.Virtual, "x"));
        }
    }
}
