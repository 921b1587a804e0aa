/*
 * Carries out schema and row operations against Oracle through the ODP.NET managed client; each
 * method opens its own connections from the connection string it is given, and no state is kept
 * between calls apart from the three default size constants. A database is handled as an Oracle
 * user (schema): CreateDB and DropDB work through a SYS session, and the catalog queries read
 * user_tables and the all_* views limited to owner = USER. Table structure is read back as row
 * descriptors that split plain columns from primary- and foreign-key relations. Those descriptors
 * drive the SELECT lists and the conversion of every value read. Writes build SQL text with names
 * double-quoted by Enquote and values written as literals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oracle.ManagedDataAccess.Client;
using DynORM.Interfaces;
using System.Data;
using DynORM.ValueObjects;
using DynORM.TypeMappingSubsystem;
using System.Threading;
using DynORM.Enums;
using DynORM.ReferenceObjects;
using System.Globalization;

namespace DynORM.DAL
{
    /// <summary>
    /// Provide basic database access operationg with Oracle RDBMS
    /// </summary>
    public class DAL_Oracle : Interfaces.IDAL
    {
        /// <summary>
        /// Length given to an NVARCHAR2 column when a descriptor does not carry exactly one length
        /// attribute, in which case ColumnType writes NVARCHAR2(128). It is also the length
        /// recorded by CollectFields when the catalog reports none.
        /// </summary>
        public const int DEFAULT_CHARACTER_MAXIMUM_LENGTH = 128;
        /// <summary>
        /// Precision paired with DEFAULT_NUMERIC_SCALE for a NUMBER column whose descriptor lacks a
        /// two-value attribute list, giving NUMBER(15, 3). It is also put into a read descriptor
        /// when data_precision is null, as it is for a NUMBER declared without precision.
        /// </summary>
        public const int DEFAULT_NUMERIC_PRECISION = 15;
        /// <summary>
        /// Scale paired with the default precision. Because it is not 0, a column read with both
        /// defaults never becomes one of the integer types in ColumnClrType and keeps the plain
        /// NUMBER mapping.
        /// </summary>
        public const int DEFAULT_NUMERIC_SCALE = 3;

        /// <summary>
        /// Returns a copy of the connection string with the login and password replaced. A login
        /// equal to sys in any letter case also gets the SYSDBA privilege, without which Oracle
        /// does not admit a SYS session. Any other login has the privilege set to empty, so a
        /// string built for SYS earlier does not carry SYSDBA over to an ordinary user. CreateDB
        /// and DropDB derive both their SYS and their user strings through this method.
        /// </summary>
        public string ChangeUserInConnectionString(string connectionString, string login, string password)
        {
            OracleConnectionStringBuilder ocsb = new OracleConnectionStringBuilder(connectionString);
            ocsb.UserID = login;
            ocsb.Password = password;
            if (string.Compare(login, "sys", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                ocsb.DBAPrivilege = "SYSDBA";
            }
            else
            {
                ocsb.DBAPrivilege = string.Empty;
            }
            return ocsb.ConnectionString;
        }
        public string ChangeDBInConnectionString(string connectionString, string databaseName, params string[] auxData)
        {
            // A database is a user (schema) in Oracle, as CreateDB and DropDB treat it. auxData's
            // first value, where given, is that user's password.
            if (auxData.Length > 0)
                return ChangeUserInConnectionString(connectionString, databaseName, auxData[0]);
            // Without a password, only the user id changes. The password and any DBA privilege
            // from the incoming string stay as they were, so the login succeeds only if that
            // password also belongs to the new user.
            OracleConnectionStringBuilder sqlsb = new OracleConnectionStringBuilder(connectionString);
            sqlsb.UserID = databaseName;
            return sqlsb.ConnectionString;
        }
        /// <summary>
        /// Reports whether a session can be opened with the connection string. Any exception from
        /// Open, such as a wrong password, a missing user or an unreachable server, gives false
        /// instead of reaching the caller. The using block disposes the connection either way,
        /// which returns a successful one to the pool. CreateDB uses this both to detect an
        /// existing user and to wait for a new one.
        /// </summary>
        public bool TryConnect(string connectionString)
        {
            bool result = false;
            using (OracleConnection sqlc = new OracleConnection(connectionString))
            {
                try
                {
                    sqlc.Open();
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
        /// Creates the database as an Oracle user with a quota on the USERS tablespace and the
        /// grants needed for the DDL this class sends, unless that user can already log in.
        /// auxData[0] is the new user's password and auxData[1] is the SYS password; fewer than two
        /// values throws before any connection is made. The method returns only after a login as
        /// the new user has succeeded.
        /// </summary>
        public void CreateDB(string connectionString, string dbName, params string[] auxData)
        {
            string loginName = dbName;
            if (auxData.Count() < 2)
            {
                throw new Exception("In order to create user in Oracle DB provide passwords of created user and SYS as auxData parameter.");
            }
            string password = auxData[0];
            string pwSys = auxData[1];
            // Two connection strings are built from the same base: one for the new user, used to
            // test for its existence, and one for SYS with SYSDBA, used to create it.
            string connUser = ChangeUserInConnectionString(connectionString, loginName, password);
            string connSys = ChangeUserInConnectionString(connectionString, "SYS", pwSys);
            // A successful login means the user already exists with this password, so the whole
            // creation is skipped. Calling again with the same name and password does nothing but
            // the login check.
            if (!TryConnect(connUser))
            {
                using (OracleConnection sqlc = new OracleConnection(connSys))
                {
                    sqlc.Open();
                    // DDL takes no bind variables: the name and password are bound into a block
                    // that quotes them with DBMS_ASSERT (the name in capitals, as Oracle keeps an
                    // unquoted name) before it runs each statement.
                    OracleCommand cmd = new OracleCommand(@"BEGIN EXECUTE IMMEDIATE 'CREATE USER ' || DBMS_ASSERT.ENQUOTE_NAME(:loginName)
                                                                                  || ' IDENTIFIED BY ' || DBMS_ASSERT.ENQUOTE_NAME(:password, FALSE)
                                                                                  || ' DEFAULT TABLESPACE USERS QUOTA UNLIMITED ON USERS
                                                                                  TEMPORARY TABLESPACE TEMP'; END;", sqlc);
                    // With BindByName set, ODP.NET matches parameters to the :names in the text;
                    // otherwise it binds them by position.
                    cmd.BindByName = true;
                    cmd.Parameters.Add("loginName", loginName);
                    cmd.Parameters.Add("password", password);
                    cmd.ExecuteNonQuery();
                    // Index 1 is the password parameter, added second. Removing it leaves only
                    // :loginName bound for the grant blocks that follow, none of which names
                    // :password.
                    cmd.Parameters.RemoveAt(1);
                    // The same command object is reused for each grant. Each grant therefore runs
                    // on the SYS session with the :loginName value already bound, one statement
                    // per ExecuteNonQuery.
                    cmd.CommandText = "BEGIN EXECUTE IMMEDIATE 'GRANT CREATE SESSION TO ' || DBMS_ASSERT.ENQUOTE_NAME(:loginName); END;";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "BEGIN EXECUTE IMMEDIATE 'GRANT CREATE TABLE TO ' || DBMS_ASSERT.ENQUOTE_NAME(:loginName); END;";
                    cmd.ExecuteNonQuery();
                    // ALTER, DELETE and DROP ANY TABLE are system privileges that reach tables in
                    // all schemas, not only the new user's own. CREATE SESSION and CREATE TABLE
                    // let the user log in and create its tables.
                    cmd.CommandText = "BEGIN EXECUTE IMMEDIATE 'GRANT ALTER ANY TABLE TO ' || DBMS_ASSERT.ENQUOTE_NAME(:loginName); END;";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "BEGIN EXECUTE IMMEDIATE 'GRANT DELETE ANY TABLE TO ' || DBMS_ASSERT.ENQUOTE_NAME(:loginName); END;";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "BEGIN EXECUTE IMMEDIATE 'GRANT DROP ANY TABLE TO ' || DBMS_ASSERT.ENQUOTE_NAME(:loginName); END;";
                    cmd.ExecuteNonQuery();
                }
            }
            // Polls every 10 milliseconds until the new user can log in, so the caller can use the
            // schema as soon as this returns. The loop has no limit on attempts, and it runs even
            // when the user already existed, in which case the first try succeeds.
            while (!TryConnect(connUser))
            {
                Thread.Sleep(10);
            }
        }
        /// <summary>
        /// Drops the Oracle user named dbName together with every object it owns (CASCADE), working
        /// in a SYS session opened with the password in auxData[1]. Fewer than two auxData values
        /// throws before connecting. The statement is sent whether or not the user exists, and
        /// Oracle's error for a missing user reaches the caller.
        /// </summary>
        public void DropDB(string connectionString, string dbName, params string[] auxData)
        {
            string loginName = dbName;
            if (auxData.Count() < 2)
            {
                throw new Exception("In order to create user in Oracle DB provide passwords of created user and SYS as auxData parameter.");
            }
            string password = auxData[0];
            string pwSys = auxData[1];
            string connSys = ChangeUserInConnectionString(connectionString, "SYS", pwSys);
            using (OracleConnection sqlc = new OracleConnection(connSys))
            {
                sqlc.Open();
                OracleCommand cmd = new OracleCommand("BEGIN EXECUTE IMMEDIATE 'DROP USER ' || DBMS_ASSERT.ENQUOTE_NAME(:loginName) || ' CASCADE'; END;", sqlc);
                cmd.BindByName = true;
                cmd.Parameters.Add("loginName", loginName);
                // Oracle refuses to drop a user that is connected, so this process's pooled
                // sessions are closed first.
                OracleConnection.ClearAllPools();
                cmd.ExecuteScalar();
            }
        }
        /// <summary>
        /// Tells whether a table of exactly this name exists in the connected user's own schema.
        /// The name is compared as stored in the catalog, where unquoted Oracle names are upper
        /// case. So "orders" finds a table created with Enquote("orders") but not one created
        /// unquoted as ORDERS.
        /// </summary>
        public bool CheckTable(string connectionString, string tableName)
        {
            using (OracleConnection sqlc = new OracleConnection(connectionString))
            {
                sqlc.Open();
                OracleCommand cmd = new OracleCommand(@"SELECT 1
                                                                    FROM   user_tables 
                                                                    WHERE  table_name = :tableName", sqlc);
                cmd.BindByName = true;
                cmd.Parameters.Add("tableName", tableName);
                // ExecuteScalar yields null when the query returns no row, which is the not-found
                // case; any row means the table exists.
                if (cmd.ExecuteScalar() == null)
                {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Counts the table's rows and reports whether there is at least one; AddColumn uses this
        /// to decide whether a NOT NULL column can still be added. The name goes through Enquote,
        /// so case must match the stored name. Oracle's COUNT returns a NUMBER, which ODP.NET hands
        /// back as a decimal, hence the unboxing cast.
        /// </summary>
        public bool TableContainsAnyRecord(string connectionString, string tableName)
        {
            using (OracleConnection sqlc = new OracleConnection(connectionString))
            {
                sqlc.Open();
                OracleCommand cmd = new OracleCommand(string.Format(@"SELECT COUNT(1)
                                                                    FROM {0}", Enquote(tableName)), sqlc);
                if (((decimal)cmd.ExecuteScalar()) != 0)
                {
                    return true;
                }
                return false;
            }

        }
        /// <summary>
        /// Checks whether the current user's table has a column with this name and this Oracle type
        /// name. columnType is matched against all_tab_columns.data_type, which holds the bare type
        /// name such as NVARCHAR2 or NUMBER with no length, precision or scale. A value like
        /// NVARCHAR2(50) therefore matches nothing. Table and column names are compared exactly as
        /// stored.
        /// </summary>
        public bool TableContainsColumn(string connectionString, string tableName, string columnName, string columnType)
        {
            bool result = false;
            OracleConnectionStringBuilder sqlsb = new OracleConnectionStringBuilder(connectionString);
            using (OracleConnection sqln = new OracleConnection(connectionString))
            {
                sqln.Open();
                string sqlQuery = @"SELECT column_name
                                                        FROM all_tab_columns
                                                        WHERE table_name = :tableName
                                                        AND owner = USER
                                                        AND column_name = :columnName
                                                        AND data_type = :columnType";
                OracleCommand availableDBs = new OracleCommand(sqlQuery, sqln);
                availableDBs.BindByName = true;
                availableDBs.Parameters.Add("tableName", tableName);
                availableDBs.Parameters.Add("columnName", columnName);
                availableDBs.Parameters.Add("columnType", columnType);
                if (availableDBs.ExecuteScalar() != null)
                    result = true;
            }
            return result;
        }

        /// <summary>
        /// Same lookup as the public overload without the type condition: returns true when the
        /// current user's table has a column of this exact name, whatever its type.
        /// </summary>
        private bool TableContainsColumn(string connectionString, string tableName, string columnName)
        {
            bool result = false;
            OracleConnectionStringBuilder sqlsb = new OracleConnectionStringBuilder(connectionString);
            using (OracleConnection sqln = new OracleConnection(connectionString))
            {
                sqln.Open();
                string sqlQuery = @"SELECT column_name
                                                        FROM all_tab_columns
                                                        WHERE table_name = :tableName
                                                        AND owner = USER
                                                        AND column_name = :columnName";
                OracleCommand availableDBs = new OracleCommand(sqlQuery, sqln);
                availableDBs.BindByName = true;
                availableDBs.Parameters.Add("tableName", tableName);
                availableDBs.Parameters.Add("columnName", columnName);
                if (availableDBs.ExecuteScalar() != null)
                    result = true;
            }
            return result;
        }
        /// <summary>
        /// Returns true when a constraint of this exact name exists on the current user's table,
        /// whatever its kind: primary key, foreign key, unique or check.
        /// </summary>
        private bool TableContainsConstraint(string connectionString, string tableName, string constraintName)
        {
            bool result = false;
            OracleConnectionStringBuilder sqlsb = new OracleConnectionStringBuilder(connectionString);
            using (OracleConnection sqln = new OracleConnection(connectionString))
            {
                sqln.Open();
                string sqlQuery = @"SELECT alc.constraint_name
                                                        FROM all_constraints alc
                                                        WHERE alc.constraint_name = :constraintName
                                                        AND alc.table_name = :tableName
                                                        AND alc.owner = USER";
                OracleCommand availableDBs = new OracleCommand(sqlQuery, sqln);
                availableDBs.BindByName = true;
                availableDBs.Parameters.Add("tableName", tableName);
                availableDBs.Parameters.Add("constraintName", constraintName);
                if (availableDBs.ExecuteScalar() != null)
                    result = true;
            }
            return result;
        }

        /// <summary>
        /// Tells whether the table has a constraint of this name whose columns match the given
        /// fields. It first confirms that the constraint exists, then reads each of its columns as
        /// a FieldDescriptor of CLR type and name. It compares the two sets after sorting both by
        /// field name, so column order does not matter. A different number of columns returns false
        /// before any pair is compared.
        /// </summary>
        public bool TableContainsConstraint(string connectionString, string tableName, string constraintName, IEnumerable<IFieldDescriptor> fields)
        {
            List<IFieldDescriptor> dbFields = new List<IFieldDescriptor>();
            OracleConnectionStringBuilder sqlsb = new OracleConnectionStringBuilder(connectionString);
            if (!this.TableContainsConstraint(connectionString, tableName, constraintName))
                return false;

            using (OracleConnection sqln = new OracleConnection(connectionString))
            {
                sqln.Open();
                string sqlQuery = @"SELECT atc.column_name, atc.data_type, atc.nullable, atc.data_precision, atc.data_scale
                                                        FROM all_constraints alc
                                                        LEFT JOIN all_cons_columns cols
                                                            ON alc.constraint_name = cols.constraint_name
                                                            AND alc.owner = cols.owner
                                                        LEFT JOIN all_tab_columns atc
                                                            ON atc.table_name = cols.table_name
                                                            AND atc.owner = cols.owner
                                                            AND atc.column_name = cols.column_name
                                                        WHERE alc.constraint_name = :constraintName
                                                        AND alc.table_name = :tableName
                                                        AND alc.owner = USER";
                OracleCommand cmd = new OracleCommand(sqlQuery, sqln);
                cmd.BindByName = true;
                cmd.Parameters.Add("tableName", tableName);
                cmd.Parameters.Add("constraintName", constraintName);
                OracleDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // A constraint row whose column cannot be joined in all_tab_columns comes back
                    // with null columns. It is read here as an empty name and type, and as a
                    // nullable column.
                    string columnName = r["COLUMN_NAME"] is DBNull ? string.Empty : (string)r["COLUMN_NAME"];
                    string dataType = r["DATA_TYPE"] is DBNull ? string.Empty : (string)r["DATA_TYPE"];
                    // NULLABLE holds Y or N in the catalog. The comparison ignores case, and a
                    // null value is taken as nullable.
                    bool isNullable = r["NULLABLE"] is DBNull ? true : string.Compare((string)r["NULLABLE"], "Y", StringComparison.OrdinalIgnoreCase) == 0 ? true : false;

                    // The type goes through ColumnClrType, so a NUMBER(9,0) column reads as the
                    // same integer type that writes it. That keeps the comparison with caller
                    // descriptors consistent. The database side carries no length or precision
                    // attributes.
                    Type colType = ColumnClrType(dataType, r["DATA_PRECISION"], r["DATA_SCALE"], isNullable);
                    dbFields.Add(new FieldDescriptor(colType, columnName));
                }
            }
            if (fields.Count() != dbFields.Count)
                return false;

            // Example: caller fields B then A against catalog columns A then B sort to A, B on
            // both sides and are compared pair by pair. Both enumerators are disposed by the using
            // statements.
            using (IEnumerator<IFieldDescriptor> enumFields = fields.OrderBy(fd => fd.FieldName).GetEnumerator())
            using (IEnumerator<IFieldDescriptor> enumDBFields = dbFields.OrderBy(fd => fd.FieldName).GetEnumerator())
            {
                while (enumFields.MoveNext() && enumDBFields.MoveNext())
                {
                    // The casts require the caller's descriptors to be FieldDescriptor instances;
                    // any other IFieldDescriptor implementation throws InvalidCastException. The
                    // first pair found unequal ends the check with false.
                    FieldDescriptor fdFields = (FieldDescriptor)enumFields.Current;
                    FieldDescriptor fdDBFields = (FieldDescriptor)enumDBFields.Current;
                    if (fdFields != fdDBFields)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Creates the table with a single NOT NULL column when it does not exist yet, since Oracle
        /// will not create a table without columns. Further columns are added later with ALTER
        /// TABLE. When the table is already there, nothing is sent.
        /// </summary>
        private void CreateTable(string connectionString, string tableName, IFieldDescriptor fieldDescriptor)
        {
            string columnName = fieldDescriptor.FieldName;
            string columnType = ColumnType(fieldDescriptor);
            if (!this.CheckTable(connectionString, tableName))
                using (OracleConnection sqln = new OracleConnection(connectionString))
                {
                    sqln.Open();
                    // Example: table ORDERS with key column ID produces CREATE TABLE "ORDERS"("ID"
                    // <mapped type> NOT NULL). Both names are quoted, so their case is kept
                    // exactly.
                    string sqlQuery = string.Format(@"CREATE TABLE {0}(
	                                                        {1} {2} NOT NULL
                                                        )", Enquote(tableName), Enquote(columnName), columnType);
                    OracleCommand createTable = new OracleCommand(sqlQuery, sqln);
                    createTable.ExecuteNonQuery();
                }
        }

        /// <summary>
        /// Builds a table from a row descriptor in three ordered steps. First the primary key,
        /// since AddPrimaryKeyConstraint creates a missing table from the first key column. Then
        /// each plain field as a column. Then each other relation as a foreign key, whose missing
        /// local columns AddColumn fills in. First throws InvalidOperationException when the
        /// descriptor has no primary key.
        /// </summary>
        public void CreateTable(string connectionString, IRowDescriptor structure)
        {
            IPrimaryKeyDescriptor pk = (IPrimaryKeyDescriptor)structure.RelationDescriptors.First(r => r.RelationType == RelationType.PrimaryKey);
            this.AddPrimaryKeyConstraint(connectionString, pk, !this.CheckTable(connectionString, pk.TableName));
            foreach (IFieldDescriptor fd in structure.FieldDescriptors)
            {
                this.AddColumn(connectionString, pk.TableName, fd);
            }
            IEnumerable<IRelationDescriptor> fks = structure.RelationDescriptors.Where(r => r.RelationType != RelationType.PrimaryKey);
            // Every relation that is not the primary key is cast to IForeignKeyDescriptor as the
            // loop takes it, so another kind of relation descriptor throws InvalidCastException.
            foreach (IForeignKeyDescriptor fk in fks.ToList())
            {
                this.AddForeignKeyConstraint(connectionString, fk);
            }
        }

        /// <summary>
        /// Reads the table back as a row descriptor. Plain columns come from CollectFields, which
        /// leaves out key columns, and the relations are the foreign keys followed by the primary
        /// key. Returns null when the table does not exist in the user's schema. Each collector
        /// opens its own connection, so the three reads are separate queries.
        /// </summary>
        public IRowDescriptor SelectTableStructure(string connectionString, string tableName)
        {
            if (!this.CheckTable(connectionString, tableName))
                return null;

            List<IFieldDescriptor> fields = this.CollectFields(connectionString, tableName);
            List<IRelationDescriptor> relsFK = this.CollectFKRelations(connectionString, tableName);
            List<IRelationDescriptor> relsPK = this.CollectPKRelations(connectionString, tableName);

            return new RowDescriptor(tableName, fields, relsFK.Union(relsPK).ToList());
        }

        /// <summary>
        /// Reads the table's primary key constraint as relation descriptors, one per constraint
        /// name. Rows arrive ordered by constraint name and column position, so all columns of one
        /// constraint are consecutive. A row with a new name closes the previous descriptor and
        /// opens one with that column at key 0. A row with the same name passes the descriptor and
        /// the column to AuxRelation.AddFieldDescInRelationDesc and keeps the descriptor it
        /// returns.
        /// </summary>
        private List<IRelationDescriptor> CollectPKRelations(string connectionString, string tableName)
        {
            List<IRelationDescriptor> relations = new List<IRelationDescriptor>();
            OracleConnectionStringBuilder sqlsb = new OracleConnectionStringBuilder(connectionString);
            using (OracleConnection sqln = new OracleConnection(connectionString))
            {
                sqln.Open();
                // The CASE turns the one-letter constraint_type into a word, and only rows where
                // that word is PRIMARY KEY, type P, are kept. Other letters map to other words or
                // to null and drop out.
                string sqlQuery = @"SELECT alc.constraint_name, atc.column_name, atc.data_type, atc.nullable AS IS_NULLABLE, atc.data_precision, atc.data_scale, cols.POSITION
                                                        FROM all_constraints alc
                                                        LEFT JOIN all_cons_columns cols
                                                            ON alc.constraint_name = cols.constraint_name
                                                            AND alc.owner = cols.owner
                                                        LEFT JOIN all_tab_columns atc
                                                            ON atc.table_name = cols.table_name
                                                            AND atc.owner = cols.owner
                                                            AND atc.column_name = cols.column_name
                                                        WHERE alc.table_name = :tableName
                                                        AND alc.owner = USER
                                                        AND CASE alc.constraint_type
                                                            WHEN 'P' THEN 'PRIMARY KEY'
                                                            WHEN 'R' THEN 'FOREIGN KEY'
                                                            WHEN 'U' THEN 'UNIQUE'
                                                            WHEN 'C' THEN 'CHECK'
                                                            END = 'PRIMARY KEY'
                                                        ORDER BY alc.constraint_name, cols.position";
                OracleCommand cmd = new OracleCommand(sqlQuery, sqln);
                cmd.BindByName = true;
                cmd.Parameters.Add("tableName", tableName);
                OracleDataReader dataReader = cmd.ExecuteReader();
                string currConstraint = string.Empty;
                PrimaryKeyDescriptor currPKDescriptor = null;
                while (dataReader.Read())
                {
                    string columnName = dataReader["COLUMN_NAME"] is DBNull ? string.Empty : (string)dataReader["COLUMN_NAME"];
                    string dataType = dataReader["DATA_TYPE"] is DBNull ? string.Empty : (string)dataReader["DATA_TYPE"];
                    bool isNullable = dataReader["IS_NULLABLE"] is DBNull ? true : ((string)dataReader["IS_NULLABLE"]) == "Y" ? true : false;
                    Type colType = ColumnClrType(dataType, dataReader["DATA_PRECISION"], dataReader["DATA_SCALE"], isNullable);
                    IFieldDescriptor fdPK = new FieldDescriptor(colType, columnName);

                    // Example: PK_T over ID at position 1 and CODE at position 2. The first row
                    // opens a descriptor with ID at key 0, and the second row has the same name
                    // and adds CODE through the helper.
                    if (currConstraint != (string)dataReader["CONSTRAINT_NAME"])
                    {
                        currConstraint = (string)dataReader["CONSTRAINT_NAME"];
                        if (currPKDescriptor != null)
                        {
                            relations.Add(currPKDescriptor);
                        }
                        IDictionary<int, IFieldDescriptor> idPK = new Dictionary<int, IFieldDescriptor>();
                        idPK.Add(0, fdPK);
                        currPKDescriptor = new PrimaryKeyDescriptor(tableName, idPK, currConstraint);
                    }
                    else
                    {
                        currPKDescriptor = AuxRelation.AddFieldDescInRelationDesc(currPKDescriptor, fdPK);
                    }
                }
                // The last descriptor has no following row to close it, so it is added here. With
                // no rows, nothing is added and the list stays empty.
                if (currPKDescriptor != null)
                {
                    relations.Add(currPKDescriptor);
                }
            }
            return relations;
        }

        /// <summary>
        /// Reads the table's foreign keys the same way CollectPKRelations groups rows, but each row
        /// carries two columns: the local one and the one it references. The referenced side is
        /// found through r_constraint_name and r_owner, the key the foreign key points to. Its
        /// columns are matched to the local ones by equal position, so the i-th local column pairs
        /// with the i-th referenced column.
        /// </summary>
        private List<IRelationDescriptor> CollectFKRelations(string connectionString, string tableName)
        {
            List<IRelationDescriptor> relations = new List<IRelationDescriptor>();
            OracleConnectionStringBuilder sqlsb = new OracleConnectionStringBuilder(connectionString);
            using (OracleConnection sqln = new OracleConnection(connectionString))
            {
                sqln.Open();
                // Example: FK_ORDER_CUST on ORDERS(CUST_ID) referencing the key CUSTOMERS(ID)
                // yields one row with FK_COLUMN_NAME CUST_ID, REFERENCED_TABLE_NAME CUSTOMERS and
                // REFERENCED_COLUMN_NAME ID.
                string sqlQuery = @"SELECT   alc.constraint_name as FK_CONSTRAINT_NAME, 
                                                               alc.table_name as FK_TABLE_NAME, 
                                                               atc.column_name as FK_COLUMN_NAME, 
                                                               atc.data_type as FK_COLUMN_DATA_TYPE, 
                                                               atc.nullable as FK_COLUMN_IS_NULLABLE, 
                                                               atc.data_precision as FK_COLUMN_PRECISION, 
                                                               atc.data_scale as FK_COLUMN_SCALE, 
                                                               cols.position as FK_ORDINAL_POSITION, 
       
                                                               r_alc.constraint_name as REFERENCED_CONSTRAINT_NAME, 
                                                               r_alc.table_name as REFERENCED_TABLE_NAME, 
                                                               r_atc.column_name as REFERENCED_COLUMN_NAME, 
                                                               r_atc.data_type as REFERENCED_COLUMN_DATA_TYPE, 
                                                               r_atc.nullable as REFERENCED_COLUMN_IS_NULLABLE, 
                                                               r_atc.data_precision as REFERENCED_COLUMN_PRECISION, 
                                                               r_atc.data_scale as REFERENCED_COLUMN_SCALE, 
                                                               r_cols.position as REFERENCED_ORDINAL_POSITION
                                                        FROM all_constraints alc
                                                        LEFT JOIN all_cons_columns cols
                                                            ON alc.constraint_name = cols.constraint_name
                                                            AND alc.owner = cols.owner
                                                        LEFT JOIN all_tab_columns atc
                                                            ON atc.table_name = cols.table_name
                                                            AND atc.owner = cols.owner
                                                            AND atc.column_name = cols.column_name
                                                        LEFT JOIN all_constraints r_alc
                                                            ON alc.r_constraint_name = r_alc.constraint_name
                                                            AND alc.r_owner = r_alc.owner    
                                                        LEFT JOIN all_cons_columns r_cols
                                                            ON r_alc.constraint_name = r_cols.constraint_name
                                                            AND r_alc.owner = r_cols.owner
                                                            AND r_cols.position = cols.position
                                                        LEFT JOIN all_tab_columns r_atc
                                                            ON r_atc.table_name = r_cols.table_name
                                                            AND r_atc.owner = r_cols.owner
                                                            AND r_atc.column_name = r_cols.column_name
                                                        WHERE alc.table_name = :tableName
                                                        AND alc.owner = USER
                                                        AND CASE alc.constraint_type
                                                            WHEN 'P' THEN 'PRIMARY KEY'
                                                            WHEN 'R' THEN 'FOREIGN KEY'
                                                            WHEN 'U' THEN 'UNIQUE'
                                                            WHEN 'C' THEN 'CHECK'
                                                            END = 'FOREIGN KEY'
                                                        ORDER BY alc.constraint_name, cols.position";
                OracleCommand cmd = new OracleCommand(sqlQuery, sqln);
                cmd.BindByName = true;
                cmd.Parameters.Add("tableName", tableName);
                OracleDataReader dataReader = cmd.ExecuteReader();
                string currConstraint = string.Empty;
                ForeignKeyDescriptor currFKDescriptor = null;
                while (dataReader.Read())
                {
                    string columnName = dataReader["FK_COLUMN_NAME"] is DBNull ? string.Empty : (string)dataReader["FK_COLUMN_NAME"];
                    string dataType = dataReader["FK_COLUMN_DATA_TYPE"] is DBNull ? string.Empty : (string)dataReader["FK_COLUMN_DATA_TYPE"];
                    bool isNullable = dataReader["FK_COLUMN_IS_NULLABLE"] is DBNull ? true : ((string)dataReader["FK_COLUMN_IS_NULLABLE"]) == "Y" ? true : false;
                    Type colType = ColumnClrType(dataType, dataReader["FK_COLUMN_PRECISION"], dataReader["FK_COLUMN_SCALE"], isNullable);
                    IFieldDescriptor fdFK = new FieldDescriptor(colType, columnName);

                    string refColumnName = dataReader["REFERENCED_COLUMN_NAME"] is DBNull ? string.Empty : (string)dataReader["REFERENCED_COLUMN_NAME"];
                    string refDataType = dataReader["REFERENCED_COLUMN_DATA_TYPE"] is DBNull ? string.Empty : (string)dataReader["REFERENCED_COLUMN_DATA_TYPE"];
                    bool refIsNullable = dataReader["REFERENCED_COLUMN_IS_NULLABLE"] is DBNull ? true : ((string)dataReader["REFERENCED_COLUMN_IS_NULLABLE"]) == "Y" ? true : false;
                    Type refColType = ColumnClrType(refDataType, dataReader["REFERENCED_COLUMN_PRECISION"], dataReader["REFERENCED_COLUMN_SCALE"], refIsNullable);
                    IFieldDescriptor refFdFK = new FieldDescriptor(refColType, refColumnName);

                    // An empty name is kept when the referenced table cannot be found through the
                    // left joins.
                    string refTableName = dataReader["REFERENCED_TABLE_NAME"] is DBNull ? string.Empty : (string)dataReader["REFERENCED_TABLE_NAME"];


                    // A new constraint name starts a ForeignKeyDescriptor with the local and the
                    // referenced column both at key 0. Later rows of the same constraint add one
                    // column to each side through the helper.
                    if (currConstraint != (string)dataReader["FK_CONSTRAINT_NAME"])
                    {
                        currConstraint = (string)dataReader["FK_CONSTRAINT_NAME"];
                        if (currFKDescriptor != null)
                        {
                            relations.Add(currFKDescriptor);
                        }
                        IDictionary<int, IFieldDescriptor> idFK = new Dictionary<int, IFieldDescriptor>();
                        idFK.Add(0, fdFK);
                        IDictionary<int, IFieldDescriptor> refIdFK = new Dictionary<int, IFieldDescriptor>();
                        refIdFK.Add(0, refFdFK);
                        currFKDescriptor = new ForeignKeyDescriptor(tableName, idFK, refTableName, refIdFK, currConstraint);
                    }
                    else
                    {
                        currFKDescriptor = AuxRelation.AddFieldDescInRelationDesc(currFKDescriptor, fdFK, refFdFK);
                    }
                }
                // Adds the last open descriptor, which no following row has closed. A table
                // without foreign keys returns an empty list.
                if (currFKDescriptor != null)
                {
                    relations.Add(currFKDescriptor);
                }
            }
            return relations;
        }

        /// <summary>
        /// The CLR type of a column. A NUMBER of scale 0 and precision 9, 4 or 18 is the integer
        /// type that the type mapping writes as NUMBER(9), NUMBER(4) or NUMBER(18).
        /// </summary>
        private static Type ColumnClrType(string dataType, object precision, object scale, bool isNullable)
        {
            // Convert.ToInt32 accepts the boxed decimal that the catalog readers pass as well as
            // the int that CollectFields passes. Example: precision 9 and scale 0 give the name
            // NUMBER(9). NUMBER(15,3), or a NUMBER with null precision, stays NUMBER.
            if (dataType == "NUMBER" && !(precision is DBNull) && !(scale is DBNull) && Convert.ToInt32(scale) == 0
                && new[] { 9, 4, 18 }.Contains(Convert.ToInt32(precision)))
                dataType = string.Format("NUMBER({0})", Convert.ToInt32(precision));
            return Types.GetInstance(DBMSTypes.Oracle).DBTypeName2CLRType(dataType, isNullable);
        }

        /// <summary>
        /// Reads the table's plain columns: those in no primary or foreign key of the same owner,
        /// so key columns appear only inside relation descriptors. NVARCHAR2 and NUMBER columns
        /// also carry their size as attributes, a length or a precision and scale, which ColumnType
        /// later uses to write the same column type back. A column in only a UNIQUE or CHECK
        /// constraint still counts as plain.
        /// </summary>
        private List<IFieldDescriptor> CollectFields(string connectionString, string tableName)
        {
            List<IFieldDescriptor> fieldDescriptors = new List<IFieldDescriptor>();
            OracleConnectionStringBuilder sqlsb = new OracleConnectionStringBuilder(connectionString);
            using (OracleConnection sqln = new OracleConnection(connectionString))
            {
                sqln.Open();
                string sqlQuery = @"SELECT atc.COLUMN_NAME, atc.DATA_TYPE, atc.nullable as IS_NULLABLE, atc.char_length as CHARACTER_MAXIMUM_LENGTH, atc.data_precision as NUMERIC_PRECISION, atc.data_scale as NUMERIC_SCALE
                                                        FROM all_tab_columns atc
                                                        WHERE atc.table_name = :tableName
                                                        AND atc.owner = USER
                                                        AND NOT EXISTS (SELECT 1
                                                                        FROM all_cons_columns cols
                                                                        JOIN all_constraints alc
                                                                          ON alc.constraint_name = cols.constraint_name
                                                                          AND alc.owner = cols.owner
                                                                          AND CASE alc.constraint_type
                                                                          WHEN 'P' THEN 'PRIMARY KEY'
                                                                          WHEN 'R' THEN 'FOREIGN KEY'
                                                                          WHEN 'U' THEN 'UNIQUE'
                                                                          WHEN 'C' THEN 'CHECK'
                                                                          END IN ('PRIMARY KEY', 'FOREIGN KEY')
                                                                        WHERE atc.table_name = cols.table_name
                                                                        AND atc.owner = cols.owner
                                                                        AND atc.column_name = cols.column_name)";
                OracleCommand cmd = new OracleCommand(sqlQuery, sqln);
                cmd.BindByName = true;
                cmd.Parameters.Add("tableName", tableName);
                OracleDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    string dataType = r["DATA_TYPE"] is DBNull ? string.Empty : (string)r["DATA_TYPE"];
                    string columnName = r["COLUMN_NAME"] is DBNull ? string.Empty : (string)r["COLUMN_NAME"];
                    bool isNullable = r["IS_NULLABLE"] is DBNull ? true : ((string)r["IS_NULLABLE"]) == "Y" ? true : false;
                    if (dataType == "NVARCHAR2")
                    {
                        // char_length counts characters, matching the n of NVARCHAR2(n). The
                        // catalog returns it as NUMBER, so it is unboxed as decimal before the int
                        // conversion.
                        object[] auxData = new object[] { r["CHARACTER_MAXIMUM_LENGTH"] is DBNull ? DEFAULT_CHARACTER_MAXIMUM_LENGTH : (int)(decimal)r["CHARACTER_MAXIMUM_LENGTH"] };
                        fieldDescriptors.Add(new FieldDescriptor(Types.GetInstance(DBMSTypes.Oracle).DBTypeName2CLRType(dataType, isNullable), columnName, auxData));
                    }
                    else if (dataType == "NUMBER")
                    {
                        // Example: NUMBER(9,0) gives attributes 9 and 0 and, through
                        // ColumnClrType, the integer type. A NUMBER with null precision and scale
                        // gets 15 and 3 and keeps the plain NUMBER mapping.
                        int precision = r["NUMERIC_PRECISION"] is DBNull ? DEFAULT_NUMERIC_PRECISION : (int)(decimal)r["NUMERIC_PRECISION"];
                        int scale = r["NUMERIC_SCALE"] is DBNull ? DEFAULT_NUMERIC_SCALE : (int)(decimal)r["NUMERIC_SCALE"];
                        object[] auxData = new object[] {precision, scale};
                        fieldDescriptors.Add(new FieldDescriptor(ColumnClrType(dataType, precision, scale, isNullable), columnName, auxData));
                    }
                    else
                    {
                        // Any other type reaches the mapping with no attributes, so its size is
                        // not kept in the descriptor.
                        fieldDescriptors.Add(new FieldDescriptor(Types.GetInstance(DBMSTypes.Oracle).DBTypeName2CLRType(dataType, isNullable), columnName));
                    }
                }
            }
            return fieldDescriptors;
        }

        /// <summary>
        /// The column type of a descriptor, with an NVARCHAR2's length and a NUMBER's precision
        /// and scale.
        /// </summary>
        private string ColumnType(IFieldDescriptor fieldDesc)
        {
            // Nullable<T> is reduced to T, so int? and int both look up the Oracle type by the
            // same CLR name, Int32.
            string clrTypeName = Nullable.GetUnderlyingType(fieldDesc.FieldType) == null ? fieldDesc.FieldType.Name : Nullable.GetUnderlyingType(fieldDesc.FieldType).Name;
            string dataType = Types.GetInstance(DBMSTypes.Oracle).CLRTypeName2DBTypeName(clrTypeName);
            // Example: a string descriptor with attributes [50] gives NVARCHAR2(50); with no
            // attributes, or with more than one, it gives NVARCHAR2(128).
            if (dataType == "NVARCHAR2")
            {
                if (fieldDesc.Attributes.Count() == 1)
                {
                    dataType += string.Format("({0})", fieldDesc.Attributes[0]);
                }
                else
                {
                    dataType += string.Format("({0})", DEFAULT_CHARACTER_MAXIMUM_LENGTH);
                }
            }
            // Only a mapping of exactly NUMBER gets a size here; a name that already carries one,
            // like the NUMBER(9) of an integer type, is returned unchanged. Example: attributes
            // [10, 2] give NUMBER(10, 2), and anything other than two values gives NUMBER(15, 3).
            if (dataType == "NUMBER")
            {
                if (fieldDesc.Attributes.Count() == 2)
                {
                    dataType += string.Format("({0}, {1})", fieldDesc.Attributes[0], fieldDesc.Attributes[1]);
                }
                else
                {
                    dataType += string.Format("({0}, {1})", DEFAULT_NUMERIC_PRECISION, DEFAULT_NUMERIC_SCALE);
                }
            }
            return dataType;
        }

        /// <summary>
        /// Adds one column to an existing table, as NULL or NOT NULL depending on whether the
        /// descriptor's CLR type is nullable. Nothing happens when the table is missing. A NOT NULL
        /// column is also skipped without any error when the table already has rows, because Oracle
        /// refuses to add a NOT NULL column without a default to a non-empty table.
        /// </summary>
        public void AddColumn(string connectionString, string tableName, IFieldDescriptor fieldDesc)
        {
            if (CheckTable(connectionString, tableName))
                using (OracleConnection sqln = new OracleConnection(connectionString))
                {
                    sqln.Open();
                    string dataType = ColumnType(fieldDesc);
                    string isNull = Types.IsCLRTypeNullable(fieldDesc.FieldType) ? "NULL" : "NOT NULL";
                    // The row count is checked after this connection is opened and runs on a
                    // second connection of its own. Example: an int column on an empty table is
                    // sent as NOT NULL; on a table with rows it is left out. An int? column is
                    // added as NULL in both cases.
                    if (this.TableContainsAnyRecord(connectionString, tableName) && !Types.IsCLRTypeNullable(fieldDesc.FieldType))
                        return;
                    string sqlQuery = string.Format(@"ALTER TABLE {0} ADD
	                                                        {1} {2} {3}", new object[] { Enquote(tableName), Enquote(fieldDesc.FieldName), dataType, isNull});
                    OracleCommand cmd = new OracleCommand(sqlQuery, sqln);
                    cmd.ExecuteNonQuery();
                }
        }
        /// <summary>
        /// Drops the named column when the table exists. If the column is missing, Oracle raises an
        /// error that reaches the caller.
        /// </summary>
        public void DropColumn(string connectionString, string tableName, IFieldDescriptor fieldDesc)
        {
            if (CheckTable(connectionString, tableName))
                using (OracleConnection sqln = new OracleConnection(connectionString))
                {
                    sqln.Open();
                    string sqlQuery = string.Format(@"ALTER TABLE {0} DROP COLUMN {1}", new object[] { Enquote(tableName), Enquote(fieldDesc.FieldName) });
                    OracleCommand cmd = new OracleCommand(sqlQuery, sqln);
                    cmd.ExecuteNonQuery();
                }
        }
        /// <summary>
        /// Returns true when the current user's table has a column with the descriptor's exact
        /// field name; the type is not compared. AddForeignKeyConstraint and
        /// AddPrimaryKeyConstraint use it so that only missing key columns are added.
        /// </summary>
        private bool IsContainColumn(string connectionString, string tableName, IFieldDescriptor fieldDesc)
        {
            OracleConnectionStringBuilder sqlsb = new OracleConnectionStringBuilder(connectionString);
            using (OracleConnection sqln = new OracleConnection(connectionString))
            {
                sqln.Open();
                string sqlQuery = @"SELECT column_name
                                                        FROM all_tab_columns
                                                        WHERE table_name = :tableName
                                                        AND owner = USER
                                                        AND column_name = :columnName";
                OracleCommand cmd = new OracleCommand(sqlQuery, sqln);
                cmd.BindByName = true;
                cmd.Parameters.Add("tableName", tableName);
                cmd.Parameters.Add("columnName", fieldDesc.FieldName);
                object scl = cmd.ExecuteScalar();
                if (scl == null)
                    return false;
                return true;
            }
        }
        /// <summary>
        /// Drops the table when it exists in the user's schema, and does nothing otherwise. No
        /// CASCADE CONSTRAINTS is sent, so Oracle refuses to drop a table that another table's
        /// foreign key references; those constraints have to be dropped first.
        /// </summary>
        public void DropTable(string connectionString, string tableName)
        {
            if (!CheckTable(connectionString, tableName))
                return;
            OracleConnection connection = new OracleConnection(connectionString);
            OracleCommand command = null;
            OracleDataReader reader = null;
            try
            {
                connection.Open();
                command = new OracleCommand(String.Format(@"DROP TABLE {0}", Enquote(tableName)), connection);
                command.ExecuteNonQuery();
            }
            finally
            {
                if (reader != null)
                    reader.Dispose();
                if (command != null)
                    command.Dispose();
                if (connection != null)
                    connection.Dispose();
            }
        }
        /// <summary>
        /// Adds a foreign key to the table named by the descriptor. Local columns are listed in key
        /// order, and any the table lacks are added first through AddColumn. Referenced columns are
        /// listed in their own key order, so the n-th local column pairs with the n-th referenced
        /// one. The constraint is sent only when both tables exist and is skipped without an error
        /// otherwise.
        /// </summary>
        public void AddForeignKeyConstraint(string connectionString, IForeignKeyDescriptor rd)
        {
            if (rd.RelationType == RelationType.PrimaryKey)
                throw new Exception("Primary key constraint can be added by means of this method. Use AddPrimaryKeyConstraint instead.");
            string tableName = rd.TableName;
            string refTableName = rd.RelatedTableName;
            string fkFields = string.Empty;
            foreach (KeyValuePair<int, IFieldDescriptor> item in rd.FieldDescriptors.OrderBy(kv => kv.Key))
            {
                // Example: keys {1: B, 0: A} sort to give "A", "B". The first item starts the
                // list, and each later one is appended after a comma.
                fkFields = fkFields == string.Empty ? Enquote(item.Value.FieldName) : fkFields + ", " + Enquote(item.Value.FieldName);
                if (!IsContainColumn(connectionString, rd.TableName, item.Value))
                    AddColumn(connectionString, tableName, item.Value);
            }
            string refFkFields = string.Empty;
            foreach (KeyValuePair<int, IFieldDescriptor> item in rd.RelatedFieldDescriptors.OrderBy(kv => kv.Key))
            {
                refFkFields = refFkFields == string.Empty ? Enquote(item.Value.FieldName) : refFkFields + ", " + Enquote(item.Value.FieldName);
            }
            if (this.CheckTable(connectionString, tableName) && this.CheckTable(connectionString, refTableName))
                using (OracleConnection sqln = new OracleConnection(connectionString))
                {
                    sqln.Open();
                    // Example: ORDERS(CUST_ID) referencing CUSTOMERS(ID) under FK_ORDER_CUST gives
                    // ALTER TABLE "ORDERS" ADD CONSTRAINT "FK_ORDER_CUST" FOREIGN KEY("CUST_ID")
                    // REFERENCES "CUSTOMERS" ("ID"). Oracle rejects it unless the referenced
                    // columns form a primary or unique key there.
                    string sqlQuery = String.Format(@"ALTER TABLE {0} ADD CONSTRAINT {4} FOREIGN KEY({2})
                                                                              REFERENCES {1} ({3})"
                                                                              , new object[] { this.Enquote(tableName), this.Enquote(refTableName), fkFields, refFkFields, Enquote(rd.Name) });
                    OracleCommand cmd = new OracleCommand(sqlQuery, sqln);
                    cmd.ExecuteNonQuery();
                }
        }
        /// <summary>
        /// Drops a constraint by name from its table when the table exists. The statement does not
        /// depend on the constraint kind, which is why DropPrimaryKeyConstraint also comes here.
        /// </summary>
        public void DropForeignKeyConstraint(string connectionString, IRelationDescriptor rd)
        {
            if (CheckTable(connectionString, rd.TableName))
                using (OracleConnection sqln = new OracleConnection(connectionString))
                {
                    sqln.Open();
                    string sqlQuery = string.Format(@"ALTER TABLE {0} DROP CONSTRAINT {1}", new object[] { Enquote(rd.TableName), Enquote(rd.Name) });
                    OracleCommand cmd = new OracleCommand(sqlQuery, sqln);
                    cmd.ExecuteNonQuery();
                }
        }
        /// <summary>
        /// Adds the primary key constraint, creating the table or its key columns as needed.
        /// FieldDescriptors is read by index from 0 to Count-1, so its keys must run from 0 without
        /// gaps. When createTable is true and the table is missing, the first key column creates
        /// it. Any other key column the table lacks is added through AddColumn. The constraint is
        /// then always sent, and Oracle refuses a second primary key on the same table.
        /// </summary>
        public void AddPrimaryKeyConstraint(string connectionString, IPrimaryKeyDescriptor pkd, bool createTable)
        {
            string tableName = pkd.TableName;
            string pkFields = string.Empty;
            for (int i = 0; i < pkd.FieldDescriptors.Count; i++)
            {
                IFieldDescriptor item = pkd.FieldDescriptors[i];
                pkFields = pkFields == string.Empty ? Enquote(item.FieldName) : pkFields + ", " + Enquote(item.FieldName);
                // Example: key columns ID and CODE on a missing table with createTable true create
                // the table from ID and then add CODE. With createTable false, the table is not
                // created, and ID goes to AddColumn, which does nothing for a missing table.
                if (i == 0 && createTable != false && !this.CheckTable(connectionString, tableName))
                    CreateTable(connectionString, tableName, item);
                else if (!IsContainColumn(connectionString, pkd.TableName, item))
                    AddColumn(connectionString, tableName, item);
            }
            using (OracleConnection sqln = new OracleConnection(connectionString))
            {
                sqln.Open();
                // Example: ID and CODE under PK_T give ALTER TABLE "T" ADD CONSTRAINT "PK_T"
                // PRIMARY KEY ("ID", "CODE"), with the columns in key order.
                string sqlQuery = String.Format(@"ALTER TABLE {0} ADD  
                                                CONSTRAINT {2} PRIMARY KEY ({1})", Enquote(tableName), pkFields, Enquote(pkd.Name));
                OracleCommand cmd = new OracleCommand(sqlQuery, sqln);
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// A primary key is dropped by its constraint name like any other constraint, so this
        /// reuses DropForeignKeyConstraint.
        /// </summary>
        public void DropPrimaryKeyConstraint(string connectionString, IPrimaryKeyDescriptor pkd)
        {
            this.DropForeignKeyConstraint(connectionString, pkd);
        }

        /// <summary>
        /// Deletes the rows that match every field of the primary key and returns true when at
        /// least one row was removed. The WHERE clause is built as text: each field is written as a
        /// literal chosen by its CLR type, and the conditions are joined by AND in the order
        /// pk.Fields yields them.
        /// </summary>
        public bool DeleteRow(string connectionString, IPrimaryKey pk)
        {
            bool result = false;
            OracleConnection connection = new OracleConnection(connectionString);
            OracleCommand command = null;
            OracleDataReader dataReader = null;
            string attributes = string.Empty;
            foreach (IField item in pk.Fields.Select(kv => kv.Value))
            {
                // Example: ID = 5 and CODE = "A" give "ID" = 5 AND "CODE" = 'A'. This line adds
                // the column and the equals sign; the matching type branch below appends the
                // value.
                attributes = attributes == string.Empty ? Enquote(item.FieldName) + " = " : attributes + " AND " + Enquote(item.FieldName) + " = ";
                if (item.FieldValue != null)
                {
                    if (item.FieldType == typeof(short) || item.FieldType == Types.GetCLRNullableType(typeof(short)) ||
                        item.FieldType == typeof(int) || item.FieldType == Types.GetCLRNullableType(typeof(int)) ||
                        item.FieldType == typeof(long) || item.FieldType == Types.GetCLRNullableType(typeof(long)))
                    {
                        attributes += string.Format("{0}", item.FieldValue.ToString());
                    }
                    // Floating and decimal values are formatted with the en-GB culture, so the
                    // decimal separator is a point whatever the thread's culture. For example, 2.5
                    // is written as 2.5 rather than 2,5, which Oracle would not read as one
                    // number.
                    if (item.FieldType == typeof(double) || item.FieldType == Types.GetCLRNullableType(typeof(double)))
                    {
                        attributes += string.Format("{0}", ((double)item.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    if (item.FieldType == typeof(float) || item.FieldType == Types.GetCLRNullableType(typeof(float)))
                    {
                        attributes += string.Format("{0}", ((float)item.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    if (item.FieldType == typeof(decimal) || item.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                    {
                        attributes += string.Format("{0}", ((decimal)item.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    // Strings are wrapped in single quotes with any inner quote doubled, so O'Neil
                    // is written 'O''Neil'.
                    if (item.FieldType == typeof(string))
                    {
                        attributes += string.Format("'{0}'", item.FieldValue.ToString().Replace("'", "''"));
                    }
                    // Dates become a to_date call whose format mask matches the .NET pattern down
                    // to the second; fractions of a second are dropped.
                    if (item.FieldType == typeof(DateTime) || item.FieldType == Types.GetCLRNullableType(typeof(DateTime)))
                    {
                        attributes += string.Format("to_date('{0}', 'YYYY-MM-DD HH24:MI:SS')", ((DateTime)item.FieldValue).ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    // Booleans are stored as 'Y' or 'N', the same values the select methods read
                    // back as true and false.
                    if (item.FieldType == typeof(bool) || item.FieldType == Types.GetCLRNullableType(typeof(bool)))
                    {
                        attributes += string.Format("'{0}'", ((bool)item.FieldValue ? 'Y' : 'N'));
                    }
                    // Guids are written as 32 upper-case hex digits without hyphens, the same form
                    // rawtohex returns when the select methods read a Guid column.
                    if (item.FieldType == typeof(Guid) || item.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                    {
                        attributes += string.Format("'{0}'", ((Guid)item.FieldValue).ToString("N").ToUpper());
                    }
                }
                else
                {
                    attributes += "NULL";
                }
            }
            try
            {
                connection.Open();
                command = new OracleCommand(String.Format(@"DELETE FROM {0} WHERE {1}", Enquote(pk.TableName), attributes), connection);
                int deleteResult = command.ExecuteNonQuery();
                // ExecuteNonQuery returns the number of rows deleted, so any positive count means
                // the key matched.
                if (deleteResult > 0)
                {
                    result = true;
                }
            }
            finally
            {
                if (dataReader != null)
                    dataReader.Dispose();
                if (command != null)
                    command.Dispose();
                if (connection != null)
                    connection.Dispose();
            }
            return result;
        }
        /// <summary>
        /// Deletes by the row's primary key. FirstOrDefault gives null when the row has no primary
        /// key relation, and that null is passed on to the overload above. The cast requires the
        /// relation to be a PrimaryKey instance.
        /// </summary>
        public bool DeleteRow(string connectionString, IRow row)
        {
            PrimaryKey pk = (PrimaryKey)row.Relations.FirstOrDefault(r => r.RelationType == RelationType.PrimaryKey);
            return DeleteRow(connectionString, pk);
        }
        /// <summary>
        /// Inserts the row as one INSERT whose column and value lists are built side by side: the
        /// plain fields first, then the fields of each relation. A field shared by several
        /// relations, such as a column in both the primary and a foreign key, is written once. The
        /// table name comes from the primary key relation, and First throws when there is none.
        /// </summary>
        public void AddRow(string connectionString, IRow row)
        {
            using (OracleConnection sqln = new OracleConnection(connectionString))
            {
                sqln.Open();
                string tableName = (row.Relations.First(r => r.RelationType == RelationType.PrimaryKey)).TableName;
                string columnNames = string.Empty;
                string columnValues = string.Empty;
                foreach (IField field in row.Fields)
                {
                    // Each column and each value is followed by a comma, so the two lists stay
                    // aligned; the trailing comma is trimmed after the loops.
                    columnNames += Enquote(field.FieldName) + ",";
                    if (field.FieldValue != null)
                    {
                        if (field.FieldType == typeof(short) || field.FieldType == Types.GetCLRNullableType(typeof(short)) ||
                            field.FieldType == typeof(int) || field.FieldType == Types.GetCLRNullableType(typeof(int)) ||
                            field.FieldType == typeof(long) || field.FieldType == Types.GetCLRNullableType(typeof(long)))
                        {
                            columnValues += string.Format("{0},", field.FieldValue.ToString());
                        }
                        if (field.FieldType == typeof(double) || field.FieldType == Types.GetCLRNullableType(typeof(double)))
                        {
                            columnValues += string.Format("{0},", ((double)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                        }
                        if (field.FieldType == typeof(float) || field.FieldType == Types.GetCLRNullableType(typeof(float)))
                        {
                            columnValues += string.Format("{0},", ((float)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                        }
                        if (field.FieldType == typeof(decimal) || field.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                        {
                            columnValues += string.Format("{0},", ((decimal)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                        }
                        if (field.FieldType == typeof(string))
                        {
                            columnValues += string.Format("'{0}',", field.FieldValue.ToString().Replace("'", "''"));
                        }
                        if (field.FieldType == typeof(DateTime) || field.FieldType == Types.GetCLRNullableType(typeof(DateTime)))
                        {
                            columnValues += string.Format("to_date('{0}', 'YYYY-MM-DD HH24:MI:SS'),", ((DateTime)field.FieldValue).ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                        if (field.FieldType == typeof(bool) || field.FieldType == Types.GetCLRNullableType(typeof(bool)))
                        {
                            columnValues += string.Format("'{0}',", ((bool)field.FieldValue ? 'Y' : 'N'));
                        }
                        if (field.FieldType == typeof(Guid) || field.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                        {
                            columnValues += string.Format("'{0}',", ((Guid)field.FieldValue).ToString("N").ToUpper());
                        }
                    }
                    else
                    {
                        columnValues += "NULL,";
                    }
                }
                List<IField> containedFields = new List<IField>();
                foreach (IRelation relation in row.Relations)
                {
                    foreach (IField field in relation.Fields.Select(kv => kv.Value))
                    {
                        // Only relation fields are checked against each other here, using the
                        // field's Equals. Plain fields were written above without this check.
                        if (!containedFields.Exists(f => f.Equals(field)))
                        {
                            containedFields.Add(field);
                            columnNames += Enquote(field.FieldName) + ",";
                            if (field.FieldValue != null)
                            {
                                if (field.FieldType == typeof(short) || field.FieldType == Types.GetCLRNullableType(typeof(short)) ||
                                    field.FieldType == typeof(int) || field.FieldType == Types.GetCLRNullableType(typeof(int)) ||
                                    field.FieldType == typeof(long) || field.FieldType == Types.GetCLRNullableType(typeof(long)))
                                {
                                    columnValues += string.Format("{0},", field.FieldValue.ToString());
                                }
                                if (field.FieldType == typeof(double) || field.FieldType == Types.GetCLRNullableType(typeof(double)))
                                {
                                    columnValues += string.Format("{0},", ((double)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                                }
                                if (field.FieldType == typeof(float) || field.FieldType == Types.GetCLRNullableType(typeof(float)))
                                {
                                    columnValues += string.Format("{0},", ((float)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                                }
                                if (field.FieldType == typeof(decimal) || field.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                                {
                                    columnValues += string.Format("{0},", ((decimal)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                                }
                                if (field.FieldType == typeof(string))
                                {
                                    columnValues += string.Format("'{0}',", field.FieldValue.ToString().Replace("'", "''"));
                                }
                                if (field.FieldType == typeof(DateTime) || field.FieldType == Types.GetCLRNullableType(typeof(DateTime)))
                                {
                                    columnValues += string.Format("to_date('{0}', 'YYYY-MM-DD HH24:MI:SS'),", ((DateTime)field.FieldValue).ToString("yyyy-MM-dd HH:mm:ss"));
                                }
                                if (field.FieldType == typeof(bool) || field.FieldType == Types.GetCLRNullableType(typeof(bool)))
                                {
                                    columnValues += string.Format("'{0}',", ((bool)field.FieldValue ? 'Y' : 'N'));
                                }
                                if (field.FieldType == typeof(Guid) || field.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                                {
                                    columnValues += string.Format("'{0}',", ((Guid)field.FieldValue).ToString("N").ToUpper());
                                }
                            }
                            else
                            {
                                columnValues += "NULL,";
                            }
                        }
                    }
                }
                char[] charsToTrim = new char[] { ',', ' ' }; // works like pattern for filtering
                columnNames = columnNames.TrimEnd(charsToTrim);
                columnValues = columnValues.TrimEnd(charsToTrim);
                // Example: a field Name = 'A' and a key ID = 1 trim to "Name","ID" and 'A',1,
                // giving Insert Into "T" ("Name","ID") values ('A',1).
                string Query = string.Format("Insert Into {0} ({1}) values ({2})", Enquote(tableName), columnNames, columnValues);
                OracleCommand myCommand = new OracleCommand(Query, sqln);
                myCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates the row found by its primary key. The WHERE clause holds every key field. The
        /// SET list holds the fields of the other relations, each once, followed by the plain
        /// fields, so key columns are never changed. Values are written as literals in the same
        /// forms as DeleteRow and AddRow.
        /// </summary>
        public void UpdateRow(string connectionString, IRow row)
        {
            PrimaryKey pk = (PrimaryKey)row.Relations.First(r => r.RelationType == RelationType.PrimaryKey);
            // Unquote strips surrounding double quotes before Enquote adds them, so a table name
            // that already carries quotes is not quoted twice. For example, "T" with its quotes
            // becomes T and then "T" again.
            string tableName = Unquote(pk.TableName);
            string attributesKeys = string.Empty;
            foreach (IField field in pk.Fields.Select(kv => kv.Value))
            {
                attributesKeys = attributesKeys == string.Empty ? Enquote(field.FieldName) + " = " : attributesKeys + " AND " + Enquote(field.FieldName) + " = ";
                if (field.FieldValue != null)
                {
                    if (field.FieldType == typeof(short) || field.FieldType == Types.GetCLRNullableType(typeof(short)) ||
                        field.FieldType == typeof(int) || field.FieldType == Types.GetCLRNullableType(typeof(int)) ||
                        field.FieldType == typeof(long) || field.FieldType == Types.GetCLRNullableType(typeof(long)))
                    {
                        attributesKeys += string.Format("{0}", field.FieldValue.ToString());
                    }
                    if (field.FieldType == typeof(double) || field.FieldType == Types.GetCLRNullableType(typeof(double)))
                    {
                        attributesKeys += string.Format("{0}", ((double)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    if (field.FieldType == typeof(float) || field.FieldType == Types.GetCLRNullableType(typeof(float)))
                    {
                        attributesKeys += string.Format("{0}", ((float)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    if (field.FieldType == typeof(decimal) || field.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                    {
                        attributesKeys += string.Format("{0}", ((decimal)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    if (field.FieldType == typeof(string))
                    {
                        attributesKeys += string.Format("'{0}'", field.FieldValue.ToString().Replace("'", "''"));
                    }
                    if (field.FieldType == typeof(DateTime) || field.FieldType == Types.GetCLRNullableType(typeof(DateTime)))
                    {
                        attributesKeys += string.Format("to_date('{0}', 'YYYY-MM-DD HH24:MI:SS')", ((DateTime)field.FieldValue).ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    if (field.FieldType == typeof(bool) || field.FieldType == Types.GetCLRNullableType(typeof(bool)))
                    {
                        attributesKeys += string.Format("'{0}'", ((bool)field.FieldValue ? 'Y' : 'N'));
                    }
                    if (field.FieldType == typeof(Guid) || field.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                    {
                        attributesKeys += string.Format("'{0}'", ((Guid)field.FieldValue).ToString("N").ToUpper());
                    }
                }
                else
                {
                    attributesKeys += "NULL";
                }
            }
            List<IField> containedFields = new List<IField>();
            string attributesValues = string.Empty;
            // Only non-key relations feed the SET list, and a foreign key column is written once
            // even when several relations include it.
            foreach (IRelation relation in row.Relations.Where(r => r.RelationType != RelationType.PrimaryKey).ToList())
            {
                foreach (IField field in relation.Fields.Select(kv => kv.Value))
                {
                    if (!containedFields.Exists(f => f.Equals(field)))
                    {
                        containedFields.Add(field);
                        // Each entry starts with the quoted column, and the type branch below
                        // appends " = value". Example: a foreign key CUST_ID = 7 followed by a
                        // field Name = 'B' gives "CUST_ID" = 7, "Name" = 'B'.
                        attributesValues = attributesValues == string.Empty ? Enquote(field.FieldName) : attributesValues + ", " + Enquote(field.FieldName);
                        if (field.FieldValue != null)
                        {
                            if (field.FieldType == typeof(short) || field.FieldType == Types.GetCLRNullableType(typeof(short)) ||
                                field.FieldType == typeof(int) || field.FieldType == Types.GetCLRNullableType(typeof(int)) ||
                                field.FieldType == typeof(long) || field.FieldType == Types.GetCLRNullableType(typeof(long)))
                            {
                                attributesValues += string.Format(" = {0}", field.FieldValue.ToString());
                            }
                            if (field.FieldType == typeof(double) || field.FieldType == Types.GetCLRNullableType(typeof(double)))
                            {
                                attributesValues += string.Format(" = {0}", ((double)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                            }
                            if (field.FieldType == typeof(float) || field.FieldType == Types.GetCLRNullableType(typeof(float)))
                            {
                                attributesValues += string.Format(" = {0}", ((float)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                            }
                            if (field.FieldType == typeof(decimal) || field.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                            {
                                attributesValues += string.Format(" = {0}", ((decimal)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                            }
                            if (field.FieldType == typeof(string))
                            {
                                attributesValues += string.Format(" = '{0}'", field.FieldValue.ToString().Replace("'", "''"));
                            }
                            if (field.FieldType == typeof(DateTime) || field.FieldType == Types.GetCLRNullableType(typeof(DateTime)))
                            {
                                attributesValues += string.Format(" = to_date('{0}', 'YYYY-MM-DD HH24:MI:SS')", ((DateTime)field.FieldValue).ToString("yyyy-MM-dd HH:mm:ss"));
                            }
                            if (field.FieldType == typeof(bool) || field.FieldType == Types.GetCLRNullableType(typeof(bool)))
                            {
                                attributesValues += string.Format(" = '{0}'", ((bool)field.FieldValue ? 'Y' : 'N'));
                            }
                            if (field.FieldType == typeof(Guid) || field.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                            {
                                attributesValues += string.Format(" = '{0}'", ((Guid)field.FieldValue).ToString("N").ToUpper());
                            }
                        }
                        else
                        {
                            attributesValues += " = NULL";
                        }
                    }
                }
            }
            // Plain fields come after the relation fields and are not checked against
            // containedFields.
            foreach (IField field in row.Fields)
            {
                attributesValues = attributesValues == string.Empty ? Enquote(field.FieldName) : attributesValues + ", " + Enquote(field.FieldName);
                if (field.FieldValue != null)
                {
                    if (field.FieldType == typeof(short) || field.FieldType == Types.GetCLRNullableType(typeof(short)) ||
                        field.FieldType == typeof(int) || field.FieldType == Types.GetCLRNullableType(typeof(int)) ||
                        field.FieldType == typeof(long) || field.FieldType == Types.GetCLRNullableType(typeof(long)))
                    {
                        attributesValues += string.Format(" = {0}", field.FieldValue.ToString());
                    }
                    if (field.FieldType == typeof(double) || field.FieldType == Types.GetCLRNullableType(typeof(double)))
                    {
                        attributesValues += string.Format(" = {0}", ((double)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    if (field.FieldType == typeof(float) || field.FieldType == Types.GetCLRNullableType(typeof(float)))
                    {
                        attributesValues += string.Format(" = {0}", ((float)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    if (field.FieldType == typeof(decimal) || field.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                    {
                        attributesValues += string.Format(" = {0}", ((decimal)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    if (field.FieldType == typeof(string))
                    {
                        attributesValues += string.Format(" = '{0}'", field.FieldValue.ToString().Replace("'", "''"));
                    }
                    if (field.FieldType == typeof(DateTime) || field.FieldType == Types.GetCLRNullableType(typeof(DateTime)))
                    {
                        attributesValues += string.Format(" = to_date('{0}', 'YYYY-MM-DD HH24:MI:SS')", ((DateTime)field.FieldValue).ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    if (field.FieldType == typeof(bool) || field.FieldType == Types.GetCLRNullableType(typeof(bool)))
                    {
                        attributesValues += string.Format(" = '{0}'", ((bool)field.FieldValue ? 'Y' : 'N'));
                    }
                    if (field.FieldType == typeof(Guid) || field.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                    {
                        attributesValues += string.Format(" = '{0}'", ((Guid)field.FieldValue).ToString("N").ToUpper());
                    }
                }
                else
                {
                    attributesValues += " = NULL";
                }
            }
            using (OracleConnection sqln = new OracleConnection(connectionString))
            {
                sqln.Open();
                // Example: UPDATE "ORDERS" SET "CUST_ID" = 7, "Name" = 'B' WHERE "ID" = 5.
                string Query = string.Format(@"UPDATE {0}
                                    SET {1}
                                    WHERE {2}", Enquote(tableName), attributesValues, attributesKeys);
                OracleCommand myCommand = new OracleCommand(Query, sqln);
                myCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Loads the single row with the given key values. The table structure is read first and
        /// drives both the SELECT list and how each value is converted; null is returned when the
        /// table is missing. Only the first matching row is read, and null comes back when none
        /// matches.
        /// </summary>
        public IRow SelectRow(string connectionString, IPrimaryKey pk)
        {
            IRow resultRow = null;
            IRowDescriptor structure = SelectTableStructure(connectionString, pk.TableName);
            if (structure == null)
                return resultRow;
            string attributesKeys = string.Empty;
            foreach (IField field in pk.Fields.Select(kv => kv.Value))
            {
                // The WHERE clause is built as in DeleteRow: each key field is compared with its
                // literal, and the comparisons are joined by AND.
                attributesKeys = attributesKeys == string.Empty ? Enquote(field.FieldName) + " = " : attributesKeys + " AND " + Enquote(field.FieldName) + " = ";
                if (field.FieldValue != null)
                {
                    if (field.FieldType == typeof(short) || field.FieldType == Types.GetCLRNullableType(typeof(short)) ||
                        field.FieldType == typeof(int) || field.FieldType == Types.GetCLRNullableType(typeof(int)) ||
                        field.FieldType == typeof(long) || field.FieldType == Types.GetCLRNullableType(typeof(long)))
                    {
                        attributesKeys += string.Format("{0}", field.FieldValue.ToString());
                    }
                    if (field.FieldType == typeof(double) || field.FieldType == Types.GetCLRNullableType(typeof(double)))
                    {
                        attributesKeys += string.Format("{0}", ((double)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    if (field.FieldType == typeof(float) || field.FieldType == Types.GetCLRNullableType(typeof(float)))
                    {
                        attributesKeys += string.Format("{0}", ((float)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    if (field.FieldType == typeof(decimal) || field.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                    {
                        attributesKeys += string.Format("{0}", ((decimal)field.FieldValue).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                    }
                    if (field.FieldType == typeof(string))
                    {
                        attributesKeys += string.Format("'{0}'", field.FieldValue.ToString().Replace("'", "''"));
                    }
                    if (field.FieldType == typeof(DateTime) || field.FieldType == Types.GetCLRNullableType(typeof(DateTime)))
                    {
                        attributesKeys += string.Format("to_date('{0}', 'YYYY-MM-DD HH24:MI:SS')", ((DateTime)field.FieldValue).ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    if (field.FieldType == typeof(bool) || field.FieldType == Types.GetCLRNullableType(typeof(bool)))
                    {
                        attributesKeys += string.Format("'{0}'", ((bool)field.FieldValue ? 'Y' : 'N'));
                    }
                    if (field.FieldType == typeof(Guid) || field.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                    {
                        attributesKeys += string.Format("'{0}'", ((Guid)field.FieldValue).ToString("N").ToUpper());
                    }
                }
                else
                {
                    attributesKeys += "NULL";
                }
            }
            string extractFields = string.Empty;
            // The SELECT list names the relation columns in key order, then the plain columns.
            // Guid columns are read through rawtohex under their own quoted name, so the reader
            // gets a 32-digit hex string. The alias keeps the exact name that
            // dataReader[fd.FieldName] looks up.
            foreach (IRelationDescriptor rd in structure.RelationDescriptors)
            {
                foreach (IFieldDescriptor fd in rd.FieldDescriptors.OrderBy(kv => kv.Key).Select(kv => kv.Value))
                {
                    if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                    {
                        extractFields = extractFields == string.Empty ? string.Format("rawtohex({0}) AS {0}", Enquote(fd.FieldName)) : extractFields + ", " + string.Format("rawtohex({0}) AS {0}", Enquote(fd.FieldName));
                    }
                    else
                    {
                        extractFields = extractFields == string.Empty ? Enquote(fd.FieldName) : extractFields + ", " + Enquote(fd.FieldName);
                    }
                }
            }
            // Each plain column is appended after a comma, joining onto the relation columns
            // listed before it.
            foreach (IFieldDescriptor fd in structure.FieldDescriptors)
            {
                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                {
                    extractFields += ", " + string.Format("rawtohex({0}) AS {0}", Enquote(fd.FieldName));
                }
                else
                {
                    extractFields += ", " + Enquote(fd.FieldName);
                }
            }
            OracleConnection connection = new OracleConnection(connectionString);
            OracleCommand command = null;
            OracleDataReader dataReader = null;
            try
            {
                connection.Open();
                // Example: SELECT "ID", rawtohex("TOKEN") AS "TOKEN", "NAME" FROM "T" WHERE "ID" =
                // 5.
                string sqlQuery = String.Format(@"SELECT {2} FROM {0} WHERE {1}", Enquote(pk.TableName), attributesKeys, extractFields);
                command = new OracleCommand(sqlQuery, connection);
                dataReader = command.ExecuteReader();
                List<IField> fields = new List<IField>();
                List<IRelation> relations = new List<IRelation>();
                if (dataReader.Read())
                {
                    fields.Clear();
                    relations.Clear();
                    foreach (IRelationDescriptor rd in structure.RelationDescriptors)
                    {
                        Dictionary<int, IField> fdPK = new Dictionary<int, IField>();
                        Dictionary<int, IField> refFdPK = new Dictionary<int, IField>();
                        // Key values are converted by the descriptor's type. Guids are parsed from
                        // the hex string. Decimals go through Convert.ToDecimal, whatever numeric
                        // type the reader returns. Other values are kept as the reader gives them,
                        // with DBNull becoming null.
                        if (rd.RelationType == RelationType.PrimaryKey)
                        {
                            // The index loop reads FieldDescriptors[0] to [Count-1], so a
                            // descriptor's keys must run from 0 without gaps; the collectors start
                            // them at 0.
                            for (int i = 0; i < rd.FieldDescriptors.Count; i++)
                            {
                                IFieldDescriptor fd = rd.FieldDescriptors[i];
                                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                                {
                                    if (dataReader[fd.FieldName] is DBNull)
                                    {
                                        fdPK.Add(i, new Field(fd, null));
                                    }
                                    else
                                    {
                                        // Writing with ToString("N") and parsing the hex back with
                                        // new Guid(string) use the same text form, so a stored
                                        // Guid reads back equal.
                                        fdPK.Add(i, new Field(fd, new Guid((string)dataReader[fd.FieldName])));
                                    }
                                }
                                else if (fd.FieldType == typeof(decimal) || fd.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                                {
                                    if (dataReader[fd.FieldName] is DBNull)
                                    {
                                        fdPK.Add(i, new Field(fd, null));
                                    }
                                    else
                                    {
                                        fdPK.Add(i, new Field(fd, Convert.ToDecimal(dataReader[fd.FieldName])));
                                    }
                                }
                                else
                                {
                                    fdPK.Add(i, new Field(fd, dataReader[fd.FieldName] is DBNull ? null : dataReader[fd.FieldName]));
                                }
                            }
                            relations.Add(new PrimaryKey(rd.TableName, fdPK, rd.Name));
                        }
                        else if (rd.RelationType == RelationType.ForeignKey)
                        {
                            // A foreign key's referenced fields get the local column's value,
                            // since in a stored row that value equals the referenced key. No join
                            // to the other table is made.
                            for (int i = 0; i < rd.FieldDescriptors.Count; i++)
                            {
                                IFieldDescriptor fd = rd.FieldDescriptors[i];
                                IFieldDescriptor fdRef = ((IForeignKeyDescriptor)rd).RelatedFieldDescriptors[i];
                                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                                {
                                    if (dataReader[fd.FieldName] is DBNull)
                                    {
                                        fdPK.Add(i, new Field(fd, null));
                                        refFdPK.Add(i, new Field(fdRef, null));
                                    }
                                    else
                                    {
                                        fdPK.Add(i, new Field(fd, new Guid((string)dataReader[fd.FieldName])));
                                        refFdPK.Add(i, new Field(fdRef, new Guid((string)dataReader[fd.FieldName])));
                                    }
                                }
                                else if (fd.FieldType == typeof(decimal) || fd.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                                {
                                    if (dataReader[fd.FieldName] is DBNull)
                                    {
                                        fdPK.Add(i, new Field(fd, null));
                                        refFdPK.Add(i, new Field(fdRef, null));
                                    }
                                    else
                                    {
                                        fdPK.Add(i, new Field(fd, Convert.ToDecimal(dataReader[fd.FieldName])));
                                        refFdPK.Add(i, new Field(fdRef, Convert.ToDecimal(dataReader[fd.FieldName])));
                                    }
                                }
                                else
                                {
                                    fdPK.Add(i, new Field(fd, dataReader[fd.FieldName] is DBNull ? null : dataReader[fd.FieldName]));
                                    refFdPK.Add(i, new Field(fdRef, dataReader[fd.FieldName] is DBNull ? null : dataReader[fd.FieldName]));
                                }
                            }
                            relations.Add(new ForeignKey(rd.TableName, fdPK, ((IForeignKeyDescriptor)rd).RelatedTableName, refFdPK, rd.Name));
                        }
                    }
                    // Plain fields add one more case: booleans stored as 'Y' or 'N' become true
                    // only for Y.
                    foreach (IFieldDescriptor item in structure.FieldDescriptors)
                    {
                        if (item.FieldType == typeof(Guid) || item.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                        {
                            if (dataReader[item.FieldName] is DBNull)
                            {
                                fields.Add(new Field(item, null));
                            }
                            else
                            {
                                fields.Add(new Field(item, new Guid((string)dataReader[item.FieldName])));
                            }
                        }
                        else if (item.FieldType == typeof(decimal) || item.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                        {
                            if (dataReader[item.FieldName] is DBNull)
                            {
                                fields.Add(new Field(item, null));
                            }
                            else
                            {
                                fields.Add(new Field(item, Convert.ToDecimal(dataReader[item.FieldName])));
                            }
                        }
                        else if (item.FieldType == typeof(bool) || item.FieldType == Types.GetCLRNullableType(typeof(bool)))
                        {
                            if (dataReader[item.FieldName] is DBNull)
                            {
                                fields.Add(new Field(item, null));
                            }
                            else
                            {
                                fields.Add(new Field(item, ((string)dataReader[item.FieldName] == "Y") ? true : false));
                            }
                        }
                        else
                        {
                            fields.Add(new Field(item, dataReader[item.FieldName] is DBNull ? null : dataReader[item.FieldName]));
                        }
                    }
                    // The row is built only when the reader returned one; otherwise resultRow
                    // stays null.
                    resultRow = new Row(fields, relations);
                }
            }
            finally
            {
                if (connection != null)
                    connection.Dispose();
            }
            return resultRow;
        }
        /// <summary>
        /// Loads every row of the table with the same SELECT list and value conversions as
        /// SelectRow, but with no WHERE clause and one Row per reader row. Returns null when the
        /// table does not exist, and an empty list when it has no rows.
        /// </summary>
        public IEnumerable<IRow> SelectRows(string connectionString, string tableName)
        {
            List<IRow> resultRows = new List<IRow>();
            IRowDescriptor structure = SelectTableStructure(connectionString, tableName);
            if (structure == null)
                return null;
            string extractFields = string.Empty;
            // Same column order and rawtohex wrapping of Guid columns as in SelectRow; the name
            // lookups while reading rely on these aliases.
            foreach (IRelationDescriptor rd in structure.RelationDescriptors)
            {
                foreach (IFieldDescriptor fd in rd.FieldDescriptors.OrderBy(kv => kv.Key).Select(kv => kv.Value))
                {
                    if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                    {
                        extractFields = extractFields == string.Empty ? string.Format("rawtohex({0}) AS {0}", Enquote(fd.FieldName)) : extractFields + ", " + string.Format("rawtohex({0}) AS {0}", Enquote(fd.FieldName));
                    }
                    else
                    {
                        extractFields = extractFields == string.Empty ? Enquote(fd.FieldName) : extractFields + ", " + Enquote(fd.FieldName);
                    }
                }
            }
            foreach (IFieldDescriptor fd in structure.FieldDescriptors)
            {
                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                {
                    extractFields += ", " + string.Format("rawtohex({0}) AS {0}", Enquote(fd.FieldName));
                }
                else
                {
                    extractFields += ", " + Enquote(fd.FieldName);
                }
            }
            OracleConnection connection = new OracleConnection(connectionString);
            OracleCommand command = null;
            OracleDataReader dataReader = null;
            try
            {
                connection.Open();
                // Example: SELECT "ID", "NAME" FROM "T" reads every row in the order Oracle
                // returns them.
                string sqlQuery = String.Format(@"SELECT {1} FROM {0}", Enquote(tableName), extractFields);
                command = new OracleCommand(sqlQuery, connection);
                dataReader = command.ExecuteReader();
                List<IField> fields = new List<IField>();
                List<IRelation> relations = new List<IRelation>();
                while (dataReader.Read())
                {
                    fields.Clear();
                    relations.Clear();
                    // The relations are rebuilt from the descriptors for each reader row, with the
                    // same conversions as in SelectRow.
                    foreach (IRelationDescriptor rd in structure.RelationDescriptors)
                    {
                        Dictionary<int, IField> fdPK = new Dictionary<int, IField>();
                        Dictionary<int, IField> refFdPK = new Dictionary<int, IField>();
                        if (rd.RelationType == RelationType.PrimaryKey)
                        {
                            for (int i = 0; i < rd.FieldDescriptors.Count; i++)
                            {
                                IFieldDescriptor fd = rd.FieldDescriptors[i];
                                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                                {
                                    if (dataReader[fd.FieldName] is DBNull)
                                    {
                                        fdPK.Add(i, new Field(fd, null));
                                    }
                                    else
                                    {
                                        fdPK.Add(i, new Field(fd, new Guid((string)dataReader[fd.FieldName])));
                                    }
                                }
                                else if (fd.FieldType == typeof(decimal) || fd.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                                {
                                    if (dataReader[fd.FieldName] is DBNull)
                                    {
                                        fdPK.Add(i, new Field(fd, null));
                                    }
                                    else
                                    {
                                        fdPK.Add(i, new Field(fd, Convert.ToDecimal(dataReader[fd.FieldName])));
                                    }
                                }
                                else
                                {
                                    fdPK.Add(i, new Field(fd, dataReader[fd.FieldName] is DBNull ? null : dataReader[fd.FieldName]));
                                }
                            }
                            relations.Add(new PrimaryKey(rd.TableName, fdPK, rd.Name));
                        }
                        else if (rd.RelationType == RelationType.ForeignKey)
                        {
                            for (int i = 0; i < rd.FieldDescriptors.Count; i++)
                            {
                                IFieldDescriptor fd = rd.FieldDescriptors[i];
                                IFieldDescriptor fdRef = ((IForeignKeyDescriptor)rd).RelatedFieldDescriptors[i];
                                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                                {
                                    if (dataReader[fd.FieldName] is DBNull)
                                    {
                                        fdPK.Add(i, new Field(fd, null));
                                        refFdPK.Add(i, new Field(fdRef, null));
                                    }
                                    else
                                    {
                                        fdPK.Add(i, new Field(fd, new Guid((string)dataReader[fd.FieldName])));
                                        refFdPK.Add(i, new Field(fdRef, new Guid((string)dataReader[fd.FieldName])));
                                    }
                                }
                                else if (fd.FieldType == typeof(decimal) || fd.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                                {
                                    if (dataReader[fd.FieldName] is DBNull)
                                    {
                                        fdPK.Add(i, new Field(fd, null));
                                        refFdPK.Add(i, new Field(fdRef, null));
                                    }
                                    else
                                    {
                                        fdPK.Add(i, new Field(fd, Convert.ToDecimal(dataReader[fd.FieldName])));
                                        refFdPK.Add(i, new Field(fdRef, Convert.ToDecimal(dataReader[fd.FieldName])));
                                    }
                                }
                                else
                                {
                                    fdPK.Add(i, new Field(fd, dataReader[fd.FieldName] is DBNull ? null : dataReader[fd.FieldName]));
                                    refFdPK.Add(i, new Field(fdRef, dataReader[fd.FieldName] is DBNull ? null : dataReader[fd.FieldName]));
                                }
                            }
                            relations.Add(new ForeignKey(rd.TableName, fdPK, ((IForeignKeyDescriptor)rd).RelatedTableName, refFdPK, rd.Name));
                        }
                    }
                    foreach (IFieldDescriptor item in structure.FieldDescriptors)
                    {
                        if (item.FieldType == typeof(Guid) || item.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                        {
                            if (dataReader[item.FieldName] is DBNull)
                            {
                                fields.Add(new Field(item, null));
                            }
                            else
                            {
                                fields.Add(new Field(item, new Guid((string)dataReader[item.FieldName])));
                            }
                        }
                        else if (item.FieldType == typeof(decimal) || item.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                        {
                            if (dataReader[item.FieldName] is DBNull)
                            {
                                fields.Add(new Field(item, null));
                            }
                            else
                            {
                                fields.Add(new Field(item, Convert.ToDecimal(dataReader[item.FieldName])));
                            }
                        }
                        else if (item.FieldType == typeof(bool) || item.FieldType == Types.GetCLRNullableType(typeof(bool)))
                        {
                            if (dataReader[item.FieldName] is DBNull)
                            {
                                fields.Add(new Field(item, null));
                            }
                            else
                            {
                                fields.Add(new Field(item, ((string)dataReader[item.FieldName] == "Y") ? true : false));
                            }
                        }
                        else
                        {
                            fields.Add(new Field(item, dataReader[item.FieldName] is DBNull ? null : dataReader[item.FieldName]));
                        }
                    }
                    resultRows.Add(new Row(fields, relations));
                }
            }
            finally
            {
                if (connection != null)
                    connection.Dispose();
            }
            return resultRows;
        }
        /// <summary>
        /// Loads the rows of the table that meet every comparison, joined with AND. Each comparison
        /// is checked against the table structure before its text is built. The operator comes from
        /// its Condition, and the value is written by PredicateLiteral. An empty predicate gives a
        /// SELECT of all rows, and a missing table gives null.
        /// </summary>
        public IEnumerable<IRow> SelectRows(string connectionString, string tableName, IEnumerable<IORMComparison> predicate)
        {
            List<IRow> resultRows = new List<IRow>();
            IRowDescriptor structure = SelectTableStructure(connectionString, tableName);
            if (structure == null)
                return null;
            string extractFields = string.Empty;
            foreach (IRelationDescriptor rd in structure.RelationDescriptors)
            {
                foreach (IFieldDescriptor fd in rd.FieldDescriptors.OrderBy(kv => kv.Key).Select(kv => kv.Value))
                {
                    if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                    {
                        extractFields = extractFields == string.Empty ? string.Format("rawtohex({0}) AS {0}", Enquote(fd.FieldName)) : extractFields + ", " + string.Format("rawtohex({0}) AS {0}", Enquote(fd.FieldName));
                    }
                    else
                    {
                        extractFields = extractFields == string.Empty ? Enquote(fd.FieldName) : extractFields + ", " + Enquote(fd.FieldName);
                    }
                }
            }
            foreach (IFieldDescriptor fd in structure.FieldDescriptors)
            {
                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                {
                    extractFields += ", " + string.Format("rawtohex({0}) AS {0}", Enquote(fd.FieldName));
                }
                else
                {
                    extractFields += ", " + Enquote(fd.FieldName);
                }
            }
            // predicate is counted here, enumerated for the conditions, and counted again before
            // the query, so it is read three times.
            string predicates = string.Empty;
            if (predicate.Count() > 0)
            {
                foreach (IORMComparison cond in predicate)
                {
                    // Runs before any text for this condition is built, so an exception from it
                    // ends the call before the query is sent.
                    cond.CheckCorrespondenceToRowDescriptor(structure);
                    string oper;
                    switch (cond.Condition)
                    {
                        case ORMComparisonOperator.Equal:
                            {
                                // A null value is tested with IS, since = NULL matches no row in
                                // SQL. PredicateLiteral writes NULL, giving "Col" IS NULL.
                                if (cond.Value == null)
                                    oper = " IS ";
                                else
                                    oper = " = ";
                                break;
                            }
                        case ORMComparisonOperator.Greater:
                            {
                                oper = " > ";
                                break;
                            }
                        case ORMComparisonOperator.GreaterOrEqual:
                            {
                                oper = " >= ";
                                break;
                            }
                        case ORMComparisonOperator.In:
                            {
                                oper = " IN ";
                                break;
                            }
                        case ORMComparisonOperator.Less:
                            {
                                oper = " < ";
                                break;
                            }
                        case ORMComparisonOperator.LessOrEqual:
                            {
                                oper = " <= ";
                                break;
                            }
                        case ORMComparisonOperator.Like:
                            {
                                oper = " LIKE ";
                                break;
                            }
                        case ORMComparisonOperator.NotEqual:
                            {
                                // Likewise, a null value with NotEqual gives "Col" IS NOT NULL.
                                if (cond.Value == null)
                                    oper = " IS NOT ";
                                else
                                    oper = " <> ";
                                break;
                            }
                        // Any Condition value not listed is treated as equality.
                        default:
                            {
                                oper = " = ";
                                break;
                            }
                    }

                    // Example: Age Greater 30 and Name Like "A%" give "Age" > 30 AND "Name" LIKE
                    // 'A%', and Id In {1, 2} gives "Id" IN (1, 2).
                    predicates = predicates == string.Empty ? Enquote(cond.FieldName) + oper : predicates + " AND " + Enquote(cond.FieldName) + oper;
                    // IN takes a list in parentheses: the items of an enumerable value, or the value alone.
                    if (cond.Condition == ORMComparisonOperator.In)
                        predicates += "(" + string.Join(", ", Comparison.Items(cond.Value).Select(PredicateLiteral)) + ")";
                    else
                        predicates += PredicateLiteral(cond.Value);
                }
            }
            OracleConnection connection = new OracleConnection(connectionString);
            OracleCommand command = null;
            OracleDataReader dataReader = null;
            try
            {
                connection.Open();
                string sqlQuery;
                // The WHERE is added only when there are comparisons, so an empty predicates
                // string is never placed after WHERE.
                if (predicate.Count() > 0)
                {
                    sqlQuery = String.Format(@"SELECT {1} FROM {0} WHERE {2}", Enquote(tableName), extractFields, predicates);
                }
                else
                {
                    sqlQuery = String.Format(@"SELECT {1} FROM {0}", Enquote(tableName), extractFields);
                }
                command = new OracleCommand(sqlQuery, connection);
                dataReader = command.ExecuteReader();
                List<IField> fields = new List<IField>();
                List<IRelation> relations = new List<IRelation>();
                // Rows are turned into Row objects in the same way as in the other SelectRows
                // overload.
                while (dataReader.Read())
                {
                    fields.Clear();
                    relations.Clear();
                    foreach (IRelationDescriptor rd in structure.RelationDescriptors)
                    {
                        Dictionary<int, IField> fdPK = new Dictionary<int, IField>();
                        Dictionary<int, IField> refFdPK = new Dictionary<int, IField>();
                        if (rd.RelationType == RelationType.PrimaryKey)
                        {
                            for (int i = 0; i < rd.FieldDescriptors.Count; i++)
                            {
                                IFieldDescriptor fd = rd.FieldDescriptors[i];
                                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                                {
                                    if (dataReader[fd.FieldName] is DBNull)
                                    {
                                        fdPK.Add(i, new Field(fd, null));
                                    }
                                    else
                                    {
                                        fdPK.Add(i, new Field(fd, new Guid((string)dataReader[fd.FieldName])));
                                    }
                                }
                                else if (fd.FieldType == typeof(decimal) || fd.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                                {
                                    if (dataReader[fd.FieldName] is DBNull)
                                    {
                                        fdPK.Add(i, new Field(fd, null));
                                    }
                                    else
                                    {
                                        fdPK.Add(i, new Field(fd, Convert.ToDecimal(dataReader[fd.FieldName])));
                                    }
                                }
                                else
                                {
                                    fdPK.Add(i, new Field(fd, dataReader[fd.FieldName] is DBNull ? null : dataReader[fd.FieldName]));
                                }
                            }
                            relations.Add(new PrimaryKey(rd.TableName, fdPK, rd.Name));
                        }
                        else if (rd.RelationType == RelationType.ForeignKey)
                        {
                            for (int i = 0; i < rd.FieldDescriptors.Count; i++)
                            {
                                IFieldDescriptor fd = rd.FieldDescriptors[i];
                                IFieldDescriptor fdRef = ((IForeignKeyDescriptor)rd).RelatedFieldDescriptors[i];
                                if (fd.FieldType == typeof(Guid) || fd.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                                {
                                    if (dataReader[fd.FieldName] is DBNull)
                                    {
                                        fdPK.Add(i, new Field(fd, null));
                                        refFdPK.Add(i, new Field(fdRef, null));
                                    }
                                    else
                                    {
                                        fdPK.Add(i, new Field(fd, new Guid((string)dataReader[fd.FieldName])));
                                        refFdPK.Add(i, new Field(fdRef, new Guid((string)dataReader[fd.FieldName])));
                                    }
                                }
                                else if (fd.FieldType == typeof(decimal) || fd.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                                {
                                    if (dataReader[fd.FieldName] is DBNull)
                                    {
                                        fdPK.Add(i, new Field(fd, null));
                                        refFdPK.Add(i, new Field(fdRef, null));
                                    }
                                    else
                                    {
                                        fdPK.Add(i, new Field(fd, Convert.ToDecimal(dataReader[fd.FieldName])));
                                        refFdPK.Add(i, new Field(fdRef, Convert.ToDecimal(dataReader[fd.FieldName])));
                                    }
                                }
                                else
                                {
                                    fdPK.Add(i, new Field(fd, dataReader[fd.FieldName] is DBNull ? null : dataReader[fd.FieldName]));
                                    refFdPK.Add(i, new Field(fdRef, dataReader[fd.FieldName] is DBNull ? null : dataReader[fd.FieldName]));
                                }
                            }
                            relations.Add(new ForeignKey(rd.TableName, fdPK, ((IForeignKeyDescriptor)rd).RelatedTableName, refFdPK, rd.Name));
                        }
                    }
                    foreach (IFieldDescriptor item in structure.FieldDescriptors)
                    {
                        if (item.FieldType == typeof(Guid) || item.FieldType == Types.GetCLRNullableType(typeof(Guid)))
                        {
                            if (dataReader[item.FieldName] is DBNull)
                            {
                                fields.Add(new Field(item, null));
                            }
                            else
                            {
                                fields.Add(new Field(item, new Guid((string)dataReader[item.FieldName])));
                            }
                        }
                        else if (item.FieldType == typeof(decimal) || item.FieldType == Types.GetCLRNullableType(typeof(decimal)))
                        {
                            if (dataReader[item.FieldName] is DBNull)
                            {
                                fields.Add(new Field(item, null));
                            }
                            else
                            {
                                fields.Add(new Field(item, Convert.ToDecimal(dataReader[item.FieldName])));
                            }
                        }
                        else if (item.FieldType == typeof(bool) || item.FieldType == Types.GetCLRNullableType(typeof(bool)))
                        {
                            if (dataReader[item.FieldName] is DBNull)
                            {
                                fields.Add(new Field(item, null));
                            }
                            else
                            {
                                fields.Add(new Field(item, ((string)dataReader[item.FieldName] == "Y") ? true : false));
                            }
                        }
                        else
                        {
                            fields.Add(new Field(item, dataReader[item.FieldName] is DBNull ? null : dataReader[item.FieldName]));
                        }
                    }
                    resultRows.Add(new Row(fields, relations));
                }
            }
            finally
            {
                if (connection != null)
                    connection.Dispose();
            }
            return resultRows;
        }

        /// <summary>
        /// Writes one value as an SQL literal chosen by its runtime type, in the forms the row
        /// methods use: integers as digits, floating and decimal values with a point, strings
        /// quoted with inner quotes doubled, dates through to_date, booleans as 'Y' or 'N', and
        /// Guids as upper-case hex. Null gives NULL. A boxed int? arrives as an int, so it matches
        /// the plain type checks. A value of any type not listed, such as a byte, gives an empty
        /// string.
        /// </summary>
        private static string PredicateLiteral(object value)
        {
            string predicates = string.Empty;
            if (value != null)
            {
                Type valueType = value.GetType();
                if (valueType == typeof(short) || valueType == Types.GetCLRNullableType(typeof(short)) ||
                    valueType == typeof(int) || valueType == Types.GetCLRNullableType(typeof(int)) ||
                    valueType == typeof(long) || valueType == Types.GetCLRNullableType(typeof(long)))
                {
                    predicates += string.Format("{0}", value.ToString());
                }
                if (valueType == typeof(double) || valueType == Types.GetCLRNullableType(typeof(double)))
                {
                    predicates += string.Format("{0}", ((double)value).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                }
                if (valueType == typeof(float) || valueType == Types.GetCLRNullableType(typeof(float)))
                {
                    predicates += string.Format("{0}", ((float)value).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                }
                if (valueType == typeof(decimal) || valueType == Types.GetCLRNullableType(typeof(decimal)))
                {
                    predicates += string.Format("{0}", ((decimal)value).ToString(CultureInfo.CreateSpecificCulture("en-GB")));
                }
                if (valueType == typeof(string))
                {
                    predicates += string.Format("'{0}'", value.ToString().Replace("'", "''"));
                }
                if (valueType == typeof(DateTime) || valueType == Types.GetCLRNullableType(typeof(DateTime)))
                {
                    predicates += string.Format("to_date('{0}', 'YYYY-MM-DD HH24:MI:SS')", ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss"));
                }
                if (valueType == typeof(bool) || valueType == Types.GetCLRNullableType(typeof(bool)))
                {
                    predicates += string.Format("'{0}'", ((bool)value ? 'Y' : 'N'));
                }
                if (valueType == typeof(Guid) || valueType == Types.GetCLRNullableType(typeof(Guid)))
                {
                    predicates += string.Format("'{0}'", ((Guid)value).ToString("N").ToUpper());
                }
            }
            else
            {
                predicates += "NULL";
            }
            return predicates;
        }

        /// <summary>
        /// Wraps a name in double quotes for Oracle, doubling any double quote inside it, and
        /// treats null as an empty name. Quoted names are case sensitive in Oracle, so
        /// Enquote("Orders") names a table stored as Orders, not ORDERS. For example, a"b becomes
        /// "a""b".
        /// </summary>
        public string Enquote(string str)
        {
            return string.Format("\"{0}\"", (str ?? string.Empty).Replace("\"", "\"\""));
        }
        /// <summary>
        /// Removes every double quote at either end of the name, not just one pair, and leaves
        /// inner quotes in place. A null name throws NullReferenceException.
        /// </summary>
        public string Unquote(string str)
        {
            char[] charsToUnquote = new char[] { '"' };
            return str.Trim(charsToUnquote);
        }

        /// <summary>
        /// Reads the structure of every table in the user's schema with one SelectTableStructure
        /// call per name, each running its own catalog queries. The names come from the catalog as
        /// stored, so they match when SelectTableStructure looks them up again.
        /// </summary>
        public IEnumerable<IRowDescriptor> GetAllTablesStructure(string connectionString)
        {
            List<IRowDescriptor> structures = new List<IRowDescriptor>();
            IEnumerable<string> tables = this.GetAllTablesName(connectionString);
            foreach (string tableName in tables)
            {
                structures.Add(this.SelectTableStructure(connectionString, tableName));
            }
            return structures;
        }

        /// <summary>
        /// Lists the names of the tables owned by the connected user, as stored in the catalog; an
        /// empty schema gives an empty list. The finally block disposes the reader, command and
        /// connection that were created, in that order.
        /// </summary>
        public IEnumerable<string> GetAllTablesName(string connectionString)
        {
            List<string> tablesName = new List<string>();
            OracleConnectionStringBuilder sqlsb = new OracleConnectionStringBuilder(connectionString);
            OracleConnection connection = new OracleConnection(connectionString);
            OracleCommand command = null;
            OracleDataReader dataReader = null;
            try
            {
                connection.Open();
                command = new OracleCommand(String.Format(@"SELECT TABLE_NAME
                                                        FROM user_tables"), connection);
                dataReader = command.ExecuteReader();
                while (dataReader.Read())
                {
                    tablesName.Add((string)dataReader["TABLE_NAME"]);
                }
            }
            finally
            {
                if (dataReader != null)
                    dataReader.Dispose();
                if (command != null)
                    command.Dispose();
                if (connection != null)
                    connection.Dispose();
            }
            return tablesName;
        }
    }
}
