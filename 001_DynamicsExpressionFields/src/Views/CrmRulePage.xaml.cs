/*
 * Shows a rule's parameters as CrmRuleParam rows in a data grid and lets the user copy, edit and
 * inspect them. The constructor builds a CrmRulePageViewModel and makes it the DataContext, so the
 * XAML bindings and these handlers share the same ViewModel field. The row-load handlers add a
 * Copy menu to each row. The edit-ending handler checks each edited value before asking the
 * ViewModel to recompute. The details handler chooses which nested grid shows a complex value.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.Extensions;
using DynamicsExpressionFields.ViewModels;

namespace DynamicsExpressionFields.Views
{
    public partial class CrmRulePage
    {
        /// <summary>
        /// Holds the view model that is also the page's DataContext; the edit handler calls
        /// UpdateValues on it.
        /// </summary>
        public CrmRulePageViewModel ViewModel;

        /// <summary>
        /// All arguments go unchanged to the view model, and paramNumber defaults to 0 when the
        /// caller leaves it out.
        /// </summary>
        public CrmRulePage(MyWindow window, CrmRuleType type, string entityLogicalName, IEnumerable<CrmRule> rules, bool readOnly, int paramNumber = 0)
        {
            InitializeComponent();
            ViewModel = new CrmRulePageViewModel(window, type, entityLogicalName, rules, readOnly, paramNumber);
            DataContext = ViewModel;
        }

        /// <summary>
        /// Gives each loaded row a one-item menu. The Copy lambda reads the row's DataContext when
        /// it is clicked, not when the row loads, so it copies the Code of whichever CrmRuleParam
        /// the row holds at that moment.
        /// </summary>
        private void DataGridLoadingRow(object sender, DataGridRowEventArgs e)
        {
            var contextMenu = new ContextMenu();
            contextMenu.Items.Add(new MenuItem
                                      {
                                          Header = "Copy",
                                          Command = new DelegateCommand("", () => Clipboard.SetText(((CrmRuleParam)e.Row.DataContext).Code), () => true)
                                      });
            ContextMenuService.SetContextMenu(e.Row, contextMenu);
        }

        private void DataGridOnRowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            var ruleParam = e.Row.DataContext as CrmRuleParam;
            // Convert runs on the edited parameter. When it reports failure, cancelling keeps the
            // row in edit mode, and Value is reset to the default object for the parameter's Type.
            if (ruleParam.Convert() == false)
            {
                e.Cancel = true;
                if (ruleParam != null) ruleParam.Value = ruleParam.Type.GetDefaultObject();
            }
            // UpdateValues runs after every edit ending, whether committed or cancelled, so the
            // view model also sees a value that was just reset.
            ViewModel.UpdateValues();
        }

        /// <summary>
        /// Builds the same Copy menu as DataGridLoadingRow for each loaded row.
        /// </summary>
        private void DataGridOnLoadingRow(object sender, DataGridRowEventArgs e)
        {
            var contextMenu = new ContextMenu();
            contextMenu.Items.Add(new MenuItem
                                      {
                                          Header = "Copy",
                                          Command = new DelegateCommand("", () => Clipboard.SetText(((CrmRuleParam)e.Row.DataContext).Code), () => true)
                                      });
            ContextMenuService.SetContextMenu(e.Row, contextMenu);
        }

        /// <summary>
        /// The details template is expected to hold exactly two DataGrids: the entity-reference
        /// grid first, the option-set grid second. Any other child count leaves both grids untouched.
        /// </summary>
        private void DataGridOnLoadingDetailsRow(object sender, DataGridRowDetailsEventArgs e)
        {
            var ele = e.DetailsElement as Grid;

            if (ele.Children.Count == 2)
            {
                var egrid = ele.Children[0] as DataGrid;
                var sgrid = ele.Children[1] as DataGrid;
                // Only CrmComplexObject values get a details grid. An EntityReference shows the
                // first grid and an option set shows the second, each bound to a one-item list holding
                // that value.
                if (egrid != null && (e.Row.DataContext as CrmRuleParam).Value is CrmComplexObject && ((e.Row.DataContext as CrmRuleParam).Value as CrmComplexObject).Type == CrmComplexType.EntityReference)
                {
                    // Wrapping the value in a one-item list lets the grid's columns show its
                    // fields as a single row.
                    egrid.ItemsSource = new List<CrmComplexObject> {(e.Row.DataContext as CrmRuleParam).Value as CrmComplexObject};
                    egrid.Visibility = Visibility.Visible;
                    if (sgrid != null)
                        sgrid.Visibility = Visibility.Collapsed;
                }
                else if (sgrid != null && (e.Row.DataContext as CrmRuleParam).Value is CrmComplexObject && ((e.Row.DataContext as CrmRuleParam).Value as CrmComplexObject).Type == CrmComplexType.OptionSet)
                {
                    sgrid.ItemsSource = new List<CrmComplexObject> { (e.Row.DataContext as CrmRuleParam).Value as CrmComplexObject };
                    sgrid.Visibility = Visibility.Visible;
                    if (egrid != null)
                        egrid.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Any other value shows neither grid, so a reused row keeps no stale details.
                    if (egrid != null)
                        egrid.Visibility = Visibility.Collapsed;
                    if (sgrid != null)
                        sgrid.Visibility = Visibility.Collapsed;
                }
            }
        }
    }
}
