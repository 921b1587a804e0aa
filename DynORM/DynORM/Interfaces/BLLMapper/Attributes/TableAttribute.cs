using System;

namespace DynORM.Interfaces.BLLMapper.Attributes
{
    /// <summary>
    /// The table a business class maps onto; without it the table is named after the class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; set; }
    }
}
