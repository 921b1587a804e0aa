/*
 * Service contract: declared dependency types and a callback once they are satisfied.
 */
using System.Collections.Generic;

namespace GenericClient.Interfaces
{
    public interface IService
    {
        IEnumerable<System.Type> DependedOn { get; }
        void OnDependencySatisfied();
    }
}
