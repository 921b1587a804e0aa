/*
 * Shared helpers for the key types and key descriptors, which keep columns or values in
 * dictionaries keyed by position. They provide case-insensitive name comparison and hashing, and
 * position-wise equality of descriptor sets and value sets. They also run the common integrity
 * checks, which return the first failure found. For XML, the write methods emit items sorted by
 * position, each with a Key attribute. Read walks the element's content, collects the items
 * whether or not a wrapper holds them, and reports which wrapper each sits under.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DynORM.Interfaces;

namespace DynORM.ValueObjects
{
    /// <summary>
    /// The keyed field sets that keys and their descriptors hold: comparison, integrity and XML.
    /// </summary>
    internal static class KeyedItems
    {
        public static bool SameName(string a, string b)
        {
            // string.Compare treats two nulls as equal, and treats a null against any other string
            // as different.
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase) == 0;
        }

        public static int NameHash(string name)
        {
            // A null name hashes like an empty string. Upper-casing makes "Id" and "ID" hash
            // alike, to agree with SameName.
            return (name ?? string.Empty).ToUpperInvariant().GetHashCode();
        }

        /// <summary>
        /// Two columns are the same when their names match without regard to case and their types
        /// are the same.
        /// </summary>
        public static bool SameField(IFieldDescriptor a, IFieldDescriptor b)
        {
            return SameName(a.FieldName, b.FieldName) && a.FieldType == b.FieldType;
        }

        public static bool DescriptorsEqual(IDictionary<int, IFieldDescriptor> a, IDictionary<int, IFieldDescriptor> b)
        {
            // The count check, plus each key of a finding an equal field in b, means both hold the
            // same positions. Order by position matters: {0: A, 1: B} is not equal to {0: B, 1:
            // A}.
            if (a.Count != b.Count) return false;
            foreach (var kv in a)
            {
                IFieldDescriptor other;
                if (!b.TryGetValue(kv.Key, out other) || !SameField(kv.Value, other))
                    return false;
            }
            return true;
        }

        public static bool ValuesEqual(IDictionary<int, IField> a, IDictionary<int, IField> b)
        {
            if (a.Count != b.Count) return false;
            foreach (var kv in a)
            {
                IField other;
                // Object.Equals treats two nulls as equal, and otherwise uses the value's own
                // Equals. So a boxed Int32 5 and an Int64 5 are different values. Field types are
                // not compared here.
                if (!b.TryGetValue(kv.Key, out other) || !SameName(kv.Value.FieldName, other.FieldName) || !Equals(kv.Value.FieldValue, other.FieldValue))
                    return false;
            }
            return true;
        }

        public static IDictionary<int, IFieldDescriptor> Descriptors(IDictionary<int, IField> fields)
        {
            // Each field's descriptor keeps the position of its field.
            return fields.ToDictionary(kv => kv.Key, kv => (IFieldDescriptor)kv.Value.GetDescriptor());
        }

        /// <summary>
        /// Checks what every relation descriptor must have: a table and sound fields. A key's name
        /// names its constraint when a table is created; a key of values may have none.
        /// </summary>
        public static CheckIntegrityResult CheckRelation(string kind, string tableName, string name, IDictionary<int, IFieldDescriptor> fields)
        {
            // The checks run in order and return the first failure; name is used only in the
            // messages.
            if (string.IsNullOrEmpty(tableName))
                return new CheckIntegrityResult(false, kind + " has no TableName.");
            if (fields == null || fields.Count == 0)
                return new CheckIntegrityResult(false, kind + " " + name + " has no fields.");
            foreach (var fd in fields.Values)
                if (!fd.CheckStructureIntegrity(false).Result)
                    return new CheckIntegrityResult(false, "A FieldDescriptor of " + kind + " " + name + " failed its integrity check. See inner CheckIntegrityResult.", fd.CheckStructureIntegrity(false));
            return new CheckIntegrityResult(true, string.Empty);
        }

        public static CheckIntegrityResult CheckValues(string name, IEnumerable<IField> fields)
        {
            foreach (var f in fields)
                if (!f.CheckValuesIntegrity(false).Result)
                    return new CheckIntegrityResult(false, "A field of relation " + name + " failed its integrity check. See inner CheckIntegrityResult.", f.CheckValuesIntegrity(false));
            return new CheckIntegrityResult(true, string.Empty);
        }

        public static void WriteDescriptors(XmlWriter writer, string wrapper, IDictionary<int, IFieldDescriptor> items)
        {
            if (wrapper != null) writer.WriteStartElement(wrapper);
            // Writing in order of position keeps the output stable whatever the dictionary's
            // order. The Key attribute keeps gaps, so positions 0 and 2 read back as 0 and 2, not
            // 0 and 1.
            foreach (var kv in items.OrderBy(kv => kv.Key))
            {
                writer.WriteStartElement("FieldDescriptor");
                writer.WriteAttributeString(XmlAux.KeyAttr, kv.Key.ToString());
                // Descriptors of other IFieldDescriptor implementations are first copied into a
                // FieldDescriptor, which knows how to write itself.
                ToConcrete(kv.Value).WriteXml(writer);
                writer.WriteEndElement();
            }
            if (wrapper != null) writer.WriteEndElement();
        }

        public static void WriteFields(XmlWriter writer, string wrapper, IDictionary<int, IField> items)
        {
            if (wrapper != null) writer.WriteStartElement(wrapper);
            foreach (var kv in items.OrderBy(kv => kv.Key))
            {
                writer.WriteStartElement("Field");
                writer.WriteAttributeString(XmlAux.KeyAttr, kv.Key.ToString());
                (kv.Value as Field ?? new Field((IFieldDescriptor)kv.Value.GetDescriptor(), kv.Value.FieldValue)).WriteXml(writer);
                writer.WriteEndElement();
            }
            if (wrapper != null) writer.WriteEndElement();
        }

        private static FieldDescriptor ToConcrete(IFieldDescriptor fd)
        {
            // Returns the same object when it is already a FieldDescriptor; otherwise builds one
            // from its type, name and attributes.
            return fd as FieldDescriptor ?? new FieldDescriptor(fd.FieldType, fd.FieldName, fd.Attributes);
        }

        /// <summary>
        /// Reads the items named itemName inside the element the reader is on,
        /// each filed under the wrapper element that holds it (null when it stands directly in
        /// the element). The reader ends on the element's end tag.
        /// </summary>
        public static void Read(XmlReader reader, string itemName, Action<string, int, XmlReader> onItem)
        {
            // An empty element has no content and no end tag, so nothing is read, and the reader
            // stays on it.
            if (reader.IsEmptyElement) return;
            // The containing element's end tag comes back at this same depth, and reaching it ends
            // the walk.
            int depth = reader.Depth;
            string wrapper = null;
            int position = 0;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    // Any deeper end tag clears the wrapper, so items read after it count as
                    // standing directly in the element.
                    if (reader.Depth == depth) return;
                    wrapper = null;
                }
                else if (reader.NodeType == XmlNodeType.Element)
                {
                    if (SameName(reader.Name, itemName))
                    {
                        string key = XmlAux.Attr(reader, XmlAux.KeyAttr);
                        // Without a Key attribute, an item takes its order among the items since
                        // the last wrapper opened; three such items under one wrapper get 0, 1 and
                        // 2. A Key that is not an integer makes int.Parse throw.
                        onItem(wrapper, key == null ? position : int.Parse(key), reader);
                        position++;
                    }
                    else if (!reader.IsEmptyElement)
                    {
                        // A non-empty element that is not an item becomes the wrapper, and
                        // counting restarts at 0. Empty non-item elements are skipped.
                        wrapper = reader.Name;
                        position = 0;
                    }
                }
            }
        }
    }
}
