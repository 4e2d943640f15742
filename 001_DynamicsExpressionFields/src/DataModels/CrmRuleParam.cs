/*
 * Carries one parameter of a rule: its display text, code, type, the return type of its parent, a
 * value and two integers, Param and Index. Each property raises PropertyChanged with its own name
 * whenever it is set, so bound controls update as the fields are edited.
 */
using System.ComponentModel;

namespace DynamicsExpressionFields.DataModels
{
    public class CrmRuleParam : INotifyPropertyChanged
    {
        private CrmRuleReturnType _parentReturnType;
        private string _display;
        private string _code;
        private CrmRuleReturnType _type;
        /// <summary>
        /// Kept as object, so any kind of value can be stored and callers must cast it back to what
        /// Type implies.
        /// </summary>
        private object _value;
        private int _param;
        private int _index;

        public string Display
        {
            get { return _display; }
            // Notifies even when the new value equals the old one; the same holds for every setter
            // here.
            set { _display = value; OnNotifyPropertyChanged("Display"); }
        }

        public string Code
        {
            get { return _code; }
            set { _code = value; OnNotifyPropertyChanged("Code"); }
        }

        public CrmRuleReturnType Type
        {
            get { return _type; }
            set { _type = value; OnNotifyPropertyChanged("Type"); }
        }

        public CrmRuleReturnType ParentReturnType
        {
            get { return _parentReturnType; }
            set { _parentReturnType = value; OnNotifyPropertyChanged("ParentReturnType"); }
        }

        public object Value
        {
            get { return _value; }
            set { _value = value; OnNotifyPropertyChanged("Value"); }
        }

        public int Param
        {
            get { return _param; }
            set { _param = value; OnNotifyPropertyChanged("Param"); }
        }

        public int Index
        {
            get { return _index; }
            set { _index = value; OnNotifyPropertyChanged("Index"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when no handler is attached, so setting a property before binding is
        /// harmless.
        /// </summary>
        private void OnNotifyPropertyChanged(string nomPropriete)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
            }
        }
    }
}
