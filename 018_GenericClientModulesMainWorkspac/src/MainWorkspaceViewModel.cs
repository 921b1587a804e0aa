using System.Linq;
using DynORM.Interfaces;
using GenericClient.Interfaces;

namespace GenericClient.Modules.MainWorkspace.ViewModels
    {
    /// <summary>
    /// Base for workspaces grouped under "MainWorkspace"; AddRowDescCommandViewModel removes all of
    /// that group before adding a new one.
    /// </summary>
    public class MainWorkspaceViewModel:ViewModelBase
        {
        protected IServiceCatalog serviceCatalog;
        protected IConnectionsManager connectionManager;
        protected IEventHub eventHub;
        protected IIOService ioService;

        /// <summary>
        /// Chains to the parameterless constructor so the group sign is set before services are
        /// resolved.
        /// </summary>
        public MainWorkspaceViewModel(IServiceCatalog serviceCatalog):this()
            {
            this.serviceCatalog = serviceCatalog;

            this.connectionManager = serviceCatalog.GetService<IConnectionsManager>();
            // Captures the connection current at construction time; later connection switches do
            // not affect this workspace.
            this.Connection = connectionManager.CurrentConnection;

            this.eventHub = serviceCatalog.GetService<IEventHub>();

            this.ioService = serviceCatalog.GetService<IIOService>();
            }

        public MainWorkspaceViewModel()
            {
            this.SharedGroupSign = "MainWorkspace";
            }

        /// <summary>
        /// Removes every workspace tagged "MainWorkspace". ToList snapshots the matches so removing
        /// from Workspaces does not alter the sequence being enumerated.
        /// </summary>
        public static void CloseAll(IMainWindowService mainWindowService)
            {
            foreach (ViewModelBase viewModel in mainWindowService.Workspaces.Where(vm => vm.SharedGroupSign == "MainWorkspace").ToList())
                mainWindowService.Workspaces.Remove(viewModel);
            }

        /// <summary>
        /// Opens the workspace as the active document in place of the group's others, so at most
        /// one is open. It is added before being made active so ActiveDocument always refers to an
        /// entry in Workspaces.
        /// </summary>
        public static void Show(IMainWindowService mainWindowService, ViewModelBase workspace)
            {
            CloseAll(mainWindowService);
            mainWindowService.Workspaces.Add(workspace);
            mainWindowService.ActiveDocument = workspace;
            }
        }
    }
