using DynORM.ValueObjects;

namespace DynORM.Interfaces
{
    /// <summary>
    /// A value (row, key or field) that knows its structure and can check its values against it.
    /// </summary>
    public interface IORMObject
    {
        CheckIntegrityResult CheckValuesIntegrity(bool usePredefinedConvention = false);

        IORMObjectDescriptor GetDescriptor();
    }
}
