/*
 * Base class for workspaces in the "MainWorkspace" group. The parameterless constructor sets
 * SharedGroupSign, and AddRowDescCommandViewModel uses that value to find and remove the group.
 * The service constructor chains to it first, then caches the services that derived views use.
 */
using DynORM.Interfaces;
using GenericClient.Interfaces;

namespace GenericClient.Modules.MainWorkspace.ViewModels
    {
    public class MainWorkspaceViewModel:ViewModelBase
        {
        protected IServiceCatalog serviceCatalog;
        protected IConnectionsManager connectionManager;
        protected IEventHub eventHub;
        protected IIOService ioService;

        public MainWorkspaceViewModel(IServiceCatalog serviceCatalog):this()
            {
            this.serviceCatalog = serviceCatalog;

            this.connectionManager = serviceCatalog.GetService<IConnectionsManager>();
            // The connection is read once here, so a later change of the current connection does
            // not affect an open workspace.
            this.Connection = connectionManager.CurrentConnection;

            this.eventHub = serviceCatalog.GetService<IEventHub>();

            this.ioService = serviceCatalog.GetService<IIOService>();
            }

        public MainWorkspaceViewModel()
            {
            this.SharedGroupSign = "MainWorkspace";
            }
        }
    }
