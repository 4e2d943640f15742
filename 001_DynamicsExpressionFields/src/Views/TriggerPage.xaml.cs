/*
 * Code-behind for a page that edits a FieldTrigger against a list of entity metadata. Both
 * constructors dim the root to half opacity, build a TriggerPageViewModel and bind it as
 * DataContext. They also start the warnings animation and route double-clicks on the actions and
 * rules lists to the view model's edit commands. The second constructor first creates a new
 * trigger of the given type.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using SL.Crm2013Sdk.CrmOrganizationService;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.Statics;
using DynamicsExpressionFields.ViewModels;

namespace DynamicsExpressionFields.Views
{
    public partial class TriggerPage : UserControl
    {
        public TriggerPageViewModel ViewModel;

        public TriggerPage(FieldTrigger trigger, List<EntityMetadata> entitiesList)
        {
            InitializeComponent();
            this.LayoutRoot.Opacity = 0.5;
            ViewModel = new TriggerPageViewModel(trigger, entitiesList);
            this.DataContext = ViewModel;
            WarningsAnimation.Begin();
            // Registered with handledEventsToo set to true, because ListBox items mark left-button
            // presses as handled and an ordinary subscription would never receive them.
            ActionsList.AddHandler(ListBox.MouseLeftButtonDownEvent, new MouseButtonEventHandler(ActionsList_MouseLeftButtonDown), true);
            RulesList.AddHandler(ListBox.MouseLeftButtonDownEvent, new MouseButtonEventHandler(RulesList_MouseLeftButtonDown), true);
        }

        public TriggerPage(List<EntityMetadata> entitiesList, int order, FieldTriggerDefinition.TriggerType type)
        {
            InitializeComponent();
            this.LayoutRoot.Opacity = 0.5;
            FieldTrigger trigger = new FieldTrigger(type);
            trigger.TriggerType = type;
            ViewModel = new TriggerPageViewModel(trigger, entitiesList);
            this.DataContext = ViewModel;
            WarningsAnimation.Begin();
            ActionsList.AddHandler(ListBox.MouseLeftButtonDownEvent, new MouseButtonEventHandler(ActionsList_MouseLeftButtonDown), true);
            RulesList.AddHandler(ListBox.MouseLeftButtonDownEvent, new MouseButtonEventHandler(RulesList_MouseLeftButtonDown), true);
        }

        /// <summary>
        /// A ClickCount above 1 means a double-click; if no action is selected, the press does
        /// nothing.
        /// </summary>
        private void ActionsList_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount > 1 && ViewModel.SelectedAction != null)
            {
                ViewModel.EditActionCommand.Execute(null);
            }
        }

        /// <summary>
        /// Same double-click rule as for actions, running the parameter edit command for the
        /// selected rule.
        /// </summary>
        private void RulesList_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount > 1 && ViewModel.SelectedRule != null)
            {
                ViewModel.EditParamCommand.Execute(null);
            }
        }
    }
}
