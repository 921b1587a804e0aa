using System.Collections.Generic;

namespace DynORM.Interfaces
{
    public interface IRelationDescriptor : IORMObjectDescriptor
    {
        string Name { get; }
        string TableName { get; }
        RelationType RelationType { get; }
        /// <summary>
        /// The relation's own columns, keyed by their position in the key.
        /// </summary>
        IDictionary<int, IFieldDescriptor> FieldDescriptors { get; }
    }
}
