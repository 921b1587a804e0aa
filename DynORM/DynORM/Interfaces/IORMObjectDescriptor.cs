using DynORM.ValueObjects;

namespace DynORM.Interfaces
{
    /// <summary>
    /// A structure (table, key or column) whose consistency can be checked.
    /// </summary>
    public interface IORMObjectDescriptor
    {
        CheckIntegrityResult CheckStructureIntegrity(bool usePredefinedConvention = false);
    }
}
