/*
 * Callbacks for the main window view model: a module was added, and the window is shown.
 */
namespace GenericClient.Interfaces
{
    public interface IMainWindowViewModel
    {
        void OnModuleAdded(IModule module);
        void OnMainWinShow();
    }
}
