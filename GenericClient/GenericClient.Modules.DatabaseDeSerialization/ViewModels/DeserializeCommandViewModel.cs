/*
 * Provides a command that loads a database into the current connection from a file the user picks.
 * OnCommandClicked returns early when there is no connection or the dialog is cancelled. Otherwise
 * it opens the file read-only, passes the stream to the connection's facade, and then shows either
 * the error text or a completion notice. IsCommandEnabled requires a current connection in
 * addition to the base check.
 */
using System;
using GenericClient.Interfaces;
using GenericClient.Modules.DatabaseDeSerialization.Properties;

namespace GenericClient.Modules.DatabaseDeSerialization.ViewModels
{
    class DeserializeCommandViewModel : CommandViewModel
    {
        private IServiceCatalog serviceCatalog;
        private IConnectionsManager connectionManager;
        /// <summary>
        /// The label starts from a resource string. The setter raises a change notification so that
        /// bound widgets refresh.
        /// </summary>
        private string commandWigetContent = Resources.Deserialize;

        public DeserializeCommandViewModel(IServiceCatalog serviceCatalog)
        {
            this.serviceCatalog = serviceCatalog;
            this.connectionManager = serviceCatalog.GetService<IConnectionsManager>();
        }

        public override void OnCommandClicked()
        {
            if (connectionManager.CurrentConnection == null) return;
            var inputService = serviceCatalog.GetService<IIOService>();
            var filename = inputService.OpenFile();
            // An empty name means the file dialog was cancelled.
            if (string.IsNullOrEmpty(filename)) return;
            var objManFacade = connectionManager.CurrentConnection.ObjManFacade;
            // Failures from opening the file or from deserializing are caught and shown to the
            // user rather than rethrown. The using block closes the stream before the message box
            // appears.
            try
            {
                using (var stream = System.IO.File.OpenRead(filename))
                {
                    objManFacade.DeserializeDatabase(stream);
                }

            }
            catch (Exception e)
            {
                string message = e.Message;

                if (e.InnerException != null)
                {
                    // Only one level of inner exception is appended, so deeper causes are not
                    // shown.
                    message += "\n\rInner exception: " + e.InnerException.Message;
                }

                inputService.ShowMessageBox(message, "Error");
                return;
            }
            inputService.ShowMessageBox(Resources.DeserializationComplete, "Info");
        }

        public override bool IsCommandEnabled()
        {
            return connectionManager.CurrentConnection != null && 
                   base.IsCommandEnabled() ;
        }

        public override string CommandWigetContent
        {
            get { return commandWigetContent; }
            set
            {
                commandWigetContent = value;
                OnPropertyChanged("CommandWigetContent");
            }
        }
    }
}
