/*
 * TestConnection provides the IConnection the tests connect with. Program builds, on first use,
 * the one service catalog the "Program" collection shares. That catalog is started by
 * StartTests.StartServices with the connections manager and the main window service. It then
 * registers the shared AnsweringIO and starts the data modules. StartTests also checks the service
 * catalog, the event hub's delivery while handlers change their subscriptions, the main window
 * service's change events, and how the connections manager keeps its current connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DynORM.Enums;
using GenericClient.Interfaces;
using Xunit;

namespace GenericClient.Tests
{
    /// <summary>
    /// An IConnection as the connection module hands one out: a server and a database.
    /// </summary>
    public class TestConnection : IConnection
    {
        public TestConnection(DBMSTypes dbmsType, string connectionStringToServer, string database)
        {
            DBMSType = dbmsType;
            Database = database;
            ConnectionStringToServer = connectionStringToServer;
            // The database connection string is the server string with its database replaced by
            // the DBMS's DAL, so it names the given database.
            ConnectionStringToDataBase = DynORM.Mappers.DatabaseMapper.ChooseDAL(dbmsType).ChangeDBInConnectionString(connectionStringToServer, database);
            // A new GUID each time, so two TestConnections to one database still have different
            // IDs.
            ConnectionID = Guid.NewGuid();
            ServerName = "localhost";
            // The facade is built last and is given this, so it gets a connection whose properties
            // are all set.
            ObjManFacade = new GenericClient.ObjectManagement.ObjManFacade(this);
        }

        public DBMSTypes DBMSType { get; private set; }
        public string ConnectionStringToDataBase { get; private set; }
        public string ConnectionStringToServer { get; private set; }
        public IObjManFacade ObjManFacade { get; private set; }
        public Guid ConnectionID { get; private set; }
        public string ServerName { get; private set; }
        public string Database { get; private set; }
    }

    /// <summary>
    /// The connections manager serves one catalog in a process, as in the program: the tests that
    /// use it share this catalog, one at a time, with the data modules loaded as App loads them.
    /// </summary>
    [CollectionDefinition("Program")]
    public class Program
    {
        /// <summary>
        /// The one AnsweringIO registered as the catalog's IIOService. Tests set its answers before
        /// clicking.
        /// </summary>
        public static readonly AnsweringIO IO = new AnsweringIO();

        /// <summary>
        /// Runs once, on the first access to Catalog. IO is registered before the modules start, so
        /// they can find it. Then every concrete IModule type in the four module assemblies is
        /// created and its OnStartup is called with the catalog.
        /// </summary>
        private static readonly Lazy<ServiceCatalog> catalog = new Lazy<ServiceCatalog>(() =>
        {
            ServiceCatalog started = StartTests.StartServices(
                "GenericClient.Services.ConnectionsManagement.ConnectionsManager", "GenericClient.Services.MainWindow.MainWindowService");
            started.RegisterService<IIOService>(IO);
            foreach (string name in new[] { "GenericClient.Modules.DatabaseDeSerialization", "GenericClient.Modules.DBInstaller",
                "GenericClient.Modules.SaveCancelCommands", "GenericClient.Modules.MainWorkspace" })
                foreach (Type type in Assembly.Load(name).GetTypes().Where(t => typeof(IModule).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                    ((IModule)Activator.CreateInstance(type)).OnStartup(started);
            return started;
        });

        public static ServiceCatalog Catalog { get { return catalog.Value; } }

        public static void Click(IEnumerable<CommandViewModel> menu, string command)
        {
            // A command is found by its view model's type name, for example "Save" gives
            // SaveCommandViewModel. Single throws if none or more than one matches, and the
            // command is run with a null parameter.
            menu.Single(c => c.GetType().Name == command + "CommandViewModel").CommandClickedCommand.Execute(null);
        }
    }

    [Collection("Program")]
    public class StartTests
    {
        /// <summary>
        /// Each service's assembly name is its full name up to the last dot. For example,
        /// "GenericClient.Services.MainWindow.MainWindowService" gives
        /// "GenericClient.Services.MainWindow". The event hub is registered first, and the call
        /// fails the test if dependencies remain unmet.
        /// </summary>
        public static ServiceCatalog StartServices(params string[] services)
        {
            var catalog = new ServiceCatalog();
            catalog.RegisterService<IEventHub>(new EventHub());
            foreach (string service in services)
            {
                string assembly = service.Substring(0, service.LastIndexOf('.'));
                catalog.CreateService(new ServiceInfo { AssemblyName = assembly, ServiceName = service });
            }
            Assert.True(catalog.CheckDependencies());
            return catalog;
        }

        [Fact]
        public void Catalog_FindsServicesByInterface_AndTellsMissingDependencies()
        {
            var catalog = new ServiceCatalog();
            catalog.CreateService(new ServiceInfo { AssemblyName = "GenericClient.Services.MainWindow", ServiceName = "GenericClient.Services.MainWindow.MainWindowService" });
            Assert.NotNull(catalog.GetService<IMainWindowService>());
            Assert.Null(catalog.GetService<IIOService>());
            // MainWindowService depends on the event hub.
            Assert.False(catalog.CheckDependencies());
            catalog.RegisterService<IEventHub>(new EventHub());
            Assert.True(catalog.CheckDependencies());
        }

        [Fact]
        public void EventHub_CallsHandlersWithSenderAndArgs_WhileTheyChangeTheSubscriptions()
        {
            var hub = new EventHub();
            var calls = new List<string>();
            EventHandler late = (s, e) => calls.Add("late");
            EventHandler first = null;
            // The handler is assigned after its declaration as null, so the lambda can refer to
            // itself when it unsubscribes.
            first = (s, e) =>
            {
                calls.Add("first:" + s);
                hub.Unsubscribe("E", first);
                hub.Subscribe("E", late);
            };
            hub.Subscribe("E", first);
            hub.Subscribe("E", new EventHandler<StatusChangedEventArgs>((s, e) => calls.Add("typed:" + e.NewStatus)));

            hub.RaiseEvent("E", "sender", new StatusChangedEventArgs("a", "b"));
            hub.RaiseEvent("E", "sender", new StatusChangedEventArgs("b", "c"));
            hub.RaiseEvent("nobody listens", this, EventArgs.Empty);

            // Trace: the first raise reaches first, which records "first:sender", removes itself
            // and adds late. The typed handler then records "typed:b", and late is not yet called.
            // The second raise gives "typed:c" then "late". The third raise has no subscribers and
            // adds nothing.
            Assert.Equal(new[] { "first:sender", "typed:b", "typed:c", "late" }, calls);
        }

        [Fact]
        public void MainWindowService_AnnouncesItsChangesThroughTheHub()
        {
            ServiceCatalog catalog = StartServices("GenericClient.Services.MainWindow.MainWindowService");
            IMainWindowService service = catalog.GetService<IMainWindowService>();
            IEventHub hub = catalog.GetService<IEventHub>();
            var events = new List<string>();
            hub.Subscribe("StatusChanged", new EventHandler<StatusChangedEventArgs>((s, e) => events.Add("status " + e.OldStatus + ">" + e.NewStatus)));
            hub.Subscribe("HintChanged", new EventHandler<HintChangedEventArgs>((s, e) => events.Add("hint " + e.Hint)));
            hub.Subscribe("ActiveDocumentChanged", new EventHandler((s, e) => events.Add("active")));
            hub.Subscribe("SelectedObjectChanged", new EventHandler<SelectedObjectChangedEventArgs>((s, e) => events.Add("selected " + e.SelectedObject)));
            var viewModel = new MainWindowViewModel(catalog);
            var changed = new List<string>();
            viewModel.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // Setting the same status or selected object twice raises one event each. The old
            // status is not set before, so it concatenates as nothing in "status >ready".
            service.Status = "ready";
            service.Status = "ready";
            service.Hint = "hint";
            var document = new CommandViewModel { IsVisible = false };
            service.ActiveDocument = document;
            service.SelectedObject = "row";
            service.SelectedObject = "row";

            Assert.Equal(new[] { "status >ready", "hint hint", "active", "selected row" }, events);
            // Making the document active made it visible.
            Assert.True(document.IsVisible);
            // The view model reports Status, Hint and ActiveDocument but not SelectedObject.
            Assert.Equal(new[] { "Status", "Hint", "ActiveDocument" }, changed);
            Assert.Equal("ready", viewModel.Status);
        }

        [Fact]
        public void MainWindowViewModel_ShowsTheWelcomePageWhenTheWindowShows()
        {
            ServiceCatalog catalog = StartServices("GenericClient.Services.MainWindow.MainWindowService");
            bool shown = false;
            catalog.GetService<IEventHub>().Subscribe("ShowWelcomePage", new EventHandler((s, e) => shown = true));

            new MainWindowViewModel(catalog).OnMainWinShow();

            Assert.True(shown);
        }

        [Fact]
        public void ConnectionsManager_KeepsTheCurrentConnectionInRange()
        {
            // The shared catalog's manager is used, so it must start with no current connection,
            // as the other tests leave it.
            ServiceCatalog catalog = Program.Catalog;
            IConnectionsManager manager = catalog.GetService<IConnectionsManager>();
            var announced = new List<IConnection>();
            catalog.GetService<IEventHub>().Subscribe("CurrentConnectionChangedEvent",
                new EventHandler<CurrentConnectionChangedEventArgs>((s, e) => announced.Add(e.Connection)));
            var a = new TestConnection(DBMSTypes.PostgreSQL, "Host=localhost", "a");
            var b = new TestConnection(DBMSTypes.PostgreSQL, "Host=localhost", "b");
            var c = new TestConnection(DBMSTypes.PostgreSQL, "Host=localhost", "c");

            Assert.Null(manager.CurrentConnection);
            manager.AddConnection(a);
            // Adding a twice counts once, giving three connections.
            manager.AddConnection(a);
            manager.AddConnection(b);
            manager.AddConnection(c);
            Assert.Equal(3, manager.Connections.Count());

            manager.CurrentConnection = c;
            // An out-of-range index, and a connection the manager does not hold, both leave c
            // current. Neither is announced.
            manager.CurrentConnectionIndex = 7;
            manager.CurrentConnection = new TestConnection(DBMSTypes.PostgreSQL, "Host=localhost", "unknown");
            Assert.Same(c, manager.CurrentConnection);
            // The current connection cannot be removed this way; RemoveCurrentConnection is
            // needed.
            Assert.Throws<Exception>(() => manager.RemoveConnection(c));

            manager.RemoveConnection(a);
            manager.RemoveCurrentConnection();
            Assert.Same(b, manager.CurrentConnection);
            manager.RemoveCurrentConnection();
            Assert.Null(manager.CurrentConnection);
            Assert.Null(manager.CurrentConnectionIndex);
            // Only real changes of the current connection are announced: c when set, b after c was
            // removed, then null when the last one went.
            Assert.Equal(new IConnection[] { c, b, null }, announced);
        }
    }
}
