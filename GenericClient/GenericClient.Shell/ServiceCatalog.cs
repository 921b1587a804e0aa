using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GenericClient.Interfaces;

namespace GenericClient
{
    /// <summary>
    /// The program's services, found by the interface they serve. GetService answers null for a
    /// service that isn't registered.
    /// </summary>
    public class ServiceCatalog : IServiceCatalog
    {
        private readonly Dictionary<Type, IService> services = new Dictionary<Type, IService>();

        public IDictionary<Type, IService> Services
        {
            get { return services; }
        }

        public T GetService<T>() where T : IService
        {
            return (T)GetService(typeof(T));
        }

        public object GetService(Type serviceType)
        {
            IService service;
            return services.TryGetValue(serviceType, out service) ? service : null;
        }

        public void RegisterService<T>(T value) where T : IService
        {
            services[typeof(T)] = value;
        }

        /// <summary>
        /// Creates the service the info names through its constructor that takes the catalog
        /// (services keep it private), and registers it under each service interface it serves.
        /// </summary>
        public IService CreateService(IServiceInfo info)
        {
            Type type = Assembly.Load(info.AssemblyName).GetType(info.ServiceName, true);
            var service = (IService)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new object[] { this }, null);
            foreach (Type serves in type.GetInterfaces().Where(i => i != typeof(IService) && typeof(IService).IsAssignableFrom(i)))
                services[serves] = service;
            return service;
        }

        /// <summary>
        /// True when every service a registered service depends on is registered; each service is
        /// then told that its dependencies are satisfied.
        /// </summary>
        public bool CheckDependencies()
        {
            if (services.Values.Any(s => s.DependedOn.Any(d => !services.ContainsKey(d))))
                return false;
            foreach (IService service in services.Values.Distinct())
                service.OnDependencySatisfied();
            return true;
        }
    }
}
