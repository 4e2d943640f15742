/*
 * Holds one rule of a trigger as XML-serializable data and extracts the field list from its
 * FetchXml query. The constructor sets empty strings and default state, count, return type and
 * line function. Properties with private backing fields raise PropertyChanged through
 * OnNotifyPropertyChanged each time they are set; the auto-properties raise nothing.
 * ProcessFetchXml parses FetchXml on every call, so its result reflects the query as it is at call
 * time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace EasyPlugins.DataModels
{
    /// <summary>
    /// Cette classe représente une condition.
    /// </summary>
    [XmlRoot("CrmRule")]
    public class CrmRule : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the notifying properties; assign through the properties so
        /// PropertyChanged is raised.
        /// </summary>
        private string _logicalName;
        private int _returnCount;
        private string _fetchXml;
        private RequestCrmRuleLineFunction _lineFunction;
        private string _lineSeparator;
        private string _columnSeparator;
        private string _expression;

        /// <summary>
        /// Est ce que la requête sera effectuée avec les droits de l'admin ?
        /// </summary>
        [XmlAttribute("AsAdmin")]
        public bool AsAdmin { get; set; }

        /// <summary>
        /// Un numéro unique pour chaque règle.        
        /// </summary>
        [XmlAttribute("ParamNumber")]
        public int ParamNumber { get; set; }

        /// <summary>
        /// Type de la règle.
        /// </summary>
        [XmlAttribute("Type")]
        public CrmRuleType Type { get; set; }

        /// <summary>
        /// L'état d'un attribut. Seulement applicable pour Type = TypeAttribute
        /// </summary>
        [XmlAttribute("AttributeState")]
        public AttributeState AttributeState { get; set; }

        /// <summary>
        /// Les types des attributs dans l'ordre ; ne concerne que le type TypeAttribute
        /// </summary>
        [XmlAttribute("AttributesReturnTypes")]
        public CrmRuleReturnType[] AttributesReturnTypes { get; set; }

        [XmlAttribute("ReturnCount")]
        public int ReturnCount { get { return _returnCount; } set { _returnCount = value; OnNotifyPropertyChanged("ReturnCount"); } }

        [XmlAttribute("ReturnType")]
        public CrmRuleReturnType ReturnType { get; set; }

        [XmlAttribute("LogicalName")]
        public string LogicalName { get { return _logicalName; } set { _logicalName = value; OnNotifyPropertyChanged("LogicalName"); } }

        [XmlAttribute("FetchXml")]
        public string FetchXml { get { return _fetchXml; } set { _fetchXml = value; OnNotifyPropertyChanged("FetchXml"); } }

        [XmlAttribute("LineFunction")]
        public RequestCrmRuleLineFunction LineFunction { get { return _lineFunction; } set { _lineFunction = value; OnNotifyPropertyChanged("LineFunction"); } }

        [XmlAttribute("LineSeparator")]
        public string LineSeparator { get { return _lineSeparator; } set { _lineSeparator = value; OnNotifyPropertyChanged("LineSeparator"); } }

        [XmlAttribute("ColumnSeparator")]
        public string ColumnSeparator { get { return _columnSeparator; } set { _columnSeparator = value; OnNotifyPropertyChanged("ColumnSeparator"); } }

        [XmlAttribute("Expression")]
        public string Expression { get { return _expression; } set { _expression = value; OnNotifyPropertyChanged("Expression"); } }

        [XmlIgnore]
        public string Resume
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Expression, AsAdmin, ParamNumber, Type and AttributesReturnTypes are not set here and
        /// keep their type defaults. These assignments raise PropertyChanged, but no handler can be
        /// attached yet.
        /// </summary>
        public CrmRule()
        {
            AttributeState = AttributeState.After;
            ReturnCount = 1;
            ReturnType = CrmRuleReturnType.None;
            LogicalName = "";
            FetchXml = "";
            LineFunction = RequestCrmRuleLineFunction.None;
            LineSeparator = "";
            ColumnSeparator = "";
        }

        /// <summary>
        /// Sert à traiter le fetchXml et récupérer la liste des aliases.
        /// </summary>
        public List<Tuple<string, string, string, int>> ProcessFetchXml()
        {
            var returnListe = new List<Tuple<string, string, string, int>>();
            try
            {
                // FetchXml that is not well-formed XML throws here, and the method returns an
                // empty list.
                XDocument xml = XDocument.Parse(this.FetchXml);
                // Descendants walks the whole document in order, so attributes of linked entities
                // are included and the index follows their position in the query. Only elements
                // named attribute with no namespace match.
                var attributes = xml.Descendants("attribute");
                var i = 0;
                foreach (var a in attributes)
                {
                    // A parent alias wins and is prefixed, otherwise the attribute's own alias is
                    // used, otherwise its name. For example, name under entity account gives
                    // (account, name, name, 0), and fullname under link-entity contact with alias
                    // c gives (contact, fullname, c.fullname, 1).
                    var alias = a.Parent.Attribute("alias") == null ? a.Attribute("alias") == null ? a.Attribute("name").Value : a.Attribute("alias").Value : a.Parent.Attribute("alias").Value + "." + a.Attribute("name").Value;
                    // Each tuple holds the parent's name, the attribute's name, the chosen alias
                    // and the running index. An element without a name attribute throws, and the
                    // tuples added before it are still returned.
                    returnListe.Add(new Tuple<string, string, string, int>(a.Parent.Attribute("name").Value, a.Attribute("name").Value, alias, i));
                    i++;
                }
            }
            catch
            {
            }
            return returnListe;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnNotifyPropertyChanged(string nomPropriete)
        {
            // The event is null while nobody has subscribed, hence the check.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
            }
        }


    }
}
