using System;
using System.Collections.Generic;
using System.Linq;
using DynORM.Interfaces;
using DynORM.TypeMappingSubsystem;

namespace DynORM.ReferenceObjects
{
    /// <summary>
    /// Each method here builds a new relation or descriptor and leaves its arguments as they were.
    /// A lookup that finds no matching field throws InvalidOperationException from First.
    /// </summary>
    public static class AuxRelation
    {
        // Relations
        /// <summary>
        /// Change field value in relation instance
        /// </summary>
        /// <param name="oldRelation"></param>
        /// <param name="oldFieldDescriptor"></param>
        /// <param name="newFieldValue"></param>
        public static DynORM.Interfaces.IRelation ChangeFieldInRelation(DynORM.Interfaces.IRelation oldRelation, DynORM.Interfaces.IFieldDescriptor oldFieldDescriptor, object newFieldValue)
        {
            // We need relation with replaced value field
            var kvFieldInRelation = oldRelation.Fields.First(kv => kv.Value.GetDescriptor().Equals(oldFieldDescriptor));

            // The descriptor is cast to the concrete ValueObjects.FieldDescriptor, so any other
            // IFieldDescriptor implementation throws InvalidCastException here. The replacement
            // keeps that descriptor and changes only the value.
            var newField = new ValueObjects.Field((ValueObjects.FieldDescriptor)kvFieldInRelation.Value.GetDescriptor(), newFieldValue);

            // Build new fields dictionary
            var newFields = new Dictionary<int, DynORM.Interfaces.IField>();

            // The replaced field keeps its original key, so its position in the key is the same in
            // the new relation.
            newFields.Add(kvFieldInRelation.Key, newField);

            // Every field whose descriptor equals oldFieldDescriptor is excluded, not only the one
            // First found. If two fields matched, only one survives, and it carries the new value.
            foreach (var oldFieldsKv in oldRelation.Fields.Where(kv => !kv.Value.GetDescriptor().Equals(oldFieldDescriptor)))
                newFields.Add(oldFieldsKv.Key, oldFieldsKv.Value);

            // Build new relation
            DynORM.Interfaces.IRelation newRelationInstance;
            // Foreign keys are detected by RelationType and then read through "as IForeignKey". A
            // relation that reports ForeignKey without implementing IForeignKey gets a
            // NullReferenceException. The related fields are carried over unchanged, so only the
            // local side gets the new value.
            if (oldRelation.RelationType == DynORM.Interfaces.RelationType.PrimaryKey)
                newRelationInstance = new DynORM.ValueObjects.PrimaryKey(oldRelation.TableName, newFields, oldRelation.Name);
            else if (oldRelation.RelationType == DynORM.Interfaces.RelationType.ForeignKey)
                newRelationInstance = new DynORM.ValueObjects.ForeignKey(oldRelation.TableName, newFields,
                    (oldRelation as IForeignKey).RelatedTableName, (oldRelation as IForeignKey).RelatedFields, oldRelation.Name);
            else
                throw new Exception("Relation type is not supported.");

            // Any RelationType other than primary or foreign key has already thrown, so
            // newRelationInstance is always assigned here.
            return newRelationInstance;
        }

