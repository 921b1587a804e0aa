/*
 * A database's name, auxiliary data, table structures and rows; tables are removed by name, and
 * rows either by row or by primary key.
 */
using System.Collections.Generic;

namespace DynORM.Interfaces
{
    public interface IORMDatabase
    {
        string DBName { get; }
        List<string> AuxDatas { get; }

        IEnumerable<IRowDescriptor> Tables { get; }
        void AddTable(IRowDescriptor table);
        void RemoveTable(string tableName);

        IEnumerable<IRow> Rows { get; }
        void AddRow(IRow row);
        void RemoveRow(IRow row);
        void RemoveRow(IPrimaryKey pk);
    }
}
