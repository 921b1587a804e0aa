/*
 * Provides a command that writes the current connection's database to a file the user chooses.
 * OnCommandClicked returns early when there is no connection or the save dialog is cancelled.
 * Otherwise it creates the file, has the connection's facade serialize into that stream, and
 * reports either the error text or a completion notice. The command is enabled only while a
 * connection exists and the base check also passes.
 */
using System;
using GenericClient.Interfaces;
using GenericClient.Modules.DatabaseDeSerialization.Properties;

namespace GenericClient.Modules.DatabaseDeSerialization.ViewModels
{
    class SerializeCommandViewModel : CommandViewModel
    {
        private IServiceCatalog serviceCatalog;
        private IConnectionsManager connectionManager;
        private string commandWigetContent = Resources.Serialize;

        public SerializeCommandViewModel(IServiceCatalog serviceCatalog)
        {
            this.serviceCatalog = serviceCatalog;
            this.connectionManager = serviceCatalog.GetService<IConnectionsManager>();
        }

        public override void OnCommandClicked()
        {
            if (connectionManager.CurrentConnection == null) return;
            
            var inputService = serviceCatalog.GetService<IIOService>();
            var filename = inputService.SaveFile();
            // An empty name means the file dialog was cancelled.
            if (string.IsNullOrEmpty(filename)) return;
            var objManFacade = connectionManager.CurrentConnection.ObjManFacade;
            try
            {
                // File.Create truncates an existing file of the same name before anything is
                // written, so choosing an existing file replaces its contents.
                using (var stream = System.IO.File.Create(filename))
                {
                    objManFacade.SerializeDatabase(stream);
                }

            }
            catch (Exception e)
            {
                string message = e.Message;

                if (e.InnerException != null)
                {
                    // Appends only the immediate inner exception's message. Any deeper nested
                    // causes are left out of the dialog.
                    message += "\n\rInner exception: " + e.InnerException.Message;
                }

                inputService.ShowMessageBox(message,"Error");
                return;
            }
            inputService.ShowMessageBox(Resources.SerializationComplete, "Info");
        }

        public override bool IsCommandEnabled()
        {
            return connectionManager.CurrentConnection != null && 
                   base.IsCommandEnabled();
        }

        /// <summary>
        /// Setting the label raises a property change notification so that any control bound to it
        /// shows the new text.
        /// </summary>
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
