/*
 * Describes a service by assembly, name and version strings.
 */
using System;

namespace GenericClient.Interfaces
{
    public interface IServiceInfo
    {
        string AssemblyName { get; set; }

        string ServiceName { get; set; }

        string Version { get; set; }
    }
}