        /// <summary>
        /// Change field descriptor in relation descriptor instance
        /// </summary>
        /// <param name="oldRelationDescriptor"></param>
        /// <param name="oldFieldDescriptor"></param>
        /// <param name="newFieldDescriptor"></param>
        public static DynORM.Interfaces.IPrimaryKeyDescriptor ChangeFieldDescInRelationDesc(DynORM.Interfaces.IPrimaryKeyDescriptor oldRelationDescriptor, DynORM.Interfaces.IFieldDescriptor oldFieldDescriptor, DynORM.Interfaces.IFieldDescriptor newFieldDescriptor)
        {
            // Find id of replaced field
            var idkv = oldRelationDescriptor.FieldDescriptors.First(fdkv => fdkv.Value.Equals(oldFieldDescriptor));

            // The id is read before the dictionary is rebuilt so the new descriptor can take the
            // same slot as the one it replaces.
            int idToReplace = idkv.Key;

            // Build new fields dictionary
            var newFieldsDescs = new Dictionary<int, DynORM.Interfaces.IFieldDescriptor>();

            // The filter drops every entry equal to oldFieldDescriptor. This means the old id is
            // free when the new descriptor is added below, so Add does not collide.
            foreach (var fd in oldRelationDescriptor.FieldDescriptors.Where(fdkv => !fdkv.Value.Equals(oldFieldDescriptor)))
                newFieldsDescs.Add(fd.Key, fd.Value);

            // The replacement is added after the other fields here, while the foreign key overload
            // adds it first. Both keep the same integer keys.
            newFieldsDescs.Add(idToReplace, newFieldDescriptor);

            // Build new relation
            DynORM.ValueObjects.PrimaryKeyDescriptor newRelationDescriptorInstance =
                new DynORM.ValueObjects.PrimaryKeyDescriptor(oldRelationDescriptor.TableName, newFieldsDescs, oldRelationDescriptor.Name);

            return newRelationDescriptorInstance;
        }

        /// <summary>
        /// Change field descriptor in foreign key relation descriptor instance
        /// </summary>
        /// <param name="oldRelationDescriptor"></param>
        /// <param name="oldFieldDescriptor"></param>
        /// <param name="newFieldDescriptor"></param>
        public static DynORM.Interfaces.IForeignKeyDescriptor ChangeFieldDescInRelationDesc(DynORM.Interfaces.IForeignKeyDescriptor oldRelationDescriptor, DynORM.Interfaces.IFieldDescriptor oldFieldDescriptor, DynORM.Interfaces.IFieldDescriptor newFieldDescriptor)
        {
            // Find id of replaced field
            var idkv = oldRelationDescriptor.FieldDescriptors.First(fdkv => fdkv.Value.Equals(oldFieldDescriptor));

            // The replaced descriptor's key is reused, so it still pairs with the related field
            // under the same key in RelatedFieldDescriptors.
            int idToReplace = idkv.Key;

            // Build new fields dictionary
            var newFieldsDescs = new Dictionary<int, DynORM.Interfaces.IFieldDescriptor>();

            // Only the local side changes. RelatedFieldDescriptors is passed on as it is, so the
            // new descriptor should still match the related field it pairs with.
            newFieldsDescs.Add(idToReplace, newFieldDescriptor);

            foreach (var fd in oldRelationDescriptor.FieldDescriptors.Where(fdkv => !fdkv.Value.Equals(oldFieldDescriptor)))
                newFieldsDescs.Add(fd.Key, fd.Value);

            // Build new relation
            DynORM.ValueObjects.ForeignKeyDescriptor newRelationDescriptorInstance =
                new DynORM.ValueObjects.ForeignKeyDescriptor(oldRelationDescriptor.TableName, newFieldsDescs,
                    oldRelationDescriptor.RelatedTableName, oldRelationDescriptor.RelatedFieldDescriptors, oldRelationDescriptor.Name);

            // The new descriptor receives the old RelatedFieldDescriptors object itself, not a
            // copy.
            return newRelationDescriptorInstance;
        }

