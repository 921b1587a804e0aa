using System;

namespace DynORM.Interfaces.BLLMapper.Attributes
{
    /// <summary>
    /// A member that is part of the primary key: its column (the member's name when empty), its
    /// position in the key (also its place among the ids a read takes), and the key's name, which
    /// every key member of a class gives alike as "&lt;Table&gt;_PK".
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public class PrimaryKeyAttribute : Attribute
    {
        public string FieldName { get; set; }
        public string Name { get; set; }
        public int Ord { get; set; }
    }
}
