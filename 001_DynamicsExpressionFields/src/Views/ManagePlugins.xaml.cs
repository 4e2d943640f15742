/*
 * Lets the user pick plugin steps for entities through a ManagePluginsViewModel built from the
 * window, plugin types and entity metadata. Double-clicking an entry in EntityList toggles whether
 * it is selected.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SL.Crm2013Sdk.CrmOrganizationService;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.Statics;
using DynamicsExpressionFields.ViewModels;

namespace DynamicsExpressionFields.Views
{
    public partial class ManagePlugins
    {
        public ManagePluginsViewModel ViewModel;

        public ManagePlugins(MyWindow win, List<PluginType> allPlugins, List<EntityMetadata> entities)
        {
            InitializeComponent();

            ViewModel = new ManagePluginsViewModel(win, allPlugins, entities);
            DataContext = ViewModel;

            // Passing true for handledEventsToo makes clicks the list has already handled still
            // reach the double-click handler.
            EntityList.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(EntityList_MouseLeftButtonDown), true);
        }

        private void EntityList_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // On a double-click, the selected item is treated as a PluginStepConfig and its
            // IsSelected flag is flipped.
            if (e.ClickCount > 1)
            {
                if (EntityList.SelectedItem != null)
                {
                    ((PluginStepConfig)EntityList.SelectedItem).IsSelected = !((PluginStepConfig)EntityList.SelectedItem).IsSelected;
                }
            }
        }
    }
}
