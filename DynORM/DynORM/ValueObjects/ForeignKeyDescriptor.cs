/*
 * Describes a foreign key as two sets of columns keyed by position: the local table's and the
 * related table's, plus both table names and the constraint's name. CheckStructureIntegrity runs
 * the shared KeyedItems checks on each side and requires the positions to pair one to one.
 * Equality compares the three names without regard to case and both column sets by position, name
 * and type. The hash uses only the names. The XML form writes the two sets under separate wrapper
 * elements, and CreateFromXml sorts items back into the right set by the wrapper that holds them.
 */
using System.Collections.Generic;
using System.Xml;
using DynORM.Interfaces;

namespace DynORM.ValueObjects
{
    /// <summary>
    /// A foreign key of TableName referencing RelatedTableName: local column k pairs with related
    /// column k. Descriptors are equal when their tables, names and both column sets are.
    /// </summary>
    public class ForeignKeyDescriptor : IForeignKeyDescriptor
    {
        /// <summary>
        /// Middle part of the column names the business-object mapper gives foreign key columns
        /// ({child}_{parent}_{this}_{ord}_{key}).
        /// </summary>
        public const string PredefinedFieldNameForForeignIDs = "FID";

        public const string RelatedTableNameAttr = "RelatedTableName";
        public const string FieldsTag = "FieldDescriptors";
        /// <summary>
        /// CreateFromXml puts an item in the related set only when its wrapper matches
        /// RelatedFieldsTag; items under FieldsTag, under any other wrapper or under none go to the
        /// local set.
        /// </summary>
        public const string RelatedFieldsTag = "RelatedFieldDescriptors";

        private readonly string tableName;
        private readonly string name;
        private readonly string relatedTableName;
        private readonly IDictionary<int, IFieldDescriptor> fieldDescriptors;
        private readonly IDictionary<int, IFieldDescriptor> relatedFieldDescriptors;

        public ForeignKeyDescriptor(string tableName, IDictionary<int, IFieldDescriptor> fieldDescriptors,
            string relatedTableName, IDictionary<int, IFieldDescriptor> relatedFieldDescriptors, string name)
        {
            this.tableName = tableName;
            this.name = name;
            this.relatedTableName = relatedTableName;
            // A null column set becomes an empty dictionary, so counting and iterating need no
            // null checks; such a descriptor then fails CheckStructureIntegrity for having no
            // fields.
            this.fieldDescriptors = fieldDescriptors ?? new Dictionary<int, IFieldDescriptor>();
            this.relatedFieldDescriptors = relatedFieldDescriptors ?? new Dictionary<int, IFieldDescriptor>();
        }

        public string Name { get { return name; } }
        public string TableName { get { return tableName; } }
        public RelationType RelationType { get { return RelationType.ForeignKey; } }
        public IDictionary<int, IFieldDescriptor> FieldDescriptors { get { return fieldDescriptors; } }
        public string RelatedTableName { get { return relatedTableName; } }
        public IDictionary<int, IFieldDescriptor> RelatedFieldDescriptors { get { return relatedFieldDescriptors; } }

        /// <summary>
        /// Beside the rules of every key: a related table, and one related column for each local one.
        /// </summary>
        public CheckIntegrityResult CheckStructureIntegrity(bool usePredefinedConvention = false)
        {
            // The local side is checked first (table name, at least one field, each field sound),
            // and its failure is returned unchanged.
            CheckIntegrityResult res = KeyedItems.CheckRelation("ForeignKeyDescriptor", tableName, name, fieldDescriptors);
            if (!res.Result)
                return res;
            if (string.IsNullOrEmpty(relatedTableName))
                return new CheckIntegrityResult(false, "ForeignKeyDescriptor " + name + " has no RelatedTableName.");
            // Equal counts plus every local position being present on the related side means both
            // sets hold exactly the same positions. For example, local {0, 1} against related {0,
            // 2} has equal counts, but position 1 is missing, so the check fails.
            if (relatedFieldDescriptors.Count != fieldDescriptors.Count)
                return new CheckIntegrityResult(false, "ForeignKeyDescriptor " + name + " doesn't pair each field with one related field.");
            foreach (int key in fieldDescriptors.Keys)
                if (!relatedFieldDescriptors.ContainsKey(key))
                    return new CheckIntegrityResult(false, "ForeignKeyDescriptor " + name + " doesn't pair each field with one related field.");
            // The related columns pass the same relation rules, checked under relatedTableName.
            return KeyedItems.CheckRelation("ForeignKeyDescriptor", relatedTableName, name, relatedFieldDescriptors);
        }

        #region Equality

        public static bool operator ==(ForeignKeyDescriptor a, ForeignKeyDescriptor b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
            // Unlike the primary key's descriptor, the constraint name takes part in equality, so
            // two keys over the same columns with different names differ.
            return KeyedItems.SameName(a.tableName, b.tableName) && KeyedItems.SameName(a.name, b.name)
                && KeyedItems.SameName(a.relatedTableName, b.relatedTableName)
                && KeyedItems.DescriptorsEqual(a.fieldDescriptors, b.fieldDescriptors)
                && KeyedItems.DescriptorsEqual(a.relatedFieldDescriptors, b.relatedFieldDescriptors);
        }

        public static bool operator !=(ForeignKeyDescriptor a, ForeignKeyDescriptor b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj as ForeignKeyDescriptor;
        }

        public override int GetHashCode()
        {
            // Only the three names feed the hash. Descriptors that are equal have equal names
            // apart from case, and NameHash upper-cases them, so they hash alike. A null name
            // hashes as an empty string.
            return KeyedItems.NameHash(tableName) ^ KeyedItems.NameHash(name) ^ KeyedItems.NameHash(relatedTableName);
        }

        #endregion

        #region XML

        public static ForeignKeyDescriptor CreateFromXml(XmlReader reader)
        {
            string table = XmlAux.Attr(reader, PrimaryKeyDescriptor.TableNameAttr);
            string fkName = XmlAux.Attr(reader, PrimaryKeyDescriptor.NameAttr);
            string relTable = XmlAux.Attr(reader, RelatedTableNameAttr);
            var fds = new Dictionary<int, IFieldDescriptor>();
            var relFds = new Dictionary<int, IFieldDescriptor>();
            // Read reports each FieldDescriptor element with its position, taken from its Key
            // attribute or from its order within its wrapper. A position repeated within one set
            // makes Dictionary.Add throw.
            KeyedItems.Read(reader, "FieldDescriptor", (wrapper, key, r) =>
                (KeyedItems.SameName(wrapper, RelatedFieldsTag) ? relFds : fds).Add(key, FieldDescriptor.CreateFromXml(r)));
            return new ForeignKeyDescriptor(table, fds, relTable, relFds, fkName);
        }

        public void WriteXml(XmlWriter writer)
        {
            // The attributes go first, while the writer is still inside the caller's open start
            // tag; an XmlWriter refuses attributes once child elements have been written.
            writer.WriteAttributeString(PrimaryKeyDescriptor.TableNameAttr, tableName);
            writer.WriteAttributeString(PrimaryKeyDescriptor.NameAttr, name);
            writer.WriteAttributeString(RelatedTableNameAttr, relatedTableName);
            KeyedItems.WriteDescriptors(writer, FieldsTag, fieldDescriptors);
            KeyedItems.WriteDescriptors(writer, RelatedFieldsTag, relatedFieldDescriptors);
        }

        #endregion
    }
}
