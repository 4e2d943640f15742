/*
 * Holds the page content currently shown as a UserControl and swaps it in response to two
 * commands, starting on a FieldRegistrationPage. Both commands run identical code: they assign the
 * passed control to Control, whose setter raises PropertyChanged so a bound view can display the
 * new page.
 */
#region usings

using System.ComponentModel;
using System.Windows.Controls;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.Views;

#endregion

namespace DynamicsExpressionFields.ViewModels
{
    public class MainPageViewModel : INotifyPropertyChanged
    {
        #region Properties

        private UserControl _control;
        /// <summary>
        /// The setter raises the notification on every assignment, even when the same instance is
        /// assigned again.
        /// </summary>
        public UserControl Control
        {
            get { return _control; }
            set
            {
                _control = value;
                OnNotifyPropertyChanged("Control");
            }
        }

        public IRaisableCommand NavigateForwardCommand { get; set; }
        /// <summary>
        /// Passing null leaves Control empty; the target page comes entirely from the command
        /// parameter.
        /// </summary>
        public void NavigateForwardCommandExecute(UserControl userControl)
        {
            Control = userControl;
        }

        public IRaisableCommand NavigateBackwardCommand { get; set; }
        /// <summary>
        /// Same body as the forward handler, so the direction exists only in the command's name.
        /// </summary>
        public void NavigateBackwardCommandExecute(UserControl userControl)
        {
            Control = userControl;
        }

        #endregion

        #region Constructor
        public MainPageViewModel()
        {
            NavigateForwardCommand = CommandFactory.CreateCommand<UserControl>("", NavigateForwardCommandExecute);
            NavigateBackwardCommand = CommandFactory.CreateCommand<UserControl>("", NavigateBackwardCommandExecute);
            // No handler can be attached yet during construction, so this assignment raises no
            // event and only sets the starting page.
            Control = new FieldRegistrationPage();
        }
        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only when at least one handler is attached.
        /// </summary>
        private void OnNotifyPropertyChanged(string nomPropriete)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
        }

        #endregion
    }
}
