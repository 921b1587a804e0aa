/*
 * Registry of IService instances keyed by Type, offering generic and runtime-typed lookup plus a
 * dependency check.
 */
using System;
using System.Collections.Generic;
using GenericClient.Interfaces;

namespace GenericClient
{
    public interface IServiceCatalog
    {
        T GetService<T>() where T : IService;
        object GetService(Type serviceType);
        void RegisterService<T>(T value) where T : IService;
        IDictionary<Type, IService> Services { get; }
        bool CheckDependencies();
    }
}
