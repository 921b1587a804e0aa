/*
 * Foreign key values: local fields plus the referenced table's fields.
 */
using System.Collections.Generic;

namespace DynORM.Interfaces
{
    public interface IForeignKey : IRelation
    {
        string RelatedTableName { get; }
        IDictionary<int, IField> RelatedFields { get; }
    }
}
