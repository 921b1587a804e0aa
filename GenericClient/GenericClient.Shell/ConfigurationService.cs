using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using GenericClient.Interfaces;

namespace GenericClient
{
    /// <summary>
    /// Reads the program's configuration file: its appSettings key Modules lists the assemblies
    /// to load, in order, separated by semicolons.
    /// </summary>
    public class ConfigurationService : IConfigurationService
    {
        public const string ModulesKey = "Modules";

        public IEnumerable<string> GetModulesAssembliesNames()
        {
            string modules = ConfigurationManager.AppSettings[ModulesKey] ?? string.Empty;
            return modules.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(m => m.Trim()).Where(m => m.Length > 0).ToList();
        }

        public IEnumerable<Type> DependedOn
        {
            get { return new List<Type>(); }
        }

        public void OnDependencySatisfied()
        {
        }
    }
}
