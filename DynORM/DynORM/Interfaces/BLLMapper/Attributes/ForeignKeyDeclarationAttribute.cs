using System;
using DynORM.Interfaces.BLLMapper.Enum;

namespace DynORM.Interfaces.BLLMapper.Attributes
{
    /// <summary>
    /// A relation of this class to ForeignType, held by ForeignType's member MemberName (a single
    /// object or a list of this class). Ord tells apart several relations between the same two
    /// classes. Many-to-many relations are declared on either partner and go through a link table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ForeignKeyDeclarationAttribute : Attribute
    {
        public ForeignKeyDeclarationAttribute(Type foreignType, string memberName, RelationQuantity relationQuantity, int ord)
        {
            ForeignType = foreignType;
            MemberName = memberName;
            RelationQuantity = relationQuantity;
            Ord = ord;
        }

        public Type ForeignType { get; set; }
        public string MemberName { get; set; }
        public RelationQuantity RelationQuantity { get; set; }
        public int Ord { get; set; }
    }
}
