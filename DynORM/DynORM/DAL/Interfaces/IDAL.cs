using System.Collections.Generic;
using DynORM.Interfaces;

namespace DynORM.DAL.Interfaces
{
    /// <summary>
    /// What the mappers need from one database engine. Connection strings name a database, except
    /// for CreateDB and DropDB, which take one to the server.
    /// </summary>
    public interface IDAL
    {
        /// <summary>
        /// auxData carries what an engine needs beyond a name (Oracle: the database user's
        /// password, then SYS's; ChangeDBInConnectionString takes the first alone).
        /// </summary>
        string ChangeDBInConnectionString(string connectionString, string databaseName, params string[] auxData);
        bool TryConnect(string connectionString);
        void CreateDB(string connectionString, string dbName, params string[] auxData);
        void DropDB(string connectionString, string dbName, params string[] auxData);

        bool CheckTable(string connectionString, string tableName);
        void CreateTable(string connectionString, IRowDescriptor structure);
        IRowDescriptor SelectTableStructure(string connectionString, string tableName);
        void DropTable(string connectionString, string tableName);
        void AddColumn(string connectionString, string tableName, IFieldDescriptor fieldDesc);
        void DropColumn(string connectionString, string tableName, IFieldDescriptor fieldDesc);
        void AddForeignKeyConstraint(string connectionString, IForeignKeyDescriptor rd);
        void DropForeignKeyConstraint(string connectionString, IRelationDescriptor rd);
        void AddPrimaryKeyConstraint(string connectionString, IPrimaryKeyDescriptor pkd, bool createTable);
        void DropPrimaryKeyConstraint(string connectionString, IPrimaryKeyDescriptor pkd);

        bool DeleteRow(string connectionString, IPrimaryKey pk);
        bool DeleteRow(string connectionString, IRow row);
        void AddRow(string connectionString, IRow row);
        void UpdateRow(string connectionString, IRow row);
        IRow SelectRow(string connectionString, IPrimaryKey pk);
        IEnumerable<IRow> SelectRows(string connectionString, string tableName);
        IEnumerable<IRow> SelectRows(string connectionString, string tableName, IEnumerable<IORMComparison> predicate);

        IEnumerable<IRowDescriptor> GetAllTablesStructure(string connectionString);
        IEnumerable<string> GetAllTablesName(string connectionString);
    }
}
