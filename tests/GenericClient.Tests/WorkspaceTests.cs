/*
 * AnsweringIO answers the program's dialogs from preset values and records message boxes.
 * WorkspaceTests gives each test a new database on DataJobTests.Server and makes its connection
 * the current one. The constructor clears earlier messages. Dispose clears the selection and the
 * workspaces, removes the connection and drops the database. Tests drive the Manage data commands
 * through Click, and call the workspace view models' methods directly. They check the stored
 * results through the library's mappers, and check that no message box was shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynORM.Enums;
using DynORM.Interfaces;
using DynORM.Mappers;
using DynORM.ReferenceObjects;
using DynORM.ValueObjects;
using GenericClient.Interfaces;
using GenericClient.Modules.MainWorkspace.ViewModels;
using Xunit;

namespace GenericClient.Tests
{
    /// <summary>
    /// Answers the program's questions as a user at the dialogs would.
    /// </summary>
    public class AnsweringIO : IIOService
    {
        public string TableName { get; set; }
        public IPrimaryKey Key { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Every message box's content, in order. An empty list after a job means no error was
        /// shown.
        /// </summary>
        public List<string> Messages = new List<string>();

        public string OpenFile() { return FileName; }
        public string SaveFile() { return FileName; }
        public void ShowMessageBox(string content, string caption) { Messages.Add(content); }
        public string RequstRowDescriptorIdentity(string caption) { return TableName; }
        public IPrimaryKey RequestRowIdentity(string caption, IPrimaryKeyDescriptor pkDescriptor) { return Key; }
        /// <summary>
        /// No dependencies, so it never holds up the catalog's dependency check.
        /// </summary>
        public IEnumerable<Type> DependedOn { get { return new List<Type>(); } }
        public void OnDependencySatisfied() { }
    }

    /// <summary>
    /// The Manage data menu's jobs, through the main workspace module and its documents, each on a
    /// database of its own that is the current connection's.
    /// </summary>
    [Collection("Program")]
    public class WorkspaceTests : IDisposable
    {
        private readonly IMainWindowService window = Program.Catalog.GetService<IMainWindowService>();
        private readonly IConnectionsManager manager = Program.Catalog.GetService<IConnectionsManager>();
        private readonly TestConnection connection;

        public WorkspaceTests()
        {
            // Named as DataJobTests.Connect names its databases: "gc_" and 12 hex digits.
            string database = "gc_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            DatabaseMapper.CreateDatabase(DataJobTests.Server, DBMSTypes.PostgreSQL, new Database(database), true, false);
            connection = new TestConnection(DBMSTypes.PostgreSQL, DataJobTests.Server, database);
            manager.AddConnection(connection);
            manager.CurrentConnection = connection;
            Program.IO.Messages.Clear();
        }

        public void Dispose()
        {
            // The selection and workspaces are cleared before the connection is removed, so the
            // shared window starts the next test empty.
            window.SelectedObject = null;
            window.Workspaces.Clear();
            manager.RemoveCurrentConnection();
            DatabaseMapper.DropDatabase(DataJobTests.Server, DBMSTypes.PostgreSQL, connection.Database);
        }

        private void Click(string command)
        {
            Program.Click(window.ManageDataCommands, command);
        }

        private static IPrimaryKey Key(string table, int id)
        {
            // Unlike DataJobTests.Key, this key has no name and takes any table.
            return new PrimaryKey(table, new IField[] { new Field(typeof(int), "Id", id) });
        }

        [Fact]
        public void Workspace_AddsEditsAndStoresATable_ThenAddsAndUpdatesARow()
        {
            AnsweringIO io = Program.IO;
            // An empty name is refused.
            io.TableName = null;
            Click("AddRowDesc");
            Assert.DoesNotContain(window.Workspaces, d => d is RowDescriptorWorkspaceViewModel);

            io.TableName = "Gadgets";
            Click("AddRowDesc");
            var table = (RowDescriptorWorkspaceViewModel)window.ActiveDocument;
            // The relation added here, with Id as its one field, is what gets stored as the
            // primary key.
            Click("AddRelationDesc");
            table.OnAddFieldDescInRelationDesc();
            table.CurFieldDescInCurRelDesc.FieldName = "Id";
            // Field types are set as Type.ToString text, for example "System.Int32".
            table.CurFieldDescInCurRelDesc.FieldType = typeof(int).ToString();
            table.OnAddFieldDescriptor();
            // Title's type is left at the default, which the check below shows is stored as
            // System.String.
            table.CurrentFieldDescriptor.FieldName = "Title";
            table.OnAddFieldDescriptor();
            table.CurrentFieldDescriptor.FieldName = "Weight";
            table.CurrentFieldDescriptor.FieldType = typeof(double?).ToString();
            Click("StoreRowDesc");

            // The key is named by the library's convention.
            IRowDescriptor stored = RowDescriptorMapper.Retrieve(connection.ConnectionStringToDataBase, DBMSTypes.PostgreSQL, "Gadgets");
            Assert.Equal("Gadgets_PK", stored.PrimaryKeyDescriptor.Name);
            Assert.Equal(typeof(int), stored.PrimaryKeyDescriptor.FieldDescriptors[0].FieldType);
            Assert.Equal(new[] { "Title:System.String", "Weight:" + typeof(double?) }, stored.FieldDescriptors.Select(f => f.FieldName + ":" + f.FieldType).OrderBy(n => n));

            // RemoveFieldDesc acts on the current field descriptor, so Weight is selected first.
            table.CurrentFieldDescriptor = table.FieldDescriptors.Single(f => f.FieldName == "Weight");
            Click("RemoveFieldDesc");
            Click("StoreRowDesc");
            stored = RowDescriptorMapper.Retrieve(connection.ConnectionStringToDataBase, DBMSTypes.PostgreSQL, "Gadgets");
            Assert.Equal(new[] { "Title" }, stored.FieldDescriptors.Select(f => f.FieldName));

            // Selecting the stored descriptor makes it the table AddRow adds to. io.Key answers
            // the row identity question with Id 1.
            window.SelectedObject = connection.ObjManFacade.RetrieveDescriptor("Gadgets");
            io.Key = Key("Gadgets", 1);
            foreach (string title in new[] { "lamp", "desk" })
            {
                // Only "lamp" adds the row. For "desk" the same row workspace is still active, and
                // UpdateRow rewrites the row under the same key.
                if (title == "lamp")
                    Click("AddRow");
                var row = (RowWorkspaceViewModel)window.ActiveDocument;
                row.Fields.Single(f => f.FieldName == "Title").FieldValue = title;
                Click("UpdateRow");
                Assert.Equal(title, RowMapper.RowRead(connection.ConnectionStringToDataBase, DBMSTypes.PostgreSQL, io.Key)["Title"]);
            }
            Assert.Empty(io.Messages);

            // A field or relation added under a taken name is the one renamed: the fields before
            // it, one that a key shares with a table field, and the relations keep their names.
            table.OnAddFieldDescriptor();
            table.OnAddFieldDescriptor();
            // The first new field took the default name "Field", so the second becomes "Field_1".
            Assert.Equal("Field_1", table.CurrentFieldDescriptor.FieldName);
            table.OnAddRelationDescriptor();
            table.CurrentRelationDescriptor.RelationType = RelationType.ForeignKey;
            table.OnAddFieldDescInRelationDesc();
            table.CurFieldDescInCurRelDesc.FieldName = "Title";
            table.OnAddFieldDescriptor();
            // The key field named "Title" left the table's Title as it was, and the next new field
            // became "Field_2".
            Assert.Equal(new[] { "Field", "Field_1", "Field_2", "Title" }, table.FieldDescriptors.Select(f => f.FieldName).OrderBy(n => n));
            table.OnAddRelationDescriptor();
            table.CurrentRelationDescriptor.RelationType = RelationType.ForeignKey;
            table.CurrentRelationDescriptor = table.RelationDescriptors.Single(r => r.Name == "Gadgets_FK_1");
            table.OnRemoveRelationDescriptor();
            table.OnAddRelationDescriptor();
            // The relations added earlier are Gadgets_FK_1 and Gadgets_FK_2. After Gadgets_FK_1 is
            // removed, the next is named Gadgets_FK_2_1, a suffix on a taken name, not a reuse of
            // Gadgets_FK_1.
            Assert.Equal("Gadgets_FK_2_1", table.CurrentRelationDescriptor.Name);
            Assert.Equal(new[] { "Gadgets_FK_2", "Gadgets_FK_2_1", "Gadgets_PK" }, table.RelationDescriptors.Select(r => r.Name).OrderBy(n => n));
        }

        [Fact]
        public void Selection_OpensAnotherTableOrRow_KeepsTheOpenOneOnARefresh_AndCancelClosesANewRowsWorkspace()
        {
            var items = new RowDescriptor("Items", new IFieldDescriptor[] { new FieldDescriptor(typeof(string), "Name", 40) },
                new IRelationDescriptor[] { new PrimaryKeyDescriptor("Items", new Dictionary<int, IFieldDescriptor> { { 0, new FieldDescriptor(typeof(int), "Id") } }, "Items_PK") });
            // The table and its first row are stored through the mappers, bypassing the workspace.
            RowDescriptorMapper.Store(connection.ConnectionStringToDataBase, DBMSTypes.PostgreSQL, items);
            RowMapper.RowWrite(connection.ConnectionStringToDataBase, DBMSTypes.PostgreSQL, new Row(new IField[] { new Field(typeof(string), "Name", "pen") }, new IRelation[] { Key("Items", 1) }));

            window.SelectedObject = connection.ObjManFacade.RetrieveDescriptor("Items");
            // Selecting a table opens its descriptor workspace as the active document.
            var table = Assert.IsType<RowDescriptorWorkspaceViewModel>(window.ActiveDocument);
            table.OnAddFieldDescriptor();
            table.CurrentFieldDescriptor.FieldName = "Color";
            Click("StoreRowDesc");
            Assert.Equal(new[] { "Color", "Name" }, RowDescriptorMapper.Retrieve(connection.ConnectionStringToDataBase, DBMSTypes.PostgreSQL, "Items")
                .FieldDescriptors.Select(f => f.FieldName).OrderBy(n => n));
            // The same table selected again, as a refreshed tree selects it, keeps its workspace.
            window.SelectedObject = connection.ObjManFacade.RetrieveDescriptor("Items");
            Assert.Same(table, window.ActiveDocument);

            window.SelectedObject = connection.ObjManFacade.Retrieve(Key("Items", 1));
            // Selecting a row replaced the table workspace, leaving one workspace open.
            var row = Assert.IsType<RowWorkspaceViewModel>(Assert.Single(window.Workspaces));
            row.Fields.Single(f => f.FieldName == "Name").FieldValue = "ink";
            Click("UpdateRow");
            Assert.Equal("ink", RowMapper.RowRead(connection.ConnectionStringToDataBase, DBMSTypes.PostgreSQL, Key("Items", 1))["Name"]);

            // Selecting the table again gives AddRow its table. Id 2 is the identity answered.
            window.SelectedObject = connection.ObjManFacade.RetrieveDescriptor("Items");
            Program.IO.Key = Key("Items", 2);
            Click("AddRow");
            row = (RowWorkspaceViewModel)window.ActiveDocument;
            foreach (string name in new[] { "cap", "nib" })
            {
                row.Fields.Single(f => f.FieldName == "Name").FieldValue = name;
                Click("UpdateRow");
                Assert.Equal(name, RowMapper.RowRead(connection.ConnectionStringToDataBase, DBMSTypes.PostgreSQL, Key("Items", 2))["Name"]);
                // The refreshed tree selects the same table again: the new row stays open.
                window.SelectedObject = connection.ObjManFacade.RetrieveDescriptor("Items");
                Assert.Same(row, window.ActiveDocument);
            }

            Program.IO.Key = Key("Items", 3);
            Click("AddRow");
            // Cancel from the Edit menu closes the new row's workspace before anything is stored.
            Program.Click(window.EditCommands, "Cancel");
            Assert.Empty(window.Workspaces);
            Assert.Null(window.ActiveDocument);
            // With no row workspace open, UpdateRow is disabled.
            Assert.False(window.ManageDataCommands.Single(c => c.GetType().Name == "UpdateRowCommandViewModel").IsCommandEnabled());
            // Row 3 was never written, and no message box was shown along the way.
            Assert.Null(RowMapper.RowRead(connection.ConnectionStringToDataBase, DBMSTypes.PostgreSQL, Key("Items", 3)));
            Assert.Empty(Program.IO.Messages);
        }
    }
}
