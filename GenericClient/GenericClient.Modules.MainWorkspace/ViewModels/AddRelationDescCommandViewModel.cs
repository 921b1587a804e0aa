/*
 * Command that forwards "add relation descriptor" to the active document. A click calls
 * OnAddRelationDescriptor, and the enabled check asks IsAddRelationDescriptorEnabled, but only
 * while the active document is a RowDescriptorWorkspaceViewModel.
 */
using GenericClient.Interfaces;

namespace GenericClient.Modules.MainWorkspace.ViewModels
{
    class AddRelationDescCommandViewModel : CommandViewModel
    {
        IServiceCatalog serviceCatalog;
        IMainWindowService mainWindowService;

        public AddRelationDescCommandViewModel(IServiceCatalog serviceCatalog) : base()
        {
            this.serviceCatalog = serviceCatalog;
            this.mainWindowService = serviceCatalog.GetService<IMainWindowService>();
        }

        public override void OnCommandClicked()
        {
            // Any other kind of document, or none, makes the click a no-op.
            RowDescriptorWorkspaceViewModel workspace = mainWindowService.ActiveDocument as RowDescriptorWorkspaceViewModel;
            if (workspace == null)
                return;

            workspace.OnAddRelationDescriptor();
        }

        public override bool IsCommandEnabled()
        {
            // The active document is read again on every query, so the enabled state follows
            // document switches without extra wiring.
            RowDescriptorWorkspaceViewModel workspace = mainWindowService.ActiveDocument as RowDescriptorWorkspaceViewModel;
            return workspace != null && workspace.IsAddRelationDescriptorEnabled();
        }

        /// <summary>
        /// The label starts as the resource text, and the setter raises a change notification so
        /// bound widgets pick up a new label.
        /// </summary>
        private string commandWigetContent = Properties.Resources.AddRelationDescriptor;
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
