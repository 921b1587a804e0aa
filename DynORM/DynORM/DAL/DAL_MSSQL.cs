/*
 * Carries out the IDAL operations on SQL Server by composing T-SQL and running it over a
 * connection opened and disposed within the same method. Schema reads query INFORMATION_SCHEMA,
 * limited to the dbo schema and the Initial Catalog of the connection string, and map the rows to
 * field, primary-key and foreign-key descriptors; schema writes go the other way through
 * ColumnType. Row operations write each value as a SQL literal, with identifiers bracketed by
 * Enquote. SelectRow and SelectRows read the table structure first and use it both to list columns
 * and to rebuild rows. CreateTable builds the primary key first, because that step creates the
 * table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynORM.Interfaces;
using DynORM.ReferenceObjects;
using DynORM.DAL.Interfaces;
using DynORM.ValueObjects;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.Data;
using DynORM.TypeMappingSubsystem;

namespace DynORM.DAL
{
    /// <summary>
    /// Holds no fields. Every method that reaches the server opens its own connection, so an
    /// instance keeps nothing between calls and no transaction spans two calls.
    /// </summary>
    public class DAL_MSSQL : IDAL
    {
        /// <summary>
        /// Length used for an nvarchar column when a descriptor does not carry exactly one
        /// attribute, and reported by CollectFields when the catalog gives no maximum length.
        /// </summary>
        public const int DEFAULT_CHARACTER_MAXIMUM_LENGTH = 128;
        /// <summary>
        /// Precision used with the scale below for a numeric column when a descriptor does not
        /// carry exactly two attributes, giving numeric(15, 3); CollectFields also falls back to it
        /// when the catalog leaves NUMERIC_PRECISION NULL.
        /// </summary>
        public const int DEFAULT_NUMERIC_PRECISION = 15;
        /// <summary>
        /// Scale half of the numeric default; it has to stay no larger than the precision above,
        /// since SQL Server rejects a scale greater than the precision.
        /// </summary>
        public const int DEFAULT_NUMERIC_SCALE = 3;

        #region IDAL Members

        /// <summary>
        /// Only InitialCatalog is replaced; server, credentials and every other key parsed by
        /// SqlConnectionStringBuilder carry over unchanged, which lets CreateDB and DropDB reach
        /// both the target database and master with the same login.
        /// </summary>
        public string ChangeDBInConnectionString(string connectionString, string databaseName, params string[] auxData)
        {
            var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = databaseName };
            return connectionStringBuilder.ConnectionString;
        }

        /// <summary>
        /// Reports whether a connection can be opened. Any exception from Open, whether from a
        /// missing database, a refused login or an unreachable server, is caught and returned as
        /// false, so callers cannot tell those causes apart.
        /// </summary>
        public bool TryConnect(string connectionString)
        {
            var connected = false;
            var conn = new SqlConnection(connectionString);
            try
            {
                conn.Open();
                connected = true;
            }
            catch
            {
                connected = false;
            }
            finally
            {
                // Disposal in finally runs on both paths, so the repeated probes made by
                // CreateDB's wait loop do not leave connections open.
                if (conn != null) conn.Dispose();
            }

            return connected;
        }

        /// <summary>
        /// Creates the database only when a connection to it cannot be opened, issuing CREATE
        /// DATABASE from master because the target cannot be the connection's catalog before it
        /// exists. Afterwards it polls TryConnect every 10 ms with no limit on attempts, so it
        /// returns only once the database accepts connections.
        /// </summary>
        public void CreateDB(string connectionString, string dbName, params string[] auxData)
        {
            // Both strings come from the same input and differ only in Initial Catalog.
            var connectionToDB = ChangeDBInConnectionString(connectionString, dbName);
            var connectionToMasterDB = ChangeDBInConnectionString(connectionString, "master");

            // Any failure to connect is taken as a missing database, so the CREATE also runs when
            // the failure had another cause.
            if (!TryConnect(connectionToDB))
            {
                using (var conn = new SqlConnection(connectionToMasterDB))
                {
                conn.Open();

                // The name is bracketed by Enquote, so Sales 2 becomes [Sales 2] and any ] inside
                // a name is doubled.
                var createCommand = new SqlCommand(String.Format("CREATE DATABASE {0}", Enquote(dbName)), conn);
                createCommand.ExecuteScalar();
                }
            }
            while (!TryConnect(connectionToDB)) System.Threading.Thread.Sleep(10);
        }

        /// <summary>
        /// Connects to master rather than to the database being dropped. Sessions that other
        /// processes hold open there are not closed by this method, so the DROP can still fail with
        /// a SqlException that reaches the caller.
        /// </summary>
        public void DropDB(string connectionString, string dbName, params string[] auxData)
        {
            var connectionToMasterDB = ChangeDBInConnectionString(connectionString, "master");

            using (var conn = new SqlConnection(connectionToMasterDB))
            {
            conn.Open();

            // ClearAllPools below empties every connection pool of this process, not only those
            // for this database, so idle connections to other databases are closed as well and
            // later opens build new ones.
            var createCommand = new SqlCommand(String.Format("DROP DATABASE {0}", Enquote(dbName)), conn);
                // SQL Server refuses to drop a database in use, so this process's pooled
                // connections to it are closed first.
                SqlConnection.ClearAllPools();
                createCommand.ExecuteScalar();
            }
        }

        /// <summary>
        /// Tests whether dbo holds an object of that name in information_schema.tables, a view that
        /// lists only the database the connection opened; a view of that name in dbo counts as well
        /// as a table.
        /// </summary>
        public bool CheckTable(string connectionString, string tableName)
        {
            using (var conn = new SqlConnection(connectionString))
            {
            conn.Open();

            // The name sits in a string literal, not a bracketed identifier, so EscapeLiteral
            // doubles its quotes: Shop's becomes 'Shop''s'.
            var selectComman = new SqlCommand(String.Format(@"SELECT 1
                                                                    FROM   information_schema.tables 
                                                                    WHERE  table_schema = 'dbo'
                                                                    AND    table_name = '{0}'", EscapeLiteral(tableName)), conn);

                // ExecuteScalar gives null when the query yields no row, which is the only case
                // that returns false.
                if (selectComman.ExecuteScalar() == null)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Counts all rows of the table just to tell whether at least one exists; the table name is
        /// bracketed but not prefixed with [dbo].
        /// </summary>
        public bool TableContainsAnyRecord(string connectionString, string tableName)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();

                var selectComman = new SqlCommand(
                    String.Format(@"SELECT COUNT(1)
                                                                    FROM   {0}", Enquote(tableName)), conn);

                // COUNT returns an int in SQL Server, which is why the boxed scalar can be unboxed
                // with (int).
                if ((int)selectComman.ExecuteScalar() != 0)
                {
                    return true;
                }

                return false;
            }            
        }

        /// <summary>
        /// Matches a column by table, name and DATA_TYPE. DATA_TYPE holds the bare type name
        /// without length or precision, so columnType must be given as nvarchar, not nvarchar(50).
        /// The catalog filter uses the connection string's Initial Catalog, which therefore has to
        /// name the database the connection opens.
        /// </summary>
        public bool TableContainsColumn(string connectionString, string tableName, string columnName, string columnType)
        {
            var result = false;

            // The builder serves only to read InitialCatalog for the query.
            var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
            using (var conn = new SqlConnection(connectionString))
                {
                conn.Open();

                    var selectQuery = String.Format(@"SELECT C.COLUMN_NAME
                                                        FROM INFORMATION_SCHEMA.COLUMNS AS C
                                                        WHERE C.TABLE_NAME = '{0}' AND C.TABLE_SCHEMA='dbo' AND C.TABLE_CATALOG = '{3}'
                                                        AND C.COLUMN_NAME = '{1}' AND C.DATA_TYPE = '{2}'", EscapeLiteral(tableName), EscapeLiteral(columnName), EscapeLiteral(columnType), EscapeLiteral(connectionStringBuilder.InitialCatalog));
                    var selectCommand = new SqlCommand(selectQuery, conn);

                    if (selectCommand.ExecuteScalar() != null)
                        result = true;
            }
            return result;
        }

        /// <summary>
        /// Same lookup as the public overload above without the data type, so a column of that name
        /// and any type counts.
        /// </summary>
        private bool TableContainsColumn(string connectionString, string tableName, string columnName)
        {
            var result = false;

            var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();

                var selectQuery = String.Format(@"SELECT C.COLUMN_NAME
                                                        FROM INFORMATION_SCHEMA.COLUMNS AS C
                                                        WHERE C.TABLE_NAME = '{0}' AND C.TABLE_SCHEMA='dbo' AND C.TABLE_CATALOG = '{2}'
                                                        AND C.COLUMN_NAME = '{1}'", EscapeLiteral(tableName), EscapeLiteral(columnName), EscapeLiteral(connectionStringBuilder.InitialCatalog));
                var selectCommand = new SqlCommand(selectQuery, conn);

                if (selectCommand.ExecuteScalar() != null)
                    result = true;
            }

            return result;
        }

        /// <summary>
        /// Looks up a constraint of any kind by name on the table in TABLE_CONSTRAINTS for the
        /// current catalog and dbo schema; the public overload below calls it before reading any
        /// column.
        /// </summary>
        private bool TableContainsConstraint(string connectionString, string tableName, string constraintName)
        {
            var result = false;

            var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();

                var selectQuery = String.Format(@"SELECT TC.CONSTRAINT_NAME
                                                        FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS as TC
                                                        WHERE TC.TABLE_NAME = '{0}' AND TC.TABLE_SCHEMA='dbo' AND TC.TABLE_CATALOG = '{2}'
                                                        AND TC.CONSTRAINT_NAME = '{1}'", EscapeLiteral(tableName), EscapeLiteral(constraintName), EscapeLiteral(connectionStringBuilder.InitialCatalog));
                var selectCommand = new SqlCommand(selectQuery, conn);

                if (selectCommand.ExecuteScalar() != null)
                    result = true;
            }

            return result;
        }

        /// <summary>
        /// Checks that the named constraint exists on the table and that its columns match the
        /// given fields as a set. Each column is turned into a descriptor from its name and the CLR
        /// type the MSSQL mapping derives from DATA_TYPE and IS_NULLABLE, and FieldDescriptor's !=
        /// decides each pair. The order of fields does not matter, since both sides are sorted by
        /// FieldName before comparing.
        /// </summary>
        public bool TableContainsConstraint(string connectionString, string tableName, string constraintName, IEnumerable<IFieldDescriptor> fields)
        {
            var afields = new List<IFieldDescriptor>();
            var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);

            // A missing constraint returns false before the column query runs.
            if (!TableContainsConstraint(connectionString, tableName, constraintName))
                return false;

            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();

                var selectQuery =
                    String.Format(@"SELECT CCU.COLUMN_NAME, C.DATA_TYPE, C.IS_NULLABLE 
                                                    FROM INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE AS CCU
											INNER JOIN INFORMATION_SCHEMA.COLUMNS AS C
												ON CCU.TABLE_CATALOG = C.TABLE_CATALOG AND CCU.TABLE_SCHEMA = C.TABLE_SCHEMA AND CCU.TABLE_NAME = C.TABLE_NAME AND CCU.COLUMN_NAME = C.COLUMN_NAME
                                                    WHERE CCU.TABLE_NAME = '{0}' AND CCU.TABLE_SCHEMA='dbo' AND CCU.TABLE_CATALOG = '{2}'
                                                    AND CCU.CONSTRAINT_NAME = '{1}'", EscapeLiteral(tableName), EscapeLiteral(constraintName), EscapeLiteral(connectionStringBuilder.InitialCatalog));
                var selectCommand = new SqlCommand(selectQuery, conn);

                var selectReader = selectCommand.ExecuteReader();

                while (selectReader.Read())
                {
                    // DBNull becomes an empty name or type rather than null, so the mapping and
                    // the descriptor never receive a null string.
                    string fieldName = selectReader["COLUMN_NAME"] is DBNull ? string.Empty : (string)selectReader["COLUMN_NAME"];
                    string fieldType = selectReader["DATA_TYPE"] is DBNull ? string.Empty : (string)selectReader["DATA_TYPE"];
                    // IS_NULLABLE holds YES or NO; the comparison ignores case, and DBNull counts
                    // as nullable.
                    var fieldNullable = !(selectReader["IS_NULLABLE"] is DBNull) ? (string.Compare((string) selectReader["IS_NULLABLE"], "YES", StringComparison.OrdinalIgnoreCase)) == 0 : true;
                    
                    // The mapping receives both the type name and the nullable flag, so the CLR
                    // type it returns may depend on whether the column allows NULL, and the
                    // comparison below then takes nullability into account.
                    afields.Add(new FieldDescriptor(Types.GetInstance(Enums.DBMSTypes.MSSQL).DBTypeName2CLRType(fieldType, fieldNullable), fieldName));
                }
            }

            // fields is enumerated here by Count and again by OrderBy below, so it must give the
            // same items each time it is walked.
            var countArg1 = fields.Count();
            var countArg2 = afields.Count;

            // The count check has to come first: the pairwise loop stops as soon as either
            // enumerator ends, so without it a constraint on (A, B) would be reported as matching
            // fields (A) alone.
            if (countArg1 != countArg2)
                return false;

            // Sorting both sides by FieldName lines up equal names: fields (Id, Code) and columns
            // (Code, Id) both become Code, Id.
            var firstIEnum = fields.OrderBy(fd => fd.FieldName).GetEnumerator();
            var secondIEnum = afields.OrderBy(fd => fd.FieldName).GetEnumerator();

            while (firstIEnum.MoveNext() && secondIEnum.MoveNext())
            {
                // The casts require each given field to be a FieldDescriptor instance; any other
                // IFieldDescriptor implementation throws InvalidCastException here.
                var f1 = (FieldDescriptor)firstIEnum.Current;
                var f2 = (FieldDescriptor)secondIEnum.Current;
                if (f1 != f2) return false;
            }
            
            return true;
        }

        /// <summary>
        /// Creates a table holding just this one column, declared NOT NULL, when the table is
        /// missing, and does nothing otherwise. SQL Server does not create a table without columns,
        /// so AddPrimaryKeyConstraint creates it from the first key column and adds the remaining
        /// columns with ALTER TABLE.
        /// </summary>
        private void CreateTable(string connectionString, string tableName, IFieldDescriptor fieldDescriptor)
        {
            var fieldName = fieldDescriptor.FieldName;
            var fieldType = ColumnType(fieldDescriptor);

            if (!CheckTable(connectionString, tableName))
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // Only the table name is schema-qualified with [dbo]; the type from ColumnType
                    // already carries its size, e.g. [Code] nvarchar(128) NOT NULL when the
                    // mapping gives nvarchar and the descriptor has no length attribute.
                    var createTableQuery = String.Format(@"CREATE TABLE [dbo].{0}(
	                                                            {1} {2} NOT NULL
                                                            )", Enquote(tableName), Enquote(fieldName), fieldType);
                    var createTableCommand = new SqlCommand(createTableQuery, conn);

                    createTableCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Builds a table from a row descriptor in an order that matters: the primary key first,
        /// which creates the table from its first column when it is missing; then each plain field;
        /// then each foreign key, which needs its own columns and the referenced table to exist. A
        /// descriptor without a primary-key relation makes First throw InvalidOperationException
        /// before anything is created.
        /// </summary>
        public void CreateTable(string connectionString, IRowDescriptor structure)
        {
            var pkc = (IPrimaryKeyDescriptor)structure.RelationDescriptors.First(r => r.RelationType == RelationType.PrimaryKey);
            // When the table already exists, the key columns are added only if missing and the
            // constraint is added to the existing table.
            AddPrimaryKeyConstraint(connectionString, pkc, !CheckTable(connectionString, pkc.TableName));

            // Fields go through AddColumn, which adds a NOT NULL column only while the table is
            // empty, as it is right after creation.
            foreach (var fieldDescriptor in structure.FieldDescriptors)
                AddColumn(connectionString, pkc.TableName, fieldDescriptor);

            // Every relation other than the primary key is treated as a foreign key and cast to
            // IForeignKeyDescriptor, so any other relation kind throws InvalidCastException in the
            // loop below.
            var fkcs = structure.RelationDescriptors.Where(r => r.RelationType != RelationType.PrimaryKey);

            // AddForeignKeyConstraint skips the constraint when the referenced table does not
            // exist yet, so with related tables the referenced one has to be created first.
            foreach (var fkc in fkcs.ToList()) 
                AddForeignKeyConstraint(connectionString, (IForeignKeyDescriptor)fkc);
        }

        /// <summary>
        /// Returns null when the table is missing. Otherwise the descriptor holds the plain columns
        /// from CollectFields, which leaves out every constrained column, plus the foreign-key and
        /// primary-key relations whose descriptors carry those constrained columns.
        /// </summary>
        public IRowDescriptor SelectTableStructure(string connectionString, string tableName)
        {
            if (!CheckTable(connectionString, tableName))
                return null;

            var fds = CollectFields(connectionString, tableName);
            var fkrs = CollectFKRelations(connectionString, tableName);
            var pkrs = CollectPKRelations(connectionString, tableName);

            // Foreign keys come before the primary key in the list; Union also drops any relation
            // equal, by the relations' own Equals, to one already taken.
            return new RowDescriptor(tableName, fds, fkrs.Union(pkrs).ToList());
        }

        /// <summary>
        /// Rebuilds the table's primary key as descriptors. The query gives one row per key column,
        /// ordered by constraint name and then by the column's position in the table, so the loop
        /// opens a descriptor when the constraint name changes and extends it otherwise. For
        /// PK_Lines on OrderId and LineNo, with OrderId declared first, the first row opens a
        /// descriptor with OrderId at key 0 and the second appends LineNo through AuxRelation. A
        /// table without a primary key yields an empty list.
        /// </summary>
        private List<IRelationDescriptor> CollectPKRelations(string connectionString, string tableName)
        {
            // инцииализируем тут лист объектов RelationDescriptor и возвращаем его        
            List<IRelationDescriptor> list_rd = new List<IRelationDescriptor>();

            // Объект для работы со строкой подключения
            var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
            // создаем объект для подключения
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // запрос к INFORMATION_SCHEMA, указываем поля, которые нам нужны для получения информации об PRIMARY KEY
                // указываем таблицу, схему, каталог, а также тип constraint
                // сортируем ORDER BY tc.CONSTRAINT_NAME, c.ORDINAL_POSITION - это очень важно!!! иначе филды собираются неправильно!!!
                var selectQuery = String.Format(@"SELECT tc.CONSTRAINT_NAME, ccu.COLUMN_NAME, c.DATA_TYPE, c.IS_NULLABLE, c.ORDINAL_POSITION
                                                        FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS as tc
                                                        JOIN INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE as ccu
	                                                        ON tc.CONSTRAINT_NAME = ccu.CONSTRAINT_NAME
                                                        JOIN INFORMATION_SCHEMA.COLUMNS as c
	                                                        ON c.TABLE_NAME = ccu.TABLE_NAME
	                                                        AND c.TABLE_SCHEMA = ccu.TABLE_SCHEMA
															AND c.TABLE_CATALOG = ccu.TABLE_CATALOG
	                                                        AND c.COLUMN_NAME = ccu.COLUMN_NAME
                                                        WHERE tc.TABLE_NAME = '{0}' AND tc.TABLE_SCHEMA='dbo' AND tc.TABLE_CATALOG = '{1}'
                                                        AND tc.CONSTRAINT_TYPE = 'PRIMARY KEY'
                                                        ORDER BY tc.CONSTRAINT_NAME, c.ORDINAL_POSITION", EscapeLiteral(tableName), EscapeLiteral(connectionStringBuilder.InitialCatalog));
                var selectCommand = new SqlCommand(selectQuery, conn);

                var selectReader = selectCommand.ExecuteReader();

                string constraintName = string.Empty;
                // Holds the descriptor being filled; it goes into the list when the next
                // constraint starts.
                PrimaryKeyDescriptor pk = null;

                // заполняем возвращаемый список
                while (selectReader.Read())
                {
                    var fieldName = selectReader["COLUMN_NAME"] is DBNull ? string.Empty : (string)selectReader["COLUMN_NAME"];
                    var fieldType = selectReader["DATA_TYPE"] is DBNull ? string.Empty : (string)selectReader["DATA_TYPE"];
                    // An exact match with YES is enough, as the view writes YES or NO; DBNull
                    // counts as nullable.
                    var fieldNullable = (selectReader["IS_NULLABLE"] is DBNull) ? true : (((string)selectReader["IS_NULLABLE"]) == "YES") ? true : false;
                    Type fieldClrType = Types.GetInstance(Enums.DBMSTypes.MSSQL).DBTypeName2CLRType(fieldType, fieldNullable);
                    var fd = new FieldDescriptor(fieldClrType, fieldName);

                    if (constraintName != (String)selectReader["CONSTRAINT_NAME"]) // если первый раз - это условие будет всегда true 
                    {
                        constraintName = (String)selectReader["CONSTRAINT_NAME"];
                        if (pk != null) list_rd.Add(pk);
                        IDictionary<int, IFieldDescriptor> dict_fdkv = new Dictionary<int, IFieldDescriptor>();
                        dict_fdkv.Add(0, fd);
                        // A new descriptor takes its first column at key 0; the keys of later
                        // columns are assigned by AuxRelation.
                        pk = new PrimaryKeyDescriptor(tableName, dict_fdkv, constraintName);
                    }
                    else
                    {
                        // The returned descriptor replaces pk, so what ends up in the list is the
                        // result of AddFieldDescInRelationDesc, not the earlier object.
                        pk = AuxRelation.AddFieldDescInRelationDesc(pk, fd);
                    }
                }
                // последний pk в выборке добавим в список вручную
                if (pk != null) list_rd.Add(pk);
            }
            
            return list_rd;        
        }

        /// <summary>
        /// Rebuilds the foreign keys declared on the table. KCU1 gives each foreign-key column,
        /// REFERENTIAL_CONSTRAINTS leads to the unique or primary key it references, and KCU2 gives
        /// that key's column at the same ordinal position, so each row pairs a local column with a
        /// referenced one. Rows of one constraint arrive together in ordinal order and are grouped
        /// as in CollectPKRelations. FK_Lines_Orders on OrderId referencing Orders(Id) yields one
        /// descriptor with OrderId at key 0 on the local side and Id at key 0 on the related side.
        /// </summary>
        private List<IRelationDescriptor> CollectFKRelations(string connectionString, string tableName)
        {
            // инцииализируем тут лист объектов RelationDescriptor и возвращаем его        
            List<IRelationDescriptor> list_rd = new List<IRelationDescriptor>();

            // Объект для работы со строкой подключения
            var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
            // создаем объект для подключения
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // запрос к INFORMATION_SCHEMA, указываем поля, которые нам нужны для получения информации об FOREIGN KEY
                // указываем таблицу, схему, каталог, а также тип constraint
                // сопоставляем по порядку поступления столбцов в PK (объект с именем KCU2 - это данные по PK) и FK объекту (объект с именем KCU1 - это данные по FK) 
                // В WHERE указываем какая таблица рассматривается
                // сортируем по данным полученным из объекта KCU1 с именем FK_CONSTRAINT_NAME и в порядке объявления столбцов в PK (FK_ORDINAL_POSITION)
                var selectQuery = String.Format(@"SELECT  
                                                         KCU1.CONSTRAINT_NAME AS FK_CONSTRAINT_NAME 
                                                        ,KCU1.TABLE_NAME AS FK_TABLE_NAME 
                                                        ,KCU1.COLUMN_NAME AS FK_COLUMN_NAME 
	                                                    ,C1.DATA_TYPE AS FK_COLUMN_DATA_TYPE
	                                                    ,C1.IS_NULLABLE AS FK_COLUMN_IS_NULLABLE
                                                        ,KCU1.ORDINAL_POSITION AS FK_ORDINAL_POSITION 
                                                        ,KCU2.CONSTRAINT_NAME AS REFERENCED_CONSTRAINT_NAME 
                                                        ,KCU2.TABLE_NAME AS REFERENCED_TABLE_NAME 
                                                        ,KCU2.COLUMN_NAME AS REFERENCED_COLUMN_NAME 
	                                                    ,C2.DATA_TYPE AS REFERENCED_COLUMN_DATA_TYPE
	                                                    ,C2.IS_NULLABLE AS REFERENCED_COLUMN_IS_NULLABLE
                                                        ,KCU2.ORDINAL_POSITION AS REFERENCED_ORDINAL_POSITION 
                                                    FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS KCU1
                                                    INNER JOIN INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS AS RC 
                                                        ON KCU1.CONSTRAINT_CATALOG = RC.CONSTRAINT_CATALOG  
                                                        AND KCU1.CONSTRAINT_SCHEMA = RC.CONSTRAINT_SCHEMA 
                                                        AND KCU1.CONSTRAINT_NAME = RC.CONSTRAINT_NAME 
                                                    INNER JOIN INFORMATION_SCHEMA.COLUMNS as C1
	                                                    ON C1.TABLE_NAME = KCU1.TABLE_NAME
	                                                    AND C1.TABLE_SCHEMA = KCU1.TABLE_SCHEMA
	                                                    AND C1.COLUMN_NAME = KCU1.COLUMN_NAME
                                                    INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS KCU2 
                                                        ON KCU2.CONSTRAINT_CATALOG = RC.UNIQUE_CONSTRAINT_CATALOG  
                                                        AND KCU2.CONSTRAINT_SCHEMA = RC.UNIQUE_CONSTRAINT_SCHEMA 
                                                        AND KCU2.CONSTRAINT_NAME = RC.UNIQUE_CONSTRAINT_NAME 
                                                        AND KCU2.ORDINAL_POSITION = KCU1.ORDINAL_POSITION 
                                                    INNER JOIN INFORMATION_SCHEMA.COLUMNS as C2
	                                                    ON C2.TABLE_NAME = KCU2.TABLE_NAME
	                                                    AND C2.TABLE_SCHEMA = KCU2.TABLE_SCHEMA
	                                                    AND C2.COLUMN_NAME = KCU2.COLUMN_NAME
                                                    WHERE KCU1.TABLE_NAME = '{0}' AND KCU1.TABLE_SCHEMA='dbo' AND KCU1.TABLE_CATALOG = '{1}'
                                                    ORDER BY FK_CONSTRAINT_NAME, FK_ORDINAL_POSITION", EscapeLiteral(tableName), EscapeLiteral(connectionStringBuilder.InitialCatalog));
                var selectCommand = new SqlCommand(selectQuery, conn);

                var selectReader = selectCommand.ExecuteReader();

                string constraintName = string.Empty;
                ForeignKeyDescriptor fk = null;

                // заполняем возвращаемый список
                while (selectReader.Read())
                {
                    var fieldName = selectReader["FK_COLUMN_NAME"] is DBNull ? string.Empty : (string)selectReader["FK_COLUMN_NAME"];
                    var fieldType = selectReader["FK_COLUMN_DATA_TYPE"] is DBNull ? string.Empty : (string)selectReader["FK_COLUMN_DATA_TYPE"];
                    // Both sides' nullability goes to the type mapping, so a nullable foreign-key
                    // column can map to a different CLR type from the non-null key column it
                    // references.
                    var fieldNullable = selectReader["FK_COLUMN_IS_NULLABLE"] is DBNull ? true : (((string)selectReader["FK_COLUMN_IS_NULLABLE"]) == "YES") ? true : false;
                    Type fieldClrType = Types.GetInstance(Enums.DBMSTypes.MSSQL).DBTypeName2CLRType(fieldType, fieldNullable);
                    var fd = new FieldDescriptor(fieldClrType, fieldName);

                    var relatedFieldName = selectReader["REFERENCED_COLUMN_NAME"] is DBNull ? string.Empty : (string)selectReader["REFERENCED_COLUMN_NAME"];
                    var relatedFieldType = selectReader["REFERENCED_COLUMN_DATA_TYPE"] is DBNull ? string.Empty : (string)selectReader["REFERENCED_COLUMN_DATA_TYPE"];
                    var relatedFieldNullable = selectReader["REFERENCED_COLUMN_IS_NULLABLE"] is DBNull ? true : (((string)selectReader["REFERENCED_COLUMN_IS_NULLABLE"]) == "YES") ? true : false;
                    Type relatedFieldClrType = Types.GetInstance(Enums.DBMSTypes.MSSQL).DBTypeName2CLRType(relatedFieldType, relatedFieldNullable);
                    var relatedFd = new FieldDescriptor(relatedFieldClrType, relatedFieldName);
    
                    // The referenced table name is read on every row but used only when a row
                    // opens a new constraint, since all rows of one constraint reference the same
                    // table.
                    var relatedTableName = selectReader["REFERENCED_TABLE_NAME"] is DBNull ? string.Empty : (string)selectReader["REFERENCED_TABLE_NAME"];

                    if (constraintName != (String)selectReader["FK_CONSTRAINT_NAME"]) // если первый раз - это условие будет всегда true 
                    {
                        constraintName = (String)selectReader["FK_CONSTRAINT_NAME"];
                        if (fk != null) list_rd.Add(fk);
                        var dict_fdkv = new Dictionary<int, IFieldDescriptor>();
                        dict_fdkv.Add(0, fd);
                        var dict_fdkvr = new Dictionary<int, IFieldDescriptor>();
                        dict_fdkvr.Add(0, relatedFd);
                        fk = new ForeignKeyDescriptor(tableName, dict_fdkv, relatedTableName, dict_fdkvr, constraintName);
                    }
                    else
                    {
                        // Later rows append the local and referenced fields as one more pair,
                        // keeping both sides at equal counts so SelectRow can index them by the
                        // same position.
                        fk = AuxRelation.AddFieldDescInRelationDesc(fk, fd, relatedFd);                    
                    }
                }
                // последний fk в выборке добавим в список вручную
                if (fk != null) list_rd.Add(fk);                
            }

            return list_rd;        
        }

        /// <summary>
        /// Reads the table's plain columns: NOT EXISTS drops every column listed in
        /// CONSTRAINT_COLUMN_USAGE, since key columns are carried by the relation descriptors. An
        /// nvarchar column gets its length as its one attribute and a numeric column gets precision
        /// and scale, which ColumnType reads back when recreating the column; every other type,
        /// decimal and varchar included, gets no attributes.
        /// </summary>
        private List<IFieldDescriptor> CollectFields(string connectionString, string tableName)
        {
            // инцииализируем тут лист объектов FieldDescriptor и возвращаем его        
            var list_fd = new List<IFieldDescriptor>();

            // Объект для работы со строкой подключения
            var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
            // создаем объект для подключения
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                
                // запрос для получения информации о полях 
                string selectQuery = String.Format(@"SELECT C.COLUMN_NAME, C.DATA_TYPE, C.IS_NULLABLE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE
                                                        FROM INFORMATION_SCHEMA.COLUMNS AS C
                                                        WHERE C.TABLE_NAME = '{0}' AND C.TABLE_SCHEMA='dbo' AND C.TABLE_CATALOG = '{1}'
                                                        AND NOT EXISTS (SELECT 1
								                                                        FROM INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE AS CU
								                                                        WHERE CU.COLUMN_NAME = C.COLUMN_NAME
								                                                        AND CU.TABLE_CATALOG = C.TABLE_CATALOG
								                                                        AND CU.TABLE_SCHEMA = C.TABLE_SCHEMA
								                                                        AND CU.TABLE_NAME = C.TABLE_NAME)", EscapeLiteral(tableName), EscapeLiteral(connectionStringBuilder.InitialCatalog));
                var selectCommand = new SqlCommand(selectQuery, conn);

                var selectReader = selectCommand.ExecuteReader();

                // заполняем возвращаемый список
                while (selectReader.Read())
                {
                    
                    var fieldType = selectReader["DATA_TYPE"] is DBNull ? string.Empty : (string)selectReader["DATA_TYPE"];
                    var fieldName = selectReader["COLUMN_NAME"] is DBNull ? string.Empty : (string)selectReader["COLUMN_NAME"];
                    var fieldNullable = selectReader["IS_NULLABLE"] is DBNull ? true : (((string)selectReader["IS_NULLABLE"]) == "YES") ? true : false;

                    //создание FieldDescriptor с аттрибутами типа: string - MaxLenght, decimal - Precision, Scale
                    if (fieldType == "nvarchar")
                    {
                        // CHARACTER_MAXIMUM_LENGTH is an int; for nvarchar(max) SQL Server reports
                        // -1, which is passed on unchanged.
                        object[] atr = { selectReader["CHARACTER_MAXIMUM_LENGTH"] is DBNull ? DEFAULT_CHARACTER_MAXIMUM_LENGTH : (int)selectReader["CHARACTER_MAXIMUM_LENGTH"] };
                        list_fd.Add(new FieldDescriptor(Types.GetInstance(Enums.DBMSTypes.MSSQL).DBTypeName2CLRType(fieldType, fieldNullable), fieldName, atr));

                    }
                    else if (fieldType == "numeric")
                    {
                        // NUMERIC_PRECISION is a tinyint and arrives as a byte, while
                        // NUMERIC_SCALE arrives as an int, hence the different casts; unboxing to
                        // any other type would throw InvalidCastException.
                        var atr = new object[] { selectReader["NUMERIC_PRECISION"] is DBNull ? DEFAULT_NUMERIC_PRECISION : (byte)selectReader["NUMERIC_PRECISION"],
                                                 selectReader["NUMERIC_SCALE"] is DBNull ? DEFAULT_NUMERIC_SCALE : (int)selectReader["NUMERIC_SCALE"] };
                        list_fd.Add(new FieldDescriptor(Types.GetInstance(Enums.DBMSTypes.MSSQL).DBTypeName2CLRType(fieldType, fieldNullable), fieldName, atr));
                    }

                    // создание FieldDescriptor без аттрибутов
                    else list_fd.Add(new FieldDescriptor(Types.GetInstance(Enums.DBMSTypes.MSSQL).DBTypeName2CLRType(fieldType, fieldNullable), fieldName));
                }
            }

            return list_fd;
        }

        /// <summary>
        /// The column type of a descriptor, with an nvarchar's length and a numeric's precision
        /// and scale.
        /// </summary>
        private string ColumnType(IFieldDescriptor fieldDesc)
        {
            // Nullable<T> is unwrapped first, so int? and int map to the same database type;
            // nullability is applied separately by AddColumn as NULL or NOT NULL.
            var clrTypeName = Nullable.GetUnderlyingType(fieldDesc.FieldType) == null ? fieldDesc.FieldType.Name : Nullable.GetUnderlyingType(fieldDesc.FieldType).Name;
            var fieldType = Types.GetInstance(Enums.DBMSTypes.MSSQL).CLRTypeName2DBTypeName(clrTypeName);

            //проверки атрибутов для полей string и decimal
            if (fieldType == "nvarchar")
            {
                // A length is taken only when exactly one attribute is present: attributes (50)
                // give nvarchar(50), while none, or two, give nvarchar(128).
                if (fieldDesc.Attributes.Count() == 1)
                    fieldType += string.Format("({0})", fieldDesc.Attributes[0]);
                else
                    fieldType += string.Format("({0})", DEFAULT_CHARACTER_MAXIMUM_LENGTH);
            }
            if (fieldType == "numeric")
            {
                // Precision and scale are taken only as a pair: attributes (10, 2) give
                // numeric(10, 2), and any other count gives numeric(15, 3).
                if (fieldDesc.Attributes.Count() == 2)
                    fieldType += string.Format("({0}, {1})", fieldDesc.Attributes[0], fieldDesc.Attributes[1]);
                else
                    fieldType += string.Format("({0}, {1})", DEFAULT_NUMERIC_PRECISION, DEFAULT_NUMERIC_SCALE);
            }
            return fieldType;
        }

        /// <summary>
        /// Adds one column when the table exists and does nothing when it is missing. The column is
        /// NULL or NOT NULL by its CLR type's nullability. SQL Server cannot add a NOT NULL column
        /// without a default to a table holding rows, so in that case the method returns without
        /// change or error. Existence of the column is not checked here; AddPrimaryKeyConstraint
        /// and AddForeignKeyConstraint ask IsContainColumn before calling.
        /// </summary>
        public void AddColumn(string connectionString, string tableName, IFieldDescriptor fieldDesc)
        {
            if (CheckTable(connectionString, tableName))
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    var fieldType = ColumnType(fieldDesc);

                    //добавление типа соответствующего null в зависимости от того, какой тип передан;

                    string nullable_str = Types.IsCLRTypeNullable(fieldDesc.FieldType) ? "NULL" : "NOT NULL";

                    // TableContainsAnyRecord opens a second connection while this one is open; the
                    // early return leaves the using block, which disposes this one.
                    if (TableContainsAnyRecord(connectionString, tableName) && !Types.IsCLRTypeNullable(fieldDesc.FieldType))
                        return;

                    var alterTableQuery = String.Format(@"ALTER TABLE [dbo].{0} ADD
	                                                        {1} {2} {3}", Enquote(tableName), Enquote(fieldDesc.FieldName), fieldType, nullable_str);
                    var alterTableCommand = new SqlCommand(alterTableQuery, conn);

                    alterTableCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Drops the column by name when the table exists and does nothing otherwise; SQL Server
        /// refuses to drop a column still used by a constraint or index, and that error propagates.
        /// </summary>
        public void DropColumn(string connectionString, string tableName, IFieldDescriptor fieldDesc)
        {
            if (CheckTable(connectionString, tableName))
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    var alterTableQuery = String.Format(@"ALTER TABLE [dbo].{0} DROP COLUMN {1}", Enquote(tableName), Enquote(fieldDesc.FieldName));
                    var alterTableCommand = new SqlCommand(alterTableQuery, conn);

                    alterTableCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// True when the table has a column of that name, of any type, in the current catalog's dbo
        /// schema; only the descriptor's FieldName is used.
        /// </summary>
        private bool IsContainColumn(string connectionString, string tableName, IFieldDescriptor fieldDesc)
        {
            var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);

            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();

            var selectColumnQuery = String.Format(@"SELECT 1
                                                        FROM INFORMATION_SCHEMA.COLUMNS AS C
                                                        WHERE C.TABLE_NAME = '{0}' AND C.TABLE_SCHEMA='dbo' AND C.TABLE_CATALOG = '{1}'
														AND C.COLUMN_NAME = '{2}'", EscapeLiteral(tableName), EscapeLiteral(connectionStringBuilder.InitialCatalog), EscapeLiteral(fieldDesc.FieldName));
            var selectColumnComman = new SqlCommand(selectColumnQuery, conn);

            var queryResult = selectColumnComman.ExecuteScalar();
            if (queryResult == null)
                {
                return false;
            }

                return true;
            }
        }

        /// <summary>
        /// Drops the table when it exists and does nothing otherwise. SQL Server refuses to drop a
        /// table still referenced by another table's foreign key, and that SqlException propagates
        /// after the finally block disposes the command and connection.
        /// </summary>
        public void DropTable(string connectionString, string tableName)
        {
            if (!CheckTable(connectionString, tableName))
                return;

            var conn = new SqlConnection(connectionString);
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            try
            {
                conn.Open();

                cmd = new SqlCommand(String.Format("DROP TABLE {0}", Enquote(tableName)), conn);
                cmd.ExecuteNonQuery();
            }
            finally
            {
                if (reader != null) reader.Dispose();
                if (cmd != null) cmd.Dispose();
                if (conn != null) conn.Dispose();
            }
        }

        /// <summary>
        /// Adds a foreign key after making sure each dependent column exists. Both column lists are
        /// written in ascending key order, so key i of one side pairs with key i of the other: keys
        /// 0 and 1 give FOREIGN KEY([OrderId], [LineNo]) REFERENCES [dbo].[Lines] ([Id], [No]).
        /// When either table is missing the constraint is skipped without error, though dependent
        /// columns may already have been added.
        /// </summary>
        public void AddForeignKeyConstraint(string connectionString, IForeignKeyDescriptor rd)
        {
            //cоздание строки с реляционными полями
            if (rd.RelationType == RelationType.PrimaryKey)
                throw new Exception("Primary key constraint can be added by means of this method. Use AddPrimaryKeyConstraint instead.");

            var dependentTableName = rd.TableName;
            var principalTableName = rd.RelatedTableName;

            var depT_FieldsString = string.Empty;
            // проходим по всем полям rd и добавляем в таблицу те, которые еще не существуют
            // и формируем depT_FieldsString
            foreach (var dtfd in rd.FieldDescriptors.OrderBy(kv => kv.Key))
            {
                // The first name is written alone and each later one after a comma and space.
                depT_FieldsString = depT_FieldsString == string.Empty ? Enquote(dtfd.Value.FieldName) : depT_FieldsString + ", " + Enquote(dtfd.Value.FieldName);
                // Missing dependent columns are created from the descriptor through AddColumn,
                // under its type and nullability rules.
                if (!IsContainColumn(connectionString, rd.TableName, dtfd.Value))
                    AddColumn(connectionString, dependentTableName, dtfd.Value);

            }

            // Referenced columns are never created here; they must already exist in the principal
            // table, as its primary key or a unique key, or SQL Server rejects the constraint.
            var prT_FieldsString = string.Empty;
            foreach (var prtfd in rd.RelatedFieldDescriptors.OrderBy(kv => kv.Key))
                prT_FieldsString = prT_FieldsString == string.Empty ? Enquote(prtfd.Value.FieldName) : prT_FieldsString + ", " + Enquote(prtfd.Value.FieldName);

            //если таблица dependentTable и principalTable существуют, то добавляем FK
            if (CheckTable(connectionString, dependentTableName) && CheckTable(connectionString, principalTableName))
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // WITH CHECK makes SQL Server validate the existing rows and mark the
                    // constraint as trusted; if any existing row has no match in the principal
                    // table, the ALTER fails.
                    var alterTableQuery = String.Format(@"ALTER TABLE [dbo].{0}  WITH CHECK ADD CONSTRAINT {4} FOREIGN KEY({2})
                                                                              REFERENCES [dbo].{1} ({3})", Enquote(dependentTableName), Enquote(principalTableName), depT_FieldsString, prT_FieldsString, Enquote(rd.Name));
                    var FK_AddCommand = new SqlCommand(alterTableQuery, conn);

                    FK_AddCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Drops a constraint of any kind by name, since DROP CONSTRAINT does not depend on the
        /// constraint's type; DropPrimaryKeyConstraint relies on this. Nothing happens when the
        /// table is missing, while a missing constraint makes SQL Server raise an error.
        /// </summary>
        public void DropForeignKeyConstraint(string connectionString, IRelationDescriptor rd)
        {
            if (CheckTable(connectionString, rd.TableName))
            {
                using (var conn = new SqlConnection(connectionString))
                {
                conn.Open();

                    var alterTableQuery = String.Format(@"ALTER TABLE [dbo].{0} DROP CONSTRAINT {1}", Enquote(rd.TableName), Enquote(rd.Name));
                var createTableCommand = new SqlCommand(alterTableQuery, conn);

                createTableCommand.ExecuteNonQuery();
            }
        }
        }

        /// <summary>
        /// Adds a clustered primary key over the descriptor's fields, first making sure each column
        /// exists. The fields are looked up by the keys 0 to Count - 1 in that order, which is also
        /// their order in the key. The bracketed name list, e.g. [OrderId], [LineNo], is built in
        /// the same loop.
        /// </summary>
        public void AddPrimaryKeyConstraint(string connectionString, IPrimaryKeyDescriptor pkd, bool createTable)
        {
            var tableName = pkd.TableName;

            //cоздание строки с реляционными полями
            var fields = string.Empty;

            //проходим по всем полям pkd и добавляем в таблицу те, которых там нет
            for (var i = 0; i < pkd.FieldDescriptors.Count; i++)
            {
                var fd = pkd.FieldDescriptors[i];
                fields = fields == string.Empty ? Enquote(fd.FieldName) : fields + ", " + Enquote(fd.FieldName);

                // Only key 0 can create the table, and only when createTable is true and the table
                // is missing; every later column, and key 0 in the other cases, goes through
                // IsContainColumn and AddColumn.
                if (i == 0 && createTable == true && !CheckTable(connectionString, tableName))
                    CreateTable(connectionString, tableName, fd);
                else
                {
                    if (!IsContainColumn(connectionString, pkd.TableName, fd))
                        AddColumn(connectionString, tableName, fd);
                }
            }

            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();

                // SQL Server requires primary-key columns to be NOT NULL, so the key fields need
                // non-nullable CLR types for AddColumn to declare them that way; CLUSTERED also
                // fails when the table already has a clustered index.
                var alterTableQuery = String.Format(@"ALTER TABLE [dbo].{0}  WITH CHECK ADD  
                                                CONSTRAINT {2} PRIMARY KEY CLUSTERED 
                                            ({1})
                                            ", Enquote(tableName), fields, Enquote(pkd.Name));
                var PK_AddCommand = new SqlCommand(alterTableQuery, conn);

                PK_AddCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A primary key is dropped through DropForeignKeyConstraint because both come down to
        /// ALTER TABLE DROP CONSTRAINT by name; SQL Server refuses while a foreign key still
        /// references the key.
        /// </summary>
        public void DropPrimaryKeyConstraint(string connectionString, IPrimaryKeyDescriptor pkd)
        {
            DropForeignKeyConstraint(connectionString, pkd);
        }

        /// <summary>
        /// Deletes the rows whose key columns equal the key's values, joined with AND, and returns
        /// true when at least one row was removed. Each value becomes a literal by its declared
        /// FieldType: Int16, Int32 and Int64 through ToString, Double, Single and Decimal in en-GB,
        /// whose decimal separator is a dot, so 2.5 is written 2.5 even where the machine's culture
        /// would write 2,5.
        /// </summary>
        public bool DeleteRow(string connectionString, IPrimaryKey pk)
        {
            bool result = false;

            var conn = new SqlConnection(connectionString);
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            string where = string.Empty;

            foreach (var f in pk.Fields.Select(kv => kv.Value))
            {
                where = where == string.Empty ? Enquote(f.FieldName) + " = " : where + " AND " + Enquote(f.FieldName) + " = ";

                if (f.FieldValue != null)
                {
                    if (f.FieldType == typeof(Int16) || f.FieldType == Types.GetCLRNullableType(typeof(Int16)))
                        where += string.Format("{0}", ((object)f.FieldValue).ToString());
                    if (f.FieldType == typeof(Int32) || f.FieldType == Types.GetCLRNullableType(typeof(Int32)))
                        where += string.Format("{0}", ((object)f.FieldValue).ToString());
                    if (f.FieldType == typeof(Int64) || f.FieldType == Types.GetCLRNullableType(typeof(Int64)))
                        where += string.Format("{0}", ((object)f.FieldValue).ToString());
                    if (f.FieldType == typeof(Double) || f.FieldType == Types.GetCLRNullableType(typeof(Double)))
                        where += string.Format("{0}", ((Double)f.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    if (f.FieldType == typeof(Single) || f.FieldType == Types.GetCLRNullableType(typeof(Single)))
                        where += string.Format("{0}", ((Single)f.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    if (f.FieldType == typeof(Decimal) || f.FieldType == Types.GetCLRNullableType(typeof(Decimal)))
                        where += string.Format("{0}", ((Decimal)f.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    // These types are quoted after EscapeLiteral, so Shop's becomes 'Shop''s'; a
                    // boolean is written 'True' or 'False', which SQL Server converts to a bit,
                    // and a date gets its text from LiteralText.
                    if (f.FieldType == typeof(String) || f.FieldType == typeof(Boolean) || f.FieldType == Types.GetCLRNullableType(typeof(Boolean)) ||
                        f.FieldType == typeof(DateTime) || f.FieldType == Types.GetCLRNullableType(typeof(DateTime)) || f.FieldType == typeof(Guid) || f.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                        where += string.Format("'{0}'", EscapeLiteral(LiteralText(f.FieldValue)));
                }
                else where += "NULL";
            }
            try
            {
            conn.Open();

                // The table name has no [dbo] prefix here, so SQL Server resolves it through the
                // login's default schema.
                cmd = new SqlCommand(String.Format("DELETE FROM {0} WHERE {1}", Enquote(pk.TableName), where), conn);
            int queryRezult = cmd.ExecuteNonQuery();
            if (queryRezult > 0) result = true;
            }
            finally
            {
                if (reader != null) reader.Dispose();
                if (cmd != null) cmd.Dispose();
                if (conn != null) conn.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Deletes by the row's primary-key relation; the cast requires it to be a PrimaryKey
        /// instance, and a row with no such relation passes null on to the overload above.
        /// </summary>
        public bool DeleteRow(string connectionString, IRow row)
        {
            var pk = (PrimaryKey)row.Relations.FirstOrDefault(r => r.RelationType == RelationType.PrimaryKey);
            return DeleteRow(connectionString, pk);
        }

        /// <summary>
        /// Inserts one row. The column and value lists are built in step, first from row.Fields and
        /// then from the fields of every relation, each entry followed by a comma that is trimmed
        /// off at the end. The target is the primary-key relation's table: a Name field 'A' and a
        /// key Id 1 give Insert Into [T] ([Name],[Id]) values ('A',1).
        /// </summary>
        public void AddRow(string connectionString, IRow row)
        {
            using (var conn = new SqlConnection(connectionString))
            {
            conn.Open();

            var tableName = row.Relations.First(r => r.RelationType == RelationType.PrimaryKey).TableName;
            var fieldsString = string.Empty;
            var valuesString = string.Empty;

            foreach (IField field in row.Fields)
            {
                fieldsString += Enquote(field.FieldName) + ",";
                
                // Value rules match DeleteRow's: integers plain, Double, Single and Decimal in
                // en-GB, the other listed types quoted and escaped, and null as NULL. The column
                // and its value are appended together so the two lists stay aligned.
                if (field.FieldValue != null)
                {
                    if (field.FieldType == typeof(Int16) || field.FieldType == Types.GetCLRNullableType(typeof(Int16)))
                        valuesString += string.Format("{0},", ((object)field.FieldValue).ToString());
                    if (field.FieldType == typeof(Int32) || field.FieldType == Types.GetCLRNullableType(typeof(Int32)))
                        valuesString += string.Format("{0},", ((object)field.FieldValue).ToString());
                    if (field.FieldType == typeof(Int64) || field.FieldType == Types.GetCLRNullableType(typeof(Int64)))
                        valuesString += string.Format("{0},", ((object)field.FieldValue).ToString());
                    if (field.FieldType == typeof(Double) || field.FieldType == Types.GetCLRNullableType(typeof(Double)))
                        valuesString += string.Format("{0},", ((Double)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    if (field.FieldType == typeof(Single) || field.FieldType == Types.GetCLRNullableType(typeof(Single)))
                        valuesString += string.Format("{0},", ((Single)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    if (field.FieldType == typeof(Decimal) || field.FieldType == Types.GetCLRNullableType(typeof(Decimal)))
                        valuesString += string.Format("{0},", ((Decimal)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    if (field.FieldType == typeof(String) || field.FieldType == typeof(Boolean) || field.FieldType == Types.GetCLRNullableType(typeof(Boolean)) ||
                        field.FieldType == typeof(DateTime) || field.FieldType == Types.GetCLRNullableType(typeof(DateTime)) || field.FieldType == typeof(Guid) || field.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                        valuesString += string.Format("'{0}',", EscapeLiteral(LiteralText(field.FieldValue)));
                }
                else
                {
                    valuesString += "NULL,";
                }
            }

            // список для предотвращения дублирования данных
            var fields_scanned = new List<IField>();

            // A field shared by two relations, such as a key column that is also a foreign-key
            // column, is written once: fields_scanned keeps the fields seen so far and Equals
            // decides a repeat. Plain fields from row.Fields are not checked against this list.
            foreach (var rel in row.Relations)
                foreach (var field in rel.Fields.Select(kv => kv.Value))
                {
                    if (fields_scanned.Exists(f => f.Equals(field)))
                        continue;

                    fields_scanned.Add(field);
                    fieldsString += Enquote(field.FieldName) + ",";
                    if (field.FieldValue != null)
                    {
                        if (field.FieldType == typeof(Int16) || field.FieldType == Types.GetCLRNullableType(typeof(Int16)))
                            valuesString += string.Format("{0},", ((object)field.FieldValue).ToString());
                        if (field.FieldType == typeof(Int32) || field.FieldType == Types.GetCLRNullableType(typeof(Int32)))
                            valuesString += string.Format("{0},", ((object)field.FieldValue).ToString());
                        if (field.FieldType == typeof(Int64) || field.FieldType == Types.GetCLRNullableType(typeof(Int64)))
                            valuesString += string.Format("{0},", ((object)field.FieldValue).ToString());
                        if (field.FieldType == typeof(Double) || field.FieldType == Types.GetCLRNullableType(typeof(Double)))
                            valuesString += string.Format("{0},", ((Double)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                        if (field.FieldType == typeof(Single) || field.FieldType == Types.GetCLRNullableType(typeof(Single)))
                            valuesString += string.Format("{0},", ((Single)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                        if (field.FieldType == typeof(Decimal) || field.FieldType == Types.GetCLRNullableType(typeof(Decimal)))
                            valuesString += string.Format("{0},", ((Decimal)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                        if (field.FieldType == typeof(String) || field.FieldType == typeof(Boolean) || field.FieldType == Types.GetCLRNullableType(typeof(Boolean)) ||
                            field.FieldType == typeof(DateTime) || field.FieldType == Types.GetCLRNullableType(typeof(DateTime)) || field.FieldType == typeof(Guid) || field.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                            valuesString += string.Format("'{0}',", EscapeLiteral(LiteralText(field.FieldValue)));
                    }
                    else
                    {
                        valuesString += "NULL,";
                    }
                }

                // Every entry ends with a comma, so TrimEnd only has to cut the final one from
                // each list.
                char[] charsToTrim = { ',', ' ' };

                fieldsString = fieldsString.TrimEnd(charsToTrim);
                valuesString = valuesString.TrimEnd(charsToTrim);

            var alterTableQuery = String.Format("Insert Into {0} ({1}) values ({2})", Enquote(tableName), fieldsString, valuesString);
            var insertCommand = new SqlCommand(alterTableQuery, conn);

                insertCommand.ExecuteNonQuery();
}
        }

        public void UpdateRow(string connectionString, IRow row)
        {
            // The cast needs the primary-key relation to be a PrimaryKey instance; First throws
            // InvalidOperationException when the row has none.
            var pk = (PrimaryKey)row.Relations.First(r => r.RelationType == RelationType.PrimaryKey);
            var charsToTrimm = new Char[] { '[', ']' };
            // Trim strips every leading and trailing bracket, so [Orders] and Orders both become
            // Orders before Enquote puts one pair back.
            var tableName = pk.TableName.Trim(charsToTrimm);

            string relationalFieldsString = string.Empty;

            // The WHERE clause is built from the key's current values with DeleteRow's literal
            // rules, so the update targets the row whose key equals them; key columns never appear
            // in SET.
            foreach (IField field in pk.Fields.Select(kv => kv.Value))
            {
                relationalFieldsString = relationalFieldsString == string.Empty ? Enquote(field.FieldName) + " = " : relationalFieldsString + " AND " + Enquote(field.FieldName) + " = ";

                if (field.FieldValue != null)
                {
                    if (field.FieldType == typeof(Int16) || field.FieldType == Types.GetCLRNullableType(typeof(Int16)))
                        relationalFieldsString += string.Format("{0}", ((object)field.FieldValue).ToString());
                    if (field.FieldType == typeof(Int32) || field.FieldType == Types.GetCLRNullableType(typeof(Int32)))
                        relationalFieldsString += string.Format("{0}", ((object)field.FieldValue).ToString());
                    if (field.FieldType == typeof(Int64) || field.FieldType == Types.GetCLRNullableType(typeof(Int64)))
                        relationalFieldsString += string.Format("{0}", ((object)field.FieldValue).ToString());
                    if (field.FieldType == typeof(Double) || field.FieldType == Types.GetCLRNullableType(typeof(Double)))
                        relationalFieldsString += string.Format("{0}", ((Double)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    if (field.FieldType == typeof(Single) || field.FieldType == Types.GetCLRNullableType(typeof(Single)))
                        relationalFieldsString += string.Format("{0}", ((Single)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    if (field.FieldType == typeof(Decimal) || field.FieldType == Types.GetCLRNullableType(typeof(Decimal)))
                        relationalFieldsString += string.Format("{0}", ((Decimal)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    if (field.FieldType == typeof(String) || field.FieldType == typeof(Boolean) || field.FieldType == Types.GetCLRNullableType(typeof(Boolean)) ||
                        field.FieldType == typeof(DateTime) || field.FieldType == Types.GetCLRNullableType(typeof(DateTime)) || field.FieldType == typeof(Guid) || field.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                        relationalFieldsString += string.Format("'{0}'", EscapeLiteral(LiteralText(field.FieldValue)));
                }
                else
                    relationalFieldsString += "NULL";
            }

            // список для предотвращения дублирования данных
            var fields_scanned = new List<IField>();
            string fieldsString = string.Empty;

            // SET lists the fields of every non-key relation first, each once by Equals, then the
            // plain fields, as name = literal pairs separated by commas.
            foreach (var rel in row.Relations.Where(r => r.RelationType != RelationType.PrimaryKey).ToList())
                foreach (var field in rel.Fields.Select(kv => kv.Value))
                {
                    if (fields_scanned.Exists(f => f.Equals(field)))
                        continue;

                    fields_scanned.Add(field);
                    fieldsString = fieldsString == string.Empty ? Enquote(field.FieldName) : fieldsString + ", " + Enquote(field.FieldName);
                    if (field.FieldValue != null)
                    {
                        if (field.FieldType == typeof(Int16) || field.FieldType == Types.GetCLRNullableType(typeof(Int16)))
                            fieldsString += string.Format(" = {0}", ((object)field.FieldValue).ToString());
                        if (field.FieldType == typeof(Int32) || field.FieldType == Types.GetCLRNullableType(typeof(Int32)))
                            fieldsString += string.Format(" = {0}", ((object)field.FieldValue).ToString());
                        if (field.FieldType == typeof(Int64) || field.FieldType == Types.GetCLRNullableType(typeof(Int64)))
                            fieldsString += string.Format(" = {0}", ((object)field.FieldValue).ToString());
                        if (field.FieldType == typeof(Double) || field.FieldType == Types.GetCLRNullableType(typeof(Double)))
                            fieldsString += string.Format(" = {0}", ((Double)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                        if (field.FieldType == typeof(Single) || field.FieldType == Types.GetCLRNullableType(typeof(Single)))
                            fieldsString += string.Format(" = {0}", ((Single)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                        if (field.FieldType == typeof(Decimal) || field.FieldType == Types.GetCLRNullableType(typeof(Decimal)))
                            fieldsString += string.Format(" = {0}", ((Decimal)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                        if (field.FieldType == typeof(String) || field.FieldType == typeof(Boolean) || field.FieldType == Types.GetCLRNullableType(typeof(Boolean)) ||
                            field.FieldType == typeof(DateTime) || field.FieldType == Types.GetCLRNullableType(typeof(DateTime)) || field.FieldType == typeof(Guid) || field.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                            fieldsString += string.Format(" = '{0}'", EscapeLiteral(LiteralText(field.FieldValue)));
                    }
                    else fieldsString += " = NULL";
                }

            // Plain fields are appended without the duplicate check used for relation fields. Key
            // Id 1, foreign key CustomerId 7 and field Name 'A' give UPDATE [dbo].[T] SET
            // [CustomerId] = 7, [Name] = 'A' WHERE [Id] = 1.
            foreach (var field in row.Fields)
            {
                fieldsString = fieldsString == string.Empty ? Enquote(field.FieldName) : fieldsString + ", " + Enquote(field.FieldName);
                if (field.FieldValue != null)
                {
                    if (field.FieldType == typeof(Int16) || field.FieldType == Types.GetCLRNullableType(typeof(Int16)))
                        fieldsString += string.Format(" = {0}", ((object)field.FieldValue).ToString());
                    if (field.FieldType == typeof(Int32) || field.FieldType == Types.GetCLRNullableType(typeof(Int32)))
                        fieldsString += string.Format(" = {0}", ((object)field.FieldValue).ToString());
                    if (field.FieldType == typeof(Int64) || field.FieldType == Types.GetCLRNullableType(typeof(Int64)))
                        fieldsString += string.Format(" = {0}", ((object)field.FieldValue).ToString());
                    if (field.FieldType == typeof(Double) || field.FieldType == Types.GetCLRNullableType(typeof(Double)))
                        fieldsString += string.Format(" = {0}", ((Double)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    if (field.FieldType == typeof(Single) || field.FieldType == Types.GetCLRNullableType(typeof(Single)))
                        fieldsString += string.Format(" = {0}", ((Single)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    if (field.FieldType == typeof(Decimal) || field.FieldType == Types.GetCLRNullableType(typeof(Decimal)))
                        fieldsString += string.Format(" = {0}", ((Decimal)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    if (field.FieldType == typeof(String) || field.FieldType == typeof(Boolean) || field.FieldType == Types.GetCLRNullableType(typeof(Boolean)) ||
                        field.FieldType == typeof(DateTime) || field.FieldType == Types.GetCLRNullableType(typeof(DateTime)) || field.FieldType == typeof(Guid) || field.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                        fieldsString += string.Format(" = '{0}'", EscapeLiteral(LiteralText(field.FieldValue)));
                }
                else fieldsString += " = NULL";
            }

            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();

                var alterTableQuery = String.Format(@"UPDATE [dbo].{0}
                                    SET {1}
                                    WHERE {2}", Enquote(tableName), fieldsString, relationalFieldsString);
                var updateCommand = new SqlCommand(alterTableQuery, conn);

                updateCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads one row by primary key. The table structure is read first: a missing table gives
        /// null, and otherwise the structure supplies the selected columns and the shape of the
        /// returned Row. Only the first row the query returns is read, and null comes back when
        /// none matches.
        /// </summary>
        public IRow SelectRow(string connectionString, IPrimaryKey pk)
        {
            IRow row = null;

            // Этот метод выбирает структуру БД, а потом учитывая её создает запрос SELECT
            IRowDescriptor rd = SelectTableStructure(connectionString, pk.TableName);
            if (rd == null) return row;

            string where = string.Empty;

            // The WHERE clause uses the key's values with the same literal rules as DeleteRow.
            foreach (var f in pk.Fields.Select(kv => kv.Value))
            {
                where = where == string.Empty ? Enquote(f.FieldName) + " = " : where + " AND " + Enquote(f.FieldName) + " = ";

                if (f.FieldValue != null)
                {
                    if (f.FieldType == typeof(Int16) || f.FieldType == Types.GetCLRNullableType(typeof(Int16)))
                        where += string.Format("{0}", ((object)f.FieldValue).ToString());
                    if (f.FieldType == typeof(Int32) || f.FieldType == Types.GetCLRNullableType(typeof(Int32)))
                        where += string.Format("{0}", ((object)f.FieldValue).ToString());
                    if (f.FieldType == typeof(Int64) || f.FieldType == Types.GetCLRNullableType(typeof(Int64)))
                        where += string.Format("{0}", ((object)f.FieldValue).ToString());
                    if (f.FieldType == typeof(Double) || f.FieldType == Types.GetCLRNullableType(typeof(Double)))
                        where += string.Format("{0}", ((Double)f.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    if (f.FieldType == typeof(Single) || f.FieldType == Types.GetCLRNullableType(typeof(Single)))
                        where += string.Format("{0}", ((Single)f.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    if (f.FieldType == typeof(Decimal) || f.FieldType == Types.GetCLRNullableType(typeof(Decimal)))
                        where += string.Format("{0}", ((Decimal)f.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    if (f.FieldType == typeof(String) || f.FieldType == typeof(Boolean) || f.FieldType == Types.GetCLRNullableType(typeof(Boolean)) ||
                        f.FieldType == typeof(DateTime) || f.FieldType == Types.GetCLRNullableType(typeof(DateTime)) || f.FieldType == typeof(Guid) || f.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                        where += string.Format("'{0}'", EscapeLiteral(LiteralText(f.FieldValue)));
                }
                else
                    where += "NULL";
            }

            string fieldsString = string.Empty;

            // The column list names every relation column in key order and then each plain column
            // after a comma; CollectFields leaves constrained columns out, so plain columns are
            // not named twice.
            foreach (var relD in rd.RelationDescriptors)
                foreach (var field in relD.FieldDescriptors.OrderBy(kv => kv.Key).Select(kv => kv.Value))
                    fieldsString = fieldsString == string.Empty ? Enquote(field.FieldName) : fieldsString + ", " + Enquote(field.FieldName);

            foreach (var field in rd.FieldDescriptors)
                fieldsString += ", " + Enquote(field.FieldName);

            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();

                var cmdQuery = String.Format("SELECT {2} FROM {0} WHERE {1}", Enquote(pk.TableName), where, fieldsString);
                var cmd = new SqlCommand(cmdQuery, conn);
                var reader = cmd.ExecuteReader();

                // Values are read back by column name, with DBNull turned into null.
                if (reader.Read())
                {
                    var fields = new List<IField>();
                    var relations = new List<IRelation>();

                    foreach (var rel in rd.RelationDescriptors)
                    {
                        var kv_fd = new Dictionary<int, IField>();
                        var kv_fdr = new Dictionary<int, IField>();

                        // Primary-key fields are rebuilt at keys 0 to Count - 1, the same indexes
                        // their descriptors are read with.
                        if (rel.RelationType == RelationType.PrimaryKey)
                        {
                            for (int i = 0; i < rel.FieldDescriptors.Count; i++)
                            {
                                var fd = rel.FieldDescriptors[i];
                                kv_fd.Add(i, new Field(fd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                            }

                            relations.Add(new PrimaryKey(rel.TableName, kv_fd, rel.Name));
                        }
                        else if (rel.RelationType == RelationType.ForeignKey)
                        {
                            for (int i = 0; i < rel.FieldDescriptors.Count; i++)
                            {
                                var fd = rel.FieldDescriptors[i];
                                var fdr = ((IForeignKeyDescriptor)rel).RelatedFieldDescriptors[i];
                                kv_fd.Add(i, new Field(fd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                                // The related side takes the value read from the local column, as
                                // a foreign-key column holds the referenced key's value; the
                                // referenced table is not queried.
                                kv_fdr.Add(i, new Field(fdr, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                            }

                            relations.Add(new ForeignKey(rel.TableName, kv_fd, ((IForeignKeyDescriptor)rel).RelatedTableName, kv_fdr, rel.Name));
                        }
                    }

                    foreach (var fd in rd.FieldDescriptors)
                        fields.Add(new Field(fd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));

                    // Relations keep the order of the table structure: foreign keys first, then
                    // the primary key.
                    row = new Row(fields, relations);
                }
                
            }
            return row;
        }

        /// <summary>
        /// Reads every row of the table, with the same column list and row building as SelectRow.
        /// It returns null when the table is missing but an empty list when the table has no rows,
        /// so callers can tell the two apart.
        /// </summary>
        public IEnumerable<IRow> SelectRows(string connectionString, string tableName)
        {
            var rows = new List<IRow>();
            var rd = SelectTableStructure(connectionString, tableName);

            if (rd == null)
                return null;

            string fieldsString = string.Empty;

            foreach (var relD in rd.RelationDescriptors)
                foreach (var field in relD.FieldDescriptors.OrderBy(kv => kv.Key).Select(kv => kv.Value))
                    fieldsString = fieldsString == string.Empty ? Enquote(field.FieldName) : fieldsString + ", " + Enquote(field.FieldName);

            foreach (var field in rd.FieldDescriptors)
                fieldsString += ", " + Enquote(field.FieldName);


            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();

                // Without a WHERE clause the whole table is read into memory before the method
                // returns, and with no ORDER BY the rows come in whatever order SQL Server gives
                // them.
                var cmdQuery = String.Format("SELECT {1} FROM {0}", Enquote(tableName), fieldsString);
                var cmd = new SqlCommand(cmdQuery, conn);
                var reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    var fields = new List<IField>();
                    var relations = new List<IRelation>();

                    foreach (var rel in rd.RelationDescriptors)
                    {
                        var kv_fd = new Dictionary<int, IField>();
                        var kv_fdr = new Dictionary<int, IField>();

                        if (rel.RelationType == RelationType.PrimaryKey)
                        {
                            for (int i = 0; i < rel.FieldDescriptors.Count; i++)
                            {
                                var fd = rel.FieldDescriptors[i];
                                kv_fd.Add(i, new Field(fd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                            }

                            relations.Add(new PrimaryKey(rel.TableName, kv_fd, rel.Name));
                        }
                        else if (rel.RelationType == RelationType.ForeignKey)
                        {
                            for (int i = 0; i < rel.FieldDescriptors.Count; i++)
                            {
                                var fd = rel.FieldDescriptors[i];
                                var fdr = ((IForeignKeyDescriptor)rel).RelatedFieldDescriptors[i];
                                kv_fd.Add(i, new Field(fd, (object)((reader[fd.FieldName] is DBNull) ? null : reader[fd.FieldName])));
                                kv_fdr.Add(i, new Field(fdr, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                            }

                            relations.Add(new ForeignKey(rel.TableName, kv_fd, ((IForeignKeyDescriptor)rel).RelatedTableName, kv_fdr, rel.Name));
                        }
                    }
                    foreach (var fd in rd.FieldDescriptors)
                        fields.Add(new Field(fd, (object)((reader[fd.FieldName] is DBNull) ? null : reader[fd.FieldName])));

                    rows.Add(new Row(fields, relations));
                }
                
            }

            return rows;
        }

        /// <summary>
        /// Reads the rows that meet every comparison, joined with AND. Each comparison is first
        /// checked against the table structure, its operator is mapped to SQL, and its value
        /// becomes a literal through PredicateLiteral: Age Greater 30 and Name Like A% give WHERE
        /// [Age] &gt; 30 AND [Name] LIKE 'A%'. An empty predicate reads the whole table, and a
        /// missing table gives null.
        /// </summary>
        public IEnumerable<IRow> SelectRows(string connectionString, string tableName, IEnumerable<IORMComparison> predicate)
        {
            var rows = new List<IRow>();
            var rd = SelectTableStructure(connectionString, tableName);

            if (rd == null)
                return null;

            string fieldsString = string.Empty;

            foreach (var relD in rd.RelationDescriptors)
                foreach (var field in relD.FieldDescriptors.OrderBy(kv => kv.Key).Select(kv => kv.Value))
                    fieldsString = fieldsString == string.Empty ? Enquote(field.FieldName) : fieldsString + ", " + Enquote(field.FieldName);

            foreach (var field in rd.FieldDescriptors)
                fieldsString += ", " + Enquote(field.FieldName);

            string where = string.Empty;

            // The predicate is counted here and again before the query runs, so it must give the
            // same items each time it is enumerated.
            if (predicate.Count() > 0)
            {
                foreach (var comparison in predicate)
                {
                    comparison.CheckCorrespondenceToRowDescriptor(rd);

                    string compSyntaxis;
                    switch (comparison.Condition)
                    {
                        case ORMComparisonOperator.Equal:
                            // A null value turns Equal into IS and NotEqual into IS NOT, giving IS
                            // NULL and IS NOT NULL, because under the default ANSI_NULLS setting =
                            // NULL and <> NULL match no row.
                            compSyntaxis = (comparison.Value == null) ? " IS " : " = "; break;
                        case ORMComparisonOperator.Greater:
                            compSyntaxis = " > "; break;
                        case ORMComparisonOperator.GreaterOrEqual:
                            compSyntaxis = " >= "; break;
                        case ORMComparisonOperator.In:
                            compSyntaxis = " IN "; break;
                        case ORMComparisonOperator.Less:
                            compSyntaxis = " < "; break;
                        case ORMComparisonOperator.LessOrEqual:
                            compSyntaxis = " <= "; break;
                        case ORMComparisonOperator.Like:
                            compSyntaxis = " LIKE "; break;
                        case ORMComparisonOperator.NotEqual:
                            compSyntaxis = (comparison.Value == null) ? " IS NOT " : " <> "; break;
                        // Any other operator value is written as =, without the null handling of
                        // Equal.
                        default:
                            compSyntaxis = " = "; break;
                    }
                    where = where == string.Empty ? Enquote(comparison.FieldName) + compSyntaxis : where + " AND " + Enquote(comparison.FieldName) + compSyntaxis;

                    // IN takes a list in parentheses: the items of an enumerable value, or the value alone.
                    if (comparison.Condition == ORMComparisonOperator.In)
                        where += "(" + string.Join(", ", Comparison.Items(comparison.Value).Select(PredicateLiteral)) + ")";
                    else
                        where += PredicateLiteral(comparison.Value);
                }
            }

            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();

                string cmdQuery;
                if (predicate.Count() > 0)
                    cmdQuery = String.Format("SELECT {1} FROM {0} WHERE {2}", Enquote(tableName), fieldsString, where);
                else
                    cmdQuery = String.Format("SELECT {1} FROM {0}", Enquote(tableName), fieldsString);

                var cmd = new SqlCommand(cmdQuery, conn);
                var reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    var fields = new List<IField>();
                    var relations = new List<IRelation>();

                    foreach (var rel in rd.RelationDescriptors)
                    {
                        var kv_fd = new Dictionary<int, IField>();
                        var kv_fdr = new Dictionary<int, IField>();

                        if (rel.RelationType == RelationType.PrimaryKey)
                        {
                            for (int i = 0; i < rel.FieldDescriptors.Count; i++)
                            {
                                var fd = rel.FieldDescriptors[i];
                                kv_fd.Add(i, new Field(fd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                            }

                            relations.Add(new PrimaryKey(rel.TableName, kv_fd, rel.Name));
                        }
                        else if (rel.RelationType == RelationType.ForeignKey)
                        {
                            for (int i = 0; i < rel.FieldDescriptors.Count; i++)
                            {
                                var fd = rel.FieldDescriptors[i];
                                var fdr = ((IForeignKeyDescriptor)rel).RelatedFieldDescriptors[i];
                                kv_fd.Add(i, new Field(fd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                                kv_fdr.Add(i, new Field(fdr, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                            }

                            relations.Add(new ForeignKey(rel.TableName, kv_fd, ((IForeignKeyDescriptor)rel).RelatedTableName, kv_fdr, rel.Name));
                        }
                    }

                    foreach (var fd in rd.FieldDescriptors)
                        fields.Add(new Field(fd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));

                    rows.Add(new Row(fields, relations));
                }
            }

            return rows;
        }

        /// <summary>
        /// Writes one predicate value as a literal, chosen by the value's runtime type, since a
        /// comparison carries no declared field type. A boxed nullable arrives as its underlying
        /// type, so the plain checks cover it: 3 gives 3, 2.5 as a Double gives 2.5, a string gives
        /// a quoted, escaped literal, and null gives NULL.
        /// </summary>
        private static string PredicateLiteral(object value)
        {
            string where = string.Empty;
            if (value != null)
            {
                var type = value.GetType();
                if (type == typeof(Int16) || type == Types.GetCLRNullableType(typeof(Int16)))
                    where += string.Format("{0}", ((object)value).ToString());
                if (type == typeof(Int32) || type == Types.GetCLRNullableType(typeof(Int32)))
                    where += string.Format("{0}", ((object)value).ToString());
                if (type == typeof(Int64) || type == Types.GetCLRNullableType(typeof(Int64)))
                    where += string.Format("{0}", ((object)value).ToString());
                if (type == typeof(Double) || type == Types.GetCLRNullableType(typeof(Double)))
                    where += string.Format("{0}", ((Double)value).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                if (type == typeof(Single) || type == Types.GetCLRNullableType(typeof(Single)))
                    where += string.Format("{0}", ((Single)value).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                if (type == typeof(Decimal) || type == Types.GetCLRNullableType(typeof(Decimal)))
                    where += string.Format("{0}", ((Decimal)value).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                if (type == typeof(String) || type == typeof(Boolean) || type == Types.GetCLRNullableType(typeof(Boolean)) ||
                    type == typeof(DateTime) || type == Types.GetCLRNullableType(typeof(DateTime)) || type == typeof(Guid) || type == Types.GetCLRNullableType(typeof(Guid)))
                    where += string.Format("'{0}'", EscapeLiteral(LiteralText(value)));
            }
            else where += "NULL";
            return where;
        }

        /// <summary>
        /// Brackets an identifier and doubles every ] inside it, the SQL Server rule for delimited
        /// names, so a]b becomes [a]]b]; a null name gives [].
        /// </summary>
        public string Enquote(string str)
        {
            return String.Format("[{0}]", str == null ? null : str.Replace("]", "]]"));
        }

        /// <summary>
        /// Strips every leading and trailing bracket, so [Orders] gives Orders; doubled ]] inside a
        /// name are left as they are, and a null string makes Trim throw NullReferenceException.
        /// </summary>
        public string Unquote(string str)
        {
            var arr = new char[] { '[', ']' };

            return str.Trim(arr);
        }

        /// <summary>
        /// Doubles each single quote for use inside a '...' literal, so it's becomes it''s; null
        /// stays null, which String.Format writes as nothing.
        /// </summary>
        private static string EscapeLiteral(string str)
        {
            return str == null ? null : str.Replace("'", "''");
        }

        /// <summary>
        /// The text of a value for a '...' literal. A date is written in ISO 8601 with its
        /// milliseconds, which SQL Server reads alike whatever the machine's culture or the
        /// session's date format.
        /// </summary>
        private static string LiteralText(object value)
        {
            // Any value other than a DateTime goes through its own ToString, so true gives True
            // and a Guid its hyphenated form.
            return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) : value.ToString();
        }

        /// <summary>
        /// Builds one descriptor per base table name by calling SelectTableStructure, which runs
        /// four catalog queries, each on its own connection, for every table.
        /// </summary>
        public IEnumerable<IRowDescriptor> GetAllTablesStructure(string connectionString)
        {
            var list_rd = new List<IRowDescriptor>();

            var list_names = GetAllTablesName(connectionString);
            foreach (var n in list_names)
                list_rd.Add(SelectTableStructure(connectionString, n));

            return list_rd;
        }

        /// <summary>
        /// Lists base tables only, leaving views out, from the dbo schema of the connection
        /// string's Initial Catalog.
        /// </summary>
        public IEnumerable<string> GetAllTablesName(string connectionString)
        {
            var results = new List<string>();

            var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
            var conn = new SqlConnection(connectionString);
            SqlCommand cmd = null;
            SqlDataReader reader = null;

            try
            {
                conn.Open();

                cmd = new SqlCommand(String.Format(@"SELECT TABLE_NAME
                                                        FROM INFORMATION_SCHEMA.TABLES
                                                        WHERE TABLE_CATALOG = '{0}' AND TABLE_SCHEMA = 'dbo' AND TABLE_TYPE = 'BASE TABLE'", EscapeLiteral(connectionStringBuilder.InitialCatalog)), conn);
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    results.Add((string)reader["TABLE_NAME"]);
                }
            }
            finally
            {
                if (reader != null) reader.Dispose();
                if (cmd != null) cmd.Dispose();
                if (conn != null) conn.Dispose();
            }

            return results;
        }

        #endregion
    }
}