        /// <summary>
        /// Change field name in relation descriptor instance
        /// </summary>
        /// <param name="oldRelationDescriptor"></param>
        /// <param name="oldFieldDescriptor"></param>
        /// <param name="newFieldName"></param>
        public static DynORM.Interfaces.IPrimaryKeyDescriptor ChangeFieldDescInRelationDesc(DynORM.Interfaces.IPrimaryKeyDescriptor oldRelationDescriptor, DynORM.Interfaces.IFieldDescriptor oldFieldDescriptor, string newFieldName)
        {
            // Find id of replaced field
            var idkv = oldRelationDescriptor.FieldDescriptors.First(kv => kv.Value.Equals(oldFieldDescriptor));

            // The key is taken from the matched entry so the renamed field keeps its position.
            int idToReplace = idkv.Key;
            // Only the name changes. The field type is taken from the existing descriptor.
            DynORM.Interfaces.IFieldDescriptor newFieldDescriptor = new DynORM.ValueObjects.FieldDescriptor(idkv.Value.FieldType, newFieldName);

            // Build new fields dictionary
            var newFieldsDescs = new Dictionary<int, DynORM.Interfaces.IFieldDescriptor>();

            // For example, renaming key 1 of {0: A, 1: B} gives {1: B renamed, 0: A}. The keys are
            // the same and only the name under key 1 differs.
            newFieldsDescs.Add(idToReplace, newFieldDescriptor);

            foreach (var fd in oldRelationDescriptor.FieldDescriptors.Where(kv => !kv.Value.Equals(oldFieldDescriptor)))
                newFieldsDescs.Add(fd.Key, fd.Value);

            // Build new relation
            DynORM.ValueObjects.PrimaryKeyDescriptor newRelationDescriptorInstance =
                new DynORM.ValueObjects.PrimaryKeyDescriptor(oldRelationDescriptor.TableName, newFieldsDescs, oldRelationDescriptor.Name);

            // The table name and relation name are copied from the old descriptor, so only the
            // field name differs.
            return newRelationDescriptorInstance;
        }

        /// <summary>
        /// Change field name in foreign key relation descriptor instance
        /// </summary>
        /// <param name="oldRelationDescriptor"></param>
        /// <param name="oldFieldDescriptor"></param>
        /// <param name="newFieldName"></param>
        public static DynORM.Interfaces.IForeignKeyDescriptor ChangeFieldDescInRelationDesc(DynORM.Interfaces.IForeignKeyDescriptor oldRelationDescriptor,
            DynORM.Interfaces.IFieldDescriptor oldFieldDescriptor, string newFieldName)
        {
            // Find id of replaced field
            var idkv = oldRelationDescriptor.FieldDescriptors.First(kv => kv.Value.Equals(oldFieldDescriptor));

            // The key is kept so the renamed local field still lines up with the related field
            // under the same key.
            int idToReplace = idkv.Key;
            // The field type is preserved and the rename affects only the local field. The related
            // field descriptors keep their names.
            DynORM.Interfaces.IFieldDescriptor newFieldDescriptor = new DynORM.ValueObjects.FieldDescriptor(idkv.Value.FieldType, newFieldName);

            // Build new fields dictionary
            var newFieldsDescs = new Dictionary<int, DynORM.Interfaces.IFieldDescriptor>();

            newFieldsDescs.Add(idToReplace, newFieldDescriptor);

            foreach (var fd in oldRelationDescriptor.FieldDescriptors.Where(kv => !kv.Value.Equals(oldFieldDescriptor)))
                newFieldsDescs.Add(fd.Key, fd.Value);

            // Build new relation
            DynORM.ValueObjects.ForeignKeyDescriptor newRelationDescriptorInstance =
                new DynORM.ValueObjects.ForeignKeyDescriptor(oldRelationDescriptor.TableName, newFieldsDescs,
                    oldRelationDescriptor.RelatedTableName, oldRelationDescriptor.RelatedFieldDescriptors, oldRelationDescriptor.Name);

            // The related table and related fields are passed through unchanged.
            return newRelationDescriptorInstance;
        }

