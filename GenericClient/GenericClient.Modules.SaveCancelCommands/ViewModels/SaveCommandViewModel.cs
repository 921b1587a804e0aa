/*
 * Backs the save button in the main window's edit commands. A click on an open connection asks
 * that connection's object-manager facade to commit. It then raises "Saved" and
 * "RefreshNotification" on the event hub. A failed commit is reported in a message box, and both
 * events are still raised. Unlike cancel, it leaves the selected object unchanged. The button is
 * enabled only while a current connection exists.
 */
using System;
using System.Windows;
using GenericClient.Interfaces;
namespace GenericClient.Modules.SaveCancelCommands.ViewModels
{
    class SaveCommandViewModel : CommandViewModel
    {
        IServiceCatalog serviceCatalog;
        IMainWindowService mainWindowService;
        IConnectionsManager connectionManager;
        IEventHub eventHub;
        IIOService ioService;
        string commandWigetContent = Properties.Resources.Save;
        public SaveCommandViewModel(IServiceCatalog serviceCatalog)
        {
            this.serviceCatalog = serviceCatalog;
            this.mainWindowService = serviceCatalog.GetService<IMainWindowService>();
            this.connectionManager =serviceCatalog.GetService<IConnectionsManager>();
            this.eventHub = serviceCatalog.GetService<IEventHub>();
            this.ioService = serviceCatalog.GetService<IIOService>();
        }

        public override void OnCommandClicked()
        {
            IConnection connection = connectionManager.CurrentConnection;
            if (null != connection)
            {
                try
                {
                    connection.ObjManFacade.Commit();
                }
                catch (Exception ex)
                {
                    // The outer message is joined to the first inner exception's message; deeper
                    // inner exceptions are not shown.
                    string errorMessage = ex.Message;
                    if (ex.InnerException != null)
                        errorMessage = errorMessage + "\n\rInner exception: " + ex.InnerException.Message;
                    ioService.ShowMessageBox(errorMessage, "Error");
                }
            }
            // Reached whether or not the commit succeeded, so listeners get "Saved" even after an
            // error was displayed.
            eventHub.RaiseEvent("Saved", this, new EventArgs());
            eventHub.RaiseEvent("RefreshNotification", this, new RefreshNotificationEventArgs());
        }

        public override bool IsCommandEnabled()
        {
            IConnection connection = connectionManager.CurrentConnection;
            return null != connection;
        }

        /// <summary>
        /// The setter raises PropertyChanged so bound widgets update; the initial text is the Save
        /// resource string.
        /// </summary>
        public override string CommandWigetContent
        {
            get
            {
                return commandWigetContent;
            }
            set
            {
                commandWigetContent = value;
                OnPropertyChanged("CommandWigetContent");
            }
        }
    }
}
