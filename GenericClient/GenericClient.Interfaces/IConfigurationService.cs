/*
 * Service contract that yields a sequence of module assembly names.
 */
using System;
using System.Collections.Generic;

namespace GenericClient.Interfaces
{
    public interface IConfigurationService : IService
    {
        IEnumerable<String> GetModulesAssembliesNames();
    }
}
