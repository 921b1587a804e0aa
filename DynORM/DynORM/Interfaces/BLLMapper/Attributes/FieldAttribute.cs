using System;

namespace DynORM.Interfaces.BLLMapper.Attributes
{
    /// <summary>
    /// A member stored as a column: its name (the member's name when empty) and its options, a
    /// string's length or a decimal's precision and scale.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public class FieldAttribute : Attribute
    {
        public FieldAttribute(params object[] attributes)
        {
            Attributes = attributes;
        }

        public string FieldName { get; set; }
        public object[] Attributes { get; set; }
    }
}
