using System.Windows;
using DynamicsExpressionFields.Extensions;
using DynamicsExpressionFields.Views;

namespace DynamicsExpressionFields
{
    /// <summary>
    /// The XAP's entry: shows the main page, through which every screen is navigated.
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            var mainPage = new MainPage();
            // The navigation helpers go through this page's view model.
            AppExtensions.MainPage = mainPage;
            RootVisual = mainPage;
        }
    }
}
