/*
 * Contract for a module that can open or reactivate a navigation pane.
 */
using GenericClient.Interfaces;

namespace GenericClient.Modules.Navigation
{
    public interface INavigationModule : IModule
    {
        void InstallNavigationWorkspace();
    }
}
