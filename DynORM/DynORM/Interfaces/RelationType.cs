/*
 * Tells a primary key relation apart from a foreign key relation.
 */
namespace DynORM.Interfaces
{
    public enum RelationType
    {
        PrimaryKey,
        ForeignKey
    }
}
