using System;
using System.Collections.Generic;
using System.Linq;
using DynORM.BLLMapper;
using DynORM.DAL;
using DynORM.DAL.Interfaces;
using DynORM.Enums;
using DynORM.Interfaces;

namespace DynORM.Mappers
{
    /// <summary>
    /// Entry point that maps a whole in-memory database description to a SQL Server, PostgreSQL,
    /// MySQL or Oracle database and back.
    /// </summary>
    public static class DatabaseMapper
    {
        /// <summary>
        /// Any kind other than MSSQL, PostgreSQL, MySQL or Oracle throws, so every public operation
        /// fails before touching a server for an unsupported type.
        /// </summary>
        public static IDAL ChooseDAL(DBMSTypes rdbmsKind)
        {
            IDAL dal = null;

            if (rdbmsKind == DBMSTypes.MSSQL)
                dal = new DAL_MSSQL();

            else if (rdbmsKind == DBMSTypes.PostgreSQL)
                dal = new DAL_PostgreSQL();
            else if (rdbmsKind == DBMSTypes.MySQL)
                dal = new DAL_MySQL();
            else if (rdbmsKind == DBMSTypes.Oracle)
                dal = new DAL_Oracle();

            else
                throw new Exception("RDBMS type is not supported.");

            return dal;
        }

        private static string ChangeDBInConnectionString(string connectionString, DBMSTypes rdbmsKind, string databaseName, params string[] auxData)
        {
            var dal = ChooseDAL(rdbmsKind);
            return dal.ChangeDBInConnectionString(connectionString, databaseName, auxData);
        }

        public static void CreateDatabase(string connectionString, DBMSTypes rdbmsType, IORMDatabase db)
        {
            CreateDatabase(connectionString, rdbmsType, db, true, true);
        }

        public static void CreateDatabase(string connectionString, DBMSTypes rdbmsType, IORMDatabase db, bool createDB, bool fillTables)
        {
            if (createDB) CreateDB(connectionString, rdbmsType, db.DBName, db.AuxDatas.ToArray());
            db = ParentsFirst(db);

            // Tables and rows are written through a connection string pointed at the target
            // database; the original string is only used to create that database.
            string cnstr = ChangeDBInConnectionString(connectionString, rdbmsType, db.DBName, db.AuxDatas.ToArray());

            CreateTables(cnstr, rdbmsType, db.Tables);


            if (fillTables)
            {
                FillTables(cnstr, rdbmsType, db.Rows);
            }
        }

        /// <summary>
        /// The same database with its tables ordered so that each comes after the tables its
        /// foreign keys reference (a reference to itself aside), and its rows in that table order,
        /// so that every key and row written finds what it refers to.
        /// </summary>
        public static IORMDatabase ParentsFirst(IORMDatabase db)
        {
            List<IRowDescriptor> tables = db.Tables.ToList();
            Func<object, IEnumerable<object>> parents = t => tables.Where(p => p != t && ((IRowDescriptor)t).ForeignKeyDescriptors
                .Any(fk => string.Equals(fk.RelatedTableName, p.TableName, StringComparison.OrdinalIgnoreCase)));
            tables = TopologicalSorter.TopologicalSort(tables, parents).OrderBy(kv => kv.Key).Select(kv => (IRowDescriptor)kv.Value).ToList();

            var ordered = new ReferenceObjects.Database(db.DBName);
            ordered.AuxDatas.AddRange(db.AuxDatas);
            tables.ForEach(ordered.AddTable);
            foreach (IRow row in db.Rows.OrderBy(r => tables.FindIndex(t => string.Equals(t.TableName, r.TableName, StringComparison.OrdinalIgnoreCase))))
                ordered.AddRow(row);
            return ordered;
        }

        /// <summary>
        /// auxData: what the engine needs beyond the name, as CreateDatabase takes it from the
        /// database's AuxDatas (Oracle: the database user's password).
        /// </summary>
        public static IORMDatabase RetrieveDatabase(string connectionString, DBMSTypes rdbmsType, string dbName, params string[] auxData)
        {
            IDAL dal = ChooseDAL(rdbmsType);

            string cnstr = ChangeDBInConnectionString(connectionString, rdbmsType, dbName, auxData);

            // Returns null when the named database cannot be reached, rather than an empty
            // description.
            if (!dal.TryConnect(cnstr))
                return null;

            var db = new ReferenceObjects.Database(dbName);

            // Structures are added before any row so each row finds its table already registered.
            foreach (var table in dal.GetAllTablesStructure(cnstr))
                db.AddTable(table);

            foreach (string tableName in dal.GetAllTablesName(cnstr))
                foreach (var row in dal.SelectRows(cnstr, tableName))
                    db.AddRow(row);

            return db;
        }

        /// <summary>
        /// auxData as for CreateDatabase (Oracle: the database user's password, then SYS's).
        /// </summary>
        public static void DropDatabase(string connectionString, DBMSTypes rdbmsType, string dbName, params string[] auxData)
        {
            IDAL dal = ChooseDAL(rdbmsType);
            dal.DropDB(connectionString, dbName, auxData);
        }

        /// <summary>
        /// auxData is the database's AuxDatas, which hold what an engine needs beyond the name
        /// (Oracle: the new user's password, then SYS's).
        /// </summary>
        private static void CreateDB(string connectionString, DBMSTypes rdbmsType, string dbName, params string[] auxData)
        {
            IDAL dal = ChooseDAL(rdbmsType);
            dal.CreateDB(connectionString, dbName, auxData);
        }

        private static void CreateTables(string connectionString, DBMSTypes rdbmsType, IEnumerable<IRowDescriptor> tables)
        {
            foreach (IRowDescriptor td in tables)
                RowDescriptorMapper.Store(connectionString, rdbmsType, td);
        }

        /// <summary>
        /// Inserts only rows whose primary key reads back as absent, so rows already present are
        /// kept unchanged and filling can be run again over the same database.
        /// </summary>
        private static void FillTables(string connectionString, DBMSTypes rdbmsType, IEnumerable<IRow> rows)
        {
            // now fill in the tables
            foreach (IRow row in rows)
                if (RowMapper.RowRead(connectionString, rdbmsType, row.PrimaryKey) == null)
                    RowMapper.RowWrite(connectionString, rdbmsType, row);
        }
    }
}
