using System;
using System.ComponentModel;

namespace GenericClient.Interfaces
{
    /// <summary>
    /// Base of every view model: change notification, a title, the connection it works on, the
    /// group of documents it belongs to, and a request to close it.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        private string title;
        private IConnection connection;
        private string sharedGroupSign;
        private bool isVisible = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler RequestClose;

        public string Title
        {
            get { return title; }
            set { title = value; OnPropertyChanged("Title"); }
        }

        public IConnection Connection
        {
            get { return connection; }
            set { connection = value; OnPropertyChanged("Connection"); }
        }

        /// <summary>
        /// Documents that share a sign are one group: opening one of a group replaces the others.
        /// </summary>
        public string SharedGroupSign
        {
            get { return sharedGroupSign; }
            set { sharedGroupSign = value; OnPropertyChanged("SharedGroupSign"); }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; OnPropertyChanged("IsVisible"); }
        }

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
        }
    }
}
