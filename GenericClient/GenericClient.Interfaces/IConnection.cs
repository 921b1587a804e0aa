using System;
using DynORM.Enums;

namespace GenericClient.Interfaces
{
    /// <summary>
    /// Describes one database connection and the object manager facade bound to it.
    /// </summary>
    public interface IConnection
    {
        DBMSTypes DBMSType { get; }
        string ConnectionStringToDataBase { get; }
        string ConnectionStringToServer { get; }
        IObjManFacade ObjManFacade { get; }

        /// <summary>
        /// Distinguishes connections even when their connection strings are identical.
        /// </summary>
        Guid ConnectionID { get; } //для однозначного определения подключения на случай, если будут одинаковые строки

        string ServerName { get; } //для отображения
        string Database { get; } //для отображения
    }
}
