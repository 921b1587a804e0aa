/*
 * Command that saves the schema edited in the active document. A click calls OnStoreDescriptor and
 * the enabled check asks IsStoreDescriptorEnabled, but only while the active document is a
 * RowDescriptorWorkspaceViewModel; otherwise the click does nothing and the command is disabled.
 */
using GenericClient.Interfaces;

namespace GenericClient.Modules.MainWorkspace.ViewModels
{
    class StoreRowDescCommandViewModel : CommandViewModel
    {
        IServiceCatalog serviceCatalog;
        IMainWindowService mainWindowService;

        public StoreRowDescCommandViewModel(IServiceCatalog serviceCatalog) : base()
        {
            this.serviceCatalog = serviceCatalog;
            this.mainWindowService = serviceCatalog.GetService<IMainWindowService>();
        }

        public override void OnCommandClicked()
        {
            RowDescriptorWorkspaceViewModel workspace = mainWindowService.ActiveDocument as RowDescriptorWorkspaceViewModel;
            if (workspace == null)
                return;

            workspace.OnStoreDescriptor();
        }

        public override bool IsCommandEnabled()
        {
            // The active document is read on every query, so the command turns off as soon as
            // another kind of document becomes active.
            RowDescriptorWorkspaceViewModel workspace = mainWindowService.ActiveDocument as RowDescriptorWorkspaceViewModel;
            return workspace != null && workspace.IsStoreDescriptorEnabled();
        }

        /// <summary>
        /// The setter raises a change notification so a bound widget shows the new label.
        /// </summary>
        private string commandWigetContent = Properties.Resources.StoreDescriptor;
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
