/*
 * Translates the ORM's descriptor and row objects into MySQL statements, running each over a
 * connection opened for that call. Schema work starts at CreateTable, which adds the primary key
 * first so its first column creates the table, then plain columns, then foreign keys. Reading goes
 * the other way: SelectTableStructure rebuilds a row descriptor from information_schema, and
 * SelectRow and SelectRows use it to list the selected columns and to map reader values back into
 * fields and keys. Catalog lookups stay within the database named in the connection string. Values
 * are inlined as literals chosen by CLR type, with Guids written through unhex and read through
 * hex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynORM.Interfaces;
using System.Data.Common;
using MySql.Data.MySqlClient;
using System.Globalization;
using DynORM.ReferenceObjects;
using DynORM.TypeMappingSubsystem;
using DynORM.ValueObjects;
using DynORM.Enums;

namespace DynORM.DAL
{
    /// <summary>
    /// Implements IDAL for MySQL by building SQL text from descriptors and running it over a fresh
    /// connection per call. Identifiers are wrapped by Enquote and string literals go through
    /// EscapeLiteral.
    /// </summary>
    public class DAL_MySQL : Interfaces.IDAL
    {
        /// <summary>
        /// This length is used when a varchar column descriptor has no single length attribute. It
        /// is also used when the catalog reports no CHARACTER_MAXIMUM_LENGTH.
        /// </summary>
        public const int DEFAULT_CHARACTER_MAXIMUM_LENGTH = 128;
        /// <summary>
        /// These defaults are used when a numeric descriptor does not carry exactly two attributes,
        /// precision and scale. With them the column becomes numeric(15, 3).
        /// </summary>
        public const int DEFAULT_NUMERIC_PRECISION = 15;
        public const int DEFAULT_NUMERIC_SCALE = 3;

        /// <summary>
        /// Passes null through so callers can format it directly. Any other value has its quotes
        /// and special characters escaped for use inside a single-quoted MySQL literal.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value == null ? null : MySqlHelper.EscapeString(value);
        }

        #region Connection methods

        /// <summary>
        /// The builder parses the existing string and replaces only the user and password. Every
        /// other key stays as it was.
        /// </summary>
        public string ChangeUserInConnectionString(string connectionString, string login, string password)
        {
            MySqlConnectionStringBuilder sb = new MySqlConnectionStringBuilder(connectionString);
            sb.UserID = login;
            sb.Password = password;

            // The text is regenerated from the builder's parsed keys, so its spelling and key
            // order can differ from the input even though only the credentials changed. Compare
            // regenerated forms, not raw input, when checking two connection strings for equality.
            return sb.ConnectionString;
        }

        /// <summary>
        /// Returns the input with only the Database key replaced. CreateDB uses it twice, once for
        /// the database to create and once for the mysql schema, and DropDB uses it for the mysql
        /// schema. The catalog methods later read this same key back through the builder to pick
        /// the schema they search.
        /// </summary>
        public string ChangeDBInConnectionString(string connectionString, string databaseName, params string[] auxData)
        {
            MySqlConnectionStringBuilder sb = new MySqlConnectionStringBuilder(connectionString);
            sb.Database = databaseName;

            return sb.ConnectionString;
        }

        /// <summary>
        /// Any failure to open counts as false, whatever the cause: a missing database, bad
        /// credentials or a network error. The exception is swallowed.
        /// </summary>
        public bool TryConnect(string connectionString)
        {
            bool retVal = false;

            // The connection lives only for the test and is closed by the using block. A true
            // result therefore leaves nothing open, and each call costs a full connect and
            // handshake.
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    retVal = true;
                }
                catch
                {
                    retVal = false;
                }
            }

            return retVal;
        }

        /// <summary>
        /// The CREATE DATABASE runs only when connecting to the target database fails. Because any
        /// connection failure triggers the create, a credentials problem also leads to an attempt
        /// to create the database.
        /// </summary>
        public void CreateDB(string connectionString, string dbName, params string[] auxData)
        {
            // This string serves both steps. The first TryConnect uses it to decide whether
            // creation is needed, and the polling loop below waits until the same string connects.
            string tempConnectionString = ChangeDBInConnectionString(connectionString, dbName);
            // DDL on databases runs against the built-in mysql schema, because the target database
            // may not exist yet.
            string systemConnectionString = ChangeDBInConnectionString(connectionString, "mysql");

            if (!TryConnect(tempConnectionString))
            {
                // Opening the mysql schema is not wrapped in try. If the server cannot be reached
                // here, the exception goes to the caller and no polling happens.
                using (MySqlConnection conn = new MySqlConnection(systemConnectionString))
                {
                    conn.Open();
                    // The database name is an identifier, so it goes through Enquote rather than
                    // EscapeLiteral, and a name with a space or backtick still forms one
                    // identifier. ExecuteScalar only runs the DDL here, and its result is ignored.
                    MySqlCommand cmd = new MySqlCommand(
                        String.Format("CREATE DATABASE {0}", Enquote(dbName)), conn);
                    cmd.ExecuteScalar();
                }
                // This loop polls every 10 ms until the new database accepts connections, and it
                // has no timeout. If the database can never be reached, this call never returns.
                while (!TryConnect(tempConnectionString))
                {
                    System.Threading.Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// The database is dropped through the mysql schema, so the connection is never bound to
        /// the database being removed.
        /// </summary>
        public void DropDB(string connectionString, string dbName, params string[] auxData)
        {
            // Only the Database key changes, so the drop runs with the caller's own credentials.
            string systemConnectionString = ChangeDBInConnectionString(connectionString, "mysql");

            using (MySqlConnection conn = new MySqlConnection(systemConnectionString))
            {
                // No existence check precedes the DROP, and the statement has no IF EXISTS clause.
                // Dropping an absent database therefore raises the server's error to the caller.
                conn.Open();
                MySqlCommand cmd = new MySqlCommand(
                    String.Format("DROP DATABASE {0}", Enquote(dbName)), conn);
                cmd.ExecuteScalar();
            }
        }

        #endregion

        #region Check methods

        /// <summary>
        /// The schema to search is taken from the Database key of the connection string.
        /// ExecuteScalar returns null when no row matches, so null means the table is absent.
        /// </summary>
        public bool CheckTable(string connectionString, string tableName)
        {
            // The builder is used only to read the Database key. The connection itself opens with
            // the unmodified string.
            MySqlConnectionStringBuilder sb = new MySqlConnectionStringBuilder(connectionString);
            string databaseName = sb.Database;

            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                // Placeholder {0} is the table name and {1} is the database name. Both values sit
                // inside single-quoted literals, which is why EscapeLiteral is applied to them and
                // not Enquote.
                MySqlCommand command = new MySqlCommand(String.Format(
                                                    @"SELECT 1
                                                                    FROM   information_schema.tables 
                                                                    WHERE  table_schema = '{1}'
                                                                    AND    table_name = '{0}'", EscapeLiteral(tableName), EscapeLiteral(databaseName)), conn);
                
                if (command.ExecuteScalar() == null)
                {
                    return false;
                }
                return true;
            }
        }

        public bool TableContainsAnyRecord(string connectionString, string tableName)
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                // The table is named directly in FROM, so calling this for a missing table throws
                // a server error instead of returning false. AddColumn calls it only after
                // CheckTable, to tell whether a NOT NULL column can still be added.
                MySqlCommand command =
                    new MySqlCommand(String.Format(
                                        @"SELECT COUNT(1)
                                                                    FROM   {0}", Enquote(tableName)), conn);

                // COUNT returns a 64-bit value from MySQL, so it is unboxed as long. Unboxing it
                // to int would throw.
                if ((long)command.ExecuteScalar() != 0)
                { return true; }
                else
                { return false; }
            }
        }

        /// <summary>
        /// Matches the column on its name and its bare DATA_TYPE only, without length or precision.
        /// A varchar(10) column therefore matches the type varchar.
        /// </summary>
        public bool TableContainsColumn(string connectionString, string tableName, string columnName, string columnType)
        {
            bool retVal = false;

            // Only the Database key is read from the builder. It restricts the lookup to that
            // schema, so a table with the same name in another database on the server is not
            // matched.
            MySqlConnectionStringBuilder sb = new MySqlConnectionStringBuilder(connectionString);

            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                // Placeholders: {0} table, {1} column, {2} type, {3} database. For example, column
                // price with type decimal matches a decimal(10,2) column called price, but not an
                // int column with that name.
                string command =
                    String.Format(@"SELECT C.COLUMN_NAME
                                                        FROM INFORMATION_SCHEMA.COLUMNS AS C
                                                        WHERE C.TABLE_NAME = '{0}' AND C.TABLE_SCHEMA='{3}' AND C.TABLE_CATALOG = 'def'
                                                        AND C.COLUMN_NAME = '{1}' AND C.DATA_TYPE = '{2}'", EscapeLiteral(tableName), EscapeLiteral(columnName), EscapeLiteral(columnType), EscapeLiteral(sb.Database));

                MySqlCommand cmd = new MySqlCommand(command, conn);
                if (cmd.ExecuteScalar() != null)
                {
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Runs the same catalog lookup as the public overload with the DATA_TYPE filter removed,
        /// so a column of any type with this name counts.
        /// </summary>
        private bool TableContainsColumn(string connectionString, string tableName, string columnName)
        {
            bool retVal = false;

            MySqlConnectionStringBuilder sb = new MySqlConnectionStringBuilder(connectionString);

            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                string command =
                    String.Format(@"SELECT C.COLUMN_NAME
                                                        FROM INFORMATION_SCHEMA.COLUMNS AS C
                                                        WHERE C.TABLE_NAME = '{0}' AND C.TABLE_SCHEMA='{2}' AND C.TABLE_CATALOG = 'def'
                                                        AND C.COLUMN_NAME = '{1}'", EscapeLiteral(tableName), EscapeLiteral(columnName), EscapeLiteral(sb.Database));

                MySqlCommand cmd = new MySqlCommand(command, conn);
                if (cmd.ExecuteScalar() != null)
                {
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Matches a constraint of any kind by name alone, whether primary, foreign or unique. The
        /// public overload calls it first so that a missing constraint returns false before any
        /// column rows are read.
        /// </summary>
        private bool TableContainsConstraint(string connectionString, string tableName, string constraintName)
        {
            bool retVal = false;

            MySqlConnectionStringBuilder sb = new MySqlConnectionStringBuilder(connectionString);

            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                string command =
                    String.Format(@"SELECT TC.CONSTRAINT_NAME
                                                        FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS as TC
                                                        WHERE TC.TABLE_NAME = '{0}' AND TC.TABLE_SCHEMA='{2}' AND TC.TABLE_CATALOG = 'def'
                                                        AND TC.CONSTRAINT_NAME = '{1}'", EscapeLiteral(tableName), EscapeLiteral(constraintName), EscapeLiteral(sb.Database));

                MySqlCommand cmd = new MySqlCommand(command, conn);
                if (cmd.ExecuteScalar() != null)
                {
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns true only when the named constraint exists and its columns match the given
        /// fields one for one. Fields are compared after both sides are sorted by name and cast to
        /// FieldDescriptor.
        /// </summary>
        public bool TableContainsConstraint(string connectionString, string tableName, string constraintName,
            IEnumerable<IFieldDescriptor> fields)
        {
            List<IFieldDescriptor> descFields = new List<IFieldDescriptor>();
            MySqlConnectionStringBuilder sb = new MySqlConnectionStringBuilder(connectionString);

            // A missing constraint returns false at once, and the second catalog query and its
            // connection are skipped.
            if (!TableContainsConstraint(connectionString, tableName, constraintName))
            {
                return false;
            }

            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                // KEY_COLUMN_USAGE yields one row per column of the constraint. Joining COLUMNS on
                // catalog, schema, table and column adds that column's DATA_TYPE and IS_NULLABLE,
                // from which a FieldDescriptor with a CLR type is built for the comparison below.
                string command =
                    String.Format(@"SELECT CCU.COLUMN_NAME, C.DATA_TYPE, C.IS_NULLABLE 
                                                        FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS CCU
						                                    INNER JOIN INFORMATION_SCHEMA.COLUMNS AS C
						                                    ON CCU.TABLE_CATALOG = C.TABLE_CATALOG AND CCU.TABLE_SCHEMA = C.TABLE_SCHEMA AND CCU.TABLE_NAME = C.TABLE_NAME AND CCU.COLUMN_NAME = C.COLUMN_NAME
                                                        WHERE CCU.TABLE_NAME = '{0}' AND CCU.TABLE_SCHEMA='{2}' AND CCU.TABLE_CATALOG = 'def'
                                                        AND CCU.CONSTRAINT_NAME = '{1}'", EscapeLiteral(tableName), EscapeLiteral(constraintName), EscapeLiteral(sb.Database));

                MySqlCommand cmd = new MySqlCommand(command, conn);
                MySqlDataReader dr = cmd.ExecuteReader();

                while (dr.Read())
                {
                    // A DBNull column name or type becomes an empty string, so the row still
                    // yields a descriptor instead of throwing on the string cast.
                    string columnName = dr["COLUMN_NAME"] is DBNull ? string.Empty : (string)dr["COLUMN_NAME"];
                    string columnDataType = dr["DATA_TYPE"] is DBNull ? string.Empty : (string)dr["DATA_TYPE"];
                    // A DBNull IS_NULLABLE counts as nullable. Both the type name and this flag
                    // are passed to DBTypeName2CLRType, so nullability is part of what the
                    // comparison below sees.
                    bool isNullable = dr["IS_NULLABLE"] is DBNull ? true : string.Compare((string)dr["IS_NULLABLE"], "YES", StringComparison.OrdinalIgnoreCase) == 0;

                    var CLRType = Types.GetInstance(DBMSTypes.MySQL).DBTypeName2CLRType(columnDataType, isNullable);

                    descFields.Add(new FieldDescriptor(CLRType, columnName));
                }
            }

            // A different count means the columns differ, and Zip would otherwise silently ignore
            // the extra items.
            if (fields.Count() != descFields.Count)
            {
                return false;
            }

            // Both lists are sorted by FieldName before pairing, so the caller's order does not
            // matter. For example, fields given as (b, a) against constraint columns (a, b) pair
            // as (a, a) and (b, b), and each pair must compare equal.
            foreach (var pair in fields.OrderBy(fd => fd.FieldName).Zip(descFields.OrderBy(fd => fd.FieldName), (f1, f2) => { return new { f1 = f1 as FieldDescriptor, f2 = f2 as FieldDescriptor }; }))
            {
                // This uses the FieldDescriptor operator when one is defined on it; otherwise it
                // compares references. If either cast to FieldDescriptor fails, the value is null.
                if (pair.f1 != pair.f2)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Creates a table with only its first column, NOT NULL. It does nothing when the table
        /// already exists. Later columns are added through ALTER TABLE.
        /// </summary>
        private void CreateTable(string connectionString, string tableName, IFieldDescriptor fieldDescriptor)
        {
            // Only the first primary key column is needed to create the table. ColumnType gives
            // its SQL type text, for example numeric(15, 3) when the mapped type is numeric and
            // the descriptor does not carry two attributes.
            string _columnName = fieldDescriptor.FieldName;
            string _columnTypeName = ColumnType(fieldDescriptor);

            if (!CheckTable(connectionString, tableName))
            {
                using (MySqlConnection conn = new MySqlConnection(connectionString))
                {
                    conn.Open();
                    // The column is NOT NULL whatever its CLR type. AddPrimaryKeyConstraint, the
                    // only caller in this class, then puts it into the primary key, whose columns
                    // MySQL makes NOT NULL.
                    string createTable = String.Format(
                                                        @"CREATE TABLE {0}(
	                                                            {1} {2} NOT NULL
                                                            )", Enquote(tableName), Enquote(_columnName), _columnTypeName);

                    MySqlCommand command = new MySqlCommand(createTable, conn);
                    command.ExecuteNonQuery();
                }
            }
        }

        #endregion

        #region Table methods

        /// <summary>
        /// Create a table in db, recomend to use only create new table, not for altering existing table.
        /// </summary>
        public void CreateTable(string connectionString, IRowDescriptor structure)
        {
            // First throws when the structure has no primary key descriptor, so every structure
            // passed here must carry exactly one.
            IPrimaryKeyDescriptor pkd = (IPrimaryKeyDescriptor)structure.RelationDescriptors
                                                                    .First(r => r.RelationType == RelationType.PrimaryKey);

            // The primary key is added first so that its first column creates the table. The
            // ordinary columns and foreign keys below then need the table to exist.
            AddPrimaryKeyConstraint(connectionString, pkd, !CheckTable(connectionString, pkd.TableName));

            // Plain columns are added only after the primary key exists. AddColumn does nothing
            // when the table is missing, and it skips a NOT NULL column without error when the
            // table already holds rows.
            foreach (var fd in structure.FieldDescriptors)
            {
                AddColumn(connectionString, pkd.TableName, fd);
            }

            var frds = structure.RelationDescriptors.Where(r => r.RelationType != RelationType.PrimaryKey);

            // Every relation other than the primary key is cast to a foreign key descriptor. Any
            // other relation type would throw InvalidCastException here.
            foreach (IForeignKeyDescriptor frd in frds.ToList())
            {
                // AddForeignKeyConstraint runs its ALTER only when the referenced table exists.
                // Referenced tables must therefore be created before the tables that point to
                // them, or the foreign key is left out without an error.
                AddForeignKeyConstraint(connectionString, frd);
            }
        }

        /// <summary>
        /// Returns null when the table is absent. Otherwise it returns the non-key columns together
        /// with the foreign key and primary key relations read from the catalog.
        /// </summary>
        public IRowDescriptor SelectTableStructure(string connectionString, string tableName)
        {
            // CheckTable runs first so that an absent table gives null rather than a descriptor
            // with empty lists.
            if (!CheckTable(connectionString, tableName))
            {
                return null;
            }

            // The three reads run one after another, each on its own connection: plain fields,
            // then foreign keys, then primary keys. They are not read in one transaction, so a
            // change to the table between them shows up in only some of the lists.
            var fds = CollectFields(connectionString, tableName);
            var frds = CollectFKRelations(connectionString, tableName);
            var prds = CollectPKRelations(connectionString, tableName);

            // Union removes duplicates by equality. The primary key and foreign key lists hold
            // different descriptor types, so in practice the result is both lists concatenated.
            return new RowDescriptor(tableName, fds, (frds.Union(prds)).ToList());
        }

        /// <summary>
        /// Rows come ordered by constraint name and then column position. A new descriptor starts
        /// whenever the name changes, and the last one is added after the loop.
        /// </summary>
        private List<IRelationDescriptor> CollectPKRelations(string connectionString, string tableName)
        {
            // The builder again supplies the Database key that limits the catalog search to one
            // schema.
            List<IRelationDescriptor> rds = new List<IRelationDescriptor>();
            MySqlConnectionStringBuilder sb = new MySqlConnectionStringBuilder(connectionString);

            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                // The WHERE clause keeps only PRIMARY KEY constraints. Rows are ordered by
                // c.ORDINAL_POSITION, which is the column's position in the table and not its
                // position inside the key. For a key declared (b, a) where a is the table's first
                // column, a is read first and gets index 0.
                string command =
                    String.Format(@"SELECT tc.CONSTRAINT_NAME, ccu.COLUMN_NAME, c.DATA_TYPE, c.IS_NULLABLE, c.ORDINAL_POSITION
                                                        FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS as tc
                                                        JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE as ccu
	                                                        ON tc.CONSTRAINT_NAME = ccu.CONSTRAINT_NAME
                                                            AND tc.TABLE_NAME = ccu.TABLE_NAME 
                                                            AND tc.TABLE_SCHEMA = ccu.TABLE_SCHEMA -- AND tc.TABLE_CATALOG = 'def'
                                                        JOIN INFORMATION_SCHEMA.COLUMNS as c
	                                                        ON c.TABLE_NAME = ccu.TABLE_NAME
	                                                        AND c.TABLE_SCHEMA = ccu.TABLE_SCHEMA
								                            AND c.TABLE_CATALOG = ccu.TABLE_CATALOG
	                                                        AND c.COLUMN_NAME = ccu.COLUMN_NAME
                                                        WHERE tc.TABLE_NAME = '{0}' AND tc.TABLE_SCHEMA='{1}' -- AND tc.TABLE_CATALOG = 'def'
                                                        AND tc.CONSTRAINT_TYPE = 'PRIMARY KEY'
                                                        ORDER BY tc.CONSTRAINT_NAME, c.ORDINAL_POSITION", EscapeLiteral(tableName), EscapeLiteral(sb.Database));

                MySqlCommand cmd = new MySqlCommand(command, conn);
                MySqlDataReader dr = cmd.ExecuteReader();
                // currentRDName starts empty, so the first row, whose constraint name is not
                // empty, opens the first descriptor.
                string currentRDName = string.Empty;
                PrimaryKeyDescriptor currentPKD = null;

                while (dr.Read())
                {
                    string columnName = dr["COLUMN_NAME"] is DBNull ? string.Empty : (string)dr["COLUMN_NAME"];
                    string columnDataType = dr["DATA_TYPE"] is DBNull ? string.Empty : (string)dr["DATA_TYPE"];
                    // This test is case-sensitive against "YES", while TableContainsConstraint
                    // compares ignoring case.
                    bool isNullable = dr["IS_NULLABLE"] is DBNull ? true : ((string)dr["IS_NULLABLE"]) == "YES" ? true : false;

                    var CLRType = Types.GetInstance(DBMSTypes.MySQL).DBTypeName2CLRType(columnDataType, isNullable);

                    IFieldDescriptor fd = new FieldDescriptor(CLRType, columnName);

                    // A change of constraint name closes the previous descriptor and opens a new
                    // one. For example, rows (PRIMARY, id) and then (PRIMARY, ver) create one
                    // descriptor with id at index 0, and the second row is appended to it.
                    if (currentRDName != (string)dr["CONSTRAINT_NAME"])
                    {
                        currentRDName = (string)dr["CONSTRAINT_NAME"];

                        if (currentPKD != null)
                            rds.Add(currentPKD);
                        IDictionary<int, IFieldDescriptor> collection = new Dictionary<int, IFieldDescriptor>();
                        // The first column of each key goes in at index 0. The later columns are
                        // appended by AuxRelation in reading order.
                        collection.Add(0, fd);
                        currentPKD = new PrimaryKeyDescriptor(tableName, collection, currentRDName);
                    }
                    else
                    {
                        // The returned descriptor replaces currentPKD, so the next row extends the
                        // updated descriptor.
                        currentPKD = AuxRelation.AddFieldDescInRelationDesc(currentPKD, fd);
                    }
                }

                // The last group is added here because no further name change follows it. With no
                // rows, currentPKD stays null and an empty list is returned.
                if (currentPKD != null)
                    rds.Add(currentPKD);
            }

            return rds;
        }

        /// <summary>
        /// Each row pairs one foreign key column with the referenced column at the same
        /// ORDINAL_POSITION. The rows are grouped by constraint name exactly as the primary keys
        /// are.
        /// </summary>
        private List<IRelationDescriptor> CollectFKRelations(string connectionString, string tableName)
        {
            // Builds one ForeignKeyDescriptor per constraint, holding the local columns and the
            // referenced columns under matching indexes.
            List<IRelationDescriptor> rds = new List<IRelationDescriptor>();
            MySqlConnectionStringBuilder sb = new MySqlConnectionStringBuilder(connectionString);

            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                // REFERENTIAL_CONSTRAINTS links each foreign key to the key it references. KCU2
                // then takes that key's column with the same ORDINAL_POSITION as the local one.
                // KCU1.ORDINAL_POSITION is the position inside the key, so rows arrive in key
                // order. Only constraints listed in REFERENTIAL_CONSTRAINTS appear, which limits
                // the result to foreign keys.
                string command =
                    String.Format(@"SELECT  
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
                                                        AND KCU2.TABLE_NAME = RC.REFERENCED_TABLE_NAME
                                                        AND KCU2.ORDINAL_POSITION = KCU1.ORDINAL_POSITION 
                                                    INNER JOIN INFORMATION_SCHEMA.COLUMNS as C2
	                                                    ON C2.TABLE_NAME = KCU2.TABLE_NAME
	                                                    AND C2.TABLE_SCHEMA = KCU2.TABLE_SCHEMA
	                                                    AND C2.COLUMN_NAME = KCU2.COLUMN_NAME
                                                    WHERE KCU1.TABLE_NAME = '{0}' AND KCU1.TABLE_SCHEMA='{1}' AND KCU1.TABLE_CATALOG = 'def'
                                                    ORDER BY FK_CONSTRAINT_NAME, FK_ORDINAL_POSITION", EscapeLiteral(tableName), EscapeLiteral(sb.Database));

                MySqlCommand cmd = new MySqlCommand(command, conn);
                MySqlDataReader dr = cmd.ExecuteReader();
                string currentRDName = string.Empty;
                ForeignKeyDescriptor currentFKD = null;

                while (dr.Read())
                {
                    // The local column's name, type and nullability come from the C1 join and
                    // become fkFd.
                    string columnName = dr["FK_COLUMN_NAME"] is DBNull ? string.Empty : (string)dr["FK_COLUMN_NAME"];
                    string columnDataType = dr["FK_COLUMN_DATA_TYPE"] is DBNull ? string.Empty : (string)dr["FK_COLUMN_DATA_TYPE"];
                    bool isNullable = dr["FK_COLUMN_IS_NULLABLE"] is DBNull ? true : ((string)dr["FK_COLUMN_IS_NULLABLE"]) == "YES" ? true : false;

                    var CLRType = Types.GetInstance(DBMSTypes.MySQL).DBTypeName2CLRType(columnDataType, isNullable);
                    IFieldDescriptor fkFd = new FieldDescriptor(CLRType, columnName);

                    // The referenced column is read the same way from the C2 join, and a DBNull
                    // name or type becomes an empty string.
                    string refColumnName = dr["REFERENCED_COLUMN_NAME"] is DBNull ? string.Empty : (string)dr["REFERENCED_COLUMN_NAME"];
                    string refColumnDataType = dr["REFERENCED_COLUMN_DATA_TYPE"] is DBNull ? string.Empty : (string)dr["REFERENCED_COLUMN_DATA_TYPE"];
                    bool isRefColumnNullable = dr["REFERENCED_COLUMN_IS_NULLABLE"] is DBNull ? true : ((string)dr["REFERENCED_COLUMN_IS_NULLABLE"]) == "YES" ? true : false;

                    var refCLRType = Types.GetInstance(DBMSTypes.MySQL).DBTypeName2CLRType(refColumnDataType, isRefColumnNullable);
                    IFieldDescriptor refFd = new FieldDescriptor(refCLRType, refColumnName);

                    // A null referenced table name becomes an empty string. Only the first row of
                    // each constraint supplies the related table.
                    string relatedTableName = dr["REFERENCED_TABLE_NAME"] is DBNull ? string.Empty : (string)dr["REFERENCED_TABLE_NAME"];

                    // Grouping works as in CollectPKRelations. For example, rows (fk_a, x to id)
                    // and then (fk_a, y to ver) give one descriptor with x and id at index 0,
                    // followed by y and ver appended.
                    if (currentRDName != (string)dr["FK_CONSTRAINT_NAME"])
                    {
                        currentRDName = (string)dr["FK_CONSTRAINT_NAME"];

                        if (currentFKD != null)
                            rds.Add(currentFKD);
                        IDictionary<int, IFieldDescriptor> collection = new Dictionary<int, IFieldDescriptor>();
                        // Both sides start at index 0 together. This keeps
                        // RelatedFieldDescriptors[i] the counterpart of FieldDescriptors[i], which
                        // is how SelectRow and SelectRows read them.
                        collection.Add(0, fkFd);
                        IDictionary<int, IFieldDescriptor> relatedCollection = new Dictionary<int, IFieldDescriptor>();
                        relatedCollection.Add(0, refFd);
                        currentFKD = new ForeignKeyDescriptor(tableName, collection, relatedTableName, relatedCollection, currentRDName);
                    }
                    else
                    {
                        // The local and referenced descriptors are appended in one call, so the
                        // two sides grow together.
                        currentFKD = AuxRelation.AddFieldDescInRelationDesc(currentFKD, fkFd, refFd);
                    }
                }

                // Closes the final constraint. With no rows, the list is returned empty.
                if (currentFKD != null)
                    rds.Add(currentFKD);
            }
            return rds;
        }

        /// <summary>
        /// Lists only the columns that do not appear in any KEY_COLUMN_USAGE row. Primary and
        /// foreign key columns are reported through the relations instead.
        /// </summary>
        private List<IFieldDescriptor> CollectFields(string connectionString, string tableName)
        {
            // Each returned descriptor is a column that belongs to no key. Varchar and decimal
            // descriptors also carry the attributes that ColumnType later reads.
            List<IFieldDescriptor> fds = new List<IFieldDescriptor>();
            MySqlConnectionStringBuilder sb = new MySqlConnectionStringBuilder(connectionString);

            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                // KEY_COLUMN_USAGE lists the columns of unique keys as well as primary and foreign
                // keys. A column under a unique key is therefore left out of this list too.
                string command =
                    String.Format(@"SELECT C.COLUMN_NAME, C.DATA_TYPE, C.IS_NULLABLE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE
                                                        FROM INFORMATION_SCHEMA.COLUMNS AS C
                                                        WHERE C.TABLE_NAME = '{0}' AND C.TABLE_SCHEMA='{1}' AND C.TABLE_CATALOG = 'def'
                                                        AND NOT EXISTS (SELECT 1
								                                                        FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS CU
								                                                        WHERE CU.COLUMN_NAME = C.COLUMN_NAME
								                                                        AND CU.TABLE_CATALOG = C.TABLE_CATALOG
								                                                        AND CU.TABLE_SCHEMA = C.TABLE_SCHEMA
								                                                        AND CU.TABLE_NAME = C.TABLE_NAME)", EscapeLiteral(tableName), EscapeLiteral(sb.Database));

                MySqlCommand cmd = new MySqlCommand(command, conn);
                MySqlDataReader dr = cmd.ExecuteReader();

                while (dr.Read())
                {
                    string columnDataType = dr["DATA_TYPE"] is DBNull ? string.Empty : (string)dr["DATA_TYPE"];
                    string columnName = dr["COLUMN_NAME"] is DBNull ? string.Empty : (string)dr["COLUMN_NAME"];
                    bool isNullable = dr["IS_NULLABLE"] is DBNull ? true : ((string)dr["IS_NULLABLE"]) == "YES" ? true : false;

                    // Only varchar and decimal carry attributes. For example, a varchar(40) column
                    // yields attrs {40}, and a decimal(10,2) column yields {10, 2}: one length, or
                    // precision followed by scale, the shapes ColumnType expects.
                    if (columnDataType == "varchar")
                    {
                        // The catalog reports CHARACTER_MAXIMUM_LENGTH as an unsigned 64-bit
                        // value, so it is unboxed as UInt64 before being narrowed to int.
                        var attrs = new object[] { dr["CHARACTER_MAXIMUM_LENGTH"] is DBNull ? DEFAULT_CHARACTER_MAXIMUM_LENGTH : (int)(UInt64)dr["CHARACTER_MAXIMUM_LENGTH"] };
                        // A DBNull length falls back to 128, so in this branch the descriptor
                        // always has the single attribute ColumnType looks for.
                        fds.Add(new FieldDescriptor(Types.GetInstance(DBMSTypes.MySQL).DBTypeName2CLRType(columnDataType, isNullable), columnName, attrs));
                    }
                    else if (columnDataType == "decimal")
                    {
                        // The catalog reports NUMERIC_PRECISION and NUMERIC_SCALE as unsigned
                        // 64-bit values; they are converted to int.
                        var attrs = new object[] { dr["NUMERIC_PRECISION"] is DBNull ? DEFAULT_NUMERIC_PRECISION : Convert.ToInt32(dr["NUMERIC_PRECISION"]),
                                                    dr["NUMERIC_SCALE"] is DBNull ? DEFAULT_NUMERIC_SCALE : Convert.ToInt32(dr["NUMERIC_SCALE"])};
                        // Precision and scale fall back to 15 and 3 independently. A column with a
                        // known precision but a DBNull scale therefore gets scale 3.
                        fds.Add(new FieldDescriptor(Types.GetInstance(DBMSTypes.MySQL)
                            .DBTypeName2CLRType(columnDataType, isNullable), columnName, attrs));
                    }
                    else
                    {
                        // Other types get a descriptor with only the CLR type and the name.
                        fds.Add(new FieldDescriptor(Types.GetInstance(DBMSTypes.MySQL)
                            .DBTypeName2CLRType(columnDataType, isNullable), columnName));
                    }
                }
            }

            return fds;
        }

        /// <summary>
        /// The column type of a descriptor, with a varchar's length and a numeric's precision and
        /// scale. Nullable types are resolved to their underlying type name.
        /// </summary>
        private string ColumnType(IFieldDescriptor fieldDesc)
        {
            // Nullable<T> is unwrapped, so int? is looked up by the name Int32, the same as int.
            string tempName = Nullable.GetUnderlyingType(fieldDesc.FieldType) == null ? fieldDesc.FieldType.Name : Nullable.GetUnderlyingType(fieldDesc.FieldType).Name;
            // The lookup uses the CLR type's short Name, without its namespace.
            string DBType = Types.GetInstance(DBMSTypes.MySQL).CLRTypeName2DBTypeName(tempName);

            if (DBType == "varchar")
            {
                // Attributes is cast to object[] without a null check. A descriptor whose
                // Attributes is null throws here for varchar or numeric columns.
                if (fieldDesc.Attributes.Count() == 1)
                {
                    // The attribute is formatted through its string form, so an attribute of 40
                    // gives varchar(40).
                    DBType += string.Format("({0})", fieldDesc.Attributes[0]);
                }
                else
                {
                    // No attribute, or more than one, gives varchar(128).
                    DBType += string.Format("({0})", DEFAULT_CHARACTER_MAXIMUM_LENGTH);
                }
            }
            // This test checks the mapped name numeric. A mapping to any other name, decimal
            // included, gets no suffix.
            if (DBType == "numeric")
            {
                if (fieldDesc.Attributes.Count() == 2)
                {
                    // For example, attributes 10 and 2 give numeric(10, 2). Any other number of
                    // attributes gives numeric(15, 3).
                    DBType += string.Format("({0}, {1})", fieldDesc.Attributes[0], fieldDesc.Attributes[1]);
                }
                else
                {
                    DBType += string.Format("({0}, {1})", DEFAULT_NUMERIC_PRECISION, DEFAULT_NUMERIC_SCALE);
                }
            }
            return DBType;
        }

        /// <summary>
        /// Does nothing when the table is absent. The column is built from the descriptor's CLR
        /// type, with nullable types resolved to their underlying type name.
        /// </summary>
        public void AddColumn(string connectionString, string tableName, IFieldDescriptor fieldDesc)
        {
            // The table check runs on its own connection before the one opened below. A single
            // call can therefore open three connections: the check, this one, and the one in
            // TableContainsAnyRecord.
            if (CheckTable(connectionString, tableName))
            {
                using (MySqlConnection conn = new MySqlConnection(connectionString))
                {
                    conn.Open();
                    string DBType = ColumnType(fieldDesc);
                    // NULL or NOT NULL depends only on the field's CLR type, as judged by
                    // Types.IsCLRTypeNullable.
                    string nullable = Types.IsCLRTypeNullable(fieldDesc.FieldType) ? "NULL" : "NOT NULL";

                    // A NOT NULL column with no default cannot be added to a table that already
                    // holds rows. In that case the method returns without doing anything and
                    // raises no error.
                    if (TableContainsAnyRecord(connectionString, tableName) && !Types.IsCLRTypeNullable(fieldDesc.FieldType))
                    { return; }
                    // Without FIRST or AFTER, MySQL appends the new column at the end of the
                    // table. The column name is enquoted, while DBType is inserted exactly as
                    // ColumnType built it.
                    string addColumn = string.Format(
                                                        @"ALTER TABLE {0} ADD
	                                                        {1} {2} {3}", Enquote(tableName), Enquote(fieldDesc.FieldName), DBType, nullable);

                    MySqlCommand command = new MySqlCommand(addColumn, conn);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Does nothing when the table is absent. A column that does not exist makes the ALTER
        /// fail, and the server error reaches the caller.
        /// </summary>
        public void DropColumn(string connectionString, string tableName, IFieldDescriptor fieldDesc)
        {
            if (CheckTable(connectionString, tableName))
            {
                using (MySqlConnection conn = new MySqlConnection(connectionString))
                {
                    conn.Open();
                    string dropColumn = string.Format(
                                                        "ALTER TABLE {0} DROP COLUMN {1}", Enquote(tableName), Enquote(fieldDesc.FieldName));

                    MySqlCommand command = new MySqlCommand(dropColumn, conn);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Matches by column name only, without the type. AddForeignKeyConstraint and
        /// AddPrimaryKeyConstraint use it so that only missing key columns are added.
        /// </summary>
        private bool IsContainColumn(string connectionString, string tableName, IFieldDescriptor fieldDesc)
        {
            MySqlConnectionStringBuilder sb = new MySqlConnectionStringBuilder(connectionString);

            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                // Placeholders: {0} table, {1} database from the connection string, {2} column
                // name.
                string command =
                    String.Format(@"SELECT 1
                                                        FROM INFORMATION_SCHEMA.COLUMNS AS C
                                                        WHERE C.TABLE_NAME = '{0}' AND C.TABLE_SCHEMA='{1}' AND C.TABLE_CATALOG = 'def'
														AND C.COLUMN_NAME = '{2}'", EscapeLiteral(tableName), EscapeLiteral(sb.Database), EscapeLiteral(fieldDesc.FieldName));

                MySqlCommand cmd = new MySqlCommand(command, conn);
                object o = cmd.ExecuteScalar();

                if (o == null)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// The command and connection are disposed only when the DROP succeeds, because nothing
        /// here is wrapped in try/finally.
        /// </summary>
        public void DropTable(string connectionString, string tableName)
        {
            // An absent table returns without error, so a second drop of the same table does
            // nothing.
            if (CheckTable(connectionString, tableName))
            {
                // The finally block below disposes the command and the connection whether or not
                // the DROP throws.
                MySqlConnection conn = new MySqlConnection(connectionString);
                MySqlCommand cmd = null;
                MySqlDataReader dataRow = null;
                try
                {
                    conn.Open();
                    // MySQL normally refuses to drop a table that a foreign key in another table
                    // still points to. Dependent tables or their keys must be removed first.
                    cmd = new MySqlCommand(string.Format("DROP TABLE {0}", Enquote(tableName)), conn);
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    if (dataRow != null)
                        dataRow.Dispose();

                    if (cmd != null)
                        cmd.Dispose();

                    if (conn != null)
                        conn.Dispose();
                }
            }
        }

        #endregion

        #region Constraint

        public void AddForeignKeyConstraint(string connectionString, IForeignKeyDescriptor rd)
        {
            // Rejects primary key relations. The message says the constraint "can be added", but
            // the method does not allow it.
            if (rd.RelationType == RelationType.PrimaryKey)
            { throw (new Exception("Primary key constraint can be added by means of this method. Use AddPrimaryKeyConstraint instead.")); }

            // Both the local table and the referenced table come from the descriptor, and both
            // must exist for the constraint to be added.
            string tableName = rd.TableName;
            string reltableName = rd.RelatedTableName;
            string arguments = string.Empty, relarguments = string.Empty;

            // Columns are listed in key order, and any column missing from the table is added
            // first so the constraint can reference it.
            foreach (var fss in rd.FieldDescriptors.OrderBy(kv => kv.Key))
            {
                // Builds the local column list in key order. For example, keys 0:a and 1:b give
                // `a`, `b`.
                arguments = arguments == string.Empty ? Enquote(fss.Value.FieldName) : arguments + ", " + Enquote(fss.Value.FieldName);

                // If AddColumn skips the column because it is NOT NULL and the table already has
                // rows, the column stays absent and the ALTER below fails.
                if (!IsContainColumn(connectionString, rd.TableName, fss.Value))
                {
                    AddColumn(connectionString, tableName, fss.Value);
                }
            }

            // Referenced columns are only named and never created. They must already exist in the
            // related table, listed in the same order as the local ones.
            foreach (var frss in rd.RelatedFieldDescriptors.OrderBy(kv => kv.Key))
            {
                relarguments = relarguments == string.Empty
                    ? Enquote(frss.Value.FieldName)
                    : relarguments + ", " + Enquote(frss.Value.FieldName);
            }

            // The statement runs only when both tables exist. Otherwise the method returns
            // silently without adding the constraint.
            if (CheckTable(connectionString, tableName) && CheckTable(connectionString, reltableName))
            {
                using (MySqlConnection conn = new MySqlConnection(connectionString))
                {
                    conn.Open();
                    // Placeholders: {0} local table, {1} referenced table, {2} local columns, {3}
                    // referenced columns, {4} constraint name.
                    string addForeignKeyStatement = String.Format(
                                                        @"ALTER TABLE {0} ADD CONSTRAINT {4} FOREIGN KEY({2})
                                                                              REFERENCES {1} ({3})", Enquote(tableName), Enquote(reltableName), arguments, relarguments, Enquote(rd.Name));

                    MySqlCommand command = new MySqlCommand(addForeignKeyStatement, conn);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Drops either a foreign key or the primary key, chosen by rd.RelationType. Does nothing
        /// when the table is absent.
        /// </summary>
        public void DropForeignKeyConstraint(string connectionString, IRelationDescriptor rd)
        {
            if (CheckTable(connectionString, rd.TableName))
            {
                using (MySqlConnection conn = new MySqlConnection(connectionString))
                {
                    conn.Open();
                    // ALTER TABLE DROP with a bare name drops a column, so a foreign key is dropped
                    // as FOREIGN KEY name, and the primary key, which MySQL always names PRIMARY,
                    // as PRIMARY KEY. DropPrimaryKeyConstraint also routes through here.
                    string dropConstraint = String.Format(
                                                        @"ALTER TABLE {0} DROP {1}", Enquote(rd.TableName),
                                                        rd.RelationType == RelationType.PrimaryKey ? "PRIMARY KEY" : "FOREIGN KEY " + Enquote(rd.Name));

                    MySqlCommand command = new MySqlCommand(dropConstraint, conn);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Pass createTable as true to let the first key column create a missing table. The
        /// remaining key columns are added when absent, and then the PRIMARY KEY constraint is
        /// attached.
        /// </summary>
        public void AddPrimaryKeyConstraint(string connectionString, IPrimaryKeyDescriptor pkd, bool createTable)
        {
            // The loop builds the column list and also makes sure each key column exists before
            // the constraint is added.
            string tableName = pkd.TableName;
            string arguments = string.Empty;

            // FieldDescriptors is read by index from 0 to Count-1, so its keys must run from 0
            // without gaps.
            for (int i = 0; i < pkd.FieldDescriptors.Count; i++)
            {
                IFieldDescriptor fd = pkd.FieldDescriptors[i];
                arguments = arguments == string.Empty ? Enquote(fd.FieldName) : arguments + ", " + Enquote(fd.FieldName);

                // Only index 0 can create the table. This means the columns at indexes 1 and above
                // always go through IsContainColumn and AddColumn.
                if (i == 0 && createTable != false && !CheckTable(connectionString, tableName))
                {
                    // CreateTable checks for the table again and does nothing if it already
                    // exists.
                    CreateTable(connectionString, tableName, fd);
                }
                else if (!IsContainColumn(connectionString, pkd.TableName, fd))
                {
                    // With createTable false and the table missing, AddColumn does nothing, and
                    // the ALTER below then fails on the missing table.
                    AddColumn(connectionString, tableName, fd);
                }

            }

            // A table that already has a primary key makes this ALTER fail, because MySQL allows
            // one primary key per table.
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                // MySQL names every primary key PRIMARY, and MariaDB refuses that name when it is
                // given, as a key read back from either carries it: no name is given.
                string addPrimaryKeyStatement = String.Format(
                                                    @"ALTER TABLE {0} ADD  
                                                PRIMARY KEY  
                                            ({1})
                                            ", Enquote(tableName), arguments);

                MySqlCommand command = new MySqlCommand(addPrimaryKeyStatement, conn);
                command.ExecuteNonQuery();
            }
        }

        public void DropPrimaryKeyConstraint(string connectionString, IPrimaryKeyDescriptor pkd)
        {
            // DropForeignKeyConstraint picks the PRIMARY KEY form from pkd's RelationType, and
            // pkd.Name plays no part in that statement.
            DropForeignKeyConstraint(connectionString, pkd);
        }

        #endregion

        #region Row

        /// <summary>
        /// Builds the WHERE clause by equating each key field to its literal. Returns true when at
        /// least one row was deleted.
        /// </summary>
        public bool DeleteRow(string connectionString, IPrimaryKey pk)
        {
            // Stays false when nothing matched. This includes a null key value, whose = NULL
            // comparison matches no row.
            bool retVal = false;

            MySqlConnection conn = new MySqlConnection(connectionString);
            MySqlCommand dc = null;
            MySqlDataReader dataRow = null;

            // For example, key fields id = 5 and code = "x" give `id` = 5 AND `code` = 'x'. Fields
            // are taken in the enumeration order of pk.Fields.
            string whereclaus = string.Empty;

            foreach (IField fss in pk.Fields.Select(kv => kv.Value))
            {
                whereclaus = whereclaus == string.Empty
                        ? Enquote(fss.FieldName) + " = "
                        : whereclaus + " AND " + Enquote(fss.FieldName) + " = ";

                // A null key value produces "= NULL", which never matches in SQL, so no row is
                // deleted.
                if (fss.FieldValue != null)
                {
                    // Each type appends its own literal. A type not listed here appends nothing,
                    // which leaves a dangling "=" and makes the statement fail.
                    if (fss.FieldType == typeof(short) || fss.FieldType == Types.GetCLRNullableType(typeof(short)) ||
                    fss.FieldType == typeof(int) || fss.FieldType == Types.GetCLRNullableType(typeof(int)) ||
                    fss.FieldType == typeof(long) || fss.FieldType == Types.GetCLRNullableType(typeof(long)))
                    {
                        // Integers are written through ToString and without quotes, for example
                        // 42.
                        whereclaus += string.Format("{0}",
                            fss.FieldValue.ToString());
                    }
                    if (fss.FieldType == typeof(double) || fss.FieldType == Types.GetCLRNullableType(typeof(double)))
                    {
                        // The en-GB culture gives "." as the decimal separator, which MySQL
                        // expects. For example, 1.5 is written as 1.5 and not as 1,5.
                        whereclaus += string.Format("{0}",
                            ((double)fss.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    if (fss.FieldType == typeof(float) || fss.FieldType == Types.GetCLRNullableType(typeof(float)))
                    {
                        whereclaus += string.Format("{0}",
                            ((float)fss.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    if (fss.FieldType == typeof(decimal) || fss.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                    {
                        whereclaus += string.Format("{0}",
                            ((decimal)fss.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    if (fss.FieldType == typeof(string))
                    {
                        // Only a FieldType of exactly string gets quotes, and the value is escaped
                        // before it is wrapped.
                        whereclaus += string.Format("'{0}'", EscapeLiteral(fss.FieldValue.ToString()));
                    }
                    if (fss.FieldType == typeof(DateTime) || fss.FieldType == Types.GetCLRNullableType(typeof(DateTime)))
                    {
                        // The format keeps whole seconds only, so a time of 12:00:00.750 is
                        // written as 12:00:00.
                        whereclaus += string.Format("'{0}'",
                            ((DateTime)fss.FieldValue).ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    if (fss.FieldType == typeof(bool) || fss.FieldType == Types.GetCLRNullableType(typeof(bool)))
                    {
                        // Booleans are written as 1 or 0.
                        whereclaus += string.Format("{0}", ((bool)fss.FieldValue ? 1 : 0));
                    }
                    if (fss.FieldType == typeof(Guid) || fss.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                    {
                        // A Guid is stored as binary. Format "N" gives 32 hexadecimal digits
                        // without dashes, which unhex turns back into 16 bytes.
                        whereclaus += string.Format("unhex('{0}')", ((Guid)fss.FieldValue).ToString("N"));
                    }
                }
                else
                {
                    whereclaus += "NULL";
                }
            }

            try
            {
                conn.Open();
                // pk.TableName is enquoted as it stands, so it should arrive without backticks.
                // UpdateRow unquotes its table name first, and this method does not.
                dc = new MySqlCommand(string.Format("DELETE FROM {0} WHERE {1}", Enquote(pk.TableName), whereclaus), conn);
                // Any count above zero gives true. A key that matches several rows deletes all of
                // them.
                int removed = dc.ExecuteNonQuery();
                if (removed > 0)
                    retVal = true;
            }
            finally
            {
                // The finally block disposes the command and the connection even when the DELETE
                // throws.
                if (dataRow != null)
                    dataRow.Dispose();

                if (dc != null)
                    dc.Dispose();

                if (conn != null)
                    conn.Dispose();
            }

            return retVal;
        }

        public bool DeleteRow(string connectionString, IRow row)
        {
            // When the row has no primary key, the cast of null succeeds, but DeleteRow then
            // throws on pk.Fields.
            PrimaryKey pk = (PrimaryKey)row.Relations.FirstOrDefault(r => r.RelationType == RelationType.PrimaryKey);

            // The row's primary key relation supplies both the table and the key values. The row's
            // other relations and fields play no part in the delete.
            return DeleteRow(connectionString, pk);
        }

        /// <summary>
        /// Inserts the plain fields first and then the fields of every relation. The obsorved list
        /// keeps a field shared by several relations from being inserted twice.
        /// </summary>
        public void AddRow(string connectionString, IRow row)
        {
            // One connection is opened first and held while the statement text is built, and is
            // then used for the INSERT.
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                // The table name comes from the primary key relation, so First throws when the row
                // has no primary key.
                string tableName = row.Relations.First(r => r.RelationType == RelationType.PrimaryKey).TableName;
                string arguments = string.Empty, values = string.Empty;

                // Plain fields are written before relation fields, with names and values in the
                // same order, so the two lists stay aligned position by position.
                foreach (var field in row.Fields)
                {
                    // Each name and each value carries a trailing comma, and TrimEnd removes the
                    // last one before the statement is built.
                    arguments = arguments + Enquote(field.FieldName) + ",";
                    if (field.FieldValue != null)
                    {
                        // Each branch appends one value followed by a comma. A FieldType that
                        // matches no branch appends the name but no value, so the column and value
                        // counts differ and the INSERT fails.
                        if (field.FieldType == typeof(short) || field.FieldType == Types.GetCLRNullableType(typeof(short)) ||
                        field.FieldType == typeof(int) || field.FieldType == Types.GetCLRNullableType(typeof(int)) ||
                        field.FieldType == typeof(long) || field.FieldType == Types.GetCLRNullableType(typeof(long)))
                        {
                            values += string.Format("{0},",
                                field.FieldValue.ToString());
                        }

                        if (field.FieldType == typeof(double) || field.FieldType == Types.GetCLRNullableType(typeof(double)))
                        {
                            values += string.Format("{0},",
                                ((double)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                        }

                        if (field.FieldType == typeof(float) || field.FieldType == Types.GetCLRNullableType(typeof(float)))
                        {
                            values += string.Format("{0},",
                                ((float)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                        }

                        if (field.FieldType == typeof(decimal) || field.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                        {
                            values += string.Format("{0},",
                                ((decimal)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                        }

                        if (field.FieldType == typeof(string))
                        {
                            values += string.Format("'{0}',",
                                EscapeLiteral(field.FieldValue.ToString()));
                        }

                        if (field.FieldType == typeof(DateTime) || field.FieldType == Types.GetCLRNullableType(typeof(DateTime)))
                        {
                            values += string.Format("'{0}',",
                                ((DateTime)field.FieldValue).ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                        if (field.FieldType == typeof(bool) || field.FieldType == Types.GetCLRNullableType(typeof(bool)))
                        {
                            values += string.Format("{0},",
                                ((bool)field.FieldValue ? 1 : 0));
                        }

                        if (field.FieldType == typeof(Guid) || field.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                        {
                            values += string.Format("unhex('{0}'),",
                                ((Guid)field.FieldValue).ToString("N"));
                        }
                    }
                    else
                    {
                        values += "NULL,";
                    }
                }

                List<IField> obsorved = new List<IField>();

                // Relations are visited in row.Relations order. Plain fields are never put into
                // obsorved, so a field that is both plain and part of a relation is listed twice.
                foreach (var rd in row.Relations)
                {
                    foreach (var field in rd.Fields.Select(kv => kv.Value))
                    {
                        // Duplicates are found with Equals on IField. Whether a foreign key field
                        // matching a primary key field counts as the same depends on that Equals.
                        if (!obsorved.Exists((IField f) => { return f.Equals(field); }))
                        {
                            obsorved.Add(field);
                            arguments = arguments + Enquote(field.FieldName) + ",";
                            if (field.FieldValue != null)
                            {
                                if (field.FieldType == typeof(short) || field.FieldType == Types.GetCLRNullableType(typeof(short)) ||
                                field.FieldType == typeof(int) || field.FieldType == Types.GetCLRNullableType(typeof(int)) ||
                                field.FieldType == typeof(long) || field.FieldType == Types.GetCLRNullableType(typeof(long)))
                                {
                                    values += string.Format("{0},",
                                        field.FieldValue.ToString());
                                }

                                if (field.FieldType == typeof(double) || field.FieldType == Types.GetCLRNullableType(typeof(double)))
                                {
                                    values += string.Format("{0},",
                                        ((double)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                                }

                                if (field.FieldType == typeof(float) || field.FieldType == Types.GetCLRNullableType(typeof(float)))
                                {
                                    values += string.Format("{0},",
                                        ((float)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                                }

                                if (field.FieldType == typeof(decimal) || field.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                                {
                                    values += string.Format("{0},",
                                        ((decimal)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                                }

                                if (field.FieldType == typeof(string))
                                {
                                    values += string.Format("'{0}',",
                                        EscapeLiteral(field.FieldValue.ToString()));
                                }

                                if (field.FieldType == typeof(DateTime) || field.FieldType == Types.GetCLRNullableType(typeof(DateTime)))
                                {
                                    values += string.Format("'{0}',",
                                        ((DateTime)field.FieldValue).ToString("yyyy-MM-dd HH:mm:ss"));
                                }
                                if (field.FieldType == typeof(bool) || field.FieldType == Types.GetCLRNullableType(typeof(bool)))
                                {
                                    values += string.Format("{0},",
                                        ((bool)field.FieldValue ? 1 : 0));
                                }

                                if (field.FieldType == typeof(Guid) || field.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                                {
                                    values += string.Format("unhex('{0}'),",
                                        ((Guid)field.FieldValue).ToString("N"));
                                }
                            }
                            else
                            {
                                values += "NULL,";
                            }
                        }
                    }
                }

                // TrimEnd removes every trailing comma and space, not just one of each.
                char[] args = { ',', ' ' };

                arguments = arguments.TrimEnd(args);
                values = values.TrimEnd(args);

                // For example, a plain field name = 'x' and a key field id = 1 give Insert Into
                // `t` (`name`,`id`) values ('x',1).
                string insertStatement = string.Format(
                                                        "Insert Into {0} ({1}) values ({2})", Enquote(tableName), arguments, values);

                MySqlCommand command = new MySqlCommand(insertStatement, conn);
                // The affected row count is not checked. A duplicate key or a failed foreign key
                // surfaces as the server's exception.
                command.ExecuteNonQuery();

            }
        }

        /// <summary>
        /// Updates by primary key. The SET list covers the non-key relation fields first, with
        /// duplicates skipped, followed by the plain fields. The key fields themselves are never
        /// set.
        /// </summary>
        public void UpdateRow(string connectionString, IRow row)
        {
            // First throws when the row has no primary key, and the cast requires the concrete
            // PrimaryKey type.
            PrimaryKey pkrd = (PrimaryKey)row.Relations
                                                .First(r => r.RelationType == RelationType.PrimaryKey);

            // The table name is unquoted here and enquoted again below, so a name that arrives
            // already wrapped in backticks is not wrapped twice.
            string tableName = Unquote(pkrd.TableName);
            string whereClaus = string.Empty;

            // The WHERE clause is built the same way as in DeleteRow, for example `id` = 5 AND
            // `ver` = 2. A null key value gives = NULL, which matches nothing, so no row is
            // updated.
            foreach (var f in pkrd.Fields.Select(kv => kv.Value))
            {
                whereClaus = whereClaus == string.Empty
                        ? Enquote(f.FieldName) + " = "
                        : whereClaus + " AND " + Enquote(f.FieldName) + " = ";

                if (f.FieldValue != null)
                {
                    if (f.FieldType == typeof(short) || f.FieldType == Types.GetCLRNullableType(typeof(short)) ||
                    f.FieldType == typeof(int) || f.FieldType == Types.GetCLRNullableType(typeof(int)) ||
                    f.FieldType == typeof(long) || f.FieldType == Types.GetCLRNullableType(typeof(long)))
                    {
                        whereClaus += string.Format("{0}", f.FieldValue.ToString());
                    }

                    if (f.FieldType == typeof(double) || f.FieldType == Types.GetCLRNullableType(typeof(double)))
                    {
                        whereClaus += string.Format("{0}", ((double)f.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }

                    if (f.FieldType == typeof(float) || f.FieldType == Types.GetCLRNullableType(typeof(float)))
                    {
                        whereClaus += string.Format("{0}", ((float)f.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }

                    if (f.FieldType == typeof(decimal) || f.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                    {
                        whereClaus += string.Format("{0}", ((decimal)f.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }

                    if (f.FieldType == typeof(string))
                    {
                        whereClaus += string.Format("'{0}'", EscapeLiteral(f.FieldValue.ToString()));
                    }

                    if (f.FieldType == typeof(DateTime) || f.FieldType == Types.GetCLRNullableType(typeof(DateTime)))
                    {
                        whereClaus += string.Format("'{0}'", ((DateTime)f.FieldValue).ToString("yyyy-MM-dd HH:mm:ss"));
                    }

                    if (f.FieldType == typeof(bool) || f.FieldType == Types.GetCLRNullableType(typeof(bool)))
                    {
                        whereClaus += string.Format("{0}", ((bool)f.FieldValue ? 1 : 0));
                    }

                    if (f.FieldType == typeof(Guid) || f.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                    {
                        whereClaus += string.Format("unhex('{0}')", ((Guid)f.FieldValue).ToString("N"));
                    }
                }
                else
                {
                    whereClaus += "NULL";
                }
            }

            // obsorved collects the relation fields already placed in SET. A column shared by two
            // foreign keys is assigned only once when IField.Equals matches the two fields.
            List<IField> obsorved = new List<IField>();
            string updateClaus = string.Empty;

            // The duplicate check covers only the relation fields. A plain field that also appears
            // in a relation would be assigned twice in SET.
            foreach (var rd in row.Relations.Where(r => r.RelationType != RelationType.PrimaryKey).ToList())
            {
                // Foreign key fields come first in SET. For example, a foreign key field owner = 7
                // and a plain field name = 'x' give SET `owner` = 7, `name` = 'x'.
                foreach (var f in rd.Fields.Select(kv => kv.Value))
                {
                    if (!obsorved.Exists(f1 => { return f1.Equals(f); }))
                    {
                        obsorved.Add(f);

                        updateClaus = updateClaus == string.Empty
                        ? Enquote(f.FieldName)
                        : updateClaus + ", " + Enquote(f.FieldName);

                        if (f.FieldValue != null)
                        {
                            if (f.FieldType == typeof(short) || f.FieldType == Types.GetCLRNullableType(typeof(short)) ||
                            f.FieldType == typeof(int) || f.FieldType == Types.GetCLRNullableType(typeof(int)) ||
                            f.FieldType == typeof(long) || f.FieldType == Types.GetCLRNullableType(typeof(long)))
                            {
                                updateClaus += string.Format(" = {0}", f.FieldValue.ToString());
                            }

                            if (f.FieldType == typeof(double) || f.FieldType == Types.GetCLRNullableType(typeof(double)))
                            {
                                updateClaus += string.Format(" = {0}", ((double)f.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                            }

                            if (f.FieldType == typeof(float) || f.FieldType == Types.GetCLRNullableType(typeof(float)))
                            {
                                updateClaus += string.Format(" = {0}", ((float)f.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                            }

                            if (f.FieldType == typeof(decimal) || f.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                            {
                                updateClaus += string.Format(" = {0}", ((decimal)f.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                            }

                            if (f.FieldType == typeof(string))
                            {
                                updateClaus += string.Format(" = '{0}'", EscapeLiteral(f.FieldValue.ToString()));
                            }

                            if (f.FieldType == typeof(DateTime) || f.FieldType == Types.GetCLRNullableType(typeof(DateTime)))
                            {
                                updateClaus += string.Format(" = '{0}'", ((DateTime)f.FieldValue).ToString("yyyy-MM-dd HH:mm:ss"));
                            }

                            if (f.FieldType == typeof(bool) || f.FieldType == Types.GetCLRNullableType(typeof(bool)))
                            {
                                updateClaus += string.Format(" = {0}", ((bool)f.FieldValue ? 1 : 0));
                            }

                            if (f.FieldType == typeof(Guid) || f.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                            {
                                updateClaus += string.Format(" = unhex('{0}')", ((Guid)f.FieldValue).ToString("N"));
                            }
                        }
                        else
                        {
                            updateClaus += " = NULL";
                        }
                    }
                }
            }

            // Plain fields are appended after the relation fields without a duplicate check.
            foreach (var f in row.Fields)
            {
                updateClaus = updateClaus == string.Empty
                        ? Enquote(f.FieldName)
                        : updateClaus + ", " + Enquote(f.FieldName);

                if (f.FieldValue != null)
                {
                    if (f.FieldType == typeof(short) || f.FieldType == Types.GetCLRNullableType(typeof(short)) ||
                        f.FieldType == typeof(int) || f.FieldType == Types.GetCLRNullableType(typeof(int)) ||
                        f.FieldType == typeof(long) || f.FieldType == Types.GetCLRNullableType(typeof(long)))
                    {
                        updateClaus += string.Format(" = {0}", f.FieldValue.ToString());
                    }

                    if (f.FieldType == typeof(double) || f.FieldType == Types.GetCLRNullableType(typeof(double)))
                    {
                        updateClaus += string.Format(" = {0}",
                            ((double)f.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }

                    if (f.FieldType == typeof(float) || f.FieldType == Types.GetCLRNullableType(typeof(float)))
                    {
                        updateClaus += string.Format(" = {0}",
                            ((float)f.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }

                    if (f.FieldType == typeof(decimal) || f.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                    {
                        updateClaus += string.Format(" = {0}",
                            ((decimal)f.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }

                    if (f.FieldType == typeof(string))
                    {
                        updateClaus += string.Format(" = '{0}'", EscapeLiteral(f.FieldValue.ToString()));
                    }

                    if (f.FieldType == typeof(DateTime) || f.FieldType == Types.GetCLRNullableType(typeof(DateTime)))
                    {
                        updateClaus += string.Format(" = '{0}'",
                            ((DateTime)f.FieldValue).ToString("yyyy-MM-dd HH:mm:ss"));
                    }

                    if (f.FieldType == typeof(bool) || f.FieldType == Types.GetCLRNullableType(typeof(bool)))
                    {
                        updateClaus += string.Format(" = {0}", ((bool)f.FieldValue ? 1 : 0));
                    }

                    if (f.FieldType == typeof(Guid) || f.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                    {
                        updateClaus += string.Format(" = unhex('{0}')", ((Guid)f.FieldValue).ToString("N"));
                    }
                }
                else
                {
                    updateClaus += " = NULL";
                }
            }

            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                // With no non-key relations and no plain fields, updateClaus stays empty and the
                // statement has nothing after SET, which the server rejects.
                string updateStatement = String.Format(
                                    @"UPDATE {0}
                                    SET {1}
                                    WHERE {2}", Enquote(tableName), updateClaus, whereClaus);

                MySqlCommand command = new MySqlCommand(updateStatement, conn);
                // The affected row count is ignored. A key that matches no row leaves the table
                // unchanged and raises no error.
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns null when the table is absent or no row matches. The column list follows the
        /// descriptor order so that hex aliases keep the original column names.
        /// </summary>
        public IRow SelectRow(string connectionString, IPrimaryKey pk)
        {
            IRow retVal = null;
            // The structure is read from the catalog on every call, which costs several queries.
            // Its descriptors, not the pk, decide which columns are selected and how reader values
            // become fields.
            IRowDescriptor rd = SelectTableStructure(connectionString, pk.TableName);

            if (rd == null)
            {
                return retVal;
            }

            string predicate = string.Empty;

            /* Collect Predicate*/
            foreach (IField fss in pk.Fields.Select(kv => kv.Value))
            {
                // The predicate follows the same literal rules as DeleteRow. A null key value
                // gives = NULL, so no row is found and null is returned.
                predicate = predicate == string.Empty
                        ? Enquote(fss.FieldName) + " = "
                        : predicate + " AND " + Enquote(fss.FieldName) + " = ";

                if (fss.FieldValue != null)
                {
                    if (fss.FieldType == typeof(short) || fss.FieldType == Types.GetCLRNullableType(typeof(short)) ||
                    fss.FieldType == typeof(int) || fss.FieldType == Types.GetCLRNullableType(typeof(int)) ||
                    fss.FieldType == typeof(long) || fss.FieldType == Types.GetCLRNullableType(typeof(long)))
                    {
                        predicate += string.Format("{0}",
                            fss.FieldValue.ToString());
                    }
                    if (fss.FieldType == typeof(double) || fss.FieldType == Types.GetCLRNullableType(typeof(double)))
                    {
                        predicate += string.Format("{0}",
                            ((double)fss.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    if (fss.FieldType == typeof(float) || fss.FieldType == Types.GetCLRNullableType(typeof(float)))
                    {
                        predicate += string.Format("{0}",
                            ((float)fss.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    if (fss.FieldType == typeof(decimal) || fss.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                    {
                        predicate += string.Format("{0}",
                            ((decimal)fss.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    if (fss.FieldType == typeof(string))
                    {
                        predicate += string.Format("'{0}'", EscapeLiteral(fss.FieldValue.ToString()));
                    }
                    if (fss.FieldType == typeof(DateTime) || fss.FieldType == Types.GetCLRNullableType(typeof(DateTime)))
                    {
                        predicate += string.Format("'{0}'",
                            ((DateTime)fss.FieldValue).ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    if (fss.FieldType == typeof(bool) || fss.FieldType == Types.GetCLRNullableType(typeof(bool)))
                    {
                        predicate += string.Format("{0}", ((bool)fss.FieldValue ? 1 : 0));
                    }
                    if (fss.FieldType == typeof(Guid) || fss.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                    {
                        predicate += string.Format("unhex('{0}')", ((Guid)fss.FieldValue).ToString("N"));
                    }
                }
                else
                {
                    predicate += "NULL";
                }
            }
            /* Collect column list*/
            string columnList = string.Empty;

            // The columns of every relation come first, in key order, followed by the plain
            // columns. A column shared by a primary and a foreign key is listed twice. Values
            // below are read by name, so this order only shapes the SQL text.
            foreach (var r in rd.RelationDescriptors)
            {
                foreach (var fd in r.FieldDescriptors.OrderBy(kv => kv.Key).Select(kv => kv.Value))
                {
                    if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                    {
                        // Each Guid column is read back as hex(col) AS col. The 32-character
                        // string is then parsed by new Guid below.
                        columnList = columnList == string.Empty ? string.Format("hex({0}) AS {0}", Enquote(fd.FieldName)) : columnList + ", " + string.Format("hex({0}) AS {0}", Enquote(fd.FieldName));
                    }
                    else
                    {
                        columnList = columnList == string.Empty ? Enquote(fd.FieldName) : columnList + ", " + Enquote(fd.FieldName);
                    }
                }
            }
            foreach (var fd in rd.FieldDescriptors)
            {
                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                {
                    columnList = columnList == string.Empty ? string.Format("hex({0}) AS {0}", Enquote(fd.FieldName)) : columnList + ", " + string.Format("hex({0}) AS {0}", Enquote(fd.FieldName));
                }
                else
                {
                    columnList = columnList == string.Empty ? Enquote(fd.FieldName) : columnList + ", " + Enquote(fd.FieldName);
                }
            }


            // The finally block disposes the connection even when a value conversion below throws.
            MySqlConnection conn = new MySqlConnection(connectionString);
            try
            {
                conn.Open();
                // Placeholders: {0} table, {1} predicate, {2} column list.
                string selectStatement = string.Format("SELECT {2} FROM {0} WHERE {1}", Enquote(pk.TableName), predicate, columnList);
                MySqlCommand cmd = new MySqlCommand(selectStatement, conn);
                MySqlDataReader dr = cmd.ExecuteReader();

                List<IField> fields = new List<IField>();
                List<IRelation> relations = new List<IRelation>();

                // Only the first matching row is read. With no match, retVal stays null.
                if (dr.Read())
                {
                    fields.Clear(); relations.Clear();

                    foreach (var r in rd.RelationDescriptors)
                    {
                        var fs = new Dictionary<int, IField>();
                        var relfs = new Dictionary<int, IField>();

                        // Primary key and foreign key relations are rebuilt, and a relation of any
                        // other type is skipped.
                        if (r.RelationType == RelationType.PrimaryKey)
                        {
                            for (int i = 0; i < r.FieldDescriptors.Count; i++)
                            {
                                // The key field descriptors are read by index 0..Count-1. This
                                // relies on their dictionary keys being contiguous from 0, as
                                // CollectPKRelations builds them.
                                var fd = r.FieldDescriptors[i];

                                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                                {
                                    if (dr[fd.FieldName] is DBNull)
                                    {
                                        fs.Add(i, new Field(fd, null));
                                    }
                                    else
                                    {
                                        // The round trip is consistent. ToString("N") writes 32
                                        // hex digits, unhex stores them as bytes, hex returns the
                                        // same digits, and new Guid parses them back to the
                                        // original value.
                                        fs.Add(i, new Field(fd, new Guid((string)dr[fd.FieldName])));
                                    }
                                }
                                else
                                {
                                    // Other values keep the type the provider returned and are not
                                    // converted to the descriptor's CLR type. DBNull becomes null.
                                    fs.Add(i, new Field(fd, dr[fd.FieldName] is DBNull ? null : dr[fd.FieldName]));
                                }
                            }
                            relations.Add(new PrimaryKey(r.TableName, fs, r.Name));
                        }
                        else if (r.RelationType == RelationType.ForeignKey)
                        {
                            for (int i = 0; i < r.FieldDescriptors.Count; i++)
                            {
                                var fd = r.FieldDescriptors[i];
                                // RelatedFieldDescriptors is read with the same index i, so both
                                // sides need keys from 0 to Count-1, as CollectFKRelations builds
                                // them.
                                var refFd = ((IForeignKeyDescriptor)r).RelatedFieldDescriptors[i];

                                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                                {
                                    if (dr[fd.FieldName] is DBNull)
                                    {
                                        fs.Add(i, new Field(fd, null));
                                        relfs.Add(i, new Field(refFd, null));
                                    }
                                    else
                                    {
                                        fs.Add(i, new Field(fd, new Guid((string)dr[fd.FieldName])));
                                        // The referenced side gets the same value as the local
                                        // column, because the referenced value is not selected
                                        // separately.
                                        relfs.Add(i, new Field(refFd, new Guid((string)dr[fd.FieldName])));
                                    }
                                }
                                else
                                {
                                    fs.Add(i, new Field(fd, dr[fd.FieldName] is DBNull ? null : dr[fd.FieldName]));
                                    // Non-Guid values are paired the same way: the referenced
                                    // field takes the local column's value.
                                    relfs.Add(i, new Field(refFd, dr[fd.FieldName] is DBNull ? null : dr[fd.FieldName]));
                                }
                            }
                            relations.Add(new ForeignKey(r.TableName, fs, ((IForeignKeyDescriptor)r).RelatedTableName, relfs, r.Name));
                        }
                    }

                    // Plain fields are rebuilt last, one per plain column descriptor, in
                    // descriptor order.
                    foreach (var fdsc in rd.FieldDescriptors)
                    {
                        if (fdsc.FieldType == typeof(Guid) || fdsc.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                        {
                            if (dr[fdsc.FieldName] is DBNull)
                            {
                                fields.Add(new Field(fdsc, null));
                            }
                            else
                            {
                                fields.Add(new Field(fdsc, new Guid((string)dr[fdsc.FieldName])));
                            }
                        }
                        else
                        {
                            fields.Add(new Field(fdsc, dr[fdsc.FieldName] is DBNull ? null : dr[fdsc.FieldName]));
                        }
                    }

                    // fields and relations were created for this call, so the returned row shares
                    // them with no other row.
                    retVal = new Row(fields, relations);
                }
            }
            finally
            {
                if (conn != null)
                    conn.Dispose();
            }
            return retVal;
        }

        /// <summary>
        /// Returns null instead of an empty list when the table does not exist. Every matching row
        /// is materialised before the method returns.
        /// </summary>
        public IEnumerable<IRow> SelectRows(string connectionString, string tableName)
        {
            List<IRow> retVal = new List<IRow>();
            // An absent table gives null rather than an empty list. An existing table with no rows
            // gives an empty list.
            IRowDescriptor rd = SelectTableStructure(connectionString, tableName);

            if (rd == null)
            {
                return null;
            }

            /* Collect column list*/
            string columnList = string.Empty;

            // The column list follows the same rules as in SelectRow: relation columns first in
            // key order, then plain columns, with hex used for Guids.
            foreach (var r in rd.RelationDescriptors)
            {
                foreach (var fd in r.FieldDescriptors.OrderBy(kv => kv.Key).Select(kv => kv.Value))
                {
                    if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                    {
                        columnList = columnList == string.Empty ? string.Format("hex({0}) AS {0}", Enquote(fd.FieldName)) : columnList + ", " + string.Format("hex({0}) AS {0}", Enquote(fd.FieldName));
                    }
                    else
                    {
                        columnList = columnList == string.Empty ? Enquote(fd.FieldName) : columnList + ", " + Enquote(fd.FieldName);
                    }
                }
            }
            foreach (var fd in rd.FieldDescriptors)
            {
                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                {
                    columnList = columnList == string.Empty ? string.Format("hex({0}) AS {0}", Enquote(fd.FieldName)) : columnList + ", " + string.Format("hex({0}) AS {0}", Enquote(fd.FieldName));
                }
                else
                {
                    columnList = columnList == string.Empty ? Enquote(fd.FieldName) : columnList + ", " + Enquote(fd.FieldName);
                }
            }

            MySqlConnection conn = new MySqlConnection(connectionString);
            try
            {
                conn.Open();
                // There is no WHERE clause, so every row is read. With no ORDER BY, the order of
                // the rows is not defined.
                string selectStatement = string.Format("SELECT {1} FROM {0}"
                                                        , Enquote(tableName), columnList);
                MySqlCommand cmd = new MySqlCommand(selectStatement, conn);
                MySqlDataReader dr = cmd.ExecuteReader();

                List<IField> fields = new List<IField>();
                List<IRelation> relations = new List<IRelation>();

                while (dr.Read())
                {
                    // The lists are cleared here, yet each Row built later is constructed with
                    // these same list objects. Whether rows stay independent depends on Row
                    // copying them.
                    fields.Clear(); relations.Clear();

                    // Each row is rebuilt exactly as in SelectRow, from the descriptor that was
                    // read once before the query.
                    foreach (var r in rd.RelationDescriptors)
                    {
                        Dictionary<int, IField> fs = new Dictionary<int, IField>();
                        Dictionary<int, IField> relfs = new Dictionary<int, IField>();

                        if (r.RelationType == RelationType.PrimaryKey)
                        {
                            for (int i = 0; i < r.FieldDescriptors.Count; i++)
                            {
                                var fd = r.FieldDescriptors[i];

                                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                                {
                                    if (dr[fd.FieldName] is DBNull)
                                    {
                                        fs.Add(i, new Field(fd, null));
                                    }
                                    else
                                    {
                                        fs.Add(i, new Field(fd, new Guid((string)dr[fd.FieldName])));
                                    }
                                }
                                else
                                {
                                    fs.Add(i, new Field(fd, dr[fd.FieldName] is DBNull ? null : dr[fd.FieldName]));
                                }
                            }
                            relations.Add(new PrimaryKey(r.TableName, fs, r.Name));
                        }
                        else if (r.RelationType == RelationType.ForeignKey)
                        {
                            for (int i = 0; i < r.FieldDescriptors.Count; i++)
                            {
                                var fd = r.FieldDescriptors[i];
                                var refFd = ((IForeignKeyDescriptor)r).RelatedFieldDescriptors[i];

                                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                                {
                                    if (dr[fd.FieldName] is DBNull)
                                    {
                                        fs.Add(i, new Field(fd, null));
                                        relfs.Add(i, new Field(refFd, null));
                                    }
                                    else
                                    {
                                        fs.Add(i, new Field(fd, new Guid((string)dr[fd.FieldName])));
                                        relfs.Add(i, new Field(refFd, new Guid((string)dr[fd.FieldName])));
                                    }
                                }
                                else
                                {
                                    fs.Add(i, new Field(fd, dr[fd.FieldName] is DBNull ? null : dr[fd.FieldName]));
                                    relfs.Add(i, new Field(refFd, dr[fd.FieldName] is DBNull ? null : dr[fd.FieldName]));
                                }
                            }
                            relations.Add(new ForeignKey(r.TableName, fs, ((IForeignKeyDescriptor)r).RelatedTableName, relfs, r.Name));
                        }
                    }

                    foreach (var fdsc in rd.FieldDescriptors)
                    {
                        if (fdsc.FieldType == typeof(Guid) || fdsc.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                        {
                            if (dr[fdsc.FieldName] is DBNull)
                            {
                                fields.Add(new Field(fdsc, null));
                            }
                            else
                            {
                                fields.Add(new Field(fdsc, new Guid((string)dr[fdsc.FieldName])));
                            }
                        }
                        else
                        {
                            fields.Add(new Field(fdsc, dr[fdsc.FieldName] is DBNull ? null : dr[fdsc.FieldName]));
                        }
                    }

                    retVal.Add(new Row(fields, relations));
                }
            }
            finally
            {
                if (conn != null)
                    conn.Dispose();
            }
            // Reading stops when the reader is exhausted. The connection is disposed in finally,
            // also when a conversion throws.
            return retVal;
        }

        /// <summary>
        /// Works like the unfiltered overload, but joins each comparison into a WHERE clause with
        /// AND. An empty predicate sequence selects every row, and a null predicate throws on
        /// Count.
        /// </summary>
        public IEnumerable<IRow> SelectRows(string connectionString, string tableName, IEnumerable<IORMComparison> predicate)
        {
            List<IRow> retVal = new List<IRow>();
            // The structure is read before the predicate is built, so each comparison can be
            // checked against it.
            IRowDescriptor rd = SelectTableStructure(connectionString, tableName);

            if (rd == null)
            {
                return null;
            }

            /* Collect column list*/
            string columnList = string.Empty;

            foreach (var r in rd.RelationDescriptors)
            {
                foreach (var fd in r.FieldDescriptors.OrderBy(kv => kv.Key).Select(kv => kv.Value))
                {
                    if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                    {
                        columnList = columnList == string.Empty ? string.Format("hex({0}) AS {0}", Enquote(fd.FieldName)) : columnList + ", " + string.Format("hex({0}) AS {0}", Enquote(fd.FieldName));
                    }
                    else
                    {
                        columnList = columnList == string.Empty ? Enquote(fd.FieldName) : columnList + ", " + Enquote(fd.FieldName);
                    }
                }
            }
            foreach (var fd in rd.FieldDescriptors)
            {
                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                {
                    columnList = columnList == string.Empty ? string.Format("hex({0}) AS {0}", Enquote(fd.FieldName)) : columnList + ", " + string.Format("hex({0}) AS {0}", Enquote(fd.FieldName));
                }
                else
                {
                    columnList = columnList == string.Empty ? Enquote(fd.FieldName) : columnList + ", " + Enquote(fd.FieldName);
                }
            }

            /* Predicate */
            string predicateConstruction = string.Empty;

            // Count is called on the enumerable here and again below, so a lazy predicate sequence
            // is enumerated several times.
            if (predicate.Count() > 0)
            {
                // Comparisons are joined only with AND. There is no way here to express OR.
                foreach (var pd in predicate)
                {
                    // Each comparison is checked against the table structure before it is used.
                    // What a mismatch does depends on CheckCorrespondenceToRowDescriptor.
                    pd.CheckCorrespondenceToRowDescriptor(rd);
                    string insertConditionWord;
                    // Each operator text carries its own spaces, so the quoted field name and the
                    // literal can be concatenated directly.
                    switch (pd.Condition)
                    {
                        case ORMComparisonOperator.Equal:
                            // A null value is written as IS NULL or IS NOT NULL, because "= NULL"
                            // never matches.
                            if (pd.Value == null)
                            {
                                insertConditionWord = " IS ";
                            }
                            else
                            {
                                insertConditionWord = " = ";
                            }

                            break;
                        case ORMComparisonOperator.Greater:
                            insertConditionWord = " > ";
                            break;
                        case ORMComparisonOperator.GreaterOrEqual:
                            insertConditionWord = " >= ";
                            break;
                        // IN writes only the keyword here. The parenthesised list is added after
                        // the switch.
                        case ORMComparisonOperator.In:
                            insertConditionWord = " IN ";
                            break;
                        case ORMComparisonOperator.Less:
                            insertConditionWord = " < ";
                            break;
                        case ORMComparisonOperator.LessOrEqual:
                            insertConditionWord = " <= ";
                            break;
                        // The LIKE pattern goes through PredicateLiteral like any other value, so
                        // a string pattern is quoted and escaped.
                        case ORMComparisonOperator.Like:
                            insertConditionWord = " LIKE ";
                            break;
                        case ORMComparisonOperator.NotEqual:
                            if (pd.Value == null)
                            {
                                // A null value with NotEqual gives IS NOT NULL.
                                insertConditionWord = " IS NOT ";
                            }
                            else
                            {
                                insertConditionWord = " <> ";
                            }
                            break;
                        // Any other operator value falls back to equality. A null value then gives
                        // = NULL, which matches nothing.
                        default:
                            insertConditionWord = " = ";
                            break;
                    }

                    // For example, Age Greater 30 followed by Name Equal null gives `Age` > 30 AND
                    // `Name` IS NULL.
                    predicateConstruction = predicateConstruction == string.Empty
                        ? Enquote(pd.FieldName) + insertConditionWord
                        : predicateConstruction + " AND " + Enquote(pd.FieldName) + insertConditionWord;


                    // IN takes a list in parentheses: the items of an enumerable value, or the value alone.
                    if (pd.Condition == ORMComparisonOperator.In)
                        predicateConstruction += "(" + string.Join(", ", Comparison.Items(pd.Value).Select(PredicateLiteral)) + ")";
                    else
                        predicateConstruction += PredicateLiteral(pd.Value);
                }
            }

            // The connection opens only after the predicate text is built, so
            // CheckCorrespondenceToRowDescriptor runs before any data query.
            MySqlConnection conn = new MySqlConnection(connectionString);
            try
            {
                conn.Open();
                string selectStatement;
                if (predicate.Count() > 0)
                {
                    // Placeholders: {0} table, {1} column list, {2} the AND-joined predicate.
                    selectStatement = string.Format("SELECT {1} FROM {0} WHERE {2}"
                                , Enquote(tableName), columnList, predicateConstruction);
                }
                else
                {
                    selectStatement = string.Format("SELECT {1} FROM {0}"
                                                        , Enquote(tableName), columnList);
                }
                MySqlCommand cmd = new MySqlCommand(selectStatement, conn);
                MySqlDataReader dr = cmd.ExecuteReader();

                List<IField> fields = new List<IField>();
                List<IRelation> relations = new List<IRelation>();

                // Row mapping repeats SelectRow's, so the same descriptor drives both the column
                // list and the reads.
                while (dr.Read())
                {
                    fields.Clear(); relations.Clear();

                    foreach (var r in rd.RelationDescriptors)
                    {
                        Dictionary<int, IField> fs = new Dictionary<int, IField>();
                        Dictionary<int, IField> relfs = new Dictionary<int, IField>();

                        if (r.RelationType == RelationType.PrimaryKey)
                        {
                            for (int i = 0; i < r.FieldDescriptors.Count; i++)
                            {
                                var fd = r.FieldDescriptors[i];

                                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                                {
                                    if (dr[fd.FieldName] is DBNull)
                                    {
                                        fs.Add(i, new Field(fd, null));
                                    }
                                    else
                                    {
                                        fs.Add(i, new Field(fd, new Guid((string)dr[fd.FieldName])));
                                    }
                                }
                                else
                                {
                                    fs.Add(i, new Field(fd, dr[fd.FieldName] is DBNull ? null : dr[fd.FieldName]));
                                }
                            }
                            relations.Add(new PrimaryKey(r.TableName, fs, r.Name));
                        }
                        else if (r.RelationType == RelationType.ForeignKey)
                        {
                            for (int i = 0; i < r.FieldDescriptors.Count; i++)
                            {
                                var fd = r.FieldDescriptors[i];
                                var refFd = ((IForeignKeyDescriptor)r).RelatedFieldDescriptors[i];

                                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                                {
                                    if (dr[fd.FieldName] is DBNull)
                                    {
                                        fs.Add(i, new Field(fd, null));
                                        relfs.Add(i, new Field(refFd, null));
                                    }
                                    else
                                    {
                                        fs.Add(i, new Field(fd, new Guid((string)dr[fd.FieldName])));
                                        relfs.Add(i, new Field(refFd, new Guid((string)dr[fd.FieldName])));
                                    }
                                }
                                else
                                {
                                    fs.Add(i, new Field(fd, dr[fd.FieldName] is DBNull ? null : dr[fd.FieldName]));
                                    relfs.Add(i, new Field(refFd, dr[fd.FieldName] is DBNull ? null : dr[fd.FieldName]));
                                }
                            }
                            relations.Add(new ForeignKey(r.TableName, fs, ((IForeignKeyDescriptor)r).RelatedTableName, relfs, r.Name));
                        }
                    }

                    foreach (var fdsc in rd.FieldDescriptors)
                    {
                        if (fdsc.FieldType == typeof(Guid) || fdsc.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                        {
                            if (dr[fdsc.FieldName] is DBNull)
                            {
                                fields.Add(new Field(fdsc, null));
                            }
                            else
                            {
                                fields.Add(new Field(fdsc, new Guid((string)dr[fdsc.FieldName])));
                            }
                        }
                        else
                        {
                            fields.Add(new Field(fdsc, dr[fdsc.FieldName] is DBNull ? null : dr[fdsc.FieldName]));
                        }
                    }

                    retVal.Add(new Row(fields, relations));
                }
            }
            finally
            {
                if (conn != null)
                    conn.Dispose();
            }
            return retVal;
        }

        /// <summary>
        /// Formats one value as a SQL literal based on its runtime type, using the same rules as
        /// the row methods. Null gives NULL, which pairs with the IS and IS NOT operators chosen
        /// above.
        /// </summary>
        private static string PredicateLiteral(object value)
        {
            string predicateConstruction = string.Empty;
            if (value != null)
            {
                // The literal form follows the runtime type of the value, not the column
                // type. For example, an int compared with a decimal column is written
                // without a decimal point.
                Type tp = value.GetType();

                // A value whose type matches no branch, for example a byte, yields an empty
                // string, which leaves the operator without an operand.
                if (tp == typeof(short) || tp == Types.GetCLRNullableType(typeof(short)) ||
                tp == typeof(int) || tp == Types.GetCLRNullableType(typeof(int)) ||
                tp == typeof(long) || tp == Types.GetCLRNullableType(typeof(long)))
                {
                    predicateConstruction += string.Format("{0}",
                        value.ToString());
                }
                if (tp == typeof(double) || tp == Types.GetCLRNullableType(typeof(double)))
                {
                    // Doubles use the en-GB culture, so 2.5 is written as 2.5 whatever the thread
                    // culture is.
                    predicateConstruction += string.Format("{0}",
                        ((double)value).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                }
                if (tp == typeof(float) || tp == Types.GetCLRNullableType(typeof(float)))
                {
                    predicateConstruction += string.Format("{0}",
                        ((float)value).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                }
                if (tp == typeof(decimal) || tp == Types.GetCLRNullableType(typeof(decimal)))
                {
                    predicateConstruction += string.Format("{0}",
                        ((decimal)value).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                }
                if (tp == typeof(string))
                {
                    // Strings are escaped by EscapeLiteral and then wrapped in single quotes, so a
                    // quote inside the value cannot end the literal.
                    predicateConstruction += string.Format("'{0}'", EscapeLiteral(value.ToString()));
                }
                if (tp == typeof(DateTime) || tp == Types.GetCLRNullableType(typeof(DateTime)))
                {
                    predicateConstruction += string.Format("'{0}'",
                        ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss"));
                }
                if (tp == typeof(bool) || tp == Types.GetCLRNullableType(typeof(bool)))
                {
                    predicateConstruction += string.Format("{0}", ((bool)value ? 1 : 0));
                }
                if (tp == typeof(Guid) || tp == Types.GetCLRNullableType(typeof(Guid)))
                {
                    // Guids become unhex('...') with 32 hex digits, matching how AddRow stores
                    // them and how DeleteRow compares them.
                    predicateConstruction += string.Format("unhex('{0}')", ((Guid)value).ToString("N"));
                }
            }
            else
            {
                predicateConstruction += "NULL";
            }
            return predicateConstruction;
        }

        public string Enquote(string str)
        {
            // Null returns null, which String.Format writes as empty text.
            if (str == null)
            {
                return str;
            }
            // Wraps the name in backticks and doubles any backtick inside it. For example, a`b
            // becomes `a``b`. Returns null unchanged.
            return "`" + str.Replace("`", "``") + "`";
        }

        public string Unquote(string str)
        {
            // Reverses Enquote only when the text is at least two characters long and both starts
            // and ends with a backtick. Any other text comes back as it was given.
            if (str != null && str.Length >= 2 && str.StartsWith("`") && str.EndsWith("`"))
            {
                // For example, `a``b` becomes a`b, the inverse of Enquote.
                return str.Substring(1, str.Length - 2).Replace("``", "`");
            }
            return str;
        }

        #endregion

        #region DBMS Structure

        /// <summary>
        /// Each table is loaded with its own set of catalog queries. If a table is dropped between
        /// the two steps, its entry is null.
        /// </summary>
        public IEnumerable<IRowDescriptor> GetAllTablesStructure(string connectionString)
        {
            List<IRowDescriptor> retVal = new List<IRowDescriptor>();

            // GetAllTablesName finishes and closes its connection before any structure is read, so
            // the connections here are opened one at a time.
            foreach (var tn in GetAllTablesName(connectionString))
            {
                // Each table costs four catalog queries: the existence check and the three
                // collectors.
                retVal.Add(SelectTableStructure(connectionString, tn));
            }

            return retVal;
        }

        /// <summary>
        /// Lists only base tables, not views, in the database named by the connection string.
        /// </summary>
        public IEnumerable<string> GetAllTablesName(string connectionString)
        {
            // The builder supplies the Database key that picks the schema to list.
            List<string> retVal = new List<string>();
            MySqlConnectionStringBuilder sb = new MySqlConnectionStringBuilder(connectionString);

            MySqlConnection conn = new MySqlConnection(connectionString);
            MySqlCommand cmd = null;
            MySqlDataReader dr = null;
            try
            {
                conn.Open();
                // TABLE_TYPE = 'BASE TABLE' leaves out views, so GetAllTablesStructure never
                // receives them.
                cmd = new MySqlCommand(String.Format(
                                                    @"SELECT TABLE_NAME
                                                        FROM INFORMATION_SCHEMA.TABLES
                                                        WHERE TABLE_CATALOG = 'def' AND TABLE_SCHEMA = '{0}' AND TABLE_TYPE = 'BASE TABLE'", EscapeLiteral(sb.Database)), conn);

                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    // Names come back as the catalog stores them, without backticks, ready to be
                    // passed to Enquote.
                    retVal.Add((string)dr["TABLE_NAME"]);
                }
            }
            finally
            {
                // The reader is disposed before the command and the connection, and each only if
                // it was created, so a failure during Open still releases the connection.
                if (dr != null)
                    dr.Dispose();
                if (cmd != null)
                    cmd.Dispose();

                if (conn != null)
                    conn.Dispose();
            }
            return retVal;
        }
        #endregion
    }
}
