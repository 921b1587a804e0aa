/*
 * Backs the modal connection dialog by wrapping one DBMS-specific ConnectionViewModel and exposing
 * its settings as bindable properties. Each getter reads through to the wrapped view model, and
 * each setter writes through and raises change notifications for the values that depend on it.
 * Choosing another DBMS type swaps the wrapped view model for a new one built from that type's
 * default server string. The test command reports OK or Error. The login command records whether
 * the connection works and builds a Connection that ConnectionModule reads after the dialog
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using DynORM.Enums;
using GenericClient.Interfaces;

namespace GenericClient.Modules.Connection.ViewModels
{
    public class ConnectionDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts as the MSSQL view model; the DBMSType setter replaces it, and every other
        /// property setter edits it in place.
        /// </summary>
        private ConnectionViewModel connectionVM;
        private IServiceCatalog serviceCatalog = null;
        private IIOService io = null;
        /// <summary>
        /// Written by the DBMSType setter only to pick the branch; the getter reports the wrapped
        /// view model's type instead.
        /// </summary>
        private DBMSTypes dbmsType;

        private bool isConnectionEstablished;

        private string defaultToServerMSSQLConnectionString = "Data Source=.;Integrated Security=True;TrustServerCertificate=True";
        private string defaultToServerPostgreSQLConnectionString = "Server=127.0.0.1;Port=5432;User Id=postgres;Password=postgres;";

        private string testConnectionRes = string.Empty;

        public ConnectionDialogViewModel(IServiceCatalog serviceCatalog)
        {
            this.serviceCatalog = serviceCatalog;
            this.io = serviceCatalog.GetService<IIOService>();
            LoginCommand = new RelayCommand((object param) => this.OnLogin());
            TestConnectionCommand = new RelayCommand((object param) => this.OnTestConnection());

            isConnectionEstablished = false;

            connectionVM = new MSSQLConnectionViewModel(this.defaultToServerMSSQLConnectionString);
        }

        public ICommand LoginCommand { get; private set; }

        public ICommand TestConnectionCommand { get; private set; }

        public string TestConnectionRes
        {
            get
            {
                return this.testConnectionRes;
            }

            set
            {
                this.testConnectionRes = value;
                OnPropertyChanged("TestConnectionRes");
            }
        }

        /// <summary>
        /// Runs a live connection attempt on each call; the result string is bound to the dialog,
        /// so setting it through the property refreshes the display.
        /// </summary>
        public void OnTestConnection()
        {
            if (connectionVM.TryEstablishConnection())
            {
                this.TestConnectionRes = "OK";
            }
            else
            {
                this.TestConnectionRes = "Error";
            }
        }

        /// <summary>
        /// The Connection is built even when the attempt fails, so callers check
        /// IsConnectionEstablished; each call gets a new Guid.
        /// </summary>
        public void OnLogin()
        {
            isConnectionEstablished = connectionVM.TryEstablishConnection();

            Connection = new Connection(
                this.connectionVM.DBMSType, 
                this.connectionVM.ConnectionStringToDataBase, 
                this.connectionVM.ConnectionStringToServer, 
                Guid.NewGuid());
        }

        public bool IsConnectionEstablished
        {
            get
            {
                return isConnectionEstablished;
            }
        }

        public DBMSTypes DBMSType
        {
            get
            {
                return connectionVM.DBMSType;
            }
            // Any user name, password, server or database entered before the switch is dropped,
            // since the new view model starts from the default string. Values other than MSSQL and
            // PostgreSQL throw before any notification is raised.
            set
            {
                this.dbmsType = value;

                if (this.dbmsType == DBMSTypes.MSSQL)
                {
                    this.connectionVM = new MSSQLConnectionViewModel(this.defaultToServerMSSQLConnectionString);
                }
                else if (this.dbmsType == DBMSTypes.PostgreSQL)
                {
                    this.connectionVM = new PostgreSQLConnectionViewModel(this.defaultToServerPostgreSQLConnectionString);
                }
                else
                {
                    throw new Exception("DBMS type is not supported.");
                }

                this.OnPropertyChanged("DBMSType");
                // The fields show the new type's defaults, which the login uses.
                this.OnPropertyChanged("ServerName");
                this.OnPropertyChanged("IntegratedAuthMode");
                this.OnPropertyChanged("UserName");
                this.OnPropertyChanged("UserToken");
                this.OnPropertyChanged("Database");
                this.OnPropertyChanged("ConnectionString");
                this.OnPropertyChanged("AvailableServers");
                this.OnPropertyChanged("AvailableDatabases");
            }
        }

        public bool IntegratedAuthMode
        {
            get { return connectionVM.IntegratedAuthMode; }
            set 
            { 
                connectionVM.IntegratedAuthMode = value;
                OnPropertyChanged("IntegratedAuthMode");
            }

        }

        public string Database 
        { 
            get { return connectionVM.Database; }
            set 
            { 
                connectionVM.Database = value;
                OnPropertyChanged("Database");
            }
        }

        public string UserToken 
        { 
            get { return connectionVM.UserToken; }
            set 
            { 
                connectionVM.UserToken = value;
                OnPropertyChanged("UserToken");
            }
        }

        public string UserName
        { 
            get { return connectionVM.UserName; } 
            set 
            { 
                connectionVM.UserName = value;
                OnPropertyChanged("UserName");
            }
        }

        public string ServerName
        {
            get
            {
                if ((connectionVM.ServerName == ".") && (connectionVM.DBMSType == DBMSTypes.MSSQL)
                    || (connectionVM.ServerName == "127.0.0.1") && (connectionVM.DBMSType == DBMSTypes.PostgreSQL))
                {
                    return "(local)";
                }

                return connectionVM.ServerName;
            }
            set 
            {
                // Maps the alias back to each DBMS's loopback form, so picking (local) under MSSQL
                // stores a dot. AvailableDatabases is raised because the list depends on the
                // server.
                if (value == "(local)" && (connectionVM.DBMSType == DBMSTypes.MSSQL))
                {
                    connectionVM.ServerName = ".";
                }
                else if (value == "(local)" && (connectionVM.DBMSType == DBMSTypes.PostgreSQL))
                {
                    connectionVM.ServerName = "127.0.0.1";
                }
                else
                {
                    connectionVM.ServerName = value;
                }

                OnPropertyChanged("ServerName");
                OnPropertyChanged("AvailableDatabases");
            }
        }

        public string ConnectionString
        {
            get
            {
                return connectionVM.ConnectionStringToServer;
            }
            set
            {
                connectionVM.ConnectionStringToServer = value;
                OnPropertyChanged("ConnectionString");
                // The server and the database are read from the new string.
                OnPropertyChanged("ServerName");
                OnPropertyChanged("Database");
            }
        }

        public List<string> AvailableDatabases
        {
            get
            {
                // Queries the server on every read of this property, so each ServerName or
                // DBMSType notification triggers a fresh lookup; failures show a message box and
                // yield an empty list.
                List<string> databases = new List<string>();

                try
                {
                    databases = connectionVM.GetAvailableDatabases();
                }
                catch (Exception ex)
                {
                    this.io.ShowMessageBox(ex.Message, "Error");
                }

                return databases;
            }
        }

        public List<string> AvailableServers
        {
            get
            {
                // (local) is appended after the enumerated servers only when enumeration succeeds;
                // a failure shows a message box and returns an empty list without the alias.
                List<string> servers = new List<string>();

                try
                {
                    servers = connectionVM.GetAvailableServers();
                    servers.Add("(local)");
                }
                catch (Exception ex)
                {
                    this.io.ShowMessageBox(ex.Message, "Error");
                }

                return servers;
            }
        }
    }

}
