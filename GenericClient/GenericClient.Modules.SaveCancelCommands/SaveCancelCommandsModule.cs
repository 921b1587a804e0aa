/*
 * Adds a save command and a cancel command to the main window's edit-command list when the module
 * starts, and takes them out when it closes. OnStartup must run before OnClose, because OnClose
 * reads the main window service that OnStartup stores.
 */
using System.Collections.Generic;
using System.Linq;
using GenericClient.Interfaces;
using GenericClient.Modules.SaveCancelCommands.ViewModels;
namespace GenericClient.Modules.SaveCancelCommands
{
    class SaveCancelCommandsModule : IModule
    {
        IServiceCatalog serviceCatalog;
        IMainWindowService mainWindowService;
        IEventHub eventHub;

        #region IModule Members
        public string ModuleName { get; set; }
        public void OnStartup(IServiceCatalog serviceCatalog)
        {
            this.serviceCatalog = serviceCatalog;
            this.mainWindowService = serviceCatalog.GetService<IMainWindowService>();
            this.eventHub = serviceCatalog.GetService<IEventHub>();
            mainWindowService.EditCommands.Add(new SaveCommandViewModel(this.serviceCatalog));
            mainWindowService.EditCommands.Add(new CancelCommandViewModel(this.serviceCatalog));
        }
        public void OnClose()
        {
            // ToList copies the matches first, so removing items does not change the sequence
            // being enumerated; every instance of each command type is removed, not only the ones
            // this module added.
            foreach (CommandViewModel vm in mainWindowService.EditCommands.Where(vm => vm is SaveCommandViewModel).ToList())
                mainWindowService.EditCommands.Remove(vm);
            foreach (CommandViewModel vm in mainWindowService.EditCommands.Where(vm => vm is CancelCommandViewModel).ToList())
                mainWindowService.EditCommands.Remove(vm);
        }
        #endregion
    }
}
