/*
 * A table's structure: its primary key, relations, foreign keys and columns, editable one column
 * or relation at a time. Comparison.CheckCorrespondenceToRowDescriptor searches both the columns
 * and the relations' columns for a field name.
 */
using System.Collections.Generic;

namespace DynORM.Interfaces
{
    public interface IRowDescriptor : IORMObjectDescriptor
    {
        string TableName { get; }
        IPrimaryKeyDescriptor PrimaryKeyDescriptor { get; }
        IEnumerable<IRelationDescriptor> RelationDescriptors { get; }
        IEnumerable<IForeignKeyDescriptor> ForeignKeyDescriptors { get; }
        IEnumerable<IFieldDescriptor> FieldDescriptors { get; }

        void AddField(IFieldDescriptor fieldDescriptor);
        void RemoveField(IFieldDescriptor fieldDescriptor);
        void AddRelation(IRelationDescriptor relationDescriptor);
        void RemoveRelation(IRelationDescriptor relationDescriptor);
    }
}
