/*
 * Backs an editor where a C# expression is edited, tested against parameter values, and confirmed
 * only after a passing test. The constructor creates the commands, copies the type and expression
 * from the FieldExpression, and builds ParamsList from AppExtensions.TempRules, which also fills
 * TestValues. TestCommandExecute evaluates Expression with TestValues, shows the outcome in
 * Result, and sets State from a type check. State drives whether ValidateCommand can run. Editing
 * Expression resets State to null, so a new test is needed before confirming again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.Extensions;
using DynamicsExpressionFields.Views;

namespace DynamicsExpressionFields.ViewModels
{
    public class ExpressionEditorPageViewModel : INotifyPropertyChanged
    {
        private readonly MyWindow _parent;
        private FieldExpression _fieldExpression;

        public FieldExpression FieldExpression
        {
            get { return _fieldExpression; }
            set
            {
                _fieldExpression = value;
                OnNotifyPropertyChanged("FieldExpression");
            }
        }

        private bool? _state;

        public bool? State
        {
            get { return _state; }
            set
            {
                _state = value;
                OnNotifyPropertyChanged("State");
                // Every change to State, including a reset to null, makes bound controls re-query
                // ValidateCommandCanExecute.
                ValidateCommand.RaiseCanExecuteChanged();
            }
        }

        private CrmRuleReturnType _targetType;

        public CrmRuleReturnType TargetType
        {
            get { return _targetType; }
            set
            {
                _targetType = value;
                OnNotifyPropertyChanged("TargetType");
            }
        }

        private object _result;

        public object Result
        {
            get { return _result; }
            set
            {
                _result = value;
                OnNotifyPropertyChanged("Result");
            }
        }

        private string _expression;

        public string Expression
        {
            get { return _expression; }
            // Resetting State here disables validation until the edited text has been tested
            // again.
            set { _expression = value; OnNotifyPropertyChanged("Expression"); State = null; }
        }

        private List<Tuple<string, object>> _testValues;

        public List<Tuple<string, object>> TestValues
        {
            get { return _testValues; }
            set
            {
                _testValues = value;
                OnNotifyPropertyChanged("TestValues");
            }
        }

        private DataTestCollection _paramsList;

        public DataTestCollection ParamsList
        {
            get { return _paramsList; }
            set
            {
                _paramsList = value;
                OnNotifyPropertyChanged("ParamsList");
                // TestValues is derived from ParamsList whenever the list is replaced.
                // UpdateValues covers changes made inside the existing list.
                TestValues = AppExtensions.CreateParams(ParamsList);
            }
        }

        public ExpressionEditorPageViewModel(FieldExpression fieldExpression, MyWindow parent)
        {
            // This must be created before Expression is assigned below. That setter sets State,
            // which calls ValidateCommand.RaiseCanExecuteChanged and would hit a null command.
            ValidateCommand = CommandFactory.CreateCommand("",
                ValidateCommandExecute, ValidateCommandCanExecute);
            _parent = parent;
            TargetType = fieldExpression.Type;
            FieldExpression = fieldExpression;
            Expression = fieldExpression.Expression;
            TestCommand = CommandFactory.CreateCommand("", TestCommandExecute);
            ParamsList = new DataTestCollection(AppExtensions.GetParamsList(AppExtensions.TempRules));
        }

        public IRaisableCommand TestCommand { get; set; }

        public void TestCommandExecute()
        {
            object test = null;

            // If evaluation throws, the message is shown and test stays null, so the steps below
            // treat the failure like a null result.
            try
            {
                test = AppExtensions.CsharpEval(Expression, TestValues);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            // A null or failed result displays as the text NULL and leaves State false. For
            // example, a result of 5 with a TargetType that does not match also gives false, which
            // disables validation.
            Result = test ?? "NULL";
            State = test != null && AppExtensions.IsTypeMatch(test, TargetType);
        }

        public IRaisableCommand ValidateCommand { get; set; }

        public bool ValidateCommandCanExecute()
        {
            // An untested expression (null State) counts as not valid.
            return State ?? false;
        }

        public void ValidateCommandExecute()
        {
            // Reports success to the parent window. This is reachable only after a test has set
            // State to true.
            _parent.DialogResult = true;
        }

        /// <summary>
        /// Recomputes TestValues from the current ParamsList after its entries change without the
        /// property being reassigned.
        /// </summary>
        public void UpdateValues()
        {
            TestValues = AppExtensions.CreateParams(ParamsList);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnNotifyPropertyChanged(String nomPropriete)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
            }
        }
    }
}
