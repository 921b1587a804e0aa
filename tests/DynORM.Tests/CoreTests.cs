/*
 * Unit tests of the core objects that run without a database server. They cover the engine type
 * map between CLR types and column type names, and XML round trips of Row and RowDescriptor
 * through WriteXml and CreateFromXml. They also run an XmlSerializer round trip of a whole
 * Database, renaming of clashing key field names, and the structure and value integrity checks.
 * Fixtures come from Sample. Write wraps a writer callback in one root element, and ReaderOn
 * positions a reader on that element, so each CreateFromXml call starts where WriteXml wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using DynORM.Enums;
using DynORM.Interfaces;
using DynORM.ReferenceObjects;
using DynORM.TypeMappingSubsystem;
using DynORM.ValueObjects;
using Xunit;

namespace DynORM.Tests
{
    public class CoreTests
    {
        [Theory]
        [InlineData(DBMSTypes.MSSQL)]
        [InlineData(DBMSTypes.PostgreSQL)]
        [InlineData(DBMSTypes.MySQL)]
        [InlineData(DBMSTypes.Oracle)]
        public void Types_MapEachClrTypeToAColumnTypeAndBack(DBMSTypes engine)
        {
            Types types = Types.GetInstance(engine);
            foreach (Type t in new[] { typeof(short), typeof(int), typeof(long), typeof(decimal), typeof(double), typeof(float), typeof(string), typeof(bool), typeof(DateTime), typeof(Guid) })
            {
                string column = types.CLRType2DBTypeName(t);
                // Read back as non-nullable, each column type name must give the same CLR type.
                // Read as nullable, it must give Nullable<T>, so int gives int?.
                Assert.Equal(t, types.DBTypeName2CLRType(column, false));
                // string is a reference type, so Nullable<string> cannot be built and the nullable
                // check is skipped for it.
                if (t != typeof(string))
                    Assert.Equal(typeof(Nullable<>).MakeGenericType(t), types.DBTypeName2CLRType(column, true));
            }
        }

        private static string Write(string tag, Action<XmlWriter> write)
        {
            var sw = new StringWriter();
            // The root element is opened and closed here, so the callback writes only its content.
            // Disposing the writer flushes it before the StringWriter is read.
            using (XmlWriter w = XmlWriter.Create(sw))
            {
                w.WriteStartElement(tag);
                write(w);
                w.WriteEndElement();
            }
            return sw.ToString();
        }

        private static XmlReader ReaderOn(string xml)
        {
            XmlReader r = XmlReader.Create(new StringReader(xml));
            // MoveToContent skips the XML declaration that XmlWriter.Create emits and stops on the
            // root element.
            r.MoveToContent();
            return r;
        }

        [Fact]
        public void Row_WrittenToXml_ReadsBackEqual()
        {
            // The name holds an apostrophe and the characters <, & and >, so escaping and
            // unescaping are both exercised.
            Row row = Sample.ChildRow(1, "5", "O'Neil <&>", 12.5m);
            // A null Day checks that null survives the round trip as null and not as a default
            // date.
            row["Day"] = null;
            string xml = Write("Row", row.WriteXml);

            Row back = Row.CreateFromXml(ReaderOn(xml));

            Sample.AssertSameRow(row, back);
            Assert.Null(back["Day"]);
            Assert.Equal("5", back.ForeignKeys.Single().RelatedFields[0].FieldValue);
            Assert.Equal("Child", back.TableName);
        }

        [Fact]
        public void RowDescriptor_WrittenToXml_ReadsBackEqual()
        {
            RowDescriptor rd = Sample.Child();
            string xml = Write("RowDescriptor", rd.WriteXml);

            RowDescriptor back = RowDescriptor.CreateFromXml(ReaderOn(xml));

            Assert.Equal("Child", back.TableName);
            // The casts pick the == operators of the concrete descriptor types, because overloaded
            // operators are resolved by static type. On the interfaces == would be reference
            // equality.
            Assert.True((PrimaryKeyDescriptor)rd.PrimaryKeyDescriptor == (PrimaryKeyDescriptor)back.PrimaryKeyDescriptor);
            Assert.True((ForeignKeyDescriptor)rd.ForeignKeyDescriptors.Single() == (ForeignKeyDescriptor)back.ForeignKeyDescriptors.Single());
            Assert.Equal(rd.FieldDescriptors.Cast<FieldDescriptor>(), back.FieldDescriptors.Cast<FieldDescriptor>());
            // Precision 10 and scale 2 of the decimal field come back as its Attributes array.
            Assert.Equal(new object[] { 10, 2 }, back.FieldDescriptors.Single(f => f.FieldName == "Price").Attributes);

            // One without a primary key is written too, and reads back without one.
            rd.RemoveRelation(rd.PrimaryKeyDescriptor);
            Assert.Null(RowDescriptor.CreateFromXml(ReaderOn(Write("RowDescriptor", rd.WriteXml))).PrimaryKeyDescriptor);
        }

        [Fact]
        public void FieldNameUniqueness_RenamesEachClashingFieldOfARelationOnce()
        {
            // The primary and the foreign key share both their field names.
            var pk = new PrimaryKeyDescriptor("T", Sample.Keyed(new FieldDescriptor(typeof(int), "A"), new FieldDescriptor(typeof(int), "B")), "T_PK");
            var fk = new ForeignKeyDescriptor("T", Sample.Keyed(new FieldDescriptor(typeof(int), "A"), new FieldDescriptor(typeof(int), "B")), "P",
                Sample.Keyed(new FieldDescriptor(typeof(int), "X"), new FieldDescriptor(typeof(int), "Y")), "FK_T_P");
            var rd = new RowDescriptor("T", new IFieldDescriptor[0], new IRelationDescriptor[] { pk, fk });

            // The primary key's fields get a _1 suffix while the foreign key keeps A and B. The
            // count of 2 shows no relation is dropped or merged.
            rd.InforceFieldNameUniqness();

            Assert.Equal(2, rd.RelationDescriptors.Count());
            Assert.Equal(new[] { "A_1", "B_1" }, rd.PrimaryKeyDescriptor.FieldDescriptors.Values.Select(f => f.FieldName));
            Assert.Equal(new[] { "A", "B" }, rd.ForeignKeyDescriptors.Single().FieldDescriptors.Values.Select(f => f.FieldName));
        }

        [Fact]
        public void Database_SerializedWithXmlSerializer_ReadsBackEqual()
        {
            var db = new Database("Demo");
            db.AuxDatas.Add("note");
            db.AddTable(Sample.Parent());
            db.AddTable(Sample.Child());
            db.AddRow(Sample.ParentRow("5", "p"));
            db.AddRow(Sample.ChildRow(1, "5", "c", 1m));
            var serializer = new XmlSerializer(typeof(Database));
            var sw = new StringWriter();
            serializer.Serialize(sw, db);

            var back = (Database)serializer.Deserialize(new StringReader(sw.ToString()));

            Assert.Equal("Demo", back.DBName);
            // AuxDatas, the tables in the order they were added, and both rows must all survive
            // serialization.
            Assert.Equal(new[] { "note" }, back.AuxDatas);
            Assert.Equal(new[] { "Parent", "Child" }, back.Tables.Select(t => t.TableName));
            Assert.Equal(2, back.Rows.Count());
            Sample.AssertSameRow(db.Rows.Last(), back.Rows.Last());
            // This ParentRow has key "5" and another title, and RemoveRow still finds the stored
            // row through it. The stored row is therefore matched by key value and not by object,
            // which leaves one row.
            back.RemoveRow(Sample.ParentRow("5", "other").PrimaryKey);
            Assert.Single(back.Rows);
        }

        [Fact]
        public void IntegrityChecks_PassForWellFormedRowAndDescriptor()
        {
            Assert.True(Sample.Child().CheckStructureIntegrity(false).Result);
            // A null foreign key value still passes the value check.
            Assert.True(Sample.ChildRow(1, null, "c", 1m).CheckValuesIntegrity(false).Result);
            // The row the second constructor fills with default values passes too.
            RowDescriptor rd = Sample.Child();
            // The second constructor takes only a key, here Id 3, and the descriptor.
            Assert.True(new Row(new PrimaryKey(rd.PrimaryKeyDescriptor, 3), rd).CheckValuesIntegrity(false).Result);
        }

        [Fact]
        public void IntegrityChecks_FailForBrokenRules()
        {
            RowDescriptor rd = Sample.Child();
            // A second primary key.
            rd.AddRelation(new PrimaryKeyDescriptor("Child", Sample.Keyed(new FieldDescriptor(typeof(int), "Other")), "Child_PK2"));
            Assert.False(rd.CheckStructureIntegrity(false).Result);

            // A relation of another table.
            RowDescriptor foreign = Sample.Child();
            // The relation's table "Elsewhere" differs from the descriptor's table "Child".
            foreign.AddRelation(new ForeignKeyDescriptor("Elsewhere", Sample.Keyed(new FieldDescriptor(typeof(int), "X")), "Parent",
                Sample.Keyed(new FieldDescriptor(typeof(int), "Id")), "FK_X"));
            Assert.False(foreign.CheckStructureIntegrity(false).Result);

            // A foreign key whose fields aren't paired with related fields.
            var unpaired = new ForeignKeyDescriptor("Child", Sample.Keyed(new FieldDescriptor(typeof(int), "A"), new FieldDescriptor(typeof(int), "B")), "Parent",
                Sample.Keyed(new FieldDescriptor(typeof(int), "Id")), "FK_AB");
            Assert.False(unpaired.CheckStructureIntegrity(false).Result);

            // A field without a name, and a value that isn't of its field's type.
            Assert.False(new FieldDescriptor(typeof(int), "").CheckStructureIntegrity(false).Result);
            Row row = Sample.ChildRow(1, "2", "c", 1m);
            row["Small"] = "not a number";
            CheckIntegrityResult res = row.CheckValuesIntegrity(false);
            Assert.False(res.Result);
            // The inner result's reason names the offending field, Small.
            Assert.Contains("Small", res.InnerResult.Reason);
        }
    }
}
