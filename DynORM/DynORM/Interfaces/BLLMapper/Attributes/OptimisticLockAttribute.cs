using System;

namespace DynORM.Interfaces.BLLMapper.Attributes
{
    /// <summary>
    /// The int member that holds the object's version for optimistic locking; it is also a [Field].
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public class OptimisticLockAttribute : Attribute
    {
    }
}
