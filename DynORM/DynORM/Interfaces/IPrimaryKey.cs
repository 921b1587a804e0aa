/*
 * A row's primary key values, adding nothing to IRelation.
 */
namespace DynORM.Interfaces
{
    public interface IPrimaryKey : IRelation
    {
    }
}
