/*
 * Builds the fixtures the tests share, plus an assertion helper. Parent and Child build
 * descriptors with keys numbered by position through Keyed. Each call to ParentRow or ChildRow
 * first builds a fresh descriptor through Parent or Child and then fills one field per descriptor
 * field. AssertSameRow compares two rows by primary key, by field values looked up by name, and by
 * the field values of each matching foreign key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynORM.Interfaces;
using DynORM.ReferenceObjects;
using DynORM.ValueObjects;

namespace DynORM.Tests
{
    /// <summary>
    /// A parent table keyed by a text column and a child table that references it, with a column
    /// of each mapped type.
    /// </summary>
    public static class Sample
    {
        public static IDictionary<int, IFieldDescriptor> Keyed(params IFieldDescriptor[] fds)
        {
            // Each descriptor's position in the arguments becomes its key, starting at 0, so key
            // order follows argument order.
            return fds.Select((fd, i) => new { fd, i }).ToDictionary(p => p.i, p => p.fd);
        }

        public static IDictionary<int, IField> Keyed(params IField[] fs)
        {
            return fs.Select((f, i) => new { f, i }).ToDictionary(p => p.i, p => p.f);
        }

        public static RowDescriptor Parent(string table = "Parent")
        {
            var pk = new PrimaryKeyDescriptor(table, Keyed(new FieldDescriptor(typeof(string), "Id", 10)), table + "_PK");
            return new RowDescriptor(table, new IFieldDescriptor[] { new FieldDescriptor(typeof(string), "Title", 50) }, new IRelationDescriptor[] { pk });
        }

        public static RowDescriptor Child(string table = "Child", string parent = "Parent")
        {
            var pk = new PrimaryKeyDescriptor(table, Keyed(new FieldDescriptor(typeof(int), "Id")), table + "_PK");
            // The related field Id is a string of length 10, matching Parent's key. With the
            // defaults the key is named FK_Child_Parent.
            var fk = new ForeignKeyDescriptor(table, Keyed(new FieldDescriptor(typeof(string), "ParentId", 10)), parent,
                Keyed(new FieldDescriptor(typeof(string), "Id", 10)), "FK_" + table + "_" + parent);
            var fields = new IFieldDescriptor[]
            {
                new FieldDescriptor(typeof(string), "Name", 50),
                new FieldDescriptor(typeof(short), "Small"),
                new FieldDescriptor(typeof(long), "Big"),
                new FieldDescriptor(typeof(decimal), "Price", 10, 2),
                new FieldDescriptor(typeof(double), "Ratio"),
                new FieldDescriptor(typeof(bool), "Flag"),
                new FieldDescriptor(typeof(DateTime?), "Day"),
                new FieldDescriptor(typeof(Guid), "Code"),
            };
            return new RowDescriptor(table, fields, new IRelationDescriptor[] { pk, fk });
        }

        public static Row ParentRow(string id, string title, string table = "Parent")
        {
            RowDescriptor rd = Parent(table);
            // Parent has a single plain field, Title, so First picks it.
            return new Row(new IField[] { new Field(rd.FieldDescriptors.First(), title) },
                new IRelation[] { new PrimaryKey(rd.PrimaryKeyDescriptor, id) });
        }

        public static Row ChildRow(int id, string parentId, string name, decimal price, string table = "Child", string parent = "Parent")
        {
            RowDescriptor rd = Child(table, parent);
            var values = new Dictionary<string, object>
            {
                { "Name", name }, { "Small", (short)7 }, { "Big", 1L << 40 }, { "Price", price }, { "Ratio", 0.25 },
                { "Flag", true }, { "Day", new DateTime(2024, 2, 29) }, { "Code", new Guid("0f8fad5b-d9cb-469f-a165-70867728950e") },
            };
            // The dictionary lookup throws KeyNotFoundException for any descriptor field that has
            // no entry in values.
            var fields = rd.FieldDescriptors.Select(fd => (IField)new Field(fd, values[fd.FieldName])).ToList();
            IForeignKeyDescriptor fkd = rd.ForeignKeyDescriptors.First();
            var fk = new ForeignKey(fkd, new object[] { parentId, parentId });
            return new Row(fields, new IRelation[] { new PrimaryKey(rd.PrimaryKeyDescriptor, id), fk });
        }

        public static void AssertSameRow(IRow expected, IRow actual)
        {
            // Fields are looked up in actual by name, so their order doesn't matter. The count
            // checks that follow catch extra fields or keys in actual.
            Xunit.Assert.Equal(expected.PrimaryKey, actual.PrimaryKey);
            foreach (IField f in expected.Fields)
                Xunit.Assert.Equal(f.FieldValue, actual[f.FieldName]);
            Xunit.Assert.Equal(expected.Fields.Count(), actual.Fields.Count());
            Xunit.Assert.Equal(expected.ForeignKeys.Count(), actual.ForeignKeys.Count());
            foreach (IForeignKey fk in expected.ForeignKeys)
            {
                // The matching key is found with ForeignKey's == operator, and Single fails unless
                // exactly one matches. Its field values are then compared position by position.
                IForeignKey other = actual.ForeignKeys.Single(k => (ForeignKey)k == (ForeignKey)fk);
                foreach (var kv in fk.Fields)
                    Xunit.Assert.Equal(kv.Value.FieldValue, other.Fields[kv.Key].FieldValue);
            }
        }
    }
}
