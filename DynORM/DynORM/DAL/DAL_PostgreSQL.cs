/*
 * Provides the PostgreSQL data access layer through Npgsql: it creates and drops databases,
 * tables, columns and key constraints, reads a table's structure back from information_schema, and
 * inserts, updates, deletes and selects rows. Each operation opens its own short-lived connection
 * from the connection string it is given and builds the SQL text directly, with identifiers
 * double-quoted by Enquote and text values single-quoted through EscapeLiteral. A table's
 * structure is split into plain columns and key relations: CollectFields skips every column that a
 * key constraint uses, while CollectPKRelations and CollectFKRelations group key columns by
 * constraint name. Row reads call SelectTableStructure first and use that descriptor both to build
 * the column list and to rebuild fields and relations from each result row. Every lookup is
 * limited to the public schema of the database named in the connection string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DynORM.Enums;
using DynORM.Interfaces;
using DynORM.ValueObjects;

using DynORM.TypeMappingSubsystem;

using Npgsql;

namespace DynORM.DAL
{
    /// <summary>
    /// Every method takes the connection string as an argument and keeps no instance state besides
    /// the constants, so one instance can work against several databases.
    /// </summary>
    public class DAL_PostgreSQL : DynORM.DAL.Interfaces.IDAL
    {
        /// <summary>
        /// Length given to a varchar column when none is known: CollectFields uses it when
        /// information_schema reports no length, and AddColumn uses it when a string field does not
        /// have exactly one attribute, giving varchar(128).
        /// </summary>
        public const int DEFAULT_CHARACTER_MAXIMUM_LENGTH = 128;
        /// <summary>
        /// Total digits of a numeric column when none are known; with the default scale it makes
        /// numeric(15, 3), which holds 12 digits before the decimal point and 3 after it.
        /// </summary>
        public const int DEFAULT_NUMERIC_PRECISION = 15;
        /// <summary>
        /// Digits after the decimal point when none are known; AddColumn uses it together with the
        /// default precision, and CollectFields uses it whenever information_schema reports a null
        /// scale.
        /// </summary>
        public const int DEFAULT_NUMERIC_SCALE = 3;
        
        #region CreateDB, DropDB
        
        /// <summary>
        /// Parses the connection string with Npgsql's builder and returns it with only the Database
        /// key replaced, so host, credentials and other options carry over; CreateDB and DropDB use
        /// it to point at the target database or at the postgres maintenance database.
        /// </summary>
        public string ChangeDBInConnectionString(string connectionString, string databaseName, params string[] auxData)
        {
            return new NpgsqlConnectionStringBuilder(connectionString)
            {
                Database = databaseName
            }.ConnectionString;
        }

        /// <summary>
        /// Reports whether a connection can be opened: any exception from Open, such as a missing
        /// database or a refused login, becomes false instead of propagating, and the using block
        /// disposes the connection either way.
        /// </summary>
        public bool TryConnect(string connectionString)
        {
            var result = false;

            using (NpgsqlConnection c = new NpgsqlConnection(connectionString))
            {
                try
                {
                    c.Open();

                    result = true;
                }
                catch
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the database only when a connection to it fails, so for an existing database the
        /// call does nothing beyond that check. CREATE DATABASE cannot run over a connection to the
        /// database being created, so it is sent through a connection to the postgres database. The
        /// name is double-quoted, which keeps its case: a name MyDb yields a database named exactly
        /// MyDb.
        /// </summary>
        public void CreateDB(string connectionString, string dbName, params string[] auxData)
        {
            string cs = ChangeDBInConnectionString(connectionString, dbName);

            string csSys = (ChangeDBInConnectionString(connectionString, "postgres"));

            if (!TryConnect(cs))
            {
                using (NpgsqlConnection con = new NpgsqlConnection(csSys))
                {
                    con.Open();

                    NpgsqlCommand myCommand = new NpgsqlCommand(
                        string.Format("CREATE DATABASE {0}", Enquote(dbName)), con);

                    myCommand.ExecuteScalar();
                }
            }

            // Polls every 10 ms until the new database accepts connections; there is no time
            // limit, so the call returns only once a connection to it succeeds.
            while (!TryConnect(cs))
                System.Threading.Thread.Sleep(10);
        }

        /// <summary>
        /// Connects to the postgres database to issue the drop, because PostgreSQL does not let a
        /// session drop the database it is connected to.
        /// </summary>
        public void DropDB(string connectionString, string dbName, params string[] auxData)
        {
            string csSys = ChangeDBInConnectionString(connectionString, "postgres");

            using (NpgsqlConnection con = new NpgsqlConnection(csSys))
            {
                con.Open();

                NpgsqlCommand myCommand = new NpgsqlCommand(
                    string.Format("DROP DATABASE {0}", Enquote(dbName)), con);

                // PostgreSQL refuses to drop a database while other sessions are connected to it,
                // so this process's pooled connections are closed first. It throws if the
                // database does not exist.
                NpgsqlConnection.ClearAllPools();
                myCommand.ExecuteScalar();
            }
        }

        #endregion //CreateDB

        #region CreateTable, DropTable

        /// <summary>
        /// Returns whether a table of that exact name exists in the public schema. Names are
        /// compared as stored, and since tables are created with quoted names, a table created as
        /// Orders is not found under orders. The finally block closes the connection on both the
        /// true and the false path.
        /// </summary>
        public bool CheckTable(string connectionString, string tableName)
        {
            NpgsqlConnection connection = new NpgsqlConnection(connectionString);

            connection.Open();

            NpgsqlCommand new_command = new NpgsqlCommand(string.Format(@"SELECT 1
                                                                    FROM   information_schema.tables 
                                                                    WHERE  table_schema = 'public'
                                                                    AND    table_name = '{0}'",
                                                                        EscapeLiteral(tableName)), connection);

            try
            {
                // ExecuteScalar returns null when the query yields no row, which here means there
                // is no such table.
                if (new_command.ExecuteScalar() == null)
                    return false;
            }
            finally
            {
                connection.Close();
            }


            return true;
        }

        /// <summary>
        /// Tells whether the table holds at least one row; AddColumn uses it before adding a NOT
        /// NULL column.
        /// </summary>
        public bool TableContainsAnyRecord(string connectionString, string tableName)
        {
            using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
            {
                con.Open();

                NpgsqlCommand myCommand = new NpgsqlCommand(string.Format(@"SELECT COUNT(1)
                                                                    FROM   {0}", Enquote(tableName)), con);

                // COUNT returns a bigint in PostgreSQL, which Npgsql hands back as a long, hence
                // the cast before comparing with zero.
                if ((long)myCommand.ExecuteScalar() != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks for a column by table, name and data type in the public schema of the database
        /// named in the connection string. The type must be written in information_schema spelling,
        /// such as integer or character varying, and without length or precision; a short form such
        /// as varchar will not match.
        /// </summary>
        public bool TableContainsColumn(string connectionString, string tableName, string columnName, string columnType)
        {
            bool result = false;

            // The builder is used only to read the Database key, so the lookup is confined to the
            // catalog the connection points at.
            NpgsqlConnectionStringBuilder csb = new NpgsqlConnectionStringBuilder(connectionString);

            using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
            {
                con.Open();

                string cmdSt =
                    string.Format(@"SELECT C.COLUMN_NAME
                                                        FROM INFORMATION_SCHEMA.COLUMNS AS C
                                                        WHERE C.TABLE_NAME = '{0}' AND C.TABLE_SCHEMA='public' AND C.TABLE_CATALOG = '{3}'
                                                        AND C.COLUMN_NAME = '{1}' AND C.DATA_TYPE = '{2}'",
                                EscapeLiteral(tableName), EscapeLiteral(columnName), EscapeLiteral(columnType), EscapeLiteral(csb.Database));

                NpgsqlCommand myCommand = new NpgsqlCommand(cmdSt, con);

                if (myCommand.ExecuteScalar() != null) result = true;
            }

            return result;
        }

        /// <summary>
        /// Same lookup as the public overload but without the data type, so a column of that name
        /// counts whatever its type.
        /// </summary>
        private bool TableContainsColumn(string connectionString, string tableName, string columnName)
        {
            bool result = false;

            NpgsqlConnectionStringBuilder csb = new NpgsqlConnectionStringBuilder(connectionString);

            using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
            {
                con.Open();

                string cmdSt =
                    string.Format(@"SELECT C.COLUMN_NAME
                                                        FROM INFORMATION_SCHEMA.COLUMNS AS C
                                                        WHERE C.TABLE_NAME = '{0}' AND C.TABLE_SCHEMA='public' AND C.TABLE_CATALOG = '{2}'
                                                        AND C.COLUMN_NAME = '{1}'",
                                EscapeLiteral(tableName), EscapeLiteral(columnName), EscapeLiteral(csb.Database));

                NpgsqlCommand myCommand = new NpgsqlCommand(cmdSt, con);

                if (myCommand.ExecuteScalar() != null) result = true;
            }

            return result;
        }

        /// <summary>
        /// Finds a constraint of any kind by name on the table; the public overload calls it first
        /// so that it can return false early when the name is absent.
        /// </summary>
        private bool TableContainsConstraint(string connectionString, string tableName, string constraintName)
        {
            bool result = false;

            NpgsqlConnectionStringBuilder csb = new NpgsqlConnectionStringBuilder(connectionString);

            using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
            {
                con.Open();

                string cmdSt =
                    string.Format(@"SELECT TC.CONSTRAINT_NAME
                                                        FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS as TC
                                                        WHERE TC.TABLE_NAME = '{0}' AND TC.TABLE_SCHEMA='public' AND TC.TABLE_CATALOG = '{2}'
                                                        AND TC.CONSTRAINT_NAME = '{1}'",
                                EscapeLiteral(tableName), EscapeLiteral(constraintName), EscapeLiteral(csb.Database));

                NpgsqlCommand myCommand = new NpgsqlCommand(cmdSt, con);

                if (myCommand.ExecuteScalar() != null) result = true;
            }

            return result;
        }

        /// <summary>
        /// Decides whether the named constraint exists on the table and covers exactly the given
        /// fields. It reads the constraint's columns with their types and nullability, maps each
        /// one to a CLR type through the PostgreSQL type table, and compares the two lists after
        /// sorting both by field name, so the order of the fields passed in does not matter.
        /// </summary>
        public bool TableContainsConstraint(string connectionString, string tableName, string constraintName, IEnumerable<IFieldDescriptor> fields)
        {
            var tableFields = new List<IFieldDescriptor>();

            NpgsqlConnectionStringBuilder csb = new NpgsqlConnectionStringBuilder(connectionString);
            if (!TableContainsConstraint(connectionString, tableName, constraintName))
                return false;

            using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
            {
                con.Open();

                string cmdSt =
                    string.Format(
                        @"SELECT CCU.COLUMN_NAME, C.DATA_TYPE, C.IS_NULLABLE 
                                                    FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS CCU
					                                    INNER JOIN INFORMATION_SCHEMA.COLUMNS AS C
						                                    ON CCU.TABLE_CATALOG = C.TABLE_CATALOG AND CCU.TABLE_SCHEMA = C.TABLE_SCHEMA AND CCU.TABLE_NAME = C.TABLE_NAME AND CCU.COLUMN_NAME = C.COLUMN_NAME
                                                    WHERE CCU.TABLE_NAME = '{0}' AND CCU.TABLE_SCHEMA='public' AND CCU.TABLE_CATALOG = '{2}'
                                                    AND CCU.CONSTRAINT_NAME = '{1}'",
                        EscapeLiteral(tableName), EscapeLiteral(constraintName), EscapeLiteral(csb.Database));

                NpgsqlCommand myCommand = new NpgsqlCommand(cmdSt, con);

                NpgsqlDataReader reader = myCommand.ExecuteReader();

                while (reader.Read())
                {
                    string colName = (reader["COLUMN_NAME"] is DBNull ? string.Empty : (string)reader["COLUMN_NAME"]);
                    string colType = (reader["DATA_TYPE"] is DBNull ? string.Empty : (string)reader["DATA_TYPE"]);
                    // A missing IS_NULLABLE counts as nullable; otherwise YES in any letter case
                    // means nullable, and that choice decides whether the mapped CLR type is a
                    // nullable one.
                    bool isNullable = (reader["IS_NULLABLE"] is DBNull ? true : (string.Compare((string)reader["IS_NULLABLE"], "YES", StringComparison.OrdinalIgnoreCase) == 0));

                    Type type = Types.GetInstance(DBMSTypes.PostgreSQL).DBTypeName2CLRType(colType, isNullable);
                    tableFields.Add(new FieldDescriptor(type, colName));
                }
            }
            
            int count1 = fields.Count();
            int count2 = tableFields.Count;

            // Unequal counts settle the answer before the pairwise walk; with equal counts, the
            // loop below cannot stop early and leave items on one side unchecked.
            if (count1 != count2) return false;
            else
            {
                // Both sides are sorted by name so that columns pair up by name: for given fields
                // b, a and table columns a, b, the loop compares a with a and then b with b.
                var e1 = fields.OrderBy(fd => fd.FieldName).GetEnumerator();
                var e2 = tableFields.OrderBy(fd => fd.FieldName).GetEnumerator();

                while (e1.MoveNext() && e2.MoveNext())
                {
                    // The casts throw InvalidCastException if a descriptor is some other
                    // IFieldDescriptor implementation.
                    FieldDescriptor fd1 = (FieldDescriptor)e1.Current;
                    FieldDescriptor fd2 = (FieldDescriptor)e2.Current;

                    if (fd1 != fd2) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Creates the table with a single NOT NULL column, the first key column, and does nothing
        /// when the table already exists. Only AddPrimaryKeyConstraint calls it; that method then
        /// adds the other columns with ALTER TABLE. The type name comes from CLRType2DBTypeName
        /// with no length or precision suffix.
        /// </summary>
        private void CreateTable(string connectionString, string tableName, IFieldDescriptor fieldDescriptor)
        {
            string colName = fieldDescriptor.FieldName;
            string pgType = Types.GetInstance(DBMSTypes.PostgreSQL).CLRType2DBTypeName(fieldDescriptor.FieldType);


            if (!CheckTable(connectionString, tableName))
            {
                using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
                {
                    con.Open();
                    // The public. prefix places the table in the public schema that every lookup
                    // in this class searches, whatever the session's search_path is.
                    string cmdSt = string.Format(@"CREATE TABLE public.{0}(
	                                                            {1} {2} NOT NULL
                                                            )",
                                               Enquote(tableName), Enquote(colName), pgType);
                    NpgsqlCommand myCommand = new NpgsqlCommand(cmdSt, con);

                    myCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Builds a whole table from a row descriptor in an order that matters. The primary key
        /// comes first, and it creates the table from its first key column. Next come the plain
        /// fields through AddColumn, which does nothing unless the table exists. Each foreign key
        /// comes last and is added only if the table it references exists by then. First throws
        /// InvalidOperationException when the descriptor has no primary-key relation.
        /// </summary>
        public void CreateTable(string connectionString, IRowDescriptor structure)
        {
            var relDescriptor = (IPrimaryKeyDescriptor)structure.RelationDescriptors.First(r => r.RelationType == RelationType.PrimaryKey);

            // createTable is true only when the table is absent, so for an existing table the call
            // only adds any missing key columns and then the constraint.
            AddPrimaryKeyConstraint(connectionString, relDescriptor, !CheckTable(connectionString, relDescriptor.TableName));

            foreach (IFieldDescriptor fd in structure.FieldDescriptors)
                AddColumn(connectionString, relDescriptor.TableName, fd);

            var collection = structure.RelationDescriptors.Where(r => r.RelationType != RelationType.PrimaryKey);
            // The foreach casts every non-primary relation to IForeignKeyDescriptor, so a relation
            // of another kind throws InvalidCastException here.
            var temp = collection.ToList();
            foreach (IForeignKeyDescriptor rd in temp)
                AddForeignKeyConstraint(connectionString, rd);
        }

        /// <summary>
        /// Reads a table back into a row descriptor, with plain columns as fields and key columns
        /// inside relation descriptors. It returns null when the table does not exist. Union merges
        /// the foreign-key and primary-key descriptors and drops any duplicates by equality.
        /// </summary>
        public IRowDescriptor SelectTableStructure(string connectionString, string tableName)
        {
            if (!CheckTable(connectionString, tableName)) return null;

            var fields = CollectFields(connectionString, tableName);
            var relFKDescriptors = CollectFKRelations(connectionString, tableName);
            var relPKDescriptors = CollectPKRelations(connectionString, tableName);

            return new DynORM.ReferenceObjects.RowDescriptor(tableName, fields, relFKDescriptors.Union(relPKDescriptors).ToList());
        }

        /// <summary>
        /// Rebuilds primary-key descriptors from information_schema. Rows come ordered by
        /// constraint name and column position, so all the columns of one constraint are adjacent
        /// and a change of name starts a new descriptor. For a key on (a, b) named t_pk, row a
        /// creates the descriptor with a at key 0, and row b is appended through
        /// AddFieldDescInRelationDesc.
        /// </summary>
        private List<IRelationDescriptor> CollectPKRelations(string connectionString, string tableName)
        {
            var relationDescriptors = new List<IRelationDescriptor>();

            NpgsqlConnectionStringBuilder ncsb = new NpgsqlConnectionStringBuilder(connectionString);

            using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
            {
                con.Open();

                string cmdSt =
                    string.Format(@"SELECT tc.CONSTRAINT_NAME, ccu.COLUMN_NAME, c.DATA_TYPE, c.IS_NULLABLE, c.ORDINAL_POSITION
                                                        FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS as tc
                                                        JOIN INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE as ccu
	                                                        ON tc.CONSTRAINT_NAME = ccu.CONSTRAINT_NAME
                                                        JOIN INFORMATION_SCHEMA.COLUMNS as c
	                                                        ON c.TABLE_NAME = ccu.TABLE_NAME
	                                                        AND c.TABLE_SCHEMA = ccu.TABLE_SCHEMA
															AND c.TABLE_CATALOG = ccu.TABLE_CATALOG
	                                                        AND c.COLUMN_NAME = ccu.COLUMN_NAME
                                                        WHERE tc.TABLE_NAME = '{0}' AND tc.TABLE_SCHEMA='public' AND tc.TABLE_CATALOG = '{1}'
                                                        AND tc.CONSTRAINT_TYPE = 'PRIMARY KEY'
                                                        ORDER BY tc.CONSTRAINT_NAME, c.ORDINAL_POSITION",
                                EscapeLiteral(tableName), EscapeLiteral(ncsb.Database));

                NpgsqlCommand myCommand = new NpgsqlCommand(cmdSt, con);

                NpgsqlDataReader reader = myCommand.ExecuteReader();

                // cName holds the name of the constraint being built; starting from string.Empty
                // lets the first row open a new descriptor.
                string cName = string.Empty;
                PrimaryKeyDescriptor pkd = null;
                while (reader.Read())
                {
                    string colName = (reader["COLUMN_NAME"] is DBNull ? string.Empty : (string)reader["COLUMN_NAME"]);
                    string pgType = (reader["DATA_TYPE"] is DBNull ? string.Empty : (string)reader["DATA_TYPE"]);
                    // IS_NULLABLE is compared with YES exactly here, and a null counts as
                    // nullable.
                    bool nlble = (reader["IS_NULLABLE"] is DBNull ? true : ((string)reader["IS_NULLABLE"] == "YES" ? true : false));

                    Type colType = Types.GetInstance(DBMSTypes.PostgreSQL).DBTypeName2CLRType(pgType, nlble);
                    
                    IFieldDescriptor fd = new FieldDescriptor(colType, colName);

                    if (cName != (string)reader["CONSTRAINT_NAME"])
                    {
                        cName = (string)reader["CONSTRAINT_NAME"];
                        // The finished descriptor is stored before a new one replaces it; the last
                        // descriptor is stored after the loop ends.
                        if (pkd != null) relationDescriptors.Add(pkd);

                        IDictionary<int, IFieldDescriptor> fds = new Dictionary<int, IFieldDescriptor>();
                        fds.Add(0, fd);

                        pkd = new PrimaryKeyDescriptor(tableName, fds, cName);
                    }
                    else
                    {
                        // The helper's return value replaces pkd, so the extended descriptor
                        // carries on to the next row of the same constraint.
                        pkd = (PrimaryKeyDescriptor)ReferenceObjects.AuxRelation.AddFieldDescInRelationDesc(pkd, fd);
                    }                  
                }

                // Without this step the final constraint read would be lost; with no rows at all,
                // pkd stays null and the list is empty.
                if (pkd != null) relationDescriptors.Add(pkd);
            }

            return relationDescriptors;
        }

        /// <summary>
        /// Rebuilds foreign-key descriptors for the table. Each result row pairs one local column
        /// with the referenced column at the same ordinal position in the referenced key, so
        /// FOREIGN KEY (x, y) REFERENCES p (a, b) yields rows x with a and y with b. Rows are
        /// grouped into descriptors by constraint name as in CollectPKRelations.
        /// </summary>
        private List<IRelationDescriptor> CollectFKRelations(string connectionString, string tableName)
        {
            var relationDescriptors = new List<IRelationDescriptor>();

            NpgsqlConnectionStringBuilder ncsb = new NpgsqlConnectionStringBuilder(connectionString);

            using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
            {
                con.Open();

                string cmdSt = 
                    string.Format(@"SELECT  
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
                                                    WHERE KCU1.TABLE_NAME = '{0}' AND KCU1.TABLE_SCHEMA='public' AND KCU1.TABLE_CATALOG = '{1}'
                                                    ORDER BY FK_CONSTRAINT_NAME, FK_ORDINAL_POSITION",
                                EscapeLiteral(tableName), EscapeLiteral(ncsb.Database));

                NpgsqlCommand myCommand = new NpgsqlCommand(cmdSt, con);

                NpgsqlDataReader reader = myCommand.ExecuteReader();

                string cName = string.Empty;
                ForeignKeyDescriptor fkd = null;
                while (reader.Read())
                {
                    string colName = (reader["FK_COLUMN_NAME"] is DBNull ? string.Empty : (string)reader["FK_COLUMN_NAME"]);
                    string pgType = (reader["FK_COLUMN_DATA_TYPE"] is DBNull ? string.Empty : (string)reader["FK_COLUMN_DATA_TYPE"]);
                    // As for the primary key, only an exact YES or a null marks the column as
                    // nullable.
                    bool nlble = (reader["FK_COLUMN_IS_NULLABLE"] is DBNull ? true : ((string)reader["FK_COLUMN_IS_NULLABLE"] == "YES" ? true : false));

                    Type colType = Types.GetInstance(DBMSTypes.PostgreSQL).DBTypeName2CLRType(pgType, nlble);

                    IFieldDescriptor fd = new FieldDescriptor(colType, colName);

                    string relColName = (reader["REFERENCED_COLUMN_NAME"] is DBNull ? string.Empty : (string)reader["REFERENCED_COLUMN_NAME"]);
                    string relColPgType = (reader["REFERENCED_COLUMN_DATA_TYPE"] is DBNull ? string.Empty : (string)reader["REFERENCED_COLUMN_DATA_TYPE"]);
                    bool relColNlble = (reader["REFERENCED_COLUMN_IS_NULLABLE"] is DBNull ? true : ((string)reader["REFERENCED_COLUMN_IS_NULLABLE"] == "YES" ? true : false));
                    Type relColType = Types.GetInstance(DBMSTypes.PostgreSQL).DBTypeName2CLRType(relColPgType, relColNlble);

                    IFieldDescriptor relfd = new FieldDescriptor(relColType, relColName);

                    // The referenced table is read on every row but used only when a constraint's
                    // first row creates the descriptor; later rows of that constraint reference
                    // the same table.
                    string relTable = (reader["REFERENCED_TABLE_NAME"] is DBNull ? string.Empty : (string)reader["REFERENCED_TABLE_NAME"]);

                    
                    if (cName != (string)reader["FK_CONSTRAINT_NAME"])
                    {
                        cName = (string)reader["FK_CONSTRAINT_NAME"];
                        if (fkd != null) relationDescriptors.Add(fkd);

                        IDictionary<int, IFieldDescriptor> fds = new Dictionary<int, IFieldDescriptor>();
                        fds.Add(0, fd);
                        IDictionary<int, IFieldDescriptor> relFds = new Dictionary<int, IFieldDescriptor>();
                        relFds.Add(0, relfd);

                        // Local and referenced fields both start at key 0, so their indexes stay
                        // paired as later rows append to both sides together.
                        fkd = new ForeignKeyDescriptor(tableName, fds, relTable, relFds, cName);
                    }
                    else
                    {
                        fkd =
                            (ForeignKeyDescriptor)
                                ReferenceObjects.AuxRelation.AddFieldDescInRelationDesc(fkd, fd, relfd);
                    }
                }

                if (fkd != null) relationDescriptors.Add(fkd);
            }

            return relationDescriptors;
        }

        /// <summary>
        /// Reads the table's plain columns, leaving out every column that any key constraint uses,
        /// since those are described by the relation descriptors. Length, or precision and scale,
        /// travel as descriptor attributes so that AddColumn can recreate the same type.
        /// </summary>
        private List<IFieldDescriptor> CollectFields(string connectionString, string tableName)
        {
            var fields = new List<IFieldDescriptor>();

            NpgsqlConnectionStringBuilder csb = new NpgsqlConnectionStringBuilder(connectionString);

            using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
            {
                con.Open();
                string cmdSt =
                    string.Format(@"SELECT C.COLUMN_NAME, C.DATA_TYPE, C.IS_NULLABLE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE
                                                        FROM INFORMATION_SCHEMA.COLUMNS AS C
                                                        WHERE C.TABLE_NAME = '{0}' AND C.TABLE_SCHEMA='public' AND C.TABLE_CATALOG = '{1}'
                                                        AND NOT EXISTS (SELECT 1
				                                                        FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS CU
				                                                        WHERE CU.COLUMN_NAME = C.COLUMN_NAME
				                                                        AND CU.TABLE_CATALOG = C.TABLE_CATALOG
				                                                        AND CU.TABLE_SCHEMA = C.TABLE_SCHEMA
				                                                        AND CU.TABLE_NAME = C.TABLE_NAME)",
                                EscapeLiteral(tableName), EscapeLiteral(csb.Database));

                NpgsqlCommand myCommand = new NpgsqlCommand(cmdSt, con);

                NpgsqlDataReader reader = myCommand.ExecuteReader();

                while (reader.Read())
                {
                    string colType = (reader["DATA_TYPE"] is DBNull ? string.Empty : (string)reader["DATA_TYPE"]);
                    string colName = (reader["COLUMN_NAME"] is DBNull ? string.Empty : (string)reader["COLUMN_NAME"]);
                    bool isNullable = reader["IS_NULLABLE"] is DBNull
                        ? true
                        : ((string) reader["IS_NULLABLE"] == "YES" ? true : false);

                    // For varchar the single attribute is the length; a varchar declared without a
                    // length reports NULL here and gets 128.
                    if (colType == "character varying")
                    {
                        object[] attributes = {
                            reader["CHARACTER_MAXIMUM_LENGTH"] is DBNull
                                ? DEFAULT_CHARACTER_MAXIMUM_LENGTH
                                : (int) reader["CHARACTER_MAXIMUM_LENGTH"]
                        };

                        fields.Add(new FieldDescriptor(
                            Types.GetInstance(DBMSTypes.PostgreSQL)
                                .DBTypeName2CLRType(colType, isNullable), colName, attributes));
                    }
                    else if (colType == "numeric")
                    {
                        // For numeric the attributes are precision then scale: numeric(10, 2)
                        // gives {10, 2}, and a numeric declared with neither gives {15, 3}.
                        object[] attributes = {
                            reader["NUMERIC_PRECISION"] is DBNull
                                ? DEFAULT_NUMERIC_PRECISION
                                : (int) reader["NUMERIC_PRECISION"],
                            reader["NUMERIC_SCALE"] is DBNull
                                ? DEFAULT_NUMERIC_SCALE
                                : (int) reader["NUMERIC_SCALE"]
                        };

                        fields.Add(new FieldDescriptor(
                            Types.GetInstance(DBMSTypes.PostgreSQL)
                                .DBTypeName2CLRType(colType, isNullable), colName, attributes));
                    }
                    else
                        fields.Add(new FieldDescriptor(
                            Types.GetInstance(DBMSTypes.PostgreSQL)
                                .DBTypeName2CLRType(colType, isNullable), colName));
                }
            }
                
            return fields;
        }

        /// <summary>
        /// Adds one column to an existing table and does nothing when the table is missing. The CLR
        /// type, unwrapped from Nullable, is mapped by name to a PostgreSQL type, and a length or a
        /// precision and scale are appended from the field's attributes. A nullable CLR type gives
        /// a NULL column and any other type a NOT NULL one.
        /// </summary>
        public void AddColumn(string connectionString, string tableName, IFieldDescriptor fieldDesc)
        {
            if (CheckTable(connectionString, tableName))
            {
                using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
                {
                    con.Open();

                    // The mapping uses the underlying type's name, so int and int? both look up
                    // Int32; nullability is decided separately below.
                    string typeName = Nullable.GetUnderlyingType(fieldDesc.FieldType) == null ? fieldDesc.FieldType.Name : Nullable.GetUnderlyingType(fieldDesc.FieldType).Name;
                    string colType = Types.GetInstance(DBMSTypes.PostgreSQL)
                                                .CLRTypeName2DBTypeName(typeName);

                    if (colType == "varchar")
                    {
                        // A single attribute is taken as the length, e.g. varchar(50). Anything
                        // else gives varchar(128).
                        if (fieldDesc.Attributes.Count() == 1)
                            colType += string.Format("({0})", fieldDesc.Attributes[0]);
                        else
                            colType += string.Format("({0})", DEFAULT_CHARACTER_MAXIMUM_LENGTH);
                    }
                    if (colType == "numeric")
                    {
                        // Two attributes are read as precision and scale, so {10, 2} gives
                        // numeric(10, 2); any other count gives numeric(15, 3).
                        if (fieldDesc.Attributes.Count() == 2)
                            colType += string.Format("({0}, {1})", fieldDesc.Attributes[0], fieldDesc.Attributes[1]);
                        else
                            colType += string.Format("({0}, {1})", DEFAULT_NUMERIC_PRECISION, DEFAULT_NUMERIC_SCALE);

                    }

                    string columnOption = Types.IsCLRTypeNullable(fieldDesc.FieldType) ? "NULL" : "NOT NULL";
                    // PostgreSQL rejects a NOT NULL column without a default on a table that
                    // already has rows, because those rows would hold NULL in it, so in that case
                    // the method returns without adding the column. The row check opens a second
                    // connection while con is still open.
                    if (TableContainsAnyRecord(connectionString, tableName) && !Types.IsCLRTypeNullable(fieldDesc.FieldType))
                        return;

                    string cmdSt =
                        string.Format(@"ALTER TABLE public.{0} ADD
	                                                        {1} {2} {3}",
                            Enquote(tableName), Enquote(fieldDesc.FieldName), colType, columnOption);

                    NpgsqlCommand myCommand = new NpgsqlCommand(cmdSt, con);

                    myCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Drops the column by name when the table exists; a missing table makes the call a no-op,
        /// while a missing column makes PostgreSQL raise an error.
        /// </summary>
        public void DropColumn(string connectionString, string tableName, IFieldDescriptor fieldDesc)
        {
            if (CheckTable(connectionString, tableName))
            {
                using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
                {
                    con.Open();

                    string cmdSt = string.Format(@"ALTER TABLE public.{0} DROP COLUMN {1}",
                                               Enquote(tableName), Enquote(fieldDesc.FieldName));

                    NpgsqlCommand myCommand = new NpgsqlCommand(cmdSt, con);

                    myCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Checks for the column by name only, in the public schema of the connected database; the
        /// constraint methods use it so that they add only the columns that are not yet present.
        /// </summary>
        private bool IsContainColumn(string connectionString, string tableName, IFieldDescriptor fieldDesc)
        {
            NpgsqlConnectionStringBuilder csb = new NpgsqlConnectionStringBuilder(connectionString);

            using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
            {
                con.Open();
                string cmdSt =
                    string.Format(@"SELECT 1
                                                        FROM INFORMATION_SCHEMA.COLUMNS AS C
                                                        WHERE C.TABLE_NAME = '{0}' AND C.TABLE_SCHEMA='public' AND C.TABLE_CATALOG = '{1}'
														AND C.COLUMN_NAME = '{2}'",
                                EscapeLiteral(tableName), EscapeLiteral(csb.Database), EscapeLiteral(fieldDesc.FieldName));

                NpgsqlCommand myCommand = new NpgsqlCommand(cmdSt, con);

                object result = myCommand.ExecuteScalar();

                if (result == null) return false;
            }

            return true;
        }

        /// <summary>
        /// Drops the table when it exists. Without CASCADE, PostgreSQL refuses the drop while a
        /// foreign key in another table still references it.
        /// </summary>
        public void DropTable(string connectionString, string tableName)
        {
            if (!CheckTable(connectionString, tableName)) return;

            NpgsqlConnection con = new NpgsqlConnection(connectionString);
            NpgsqlCommand myCommand = null;
            NpgsqlDataReader dr = null;
            try
            {
                con.Open();

                myCommand = new NpgsqlCommand(string.Format("DROP TABLE {0}", Enquote(tableName)), con);
                myCommand.ExecuteNonQuery();
            }
            finally
            {
                if (dr != null) dr.Dispose();
                if (myCommand != null) myCommand.Dispose();
                if (con != null) con.Dispose();
            }
        }

        /// <summary>
        /// Adds a named foreign key. Local and referenced columns are listed in key order so that
        /// their positions match: keys {0: a, 1: b} and {0: x, 1: y} give FOREIGN KEY ("a", "b")
        /// REFERENCES ("x", "y"). Missing local columns are added first, but referenced columns are
        /// not. When either table is absent, no constraint is added and no error is raised.
        /// </summary>
        public void AddForeignKeyConstraint(string connectionString, IForeignKeyDescriptor rd)
        {
            if (rd.RelationType == RelationType.PrimaryKey)
                throw new Exception("Primary key constraint can be added by means of this method. Use AddPrimaryKeyConstraint instead.");

            string refGrpStr = rd.TableName;
            string refToGrpStr = rd.RelatedTableName;

            string refColsStr = string.Empty;
            foreach (var kv in rd.FieldDescriptors.OrderBy(kv => kv.Key))
            {
                refColsStr = refColsStr == string.Empty ? Enquote(kv.Value.FieldName) : refColsStr + ", " + Enquote(kv.Value.FieldName);
                // AddColumn skips a table that does not exist, so when the local table is missing
                // nothing is added here, and the check below skips the constraint too.
                if (!IsContainColumn(connectionString, rd.TableName, kv.Value))
                    AddColumn(connectionString, refGrpStr, kv.Value);
            }

            string refToColsStr = string.Empty;
            foreach (var kv in rd.RelatedFieldDescriptors.OrderBy(kv => kv.Key))
                refToColsStr = refToColsStr == string.Empty ? Enquote(kv.Value.FieldName) : refToColsStr + ", " + Enquote(kv.Value.FieldName);

            // PostgreSQL also requires the referenced columns to form a primary key or unique
            // constraint and raises an error from ExecuteNonQuery when they do not.
            if (CheckTable(connectionString, refGrpStr) && CheckTable(connectionString, refToGrpStr))
            {
                using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
                {
                    con.Open();
 
                    string cmdStr = string.Format(@"ALTER TABLE public.{0} ADD CONSTRAINT {4} FOREIGN KEY({2})
                                                                              REFERENCES public.{1} ({3})",
                                                           Enquote(refGrpStr), Enquote(refToGrpStr), refColsStr, refToColsStr, Enquote(rd.Name));

                    NpgsqlCommand myCommand = new NpgsqlCommand(cmdStr, con);

                    myCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Drops a constraint of any kind by name, since ALTER TABLE DROP CONSTRAINT does not
        /// depend on the kind; DropPrimaryKeyConstraint relies on that. Nothing happens when the
        /// table is missing.
        /// </summary>
        public void DropForeignKeyConstraint(string connectionString, IRelationDescriptor rd)
        {
            if (CheckTable(connectionString, rd.TableName))
            {
                using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
                {
                    con.Open();

                    string cmdStr = string.Format(@"ALTER TABLE public.{0} DROP CONSTRAINT {1}",
                                                                Enquote(rd.TableName), Enquote(rd.Name));

                    NpgsqlCommand myCommand = new NpgsqlCommand(cmdStr, con);

                    myCommand.ExecuteNonQuery();
                }
            }
        }
        

        /// <summary>
        /// Adds a named primary key, creating the table first when asked. Columns are read by key
        /// from 0 up to Count minus 1, so the dictionary must hold exactly those keys; a gap throws
        /// KeyNotFoundException. With createTable set and no table yet, column 0 creates the table
        /// and the others are added; otherwise each missing column is added.
        /// </summary>
        public void AddPrimaryKeyConstraint(string connectionString, IPrimaryKeyDescriptor pkd, bool createTable)
        {
            string refGrpStr = pkd.TableName;

            string refColsStr = string.Empty;
            for (int i = 0; i < pkd.FieldDescriptors.Count; i++)
            {
                IFieldDescriptor fd = pkd.FieldDescriptors[i];
                refColsStr = refColsStr == string.Empty ? Enquote(fd.FieldName) : refColsStr + ", " + Enquote(fd.FieldName);
                // PostgreSQL marks primary-key columns NOT NULL when the constraint is added, and
                // the constraint fails if a column already holds nulls.
                if (i == 0 && createTable && !CheckTable(connectionString, refGrpStr))
                    CreateTable(connectionString, refGrpStr, fd);
                else
                {
                    if (!IsContainColumn(connectionString, pkd.TableName, fd)) 
                        AddColumn(connectionString, refGrpStr, fd);
                }
            }
            
            using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
            {
                con.Open();

                // The column list keeps key order, so keys {0: id, 1: part} yield PRIMARY KEY
                // ("id", "part").
                string cmdStr = string.Format(@"ALTER TABLE public.{0} ADD  
                                                    CONSTRAINT {2} PRIMARY KEY 
                                                ({1})",
                                                    Enquote(refGrpStr), refColsStr, Enquote(pkd.Name));

                NpgsqlCommand myCommand = new NpgsqlCommand(cmdStr, con);

                myCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Delegates to DropForeignKeyConstraint, which drops a constraint of any kind by its name.
        /// </summary>
        public void DropPrimaryKeyConstraint(string connectionString, IPrimaryKeyDescriptor pkd)
        {
            DropForeignKeyConstraint(connectionString, pkd);
        }
        
        #endregion //CreateTable

        #region DeleteRow, AddRow, UpdateRow

        /// <summary>
        /// Deletes the rows matching every primary-key field and returns true when at least one row
        /// was removed. Each field adds "name" = literal, joined by AND, with the literal formatted
        /// by type: id 5 and code x give "id" = 5 AND "code" = 'x'.
        /// </summary>
        public bool DeleteRow(string connectionString, IPrimaryKey pk)
        {
            bool result = false;

            NpgsqlConnection con = new NpgsqlConnection(connectionString);
            NpgsqlCommand myCommand = null;
            NpgsqlDataReader dr = null;

            string strWhere = string.Empty;
            foreach (var fSt in from fks in pk.Fields select fks.Value)
            {
                strWhere = strWhere == string.Empty ? Enquote(fSt.FieldName) + " = " : strWhere + " AND " + Enquote(fSt.FieldName) + " = ";

                if (fSt.FieldValue != null)
                {
                    if (fSt.FieldType == typeof (short) || fSt.FieldType == Types.GetCLRNullableType(typeof (short)) || fSt.FieldType == typeof (int) ||
                        fSt.FieldType == Types.GetCLRNullableType(typeof (int)) || fSt.FieldType == typeof (long) || fSt.FieldType == Types.GetCLRNullableType(typeof (long)))
                        strWhere += string.Format("{0}", fSt.FieldValue.ToString());
                    // Floating-point and decimal values are printed with en-GB, whose decimal
                    // separator is a dot, so 2.5 stays 2.5 instead of becoming 2,5 as under
                    // cultures that use a comma.
                    if (fSt.FieldType == typeof (double) || fSt.FieldType == Types.GetCLRNullableType(typeof (double)))
                        strWhere += string.Format("{0}", ((double) fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                    if (fSt.FieldType == typeof (float) || fSt.FieldType == Types.GetCLRNullableType(typeof (float)))
                        strWhere += string.Format("{0}", ((float)fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                    if (fSt.FieldType == typeof(decimal) || fSt.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                        strWhere += string.Format("{0}", ((decimal)fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                    // Strings, booleans, dates and Guids are written as quoted literals of their
                    // text (LiteralText), with quotes escaped.
                    if (fSt.FieldType == typeof (string) || fSt.FieldType == typeof (bool) || fSt.FieldType == Types.GetCLRNullableType(typeof (bool)) ||
                        fSt.FieldType == typeof (DateTime) || fSt.FieldType == Types.GetCLRNullableType(typeof (DateTime)) ||
                        fSt.FieldType == typeof (Guid) || fSt.FieldType == Types.GetCLRNullableType(typeof (Guid)))
                        strWhere += string.Format("'{0}'", EscapeLiteral(LiteralText(fSt.FieldValue)));

                }
                else
                    strWhere += "NULL";
            }


            try
            {
                con.Open();

                myCommand = new NpgsqlCommand(
                    string.Format("DELETE FROM {0} WHERE {1}", Enquote(pk.TableName), strWhere), con);

                // ExecuteNonQuery returns the number of rows deleted; zero means no row matched
                // the key.
                int rowAffected = myCommand.ExecuteNonQuery();
                if (rowAffected > 0)
                    result = true;
            }
            finally
            {
                if (dr != null) dr.Dispose();
                if (myCommand != null) myCommand.Dispose();
                if (con != null) con.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Finds the row's primary-key relation and deletes by it; the cast through object turns
        /// the relation into the concrete PrimaryKey type.
        /// </summary>
        public bool DeleteRow(string connectionString, IRow row)
        {
            var pk =
                (PrimaryKey)(object)
                row.Relations.FirstOrDefault(r => r.RelationType == RelationType.PrimaryKey);

            return DeleteRow(connectionString, pk);
        }

        /// <summary>
        /// Inserts one row, listing plain fields first and then the key fields of every relation,
        /// each name paired with its literal. A column shared by several relations, such as one
        /// that is in both the primary key and a foreign key, is written once because of the Equals
        /// check. For field name x and key id 1 the statement is INSERT INTO "t" ("name","id")
        /// VALUES ('x',1).
        /// </summary>
        public void AddRow(string connectionString, IRow row)
        {
            using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
            {
                con.Open();

                // The table name comes from the primary-key relation; First throws
                // InvalidOperationException when the row has none.
                string tableName =
                    row.Relations.First(r => r.RelationType == RelationType.PrimaryKey).TableName;

                string strFields = string.Empty;
                string strValues = string.Empty;

                foreach (var fSt in row.Fields)
                {
                    strFields = strFields + Enquote(fSt.FieldName) + ",";
                    if (fSt.FieldValue != null)
                    {
                        if (fSt.FieldType == typeof (short) || fSt.FieldType == Types.GetCLRNullableType(typeof (short)) ||
                            fSt.FieldType == typeof (int) || fSt.FieldType == Types.GetCLRNullableType(typeof (int)) ||
                            fSt.FieldType == typeof (long) || fSt.FieldType == Types.GetCLRNullableType(typeof (long)))
                            strValues += string.Format("{0},", fSt.FieldValue.ToString());
                        if (fSt.FieldType == typeof (double) || fSt.FieldType == Types.GetCLRNullableType(typeof (double)))
                            strValues += string.Format("{0},", ((double) fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                        if (fSt.FieldType == typeof (float) || fSt.FieldType == Types.GetCLRNullableType(typeof (float)))
                            strValues += string.Format("{0},", ((float)fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                        if (fSt.FieldType == typeof(decimal) || fSt.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                            strValues += string.Format("{0},", ((decimal)fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                        if (fSt.FieldType == typeof (string) || fSt.FieldType == typeof (bool) || fSt.FieldType == Types.GetCLRNullableType(typeof (bool)) ||
                            fSt.FieldType == typeof (DateTime) || fSt.FieldType == Types.GetCLRNullableType(typeof (DateTime)) ||
                            fSt.FieldType == typeof (Guid) || fSt.FieldType == Types.GetCLRNullableType(typeof (Guid)))
                            strValues += string.Format("'{0}',", EscapeLiteral(LiteralText(fSt.FieldValue)));

                    }
                    else
                    {
                        strValues += "NULL,";
                    }
                }

                var fSts = new List<IField>();
                foreach (IRelation relation in row.Relations)
                    foreach (
                        var fSt in

                            from fks in relation.Fields select fks.Value)
                    {
                        // Only relation fields are compared here, because plain fields are never
                        // added to fSts.
                        if (fSts.Exists(f => f.Equals(fSt))) continue;
                        fSts.Add(fSt);
                        strFields = strFields + Enquote(fSt.FieldName) + ",";
                        if (fSt.FieldValue != null)
                        {
                            if (fSt.FieldType == typeof(short) || fSt.FieldType == Types.GetCLRNullableType(typeof(short)) ||
                                fSt.FieldType == typeof(int) || fSt.FieldType == Types.GetCLRNullableType(typeof(int)) ||
                                fSt.FieldType == typeof(long) || fSt.FieldType == Types.GetCLRNullableType(typeof(long)))
                                strValues += string.Format("{0},", fSt.FieldValue.ToString());
                            if (fSt.FieldType == typeof(double) || fSt.FieldType == Types.GetCLRNullableType(typeof(double)))
                                strValues += string.Format("{0},", ((double)fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                            if (fSt.FieldType == typeof(float) || fSt.FieldType == Types.GetCLRNullableType(typeof(float)))
                                strValues += string.Format("{0},", ((float)fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                            if (fSt.FieldType == typeof(decimal) || fSt.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                                strValues += string.Format("{0},", ((decimal)fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                            if (fSt.FieldType == typeof(string) || fSt.FieldType == typeof(bool) || fSt.FieldType == Types.GetCLRNullableType(typeof(bool)) ||
                                fSt.FieldType == typeof(DateTime) || fSt.FieldType == Types.GetCLRNullableType(typeof(DateTime)) ||
                                fSt.FieldType == typeof(Guid) || fSt.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                                strValues += string.Format("'{0}',", EscapeLiteral(LiteralText(fSt.FieldValue)));

                        }
                        else
                        {
                            strValues += "NULL,";
                        }
                    }
                // Every name and every value was written with a trailing comma, which is trimmed
                // from both lists before they go into the statement.
                char[] charsToTrim = {',', ' '};

                strFields = strFields.TrimEnd(charsToTrim);
                strValues = strValues.TrimEnd(charsToTrim);
                

                string sqlCmd = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", Enquote(tableName), strFields, strValues);

                NpgsqlCommand myCommand = new NpgsqlCommand(sqlCmd, con);

                myCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates the row found by its primary key. The WHERE clause is built from the primary-key
        /// fields as in DeleteRow, and SET lists the foreign-key fields, each once, followed by the
        /// plain fields. Fields a = 1 and key id = 7 give UPDATE public."t" SET "a" = 1 WHERE "id"
        /// = 7.
        /// </summary>
        public void UpdateRow(string connectionString, IRow row)
        {
            var pk =
                (PrimaryKey)(object)row.Relations.First(r => r.RelationType == RelationType.PrimaryKey);

            string tableName = pk.TableName;

            string strWhere = string.Empty;

            foreach (var fSt in from fks in pk.Fields select fks.Value)
            {
                strWhere = strWhere == string.Empty ? Enquote(fSt.FieldName) + " = " : strWhere + " AND " + Enquote(fSt.FieldName) + " = ";

                if (fSt.FieldValue != null)
                {
                    if (fSt.FieldType == typeof (short) || fSt.FieldType == Types.GetCLRNullableType(typeof (short)) ||
                        fSt.FieldType == typeof (int) || fSt.FieldType == Types.GetCLRNullableType(typeof (int)) ||
                        fSt.FieldType == typeof (long) || fSt.FieldType == Types.GetCLRNullableType(typeof (long)))
                        strWhere += string.Format("{0}", fSt.FieldValue.ToString());
                    if (fSt.FieldType == typeof (double) || fSt.FieldType == Types.GetCLRNullableType(typeof (double)))
                        strWhere += string.Format("{0}", ((double) fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                    if (fSt.FieldType == typeof (float) || fSt.FieldType == Types.GetCLRNullableType(typeof (float)))
                        strWhere += string.Format("{0}", ((float)fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                    if (fSt.FieldType == typeof(decimal) || fSt.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                        strWhere += string.Format("{0}", ((decimal)fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                    if (fSt.FieldType == typeof (string) || fSt.FieldType == typeof (bool) || fSt.FieldType == Types.GetCLRNullableType(typeof (bool)) ||
                        fSt.FieldType == typeof (DateTime) || fSt.FieldType == Types.GetCLRNullableType(typeof (DateTime)) ||
                        fSt.FieldType == typeof (Guid) || fSt.FieldType == Types.GetCLRNullableType(typeof (Guid)))
                        strWhere += string.Format("'{0}'", EscapeLiteral(LiteralText(fSt.FieldValue)));

                }
                else
                    strWhere += "NULL";
            }

            var fSts = new List<IField>();
            string strSet = string.Empty;

            // Non-primary relations supply their fields to SET, and a field shared by two foreign
            // keys is written once.
            foreach (var rel in row.Relations.Where(r => r.RelationType != RelationType.PrimaryKey).ToList())
                foreach (
                   var fSt in

                        from fks in rel.Fields select fks.Value)
                {
                    if (fSts.Exists(f => f.Equals(fSt))) continue;
                    fSts.Add(fSt);
                    strSet = strSet == string.Empty ? Enquote(fSt.FieldName) : strSet + ", " + Enquote(fSt.FieldName);
                    if (fSt.FieldValue != null)
                    {
                        if (fSt.FieldType == typeof(short) || fSt.FieldType == Types.GetCLRNullableType(typeof(short)) ||
                            fSt.FieldType == typeof(int) || fSt.FieldType == Types.GetCLRNullableType(typeof(int)) ||
                            fSt.FieldType == typeof(long) || fSt.FieldType == Types.GetCLRNullableType(typeof(long)))
                            strSet += string.Format(" = {0}", fSt.FieldValue.ToString());
                        if (fSt.FieldType == typeof(double) || fSt.FieldType == Types.GetCLRNullableType(typeof(double)))
                            strSet += string.Format(" = {0}", ((double)fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                        if (fSt.FieldType == typeof(float) || fSt.FieldType == Types.GetCLRNullableType(typeof(float)))
                            strSet += string.Format(" = {0}", ((float)fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                        if (fSt.FieldType == typeof(decimal) || fSt.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                            strSet += string.Format(" = {0}", ((decimal)fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                        if (fSt.FieldType == typeof(string) || fSt.FieldType == typeof(bool) || fSt.FieldType == Types.GetCLRNullableType(typeof(bool)) ||
                            fSt.FieldType == typeof(DateTime) || fSt.FieldType == Types.GetCLRNullableType(typeof(DateTime)) ||
                            fSt.FieldType == typeof(Guid) || fSt.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                            strSet += string.Format(" = '{0}'", EscapeLiteral(LiteralText(fSt.FieldValue)));

                    }
                    else
                        strSet += " = NULL";
                }
            // Plain fields follow the relation fields, each as "name" = literal, joined to the
            // list with a comma.
            foreach (var fSt in row.Fields)
            {
                strSet = strSet == string.Empty ? Enquote(fSt.FieldName) : strSet + ", " + Enquote(fSt.FieldName);
                if (fSt.FieldValue != null)
                {
                    if (fSt.FieldType == typeof (short) || fSt.FieldType == Types.GetCLRNullableType(typeof (short)) ||
                        fSt.FieldType == typeof (int) || fSt.FieldType == Types.GetCLRNullableType(typeof (int)) ||
                        fSt.FieldType == typeof (long) || fSt.FieldType == Types.GetCLRNullableType(typeof (long)))
                        strSet += string.Format(" = {0}", fSt.FieldValue.ToString());
                    if (fSt.FieldType == typeof (double) || fSt.FieldType == Types.GetCLRNullableType(typeof (double)))
                        strSet += string.Format(" = {0}", ((double) fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                    if (fSt.FieldType == typeof (float) || fSt.FieldType == Types.GetCLRNullableType(typeof (float)))
                        strSet += string.Format(" = {0}", ((float)fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                    if (fSt.FieldType == typeof(decimal) || fSt.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                        strSet += string.Format(" = {0}", ((decimal)fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                    if (fSt.FieldType == typeof (string) || fSt.FieldType == typeof (bool) || fSt.FieldType == Types.GetCLRNullableType(typeof (bool)) ||
                        fSt.FieldType == typeof (DateTime) || fSt.FieldType == Types.GetCLRNullableType(typeof (DateTime)) ||
                        fSt.FieldType == typeof (Guid) || fSt.FieldType == Types.GetCLRNullableType(typeof (Guid)))
                        strSet += string.Format(" = '{0}'", EscapeLiteral(LiteralText(fSt.FieldValue)));

                }
                else
                    strSet += " = NULL";
            }

            using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
            {
                con.Open();

                string cmdSt = string.Format(@"UPDATE public.{0}
                                    SET {1}
                                    WHERE {2}",
                                Enquote(tableName), strSet, strWhere);

                NpgsqlCommand myCommand = new NpgsqlCommand(cmdSt, con);

                myCommand.ExecuteNonQuery();
            }
        }

        #endregion //DeleteRow, AddRow, UpdateRow

        #region SelectRow, SelectRows

        /// <summary>
        /// Gets row from table by PK
        /// </summary>
        public IRow SelectRow(string connectionString, IPrimaryKey pk)
        {
            // The result stays null both when the table is missing and when no row matches the
            // key.
            IRow row = null;

            // The stored table structure, not the key passed in, decides which columns are read
            // and how the result row is rebuilt.
            IRowDescriptor rowDescriptor = SelectTableStructure(connectionString, pk.TableName);
            if (rowDescriptor == null) return row;

            string strWhere = string.Empty;
            foreach (var fSt in from fks in pk.Fields select fks.Value)
            {
                strWhere = strWhere == string.Empty ? Enquote(fSt.FieldName) + " = " : strWhere + " AND " + Enquote(fSt.FieldName) + " = ";

                if (fSt.FieldValue != null)
                {
                    if (fSt.FieldType == typeof (short) || fSt.FieldType == Types.GetCLRNullableType(typeof (short)) ||
                        fSt.FieldType == typeof (int) || fSt.FieldType == Types.GetCLRNullableType(typeof (int)) ||
                        fSt.FieldType == typeof (long) || fSt.FieldType == Types.GetCLRNullableType(typeof (long)))
                        strWhere += string.Format("{0}", fSt.FieldValue.ToString());
                    if (fSt.FieldType == typeof (double) || fSt.FieldType == Types.GetCLRNullableType(typeof (double)))
                        strWhere += string.Format("{0}", ((double) fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                    if (fSt.FieldType == typeof (float) || fSt.FieldType == Types.GetCLRNullableType(typeof (float)))
                        strWhere += string.Format("{0}", ((float)fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                    if (fSt.FieldType == typeof(decimal) || fSt.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                        strWhere += string.Format("{0}", ((decimal)fSt.FieldValue).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                    if (fSt.FieldType == typeof (string) || fSt.FieldType == typeof (bool) || fSt.FieldType == Types.GetCLRNullableType(typeof (bool)) ||
                        fSt.FieldType == typeof (DateTime) || fSt.FieldType == Types.GetCLRNullableType(typeof (DateTime)) ||
                        fSt.FieldType == typeof (Guid) || fSt.FieldType == Types.GetCLRNullableType(typeof (Guid)))
                        strWhere += string.Format("'{0}'", EscapeLiteral(LiteralText(fSt.FieldValue)));

                }
                else
                    strWhere += "NULL";
            }

            // The select list names the relation columns in key order and then the plain columns;
            // values are read back by name below, so a column listed twice still reads the same
            // value.
            string relFieldCollection = string.Empty;
            foreach (var rd in rowDescriptor.RelationDescriptors)
            {
                IRelationDescriptor relationDescriptor = rd;
                foreach (var fd in from kv in relationDescriptor.FieldDescriptors.OrderBy(kv => kv.Key) select kv.Value)
                {
                    relFieldCollection =relFieldCollection == string.Empty ? Enquote(fd.FieldName) : relFieldCollection + ", " + Enquote(fd.FieldName);
                }
            }

            foreach (var fieldDescriptor in rowDescriptor.FieldDescriptors)
            {
                relFieldCollection = relFieldCollection == string.Empty ? Enquote(fieldDescriptor.FieldName) : relFieldCollection + ", " + Enquote(fieldDescriptor.FieldName);
            }

            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                conn.Open();
                string cmdSt = string.Format(@"SELECT {2} FROM {0} WHERE {1}", Enquote(pk.TableName),
                    strWhere, relFieldCollection);
                NpgsqlCommand myCommand = new NpgsqlCommand(cmdSt, conn);

                NpgsqlDataReader reader = myCommand.ExecuteReader();

                // Only the first matching row is read.
                if (reader.Read())
                {
                    var fields = new List<IField>();
                    var relations = new List<IRelation>();

                    foreach (var rd in rowDescriptor.RelationDescriptors)
                    {
                        IRelationDescriptor relationDescriptor = rd;
                        IDictionary<int, IField> fds = new Dictionary<int, IField>();
                        IDictionary<int, IField> relFds = new Dictionary<int, IField>();
                        // Primary-key fields are read by index from 0 to Count minus 1, the
                        // numbering the descriptors give their fields.
                        if (relationDescriptor.RelationType == RelationType.PrimaryKey)
                        {
                            for (int i = 0; i < relationDescriptor.FieldDescriptors.Count; i++)
                            {
                                IFieldDescriptor fd = relationDescriptor.FieldDescriptors[i];
                                fds.Add(i, new DynORM.ValueObjects.Field(fd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                            }

                            relations.Add(new PrimaryKey(relationDescriptor.TableName, fds, relationDescriptor.Name));
                        }
                        else if (relationDescriptor.RelationType == RelationType.ForeignKey)
                        {
                            for (int i = 0; i < relationDescriptor.FieldDescriptors.Count; i++)
                            {
                                IFieldDescriptor fd = relationDescriptor.FieldDescriptors[i];
                                IFieldDescriptor relFd =
                                    ((IForeignKeyDescriptor)relationDescriptor).RelatedFieldDescriptors[i];
                                fds.Add(i, new DynORM.ValueObjects.Field(fd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                                // The referenced side takes the value of the local column, since a
                                // foreign key holds the same value as the key it points to in the
                                // referenced row.
                                relFds.Add(i, new DynORM.ValueObjects.Field(relFd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                            }
                            relations.Add(new ForeignKey(relationDescriptor.TableName, fds, ((IForeignKeyDescriptor)relationDescriptor).RelatedTableName, relFds, relationDescriptor.Name));
                        }
                    }
                    foreach (var fieldDescriptor in rowDescriptor.FieldDescriptors)
                    {
                        IFieldDescriptor fd = fieldDescriptor;
                        fields.Add(new DynORM.ValueObjects.Field(fd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                    }

                    row = new DynORM.ReferenceObjects.Row(fields, relations);
                }
            }

            return row;
        }

        /// <summary>
        /// Reads every row of the table into Row objects built the same way as in SelectRow. It
        /// returns null when the table does not exist and an empty list when the table has no rows.
        /// </summary>
        public IEnumerable<IRow> SelectRows(string connectionString, string tableName)
        {
            var res = new List<IRow>();

            IRowDescriptor rowDescriptor = SelectTableStructure(connectionString, tableName);
            if (rowDescriptor == null) return null;

            string strFields = string.Empty;
            foreach (var rd in rowDescriptor.RelationDescriptors)
            {
                IRelationDescriptor relationDescriptor = rd;
                foreach (var fd in from kv in relationDescriptor.FieldDescriptors.OrderBy(kv => kv.Key) select kv.Value)
                {
                    strFields = strFields == string.Empty ? Enquote(fd.FieldName) : strFields + ", " + Enquote(fd.FieldName);
                }
            }

            foreach (var fieldDescriptor in rowDescriptor.FieldDescriptors)
            {
                strFields = strFields == string.Empty ? Enquote(fieldDescriptor.FieldName) : strFields + ", " + Enquote(fieldDescriptor.FieldName);
            }

            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                conn.Open();

                string cmdSt = string.Format(@"SELECT {1} FROM {0}", Enquote(tableName), strFields);

                NpgsqlCommand myCommand = new NpgsqlCommand(cmdSt, conn);

                NpgsqlDataReader reader = myCommand.ExecuteReader();


                // Each result row is rebuilt into its relations and plain fields, looking columns
                // up by name.
                while (reader.Read())
                {
                    var fields = new List<IField>();
                    var relations = new List<IRelation>();

                    foreach (var rd in rowDescriptor.RelationDescriptors)
                    {
                        IRelationDescriptor relationDescriptor = rd;
                        IDictionary<int, IField> fds = new Dictionary<int, IField>();
                        IDictionary<int, IField> relFds = new Dictionary<int, IField>();
                        if (relationDescriptor.RelationType == RelationType.PrimaryKey)
                        {
                            for (int i = 0; i < relationDescriptor.FieldDescriptors.Count; i++)
                            {
                                IFieldDescriptor fd = relationDescriptor.FieldDescriptors[i];
                                fds.Add(i, new DynORM.ValueObjects.Field(fd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                            }

                            relations.Add(new PrimaryKey(relationDescriptor.TableName, fds, relationDescriptor.Name));
                        }
                        else if (relationDescriptor.RelationType == RelationType.ForeignKey)
                        {
                            for (int i = 0; i < relationDescriptor.FieldDescriptors.Count; i++)
                            {
                                IFieldDescriptor fd = relationDescriptor.FieldDescriptors[i];
                                IFieldDescriptor relFd =
                                    ((IForeignKeyDescriptor)relationDescriptor).RelatedFieldDescriptors[i];
                                fds.Add(i, new DynORM.ValueObjects.Field(fd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                                relFds.Add(i, new DynORM.ValueObjects.Field(relFd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                            }

                            relations.Add(new ForeignKey(relationDescriptor.TableName, fds, ((IForeignKeyDescriptor)relationDescriptor).RelatedTableName, relFds, relationDescriptor.Name));
                        }
                    }
                    foreach (var fieldDescriptor in rowDescriptor.FieldDescriptors)
                    {
                        IFieldDescriptor fd = fieldDescriptor;
                        fields.Add(new DynORM.ValueObjects.Field(fd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                    }

                    res.Add(new DynORM.ReferenceObjects.Row(fields, relations));
                }
            }

            return res;
        }

        /// <summary>
        /// Works like the other overload but adds a WHERE clause made of the predicates joined by
        /// AND; an empty predicate selects every row. Each criterion is checked against the table
        /// structure before it is used. Greater on age with 30 and Like on name with a% give "age"
        /// &gt; 30 AND "name" LIKE 'a%'.
        /// </summary>
        public IEnumerable<IRow> SelectRows(string connectionString, string tableName, IEnumerable<IORMComparison> predicate)
        {
            var res = new List<IRow>();

            IRowDescriptor rowDescriptor = SelectTableStructure(connectionString, tableName);
            if (rowDescriptor == null) return null;
            string strFields = string.Empty;
            foreach (var rd in rowDescriptor.RelationDescriptors)
            {
                IRelationDescriptor relationDescriptor = rd;
                foreach (var fd in from kv in relationDescriptor.FieldDescriptors.OrderBy(kv => kv.Key) select kv.Value)
                {
                    strFields = strFields == string.Empty ? Enquote(fd.FieldName) : strFields + ", " + Enquote(fd.FieldName);
                }
            }

            foreach (var fieldDescriptor in rowDescriptor.FieldDescriptors)
            {
                strFields = strFields == string.Empty ? Enquote(fieldDescriptor.FieldName) : strFields + ", " + Enquote(fieldDescriptor.FieldName);
            }


            string strWhere = string.Empty;
            if (predicate.Count() > 0)
            {
                foreach (var criteria in predicate)
                {
                    criteria.CheckCorrespondenceToRowDescriptor(rowDescriptor);

                    string operatorD;
                    switch (criteria.Condition)
                    {
                        case ORMComparisonOperator.Equal:
                            // A null value cannot be compared with =, so Equal becomes IS and the
                            // literal becomes NULL, giving "col" IS NULL.
                            if (criteria.Value == null)
                                operatorD = " IS ";
                            else
                                operatorD = " = ";
                            break;
                        case ORMComparisonOperator.Greater:
                            operatorD = " > ";
                            break;
                        case ORMComparisonOperator.GreaterOrEqual:
                            operatorD = " >= ";
                            break;
                        case ORMComparisonOperator.In:
                            operatorD = " IN ";
                            break;
                        case ORMComparisonOperator.Less:
                            operatorD = " < ";
                            break;
                        case ORMComparisonOperator.LessOrEqual:
                            operatorD = " <= ";
                            break;
                        case ORMComparisonOperator.Like:
                            operatorD = " LIKE ";
                            break;
                        case ORMComparisonOperator.NotEqual:
                            // In the same way, NotEqual with a null value becomes "col" IS NOT
                            // NULL.
                            if (criteria.Value == null)
                                operatorD = " IS NOT ";
                            else
                                operatorD = " <> ";
                            break;
                        // Any other operator falls back to equality.
                        default:
                            operatorD = " = ";
                            break;
                    }

                    // The first criterion starts the clause, and each later one is joined with
                    // AND.
                    strWhere = strWhere == string.Empty ? Enquote(criteria.FieldName) + operatorD : strWhere + " AND " + Enquote(criteria.FieldName) + operatorD;
                    // IN takes a list in parentheses: the items of an enumerable value, or the value alone.
                    if (criteria.Condition == ORMComparisonOperator.In)
                        strWhere += "(" + string.Join(", ", Comparison.Items(criteria.Value).Select(PredicateLiteral)) + ")";
                    else
                        strWhere += PredicateLiteral(criteria.Value);
                }
            }
            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                conn.Open();
                string cmdSt;
                // The WHERE keyword is added only when there are predicates, because strWhere is
                // empty otherwise.
                if (predicate.Count() > 0)
                    cmdSt = string.Format(@"SELECT {1} FROM {0} WHERE {2}", Enquote(tableName), strFields, strWhere);
                else
                    cmdSt = string.Format(@"SELECT {1} FROM {0}", Enquote(tableName), strFields);
                NpgsqlCommand myCommand = new NpgsqlCommand(cmdSt, conn);

                NpgsqlDataReader reader = myCommand.ExecuteReader();
                
                while (reader.Read())
                {
                    var fields = new List<IField>();
                    var relations = new List<IRelation>();

                    foreach (var rd in rowDescriptor.RelationDescriptors)
                    {
                        IRelationDescriptor relationDescriptor = rd;
                        IDictionary<int, IField> fds = new Dictionary<int, IField>();
                        IDictionary<int, IField> relFds = new Dictionary<int, IField>();
                        if (relationDescriptor.RelationType == RelationType.PrimaryKey)
                        {
                            for (int i = 0; i < relationDescriptor.FieldDescriptors.Count; i++)
                            {
                                IFieldDescriptor fd = relationDescriptor.FieldDescriptors[i];
                                fds.Add(i, new DynORM.ValueObjects.Field(fd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                            }

                            relations.Add(new PrimaryKey(relationDescriptor.TableName, fds, relationDescriptor.Name));
                        }
                        else if (relationDescriptor.RelationType == RelationType.ForeignKey)
                        {
                            for (int i = 0; i < relationDescriptor.FieldDescriptors.Count; i++)
                            {
                                IFieldDescriptor fd = relationDescriptor.FieldDescriptors[i];
                                IFieldDescriptor relFd =
                                    ((IForeignKeyDescriptor)relationDescriptor).RelatedFieldDescriptors[i];
                                fds.Add(i, new DynORM.ValueObjects.Field(fd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                                relFds.Add(i, new DynORM.ValueObjects.Field(relFd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                            }

                            relations.Add(new ForeignKey(relationDescriptor.TableName, fds, ((IForeignKeyDescriptor)relationDescriptor).RelatedTableName, relFds, relationDescriptor.Name));
                        }
                    }
                    foreach (var fieldDescriptor in rowDescriptor.FieldDescriptors)
                    {
                        IFieldDescriptor fd = fieldDescriptor;
                        fields.Add(new DynORM.ValueObjects.Field(fd, reader[fd.FieldName] is DBNull ? null : reader[fd.FieldName]));
                    }

                    res.Add(new DynORM.ReferenceObjects.Row(fields, relations));
                }
            }

            return res;
        }

        #endregion //Select

        /// <summary>
        /// Turns one comparison value into SQL text chosen by its runtime type. A boxed nullable
        /// has the runtime type of its underlying value, so an int? holding 4 arrives as int and
        /// prints 4. Numbers are written unquoted, with a dot as the decimal separator; strings,
        /// booleans, dates and Guids are quoted with inner quotes doubled; null gives NULL.
        /// </summary>
        private static string PredicateLiteral(object value)
        {
            string strWhere = string.Empty;
            if(value != null)
            {
                Type cType = value.GetType();
                if (cType == typeof(short) || cType == Types.GetCLRNullableType(typeof(short)) ||
                    cType == typeof(int) || cType == Types.GetCLRNullableType(typeof(int)) ||
                    cType == typeof(long) || cType == Types.GetCLRNullableType(typeof(long)))
                    strWhere += string.Format("{0}", value.ToString());
                if (cType == typeof (double) || cType == Types.GetCLRNullableType(typeof (double)))
                    strWhere += string.Format("{0}", ((double)value).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                if (cType == typeof (float) || cType == Types.GetCLRNullableType(typeof (float)))
                    strWhere += string.Format("{0}", ((float)value).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                if (cType == typeof (decimal) || cType == Types.GetCLRNullableType(typeof (decimal)))
                    strWhere += string.Format("{0}", ((decimal)value).ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")));
                if (cType == typeof (string) || cType == typeof (bool) ||
                    cType == Types.GetCLRNullableType(typeof (bool)) ||
                    cType == typeof (DateTime) || cType == Types.GetCLRNullableType(typeof (DateTime)) ||
                    cType == typeof (Guid) || cType == Types.GetCLRNullableType(typeof (Guid)))
                    strWhere += string.Format("'{0}'", EscapeLiteral(LiteralText(value)));

            }
            else
                strWhere += "NULL";
            return strWhere;
        }

        /// <summary>
        /// Wraps a name in double quotes and doubles any inner double quote, so a"b becomes "a""b".
        /// Quoted names keep their exact case in PostgreSQL, which is why the information_schema
        /// lookups compare names exactly as given.
        /// </summary>
        public string Enquote(string str)
        {
            return string.Format("\"{0}\"", str == null ? str : str.Replace("\"", "\"\""));
        }

        /// <summary>
        /// Strips every leading and trailing double quote; doubled quotes inside the name are left
        /// as they are.
        /// </summary>
        public string Unquote(string str)
        {
            char[] charsToTrim ={'"'};

            return str.Trim(charsToTrim);
        }

        /// <summary>
        /// Doubles single quotes for use inside a single-quoted SQL literal, so it's becomes it''s;
        /// null is returned as null.
        /// </summary>
        private static string EscapeLiteral(string str)
        {
            return str == null ? str : str.Replace("'", "''");
        }

        /// <summary>
        /// Booleans print as True or False and Guids in their hyphenated form, and PostgreSQL
        /// accepts both as input for its bool and uuid types.
        /// </summary>
        private static string LiteralText(object value)
        {
            // A date is written in ISO form with its fractions of a second, which PostgreSQL
            // reads alike whatever the machine's culture or the session's DateStyle.
            return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.ffffff", System.Globalization.CultureInfo.InvariantCulture) : value.ToString();
        }

        /// <summary>
        /// Builds a descriptor for each base table by calling SelectTableStructure, which opens
        /// several connections for each table.
        /// </summary>
        public IEnumerable<IRowDescriptor> GetAllTablesStructure(string connectionString)
        {
            var res = new List<IRowDescriptor>();

            foreach(string tableName in GetAllTablesName(connectionString))
                res.Add(SelectTableStructure(connectionString, tableName));

            return res;
        }

        /// <summary>
        /// Lists the base tables, excluding views, in the public schema of the database named in
        /// the connection string.
        /// </summary>
        public IEnumerable<string> GetAllTablesName(string connectionString)
        {
            var res = new List<string>();
            NpgsqlConnectionStringBuilder csb = new NpgsqlConnectionStringBuilder(connectionString);

            NpgsqlConnection con = new NpgsqlConnection(connectionString);
            NpgsqlCommand myCommand = null;
            NpgsqlDataReader dr = null;
            try
            {
                con.Open();

                myCommand = new NpgsqlCommand(
                    string.Format(@"SELECT TABLE_NAME
                                                        FROM INFORMATION_SCHEMA.TABLES
                                                        WHERE TABLE_CATALOG = '{0}' AND TABLE_SCHEMA = 'public' AND TABLE_TYPE = 'BASE TABLE'",
                    EscapeLiteral(csb.Database)), con);
                
                dr = myCommand.ExecuteReader();

                while(dr.Read())
                {
                    res.Add((string)dr["TABLE_NAME"]);
                }
            }
            finally
            {
                if (dr != null) dr.Dispose();
                if (myCommand != null) myCommand.Dispose();
                if (con != null) con.Dispose();
            }
            
            return res;
        }
    }
}
