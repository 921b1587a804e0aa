/*
 * Builds a welcome page's quick-start list from the first database command and the first help
 * command that the main window service exposes, and drops a command from that list when it asks to
 * close. The constructor subscribes to the collection's change event before anything is added, so
 * each added command gains a RequestClose handler and each removed one loses it. Closing a command
 * disposes it and then removes it, and the removal triggers the unsubscribe.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using GenericClient.Interfaces;

namespace GenericClient.Modules.WelcomePage.ViewModels
{
  public class WelcomePageViewModel : ViewModelBase
  {
    private IServiceCatalog serviceCatalog;
    private IMainWindowService mainWindowService;
    private ObservableCollection<CommandViewModel> quickStartCommands = new ObservableCollection<CommandViewModel>();

    public WelcomePageViewModel(IServiceCatalog serviceCatalog)
    {
      this.serviceCatalog = serviceCatalog;
      mainWindowService = this.serviceCatalog.GetService<IMainWindowService>();
      // Hooked once, before any add, so every quick-start command gets its RequestClose
      // subscription.
      quickStartCommands.CollectionChanged += OnQuickStartCommandsChanged;
    }

    public ObservableCollection<CommandViewModel> QuickStartCommands
    {
      get
      {
        // Filled lazily on first read, and again on a read that finds it empty.
        if (quickStartCommands.Count == 0)
        {
          // Each source adds at most its first command; if both lists are empty, an empty
          // collection is returned and filling is tried again on the next read.
          if (mainWindowService.DatabaseCommands.Count >= 1) 
          {
            quickStartCommands.Add(mainWindowService.DatabaseCommands[0]);
          }

          if (mainWindowService.HelpCommands.Count >= 1)
          {
            quickStartCommands.Add(mainWindowService.HelpCommands[0]);
          }
        }

        return quickStartCommands;
      }
    }

    void OnQuickStartCommandsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      if (e.NewItems != null && e.NewItems.Count != 0)
      {
        foreach (CommandViewModel command in e.NewItems) command.RequestClose += OnQuickStartCommandRequestClose;
      }

      if (e.OldItems != null && e.OldItems.Count != 0)
      {
        foreach (CommandViewModel command in e.OldItems) command.RequestClose -= OnQuickStartCommandRequestClose;
      }
    }

    void OnQuickStartCommandRequestClose(object sender, EventArgs e)
    {
      CommandViewModel quickStartCommand = sender as CommandViewModel;
      quickStartCommand.Dispose();
      // Once the last command is removed, the next read of QuickStartCommands re-adds the first
      // database and help commands.
      QuickStartCommands.Remove(quickStartCommand);
    }
  }
}
