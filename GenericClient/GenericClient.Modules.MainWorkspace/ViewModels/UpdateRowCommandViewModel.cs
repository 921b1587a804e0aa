/*
 * Command that updates the row shown in the active document. A click calls OnUpdateRow and the
 * enabled check asks IsUpdateRowEnabled, but only while the active document is a
 * RowWorkspaceViewModel.
 */
using GenericClient.Interfaces;

namespace GenericClient.Modules.MainWorkspace.ViewModels
{
    class UpdateRowCommandViewModel : CommandViewModel
    {
        IServiceCatalog serviceCatalog;
        IMainWindowService mainWindowService;

        public UpdateRowCommandViewModel(IServiceCatalog serviceCatalog) : base()
        {
            this.serviceCatalog = serviceCatalog;
            this.mainWindowService = serviceCatalog.GetService<IMainWindowService>();
        }

        public override void OnCommandClicked()
        {
            // Any other kind of document, including a schema workspace, makes the click a no-op.
            RowWorkspaceViewModel workspace = mainWindowService.ActiveDocument as RowWorkspaceViewModel;
            if (workspace == null)
                return;

            workspace.OnUpdateRow();
        }

        public override bool IsCommandEnabled()
        {
            // The active document is read again on every query, so enablement follows document
            // switches.
            RowWorkspaceViewModel workspace = mainWindowService.ActiveDocument as RowWorkspaceViewModel;
            return workspace != null && workspace.IsUpdateRowEnabled();
        }

        /// <summary>
        /// The setter raises a change notification so a bound widget shows the new label.
        /// </summary>
        private string commandWigetContent = Properties.Resources.UpdateRow;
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
