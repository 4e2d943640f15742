/*
 * Describes the expression tied to one attribute, stored as XML attributes, with a command that
 * opens an editor window for it. The constructor fills the strings with empty text and builds the
 * command. Running the command shows an ExpressionEditorPage in a window. When that window closes
 * with a true DialogResult, the edited expression is copied back into Expression, which raises
 * PropertyChanged for bound views.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.Views;
using SL.Crm2013Sdk.CrmOrganizationService;

namespace DynamicsExpressionFields.DataModels
{
    /// <summary>
    /// XmlSerializer needs the public parameterless constructor below, and writes each property
    /// marked XmlAttribute as an attribute of this element.
    /// </summary>
    [XmlRoot("FieldExpression")]
    public class FieldExpression : INotifyPropertyChanged
    {
        private string _attributeLogicalName;
        private CrmRuleReturnType _type;
        private AttributeTypeCode _attributeTypeCode;
        private string _expression;
        private string _targets;

        [XmlAttribute("AttributeLogicalName")]
        public string AttributeLogicalName
        {
            get { return _attributeLogicalName; }
            set { _attributeLogicalName = value; OnNotifyPropertyChanged("AttributeLogicalName"); }
        }

        [XmlAttribute("Type")]
        public CrmRuleReturnType Type
        {
            get { return _type; }
            set { _type = value; OnNotifyPropertyChanged("Type"); }
        }

        [XmlAttribute("Expression")]
        public string Expression
        {
            get { return _expression; }
            set
            {
                _expression = value; 
                OnNotifyPropertyChanged("Expression");
            }
        }

        [XmlAttribute("AttributeTypeCode")]
        public AttributeTypeCode AttributeTypeCode
        {
            get { return _attributeTypeCode; }
            set { _attributeTypeCode = value; OnNotifyPropertyChanged("AttributeTypeCode"); }
        }

        [XmlAttribute("Targets")]
        public string Targets
        {
            get { return _targets; }
            set { _targets = value; OnNotifyPropertyChanged("Targets"); }
        }

        /// <summary>
        /// Left out of the XML because the command is rebuilt by the constructor rather than
        /// stored.
        /// </summary>
        [XmlIgnore]
        public IRaisableCommand TestExpressionCommand { get; set;  }

        public FieldExpression()
        {
            // Empty strings rather than null, so each string attribute has a value when
            // serialized.
            AttributeLogicalName = "";
            Type = CrmRuleReturnType.None;
            Expression = "";
            Targets = "";
            TestExpressionCommand = CommandFactory.CreateCommand("", TestExpressionCommandExecute);
        }

        public void TestExpressionCommandExecute()
        {
            MyWindow win = new MyWindow()
                {
                    Width = 700,
                    Height = 500,
                    Title = "Expression Editor"
                };
            
            // Subscribed before the window is shown. The Expression is written back only when
            // DialogResult is true, so a false or null result leaves it unchanged.
            win.Closed += (sender, args) =>
            {
                if (win.DialogResult == true)
                    this.Expression = ((ExpressionEditorPage) win.Content).ViewModel.Expression;
            };

            // The page receives this object and the window, which lets it read the current
            // expression and close the window.
            win.Content = new ExpressionEditorPage(this, win); 
            win.Show(); 
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnNotifyPropertyChanged(string nomPropriete)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
            }
        }
    }
}
