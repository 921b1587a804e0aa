/*
 * A marker for the About page module, adding nothing to IModule.
 */
using GenericClient.Interfaces;

namespace GenericClient.Modules.AboutPage
{
    public interface IAboutPageModule : IModule
    {
    }
}
