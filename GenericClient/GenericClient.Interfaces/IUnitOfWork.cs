/*
 * Unit of work contract that tracks rows and row descriptors in four states, new, clean, dirty and
 * deleted, giving each state a register method and a test method for both kinds, then commits or
 * rolls back the tracked changes.
 */
using DynORM.Interfaces;

namespace GenericClient.Interfaces
{
    public interface IUnitOfWork
    {
        void RegisterNew(IRow row);
        void RegisterNew(IRowDescriptor rowDescriptor);
        bool IsNew(IRow row);
        bool IsNew(IRowDescriptor rowDescriptor);

        void RegisterClean(IRow row);
        void RegisterClean(IRowDescriptor rowDescriptor);
        bool IsClean(IRow row);
        bool IsClean(IRowDescriptor rowDescriptor);

        void RegisterDirty(IRow row);
        void RegisterDirty(IRowDescriptor rowDescriptor);
        bool IsDirty(IRow row);
        bool IsDirty(IRowDescriptor rowDescriptor);

        void RegisterDeleted(IRow row);
        void RegisterDeleted(IRowDescriptor rowDescriptor);
        bool IsDeleted(IRow row);
        bool IsDeleted(IRowDescriptor rowDescriptor);

        void Commit();
        void Rollback();

        /// <summary>
        /// The returned StateInUoW includes Unknown besides the four states that have register
        /// methods.
        /// </summary>
        GenericClient.Interfaces.Enums.StateInUoW GetState(IRow row);
        GenericClient.Interfaces.Enums.StateInUoW GetState(IRowDescriptor rowDescriptor);
    }
}
