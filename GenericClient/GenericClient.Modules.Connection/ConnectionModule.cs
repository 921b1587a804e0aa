/*
 * Wires the connection feature into the main window. OnStartup pulls shared services from the
 * catalog and adds a connect command, a disconnect command and a connections combo, and OnClose
 * takes them out again. Connect shows the modal connection dialog; when the dialog yields a
 * working connection, it adds that connection to the connections manager, makes it current and
 * raises ConnectionSucceedEvent. Disconnect removes the current connection and closes the
 * anchorable and workspace views bound to it. The service fields stay null until OnStartup runs,
 * so it must come before any other call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GenericClient.Interfaces;
using GenericClient.Modules.Connection.Views;
using GenericClient.Modules.Connection.ViewModels;


namespace GenericClient.Modules.Connection
{
   public class ConnectionModule : IConnectionModule
   {
        public string ModuleName { get; set; }
        private IServiceCatalog serviceCatalog = null;
        private IMainWindowService mainWindowService = null;
        private IEventHub eventHub = null;
        private IConnectionsManager connectionManager = null;
        private IIOService io = null;
        /// <summary>
        /// Holds the connection from the last accepted dialog; Connect reads it right after
        /// ShowConnectionDialog returns true.
        /// </summary>
        private IConnection connection = null;

        /// <summary>
        /// Returns true only when the dialog closed with a true result and the view model reports a
        /// working connection; a cancelled or closed dialog gives false. The connection is read
        /// inside the using block, before the dialog view model is disposed.
        /// </summary>
        private bool ShowConnectionDialog()
        {
            using (var vmConDialog = new ConnectionDialogViewModel(serviceCatalog))
            {
                ConnectionView connectionView = new ConnectionView
                {
                    DataContext = vmConDialog
                };
                bool? showDialog = connectionView.ShowDialog();

                if (showDialog == true && showDialog.HasValue)
                {
                    var isConnectionEstablished = vmConDialog.IsConnectionEstablished;
                    connection = vmConDialog.Connection;

                    return isConnectionEstablished;
                }
                else
                {
                    return false;
                }
            }
        }

        public void OnStartup(IServiceCatalog serviceCatalog)
        {
            this.serviceCatalog = serviceCatalog;
            this.mainWindowService = serviceCatalog.GetService<IMainWindowService>();
            this.eventHub = serviceCatalog.GetService<IEventHub>();
            this.connectionManager = serviceCatalog.GetService<IConnectionsManager>();
            this.io = serviceCatalog.GetService<IIOService>();

            mainWindowService.DatabaseCommands.Add(new ConnectCommandViewModel(this.serviceCatalog, this));
            mainWindowService.DatabaseCommands.Add(new DisconnectCommandViewModel(this.serviceCatalog, this));
            mainWindowService.ConnectionsCombo = new ConnectionsComboViewModel(this.serviceCatalog);
        }

        public void OnClose()
        {
            // Removes by type, so it finds the command instances OnStartup added. ToList snapshots
            // the matches, because removing from DatabaseCommands while the lazy Where still reads
            // it would change the collection under enumeration.
            var connectCommandVMs = mainWindowService.DatabaseCommands.Where(vm => vm is ConnectCommandViewModel).ToList();

            foreach (var commandVM in connectCommandVMs)
            {
                mainWindowService.DatabaseCommands.Remove(commandVM);
            }

            var disconnectCommandVMs = mainWindowService.DatabaseCommands.Where(vm => vm is DisconnectCommandViewModel).ToList();

            foreach (var commandVM in disconnectCommandVMs)
            {
                mainWindowService.DatabaseCommands.Remove(commandVM);
            }

            if (mainWindowService.ConnectionsCombo != null)
            {
                mainWindowService.ConnectionsCombo = null;
            }
        }

        public void Connect()
        {
            // Raised before the dialog opens, so the welcome page is hidden even if the user
            // cancels.
            eventHub.RaiseEvent("HideWelcomePage", this, new EventArgs());

            if (!ShowConnectionDialog())
            {
                return;
            }

            // Added to the manager's list before it is made current; on a cancelled or failed
            // dialog neither step runs and no success event is raised.
            connectionManager.AddConnection(connection);
            connectionManager.CurrentConnection = connection;

            eventHub.RaiseEvent("ConnectionSucceedEvent", this, new EventArgs());
        }

        public void Disconnect()
        {
            // Captured before removal so the view lookups below still compare against the
            // connection being closed.
            IConnection disconnectingConnection = connectionManager.CurrentConnection;
            connectionManager.RemoveCurrentConnection();

            // Only the first anchorable bound to this connection is removed, while every matching
            // workspace is removed below; the null check keeps views with no connection from
            // matching when there is no current connection.
            ViewModelBase anchorableVMforDisconnectingConnection = mainWindowService.Anchorables.FirstOrDefault(vm =>
            {
                IConnection anchorableVMConnection = vm.Connection;

                if (anchorableVMConnection != null && anchorableVMConnection == disconnectingConnection)
                {
                    return true;
                }

                return false;
            });

            if (anchorableVMforDisconnectingConnection != null)
            {
                mainWindowService.Anchorables.Remove(anchorableVMforDisconnectingConnection);
            }

            var workspaceVMsForDisconnectingConnection = mainWindowService.Workspaces.Where(vm =>
            {
                IConnection workspaceVMConnection = vm.Connection;

                if (workspaceVMConnection != null && workspaceVMConnection == disconnectingConnection)
                {
                    return true;
                }

                return false;
            });

            // ToList copies the matches first, since the Where is lazy over Workspaces and
            // removing during its enumeration would alter the collection being read.
            foreach (var vm in workspaceVMsForDisconnectingConnection.ToList())
            {
                mainWindowService.Workspaces.Remove(vm);
            }
        }
    }
}
