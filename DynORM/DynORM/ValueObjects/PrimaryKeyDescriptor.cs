/*
 * Describes a table's primary key as its columns keyed by position, with the table and constraint
 * names. The integrity check is the shared relation rule: a table name and at least one sound
 * column. Equality compares the table name and the columns by position, name and type. The XML
 * form writes the columns directly inside the caller's element, and CreateFromXml reads them back
 * by their Key attributes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DynORM.Interfaces;

namespace DynORM.ValueObjects
{
    /// <summary>
    /// A table's primary key: its columns keyed by position. A table has one primary key, so two
    /// descriptors are equal when they name the same table and the same columns; the constraint's
    /// name is left out (MySQL names every primary key PRIMARY).
    /// </summary>
    public class PrimaryKeyDescriptor : IPrimaryKeyDescriptor
    {
        /// <summary>
        /// These attribute names are shared by ForeignKeyDescriptor and PrimaryKey, so all the key
        /// types read and write the same attributes.
        /// </summary>
        public const string TableNameAttr = "TableName";
        public const string NameAttr = "Name";

        private readonly string tableName;
        private readonly string name;
        private readonly IDictionary<int, IFieldDescriptor> fieldDescriptors;

        public PrimaryKeyDescriptor(string tableName, IDictionary<int, IFieldDescriptor> fieldDescriptors, string name)
        {
            this.tableName = tableName;
            this.name = name;
            // A null column set becomes empty, and the descriptor then fails
            // CheckStructureIntegrity for having no fields.
            this.fieldDescriptors = fieldDescriptors ?? new Dictionary<int, IFieldDescriptor>();
        }

        public string Name { get { return name; } }
        public string TableName { get { return tableName; } }
        public RelationType RelationType { get { return RelationType.PrimaryKey; } }
        public IDictionary<int, IFieldDescriptor> FieldDescriptors { get { return fieldDescriptors; } }

        public CheckIntegrityResult CheckStructureIntegrity(bool usePredefinedConvention = false)
        {
            return KeyedItems.CheckRelation("PrimaryKeyDescriptor", tableName, name, fieldDescriptors);
        }

        #region Equality

        public static bool operator ==(PrimaryKeyDescriptor a, PrimaryKeyDescriptor b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
            // Columns must match position by position, in both name (ignoring case) and type.
            return KeyedItems.SameName(a.tableName, b.tableName) && KeyedItems.DescriptorsEqual(a.fieldDescriptors, b.fieldDescriptors);
        }

        public static bool operator !=(PrimaryKeyDescriptor a, PrimaryKeyDescriptor b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj as PrimaryKeyDescriptor;
        }

        public override int GetHashCode()
        {
            // The column count keeps the hash consistent with equality, because equal descriptors
            // have equal counts; the column names are not hashed.
            return KeyedItems.NameHash(tableName) ^ fieldDescriptors.Count;
        }

        #endregion

        #region XML

        public static PrimaryKeyDescriptor CreateFromXml(XmlReader reader)
        {
            string table = XmlAux.Attr(reader, TableNameAttr);
            string pkName = XmlAux.Attr(reader, NameAttr);
            var fds = new Dictionary<int, IFieldDescriptor>();
            // The wrapper is ignored, so FieldDescriptor elements under any wrapper or none are
            // collected. A repeated position makes Add throw.
            KeyedItems.Read(reader, "FieldDescriptor", (wrapper, key, r) => fds.Add(key, FieldDescriptor.CreateFromXml(r)));
            return new PrimaryKeyDescriptor(table, fds, pkName);
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString(TableNameAttr, tableName);
            writer.WriteAttributeString(NameAttr, name);
            // The null wrapper writes the FieldDescriptor elements straight into the caller's open
            // element.
            KeyedItems.WriteDescriptors(writer, null, fieldDescriptors);
        }

        #endregion
    }
}
