/*
 * Keeps the main window's connections combo in step with the connections manager. It re-raises its
 * two bound properties whenever the event hub reports Connected or Disconnected. On each read of
 * AvailableConnections, it reconciles one long-lived ObservableCollection with the manager's list.
 * The selected index reads and writes straight through to the manager's current index.
 */
using System.Collections.ObjectModel;
using System.Linq;
using GenericClient.Interfaces;

namespace GenericClient.Modules.Connection.ViewModels
{
    public class ConnectionsComboViewModel : ViewModelBase, IConnectionsComboViewModel
    {
        private IServiceCatalog serviceCatalog = null;
        private IMainWindowService mainWindowService = null;
        private IConnectionsManager connectionManager = null;
        private IEventHub eventHub = null;

        private ObservableCollection<IConnection> availableConnections = new ObservableCollection<IConnection>();

        public ConnectionsComboViewModel(IServiceCatalog serviceCatalog)
        {
            this.serviceCatalog = serviceCatalog;
            this.mainWindowService = this.serviceCatalog.GetService<IMainWindowService>();
            this.connectionManager = this.serviceCatalog.GetService<IConnectionsManager>();
            this.eventHub = this.serviceCatalog.GetService<IEventHub>();

            this.eventHub.Subscribe("Connected", new System.EventHandler(this.OnConnected));
            this.eventHub.Subscribe("Disconnected", new System.EventHandler(this.OnDisconnected));
        }

        private void OnConnected(object sender, System.EventArgs e)
        {
            this.OnPropertyChanged("AvailableConnections");
            this.OnPropertyChanged("CurrentConnectionIndex");
        }

        private void OnDisconnected(object sender, System.EventArgs e)
        {
            this.OnPropertyChanged("AvailableConnections");
            this.OnPropertyChanged("CurrentConnectionIndex");
        }

        /// <summary>
        /// Nullable pass-through to the manager, so selecting an item in the combo changes the
        /// manager's current index.
        /// </summary>
        public int? CurrentConnectionIndex
        {
            get
            {
                return this.connectionManager.CurrentConnectionIndex;
            }
            set
            {
                this.connectionManager.CurrentConnectionIndex = value;
                this.OnPropertyChanged("CurrentConnectionIndex");
            }
        }

        public ObservableCollection<IConnection> AvailableConnections
        {
            get
            {
                // Updates the same collection instance in place rather than replacing it, so
                // bindings keep working and only the difference is raised as changes. Example: a
                // collection of A, D against a manager list of A, B, C becomes A, D, B, C after
                // adding, then A, B, C after removing D; new items are appended at the end.
                foreach (IConnection conn in this.connectionManager.Connections.Except(this.availableConnections).ToList())
                {
                    this.availableConnections.Add(conn);
                }

                // ToList is needed here because this Except enumerates availableConnections
                // itself, which Remove alters.
                foreach (IConnection conn in this.availableConnections.Except(this.connectionManager.Connections).ToList())
                {
                    this.availableConnections.Remove(conn);
                }

                return this.availableConnections;
            }
        }
    }
}
