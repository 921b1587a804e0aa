/*
 * Describes a loadable module by assembly, full type name, version and relative view URLs.
 */
using System.Collections.Generic;

namespace GenericClient.Interfaces
{
    public interface IModuleInfo
    {
        string AssemblyName { get; set; }

        string ModuleTypeFullName { get; set; }

        string Version { get; set; }

        IEnumerable<string> RelativeURLstoView { get; set; }

    }
}
