/*
 * Defines a WPF splash-screen user control whose code-behind only loads its XAML markup.
 */
namespace DynamicsExpressionFields.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Media.Animation;

    public partial class TestSplashScreen : UserControl
    {
        public TestSplashScreen()
        {
            // Builds the paired XAML content; named elements stay null until this call runs.
            InitializeComponent();
        }
    }
}
