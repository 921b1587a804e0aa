/*
 * Window-menu command that opens or reactivates the navigation pane through the module and then
 * announces this on the event hub. It is always enabled. Without a connection the pane it opens
 * shows "[not connected]".
 */
using System;
using GenericClient.Interfaces;

namespace GenericClient.Modules.Navigation.ViewModels
{
    class ShowNavigationCommandViewModel : CommandViewModel
    {
        /// <summary>
        /// The label comes from the module's resources and can be replaced through
        /// CommandWigetContent.
        /// </summary>
        private string commandWigetContent = Properties.Resources.NavigationPane;

        private IServiceCatalog serviceCatalog;
        private IMainWindowService mainWindowService;
        private IConnectionsManager connectionManager;
        private INavigationModule navigationModule;
        private IEventHub eventHub;

        public ShowNavigationCommandViewModel(IServiceCatalog serviceCatalog, INavigationModule navigationModule)
        {
            this.serviceCatalog = serviceCatalog;
            mainWindowService = serviceCatalog.GetService<IMainWindowService>();
            connectionManager = serviceCatalog.GetService<IConnectionsManager>();
            this.navigationModule = navigationModule;
            this.eventHub = serviceCatalog.GetService<IEventHub>();
        }

        /// <summary>
        /// "ShowingNavigation" is raised only after the pane has been installed or activated.
        /// </summary>
        public override void OnCommandClicked()
        {
            navigationModule.InstallNavigationWorkspace();

            eventHub.RaiseEvent("ShowingNavigation", this, new EventArgs());
        }

        public override bool IsCommandEnabled()
        {
            return true;
        }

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
