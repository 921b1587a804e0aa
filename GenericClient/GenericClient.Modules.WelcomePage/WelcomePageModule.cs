/*
 * Manages the welcome page workspace in response to event hub messages. OnStartup must run before
 * any event arrives, because it captures the services and subscribes to "ShowWelcomePage" and
 * "HideWelcomePage". Showing reuses the first welcome page in Workspaces or creates one, then
 * makes it the active document. Hiding removes the first one found, and OnClose hides it as well.
 */
using System;
using System.Linq;
using GenericClient.Interfaces;
using GenericClient.Modules.WelcomePage.ViewModels;

namespace GenericClient.Modules.WelcomePage
{
  public class WelcomePageModule : IModule
  {
    private IServiceCatalog serviceCatalog;
    private IEventHub eventHub;
    private IMainWindowService mainWinSrv;

    public string ModuleName { get; set; }

    public void OnStartup(IServiceCatalog serviceCatalog)
    {
      this.serviceCatalog = serviceCatalog;
      eventHub = this.serviceCatalog.GetService<IEventHub>();
      mainWinSrv = this.serviceCatalog.GetService<IMainWindowService>();

      eventHub.Subscribe("ShowWelcomePage", new EventHandler(ShowWelcomePage));
      eventHub.Subscribe("HideWelcomePage", new EventHandler(HideWelcomePage));
    }

    public void OnClose()
    {
      HideWelcomePage(this, new EventArgs());
    }

    private void ShowWelcomePage(object sender, EventArgs e)
    {
      // FirstOrDefault with the type test yields null when no welcome page is open, so a new page
      // is created only in that case.
      WelcomePageViewModel welcomePage = mainWinSrv.Workspaces.FirstOrDefault(vm => vm is WelcomePageViewModel) as WelcomePageViewModel;
      if (welcomePage == null)
      {
        welcomePage = new WelcomePageViewModel(serviceCatalog) { Title = "Welcome page" };
        mainWinSrv.Workspaces.Add(welcomePage);
      }
      mainWinSrv.ActiveDocument = welcomePage;
    }

    private void HideWelcomePage(object sender, EventArgs e)
    {
      WelcomePageViewModel welcomePage = mainWinSrv.Workspaces.FirstOrDefault(vm => vm is WelcomePageViewModel) as WelcomePageViewModel;
      if (welcomePage != null)
      {
        mainWinSrv.Workspaces.Remove(welcomePage);
      }
    }
  }
}
