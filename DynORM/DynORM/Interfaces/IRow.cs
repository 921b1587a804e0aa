/*
 * One table row: its primary key, values readable and writable by column name, its foreign keys
 * and all its relations.
 */
using System.Collections.Generic;

namespace DynORM.Interfaces
{
    public interface IRow : IORMObject
    {
        string TableName { get; }
        IPrimaryKey PrimaryKey { get; }
        object this[string fieldName] { get; set; }
        IEnumerable<IField> Fields { get; }
        IEnumerable<IForeignKey> ForeignKeys { get; }
        IEnumerable<IRelation> Relations { get; }
    }
}
