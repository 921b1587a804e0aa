/*
 * Abstract base for one DBMS's connection settings, which ConnectionDialogViewModel uses without
 * knowing the concrete type.
 */
using System.Collections.Generic;
using DynORM.Enums;
using GenericClient.Interfaces;

namespace GenericClient.Modules.Connection.ViewModels
{
    public abstract class ConnectionViewModel : ViewModelBase
    {
        /// <summary>
        /// A plain field, so assigning it raises no change notification; MSSQLConnectionViewModel
        /// applies it when building ConnectionStringToDataBase.
        /// </summary>
        public string Database = "DemoDB";

        public abstract bool TryEstablishConnection();

        public abstract DBMSTypes DBMSType { get; }

        public abstract bool IntegratedAuthMode { get; set; }

        public abstract string UserToken { get; set; }

        public abstract string UserName { get; set; }

        public abstract string ServerName { get; set; }

        public abstract string ConnectionStringToServer { get; set; }

        public abstract string ConnectionStringToDataBase { get; }

        public abstract List<string> GetAvailableDatabases();

        public abstract List<string> GetAvailableServers();
    }
}
