using System;
using System.Xml;
using DynORM.Interfaces;

namespace DynORM.ValueObjects
{
    /// <summary>
    /// A column's value. The value is brought to the column's type where it converts; two fields
    /// are equal when their descriptors and values are.
    /// </summary>
    public class Field : IField
    {
        public const string FieldValueAttr = "Value";
        public const string FieldIsNullAttr = "IsNull";

        private readonly FieldDescriptor descriptor;
        private readonly object fieldValue;

        public Field(IFieldDescriptor fieldDescriptor, object fieldValue)
        {
            this.descriptor = fieldDescriptor as FieldDescriptor
                ?? new FieldDescriptor(fieldDescriptor.FieldType, fieldDescriptor.FieldName, fieldDescriptor.Attributes);
            this.fieldValue = XmlAux.Normalize(fieldValue, descriptor.FieldType);
        }

        public Field(Type fieldType, string fieldName, object fieldValue)
            : this(new FieldDescriptor(fieldType, fieldName), fieldValue)
        {
        }

        public string FieldName { get { return descriptor.FieldName; } }
        public Type FieldType { get { return descriptor.FieldType; } }
        public object FieldValue { get { return fieldValue; } }

        /// <summary>
        /// Fails when the descriptor does, or when a value is not of the field's type.
        /// </summary>
        public CheckIntegrityResult CheckValuesIntegrity(bool usePredefinedConvention = false)
        {
            CheckIntegrityResult structure = descriptor.CheckStructureIntegrity(usePredefinedConvention);
            if (!structure.Result)
                return structure;
            Type t = Nullable.GetUnderlyingType(FieldType) ?? FieldType;
            if (fieldValue != null && !t.IsInstanceOfType(fieldValue))
                return new CheckIntegrityResult(false, string.Format("Value {0} of field {1} is not of type {2}.", fieldValue, FieldName, FieldType));
            return new CheckIntegrityResult(true, string.Empty);
        }

        public IORMObjectDescriptor GetDescriptor()
        {
            return descriptor;
        }

        #region Equality

        public static bool operator ==(Field a, Field b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
            return a.descriptor == b.descriptor && Equals(a.fieldValue, b.fieldValue);
        }

        public static bool operator !=(Field a, Field b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj as Field;
        }

        public override int GetHashCode()
        {
            return descriptor.GetHashCode() ^ (fieldValue == null ? 0 : fieldValue.GetHashCode());
        }

        #endregion

        #region XML

        /// <summary>
        /// Reads the field from the attributes of the element the reader is on (name, type and
        /// value as invariant text); the reader ends on that element's end tag.
        /// </summary>
        public static Field CreateFromXml(XmlReader reader)
        {
            bool isNull = string.Compare(XmlAux.Attr(reader, FieldIsNullAttr), "true", StringComparison.OrdinalIgnoreCase) == 0;
            string text = XmlAux.Attr(reader, FieldValueAttr);
            FieldDescriptor fd = FieldDescriptor.CreateFromXml(reader);
            return new Field(fd, isNull || text == null ? null : XmlAux.TextToValue(text, fd.FieldType));
        }

        public void WriteXml(XmlWriter writer)
        {
            descriptor.WriteXml(writer);
            if (fieldValue == null)
                writer.WriteAttributeString(FieldIsNullAttr, "true");
            else
                writer.WriteAttributeString(FieldValueAttr, XmlAux.ValueToText(fieldValue));
        }

        #endregion
    }
}
