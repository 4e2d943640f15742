/*
 * Describes one rule of an expression as an XML-serializable record: where a numbered parameter's
 * value comes from (an attribute, a FetchXML request, a calculation, the current record id or the
 * calling user) and how its result is typed and joined. XmlSerializer maps each public property to
 * an attribute of a CrmRule element, except Resume and Used, which are excluded. Properties with
 * backing fields raise PropertyChanged, and the plain auto-properties do not. ProcessFetchXml
 * reads the FetchXml string and lists the columns it requests.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Xml.Linq;

namespace DynamicsExpressionFields.DataModels
{
    [XmlRoot("CrmRule")]
    public class CrmRule : INotifyPropertyChanged
    {
        [XmlAttribute("AsAdmin")]
        public bool AsAdmin { get; set; }

        [XmlAttribute("ParamNumber")]
        public int ParamNumber { get; set; }
        [XmlAttribute("Type")]
        public CrmRuleType Type { get; set; }
        [XmlAttribute("AttributeState")]
        public AttributeState AttributeState { get; set; }
        [XmlAttribute("AttributesReturnTypes")]
        public CrmRuleReturnType[] AttributesReturnTypes { get; set; }
        private int _returnCount;
        [XmlAttribute("ReturnCount")]
        public int ReturnCount
        {
            get { return _returnCount; }
            set { _returnCount = value; OnNotifyPropertyChanged("ReturnCount"); }
        }
        [XmlAttribute("ReturnType")]
        public CrmRuleReturnType ReturnType { get; set; }
        private string _logicalName;
        [XmlAttribute("LogicalName")]
        public string LogicalName
        {
            get { return _logicalName; }
            set { _logicalName = value; OnNotifyPropertyChanged("LogicalName"); }
        }
        private string _fetchXml;
        [XmlAttribute("FetchXml")]
        public string FetchXml
        {
            get { return _fetchXml; }
            set { _fetchXml = value; OnNotifyPropertyChanged("FetchXml");  }
        }
        private RequestCrmRuleLineFunction _lineFunction;
        [XmlAttribute("LineFunction")]
        public RequestCrmRuleLineFunction LineFunction
        {
            get { return _lineFunction; }
            set { _lineFunction = value; OnNotifyPropertyChanged("LineFunction"); }
        }
        private string _lineSeparator;
        [XmlAttribute("LineSeparator")]
        public string LineSeparator
        {
            get { return _lineSeparator; }
            set { _lineSeparator = value; OnNotifyPropertyChanged("LineSeparator"); }
        }
        private string _columnSeparator;
        [XmlAttribute("ColumnSeparator")]
        public string ColumnSeparator
        {
            get { return _columnSeparator; }
            set { _columnSeparator = value; OnNotifyPropertyChanged("ColumnSeparator"); }
        }
        private string _expression;
        [XmlAttribute("Expression")]
        public string Expression
        {
            get { return _expression; }
            set { _expression = value; OnNotifyPropertyChanged("Expression"); }
        }


        /// <summary>
        /// Builds a one-line display summary from Type, ParamNumber, LogicalName and
        /// AttributeState. For example, ParamNumber 2, LogicalName "name" and AttributeState After
        /// give "#p2      Attribute (name - After)" followed by two tabs. CurrentID and CallingUser
        /// ignore the parameter number, and an unknown Type yields an empty string. It raises no
        /// change notification of its own, so a binding to it does not refresh when those inputs
        /// change.
        /// </summary>
        [XmlIgnore]
        public String Resume
        {
            get
            {
                switch (Type)
                {
                    case CrmRuleType.Attribute:
                        return string.Format("#p{0}      Attribute ({1} - {2})\t\t", ParamNumber, LogicalName, AttributeState);
                    case CrmRuleType.Request:
                        return string.Format("#p{0}      Request\t\t", ParamNumber);
                    case CrmRuleType.Calculated:
                        return string.Format("#p{0}      Calculated\t\t", ParamNumber);
                    case CrmRuleType.CurrentID:
                        return string.Format("#Id      Current ID\t\t");
                    case CrmRuleType.CallingUser:
                        return string.Format("#User      Current UserID\t\t");
                    default:
                        return "";
                }
            }
        }
        /// <summary>
        /// Runtime-only flag that is kept out of the XML.
        /// </summary>
        private bool _used;
        [XmlIgnore]
        public bool Used
        {
            get { return _used; }
            set { _used = value; OnNotifyPropertyChanged("Used");  }
        }

        #region CTRs
        /// <summary>
        /// Sets defaults so that a new rule serializes with empty strings instead of null
        /// attributes, and with one return value that has no type.
        /// </summary>
        public CrmRule()
        {
            this.AttributeState = AttributeState.After;
            ReturnCount = 1;
            ReturnType = CrmRuleReturnType.None;
            LogicalName = "";
            FetchXml = "";
            LineFunction = RequestCrmRuleLineFunction.None;
            LineSeparator = "";
            ColumnSeparator = "";
        }
        #endregion

        #region FetchXML
        /// <summary>
        /// Each tuple holds the owning entity or link-entity name, the column name, the alias, the
        /// zero-based position in document order, and the aggregate (empty when absent). For an
        /// account entity with a name column and a link-entity contact aliased c with a fullname
        /// column, it returns (account, name, name, 0, "") and then (contact, fullname, c.fullname,
        /// 1, "").
        /// </summary>
        public List<Tuple<string,string,string,int,string>> ProcessFetchXml() //entityName, fieldName, fieldAlias, orderIndex, aggregate
        {
            var result = new List<Tuple<string, string, string, int, string>>();
            // Any exception is swallowed, and the columns read before it are returned. This covers
            // a parse error, including the empty default FetchXml, and an element that lacks a
            // name attribute. An unparsable string therefore yields an empty list.
            try
            {
                var xml = XDocument.Parse(FetchXml);
                IEnumerable<XElement> fields = xml.Descendants("attribute");
                int order = 0;
                foreach (XElement field in fields)
                {
                    // A parent with an alias (a link-entity) prefixes the column name, so columns
                    // of linked entities stay distinct. Otherwise the column's own alias wins over
                    // its name.
                    var alias = field.Parent.Attribute("alias") != null
                        ? field.Parent.Attribute("alias").Value + "." + field.Attribute("name").Value
                        : (field.Attribute("alias") != null ? field.Attribute("alias").Value : field.Attribute("name").Value);
                    var aggregate = field.Attribute("aggregate") != null ? field.Attribute("aggregate").Value : "";
                    result.Add(new Tuple<string, string, string, int, string>(field.Parent.Attribute("name").Value, field.Attribute("name").Value, alias, order, aggregate));
                    order++;
                }


            }
            catch
            {
            }
            return result;
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnNotifyPropertyChanged(String nomPropriete)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
        }
    }
}
