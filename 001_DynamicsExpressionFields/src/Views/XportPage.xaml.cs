/*
 * Code-behind that builds an XportPageViewModel from the window, an import flag and the trigger
 * list, then binds it as DataContext.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using DynamicsExpressionFields.Statics;
using DynamicsExpressionFields.ViewModels;
using DynamicsExpressionFields.DataModels;

namespace DynamicsExpressionFields.Views
{
    public partial class XportPage : UserControl
    {
        /// <summary>
        /// Set once in the constructor; it is the same instance that is bound as DataContext.
        /// </summary>
        public XportPageViewModel ViewModel;

        public XportPage(MyWindow win, bool import, List<FieldTrigger> triggers)
        {
            InitializeComponent();
            ViewModel = new XportPageViewModel(win, import, triggers);
            this.DataContext = ViewModel;
        }
    }
}
