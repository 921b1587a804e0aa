/*
 * Command view model behind the connect button: a click runs the module's Connect flow and then
 * raises the Connected event, and the command is always enabled.
 */
using GenericClient.Interfaces;
using GenericClient.Modules.Connection.Properties;

namespace GenericClient.Modules.Connection.ViewModels
{
    internal class ConnectCommandViewModel : CommandViewModel
    {
        private IServiceCatalog serviceCatalog = null;
        private IMainWindowService mainWindowService = null;
        private IConnectionsManager connectionManager = null;
        private IConnectionModule connectionModule = null;
        private IEventHub eventHub = null;

        private string commandWigetContent = Resources.Connect;

        public ConnectCommandViewModel(IServiceCatalog serviceCatalog, IConnectionModule connectionModule)
        {
            this.serviceCatalog = serviceCatalog;
            this.mainWindowService = serviceCatalog.GetService<IMainWindowService>();
            this.connectionManager = serviceCatalog.GetService<IConnectionsManager>();
            this.connectionModule = connectionModule;
            this.eventHub = serviceCatalog.GetService<IEventHub>();
        }

        /// <summary>
        /// Connected is raised after Connect returns, whether or not a connection was added;
        /// ConnectionsComboViewModel listens for it and re-syncs its list and selected index.
        /// </summary>
        public override void OnCommandClicked()
        {
            this.connectionModule.Connect();
            this.eventHub.RaiseEvent("Connected", this, new System.EventArgs());
        }

        public override bool IsCommandEnabled()
        {
            return true;
        }

        /// <summary>
        /// Setting this text raises a change notification so a bound button caption updates.
        /// </summary>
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
