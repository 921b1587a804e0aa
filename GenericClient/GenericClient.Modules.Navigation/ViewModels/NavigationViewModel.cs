/*
 * Shows one connection's data as a tree rooted at a ServerNodeViewModel. The pane binds to the
 * connection that is current when it is constructed and keeps that binding afterwards. Each
 * "RefreshNotification", and each run of GetServerDataCommand, rebuilds the whole tree from that
 * connection and replaces Server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using DynORM.Interfaces;
using GenericClient.Interfaces;

namespace GenericClient.Modules.Navigation.ViewModels
{
    public class NavigationViewModel : ViewModelBase
    {
        private IEventHub eventHub;
        private IConnectionsManager connectionManager;
        private IConnection connection;
        private IServiceCatalog serviceCatalog;
        private ServerNodeViewModel server;

        /// <summary>
        /// Captures the connection once, so a pane keeps showing its own server after the user
        /// switches connections.
        /// </summary>
        public NavigationViewModel(IServiceCatalog serviceCatalog)
        {
            GetServerDataCommand = new RelayCommand(param => GetServerData());

            this.serviceCatalog = serviceCatalog;
            connectionManager = serviceCatalog.GetService<IConnectionsManager>();
            connection = connectionManager.CurrentConnection;
            eventHub = serviceCatalog.GetService<IEventHub>();

            // Subscribes before the connection check, so a not-connected pane also receives
            // refreshes; GetServerData then returns at once on the null connection.
            eventHub.Subscribe("RefreshNotification", new EventHandler<RefreshNotificationEventArgs>(OnRefreshed));

            if (connection == null)
            {
                Title = "[not connected]";
                return;
            }

            // Connection is what NavigationModule matches against to find this pane again, so it
            // is set only when there is a connection.
            Connection = connection;
            Title = connection.ServerName;

            GetServerData();
        }

        private void OnRefreshed(object sender, RefreshNotificationEventArgs e)
        {
            GetServerData();
        }

        public ServerNodeViewModel Server
        {
            get
            {
                return server;
            }
            set
            {
                server = value;
                OnPropertyChanged("Server");
            }
        }

        public ICommand GetServerDataCommand { get; private set; }

        /// <summary>
        /// Reads all descriptors and then all their rows, builds a fresh node tree and swaps it in
        /// whole. For example, two tables with 3 and 4 rows give a list of 7 rows, grouped in
        /// descriptor order.
        /// </summary>
        public void GetServerData()
        {
            // A pane opened before connecting has no server to read.
            if (connection == null) return;

            var rowDescriptors = connection.ObjManFacade.RetrieveDescriptors();

            var rows = new List<IRow>();
            foreach (var rd in rowDescriptors)
                foreach (var row in connection.ObjManFacade.Retrieve(rd.TableName))
                    rows.Add(row);

            // Node constructors take the current connection's facade, which may differ from this
            // pane's connection.
            var server = new ServerNodeViewModel(serviceCatalog, rowDescriptors, rows);
            // Cast gives both sequences a common element type so they can be concatenated. Only
            // row and descriptor nodes are re-pointed; the server node keeps the facade it got on
            // construction.
            foreach (NodeViewModelBase node in server.Rows.Cast<NodeViewModelBase>().Concat(server.RowDescriptors))
                node.UseObjManFacade(connection.ObjManFacade);
            // The setter raises PropertyChanged, so a bound tree view swaps to the new root.
            Server = server;
        }
    }
}
