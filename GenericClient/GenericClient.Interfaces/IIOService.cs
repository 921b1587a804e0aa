/*
 * Service contract for user interaction: string-returning open and save file prompts, message
 * boxes, and requests for a descriptor name or a primary key matching a descriptor.
 */
using DynORM.Interfaces;

namespace GenericClient.Interfaces
{
    public interface IIOService : IService
    {
        string OpenFile();
        string SaveFile();

        void ShowMessageBox(string content, string caption);
        string RequstRowDescriptorIdentity(string caption);
        IPrimaryKey RequestRowIdentity(string caption, IPrimaryKeyDescriptor pkDescriptor);
    }
}
