/*
 * Command that opens an editor for a new, empty row descriptor. When clicked with a current
 * connection, it asks the user for a descriptor identity and removes every workspace in the
 * "MainWorkspace" group. It then creates an empty descriptor through the connection's
 * ObjManFacade, wraps it in a RowDescriptorWorkspaceViewModel and makes that the active document.
 * IsCommandEnabled applies the same null-connection check that OnCommandClicked uses as its guard.
 */
using System.Collections.Generic;
using System.Linq;
using DynORM.Interfaces;
using GenericClient.Interfaces;

namespace GenericClient.Modules.MainWorkspace.ViewModels
    {
    class AddRowDescCommandViewModel : CommandViewModel
        {
        private IServiceCatalog serviceCatalog;
        private IMainWindowService mainWindowService;
        private IConnectionsManager connectionManager;
        private string commandWigetContent = Properties.Resources.AddRowDescriptor;

        public AddRowDescCommandViewModel(IServiceCatalog serviceCatalog)
            {
            this.serviceCatalog = serviceCatalog;

            // Both services are looked up once here and reused on every click.
            this.mainWindowService = serviceCatalog.GetService<IMainWindowService>();
            this.connectionManager = serviceCatalog.GetService<IConnectionsManager>();
            }

        /// <summary>
        /// The typed identity becomes the descriptor's table name, and the empty field and relation
        /// lists mean the new descriptor starts with no fields and no relations.
        /// </summary>
        private ViewModelBase GetMainWorkspace(string tableName)
            {
            IConnection currentConnection = connectionManager.CurrentConnection;
            IObjManFacade objManFacade = currentConnection.ObjManFacade;

            IRowDescriptor rowDescriptor = objManFacade.CreateDescriptor(tableName, new List<IFieldDescriptor>(), new List<IRelationDescriptor>());

            return new RowDescriptorWorkspaceViewModel(this.serviceCatalog, rowDescriptor);
            }

        /// <summary>
        /// The steps run in order: ask, clear the group, add, activate. An empty or cancelled
        /// answer therefore leaves the existing workspaces untouched.
        /// </summary>
        private void InstallMainWorkspace()
            {
            IIOService ioService = this.serviceCatalog.GetService<IIOService>();
            string rowDescriptorIdentity = ioService.RequstRowDescriptorIdentity("Input row descriptor identity");

            if (string.IsNullOrEmpty(rowDescriptorIdentity))
                {
                return;
                }

            IEnumerable<ViewModelBase> grWorkspace = this.mainWindowService.Workspaces.Where((vm, i) =>
                {
                return vm.SharedGroupSign == "MainWorkspace";
                });

            // The Where query is lazy, so it is copied with ToList before Remove runs. Enumerating
            // Workspaces while removing from it would otherwise break.
            foreach (ViewModelBase viewModel in grWorkspace.ToList())
                {
                this.mainWindowService.Workspaces.Remove(viewModel);
                }

            ViewModelBase mainWorkspace = this.GetMainWorkspace(rowDescriptorIdentity);
            this.mainWindowService.Workspaces.Add(mainWorkspace);
            // The new workspace is added before it is activated, so ActiveDocument always refers
            // to a member of Workspaces.
            this.mainWindowService.ActiveDocument = mainWorkspace;
            }
        
        public override void OnCommandClicked()
            {
            // Clicks are ignored without a current connection, because GetMainWorkspace reads
            // ObjManFacade from that connection.
            if (connectionManager.CurrentConnection == null)
                {
                return;
                }

            this.InstallMainWorkspace();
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
