/*
 * Backs a message dialog whose bound view shows an icon, a main message, an optional list of
 * details and an optional pair of buttons. Each constructor picks one layout: a two-button prompt
 * tied to a window, a message with a detail list, or a plain message. The button commands record
 * which button was pressed in DialogResult and then set the parent window's DialogResult to true.
 * Every property setter raises PropertyChanged, so the bound view refreshes whenever a value is
 * assigned, including during construction.
 */
#region

using System.Collections.Generic;
using DynamicsExpressionFields.Commanding;
using DynamicsExpressionFields.DataModels;
using DynamicsExpressionFields.Extensions;
using DynamicsExpressionFields.Views;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using Microsoft.Expression.Interactivity.Core;

#endregion

namespace DynamicsExpressionFields.ViewModels
{
    public class UiMessageViewModel : INotifyPropertyChanged
    {
        #region private fields

        /// <summary>
        /// Set only by the two-button constructor; the other constructors leave it null, which is
        /// why both button handlers check it before use.
        /// </summary>
        private MyWindow _parentWindow;
        private BitmapImage _icon;
        private string _mainMessage;
        private List<CrmMessage> _details;
        private bool _showDetails;
        private bool _showButtons;
        private string _button1Text;
        private string _button2Text;

        #endregion

        #region Public fields

        public BitmapImage Icon
        {
            get { return _icon; }
            set
            {
                _icon = value;
                OnNotifyPropertyChanged("Icon");
            }
        }

        public string MainMessage
        {
            get { return _mainMessage; }
            set
            {
                _mainMessage = value;
                OnNotifyPropertyChanged("MainMessage");
            }
        }

        public List<CrmMessage> Details
        {
            get { return _details; }
            set
            {
                _details = value;
                OnNotifyPropertyChanged("Details");
            }
        }

        public bool ShowDetails
        {
            get { return _showDetails; }
            set
            {
                _showDetails = value;
                OnNotifyPropertyChanged("ShowDetails");
            }
        }

        public bool ShowButtons
        {
            get { return _showButtons; }
            set
            {
                _showButtons = value;
                OnNotifyPropertyChanged("ShowButtons");
            }
        }

        public string Button1Text
        {
            get { return _button1Text; }
            set
            {
                _button1Text = value;
                OnNotifyPropertyChanged("Button1Text");
            }
        }

        public string Button2Text
        {
            get { return _button2Text; }
            set
            {
                _button2Text = value;
                OnNotifyPropertyChanged("Button2Text");
            }
        }

        /// <summary>
        /// A plain field with no change notification: callers read it after the window's result is
        /// set, to tell which of the two buttons ended the dialog.
        /// </summary>
        public UiMessageDialogResult DialogResult;

        public IRaisableCommand Button1Command { get; set; }

        /// <summary>
        /// Both buttons set the window's DialogResult to true, so that value alone cannot tell them
        /// apart; the button identity lives only in this view model's DialogResult.
        /// </summary>
        public void Button1CommandExecute()
        {
            DialogResult = UiMessageDialogResult.Button1;
         
            if (_parentWindow != null)
                _parentWindow.DialogResult = true;
        }

        public IRaisableCommand Button2Command { get; set; }

        public void Button2CommandExecute()
        {
            DialogResult = UiMessageDialogResult.Button2;
         
            if (_parentWindow != null)
                _parentWindow.DialogResult = true;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Prompt layout: buttons shown, details hidden, and the window kept so a button press can
        /// set its result.
        /// </summary>
        public UiMessageViewModel(CrmMessageType type, string message, string button1Text, string button2Text, MyWindow window)
        {
            _parentWindow = window;
            
            Icon = type.GetMessageIcon();
            ShowButtons = true;
            ShowDetails = false;
            MainMessage = message;
            Button1Text = button1Text;
            Button2Text = button2Text;
            // Each command is bound to its matching execute method; the first argument passed to
            // the factory is empty for both.
            Button1Command = CommandFactory.CreateCommand("", Button1CommandExecute);
            Button2Command = CommandFactory.CreateCommand("", Button2CommandExecute);

        }

        /// <summary>
        /// Detail layout: no buttons and no window, so the button commands stay null and
        /// _parentWindow stays null.
        /// </summary>
        public UiMessageViewModel(CrmMessageType type, string message, List<CrmMessage> messages)
        {
            ShowButtons = false;
            Icon = type.GetMessageIcon();
            MainMessage = message;
            Details = messages;
            ShowDetails = true;

        }

        /// <summary>
        /// Plain layout: neither buttons nor details are shown, and Details is left null.
        /// </summary>
        public UiMessageViewModel(CrmMessageType type, string message)
        {
            ShowButtons = false;
            Icon = type.GetMessageIcon();
            MainMessage = message;
            ShowDetails = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Skips raising the event when no handler is attached, as before any view binds to this
        /// object.
        /// </summary>
        private void OnNotifyPropertyChanged(string nomPropriete)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
        }
        #endregion


    }
}
