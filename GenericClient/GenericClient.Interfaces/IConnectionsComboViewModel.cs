/*
 * View model contract for a connection picker: a nullable current index beside an observable list
 * of connections.
 */
using System.Collections.ObjectModel;

namespace GenericClient.Interfaces
{
    public interface IConnectionsComboViewModel
    {
        int? CurrentConnectionIndex { get; set; }
        ObservableCollection<IConnection> AvailableConnections { get; }
    }
}
