/*
 * Integration tests that run the mappers against live PostgreSQL and MySQL servers. A test gets a
 * fresh, randomly named database from NewDatabase, and its name is recorded so Dispose drops it
 * when xUnit disposes the test-class instance after that test. RowDescriptorMapper is driven to
 * create, migrate, read and drop tables. RowMapper upserts, reads, filters and deletes rows.
 * DatabaseMapper builds a whole database from a Database object and reads it back. Fixtures come
 * from Sample, and server connection strings come from environment variables with local defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DynORM.DAL.Interfaces;
using DynORM.Enums;
using DynORM.Interfaces;
using DynORM.Mappers;
using DynORM.ReferenceObjects;
using DynORM.ValueObjects;
using Xunit;

namespace DynORM.Tests
{
    /// <summary>
    /// The mappers' jobs against a real server, each in a database of its own that is dropped
    /// afterwards. A subclass names the engine and its server connection string.
    /// </summary>
    public abstract class MapperJobs : IDisposable
    {
        protected abstract DBMSTypes Engine { get; }
        protected abstract string ServerConnectionString { get; }

        private readonly List<string> databases = new List<string>();

        protected string NewDatabase()
        {
            // The Guid's hex digits without dashes, cut to 12 characters, give a name per call, so
            // tests don't share a database.
            string name = "dynorm_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            IDAL dal = DatabaseMapper.ChooseDAL(Engine);
            dal.CreateDB(ServerConnectionString, name);
            databases.Add(name);
            // The returned string is the server string switched to the new database. The server
            // string itself stays in use for creating and dropping.
            return dal.ChangeDBInConnectionString(ServerConnectionString, name);
        }

        public void Dispose()
        {
            // Dropped here: each name recorded by NewDatabase and each name a test adds by hand.
            foreach (string name in databases)
                DatabaseMapper.DropDatabase(ServerConnectionString, Engine, name);
        }

        private static IRowDescriptor WithoutField(IRowDescriptor rd, string field)
        {
            // Single throws unless exactly one field has that name. The descriptor is changed in
            // place and returned so calls can be chained.
            rd.RemoveField(rd.FieldDescriptors.Single(f => f.FieldName == field));
            return rd;
        }

        private static void AssertSameStructure(IRowDescriptor expected, IRowDescriptor actual)
        {
            Assert.Equal(expected.TableName, actual.TableName);
            // Foreign keys and fields are sorted by name on both sides, so the order in which the
            // server lists them doesn't matter.
            Assert.True((PrimaryKeyDescriptor)expected.PrimaryKeyDescriptor == (PrimaryKeyDescriptor)actual.PrimaryKeyDescriptor);
            Assert.Equal(expected.ForeignKeyDescriptors.Cast<ForeignKeyDescriptor>().OrderBy(f => f.Name), actual.ForeignKeyDescriptors.Cast<ForeignKeyDescriptor>().OrderBy(f => f.Name));
            Assert.Equal(expected.FieldDescriptors.Cast<FieldDescriptor>().OrderBy(f => f.FieldName), actual.FieldDescriptors.Cast<FieldDescriptor>().OrderBy(f => f.FieldName));
        }

        [Fact]
        public void Tables_AreStoredMigratedRetrievedAndDropped()
        {
            string cs = NewDatabase();
            RowDescriptorMapper.Store(cs, Engine, Sample.Parent());
            RowDescriptorMapper.Store(cs, Engine, Sample.Child());

            AssertSameStructure(Sample.Child(), RowDescriptorMapper.Retrieve(cs, Engine, "Child"));
            // The length 50 given to Name comes back as its Attributes after the round trip
            // through the server.
            Assert.Equal(new object[] { 50 }, RowDescriptorMapper.Retrieve(cs, Engine, "Child").FieldDescriptors.Single(f => f.FieldName == "Name").Attributes);
            Assert.Equal(new[] { "Child", "Parent" }, RowDescriptorMapper.Retrieve(cs, Engine).Select(t => t.TableName).OrderBy(n => n));
            Assert.True(RowDescriptorMapper.IsExistsInDB("Child", cs, Engine));

            // Storing the same structure again changes nothing, rows included.
            RowMapper.RowWrite(cs, Engine, Sample.ParentRow("1", "p"));
            RowDescriptorMapper.Store(cs, Engine, Sample.Parent());
            Assert.Equal("p", RowMapper.RowRead(cs, Engine, Sample.ParentRow("1", "").PrimaryKey)["Title"]);

            // A column added, a column dropped, the foreign key dropped (its column stays).
            IRowDescriptor changed = WithoutField(Sample.Child(), "Ratio");
            changed.AddField(new FieldDescriptor(typeof(int?), "Extra"));
            changed.RemoveRelation(changed.ForeignKeyDescriptors.Single());
            RowDescriptorMapper.Store(cs, Engine, changed);
            // Dropping the foreign key leaves ParentId in the table as a plain column. The
            // expected descriptor therefore gets it back as a string field of length 10 before
            // comparing.
            changed.AddField(new FieldDescriptor(typeof(string), "ParentId", 10));
            AssertSameStructure(changed, RowDescriptorMapper.Retrieve(cs, Engine, "Child"));

            // The foreign key added back over that column.
            IRowDescriptor withFk = WithoutField(Sample.Child(), "Ratio");
            withFk.AddField(new FieldDescriptor(typeof(int?), "Extra"));
            // withFk differs from the stored table only by the foreign key, which Store must add
            // over the existing ParentId column.
            RowDescriptorMapper.Store(cs, Engine, withFk);
            AssertSameStructure(withFk, RowDescriptorMapper.Retrieve(cs, Engine, "Child"));

            // After Drop, IsExistsInDB is false and Retrieve returns null instead of throwing.
            RowDescriptorMapper.Drop(cs, Engine, "Child");
            Assert.False(RowDescriptorMapper.IsExistsInDB("Child", cs, Engine));
            Assert.Null(RowDescriptorMapper.Retrieve(cs, Engine, "Child"));
        }

        [Fact]
        public void Rows_AreWrittenUpdatedReadFilteredAndDeleted()
        {
            string cs = NewDatabase();
            RowDescriptorMapper.Store(cs, Engine, Sample.Parent());
            RowDescriptorMapper.Store(cs, Engine, Sample.Child());
            // Parent row 5 is written first so the child rows that reference it meet the foreign
            // key. Row 2 has a null ParentId.
            RowMapper.RowWrite(cs, Engine, Sample.ParentRow("5", "p"));
            Row first = Sample.ChildRow(1, "5", "O'Neil", 12.5m);
            RowMapper.RowWrite(cs, Engine, first);
            RowMapper.RowWrite(cs, Engine, Sample.ChildRow(2, null, "Smith", 3m));
            RowMapper.RowWrite(cs, Engine, Sample.ChildRow(3, "5", "Stone", 7.25m));

            Sample.AssertSameRow(first, RowMapper.RowRead(cs, Engine, first.PrimaryKey));

            // Upsert: the same key updates the row.
            Row updated = Sample.ChildRow(1, "5", "Oneil", 99.99m);
            // The same key 1 with a new name and price makes RowWrite update the row instead of
            // failing on a duplicate key.
            RowMapper.RowWrite(cs, Engine, updated);
            Sample.AssertSameRow(updated, RowMapper.RowRead(cs, Engine, first.PrimaryKey));

            // A row read back writes back unchanged.
            IRow read = RowMapper.RowRead(cs, Engine, first.PrimaryKey);
            // Deleting and then rewriting the object RowRead returned checks that a read row
            // carries every value and relation a write needs.
            RowMapper.RowDelete(cs, Engine, read);
            RowMapper.RowWrite(cs, Engine, read);
            Sample.AssertSameRow(updated, RowMapper.RowRead(cs, Engine, first.PrimaryKey));

            Assert.Equal(3, RowMapper.RowsRead(cs, Engine, "Child").Count());
            // ids runs a filtered read and returns the Id values sorted, so each expected array is
            // ascending.
            Func<IORMComparison[], IEnumerable<object>> ids = predicate =>
                RowMapper.RowsRead(cs, Engine, "Child", predicate).Select(r => r.PrimaryKey.Fields[0].FieldValue).OrderBy(v => v);
            Assert.Equal(new object[] { 2 }, ids(new[] { new Comparison("Name", ORMComparisonOperator.Equal, "Smith") }));
            Assert.Equal(new object[] { 1, 3 }, ids(new[] { new Comparison("Name", ORMComparisonOperator.NotEqual, "Smith") }));
            Assert.Equal(new object[] { 1, 3 }, ids(new[] { new Comparison("Price", ORMComparisonOperator.Greater, 5m) }));
            Assert.Equal(new object[] { 2 }, ids(new[] { new Comparison("Price", ORMComparisonOperator.Less, 5m) }));
            // Both comparisons must hold: Name starting with St and ParentId 5 together match only
            // row 3.
            Assert.Equal(new object[] { 3 }, ids(new[] { new Comparison("Name", ORMComparisonOperator.Like, "St%"), new Comparison("ParentId", ORMComparisonOperator.Equal, "5") }));
            // An Equal comparison with null must match the row whose ParentId is null, which is
            // row 2.
            Assert.Equal(new object[] { 2 }, ids(new[] { new Comparison("ParentId", ORMComparisonOperator.Equal, null) }));
            // In takes an array. No row has Id 9, so only 1 and 2 come back.
            Assert.Equal(new object[] { 1, 2 }, ids(new[] { new Comparison("Id", ORMComparisonOperator.In, new[] { 1, 2, 9 }) }));

            RowMapper.RowDelete(cs, Engine, RowMapper.RowRead(cs, Engine, first.PrimaryKey));
            // A delete by primary key alone also works. The key is taken from a throwaway row with
            // Id 2, leaving only row 3 for the empty filter.
            RowMapper.RowDelete(cs, Engine, Sample.ChildRow(2, null, "", 0m).PrimaryKey);
            Assert.Equal(new object[] { 3 }, ids(new IORMComparison[0]));

            // A date written where the machine's culture puts the day first reads back the same.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE formats dates day first. The finally block restores the previous culture even
            // if the write throws, so later steps run under it.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { RowMapper.RowWrite(cs, Engine, Sample.ChildRow(4, "5", "Day", 1m)); }
            finally { CultureInfo.CurrentCulture = culture; }
            Sample.AssertSameRow(Sample.ChildRow(4, "5", "Day", 1m), RowMapper.RowRead(cs, Engine, Sample.ChildRow(4, "5", "", 0m).PrimaryKey));
        }

        [Fact]
        public void Database_IsCreatedRetrievedAndDropped()
        {
            var source = new Database("dynorm_db_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            source.AddTable(Sample.Parent());
            source.AddTable(Sample.Child());
            source.AddRow(Sample.ParentRow("5", "p"));
            source.AddRow(Sample.ChildRow(1, "5", "c", 2m));
            var serializer = new XmlSerializer(typeof(Database));
            var xml = new StringWriter();
            serializer.Serialize(xml, source);
            // The database goes through XmlSerializer first, so DatabaseMapper receives the
            // deserialized object, typed as IORMDatabase.
            var db = (IORMDatabase)serializer.Deserialize(new StringReader(xml.ToString()));

            // This database is not added to databases. The finally block drops it even when an
            // assertion fails.
            DatabaseMapper.CreateDatabase(ServerConnectionString, Engine, db);
            try
            {
                IORMDatabase back = DatabaseMapper.RetrieveDatabase(ServerConnectionString, Engine, db.DBName);
                Assert.Equal(new[] { "Child", "Parent" }, back.Tables.Select(t => t.TableName).OrderBy(n => n));
                Assert.Equal(2, back.Rows.Count());
                Sample.AssertSameRow(source.Rows.Last(), back.Rows.Single(r => r.TableName == "Child"));
            }
            finally
            {
                DatabaseMapper.DropDatabase(ServerConnectionString, Engine, db.DBName);
            }
            // After the drop, RetrieveDatabase returns null for the missing name.
            Assert.Null(DatabaseMapper.RetrieveDatabase(ServerConnectionString, Engine, db.DBName));
        }

        [Fact]
        public void Database_WithItsChildTableFirst_KeepsTheForeignKeyAndRows_AndIsCopiedWhole()
        {
            var db = new Database("dynorm_db_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // Child is added before Parent, and its row before the parent row. The test checks
            // that CreateDatabase still creates the foreign key and both rows in this order.
            db.AddTable(Sample.Child());
            db.AddTable(Sample.Parent());
            db.AddRow(Sample.ChildRow(1, "5", "c", 2m));
            db.AddRow(Sample.ParentRow("5", "p"));

            DatabaseMapper.CreateDatabase(ServerConnectionString, Engine, db);
            // Recorded so Dispose drops it along with the copy.
            databases.Add(db.DBName);

            // Then copied whole from what it reads back (MariaDB reads a primary key back as PRIMARY).
            IORMDatabase back = DatabaseMapper.RetrieveDatabase(ServerConnectionString, Engine, db.DBName);
            var copy = new Database(db.DBName + "_copy");
            // The method groups AddTable and AddRow copy each retrieved table and row into a new
            // Database under a suffixed name.
            back.Tables.ToList().ForEach(copy.AddTable);
            back.Rows.ToList().ForEach(copy.AddRow);
            DatabaseMapper.CreateDatabase(ServerConnectionString, Engine, copy);
            databases.Add(copy.DBName);

            string cs = DatabaseMapper.ChooseDAL(Engine).ChangeDBInConnectionString(ServerConnectionString, copy.DBName);
            // Matching the copy against Sample.Child shows that what RetrieveDatabase returned was
            // complete enough to rebuild the foreign key and the column sizes.
            AssertSameStructure(Sample.Child(), RowDescriptorMapper.Retrieve(cs, Engine, "Child"));
            Sample.AssertSameRow(db.Rows.First(), RowMapper.RowsRead(cs, Engine, "Child").Single());
            Assert.Single(RowMapper.RowsRead(cs, Engine, "Parent"));
        }

        [Fact]
        public void MissingKey_ReadsAsNull_AndAnUnsoundRowIsRefused()
        {
            string cs = NewDatabase();
            RowDescriptorMapper.Store(cs, Engine, Sample.Parent());
            // A key with no matching row gives null, not an exception.
            Assert.Null(RowMapper.RowRead(cs, Engine, Sample.ParentRow("404", "").PrimaryKey));

            // Title is declared as int here while its value is text, so the value check fails. The
            // relations come from a valid parent row.
            Row bad = new Row(new IField[] { new Field(typeof(int), "Title", "twelve") }, Sample.ParentRow("1", "p").Relations);
            Exception e = Assert.ThrowsAny<Exception>(() => RowMapper.RowWrite(cs, Engine, bad));
            // RowWrite throws with the integrity check's Reason as its message. The empty table
            // then shows nothing was written.
            Assert.Equal(bad.CheckValuesIntegrity(false).Reason, e.Message);
            Assert.Empty(RowMapper.RowsRead(cs, Engine, "Parent"));
        }
    }

    public class PostgreSQLMapperJobs : MapperJobs
    {
        protected override DBMSTypes Engine { get { return DBMSTypes.PostgreSQL; } }
        /// <summary>
        /// Server is public and static, so code outside this class can reach the PostgreSQL server
        /// string. The MySQL string is reachable only through the protected override.
        /// </summary>
        public static string Server
        {
            get { return Environment.GetEnvironmentVariable("DYNORM_PG") ?? "Host=localhost;Port=5432;Username=postgres;Password=postgres;Database=postgres"; }
        }

        protected override string ServerConnectionString { get { return Server; } }
    }

    public class MySQLMapperJobs : MapperJobs
    {
        protected override DBMSTypes Engine { get { return DBMSTypes.MySQL; } }
        protected override string ServerConnectionString
        {
            get { return Environment.GetEnvironmentVariable("DYNORM_MYSQL") ?? "Server=localhost;Port=3306;User ID=dynorm;Password=dynorm;Database=mysql;SslMode=Disabled"; }
        }
    }
}