        /// <summary>
        /// Change relation descriptor name
        /// </summary>
        /// <param name="relationDescriptor"></param>
        /// <param name="newName"></param>
        public static DynORM.Interfaces.IRelationDescriptor ChangeRelationDescName(DynORM.Interfaces.IRelationDescriptor relationDescriptor, string newName)
        {
            // The FieldDescriptors dictionary is passed to the new descriptor directly rather than
            // copied, so both descriptors refer to the same dictionary.
            DynORM.Interfaces.IRelationDescriptor newRelationDescriptor;
            // As with relations, a descriptor that reports ForeignKey but does not
            // implement IForeignKeyDescriptor gets a NullReferenceException from the "as" cast.
            if (relationDescriptor.RelationType == DynORM.Interfaces.RelationType.PrimaryKey)
                newRelationDescriptor = new DynORM.ValueObjects.PrimaryKeyDescriptor(relationDescriptor.TableName, relationDescriptor.FieldDescriptors, newName);
            else if (relationDescriptor.RelationType == DynORM.Interfaces.RelationType.ForeignKey)
                newRelationDescriptor = new DynORM.ValueObjects.ForeignKeyDescriptor(relationDescriptor.TableName, relationDescriptor.FieldDescriptors,
                    (relationDescriptor as IForeignKeyDescriptor).RelatedTableName, (relationDescriptor as IForeignKeyDescriptor).RelatedFieldDescriptors, newName);
            else
                throw new Exception("Relation type is not supported.");
            // Unsupported relation types have already thrown, so newRelationDescriptor is always
            // assigned here.
            return newRelationDescriptor;
        }

        /// <summary>
        /// Add field in relation instance
        /// </summary>
        /// <param name="oldRelation"></param>
        /// <param name="newFieldDescriptor"></param>
        /// <param name="newFieldValue"></param>
        public static DynORM.ValueObjects.PrimaryKey AddFieldInRelation(DynORM.ValueObjects.PrimaryKey oldRelation, DynORM.Interfaces.IFieldDescriptor newFieldDescriptor, object newFieldValue)
        {
            // This wraps the descriptor and value in a Field and defers to the overload that takes
            // an IField.
            DynORM.Interfaces.IField newField = new DynORM.ValueObjects.Field(newFieldDescriptor, newFieldValue);

            // The new field's key is chosen by the overload below.
            return AddFieldInRelation(oldRelation, newField);
        }

        /// <summary>
        /// Add field in relation instance
        /// </summary>
        /// <param name="oldRelation"></param>
        /// <param name="newField"></param>
        public static DynORM.ValueObjects.PrimaryKey AddFieldInRelation(DynORM.ValueObjects.PrimaryKey oldRelation, DynORM.Interfaces.IField newField)
        {
            // Build new fields dictionary
            var newFields = new Dictionary<int, DynORM.Interfaces.IField>();
            // The new key equals the current field count. For example, fields {0, 1} get key 2. If
            // a field with that key already exists, Dictionary.Add throws ArgumentException.
            int newFieldId = oldRelation.Fields.Count;

            // The count is read before copying, so it reflects the old relation only.
            foreach (var fd in oldRelation.Fields)
                newFields.Add(fd.Key, fd.Value);

            // The new field is appended last, after all existing keys have been copied.
            newFields.Add(newFieldId, newField);

            // Build new relation
            DynORM.ValueObjects.PrimaryKey newRelationInstance =
                new DynORM.ValueObjects.PrimaryKey(oldRelation.TableName, newFields, oldRelation.Name);

            // Only primary keys are accepted here. There is no foreign key overload for adding a
            // field value.
            return newRelationInstance;
        }

        /// <summary>
        /// Add field descriptor in relation descriptor instance
        /// </summary>
        /// <param name="oldRelationDescriptor"></param>
        /// <param name="newFieldType"></param>
        /// <param name="newFieldName"></param>
        public static DynORM.ValueObjects.PrimaryKeyDescriptor AddFieldDescInRelationDesc(DynORM.ValueObjects.PrimaryKeyDescriptor oldRelationDescriptor, Type newFieldType, string newFieldName)
        {
            // Build new field
            DynORM.Interfaces.IFieldDescriptor newFieldDescriptor = new DynORM.ValueObjects.FieldDescriptor(newFieldType, newFieldName);

            // This builds a FieldDescriptor from the type and name, then defers to the overload
            // below.
            return AddFieldDescInRelationDesc(oldRelationDescriptor, newFieldDescriptor);
        }

