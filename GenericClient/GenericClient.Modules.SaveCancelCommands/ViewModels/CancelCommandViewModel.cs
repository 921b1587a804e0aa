/*
 * Backs the cancel button in the main window's edit commands. A click on an open connection asks
 * that connection's object-manager facade to refresh. It then clears the selected object and
 * raises "Canceled" and "RefreshNotification" on the event hub. A failed refresh is reported in a
 * message box and does not stop the rest of the click handling. The button is enabled only while
 * the connections manager has a current connection.
 */
using System;
using System.Windows;
using GenericClient.Interfaces;
namespace GenericClient.Modules.SaveCancelCommands.ViewModels
{
    class CancelCommandViewModel : CommandViewModel
    {
        IServiceCatalog serviceCatalog;
        IMainWindowService mainWindowService;
        IConnectionsManager connectionManager;
        IEventHub eventHub;
        IIOService ioService;
        string commandWigetContent = Properties.Resources.Cancel;
        public CancelCommandViewModel(IServiceCatalog serviceCatalog)
        {
            this.serviceCatalog = serviceCatalog;
            this.mainWindowService = serviceCatalog.GetService<IMainWindowService>();
            this.connectionManager = serviceCatalog.GetService<IConnectionsManager>();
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
                    connection.ObjManFacade.Refresh();
                }
                catch (Exception ex)
                {
                    // Only one level of inner exception is added; for example, "Failed" with inner
                    // "Timeout" becomes "Failed\n\rInner exception: Timeout".
                    string errorMessage = ex.Message;
                    if (ex.InnerException != null)
                        errorMessage = errorMessage + "\n\rInner exception: " + ex.InnerException.Message;
                    ioService.ShowMessageBox(errorMessage, "Error");
                }
            }
            // Runs even when there is no connection or the refresh threw, so every click clears
            // the selection and raises both events.
            mainWindowService.SelectedObject = null;
            eventHub.RaiseEvent("Canceled", this, new EventArgs());
            eventHub.RaiseEvent("RefreshNotification", this, new RefreshNotificationEventArgs());
        }

        public override bool IsCommandEnabled()
        {
            IConnection connection = connectionManager.CurrentConnection;
            return null != connection;
        }

        /// <summary>
        /// The setter raises PropertyChanged under this property's name so a bound widget shows the
        /// new text; the initial text is the Cancel resource string.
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
