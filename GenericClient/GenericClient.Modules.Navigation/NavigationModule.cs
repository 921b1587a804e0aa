/*
 * Wires a navigation pane into the main window and keeps at most one such pane per connection.
 * OnStartup must run first, because it fills the service fields that every other member reads. It
 * subscribes to two hub events and adds a window command. InstallNavigationWorkspace, reached from
 * that command or from "DBInstalledEvent", reuses the pane bound to the current connection or
 * creates one. OnClose removes the command again.
 */
using System;
using System.Linq;
using GenericClient.Interfaces;
using GenericClient.Modules.Navigation.ViewModels;

namespace GenericClient.Modules.Navigation
{
    public class NavigationModule : INavigationModule
    {
        private IServiceCatalog serviceCatalog;
        private IMainWindowService mainWindowService;
        private IConnectionsManager connectionManager;
        private IEventHub eventHub;

        #region IModule Members

        public string ModuleName { get; set; }

        #endregion
        
        /// <summary>
        /// Only brings an existing pane forward and never creates one. Panes built without a
        /// connection have a null Connection, so they never match here.
        /// </summary>
        private void OnCurrentConnectionChangedEvent(object sender, CurrentConnectionChangedEventArgs e)
        {
            var existingExplorer =
                (from vm in mainWindowService.Anchorables
                 where ((vm.Connection != null) && (vm.Connection == connectionManager.CurrentConnection)) && (vm is NavigationViewModel)
                 select vm).FirstOrDefault();

            if (existingExplorer != null)
            {
                mainWindowService.ActiveDocument = existingExplorer;
            }
        }

        /// <summary>
        /// Handles "DBInstalledEvent" by reusing the same find-or-create path as the window
        /// command.
        /// </summary>
        private void OnNewCurrentConnectionChangedEvent(object sender, EventArgs e)
        {
            this.InstallNavigationWorkspace();
        }

        /// <summary>
        /// Looks for an anchorable whose Connection is the current one and which is a
        /// NavigationViewModel. If one exists it is activated; otherwise a new pane is built, added
        /// and activated, so repeated calls for one connection don't stack duplicates.
        /// </summary>
        public void InstallNavigationWorkspace()
        {
            var vm = mainWindowService.Anchorables.FirstOrDefault(
                    m => m.Connection != null && m.Connection == connectionManager.CurrentConnection && m is NavigationViewModel);

            if (vm != null)
            {
                mainWindowService.ActiveDocument = vm;
            }
            else
            {
                var navigationViewModel = new NavigationViewModel(serviceCatalog);

                mainWindowService.Anchorables.Add(navigationViewModel);

                mainWindowService.ActiveDocument = navigationViewModel;
            }
        }

        public void OnStartup(IServiceCatalog serviceCatalog)
        {
            this.serviceCatalog = serviceCatalog;
            mainWindowService = serviceCatalog.GetService<IMainWindowService>();
            connectionManager = serviceCatalog.GetService<IConnectionsManager>();

            eventHub = serviceCatalog.GetService<IEventHub>();
            eventHub.Subscribe("CurrentConnectionChangedEvent", new EventHandler<CurrentConnectionChangedEventArgs>(OnCurrentConnectionChangedEvent));
            eventHub.Subscribe("DBInstalledEvent", new EventHandler(OnNewCurrentConnectionChangedEvent));

            // The command holds this module so that a click can call back into
            // InstallNavigationWorkspace.
            mainWindowService.WindowsCommands.Add(new ShowNavigationCommandViewModel(this.serviceCatalog, this));
        }

        public void OnClose()
        {
            // ToList takes a snapshot first, so removing items doesn't change the sequence being
            // enumerated.
            foreach (var vm in mainWindowService.WindowsCommands.Where(vm => vm is ShowNavigationCommandViewModel).ToList())
            {
                mainWindowService.WindowsCommands.Remove(vm);
            }
        }

    }
}
