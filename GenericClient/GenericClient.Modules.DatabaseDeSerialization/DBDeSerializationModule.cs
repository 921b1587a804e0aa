/*
 * Adds a serialize command and a deserialize command to the main window's command list at startup
 * and removes them again at close. OnStartup stores the service catalog that OnClose reads back,
 * so OnClose depends on OnStartup having run first. Both command view models are built from that
 * same catalog.
 */
using System.Collections.Generic;
using System.Linq;
using GenericClient.Interfaces;
using GenericClient.Modules.DatabaseDeSerialization.ViewModels;

namespace GenericClient.Modules.DatabaseDeSerialization {
    public class DBDeSerializationModule : IModule {

        private IServiceCatalog serviceCatalog;

        public string ModuleName {
            get;
            set;
        }

        public void OnStartup(IServiceCatalog serviceCatalog) {
            this.serviceCatalog = serviceCatalog;
            var mainWindowService = this.serviceCatalog.GetService<IMainWindowService>();

            mainWindowService.ModulesCommands.Add(new SerializeCommandViewModel(this.serviceCatalog));
            mainWindowService.ModulesCommands.Add(new DeserializeCommandViewModel(this.serviceCatalog));
        }

        public void OnClose() {
            var mainWindowService = serviceCatalog.GetService<IMainWindowService>();

            // ToList takes a snapshot so items can be removed from ModulesCommands during the
            // loop. Every instance of the type is removed, including any this module did not add.
            foreach (var vm in mainWindowService.ModulesCommands.Where(vm => vm is SerializeCommandViewModel).ToList())
            {
                mainWindowService.ModulesCommands.Remove(vm);
            }
            foreach (var vm in mainWindowService.ModulesCommands.Where(vm => vm is DeserializeCommandViewModel).ToList())
            {
                mainWindowService.ModulesCommands.Remove(vm);
            }
        }
    }
}
