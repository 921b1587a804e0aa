/*
 * Builds a row's foreign key from field dictionaries, from positional lists, or from a descriptor
 * with a flat value list. It derives its descriptor on demand for checks, equality and hashing.
 * Both field dictionaries are keyed by position, so local position k pairs with related position
 * k. In XML the table, name and related table are attributes, and the two field sets sit under
 * Fields and RelatedFields wrappers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DynORM.Interfaces;

namespace DynORM.ValueObjects
{
    /// <summary>
    /// The foreign key values of one row: the local fields and the referenced fields they point
    /// at. Two foreign keys are equal when their descriptors are, so an edited key still pairs
    /// with the stored one.
    /// </summary>
    public class ForeignKey : IForeignKey
    {
        public const string FieldsTag = "Fields";
        public const string RelatedFieldsTag = "RelatedFields";

        private readonly string tableName;
        private readonly string name;
        private readonly string relatedTableName;
        private readonly IDictionary<int, IField> fields;
        private readonly IDictionary<int, IField> relatedFields;

        public ForeignKey(string tableName, IDictionary<int, IField> fields, string relatedTableName, IDictionary<int, IField> relatedFields, string name)
        {
            this.tableName = tableName;
            this.name = name;
            this.relatedTableName = relatedTableName;
            // Null dictionaries become empty ones, so Fields and RelatedFields never return null.
            this.fields = fields ?? new Dictionary<int, IField>();
            this.relatedFields = relatedFields ?? new Dictionary<int, IField>();
        }

        /// <summary>
        /// The fields in order take the positions 0, 1, 2..., and so do the related fields.
        /// </summary>
        public ForeignKey(string tableName, IEnumerable<IField> fields, string relatedTableName, IEnumerable<IField> relatedFields, string name = null)
            : this(tableName, PrimaryKey.Positions(fields), relatedTableName, PrimaryKey.Positions(relatedFields), name)
        {
        }

        /// <summary>
        /// Two values for each field: first the local fields' values, then the related fields'
        /// values, each in ascending order of the fields' positions.
        /// </summary>
        public ForeignKey(IForeignKeyDescriptor fkd, IEnumerable<object> values)
            : this(fkd, values.ToList())
        {
        }

        /// <summary>
        /// Local values come first, so related filling starts at the local count. For example, with
        /// two local columns, values[0] and values[1] fill the local fields and values[2] and
        /// values[3] fill the related ones.
        /// </summary>
        private ForeignKey(IForeignKeyDescriptor fkd, IList<object> values)
            : this(fkd.TableName, PrimaryKey.Fill(fkd.FieldDescriptors, values, 0), fkd.RelatedTableName,
                  PrimaryKey.Fill(fkd.RelatedFieldDescriptors, values, fkd.FieldDescriptors.Count), fkd.Name)
        {
        }

        public string Name { get { return name; } }
        public string TableName { get { return tableName; } }
        public RelationType RelationType { get { return RelationType.ForeignKey; } }
        public IDictionary<int, IField> Fields { get { return fields; } }
        public string RelatedTableName { get { return relatedTableName; } }
        public IDictionary<int, IField> RelatedFields { get { return relatedFields; } }

        /// <summary>
        /// Checks the structure and the local values; the related side may hold placeholders.
        /// </summary>
        public CheckIntegrityResult CheckValuesIntegrity(bool usePredefinedConvention = false)
        {
            // The structure is checked first, on a descriptor rebuilt from the current fields, and
            // a structural failure is returned unchanged.
            CheckIntegrityResult res = GetDescriptor().CheckStructureIntegrity(usePredefinedConvention);
            if (!res.Result)
                return res;
            return KeyedItems.CheckValues(name, fields.Values);
        }

        public IORMObjectDescriptor GetDescriptor()
        {
            // A new descriptor is built on every call from both dictionaries' current contents, so
            // each equality test or hash builds one afresh.
            return new ForeignKeyDescriptor(tableName, KeyedItems.Descriptors(fields), relatedTableName, KeyedItems.Descriptors(relatedFields), name);
        }

        #region Equality

        public static bool operator ==(ForeignKey a, ForeignKey b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
            // Field values play no part, because descriptors hold only names, types and options;
            // keys that differ only in their values are equal.
            return (ForeignKeyDescriptor)a.GetDescriptor() == (ForeignKeyDescriptor)b.GetDescriptor();
        }

        public static bool operator !=(ForeignKey a, ForeignKey b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj as ForeignKey;
        }

        public override int GetHashCode()
        {
            // Hashes the descriptor as well, so equal keys always have equal hashes.
            return GetDescriptor().GetHashCode();
        }

        #endregion

        #region XML

        public static ForeignKey CreateFromXml(XmlReader reader)
        {
            // The attribute names are shared with the descriptor classes, so key XML and
            // descriptor XML use the same names.
            string table = XmlAux.Attr(reader, PrimaryKeyDescriptor.TableNameAttr);
            string fkName = XmlAux.Attr(reader, PrimaryKeyDescriptor.NameAttr);
            string relTable = XmlAux.Attr(reader, ForeignKeyDescriptor.RelatedTableNameAttr);
            var fields = new Dictionary<int, IField>();
            var relFields = new Dictionary<int, IField>();
            // Each Field element goes to relFields when its wrapper is RelatedFields and to fields
            // otherwise, under its stored key; a repeated key within one set makes Add throw.
            KeyedItems.Read(reader, "Field", (wrapper, key, r) =>
                (KeyedItems.SameName(wrapper, RelatedFieldsTag) ? relFields : fields).Add(key, Field.CreateFromXml(r)));
            return new ForeignKey(table, fields, relTable, relFields, fkName);
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString(PrimaryKeyDescriptor.TableNameAttr, tableName);
            writer.WriteAttributeString(PrimaryKeyDescriptor.NameAttr, name);
            writer.WriteAttributeString(ForeignKeyDescriptor.RelatedTableNameAttr, relatedTableName);
            // Local fields are written before related ones, each set under its own wrapper, which
            // CreateFromXml tells apart by name.
            KeyedItems.WriteFields(writer, FieldsTag, fields);
            KeyedItems.WriteFields(writer, RelatedFieldsTag, relatedFields);
        }

        #endregion
    }
}
