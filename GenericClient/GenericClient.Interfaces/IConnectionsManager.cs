/*
 * Service contract that keeps a set of connections, adds and removes them, and exposes the current
 * one both as an object and as a nullable index.
 */
using System.Collections.Generic;
using GenericClient.Interfaces;

namespace GenericClient.Interfaces
{
    public interface IConnectionsManager : IService
    {
        IEnumerable<IConnection> Connections { get; }

        void AddConnection(IConnection connection);
        void RemoveConnection(IConnection connection);
        void RemoveCurrentConnection();

        IConnection CurrentConnection { get; set; }
        int? CurrentConnectionIndex { get; set; }
    }
}
