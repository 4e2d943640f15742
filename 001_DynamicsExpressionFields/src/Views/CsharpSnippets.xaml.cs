/*
 * Shows a list of Snippet rows from a CsharpSnippetsViewModel, which the constructor creates and
 * sets as the DataContext, and gives each row a menu that copies its Code.
 */
using System.Windows;
using System.Windows.Controls;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.ViewModels;

namespace DynamicsExpressionFields.Views
{
    public partial class CsharpSnippets
    {
        public CsharpSnippetsViewModel ViewModel;

        public CsharpSnippets()
        {
            InitializeComponent();
            ViewModel = new CsharpSnippetsViewModel();
            DataContext = ViewModel;
        }

        private void DataGridLoadingRow(object sender, DataGridRowEventArgs e)
        {
            var contextMenu = new ContextMenu();
            // The lambda reads the row's DataContext when clicked, and its can-execute lambda
            // always returns true.
            contextMenu.Items.Add(new MenuItem {Header = "Copy", Command = new DelegateCommand("", () => Clipboard.SetText(((Snippet) e.Row.DataContext).Code), () => true)});
            ContextMenuService.SetContextMenu(e.Row, contextMenu);
        }
    }
}
