/*
 * Lists FieldTrigger rows and lets the user edit, delete, activate or deactivate them through
 * commands on a FieldRegistrationPageViewModel. The constructor starts with a white-background
 * view model. On load, a "bg" entry inside the page's "data" query parameter can replace it. Each
 * loaded row gets a colour from its Active flag and a context menu whose items and icons depend on
 * the trigger's state and type. Right-clicking a row or double-clicking the grid first sets
 * SelectedTrigger, and the menu and double-click commands act on that trigger.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.Extensions;
using DynamicsExpressionFields.Statics;
using DynamicsExpressionFields.ViewModels;

namespace DynamicsExpressionFields.Views
{
    public partial class FieldRegistrationPage
    {
        /// <summary>
        /// Replaced on Loaded, so rows read the commands from whichever instance is current when
        /// they load.
        /// </summary>
        public FieldRegistrationPageViewModel ViewModel;

        public FieldRegistrationPage()
        {
            InitializeComponent();

            LayoutRoot.Opacity = 0.5;

            // Passing true for handledEventsToo lets this handler see left clicks even after the
            // DataGrid has marked them handled; without it, double-click editing would not fire
            // over rows.
            MainGrid.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(DataGrid_MouseLeftButtonDown), true);

            // Gives the page a working DataContext before Loaded has parsed the query string.
            ViewModel = new FieldRegistrationPageViewModel("#ffffff");
            DataContext = ViewModel;
        }

        private void FieldRegistrationPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Silverlight's HtmlPage exposes the hosting page's query string as a key/value
            // dictionary.
            var arguments = System.Windows.Browser.HtmlPage.Document.QueryString;

            string bgc = null;

            if (arguments.Count > 0 && arguments.ContainsKey("data"))
            {
                // The "data" value is split into lines on CR and LF, and each line is split on
                // '='. For example, "bg=#000000\r\nx=1" yields "bg=#000000", an empty entry and
                // "x=1". The empty entry splits to one part and is skipped, and "x" does not
                // match, so bgc becomes "#000000".
                var arr = arguments["data"].Split('\r', '\n');
                foreach (var item in arr)
                {
                    var keyvalue = item.Split('=');

                    // Only a line with exactly one '=' counts. The key is trimmed and compared
                    // without case, but the value is kept as written. If several bg lines appear,
                    // the last one wins.
                    if (keyvalue.Length == 2 && keyvalue[0].ToLowerInvariant().Trim() == "bg")
                    {
                        bgc = keyvalue[1];
                    }
                }
            }

            // With no usable bg entry, the background falls back to "#ffffff", the same as the
            // constructor's default.
            if (bgc == null)
            {
                ViewModel = new FieldRegistrationPageViewModel("#ffffff");
            }
            else
            {
                ViewModel = new FieldRegistrationPageViewModel(bgc);
            }

            // Resetting the DataContext rebinds the XAML to the new view model. Without it,
            // bindings would keep using the instance made in the constructor.
            DataContext = ViewModel;
        }

        private void DataGrid_OnLoadingRow(object sender, DataGridRowEventArgs e)
        {
            var trigger = e.Row.DataContext as FieldTrigger;
            if (trigger == null)
                return;

            // Right-clicking selects the row's trigger first, so the menu commands act on the
            // trigger that was clicked. A reused row keeps one handler, which reads its current
            // trigger.
            e.Row.MouseRightButtonDown -= DataGridRow_OnMouseRightButtonDown;
            e.Row.MouseRightButtonDown += DataGridRow_OnMouseRightButtonDown;

            // The row colour comes from the trigger's Active flag through the GetTriggerBrush
            // extension. It is set on every load, so a reused row shows the colour for its current
            // trigger.
            e.Row.Background = trigger.Active.GetTriggerBrush();

            var contextMenu = new ContextMenu();
            // Scheduled triggers get calendar icons and all other trigger types get plugin icons,
            // here and in the items below.
            contextMenu.Items.Add(new MenuItem
                                      {
                                          Header = "Edit",
                                          Command = ViewModel.UpdateTriggerCommand,
                                          Icon = new Image
                                                     {
                                                         Source = trigger.TriggerType == FieldTriggerDefinition.TriggerType.Scheduled ?
                                                             new BitmapImage(new Uri("/DynamicsExpressionFields;component/Icons/calendar_edit.png", UriKind.Relative)) : new BitmapImage(new Uri("/DynamicsExpressionFields;component/Icons/plugin_edit.png", UriKind.Relative))
                                                     }
                                      });
            contextMenu.Items.Add(new MenuItem
                                      {
                                          Header = "Delete",
                                          Command = ViewModel.DeleteTriggerCommand,
                                          Icon = new Image
                                                     {
                                                         Source = trigger.TriggerType == FieldTriggerDefinition.TriggerType.Scheduled
                                                                      ? new BitmapImage(
                                                                            new Uri("/DynamicsExpressionFields;component/Icons/calendar_delete.png", UriKind.Relative))
                                                                      : new BitmapImage(
                                                                            new Uri("/DynamicsExpressionFields;component/Icons/plugin_delete.png", UriKind.Relative))
                                                     }
                                      });
            // Only one of Activate and Deactivate is offered: Activate for an inactive trigger,
            // Deactivate for an active one.
            contextMenu.Items.Add(
                !trigger.Active
                    ? new MenuItem
                          {
                              Header = "Activate",
                              Command = ViewModel.ActivateTriggerCommand,
                              Icon = new Image
                                         {
                                             Source = trigger.TriggerType == FieldTriggerDefinition.TriggerType.Scheduled
                                                          ? new BitmapImage(
                                                                new Uri("/DynamicsExpressionFields;component/Icons/calendar_go.png", UriKind.Relative))
                                                          : new BitmapImage(
                                                                new Uri("/DynamicsExpressionFields;component/Icons/plugin_go.png", UriKind.Relative))
                                         }
                          }
                    : (new MenuItem
                           {
                               Header = "Deactivate",
                               Command = ViewModel.DeactivateTriggerCommand,
                               Icon = new Image
                                          {
                                              Source = trigger.TriggerType == FieldTriggerDefinition.TriggerType.Scheduled
                                                           ? new BitmapImage(
                                                                 new Uri("/DynamicsExpressionFields;component/Icons/calendar_disabled.png", UriKind.Relative))
                                                           : new BitmapImage(
                                                                 new Uri("/DynamicsExpressionFields;component/Icons/plugin_disabled.png", UriKind.Relative))
                                          }
                           }));

            ContextMenuService.SetContextMenu(e.Row, contextMenu);
        }

        private void DataGridRow_OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A row whose DataContext is not a FieldTrigger sets SelectedTrigger to null.
            ViewModel.SelectedTrigger = ((DataGridRow)sender).DataContext as FieldTrigger;
        }

        private void DataGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A click count above one is treated as a double-click. It runs the same command as
            // the Edit menu item, calling Execute directly without consulting CanExecute.
            if (e.ClickCount > 1)
            {
                if (ViewModel.SelectedTrigger != null)
                {
                    ViewModel.UpdateTriggerCommand.Execute(null);
                }
            }
        }
    }
}
