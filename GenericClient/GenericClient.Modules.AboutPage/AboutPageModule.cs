/*
 * Adds an About page to the main window. OnStartup gets the main window service and event hub from
 * the catalog, subscribes to the "ShowAboutPage" event and adds an About command to the help
 * commands. When that event is raised, the handler reuses the one About workspace, or creates it
 * if there is none, and makes it active. OnClose removes the About commands again. OnStartup must
 * run first, because it sets the fields that the handler and OnClose use.
 */
using System.Linq;
using GenericClient.Interfaces;
using GenericClient.Modules.AboutPage.ViewModels;
namespace GenericClient.Modules.AboutPage
{
    public class AboutPageModule : IAboutPageModule, IModule
    {
        private IServiceCatalog serviceCatalog;
        private IMainWindowService mainWindowService;
        private IEventHub eventHub;

        public string ModuleName { get; set; }

        public void OnStartup(IServiceCatalog serviceCatalog)
        {
            this.serviceCatalog = serviceCatalog;
            this.mainWindowService = this.serviceCatalog.GetService<IMainWindowService>();
            this.eventHub = this.serviceCatalog.GetService<IEventHub>();

            this.eventHub.Subscribe("ShowAboutPage", new System.EventHandler(this.OnShowAboutPage));

            // Subscribe Commands
            this.mainWindowService.HelpCommands.Add(new AboutCommandViewModel(this.serviceCatalog));
        }

        private void OnShowAboutPage(object sender, System.EventArgs e)
        {
            // The workspace is found by its type, so repeated requests bring back the same tab
            // instead of opening a duplicate.
            var workspace = this.mainWindowService.Workspaces.FirstOrDefault(vm => vm is AboutViewModel) as AboutViewModel;

            if (workspace == null)
            {
                workspace = new AboutViewModel
                               {
                                   Title = "About"
                               };
                
                this.mainWindowService.Workspaces.Add(workspace);
            }
            
            // This runs for both a new and an existing workspace, so the About tab is always
            // brought to the front.
            this.mainWindowService.ActiveDocument = workspace;
        }

        public void OnClose()
        {
            // The matches are copied first so that HelpCommands is not changed while the query
            // over it is still being enumerated.
            foreach (var vm in this.mainWindowService.HelpCommands.Where(vm => vm is AboutCommandViewModel).ToList())
            {   
                this.mainWindowService.HelpCommands.Remove(vm);
            }
        }
    }
}
