/*
 * Models one action as XML through XmlSerializer attributes: its scalar settings and target entity
 * are attributes, and its expressions are child elements. Resume builds a short display label from
 * Type and EntityLogicalName. The constructor sets defaults so a new action can be serialized with
 * empty strings, no expressions and a constant-true Boolean condition. TestCommand is tied to a
 * method that shows a message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using DynamicsExpressionFields.Commanding;

namespace DynamicsExpressionFields.DataModels
{
    [XmlRoot("CrmAction")]
    public class CrmAction
    {
        [XmlAttribute("AsAdmin")]
        public bool AsAdmin { get; set; }

        [XmlAttribute("Type")]
        public CrmActionType Type { get; set; }

        [XmlAttribute("MaxDepth")]
        public int MaxDepth { get; set; }

        [XmlAttribute("ForEachParamNumber")]
        public int ForEachParamNumber { get; set; }

        [XmlAttribute("EntityLogicalName")]
        public string EntityLogicalName { get; set; }

        [XmlArray("Expressions")]
        public FieldExpression[] FieldExpressions { get; set; }

        [XmlElement("ExpressionId")]
        public FieldExpression ExpressionId { get; set; }

        [XmlElement("ConditionExpression")]
        public FieldExpression ConditionExpression { get; set; }

        [XmlAttribute("RelationshipLogicalName")]
        public string RelationshipLogicalName { get; set; }

        [XmlAttribute("Order")]
        public int Order { get; set; }

        /// <summary>
        /// XmlIgnore keeps this computed label out of the serialized XML.
        /// </summary>
        [XmlIgnore]
        public string Resume
        {
            get
            {
                // An Abort action prints without the entity name, as "Abort action"; any other
                // type prints as "{Type} of {EntityLogicalName}", e.g. " of account" when the
                // entity is empty or set to "account".
                if (Type == CrmActionType.Abort)
                    return string.Format("{0} action", Type);

                return string.Format("{0} of {1}", Type, EntityLogicalName);
            }
        }

        /// <summary>
        /// Not serialized, so after deserialization it holds whatever the constructor assigned.
        /// </summary>
        [XmlIgnore]
        public IRaisableCommand TestCommand { get; set; }

        public void TestCommandExecute()
        {
            MessageBox.Show("test");
        }

        /// <summary>
        /// RelationshipLogicalName is the only string not set here, so it stays null until
        /// assigned.
        /// </summary>
        public CrmAction()
        {
            MaxDepth = 2;
            ForEachParamNumber = -1;
            EntityLogicalName = "";
            FieldExpressions = new List<FieldExpression>().ToArray();
            ExpressionId = new FieldExpression()
            {
                AttributeLogicalName = "",
                Type = CrmRuleReturnType.None,
                Expression = ""
            };
            // The default condition is the literal expression "true", typed as Boolean for both
            // return type and attribute type code.
            ConditionExpression = new FieldExpression()
            {
                AttributeLogicalName = "",
                Type = CrmRuleReturnType.Boolean,
                AttributeTypeCode = SL.Crm2013Sdk.CrmOrganizationService.AttributeTypeCode.Boolean,
                Expression = "true"
            };
            TestCommand = CommandFactory.CreateCommand("", TestCommandExecute);
        }
    }
}
