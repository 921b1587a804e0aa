/*
 * Holds a module's assembly name, full type name, version string and the relative URLs of its
 * views, which either constructor sets and public setters can change later.
 */
using System.Collections.Generic;

namespace GenericClient.Interfaces
{
    public class ModuleInfo : IModuleInfo
    {
        /// <summary>
        /// Stores the given sequence as it is, with no null check, so passing null leaves
        /// RelativeURLstoView null.
        /// </summary>
        public ModuleInfo(string assemblyName, string moduleTypeFullName, string version, IEnumerable<string> relativeURLstoView)
        {
            AssemblyName = assemblyName;
            ModuleTypeFullName = moduleTypeFullName;
            Version = version;
            RelativeURLstoView = relativeURLstoView;
        }


        /// <summary>
        /// Uses an empty list rather than null so callers can enumerate view URLs without a null
        /// check.
        /// </summary>
        public ModuleInfo(string assemblyName, string moduleTypeFullName, string version)
        {
            AssemblyName = assemblyName;
            ModuleTypeFullName = moduleTypeFullName;
            Version = version;
            RelativeURLstoView = new List<string>();
        }

        public string AssemblyName { get; set; }

        public string ModuleTypeFullName { get; set; }

        public string Version { get; set; }

        public IEnumerable<string> RelativeURLstoView { get; set; }

    }
}
