/*
 * Plug-in module contract: named, started with the service catalog, notified on close.
 */
namespace GenericClient.Interfaces
{
    public interface IModule
    {
        string ModuleName { get; set; }
        void OnStartup(IServiceCatalog serviceCatalog);
        void OnClose();
    }
}
