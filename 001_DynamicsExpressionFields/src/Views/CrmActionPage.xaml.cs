/*
 * Code-behind for a page whose data context is a view model built from the parent window, action
 * type, trigger type, entity metadata and rules. It also gives each row of two data grids a
 * context menu: one copies a rule parameter's Code to the clipboard, the other appends clipboard
 * text to a field expression.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.Statics;
using DynamicsExpressionFields.ViewModels;
using SL.Crm2013Sdk.CrmOrganizationService;

namespace DynamicsExpressionFields.Views
{
    public partial class CrmActionPage
    {
        public CrmActionPageViewModel ViewModel;

        public CrmActionPage(MyWindow parent, CrmActionType type, FieldTriggerDefinition.TriggerType triggerType,
            string entityName, List<EntityMetadata> entities, List<CrmRule> rules)
        {
            InitializeComponent();
            ViewModel = new CrmActionPageViewModel(parent, type, triggerType, entities, rules);
            // Bindings in the page resolve against this view model.
            DataContext = ViewModel;
        }

        /// <summary>
        /// Runs as each row loads, so every row gets its own menu whose command casts that row's
        /// DataContext; the row must hold a CrmRuleParam or the cast throws.
        /// </summary>
        private void DataGridLoadingRow(object sender, DataGridRowEventArgs e)
        {
            var contextMenu = new ContextMenu();

            var copyItem = new MenuItem
            {
                Header = "Copy",
                Command = new DelegateCommand("", () =>
                {
                    Clipboard.SetText(((CrmRuleParam)e.Row.DataContext).Code);
                }, () => true)
            };

            contextMenu.Items.Add(copyItem);
            ContextMenuService.SetContextMenu(e.Row, contextMenu);
        }

        private void DataGridExpressionOnLoadingRow(object sender, DataGridRowEventArgs e)
        {
            var contextMenu = new ContextMenu();

            // Paste appends rather than replaces, so Expression "a+" with clipboard text "b"
            // becomes "a+b".
            var copyItem = new MenuItem
            {
                Header = "Paste",
                Command = new DelegateCommand("", () =>
                {
                    ((FieldExpression) e.Row.DataContext).Expression += Clipboard.GetText();
                }, () => true)
            };

            contextMenu.Items.Add(copyItem);
            ContextMenuService.SetContextMenu(e.Row, contextMenu);
        }
    }
}
