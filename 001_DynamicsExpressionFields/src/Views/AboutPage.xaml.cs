/*
 * Code-behind for the about view: it builds the XAML content and opens an email link through the
 * browser when the hyperlink button is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Browser;

namespace DynamicsExpressionFields.Views
{
    public partial class AboutPage
    {
        public AboutPage()
        {
            InitializeComponent();
       
        }

        private void HyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            HtmlPage.Window.Navigate(new Uri("mailto:contact@author.example"));
        }

      
    }
}
