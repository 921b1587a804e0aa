/*
 * Describes a table row's structure: a table name, a list of standalone field descriptors, and a
 * list of relation descriptors, each relation carrying its own fields. Lookups search relation
 * fields before standalone fields, comparing names without regard to case. Two renaming passes add
 * "_n" suffixes to duplicate relation or field names, and swap affected relations for new
 * descriptors built by AuxRelation. XML output writes the table name attribute, the primary key, a
 * foreign-key wrapper and a field wrapper. Two readers parse that shape back, one filling an
 * existing instance and one building a new instance through the public constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Xml;
using DynORM.Interfaces;
using DynORM.ValueObjects;

namespace DynORM.ReferenceObjects
{
    [XmlRoot(ElementName = "RowDescriptor")]
    public class RowDescriptor : IRowDescriptor, IORMObjectDescriptor, IXmlSerializable
    {
        /// <summary>
        /// Element and attribute names shared by WriteXml and both readers; the readers match them
        /// with OrdinalIgnoreCase, so "tablename" is read as well.
        /// </summary>
        public const string RowDescriptorTag = "RowDescriptor";
        public const string RowDescriptorTableNameAttr = "TableName";
        public const string RowDescriptorForeignKeysTag = "ForeignKeyDescriptors";
        public const string RowDescriptorFieldsTag = "FieldDescriptors";
        
        /// <summary>
        /// Set by a constructor or by ReadXml, and compared without regard to case by
        /// CheckStructureIntegrity.
        /// </summary>
        private string tableName;
        public string TableName
        {
            get { return tableName; }
        }

        public IPrimaryKeyDescriptor PrimaryKeyDescriptor
        {
            // Takes the first relation whose RelationType is PrimaryKey and returns null when
            // there is none; if several exist, only the first is seen here.
            get { return (IPrimaryKeyDescriptor)relationDescriptors.FirstOrDefault(r => r.RelationType == RelationType.PrimaryKey); }
        }

        /// <summary>
        /// Relations are added before fields, each through AddRelation/AddField, so the items end
        /// up in this instance's own lists rather than in the passed collections.
        /// </summary>
        public RowDescriptor(string tableName, IEnumerable<IFieldDescriptor> fieldDescriptors, IEnumerable<IRelationDescriptor> relationDescriptors)
            : this(tableName)
        {
            foreach (IRelationDescriptor r in relationDescriptors)
                AddRelation(r);

            foreach (IFieldDescriptor f in fieldDescriptors)
                AddField(f);
        }

        /// <summary>
        /// Field initializers run before any constructor body even though they appear after the
        /// constructor in source, so these lists already exist when the constructor above calls
        /// AddRelation and AddField.
        /// </summary>
        private List<IFieldDescriptor> fieldDescriptors = new List<IFieldDescriptor>();
        private List<IRelationDescriptor> relationDescriptors = new List<IRelationDescriptor>();

        public RowDescriptor(string tableName)
        {
            this.tableName = tableName;
        }

        /// <summary>
        /// Leaves tableName null and both lists empty; ReadXml is the code that fills such an
        /// instance.
        /// </summary>
        private RowDescriptor()
        {

        }

        /// <summary>
        /// Exposes the backing list itself, so adding or removing while a caller enumerates it
        /// throws InvalidOperationException.
        /// </summary>
        public IEnumerable<IRelationDescriptor> RelationDescriptors
        {
            get { return relationDescriptors; }
        }

        public IEnumerable<IForeignKeyDescriptor> ForeignKeyDescriptors
        {
            get
            {
                // Filtered each time the property is read, so it reflects relations added or
                // removed later.
                return relationDescriptors.Where(rd => rd.RelationType == RelationType.ForeignKey).Cast<IForeignKeyDescriptor>();
            }
        }

        public void AddRelation(IRelationDescriptor relationDescriptor)
        {
            relationDescriptors.Add(relationDescriptor);
        }

        public void RemoveRelation(IRelationDescriptor relationDescriptor)
        {
            // List.Remove drops only the first equal item and does nothing when the relation is
            // absent.
            relationDescriptors.Remove(relationDescriptor);
        }

        public IEnumerable<IFieldDescriptor> FieldDescriptors
        {
            get
            {
                return fieldDescriptors;
            }
        }

        public void AddField(IFieldDescriptor fieldDescriptor)
        {
            fieldDescriptors.Add(fieldDescriptor);
        }

        public void RemoveField(IFieldDescriptor fieldDescriptor)
        {
            fieldDescriptors.Remove(fieldDescriptor);
        }

        /// <summary>
        /// Relations are searched in list order before the standalone fields, so a relation field
        /// wins over a standalone field of the same name, e.g. "ID" in the primary key beats a
        /// standalone "id".
        /// </summary>
        public IFieldDescriptor GetField(string fieldName)
        {
            IFieldDescriptor res = null;
            foreach (IRelationDescriptor rel in RelationDescriptors)
            {
                // KeyValuePair is a struct, so when nothing matches FirstOrDefault yields a
                // default pair whose Value is null and the loop moves on instead of throwing.
                res = rel.FieldDescriptors.Where(kv => string.Compare(kv.Value.FieldName, fieldName, StringComparison.OrdinalIgnoreCase) == 0).FirstOrDefault().Value;
                if (res != null)
                    return res;
            }

            res = fieldDescriptors.Find(match => string.Compare(match.FieldName, fieldName, StringComparison.OrdinalIgnoreCase) == 0);
            if (res != null)
                return res;

            return null;
        }

        /// <summary>
        /// True exactly when GetField finds a field by the same case-insensitive rule.
        /// </summary>
        public bool ContainsField(string fieldName)
        {
            if (GetField(fieldName) != null)
                return true;

            return false;
        }

        /// <summary>
        /// Checks run in order and the first failure is returned: each relation's own check, at
        /// most one primary key, every relation's table name, then each standalone field's own
        /// check; empty lists pass with the initial success result.
        /// </summary>
        public CheckIntegrityResult CheckStructureIntegrity(bool usePredefinedConvention)
        {
            CheckIntegrityResult res = new CheckIntegrityResult(true, string.Empty);

            foreach (IRelationDescriptor rd in relationDescriptors)
            {
                if (rd.CheckStructureIntegrity(false) != res)
                {
                    // The failing relation is checked a second time to supply the inner result.
                    return new CheckIntegrityResult(false, "A RelationDescriptor contained in the RowDescriptor failed to pass its integrity check. See inner CheckIntegrityResult.",
                        rd.CheckStructureIntegrity(false));
                }
            }

            if (relationDescriptors.Count(r => r.RelationType == RelationType.PrimaryKey) > 1)
            {
                return new CheckIntegrityResult(false, "RelationDescriptors collection should contain no more than one PrimaryKey.");
            }

            foreach (IRelationDescriptor rd in relationDescriptors)
            {
                // Table names match ignoring case, so "Orders" and "orders" pass.
                if (string.Compare(TableName, rd.TableName, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    return new CheckIntegrityResult(false, "Given relations have values of TableName property which are not corresponding to each other.");
                }
            }

            foreach (IFieldDescriptor fd in fieldDescriptors)
            {
                if (fd.CheckStructureIntegrity(false) != res)
                {
                    return new CheckIntegrityResult(false, "A FieldDescriptor contained in the RowDescriptor failed to pass its integrity check. See inner CheckIntegrityResult.",
                        fd.CheckStructureIntegrity(false));
                }
            }

            return res;
        }

        #region Private methods

        /// <summary>
        /// Returns null when the name does not clash, meaning no rename is needed; otherwise tries
        /// item_1, item_2 and so on until a name is free. Example: "Id" against {"id", "Id_1"}
        /// clashes, "Id_1" is taken, so "Id_2" is returned.
        /// </summary>
        private string GenerateUniqueName(string item, IEnumerable<string> list)
        {
            if (!list.Contains(item, new EqualityComparer()))
                return null;

            // the item is already present in the list
            int counter = 0;
            string res = null;
            // On the first pass res is null, so the original name is tested; later passes test
            // each suffixed candidate.
            while (list.Contains(res ?? item, new EqualityComparer()))
            {
                // "_1"
                res = item + string.Format("_{0}", ++counter);
            }

            return res;
        }

        #endregion

        /// <summary>
        /// Each relation is compared against all others in the list as it is at that moment.
        /// Example: two relations named "FK": index 0 sees {"FK"} and becomes "FK_1"; index 1 then
        /// sees {"FK_1"} and keeps "FK", so the earlier duplicate is the one renamed.
        /// </summary>
        public void InforceRelationNameUniqness()
        {
            // this is a new implementation based on regenerating relation descriptors, this is a serious change because
            // now there can be two different RelationDescriptors instances that share the same FieldDescriptor instances

            for (int i = 0; i < relationDescriptors.Count; i++)
            {
                // collect all other relation desc into a temp list
                List<IRelationDescriptor> otherreldescs = new List<IRelationDescriptor>();
                otherreldescs.AddRange(relationDescriptors);
                // Dropping index i keeps a relation from clashing with its own name.
                otherreldescs.RemoveAt(i);

                var relationNames = otherreldescs.Select(rd => rd.Name);

                string newName = GenerateUniqueName(relationDescriptors[i].Name, relationNames);
                if (newName != null)
                    relationDescriptors[i] = AuxRelation.ChangeRelationDescName(relationDescriptors[i], newName);
            }
        }

        /// <summary>
        /// Works on one flat list of (field, owning relation or null) pairs, standalone fields
        /// first and relation fields after them in relation order, so a clash between a standalone
        /// field and a relation field is resolved the same way as any other. As with relations, the
        /// earlier duplicate is renamed. Example: standalone "Id" and key field "ID": "Id" becomes
        /// "Id_1" and "ID" keeps its name.
        /// </summary>
        public void InforceFieldNameUniqness()
        {
            List<KeyValuePair<IFieldDescriptor, IRelationDescriptor>> all_fields = new List<KeyValuePair<IFieldDescriptor,IRelationDescriptor>>();

            // add fields context free
            foreach (IFieldDescriptor fd in FieldDescriptors)
            {
                all_fields.Add(new KeyValuePair<IFieldDescriptor, IRelationDescriptor>(fd, null));
            }

            // add fields context-full
            foreach (IRelationDescriptor rd in RelationDescriptors)
            {
                foreach (IFieldDescriptor fd in rd.FieldDescriptors.Select(kv => kv.Value))
                {
                    all_fields.Add(new KeyValuePair<IFieldDescriptor, IRelationDescriptor>(fd, rd));
                }
            }

            // Entries are replaced in place as they are renamed, so each later check sees names
            // already changed.
            for (int i = 0; i < all_fields.Count; i++)
            {
                //copy all but the i-th
                List<KeyValuePair<IFieldDescriptor, IRelationDescriptor>> other_fields = new List<KeyValuePair<IFieldDescriptor,IRelationDescriptor>>();
                other_fields.AddRange(all_fields);

                other_fields.RemoveAt(i);

                // now perform check;
                var fieldnames = other_fields.Select(p => p.Key.FieldName);
                // The candidate suffix is checked against every other entry, standalone and
                // relation fields alike.
                string new_name = GenerateUniqueName(all_fields[i].Key.FieldName, fieldnames);

                // The replacement FieldDescriptor is built from the old one's FieldType and the
                // new name only.
                if (new_name != null)
                {
                    // we need to create new field descriptor 
                    IFieldDescriptor new_field_desc = new FieldDescriptor(all_fields[i].Key.FieldType, new_name);

                    // if this field is member of a relation
                    if (all_fields[i].Value != null)
                    {
                        // first remove the old relation instance
                        RemoveRelation(all_fields[i].Value);

                        // now regenerate the appropriate relationdescriptor
                        IRelationDescriptor regenerated_relation_descriptor;
                        // Anything that is not a primary key descriptor is treated as a foreign
                        // key. The rebuilt relation is appended at the end of the relation list,
                        // so relation order can change after renames.
                        if (all_fields[i].Value is IPrimaryKeyDescriptor)
                            regenerated_relation_descriptor = AuxRelation.ChangeFieldDescInRelationDesc((IPrimaryKeyDescriptor)all_fields[i].Value, all_fields[i].Key, new_field_desc);
                        else
                            regenerated_relation_descriptor = AuxRelation.ChangeFieldDescInRelationDesc((IForeignKeyDescriptor)all_fields[i].Value, all_fields[i].Key, new_field_desc);

                        // add the relation back
                        AddRelation(regenerated_relation_descriptor);

                        // every field of the old relation now points at the regenerated one, so a
                        // later rename in the same relation starts from this one
                        IRelationDescriptor old_relation_descriptor = all_fields[i].Value;
                        // Pairs are matched to the old relation by reference. Without this step, a
                        // second rename in the same relation would remove an instance no longer in
                        // the list and rebuild from it, losing the first rename.
                        for (int j = 0; j < all_fields.Count; j++)
                            if (all_fields[j].Value == old_relation_descriptor)
                                all_fields[j] = new KeyValuePair<IFieldDescriptor, IRelationDescriptor>(all_fields[j].Key, regenerated_relation_descriptor);

                        // just in-place change the field
                        all_fields[i] = new KeyValuePair<IFieldDescriptor, IRelationDescriptor>(new_field_desc, regenerated_relation_descriptor);
                    }
                    else 
                    {
                        // remove the context free field descriptor
                        RemoveField(all_fields[i].Key);

                        // add a new context free field descriptor instance
                        AddField(new_field_desc);

                        // just in-place change the field
                        all_fields[i] = new KeyValuePair<IFieldDescriptor, IRelationDescriptor>(new_field_desc, null);
                    }
                }
            }
        }

        /// <summary>
        /// Gives Contains a case-insensitive match, so "Id" and "ID" count as the same name during
        /// the uniqueness passes.
        /// </summary>
        private class EqualityComparer : IEqualityComparer<string>
        {
            public bool Equals(string x, string y)
            {
                if (string.Compare(x, y, StringComparison.OrdinalIgnoreCase) == 0)
                    return true;

                return false;
            }

            public int GetHashCode(string obj)
            {
                return obj.GetHashCode();
            }
        }


        #region IXmlSerializable Members

        /// <summary>
        /// IXmlSerializable implementations return null here.
        /// </summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Walks forward from the current node and appends into this instance's lists without
        /// clearing them. It stops at the RowDescriptor end tag, at an empty RowDescriptor element,
        /// or when input runs out. Wrapper elements and unknown elements are passed over, and item
        /// elements go to their descriptor's CreateFromXml.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            do
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (string.Compare(reader.Name, RowDescriptorTag, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // Read before moving through the attributes, because once the
                                // reader sits on an attribute node IsEmptyElement no longer
                                // describes the element.
                                bool isEmpty = reader.IsEmptyElement;

                                if (reader.HasAttributes)
                                {
                                    while (reader.MoveToNextAttribute())
                                    {
                                        if (string.Compare(reader.Name, RowDescriptorTableNameAttr, StringComparison.OrdinalIgnoreCase) == 0)
                                            tableName = reader.Value;
                                    }
                                }

                                if (isEmpty)
                                    return;
                            }
                            else if (string.Compare(reader.Name, "PrimaryKeyDescriptor", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // The relation's own parser is handed the reader at its start tag.
                                PrimaryKeyDescriptor auxres = DynORM.ValueObjects.PrimaryKeyDescriptor.CreateFromXml(reader);
                                relationDescriptors.Add(auxres);
                            }
                            else if (string.Compare(reader.Name, RowDescriptorForeignKeysTag, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                //pass
                            }
                            else if (string.Compare(reader.Name, "ForeignKeyDescriptor", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                ForeignKeyDescriptor auxres = ForeignKeyDescriptor.CreateFromXml(reader);
                                relationDescriptors.Add(auxres);
                            }
                            else if (string.Compare(reader.Name, RowDescriptorFieldsTag, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                //pass
                            }
                            else if (string.Compare(reader.Name, "FieldDescriptor", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                FieldDescriptor auxres = FieldDescriptor.CreateFromXml(reader);
                                fieldDescriptors.Add(auxres);
                            }

                            break;
                        }
                    // Only the RowDescriptor end tag stops the walk; end tags of wrappers and
                    // items fall through to the next Read.
                    case XmlNodeType.EndElement:
                        {
                            if (string.Compare(reader.Name, RowDescriptorTag, StringComparison.OrdinalIgnoreCase) == 0)
                                return;

                            break;
                        }
                    default:
                        break;
                }
            }
            while (reader.Read());

        }

        /// <summary>
        /// Same walk as ReadXml, but results are collected into locals and a new instance is built
        /// through the public constructor. The table name stays an empty string when the attribute
        /// is missing.
        /// </summary>
        public static RowDescriptor CreateFromXml(XmlReader reader)
        {
            string tableNameTemp = string.Empty;
            List<IRelationDescriptor> relationDescriptorsTemp = new List<IRelationDescriptor>();
            List<IFieldDescriptor> fieldDescriptorsTemp = new List<IFieldDescriptor>();
            do
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (string.Compare(reader.Name, RowDescriptorTag, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                bool isEmpty = reader.IsEmptyElement;

                                if (reader.HasAttributes)
                                {
                                    while (reader.MoveToNextAttribute())
                                    {
                                        if (string.Compare(reader.Name, RowDescriptorTableNameAttr, StringComparison.OrdinalIgnoreCase) == 0)
                                            tableNameTemp = reader.Value;
                                    }
                                }

                                // A self-closing RowDescriptor has no children, so it returns with
                                // only the table name set.
                                if (isEmpty)
                                    return new RowDescriptor(tableNameTemp, fieldDescriptorsTemp, relationDescriptorsTemp);
                            }
                            else if (string.Compare(reader.Name, "PrimaryKeyDescriptor", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                PrimaryKeyDescriptor auxres = DynORM.ValueObjects.PrimaryKeyDescriptor.CreateFromXml(reader);
                                relationDescriptorsTemp.Add(auxres);
                            }
                            else if (string.Compare(reader.Name, RowDescriptorForeignKeysTag, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                //pass
                            }
                            else if (string.Compare(reader.Name, "ForeignKeyDescriptor", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                ForeignKeyDescriptor auxres = ForeignKeyDescriptor.CreateFromXml(reader);
                                relationDescriptorsTemp.Add(auxres);
                            }
                            else if (string.Compare(reader.Name, RowDescriptorFieldsTag, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                //pass
                            }
                            else if (string.Compare(reader.Name, "FieldDescriptor", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                FieldDescriptor auxres = FieldDescriptor.CreateFromXml(reader);
                                fieldDescriptorsTemp.Add(auxres);
                            }

                            break;
                        }
                    case XmlNodeType.EndElement:
                        {
                            if (string.Compare(reader.Name, RowDescriptorTag, StringComparison.OrdinalIgnoreCase) == 0)
                                return new RowDescriptor(tableNameTemp, fieldDescriptorsTemp, relationDescriptorsTemp);

                            break;
                        }
                    default:
                        break;
                }
            }
            while (reader.Read());

            // Reached when input ends before the RowDescriptor end tag, returning whatever was
            // collected.
            return new RowDescriptor(tableNameTemp, fieldDescriptorsTemp, relationDescriptorsTemp);
        }

        /// <summary>
        /// Writes into an element opened by the caller. The primary key is written only when
        /// present, the ForeignKeyDescriptors wrapper only when a foreign key exists, and the
        /// FieldDescriptors wrapper only for standalone fields. Fields inside relations are written
        /// by the relations themselves.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            // XmlWriter accepts attributes only before any child content, so the table name must
            // come first.
            writer.WriteAttributeString(RowDescriptorTableNameAttr, TableName);
            // The key's element is left out when there is none, as the reader doesn't require it.
            if (PrimaryKeyDescriptor != null)
            {
                // The element name is the same literal both readers look for.
                writer.WriteStartElement("PrimaryKeyDescriptor");
                ((DynORM.ValueObjects.PrimaryKeyDescriptor)relationDescriptors.First(rd => rd.RelationType == RelationType.PrimaryKey)).WriteXml(writer);
                writer.WriteEndElement();
            }

            if (RelationDescriptors.Any(rd => rd.RelationType == RelationType.ForeignKey))
            {
                writer.WriteStartElement(RowDescriptorForeignKeysTag);
                // Each foreign key gets its own element inside the wrapper, in relation list
                // order.
                foreach (ForeignKeyDescriptor foreignKeyDescriptor in RelationDescriptors.Where(rd => rd.RelationType == RelationType.ForeignKey))
                {
                    writer.WriteStartElement("ForeignKeyDescriptor");
                    foreignKeyDescriptor.WriteXml(writer);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }

            // With no standalone fields the wrapper is left out; both readers treat it as
            // optional.
            if (FieldDescriptors.Count() > 0)
            {
                writer.WriteStartElement(RowDescriptorFieldsTag);
                foreach (FieldDescriptor fieldDescriptor in FieldDescriptors)
                {
                    writer.WriteStartElement("FieldDescriptor");
                    fieldDescriptor.WriteXml(writer);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        #endregion
    }
}
