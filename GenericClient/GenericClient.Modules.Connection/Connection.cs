/*
 * Holds the settings of one database connection, identified by a GUID, and derives display values
 * from them. The DBMS type, both connection strings and the ID are fixed at construction; only the
 * session ID can change later. ServerName and Database re-parse the database-level string on each
 * read, using the provider's connection-string builder for the DBMS type. Any type other than
 * MSSQL or PostgreSQL makes both of them throw. Each instance owns an object-management facade
 * built around itself.
 */
using System;
using GenericClient.ObjectManagement;
using GenericClient.Interfaces;
using DynORM.Enums;
using Microsoft.Data.SqlClient;
using Npgsql;
namespace GenericClient.Modules.Connection
{
    public class Connection : IConnection
    {
        private readonly DBMSTypes dbmsType;
        private readonly IObjManFacade objManFacade;
        private readonly string connectionStringToDataBase;
        private readonly string connectionStringToServer;
        private readonly Guid connectionID;

        public Connection(DBMSTypes dbmsType, string connectionStringToDataBase, string connectionStringToServer, Guid connectionID)
        {
            this.dbmsType = dbmsType;
            this.connectionStringToDataBase = connectionStringToDataBase;
            this.connectionStringToServer = connectionStringToServer;
            this.connectionID = connectionID;
            // Built last, so the facade is handed a connection whose fields are all already
            // assigned.
            objManFacade = new ObjManFacade(this);
        }

        public Guid ConnectionID { get { return connectionID; } }

        public Guid SessionID { get; set; }

        public DBMSTypes DBMSType
        {
            get { return dbmsType; }
        }

        public string ConnectionStringToDataBase
        {
            get { return connectionStringToDataBase; }
        }

        public string ConnectionStringToServer
        {
            get { return connectionStringToServer; }
        }

        public IObjManFacade ObjManFacade
        {
            get { return objManFacade; }
        }

        public string ServerName
        {
            get
            {
                if (dbmsType == DBMSTypes.MSSQL)
                {
                    SqlConnectionStringBuilder dataBaseLevel = new SqlConnectionStringBuilder(connectionStringToDataBase);
                    if (dataBaseLevel.DataSource == ".")
                        return "(local)";
                    else
                        return dataBaseLevel.DataSource;
                }
                if (dbmsType == DBMSTypes.PostgreSQL)
                {
                    NpgsqlConnectionStringBuilder dataBaseLevel = new NpgsqlConnectionStringBuilder(connectionStringToDataBase);
                    if (dataBaseLevel.Host == "127.0.0.1")
                        return "(local)";
                    else
                        return dataBaseLevel.Host;
                }
                throw new Exception("DBMS type is not supported.");
            }
        }

        /// <summary>
        /// Returns InitialCatalog for MSSQL or the Database key for PostgreSQL, parsed from the
        /// database-level string; a string without that key yields the builder's default.
        /// </summary>
        public string Database
        {
            get
            {
                if (dbmsType == DBMSTypes.MSSQL)
                {
                    SqlConnectionStringBuilder dataBaseLevel = new SqlConnectionStringBuilder(connectionStringToDataBase);
                    return dataBaseLevel.InitialCatalog;
                }
                if (dbmsType == DBMSTypes.PostgreSQL)
                {
                    NpgsqlConnectionStringBuilder dataBaseLevel = new NpgsqlConnectionStringBuilder(connectionStringToDataBase);
                    return dataBaseLevel.Database;
                }
                throw new Exception("DBMS type is not supported.");
            }
        }
    }
}
