/*
 * Sets the window's DialogResult to false before loading its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace DynamicsExpressionFields.Views
{
    public partial class MyWindow
    {
        public MyWindow()
        {
            DialogResult = false;
            InitializeComponent();
        }
    }
}
