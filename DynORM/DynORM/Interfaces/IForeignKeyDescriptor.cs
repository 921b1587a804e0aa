using System.Collections.Generic;

namespace DynORM.Interfaces
{
    public interface IForeignKeyDescriptor : IRelationDescriptor
    {
        string RelatedTableName { get; }
        /// <summary>
        /// The referenced columns; key k pairs with key k of FieldDescriptors.
        /// </summary>
        IDictionary<int, IFieldDescriptor> RelatedFieldDescriptors { get; }
    }
}