        /// <summary>
        /// Add field descriptor in relation descriptor instance
        /// </summary>
        /// <param name="oldRelationDescriptor"></param>
        /// <param name="newFieldDescriptor"></param>
        public static DynORM.ValueObjects.PrimaryKeyDescriptor AddFieldDescInRelationDesc(DynORM.ValueObjects.PrimaryKeyDescriptor oldRelationDescriptor, DynORM.Interfaces.IFieldDescriptor newFieldDescriptor)
        {
            // Build new fields dictionary
            var newFieldsDescs = new Dictionary<int, DynORM.Interfaces.IFieldDescriptor>();
            // The new key is the current descriptor count. For example, three descriptors {0, 1,
            // 2} get key 3, and Add throws ArgumentException if key 3 is already taken.
            int newfieldId = oldRelationDescriptor.FieldDescriptors.Count;

            // The existing descriptors are copied into a new dictionary, so the old descriptor's
            // dictionary is not modified.
            foreach (var fd in oldRelationDescriptor.FieldDescriptors)
                newFieldsDescs.Add(fd.Key, fd.Value);

            // The new descriptor is added after the copy, under the count-based key.
            newFieldsDescs.Add(newfieldId, newFieldDescriptor);

            // Build new relation
            DynORM.ValueObjects.PrimaryKeyDescriptor newRelationDescriptorInstance =
                new DynORM.ValueObjects.PrimaryKeyDescriptor(oldRelationDescriptor.TableName, newFieldsDescs, oldRelationDescriptor.Name);

            // The table name and relation name are taken from the old descriptor.
            return newRelationDescriptorInstance;
        }

        /// <summary>
        /// Add field descriptor in foreign key relation descriptor instance
        /// </summary>
        /// <param name="oldRelationDescriptor"></param>
        /// <param name="newFieldDescriptor"></param>
        /// <param name="newRelatedFieldDescriptor"></param>
        public static DynORM.ValueObjects.ForeignKeyDescriptor AddFieldDescInRelationDesc(DynORM.ValueObjects.ForeignKeyDescriptor oldRelationDescriptor, DynORM.Interfaces.IFieldDescriptor newFieldDescriptor, DynORM.Interfaces.IFieldDescriptor newRelatedFieldDescriptor)
        {
            // Build new fields dictionaries
            var newFieldsDescs = new Dictionary<int, DynORM.Interfaces.IFieldDescriptor>();
            // The local descriptors are copied before the new one is added.
            foreach (var fdkv in oldRelationDescriptor.FieldDescriptors)
                newFieldsDescs.Add(fdkv.Key, fdkv.Value);
            // The same id is used for both the local and related dictionaries, so the pair stays
            // aligned. For example, with two local fields {0, 1}, both new entries go under key 2.
            int newfieldId = oldRelationDescriptor.FieldDescriptors.Count;
            // If the local side already holds this key, Add throws ArgumentException.
            newFieldsDescs.Add(newfieldId, newFieldDescriptor);

            // A fresh dictionary that will hold the new related descriptors.
            var newRelatedFieldsDescs = new Dictionary<int, DynORM.Interfaces.IFieldDescriptor>();
            // The related descriptors are copied, so the old descriptor's RelatedFieldDescriptors
            // stays unchanged.
            foreach (var fdkv in oldRelationDescriptor.RelatedFieldDescriptors)
                newRelatedFieldsDescs.Add(fdkv.Key, fdkv.Value);
            // The key comes from the local count, not the related count. The related side throws
            // ArgumentException if it already has that key.
            newRelatedFieldsDescs.Add(newfieldId, newRelatedFieldDescriptor);

            // Build new relation
            DynORM.ValueObjects.ForeignKeyDescriptor newRelationDescriptorInstance =
                new DynORM.ValueObjects.ForeignKeyDescriptor(oldRelationDescriptor.TableName, newFieldsDescs,
                    oldRelationDescriptor.RelatedTableName, newRelatedFieldsDescs, oldRelationDescriptor.Name);

            // The returned descriptor holds the two new dictionaries together with the old table
            // name, related table name and relation name.
            return newRelationDescriptorInstance;
        }
    }
}
