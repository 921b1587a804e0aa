using System;
using System.Collections.ObjectModel;
using GenericClient.Interfaces;

namespace GenericClient
{
    /// <summary>
    /// What the main window shows: the menu groups, panes and documents of the main window
    /// service, the connections combo, and the status and hint, followed through the hub's events.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase, IMainWindowViewModel
    {
        private readonly IMainWindowService mainWindowService;
        private readonly IEventHub eventHub;
        private ViewModelBase activePane;

        public MainWindowViewModel(IServiceCatalog serviceCatalog)
        {
            mainWindowService = serviceCatalog.GetService<IMainWindowService>();
            eventHub = serviceCatalog.GetService<IEventHub>();
            Title = "Generic client";

            eventHub.Subscribe("StatusChanged", new EventHandler<StatusChangedEventArgs>((s, e) => OnPropertyChanged("Status")));
            eventHub.Subscribe("HintChanged", new EventHandler<HintChangedEventArgs>((s, e) => OnPropertyChanged("Hint")));
            eventHub.Subscribe("ActiveDocumentChanged", new EventHandler((s, e) => OnActiveDocumentChanged()));
        }

        /// <summary>
        /// A pane made active is brought up among the panes, and the documents keep theirs.
        /// </summary>
        private void OnActiveDocumentChanged()
        {
            if (Anchorables.Contains(mainWindowService.ActiveDocument))
            {
                activePane = mainWindowService.ActiveDocument;
                OnPropertyChanged("ActivePane");
            }
            else
                OnPropertyChanged("ActiveDocument");
        }

        public ViewModelBase ActivePane { get { return activePane; } }

        public ObservableCollection<CommandViewModel> DatabaseCommands { get { return mainWindowService.DatabaseCommands; } }
        public ObservableCollection<CommandViewModel> EditCommands { get { return mainWindowService.EditCommands; } }
        public ObservableCollection<CommandViewModel> WindowsCommands { get { return mainWindowService.WindowsCommands; } }
        public ObservableCollection<CommandViewModel> ManageDataCommands { get { return mainWindowService.ManageDataCommands; } }
        public ObservableCollection<CommandViewModel> ModulesCommands { get { return mainWindowService.ModulesCommands; } }
        public ObservableCollection<CommandViewModel> HelpCommands { get { return mainWindowService.HelpCommands; } }

        public ObservableCollection<ViewModelBase> Anchorables { get { return mainWindowService.Anchorables; } }
        public ObservableCollection<ViewModelBase> Workspaces { get { return mainWindowService.Workspaces; } }

        public IConnectionsComboViewModel ConnectionsCombo { get { return mainWindowService.ConnectionsCombo; } }

        public ViewModelBase ActiveDocument
        {
            get { return mainWindowService.ActiveDocument; }
            set
            {
                // The documents' tabs can't show a pane, and answer null for it: that is no change.
                if (value != null && value != mainWindowService.ActiveDocument)
                    mainWindowService.ActiveDocument = value;
            }
        }

        public string Status { get { return mainWindowService.Status; } }
        public string Hint { get { return mainWindowService.Hint; } }

        /// <summary>
        /// A module may have set the connections combo, which the service doesn't announce.
        /// </summary>
        public void OnModuleAdded(IModule module)
        {
            OnPropertyChanged("ConnectionsCombo");
        }

        public void OnMainWinShow()
        {
            eventHub.RaiseEvent("ShowWelcomePage", this, EventArgs.Empty);
        }
    }
}
