/*
 * Keeps the client's list of connections and which one is current, and announces changes to the
 * current connection through the event hub from the service catalog. The first instance built
 * becomes the shared Current instance. The current connection is tracked by index, so the index
 * getter clamps a stale index and CurrentConnection reads through it. OnDependencySatisfied checks
 * that the event hub exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GenericClient.Interfaces;

namespace GenericClient.Services.ConnectionsManagement
{
    public class ConnectionsManager : IConnectionsManager, IService
    {
        private IServiceCatalog serviceCatalog = null;

        private static ConnectionsManager instance = null;
        public static ConnectionsManager Current
        {
            get { return instance; }
        }

        /// <summary>
        /// Only the first instance registers itself and keeps the catalog; later instances are not
        /// Current and have no catalog.
        /// </summary>
        ConnectionsManager(IServiceCatalog serviceCatalog)
        {
            if (object.ReferenceEquals(ConnectionsManager.instance, null))
            {
                this.serviceCatalog = serviceCatalog;
                ConnectionsManager.instance = this;
            }
        }

        #region IConnectionsManager Members

        private List<IConnection> connections = new List<IConnection>();
        public IEnumerable<IConnection> Connections
        {
            get { return connections; }
        }

        public void AddConnection(IConnection connection)
        {
            // Compared with ==, so adding the same connection twice keeps one entry.
            if (connections.FirstOrDefault(con => con == connection) == null)
            {
                connections.Add(connection);             
            }
        }

        public void RemoveConnection(IConnection connection)
        {
            int index = connections.IndexOf(connection);
            // When nothing is current, the nullable comparison is false and removal goes ahead; a
            // connection not in the list gives -1 and nothing is removed.
            if (index == CurrentConnectionIndex && CurrentConnectionIndex != null)
            {
                throw new Exception("Cannot remove connection which set as current. Use RemoveCurrentConnection instead.");
            }
            connections.Remove(connection);
        }

        public void RemoveCurrentConnection()
        {
            if (CurrentConnectionIndex != null)
            {
                // The stored index is left as is; the getter then clamps it, so current 2 of 3
                // becomes 1, and an emptied list gives null.
                connections.RemoveAt(CurrentConnectionIndex.Value);
                RaiseConnectionChangedEvent();
            }
        }


        private int? currentConnectionIndex = null;
        public int? CurrentConnectionIndex 
        { get 
            {
                // Null when nothing was chosen or the list is empty; an index past the end is
                // reported as the last position.
                if (currentConnectionIndex != null && connections.Count != 0)
                {
                    if (connections.Count > currentConnectionIndex)
                    {
                        return currentConnectionIndex;
                    }
                    else 
                    {
                        return connections.Count - 1;
                    } 
                }

                return null;
            }
            set 
            {
                // Null or out-of-range values are ignored and raise no event.
                if (connections.Count > value && value >= 0)
                {
                    currentConnectionIndex = value;
                    RaiseConnectionChangedEvent();
                }
            }
        }

        private void RaiseConnectionChangedEvent()
        {
            // The hub is looked up on each change; without it the change happens without notice.
            var eventHub = serviceCatalog.GetService<IEventHub>();
            if (eventHub != null)
            {
                eventHub.RaiseEvent(
                    "CurrentConnectionChangedEvent",
                    this,
                    new CurrentConnectionChangedEventArgs
                    {
                        Connection = CurrentConnection
                    }
                );
            }

        }

        public IConnection CurrentConnection
        {
            get
            {
                if (CurrentConnectionIndex != null)
                {
                    return connections[CurrentConnectionIndex.Value];
                }

                return null;
            }
            set
            {
                // A null connection or one not in the list changes nothing; otherwise the index
                // setter raises the event.
                if (connections.FirstOrDefault(con => con == value) != null)
                {
                    CurrentConnectionIndex = connections.IndexOf(value);
                }
            }
        }

        private void RequireEventHub()
        {
            var eventHub = serviceCatalog.GetService<IEventHub>();
            if (eventHub == null)
            {
                throw new Exception("ConnectionManager requires EventHub which was not found.");
            }
        }

        private List<Type> dependedOn = new List<Type> { typeof(IEventHub) };

        public IEnumerable<Type> DependedOn
        {
            get { return dependedOn; }
        }

        public void OnDependencySatisfied()
        {
            RequireEventHub();
        }

        #endregion
    }
}
