using System;

namespace DynORM.Interfaces
{
    public interface IFieldDescriptor : IORMObjectDescriptor
    {
        string FieldName { get; }
        Type FieldType { get; }
        /// <summary>
        /// Column options such as length, or precision and scale; never null.
        /// </summary>
        object[] Attributes { get; }
    }
}
