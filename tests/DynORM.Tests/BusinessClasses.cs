/*
 * Attribute-annotated classes serve as mapping input. Each has a Guid primary key and scalar
 * members marked with Field. Child classes carry a ForeignKeyDeclaration that names a parent type,
 * a member by name, a RelationQuantity and an ordinal. GadgetV1 and GadgetV2 do not derive from
 * BLLSuperType. Both map to the table "Gadget", and the second adds a nullable Weight column, so
 * together they describe two shapes of one table.
 */
using System;
using System.Collections.Generic;
using DynORM.Interfaces;
using DynORM.Interfaces.BLLMapper.Attributes;
using DynORM.Interfaces.BLLMapper.Enum;

namespace DynORM.Tests
{
    // Business classes as the mapper's users declare them: Guid keys, "<Table>_PK" key names.

    public class Customer : BLLSuperType
    {
        [PrimaryKey(Ord = 0, Name = "Customer_PK")]
        public Guid Id;
        [Field(60)]
        public string Name;
        /// <summary>
        /// Version is marked both as a stored column and as the optimistic-lock member. This Field
        /// attribute takes no size argument, unlike the string and decimal fields.
        /// </summary>
        [Field, OptimisticLock]
        public int Version;
        /// <summary>
        /// Orders and Passport carry no Field attribute. They are the members that the
        /// ForeignKeyDeclaration on SalesOrder and on Passport name as "Orders" and "Passport".
        /// </summary>
        public List<SalesOrder> Orders = new List<SalesOrder>();
        public Passport Passport;
    }

    [ForeignKeyDeclaration(typeof(Customer), "Orders", RelationQuantity.ManyToOne, 0)]
    public class SalesOrder : BLLSuperType
    {
        [PrimaryKey(Ord = 0, Name = "SalesOrder_PK")]
        public Guid Id;
        [Field(10, 2)]
        public decimal Total;
    }

    [ForeignKeyDeclaration(typeof(Customer), "Passport", RelationQuantity.OneToOne, 0)]
    public class Passport : BLLSuperType
    {
        [PrimaryKey(Ord = 0, Name = "Passport_PK")]
        public Guid Id;
        [Field(20)]
        public string Number;
    }

    /// <summary>
    /// The named member Tags belongs to Post, the class that carries the declaration, and not to
    /// Tag, the type the declaration points at.
    /// </summary>
    [ForeignKeyDeclaration(typeof(Tag), "Tags", RelationQuantity.ManyToMany, 0)]
    public class Post : BLLSuperType
    {
        [PrimaryKey(Ord = 0, Name = "Post_PK")]
        public Guid Id;
        [Field(60)]
        public string Title;
        public List<Tag> Tags = new List<Tag>();
    }

    public class Tag : BLLSuperType
    {
        [PrimaryKey(Ord = 0, Name = "Tag_PK")]
        public Guid Id;
        [Field(30)]
        public string Label;
    }

    [Table("Gadget")]
    public class GadgetV1
    {
        [PrimaryKey(Ord = 0, Name = "Gadget_PK")]
        public Guid Id;
        [Field(30)]
        public string Name;
    }

    [Table("Gadget")]
    public class GadgetV2
    {
        [PrimaryKey(Ord = 0, Name = "Gadget_PK")]
        public Guid Id;
        [Field(30)]
        public string Name;
        /// <summary>
        /// Weight is a nullable int and the only member GadgetV2 has beyond GadgetV1.
        /// </summary>
        [Field]
        public int? Weight;
    }

    public class Box : BLLSuperType
    {
        [PrimaryKey(Ord = 0, Name = "Box_PK")]
        public Guid Id;
        [Field(20)]
        public string Label;
        /// <summary>
        /// Box and Shelf each hold an Items list, and both of Item's declarations name it as
        /// "Items".
        /// </summary>
        public List<Item> Items = new List<Item>();
    }

    public class Shelf : BLLSuperType
    {
        [PrimaryKey(Ord = 0, Name = "Shelf_PK")]
        public Guid Id;
        [Field(20)]
        public string Label;
        public List<Item> Items = new List<Item>();
    }

    // An item belongs to a box and may stand on a shelf: two parents, each relation with Ord 0.
    [ForeignKeyDeclaration(typeof(Box), "Items", RelationQuantity.Associative, 0)]
    [ForeignKeyDeclaration(typeof(Shelf), "Items", RelationQuantity.ManyToOne, 0)]
    public class Item : BLLSuperType
    {
        [PrimaryKey(Ord = 0, Name = "Item_PK")]
        public Guid Id;
        [Field(20)]
        public string Name;
    }
}
