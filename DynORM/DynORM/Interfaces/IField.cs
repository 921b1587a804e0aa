/*
 * A named, typed column value, checkable against its own descriptor.
 */
using System;

namespace DynORM.Interfaces
{
    public interface IField : IORMObject
    {
        string FieldName { get; }
        Type FieldType { get; }
        object FieldValue { get; }
    }
}
