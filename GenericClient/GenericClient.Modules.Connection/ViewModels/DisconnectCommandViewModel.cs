/*
 * Command view model behind the disconnect button. It is enabled only while the connections
 * manager has a current connection, and a click runs the module's Disconnect flow and then raises
 * Disconnected for the connections combo.
 */
using GenericClient.Interfaces;
using GenericClient.Modules.Connection.Properties;

namespace GenericClient.Modules.Connection.ViewModels
{
    internal class DisconnectCommandViewModel : CommandViewModel
    {
        private IServiceCatalog serviceCatalog = null;
        private IMainWindowService mainWindowService = null;
        private IConnectionsManager connectionManager = null;
        private IConnectionModule connectionModule = null;
        private IEventHub eventHub = null;

        private string commandWigetContent = Resources.Disconnect;

        public DisconnectCommandViewModel(IServiceCatalog serviceCatalog, IConnectionModule connectionModule)
        {
            this.serviceCatalog = serviceCatalog;
            this.mainWindowService = serviceCatalog.GetService<IMainWindowService>();
            this.connectionManager = serviceCatalog.GetService<IConnectionsManager>();
            this.connectionModule = connectionModule;
            this.eventHub = serviceCatalog.GetService<IEventHub>();
        }

        public override void OnCommandClicked()
        {
            // Guards a click that arrives with no current connection, in which case neither
            // Disconnect nor the Disconnected event runs.
            if (connectionManager.CurrentConnection == null)
            {
                return;
            }

            this.connectionModule.Disconnect();
            // Raised after the views are closed and the connection removed, so the combo's re-read
            // sees the manager's updated list.
            this.eventHub.RaiseEvent("Disconnected", this, new System.EventArgs());
        }

        public override bool IsCommandEnabled()
        {
            if (connectionManager.CurrentConnection == null)
            {
                return false;
            }

            return true;
        }

        public override string CommandWigetContent
        {
            get
            {
                return this.commandWigetContent;
            }
            set
            {
                this.commandWigetContent = value;
                OnPropertyChanged("CommandWigetContent");
            }
        }
    }
}
