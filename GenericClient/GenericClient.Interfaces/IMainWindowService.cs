/*
 * Service contract exposing main window state to other code: command lists per menu group, tool
 * and document view models, the connection picker, and the active document, selection, status and
 * hint.
 */
using System.Collections.ObjectModel;
using GenericClient.Interfaces;

namespace GenericClient.Interfaces
{
    public interface IMainWindowService : IService
    {
        ObservableCollection<CommandViewModel> DatabaseCommands { get; }
        ObservableCollection<CommandViewModel> EditCommands { get; }
        ObservableCollection<CommandViewModel> WindowsCommands { get; }
        ObservableCollection<CommandViewModel> ManageDataCommands { get; }
        ObservableCollection<CommandViewModel> ModulesCommands { get; }
        ObservableCollection<CommandViewModel> HelpCommands { get;  }

        /// <summary>
        /// Observable collections let bound views react as items are added or removed, without
        /// resetting the whole list.
        /// </summary>
        ObservableCollection<ViewModelBase> Anchorables { get; }
        ObservableCollection<ViewModelBase> Workspaces { get; }

        IConnectionsComboViewModel ConnectionsCombo { get; set; } 

        ViewModelBase ActiveDocument { get; set; }
        object SelectedObject { get; set; }
        string Status { get; set; }
        string Hint { get; set; }
    }
}
