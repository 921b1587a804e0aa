/*
 * Holds one row's key values as fields keyed by position, with the table and constraint names. The
 * constructors build that dictionary from one of three things: a ready dictionary, a sequence
 * numbered from 0, or a descriptor plus plain values. GetDescriptor derives a PrimaryKeyDescriptor
 * from the fields. CheckValuesIntegrity checks that structure first, then each field's values.
 * Equality and the hash look at the table name and the values by position; the hash uses the
 * values without their names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DynORM.Interfaces;

namespace DynORM.ValueObjects
{
    /// <summary>
    /// The key values of one row. Keys are equal when they name the same table and hold equal
    /// values under the same positions, so a key built anew finds its row.
    /// </summary>
    public class PrimaryKey : IPrimaryKey
    {
        private readonly string tableName;
        private readonly string name;
        private readonly IDictionary<int, IField> fields;

        public PrimaryKey(string tableName, IDictionary<int, IField> fields, string name)
        {
            this.tableName = tableName;
            this.name = name;
            this.fields = fields ?? new Dictionary<int, IField>();
        }

        /// <summary>
        /// The fields in order take the positions 0, 1, 2...
        /// </summary>
        public PrimaryKey(string tableName, IEnumerable<IField> fields, string name = null)
            : this(tableName, Positions(fields), name)
        {
        }

        internal static IDictionary<int, IField> Positions(IEnumerable<IField> fields)
        {
            // The index that Select supplies becomes the position, so fields [a, b] become {0: a,
            // 1: b}.
            return fields.Select((f, i) => new KeyValuePair<int, IField>(i, f)).ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        /// <summary>
        /// One value for each key field, in ascending order of the fields' positions.
        /// </summary>
        public PrimaryKey(IPrimaryKeyDescriptor pkd, params object[] values)
            : this(pkd.TableName, Fill(pkd.FieldDescriptors, values, 0), pkd.Name)
        {
        }

        internal static IDictionary<int, IField> Fill(IDictionary<int, IFieldDescriptor> fds, IList<object> values, int start)
        {
            var res = new Dictionary<int, IField>();
            int i = start;
            // Values go to the descriptors in ascending position, starting at values[start]. For
            // example, descriptors at 2 and 5 with the values ["x"] give 2 → "x" and 5 → null.
            // Values beyond the descriptors are ignored.
            foreach (var kv in fds.OrderBy(kv => kv.Key))
                res.Add(kv.Key, new Field(kv.Value, i < values.Count ? values[i++] : null));
            return res;
        }

        public string Name { get { return name; } }
        public string TableName { get { return tableName; } }
        public RelationType RelationType { get { return RelationType.PrimaryKey; } }
        public IDictionary<int, IField> Fields { get { return fields; } }

        public CheckIntegrityResult CheckValuesIntegrity(bool usePredefinedConvention = false)
        {
            // The structure check comes first, so a key with no table or no fields fails before
            // any value is looked at.
            CheckIntegrityResult res = GetDescriptor().CheckStructureIntegrity(usePredefinedConvention);
            if (!res.Result)
                return res;
            return KeyedItems.CheckValues(name, fields.Values);
        }

        public IORMObjectDescriptor GetDescriptor()
        {
            return new PrimaryKeyDescriptor(tableName, KeyedItems.Descriptors(fields), name);
        }

        #region Equality

        public static bool operator ==(PrimaryKey a, PrimaryKey b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
            // The constraint name is not compared, so a key built without a name still equals the
            // one read with its row.
            return KeyedItems.SameName(a.tableName, b.tableName) && KeyedItems.ValuesEqual(a.fields, b.fields);
        }

        public static bool operator !=(PrimaryKey a, PrimaryKey b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj as PrimaryKey;
        }

        public override int GetHashCode()
        {
            int hash = KeyedItems.NameHash(tableName);
            foreach (var kv in fields)
                hash ^= kv.Key.GetHashCode() ^ (kv.Value.FieldValue == null ? 0 : kv.Value.FieldValue.GetHashCode());
            return hash;
        }

        #endregion

        #region XML

        public static PrimaryKey CreateFromXml(XmlReader reader)
        {
            string table = XmlAux.Attr(reader, PrimaryKeyDescriptor.TableNameAttr);
            string pkName = XmlAux.Attr(reader, PrimaryKeyDescriptor.NameAttr);
            var fields = new Dictionary<int, IField>();
            // The wrapper is ignored, so every Field element in the content is collected. A
            // repeated position makes Add throw.
            KeyedItems.Read(reader, "Field", (wrapper, key, r) => fields.Add(key, Field.CreateFromXml(r)));
            return new PrimaryKey(table, fields, pkName);
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString(PrimaryKeyDescriptor.TableNameAttr, tableName);
            writer.WriteAttributeString(PrimaryKeyDescriptor.NameAttr, name);
            // Without a wrapper, the Field elements sit directly inside the caller's element,
            // which is where CreateFromXml's Read expects them.
            KeyedItems.WriteFields(writer, null, fields);
        }

        #endregion
    }
}
