/*
 * Declares a module that can connect and disconnect.
 */
using System.Windows;
using GenericClient.Interfaces;
namespace GenericClient.Modules.Connection
{
    public interface IConnectionModule : IModule
    {
        void Connect();
        void Disconnect();
    }
}
