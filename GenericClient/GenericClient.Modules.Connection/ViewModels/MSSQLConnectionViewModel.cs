/*
 * Holds SQL Server connection settings in a single SqlConnectionStringBuilder and exposes them as
 * the base class's properties, each reading or writing one builder key. It can test the server
 * string with a live query and derive a database-level string by adding the Database field as the
 * initial catalog. It also lists the server's databases through the schema API and lists the SQL
 * Server instances found by SqlDataSourceEnumerator.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sql;
using Microsoft.Data.SqlClient;
using DynORM.Enums;

namespace GenericClient.Modules.Connection.ViewModels
{
    public class MSSQLConnectionViewModel : ConnectionViewModel
    {
        /// <summary>
        /// The only state of the class; ConnectionStringToServer replaces its whole content, so the
        /// individual properties then read from the new string.
        /// </summary>
        private SqlConnectionStringBuilder conStrBuilder;

        public MSSQLConnectionViewModel(string connectionString)
        {
            conStrBuilder = new SqlConnectionStringBuilder(connectionString);
        }

        public override DBMSTypes DBMSType
        {
            get
            {
                return DBMSTypes.MSSQL;
            }
        }

        /// <summary>
        /// Success means a server date was actually read: any exception is swallowed, leaving the
        /// date at MinValue and the result false. The reader, command and connection are disposed
        /// in the finally block, in reverse order of creation, whether or not the query worked.
        /// </summary>
        public override bool TryEstablishConnection()
        {
            DateTime curDate = DateTime.MinValue;
            SqlConnection sqlConnection = null;
            SqlCommand sqlCommand = null;
            SqlDataReader sqlReader = null;
            bool connectionRes = false;

            try
            {
                sqlConnection = new SqlConnection(ConnectionStringToServer);
                sqlConnection.Open();

                sqlCommand = new SqlCommand("select getdate() as [curdate]", sqlConnection);
                sqlReader = sqlCommand.ExecuteReader();

                while (sqlReader.Read())
                {
                    curDate = (DateTime)sqlReader["curdate"];
                }
            }
            catch
            {
                connectionRes = false;
            }
            finally
            {
                if (sqlReader != null)
                {
                    sqlReader.Dispose();
                }

                if (sqlCommand != null)
                {
                    sqlCommand.Dispose();
                }

                if (sqlConnection != null)
                {
                    sqlConnection.Dispose();
                }
            }

            if (curDate != DateTime.MinValue)
            {
                connectionRes = true;
            }

            return connectionRes;
        }

        public override bool IntegratedAuthMode
        {
            get { return conStrBuilder.IntegratedSecurity; }
            // Maps to the builder's IntegratedSecurity key; when true, the user name and password
            // are not used for the login.
            set { conStrBuilder.IntegratedSecurity = value; }
        }

        public override string UserToken
        {
            get { return conStrBuilder.Password; }
            set { conStrBuilder.Password = value; }
        }

        public override string UserName
        {
            get { return conStrBuilder.UserID; }
            set { conStrBuilder.UserID = value; }
        }

        public override string ServerName
        {
            get { return conStrBuilder.DataSource; }
            set { conStrBuilder.DataSource = value; }
        }

        public override string ConnectionStringToServer
        {
            get { return conStrBuilder.ConnectionString; }
            set { conStrBuilder.ConnectionString = value; }
        }

        public override string ConnectionStringToDataBase
        {
            get
            {
                // Works on a copy so the server-level string keeps no initial catalog. For
                // example, a server string of Data Source=. with Database set to Sales yields the
                // same string plus Initial Catalog=Sales.
                SqlConnectionStringBuilder connStrBuilder = new SqlConnectionStringBuilder(this.conStrBuilder.ConnectionString);
                connStrBuilder.InitialCatalog = this.Database;

                return connStrBuilder.ConnectionString;
            }
        }

        /// <summary>
        /// Exceptions from opening the connection or reading the schema are not caught here;
        /// ConnectionDialogViewModel.AvailableDatabases catches them and shows a message box.
        /// </summary>
        public override List<string> GetAvailableDatabases()
        {
            List<string> databases = new List<string>();
            string cnnStr = ConnectionStringToServer;

            DataTable availableDatabases;
            using (SqlConnection sqlConnection = new SqlConnection(cnnStr))
            {
                sqlConnection.Open();

                // The Databases schema collection holds one row per database, with its name in the
                // database_name column.
                availableDatabases = sqlConnection.GetSchema("Databases");
                sqlConnection.Close();
            }

            foreach (DataRow row in availableDatabases.Rows)
            {
                string dbName = row["database_name"].ToString();
                databases.Add(dbName);
            }

            return databases;
        }

        public override List<string> GetAvailableServers()
        {
            List<string> servers = new List<string>();
            var dataBasesTable = SqlDataSourceEnumerator.Instance.GetDataSources();

            using (var reader = dataBasesTable.CreateDataReader())
            {
                while (reader.Read())
                {
                    // DBNull columns become empty strings, rows with no server name are skipped,
                    // and an instance name is joined with a backslash. Server HOST and instance
                    // SQLEXPRESS give HOST\SQLEXPRESS, while a default instance gives just HOST.
                    string serverName = reader["ServerName"] is DBNull ? string.Empty : (string)reader["ServerName"];
                    string instanceName = reader["InstanceName"] is DBNull ? string.Empty : (string)reader["InstanceName"];

                    if (!string.IsNullOrEmpty(serverName))
                    {
                        if (!string.IsNullOrEmpty(instanceName))
                        {
                            serverName = serverName + "\\" + instanceName;
                        }

                        servers.Add(serverName);
                    }
                }
            }

            // Sorted ignoring case, so names that differ only in case sit together.
            servers.Sort((string lhs, string rhs) => { return string.Compare(lhs, rhs, true); });

            return servers;
        }
    }
}
