/*
 * Opens an editor for a new row of the table descriptor selected in the main window. A click needs
 * a current connection and an IRowDescriptor as the selection. It then asks the user for the new
 * row's primary key and closes every workspace tagged "MainWorkspace". Next it creates the row
 * through the connection's object manager and shows it in a RowWorkspaceViewModel, which becomes
 * both an open workspace and the active document. The enabled check uses the same two conditions
 * as the click guard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GenericClient.Interfaces;
using DynORM.Interfaces;
using DynORM.ValueObjects;

namespace GenericClient.Modules.MainWorkspace.ViewModels
{
    class AddRowCommandViewModel : CommandViewModel
    {
        IServiceCatalog serviceCatalog;
        IMainWindowService mainWindowService;
        IConnectionsManager connectionManager;
        public AddRowCommandViewModel(IServiceCatalog serviceCatalog) : base()
        {
            this.serviceCatalog = serviceCatalog;
            this.mainWindowService = serviceCatalog.GetService<IMainWindowService>();
            connectionManager = serviceCatalog.GetService<IConnectionsManager>();
        }

        /// <summary>
        /// Callers must make sure CurrentConnection is not null, because it is dereferenced
        /// directly. The row comes from the object manager's Create, keyed by pk and shaped by
        /// rowDescriptor.
        /// </summary>
        private ViewModelBase GetMainWorkspace(IPrimaryKey pk, IRowDescriptor rowDescriptor)
        {
            IConnection connection = connectionManager.CurrentConnection;
            IObjManFacade objMan = connection.ObjManFacade;
            IRow newRow = objMan.Create(pk, rowDescriptor);
            return new RowWorkspaceViewModel(serviceCatalog, newRow);
        }

        private void InstallMainWorkspace(IRowDescriptor rowDescriptor)
        {
            IIOService ioService = serviceCatalog.GetService<IIOService>();
            // The key fields asked for follow the descriptor's PrimaryKeyDescriptor.
            IPrimaryKey rowIdentity = ioService.RequestRowIdentity("Input row identity", rowDescriptor.PrimaryKeyDescriptor);
            // A null identity ends the command before any workspace is closed, so the current view
            // stays as it was.
            if (rowIdentity == null) return;
            // At most one main workspace stays open: all workspaces whose SharedGroupSign is
            // "MainWorkspace" are closed before the new one is added.
            Func<ViewModelBase, int, bool> predicate = (vm, i) => { return vm.SharedGroupSign == "MainWorkspace"; };
            IEnumerable<ViewModelBase> docs = mainWindowService.Workspaces.Where(predicate);
            // ToList takes a snapshot of the matches first, because removing items from Workspaces
            // while the lazy Where is still walking it would break the enumeration.
            foreach (var doc in docs.ToList())
                mainWindowService.Workspaces.Remove(doc);

            ViewModelBase newDoc = GetMainWorkspace(rowIdentity, rowDescriptor);
            // The workspace is added before it is activated, so ActiveDocument always points at a
            // document that is in Workspaces.
            mainWindowService.Workspaces.Add(newDoc);
            mainWindowService.ActiveDocument = newDoc;
        }

        public override void OnCommandClicked()
        {
            object selectedObject = mainWindowService.SelectedObject;
            IRowDescriptor rowDescriptor = selectedObject as IRowDescriptor;

            // Same test as IsCommandEnabled, repeated here so a direct call cannot reach
            // InstallMainWorkspace without a connection or a row descriptor.
            if (connectionManager.CurrentConnection == null || rowDescriptor == null)
                return;
            InstallMainWorkspace(rowDescriptor);
        }

        public override bool IsCommandEnabled()
        {
            object selectedObject = mainWindowService.SelectedObject;
            IRowDescriptor rowDescriptor = selectedObject as IRowDescriptor;
            if (connectionManager.CurrentConnection != null && rowDescriptor != null)
                return true;

            return false;
        }

        private string commandWigetContent = Properties.Resources.AddRow;
        public override string CommandWigetContent
        {
            get { return commandWigetContent; }
            set
            {
                commandWigetContent = value;
                OnPropertyChanged("CommandWigetContent");
            }
        }
    }
}
