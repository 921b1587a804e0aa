/*
 * These tests drive the client's Save, Cancel, Serialize and Deserialize commands, and its demo
 * database installer, against a live PostgreSQL server. Each test gets databases of its own from
 * Connect, and Dispose drops the ones that exist afterwards. Commands run through Click, which
 * makes a test connection the connections manager's current one, clicks the command and removes
 * the connection again. Changes made through a connection's facade are pending until Save. A
 * second facade on the same database shows what was stored. The tests share Program's catalog
 * through the "Program" collection, so they do not run in parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DynORM.Enums;
using DynORM.Interfaces;
using DynORM.Mappers;
using DynORM.ReferenceObjects;
using DynORM.ValueObjects;
using GenericClient.Interfaces;
using Xunit;

namespace GenericClient.Tests
{
    /// <summary>
    /// The client's data jobs through the Edit and Modules commands and the DB installer, against
    /// the PostgreSQL the README names, each in databases of its own that are dropped afterwards.
    /// </summary>
    [Collection("Program")]
    public class DataJobTests : IDisposable
    {
        /// <summary>
        /// The server-level connection string, from DYNORM_PG or a local default. WorkspaceTests
        /// creates its databases with it too.
        /// </summary>
        public static string Server
        {
            get { return Environment.GetEnvironmentVariable("DYNORM_PG") ?? "Host=localhost;Port=5432;Username=postgres;Password=postgres;Database=postgres"; }
        }

        /// <summary>
        /// Every database name this test instance connected to, including ones not created by
        /// Connect, which a command under test may create. Dispose drops them.
        /// </summary>
        private readonly List<string> databases = new List<string>();

        /// <summary>
        /// With no name given, the name is "gc_" plus the first 12 hex digits of a new GUID, 15
        /// characters in all. With create false, creating the database is left to the command under
        /// test.
        /// </summary>
        private TestConnection Connect(string database = null, bool create = true)
        {
            database = database ?? "gc_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // Connecting twice to one name, as the DemoDB loop does, records it only once, so
            // Dispose handles it once.
            if (!databases.Contains(database))
                databases.Add(database);
            if (create)
                DatabaseMapper.CreateDatabase(Server, DBMSTypes.PostgreSQL, new Database(database), true, false);
            return new TestConnection(DBMSTypes.PostgreSQL, Server, database);
        }

        /// <summary>
        /// The existence check is needed because a name recorded with create false may never have
        /// been created.
        /// </summary>
        public void Dispose()
        {
            foreach (string database in databases)
                if (DatabaseMapper.RetrieveDatabase(Server, DBMSTypes.PostgreSQL, database) != null)
                    DatabaseMapper.DropDatabase(Server, DBMSTypes.PostgreSQL, database);
        }

        /// <summary>
        /// The key of an Items row, built to match the Items_PK descriptor that the first test
        /// stores.
        /// </summary>
        private static IPrimaryKey Key(int id)
        {
            return new PrimaryKey("Items", new IField[] { new Field(typeof(int), "Id", id) }, "Items_PK");
        }

        /// <summary>
        /// Returns null when no row has that key, which is how the tests see that a deletion was
        /// stored.
        /// </summary>
        private static object NameOf(IObjManFacade facade, int id)
        {
            IRow row = facade.Retrieve(Key(id));
            return row == null ? null : row["Name"];
        }

        /// <summary>
        /// Makes the connection the current one, as connecting does, and clicks a command of the
        /// Edit or Modules menu on it.
        /// </summary>
        private static void Click(TestConnection connection, string command)
        {
            IMainWindowService window = Program.Catalog.GetService<IMainWindowService>();
            IConnectionsManager manager = Program.Catalog.GetService<IConnectionsManager>();
            manager.AddConnection(connection);
            manager.CurrentConnection = connection;
            // Save and Cancel sit in the Edit menu and the (de)serialize commands in the Modules
            // menu, so both are searched. Program.Click requires exactly one match.
            Program.Click(window.EditCommands.Concat(window.ModulesCommands), command);
            // Removing the connection leaves the shared manager as it was found, for the next
            // click and the next test.
            manager.RemoveCurrentConnection();
        }

        [Fact]
        public void SaveAndCancel_CommitAndRollBackThePendingWork()
        {
            TestConnection connection = Connect();
            IObjManFacade facade = connection.ObjManFacade;
            var pkd = new PrimaryKeyDescriptor("Items", new Dictionary<int, IFieldDescriptor> { { 0, new FieldDescriptor(typeof(int), "Id") } }, "Items_PK");
            facade.CreateDescriptor("Items", new IFieldDescriptor[] { new FieldDescriptor(typeof(string), "Name", 40) }, new IRelationDescriptor[] { pkd });
            facade.Create(new IField[] { new Field(typeof(string), "Name", "pen") }, new IRelation[] { Key(1) });
            facade.Create(new IField[] { new Field(typeof(string), "Name", "cup") }, new IRelation[] { Key(2) });
            Click(connection, "Save");

            // A separate facade on the same database, so it sees only what Save has stored, not
            // the first facade's pending work.
            IObjManFacade reader = new TestConnection(DBMSTypes.PostgreSQL, Server, connection.Database).ObjManFacade;
            Assert.True((PrimaryKeyDescriptor)reader.RetrieveDescriptor("Items").PrimaryKeyDescriptor == pkd);
            // Ordered by name, so the order the rows come back in does not matter.
            Assert.Equal(new object[] { "cup", "pen" }, reader.Retrieve("Items").Select(r => r["Name"]).OrderBy(n => n));

            IRow row = facade.Retrieve(Key(1));
            row["Name"] = "ink";
            facade.Update(row);
            Click(connection, "Save");
            // The reader is refreshed before each check after a Save, so it reads the database
            // again.
            reader.Refresh();
            Assert.Equal("ink", NameOf(reader, 1));

            // Pending changes are dropped by Cancel, and the row reads as stored.
            row = facade.Retrieve(Key(1));
            row["Name"] = "lost";
            facade.Update(row);
            facade.Delete(Key(2));
            Click(connection, "Cancel");
            // Cancel dropped the pending "lost" update, so row 1 reads "ink", the value the last
            // Save stored. Row 2's pending deletion is dropped too.
            Assert.Equal("ink", NameOf(facade, 1));
            Assert.Equal("cup", NameOf(facade, 2));

            // Reading a row that is pending deletion takes it back; otherwise Save deletes it.
            facade.Delete(Key(2));
            Assert.Equal("cup", NameOf(facade, 2));
            Click(connection, "Save");
            // This overload deletes by the retrieved row rather than by a key.
            facade.Delete(facade.Retrieve(Key(1)));
            Click(connection, "Save");
            reader.Refresh();
            // Row 1 is gone, while row 2 survived the Save because reading it at the step above
            // withdrew its deletion.
            Assert.Null(NameOf(reader, 1));
            Assert.Equal("cup", NameOf(reader, 2));
        }

        [Fact]
        public void Database_IsSerializedToXml_AndDeserializedIntoAnother()
        {
            TestConnection source = Connect();
            // AnsweringIO returns FileName from both OpenFile and SaveFile, so setting it answers
            // the file dialog ahead of the click.
            Program.IO.FileName = Path.Combine(AppContext.BaseDirectory, "DemoDB.xml");
            Click(source, "Deserialize");
            Click(source, "Save");
            // The serialized file is written to the temp folder under the source database's name
            // and deleted once the target has read it.
            Program.IO.FileName = Path.Combine(Path.GetTempPath(), source.Database + ".xml");
            Click(source, "Serialize");

            // The target database doesn't exist yet: deserializing creates it.
            TestConnection target = Connect(create: false);
            Click(target, "Deserialize");
            Click(target, "Save");
            File.Delete(Program.IO.FileName);

            IORMDatabase copy = DatabaseMapper.RetrieveDatabase(Server, DBMSTypes.PostgreSQL, target.Database);
            // The tables, the single foreign key on Orders, the row count and order 2's values are
            // the ones read from DemoDB.xml, checked after they pass through two databases and one
            // XML file.
            Assert.Equal(new[] { "Customers", "Orders" }, copy.Tables.Select(t => t.TableName).OrderBy(n => n));
            Assert.Single(copy.Tables.Single(t => t.TableName == "Orders").ForeignKeyDescriptors);
            Assert.Equal(4, copy.Rows.Count());
            IRow order = copy.Rows.Single(r => r.TableName == "Orders" && (int)r.PrimaryKey.Fields[0].FieldValue == 2);
            Assert.Equal(7.25m, order["Amount"]);
            Assert.Equal(2, order["CustomerId"]);
        }

        [Fact]
        public void DemoDatabase_InstallsOnTheFirstConnection_AndNotTwice()
        {
            ServiceCatalog catalog = Program.Catalog;
            IEventHub hub = catalog.GetService<IEventHub>();
            IConnectionsManager manager = catalog.GetService<IConnectionsManager>();
            int installed = 0;
            EventHandler onInstalled = (s, e) => installed++;
            // The hub is the shared catalog's, so the handler is unsubscribed in finally.
            // Otherwise it would stay attached into later tests.
            hub.Subscribe("DBInstalledEvent", onInstalled);
            // DemoDB is dropped first, so that the first pass finds no demo database.
            if (DatabaseMapper.RetrieveDatabase(Server, DBMSTypes.PostgreSQL, "DemoDB") != null)
                DatabaseMapper.DropDatabase(Server, DBMSTypes.PostgreSQL, "DemoDB");
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    TestConnection connection = Connect("DemoDB", create: false);
                    manager.AddConnection(connection);
                    manager.CurrentConnection = connection;
                    // Raising ConnectionSucceedEvent with the connection current is what
                    // connecting does, and it is what triggers the installer.
                    hub.RaiseEvent("ConnectionSucceedEvent", this, EventArgs.Empty);
                    manager.RemoveCurrentConnection();

                    // A second install would write the demo rows over this change.
                    IRow customer = RowMapper.RowRead(connection.ConnectionStringToDataBase, DBMSTypes.PostgreSQL,
                        new PrimaryKey("Customers", new IField[] { new Field(typeof(int), "Id", 1) }));
                    // On pass 0 the name is the installed demo value. On pass 1 it is the write
                    // made at the end of pass 0, which shows the demo rows were not written again.
                    Assert.Equal(i == 0 ? "Ann Lee" : "Changed", customer["Name"]);
                    customer["Name"] = "Changed";
                    RowMapper.RowWrite(connection.ConnectionStringToDataBase, DBMSTypes.PostgreSQL, customer);
                }
            }
            finally
            {
                hub.Unsubscribe("DBInstalledEvent", onInstalled);
            }

            // DBInstalledEvent is counted on both passes. The unchanged data is what shows that
            // there was one install.
            Assert.Equal(2, installed);
            IORMDatabase demo = DatabaseMapper.RetrieveDatabase(Server, DBMSTypes.PostgreSQL, "DemoDB");
            Assert.Equal(new[] { "Customers", "Orders" }, demo.Tables.Select(t => t.TableName).OrderBy(n => n));
            Assert.Equal(4, demo.Rows.Count());
        }

        [Fact]
        public void DemoDatabase_LeavesAnExistingOtherDatabaseUnchanged()
        {
            // DemoDB is dropped so that the installer has a demo database to install when the shop
            // connection succeeds.
            if (DatabaseMapper.RetrieveDatabase(Server, DBMSTypes.PostgreSQL, "DemoDB") != null)
                DatabaseMapper.DropDatabase(Server, DBMSTypes.PostgreSQL, "DemoDB");
            TestConnection shop = Connect();
            // A Customers table of the shop's own, with an Email field and one row.
            var customers = new RowDescriptor("Customers", new IFieldDescriptor[] { new FieldDescriptor(typeof(string), "Name", 40), new FieldDescriptor(typeof(string), "Email", 40) },
                new IRelationDescriptor[] { new PrimaryKeyDescriptor("Customers", new Dictionary<int, IFieldDescriptor> { { 0, new FieldDescriptor(typeof(int), "Id") } }, "Customers_PK") });
            RowDescriptorMapper.Store(shop.ConnectionStringToDataBase, DBMSTypes.PostgreSQL, customers);
            RowMapper.RowWrite(shop.ConnectionStringToDataBase, DBMSTypes.PostgreSQL, new Row(new IField[] { new Field(typeof(string), "Name", "Bo"), new Field(typeof(string), "Email", "bo@shop") },
                new IRelation[] { new PrimaryKey("Customers", new IField[] { new Field(typeof(int), "Id", 1) }, "Customers_PK") }));

            IConnectionsManager manager = Program.Catalog.GetService<IConnectionsManager>();
            manager.AddConnection(shop);
            manager.CurrentConnection = shop;
            Program.Catalog.GetService<IEventHub>().RaiseEvent("ConnectionSucceedEvent", this, EventArgs.Empty);
            manager.RemoveCurrentConnection();

            IORMDatabase after = DatabaseMapper.RetrieveDatabase(Server, DBMSTypes.PostgreSQL, shop.Database);
            // Assert.Single fails if the installer added a table to the shop database. The field
            // names and the Email value check that its one table and row were kept.
            IRowDescriptor table = Assert.Single(after.Tables);
            Assert.Equal(new[] { "Email", "Name" }, table.FieldDescriptors.Select(f => f.FieldName).OrderBy(n => n));
            Assert.Equal("bo@shop", Assert.Single(after.Rows)["Email"]);
        }
    }
}
