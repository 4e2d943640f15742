using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DynamicsExpressionFields.DataModels
{
    /// <summary>
    /// The params that a rule or expression can read, with the test values the user gives them.
    /// </summary>
    public class DataTestCollection : ObservableCollection<CrmRuleParam>
    {
        public DataTestCollection(IEnumerable<CrmRuleParam> parameters)
            : base(parameters)
        {
        }
    }
}
