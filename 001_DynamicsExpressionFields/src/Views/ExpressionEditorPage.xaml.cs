/*
 * Hosts an expression editor for a FieldExpression inside a parent MyWindow. ExpressionBox gets a
 * Paste menu, and the page binds to an ExpressionEditorPageViewModel set as its DataContext. The
 * grid of CrmRuleParam rows works as on the rule page: each edit is checked with Convert and then
 * UpdateValues recomputes, each row gets a Copy menu for its Code, and a complex value's details
 * show in the nested grid that matches its type.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.Extensions;
using DynamicsExpressionFields.ViewModels;

namespace DynamicsExpressionFields.Views
{
    public partial class ExpressionEditorPage
    {
        public ExpressionEditorPageViewModel ViewModel;

        public ExpressionEditorPage(FieldExpression fieldExpression, MyWindow parent)
        {
            InitializeComponent();

            // Paste appends the clipboard text to the end of ExpressionBox's current text; it does
            // not insert at the caret or replace a selection.
            var pasteContextMenu = new ContextMenu();
            pasteContextMenu.Items.Add(new MenuItem
                                           {
                                               Header = "Paste",
                                               Command = new DelegateCommand("", () => ExpressionBox.Text += Clipboard.GetText(), () => true)
                                           });
            ContextMenuService.SetContextMenu(ExpressionBox, pasteContextMenu);

            // The menu is built before the view model exists because its command only touches the
            // text box, not the view model.
            ViewModel = new ExpressionEditorPageViewModel(fieldExpression, parent);
            DataContext = ViewModel;
        }

        private void DataGridOnRowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            var ruleParam = e.Row.DataContext as CrmRuleParam;
            // On a failed Convert, cancelling keeps the row in edit mode and Value is reset to the
            // default object for its Type.
            if (ruleParam.Convert() == false)
            {
                e.Cancel = true;
                if (ruleParam != null) ruleParam.Value = ruleParam.Type.GetDefaultObject();
            }
            // Called after every edit ending, whether committed or cancelled, so the view model
            // recomputes from the current values.
            ViewModel.UpdateValues();
        }

        /// <summary>
        /// Gives each row a Copy item that puts the current CrmRuleParam's Code on the clipboard.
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
        /// Expects a two-grid details template, entity reference first and option set second. Only the
        /// grid that matches the CrmComplexObject's type is shown.
        /// </summary>
        private void DataGridOnLoadingDetailsRow(object sender, DataGridRowDetailsEventArgs e)
        {
            var ele = e.DetailsElement as Grid;

            if (ele.Children.Count == 2)
            {
                var egrid = ele.Children[0] as DataGrid;
                var sgrid = ele.Children[1] as DataGrid;
                if (egrid != null && (e.Row.DataContext as CrmRuleParam).Value is CrmComplexObject && ((e.Row.DataContext as CrmRuleParam).Value as CrmComplexObject).Type == CrmComplexType.EntityReference)
                {
                    // A one-item list makes the grid show the complex value as a single row.
                    egrid.ItemsSource = new System.Collections.Generic.List<CrmComplexObject> { (e.Row.DataContext as CrmRuleParam).Value as CrmComplexObject };
                    egrid.Visibility = Visibility.Visible;
                    if (sgrid != null)
                        sgrid.Visibility = Visibility.Collapsed;
                }
                else if (sgrid != null && (e.Row.DataContext as CrmRuleParam).Value is CrmComplexObject && ((e.Row.DataContext as CrmRuleParam).Value as CrmComplexObject).Type == CrmComplexType.OptionSet)
                {
                    sgrid.ItemsSource = new System.Collections.Generic.List<CrmComplexObject> { (e.Row.DataContext as CrmRuleParam).Value as CrmComplexObject };
                    sgrid.Visibility = Visibility.Visible;
                    if (egrid != null)
                        egrid.Visibility = Visibility.Collapsed;
                }
            }
        }
    }
}
