/*
 * Command that forwards a field-descriptor removal to the active document. It acts only when that
 * document is a RowDescriptorWorkspaceViewModel. It is enabled only when the active document has
 * that type and reports that removal is allowed. Otherwise a click does nothing.
 */
using GenericClient.Interfaces;

namespace GenericClient.Modules.MainWorkspace.ViewModels
{
    class RemoveFieldDescCommandViewModel : CommandViewModel
    {
        private IServiceCatalog serviceCatalog;
        private IMainWindowService mainWindowService;
        private string commandWigetContent = Properties.Resources.RemoveFieldDescriptor;

        public RemoveFieldDescCommandViewModel(IServiceCatalog serviceCatalog)
        {
            this.serviceCatalog = serviceCatalog;

            this.mainWindowService = serviceCatalog.GetService<IMainWindowService>();
        }

        public override void OnCommandClicked()
        {
            // The expression groups as (ActiveDocument is RowDescriptorWorkspaceViewModel) ==
            // false, so any other document type, or no document, leaves early.
            if (this.mainWindowService.ActiveDocument is RowDescriptorWorkspaceViewModel == false)
            {
                return;
            }

            (this.mainWindowService.ActiveDocument as RowDescriptorWorkspaceViewModel).OnRemoveFieldDescriptor();
        }

        public override bool IsCommandEnabled()
        {
            // The && short-circuits, so the as-cast is only evaluated when the type test has
            // passed and the cast cannot be null.
            return this.mainWindowService.ActiveDocument is RowDescriptorWorkspaceViewModel && (this.mainWindowService.ActiveDocument as RowDescriptorWorkspaceViewModel).IsRemoveFieldDescriptorEnabled();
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
