using System;
using System.Collections.Generic;
using System.Linq;
using DynORM.Interfaces;
using GenericClient.Interfaces;
using GenericClient.Modules.MainWorkspace.ViewModels;

namespace GenericClient.Modules.MainWorkspace
    {
    /// <summary>
    /// Puts the main workspace's commands into the Manage data menu: add a table or a row, edit the
    /// table open in the workspace, store it, update the row. Opens the table or row selected in
    /// the navigation tree, and closes the workspace's documents on Cancel.
    /// </summary>
    public class MainWorkspaceModule : IModule
        {
        private IServiceCatalog serviceCatalog;
        private IMainWindowService mainWindowService;
        private IEventHub eventHub;
        private readonly List<CommandViewModel> commands = new List<CommandViewModel>();
        private EventHandler<SelectedObjectChangedEventArgs> selectedObjectChanged;
        private EventHandler canceled;
        private object selectedObject;

        public string ModuleName { get; set; }

        public void OnStartup(IServiceCatalog serviceCatalog)
            {
            this.serviceCatalog = serviceCatalog;
            this.mainWindowService = serviceCatalog.GetService<IMainWindowService>();
            this.eventHub = serviceCatalog.GetService<IEventHub>();

            this.commands.Add(new AddRowDescCommandViewModel(serviceCatalog));
            this.commands.Add(new AddRelationDescCommandViewModel(serviceCatalog));
            this.commands.Add(new RemoveFieldDescCommandViewModel(serviceCatalog));
            this.commands.Add(new RemoveFieldDescFromRelationDescCommandViewModel(serviceCatalog));
            this.commands.Add(new StoreRowDescCommandViewModel(serviceCatalog));
            this.commands.Add(new AddRowCommandViewModel(serviceCatalog));
            this.commands.Add(new UpdateRowCommandViewModel(serviceCatalog));

            foreach (CommandViewModel command in this.commands)
                this.mainWindowService.ManageDataCommands.Add(command);

            this.selectedObjectChanged = this.OnSelectedObjectChanged;
            this.canceled = (sender, e) => this.CloseMainWorkspaces();
            this.eventHub.Subscribe("SelectedObjectChanged", this.selectedObjectChanged);
            this.eventHub.Subscribe("Canceled", this.canceled);
            }

        public void OnClose()
            {
            foreach (CommandViewModel command in this.commands)
                this.mainWindowService.ManageDataCommands.Remove(command);

            this.eventHub.Unsubscribe("SelectedObjectChanged", this.selectedObjectChanged);
            this.eventHub.Unsubscribe("Canceled", this.canceled);
            }

        /// <summary>
        /// A table or row opens in its workspace as the active document when the selection moves
        /// to another table (by name) or row (by key). A refreshed tree selects its node again,
        /// which keeps what is open; null is remembered and opens nothing.
        /// </summary>
        private void OnSelectedObjectChanged(object sender, SelectedObjectChangedEventArgs e)
            {
            IRowDescriptor rowDescriptor = e.SelectedObject as IRowDescriptor;
            IRow row = e.SelectedObject as IRow;
            IRowDescriptor previousTable = this.selectedObject as IRowDescriptor;
            IRow previousRow = this.selectedObject as IRow;
            this.selectedObject = e.SelectedObject;

            ViewModelBase workspace = null;
            if (rowDescriptor != null && (previousTable == null || string.Compare(previousTable.TableName, rowDescriptor.TableName, StringComparison.OrdinalIgnoreCase) != 0))
                workspace = new RowDescriptorWorkspaceViewModel(this.serviceCatalog, rowDescriptor);
            else if (row != null && (previousRow == null || !previousRow.PrimaryKey.Equals(row.PrimaryKey)))
                workspace = new RowWorkspaceViewModel(this.serviceCatalog, row);
            if (workspace == null)
                return;

            this.CloseMainWorkspaces();
            this.mainWindowService.Workspaces.Add(workspace);
            this.mainWindowService.ActiveDocument = workspace;
            }

        /// <summary>
        /// Removes the "MainWorkspace" group's documents; when one of them was the active document,
        /// none is active after it.
        /// </summary>
        private void CloseMainWorkspaces()
            {
            foreach (ViewModelBase viewModel in this.mainWindowService.Workspaces.Where(vm => vm.SharedGroupSign == "MainWorkspace").ToList())
                {
                this.mainWindowService.Workspaces.Remove(viewModel);
                if (this.mainWindowService.ActiveDocument == viewModel)
                    this.mainWindowService.ActiveDocument = null;
                }
            }
        }
    }
