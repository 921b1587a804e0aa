/*
 * A key's values: its name, owning table, kind and fields keyed by position.
 */
using System.Collections.Generic;

namespace DynORM.Interfaces
{
    public interface IRelation : IORMObject
    {
        string Name { get; }
        string TableName { get; }
        RelationType RelationType { get; }
        IDictionary<int, IField> Fields { get; }
    }
}
