/*
 * Command that asks the active row descriptor workspace to remove a field descriptor from a
 * relation descriptor. It acts only when the active document is a RowDescriptorWorkspaceViewModel.
 * Its enabled state combines that type test with the workspace's own
 * IsRemoveFieldDescFromRelationDescEnabled check. Clicking while another kind of document is
 * active does nothing.
 */
using GenericClient.Interfaces;

namespace GenericClient.Modules.MainWorkspace.ViewModels
    {
    class RemoveFieldDescFromRelationDescCommandViewModel:CommandViewModel
        {
        private IServiceCatalog serviceCatalog;
        private IMainWindowService mainWindowService;
        private string commandWigetContent = Properties.Resources.RemoveFieldDescFromRelationDesc;

        public RemoveFieldDescFromRelationDescCommandViewModel(IServiceCatalog serviceCatalog)
            {
            this.serviceCatalog = serviceCatalog;

            this.mainWindowService = serviceCatalog.GetService<IMainWindowService>();
            }

        public override void OnCommandClicked()
            {
            // The expression groups as (ActiveDocument is RowDescriptorWorkspaceViewModel) ==
            // false, so the forwarded call below always has a non-null target.
            if (this.mainWindowService.ActiveDocument is RowDescriptorWorkspaceViewModel == false)
                {
                return;
                }

            (this.mainWindowService.ActiveDocument as RowDescriptorWorkspaceViewModel).OnRemoveFieldDescFromRelationDesc();
            }

        public override bool IsCommandEnabled()
            {
            // The && short-circuits, so the workspace's own check runs only after the type test
            // succeeds.
            return this.mainWindowService.ActiveDocument is RowDescriptorWorkspaceViewModel && (this.mainWindowService.ActiveDocument as RowDescriptorWorkspaceViewModel).IsRemoveFieldDescFromRelationDescEnabled();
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
