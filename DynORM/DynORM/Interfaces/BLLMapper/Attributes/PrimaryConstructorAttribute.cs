using System;

namespace DynORM.Interfaces.BLLMapper.Attributes
{
    /// <summary>
    /// The constructor that takes the key values, in the order of the keys' Ord.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false)]
    public class PrimaryConstructorAttribute : Attribute
    {
    }
}
