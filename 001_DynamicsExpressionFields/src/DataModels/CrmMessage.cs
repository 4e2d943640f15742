/*
 * Holds one status message with its type and a matching icon for data binding, raising
 * PropertyChanged on each set so a bound view refreshes. Setting Type also picks the icon for that
 * type, so callers set Type and Message and never Image directly.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using DynamicsExpressionFields.Extensions;

namespace DynamicsExpressionFields.DataModels
{
    public class CrmMessage : INotifyPropertyChanged
    {
        private CrmMessageType _type;
        private string _message;
        private BitmapImage _image;

        public CrmMessageType Type
        {
            get { return _type; }
            set
            {
                _type = value;
                OnNotifyPropertyChanged("Type");
                // Runs after the Type notification, so listeners see Type change first and then a
                // second, separate Image notification.
                Image = value.GetMessageIcon();
            }
        }

        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                OnNotifyPropertyChanged("Message");
            }
        }

        public BitmapImage Image
        {
            get { return _image; }
            set
            {
                _image = value;
                OnNotifyPropertyChanged("Image");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only when a handler is attached.
        /// </summary>
        private void OnNotifyPropertyChanged(string nomPropriete)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(nomPropriete));
            }
        }
    }
}
