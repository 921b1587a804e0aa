/*
 * Plain IServiceInfo implementation: auto-properties for assembly name, service name and version,
 * all initially null.
 */
using System;

namespace GenericClient.Interfaces
{
    public class ServiceInfo : IServiceInfo
    {
        public string AssemblyName
        { get; set; }


        public string ServiceName
        { get; set; }


        public string Version
        { get; set; }
    }
}
