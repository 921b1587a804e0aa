namespace DynORM.Enums
{
    /// <summary>
    /// Database engines a DAL and a type mapping exist for.
    /// </summary>
    public enum DBMSTypes
    {
        MSSQL,
        PostgreSQL,
        MySQL,
        Oracle
    }
}
