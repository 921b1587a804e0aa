using System;
using System.Collections.Generic;
using System.Linq;
using DynORM.Enums;
using DynORM.Interfaces;
using DynORM.Mappers;
using DynORM.ReferenceObjects;
using DynORM.ValueObjects;
using GenericClient.Interfaces;
using GenericClient.Modules.MainWorkspace;
using GenericClient.Modules.MainWorkspace.ViewModels;
using Xunit;

namespace GenericClient.Tests
{
    /// <summary>
    /// Answers the workspace's questions as a user at the dialogs would.
    /// </summary>
    public class AnsweringIO : IIOService
    {
        public string TableName { get; set; }
        public IPrimaryKey Key { get; set; }
        public List<string> Messages = new List<string>();

        public string OpenFile() { return string.Empty; }
        public string SaveFile() { return string.Empty; }
        public void ShowMessageBox(string content, string caption) { Messages.Add(content); }
        public string RequstRowDescriptorIdentity(string caption) { return TableName; }
        public IPrimaryKey RequestRowIdentity(string caption, IPrimaryKeyDescriptor pkDescriptor) { return Key; }
        public IEnumerable<Type> DependedOn { get { return new List<Type>(); } }
        public void OnDependencySatisfied() { }
    }

    /// <summary>
    /// The Manage data menu's jobs, through the main workspace module and its documents.
    /// </summary>
    [Collection("Program")]
    public class WorkspaceTests
    {
        [Fact]
        public void Workspace_AddsEditsAndStoresATable_ThenAddsAndUpdatesARow()
        {
            ServiceCatalog catalog = Program.Catalog;
            var io = new AnsweringIO();
            catalog.RegisterService<IIOService>(io);
            IMainWindowService window = catalog.GetService<IMainWindowService>();
            IConnectionsManager manager = catalog.GetService<IConnectionsManager>();
            string database = "gc_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            DatabaseMapper.CreateDatabase(DataJobTests.Server, DBMSTypes.PostgreSQL, new Database(database), true, false);
            var connection = new TestConnection(DBMSTypes.PostgreSQL, DataJobTests.Server, database);
            manager.AddConnection(connection);
            manager.CurrentConnection = connection;
            var module = new MainWorkspaceModule();
            module.OnStartup(catalog);
            Action<string> click = name => window.ManageDataCommands.Single(c => c.GetType().Name == name + "CommandViewModel").CommandClickedCommand.Execute(null);
            try
            {
                // An empty name is refused.
                click("AddRowDesc");
                Assert.DoesNotContain(window.Workspaces, d => d is RowDescriptorWorkspaceViewModel);

                io.TableName = "Gadgets";
                click("AddRowDesc");
                var table = (RowDescriptorWorkspaceViewModel)window.ActiveDocument;
                click("AddRelationDesc");
                table.CurrentRelationDescriptor.Name = "Gadgets_PK";
                table.OnAddFieldDescInRelationDesc();
                table.CurFieldDescInCurRelDesc.FieldName = "Id";
                table.CurFieldDescInCurRelDesc.FieldType = typeof(int).ToString();
                table.OnAddFieldDescriptor();
                table.CurrentFieldDescriptor.FieldName = "Title";
                table.OnAddFieldDescriptor();
                table.CurrentFieldDescriptor.FieldName = "Weight";
                table.CurrentFieldDescriptor.FieldType = typeof(double?).ToString();
                click("StoreRowDesc");

                IRowDescriptor stored = RowDescriptorMapper.Retrieve(connection.ConnectionStringToDataBase, DBMSTypes.PostgreSQL, "Gadgets");
                Assert.Equal(typeof(int), stored.PrimaryKeyDescriptor.FieldDescriptors[0].FieldType);
                Assert.Equal(new[] { "Title:System.String", "Weight:" + typeof(double?) }, stored.FieldDescriptors.Select(f => f.FieldName + ":" + f.FieldType).OrderBy(n => n));

                table.CurrentFieldDescriptor = table.FieldDescriptors.Single(f => f.FieldName == "Weight");
                click("RemoveFieldDesc");
                click("StoreRowDesc");
                stored = RowDescriptorMapper.Retrieve(connection.ConnectionStringToDataBase, DBMSTypes.PostgreSQL, "Gadgets");
                Assert.Equal(new[] { "Title" }, stored.FieldDescriptors.Select(f => f.FieldName));

                window.SelectedObject = connection.ObjManFacade.RetrieveDescriptor("Gadgets");
                io.Key = new PrimaryKey("Gadgets", new IField[] { new Field(typeof(int), "Id", 1) });
                foreach (string title in new[] { "lamp", "desk" })
                {
                    if (title == "lamp")
                        click("AddRow");
                    var row = (RowWorkspaceViewModel)window.ActiveDocument;
                    row.Fields.Single(f => f.FieldName == "Title").FieldValue = title;
                    click("UpdateRow");
                    Assert.Equal(title, RowMapper.RowRead(connection.ConnectionStringToDataBase, DBMSTypes.PostgreSQL, io.Key)["Title"]);
                }
                Assert.Empty(io.Messages);
            }
            finally
            {
                module.OnClose();
                window.Workspaces.Clear();
                manager.RemoveCurrentConnection();
                DatabaseMapper.DropDatabase(DataJobTests.Server, DBMSTypes.PostgreSQL, database);
            }
        }
    }
}
