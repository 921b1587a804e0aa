using System.Collections.Generic;
using GenericClient.Interfaces;
using GenericClient.Modules.MainWorkspace.ViewModels;

namespace GenericClient.Modules.MainWorkspace
    {
    /// <summary>
    /// Puts the main workspace's commands into the Manage data menu: add a table or a row, edit the
    /// table open in the workspace, store it, update the row.
    /// </summary>
    public class MainWorkspaceModule : IModule
        {
        private IMainWindowService mainWindowService;
        private readonly List<CommandViewModel> commands = new List<CommandViewModel>();

        public string ModuleName { get; set; }

        public void OnStartup(IServiceCatalog serviceCatalog)
            {
            this.mainWindowService = serviceCatalog.GetService<IMainWindowService>();

            this.commands.Add(new AddRowDescCommandViewModel(serviceCatalog));
            this.commands.Add(new AddRelationDescCommandViewModel(serviceCatalog));
            this.commands.Add(new RemoveFieldDescCommandViewModel(serviceCatalog));
            this.commands.Add(new RemoveFieldDescFromRelationDescCommandViewModel(serviceCatalog));
            this.commands.Add(new StoreRowDescCommandViewModel(serviceCatalog));
            this.commands.Add(new AddRowCommandViewModel(serviceCatalog));
            this.commands.Add(new UpdateRowCommandViewModel(serviceCatalog));

            foreach (CommandViewModel command in this.commands)
                this.mainWindowService.ManageDataCommands.Add(command);
            }

        public void OnClose()
            {
            foreach (CommandViewModel command in this.commands)
                this.mainWindowService.ManageDataCommands.Remove(command);
            }
        }
    }
