/*
 * Edits PostgreSQL connection settings by wrapping one Npgsql connection-string builder seeded
 * from the constructor argument. Host, user name, password and the integrated-security flag are
 * written straight into that builder, so each setter changes the string ConnectionStringToServer
 * returns. ConnectionStringToDataBase derives a second string from a copy of it with the Database
 * value added. TryEstablishConnection opens a real connection with the current settings to test
 * them.
 */
using System;
using System.Collections.Generic;
using DynORM.Enums;
using Npgsql;
using System.Net.NetworkInformation;

namespace GenericClient.Modules.Connection.ViewModels
{
    public class PostgreSQLConnectionViewModel : ConnectionViewModel
    {
        private readonly NpgsqlConnectionStringBuilder conStrBuilder;

        public PostgreSQLConnectionViewModel(string connectionString)
        {
            conStrBuilder = new NpgsqlConnectionStringBuilder(connectionString);
        }

        #region ConnectionViewModel Members

        public override DBMSTypes DBMSType
        {
            get { return DBMSTypes.PostgreSQL; }
        }

        /// <summary>
        /// Succeeds only if the server answers select now() with a row. Any exception while opening
        /// or querying is caught and leaves now at DateTime.MinValue, which the check below reports
        /// as false; a query returning no rows gives false the same way.
        /// </summary>
        public override bool TryEstablishConnection()
        {
            DateTime now = DateTime.MinValue;
            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(conStrBuilder.ConnectionString))
                {
                    connection.Open();
                    using (NpgsqlCommand nc = new NpgsqlCommand("select now() as curdate", connection))
                    {
                        using (NpgsqlDataReader dr = nc.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                now = (DateTime)dr["curdate"];
                            }
                        }
                    }
                }
            }
            catch
            {
                // a failed connection is reported by the result below
            }

            if (now != DateTime.MinValue)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public override bool IntegratedAuthMode { 
            get
            {
                return conStrBuilder.IntegratedSecurity;
            }
            set
            {
                conStrBuilder.IntegratedSecurity = value;
            }
        }

        /// <summary>
        /// Writes set the password in the builder, but reads always return an empty string, so the
        /// password is not read back through this property.
        /// </summary>
        public override string UserToken
        {
            get
            {
                return string.Empty;
            }
            set
            {
                conStrBuilder.Password = value;
            }
        }

        public override string UserName
        {
            get
            {
                return conStrBuilder.Username;
            }
            set
            {
                conStrBuilder.Username = value;
            }
        }

        public override string ServerName
        {
            get
            {
                return conStrBuilder.Host;
            }
            set
            {
                conStrBuilder.Host = value;
            }
        }

        public override string ConnectionStringToServer
        {
            get
            {
                return conStrBuilder.ConnectionString;
            }
            // Assigning a new string replaces every key in the builder, so host, user, password
            // and integrated-security values set earlier are overwritten by whatever the new
            // string holds.
            set
            {
                conStrBuilder.ConnectionString = value;
            }
        }

        public override string ConnectionStringToDataBase
        {
            get
            {
                // A copy is used so setting Database here leaves the wrapped builder, and thus
                // ConnectionStringToServer, unchanged.
                NpgsqlConnectionStringBuilder dataBaseLevel = new NpgsqlConnectionStringBuilder(conStrBuilder.ConnectionString);
                dataBaseLevel.Database = Database;
                return dataBaseLevel.ConnectionString;
            }
        }

        public override List<string> GetAvailableDatabases()
        {
            return new List<string>();
        }

        public override List<string> GetAvailableServers()
        {
            List<string> names = new List<string>();
            return names;
        }

        #endregion
    }
}
