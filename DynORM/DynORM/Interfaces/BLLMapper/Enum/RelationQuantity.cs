namespace DynORM.Interfaces.BLLMapper.Enum
{
    /// <summary>
    /// How a child relates to its parent. One-to-one and many-to-one children may be detached
    /// (their foreign key columns are nullable); associative and inherited ones may not.
    /// Many-to-many partners are joined through a link table.
    /// </summary>
    public enum RelationQuantity
    {
        OneToOne,
        ManyToOne,
        Associative,
        Inherited,
        ManyToMany
    }
}
