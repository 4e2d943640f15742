/*
 * Creates a MainPageViewModel, keeps it in the public ViewModel field and makes it the DataContext
 * for the page's bindings.
 */
using System.Windows;
using System.Windows.Controls;
using SL.Crm2013Sdk.CrmOrganizationService;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.ViewModels;

namespace DynamicsExpressionFields.Views
{
    public partial class MainPage
    {
        public MainPageViewModel ViewModel;

        public MainPage()
        {
            InitializeComponent();
            ViewModel = new MainPageViewModel();
            DataContext = ViewModel;
        }
    }
}
