/*
 * A primary key's structure, adding nothing to IRelationDescriptor.
 */
namespace DynORM.Interfaces
{
    public interface IPrimaryKeyDescriptor : IRelationDescriptor
    {
    }
}
