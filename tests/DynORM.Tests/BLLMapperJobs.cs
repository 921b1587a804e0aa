/*
 * Tests BLLAdaptiveMapper's jobs against a PostgreSQL server. xUnit makes a new instance for every
 * test, so each test gets a freshly created database with the customer, order, passport, tag and
 * post tables, and Dispose drops it afterwards. Tests build object graphs with NewCustomer and
 * Create, write them, and check what the read, lazy, batch, delete and structure calls give back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynORM.BLLMapper;
using DynORM.Enums;
using DynORM.Interfaces;
using DynORM.Mappers;
using DynORM.ReferenceObjects;
using Xunit;

namespace DynORM.Tests
{
    /// <summary>
    /// BLLAdaptiveMapper's jobs against PostgreSQL, each in a database of its own.
    /// </summary>
    public class BLLMapperJobs : IDisposable
    {
        /// <summary>
        /// Twelve hex digits of a new Guid make the name distinct per instance while keeping it
        /// short.
        /// </summary>
        private readonly string database = "bll_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private readonly string cs;
        private readonly BLLAdaptiveMapper mapper;

        public BLLMapperJobs()
        {
            string server = PostgreSQLMapperJobs.Server;
            DatabaseMapper.CreateDatabase(server, DBMSTypes.PostgreSQL, new Database(database), true, false);
            cs = DatabaseMapper.ChooseDAL(DBMSTypes.PostgreSQL).ChangeDBInConnectionString(server, database);
            mapper = new BLLAdaptiveMapper(cs, DBMSTypes.PostgreSQL);
            // Only these five classes get tables up front. Tests using other classes make the
            // tables they need themselves.
            mapper.UpdateStructure<Customer>();
            mapper.UpdateStructure<SalesOrder>();
            mapper.UpdateStructure<Passport>();
            mapper.UpdateStructure<Tag>();
            mapper.UpdateStructure<Post>();
        }

        public void Dispose()
        {
            DatabaseMapper.DropDatabase(PostgreSQLMapperJobs.Server, DBMSTypes.PostgreSQL, database);
        }

        /// <summary>
        /// Builds a customer with one new order per total, in memory only; nothing is written until
        /// the caller does it. For example, ("Ann", 10m, 20.5m) gives two orders.
        /// </summary>
        private Customer NewCustomer(string name, params decimal[] totals)
        {
            var customer = mapper.Create<Customer>(Guid.NewGuid());
            customer.Name = name;
            foreach (decimal total in totals)
            {
                var order = mapper.Create<SalesOrder>(Guid.NewGuid());
                order.Total = total;
                customer.Orders.Add(order);
            }
            return customer;
        }

        [Fact]
        public void WriteDeep_ThenRead_ReadDeep_ReadAll_AndReadWithPredicate()
        {
            Customer ann = NewCustomer("Ann", 10m, 20.5m);
            ann.Passport = mapper.Create<Passport>(Guid.NewGuid());
            ann.Passport.Number = "P-1";
            mapper.WriteDeep(ann, false);
            Customer bob = NewCustomer("Bob", 3m);
            mapper.WriteDeep(bob, false);

            // A plain Read gives the orders as ghosts but loads the passport fully, as the asserts
            // below expect.
            Customer read = mapper.Read<Customer>(ann.Id);
            Assert.Equal("Ann", read.Name);
            Assert.Equal(new[] { 10m, 20.5m }, read.Orders.Select(o => o.Total).OrderBy(t => t));
            Assert.True(read.Orders.All(o => o.IsGhost));
            Assert.Equal("P-1", read.Passport.Number);

            Customer deep = mapper.ReadDeep<Customer>(ann.Id);
            Assert.Equal(2, deep.Orders.Count);
            // A second deep read must again give two orders, not four.
            deep = mapper.ReadDeep<Customer>(ann.Id);
            Assert.Equal(2, deep.Orders.Count);

            Assert.Equal(new[] { "Ann", "Bob" }, mapper.Read<Customer>().Select(c => c.Name).OrderBy(n => n));
            var predicate = new List<BLLComparison> { new BLLComparison(typeof(Customer).GetField("Name"), BLLComparisonOperator.Equal, "Bob") };
            // The predicate matches only Bob, compared here by Id.
            Assert.Equal(new[] { bob.Id }, mapper.Read<Customer>(predicate).Select(c => c.Id));
            // An unknown key reads as null rather than throwing.
            Assert.Null(mapper.Read<Customer>(Guid.NewGuid()));
        }

        [Fact]
        public void ReadLazy_ThenUploadLazy_AndUploadLazyDeep()
        {
            Customer ann = NewCustomer("Ann", 1m, 2m);
            mapper.WriteDeep(ann, false);

            Customer lazy = mapper.ReadLazy<Customer>(ann.Id);
            Assert.True(lazy.IsGhost);
            Assert.Empty(lazy.Orders);
            // The first UploadLazy loads the ghost and returns non-null. A second call has nothing
            // left to load and returns null.
            Assert.NotNull(mapper.UploadLazy(lazy));
            Assert.True(lazy.IsLoaded);
            Assert.Equal(2, lazy.Orders.Count);
            Assert.Null(mapper.UploadLazy(lazy));

            Customer other = mapper.ReadLazy<Customer>(ann.Id);
            // Three entries: the customer and its two orders, each under its primary key.
            IDictionary<IPrimaryKey, object> graph = mapper.UploadLazyDeep(other);
            Assert.Equal(3, graph.Count);
            Assert.Equal(2, other.Orders.Count);
            Assert.True(other.Orders.All(o => o.IsLoaded));
        }

        [Fact]
        public void Write_ManyToMany_AndWriteBatch()
        {
            var post = mapper.Create<Post>(Guid.NewGuid());
            post.Title = "News";
            var red = mapper.Create<Tag>(Guid.NewGuid());
            red.Label = "red";
            var blue = mapper.Create<Tag>(Guid.NewGuid());
            blue.Label = "blue";
            post.Tags.Add(red);
            post.Tags.Add(blue);
            // The tags and the post that links them are written in one batch.
            mapper.WriteBatch(new object[] { red, blue, post }, false);

            Post read = mapper.ReadDeep<Post>(post.Id);
            Assert.Equal(new[] { "blue", "red" }, read.Tags.Select(t => t.Label).OrderBy(l => l));

            read.Title = "Old news";
            // A plain Write of the post must keep its tag links: rereading still gives two tags.
            mapper.Write(read, false);
            read = mapper.ReadDeep<Post>(post.Id);
            Assert.Equal("Old news", read.Title);
            Assert.Equal(2, read.Tags.Count);
        }

        [Fact]
        public void Write_OfAStaleVersion_IsRefused()
        {
            Customer ann = NewCustomer("Ann");
            mapper.Write(ann, false);
            Customer first = mapper.Read<Customer>(ann.Id);
            // Both reads hold the row's first version.
            Customer second = mapper.Read<Customer>(ann.Id);

            first.Name = "Ann A.";
            mapper.Write(first, false);
            second.Name = "Ann B.";
            // The second write carries an old version and is refused with a message containing
            // obsolete. The name from the first write stays.
            Exception e = Assert.ThrowsAny<Exception>(() => mapper.Write(second, false));
            Assert.Contains("obsolete", e.Message);
            Assert.Equal("Ann A.", mapper.Read<Customer>(ann.Id).Name);
        }

        [Fact]
        public void Delete_DeleteBatch_AndDeleteCascade()
        {
            Customer ann = NewCustomer("Ann", 1m, 2m);
            Customer bob = NewCustomer("Bob");
            Customer cid = NewCustomer("Cid");
            Customer dan = NewCustomer("Dan");
            foreach (Customer c in new[] { ann, bob, cid, dan })
                mapper.WriteDeep(c, false);
            // Held before the deletes so the order's key can be checked after the cascade.
            SalesOrder kept = ann.Orders[0];

            mapper.Delete<Customer>(bob.Id);
            // DeleteBatch takes whole objects, while Delete above takes a key.
            mapper.DeleteBatch(new object[] { cid, dan });
            Assert.Equal(new[] { "Ann" }, mapper.Read<Customer>().Select(c => c.Name));

            // DeleteCascade takes the orders along.
            Customer loaded = mapper.ReadDeep<Customer>(ann.Id);
            // The customer was read deeply, so the cascade reaches both orders.
            mapper.DeleteCascade(loaded);
            Assert.Empty(mapper.Read<Customer>());
            Assert.Null(mapper.Read<SalesOrder>(kept.Id));
        }

        [Fact]
        public void UpdateStructure_CreatesAndAltersAClassTable_AndANullChildIsWritten()
        {
            // GadgetV1 and GadgetV2 share the table Gadget. The second call adds Weight to the
            // existing table instead of making a new one.
            mapper.UpdateStructure<GadgetV1>();
            Assert.Equal(new[] { "Name" }, RowDescriptorMapper.Retrieve(cs, DBMSTypes.PostgreSQL, "Gadget").FieldDescriptors.Select(f => f.FieldName));
            mapper.UpdateStructure<GadgetV2>();
            // Sorted, so the check doesn't depend on column order.
            Assert.Equal(new[] { "Name", "Weight" }, RowDescriptorMapper.Retrieve(cs, DBMSTypes.PostgreSQL, "Gadget").FieldDescriptors.Select(f => f.FieldName).OrderBy(n => n));

            var gadget = mapper.Create<GadgetV2>(Guid.NewGuid());
            gadget.Weight = 3;
            mapper.Write(gadget, false);
            Assert.Equal(3, mapper.Read<GadgetV2>(gadget.Id).Weight);

            // A customer without a passport: the one-to-one child is null.
            Customer ann = NewCustomer("Ann");
            mapper.WriteDeep(ann, false);
            // The customer was written without a passport, so a deep read gives a null Passport.
            Assert.Null(mapper.ReadDeep<Customer>(ann.Id).Passport);
        }
        [Fact]
        public void Delete_OfOneOfTwoParents_DetachesTheChildFromThatParentOnly()
        {
            // The item table doesn't exist yet: a shelf reads without items.
            var shelf = mapper.Create<Shelf>(Guid.NewGuid());
            // Written before Item has a table. Reading the shelf then gives an empty Items list
            // rather than failing.
            mapper.Write(shelf, false);
            Assert.Empty(mapper.Read<Shelf>(shelf.Id).Items);

            var box = mapper.Create<Box>(Guid.NewGuid());
            mapper.Write(box, false);
            var item = mapper.Create<Item>(Guid.NewGuid());
            item.Name = "lamp";
            box.Items.Add(item);
            shelf.Items.Add(item);
            // The Item table is made only now, after both parents already exist.
            mapper.UpdateStructure<Item>();
            mapper.WriteDeep(box, false);
            mapper.WriteDeep(shelf, false);
            // The item written through both parents appears once on the shelf.
            Assert.Single(mapper.Read<Shelf>(shelf.Id).Items);

            // Deleting the shelf must leave the item still attached to the box.
            mapper.Delete(mapper.Read<Shelf>(shelf.Id));
            Assert.Null(mapper.Read<Shelf>(shelf.Id));
            Assert.Equal(new[] { "lamp" }, mapper.Read<Box>(box.Id).Items.Select(i => i.Name));
        }
        [Fact]
        public void ParameterlessMapper_WorksOnTheConfiguredDatabase()
        {
            // The parameterless constructor is expected to reach dynorm_config on the shared
            // server, so the test creates that database first.
            DatabaseMapper.CreateDatabase(PostgreSQLMapperJobs.Server, DBMSTypes.PostgreSQL, new Database("dynorm_config"), true, false);
            try
            {
                var configured = new BLLAdaptiveMapper();
                configured.UpdateStructure<Tag>();
                var tag = configured.Create<Tag>(Guid.NewGuid());
                tag.Label = "configured";
                configured.Write(tag, false);

                string configCs = DatabaseMapper.ChooseDAL(DBMSTypes.PostgreSQL).ChangeDBInConnectionString(PostgreSQLMapperJobs.Server, "dynorm_config");
                // A mapper given that database explicitly reads the tag back, showing both mappers
                // used the same database.
                Assert.Equal("configured", new BLLAdaptiveMapper(configCs, DBMSTypes.PostgreSQL).Read<Tag>(tag.Id).Label);
            }
            finally
            {
                // Dropped in finally so the shared database doesn't persist into later runs.
                DatabaseMapper.DropDatabase(PostgreSQLMapperJobs.Server, DBMSTypes.PostgreSQL, "dynorm_config");
            }
        }
    }

}
