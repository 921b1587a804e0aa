/*
 * Registers the event hub and the configuration in a service catalog, creates the listed services
 * from their assemblies, and stops startup if a dependency is missing. It then loads each
 * configured module assembly, merges its XAML resources, and creates and starts every concrete
 * IModule type in it before showing the main window. On exit the started modules are closed in the
 * order they started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using GenericClient.Interfaces;
using GenericClient.XAMLResourceLoader;

namespace GenericClient
{
    /// <summary>
    /// Starts the program: the services in a catalog, then the modules the configuration names,
    /// each with its views merged into the application's resources, then the main window.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Each entry is created through ServiceCatalog.CreateService, in this order. The Version
        /// values aren't read here.
        /// </summary>
        private static readonly IServiceInfo[] ServiceInfos =
        {
            new ServiceInfo { AssemblyName = "GenericClient.Services.MainWindow", ServiceName = "GenericClient.Services.MainWindow.MainWindowService", Version = "1.0" },
            new ServiceInfo { AssemblyName = "GenericClient.Services.ConnectionsManagement", ServiceName = "GenericClient.Services.ConnectionsManagement.ConnectionsManager", Version = "1.0" },
            new ServiceInfo { AssemblyName = "GenericClient.Services.IO", ServiceName = "GenericClient.Services.IO.IOService", Version = "1.0" },
        };

        /// <summary>
        /// Modules in start order, kept so OnExit can close each one.
        /// </summary>
        private readonly List<IModule> modules = new List<IModule>();

        // CommandManager holds its handlers weakly, so this one is kept here.
        private EventHandler requerySuggested;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            requerySuggested = (sender, args) => RelayCommand.RaiseRequerySuggested();
            CommandManager.RequerySuggested += requerySuggested;

            var catalog = new ServiceCatalog();
            var configuration = new ConfigurationService();
            // Registered before the check below, so services depending on the hub or the
            // configuration pass it.
            catalog.RegisterService<IEventHub>(new EventHub());
            catalog.RegisterService<IConfigurationService>(configuration);
            foreach (IServiceInfo info in ServiceInfos)
                catalog.CreateService(info);
            // Runs only after all services exist, so creation order doesn't affect it. On success,
            // each service is told its dependencies are satisfied.
            if (!catalog.CheckDependencies())
                throw new Exception("A service depends on a service that is not registered.");

            // Created before the modules so each new module can be reported to it.
            var mainWindowViewModel = new MainWindowViewModel(catalog);
            foreach (string assemblyName in configuration.GetModulesAssembliesNames())
            {
                Assembly assembly = Assembly.Load(assemblyName);
                XAMLResDictionariesLoader.LoadResources(assembly.GetName());
                // One assembly may hold several modules. Each concrete class implementing IModule
                // is created through its public parameterless constructor.
                foreach (Type type in assembly.GetTypes().Where(t => typeof(IModule).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                {
                    // Only the type's full name is used from the info, as the module's name.
                    IModuleInfo info = new ModuleInfo(assemblyName, type.FullName, assembly.GetName().Version.ToString());
                    var module = (IModule)Activator.CreateInstance(type);
                    module.ModuleName = info.ModuleTypeFullName;
                    module.OnStartup(catalog);
                    modules.Add(module);
                    mainWindowViewModel.OnModuleAdded(module);
                }
            }

            MainWindow = new MainWindow { DataContext = mainWindowViewModel };
            MainWindow.Show();
            // Raised after Show, once the window exists.
            mainWindowViewModel.OnMainWinShow();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Modules close in the order they started.
            foreach (IModule module in modules)
                module.OnClose();
            base.OnExit(e);
        }
    }
}
