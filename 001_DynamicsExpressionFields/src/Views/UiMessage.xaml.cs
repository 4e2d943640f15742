/*
 * Code-behind for a message view. Each constructor loads the XAML, builds a UiMessageViewModel
 * from its own arguments and sets it as DataContext, so the bindings resolve against that view
 * model.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.ViewModels;

namespace DynamicsExpressionFields.Views
{
    public partial class UiMessage : UserControl
    {
        public UiMessageViewModel ViewModel;

        /// <summary>
        /// Plain message of the given severity, with no detail list and no buttons.
        /// </summary>
        public UiMessage(CrmMessageType type, string message)
        {
            InitializeComponent();
            ViewModel = new UiMessageViewModel(type, message);
            this.DataContext = ViewModel;
        }

        /// <summary>
        /// Adds a list of CrmMessage items, which is passed on to the view model with the main
        /// message.
        /// </summary>
        public UiMessage(CrmMessageType type, string message, List<CrmMessage> messages)
        {
            InitializeComponent();
            ViewModel = new UiMessageViewModel(type, message, messages);
            this.DataContext = ViewModel;
        }

        /// <summary>
        /// Two-button variant; the view model receives both captions and the MyWindow reference.
        /// </summary>
        public UiMessage(CrmMessageType type, string message, string button1Text, string button2Text, MyWindow myWin)
        {
            InitializeComponent();
            ViewModel = new UiMessageViewModel(type, message, button1Text, button2Text, myWin);
            this.DataContext = ViewModel;
        }
    }
}
