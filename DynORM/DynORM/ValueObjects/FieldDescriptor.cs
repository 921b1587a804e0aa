using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using DynORM.Interfaces;

namespace DynORM.ValueObjects
{
    /// <summary>
    /// A column: its name, CLR type and options (length, or precision and scale). Two descriptors
    /// are equal when their names match without regard to case and their types are the same; the
    /// options are left out, since engines report them in their own forms.
    /// </summary>
    public class FieldDescriptor : IFieldDescriptor
    {
        public const string FieldNameAttr = "FieldName";
        public const string FieldTypeAttr = "FieldType";
        public const string AttributesAttr = "Attributes";

        private readonly string fieldName;
        private readonly Type fieldType;
        private readonly object[] attributes;

        public FieldDescriptor(Type fieldType, string fieldName, params object[] attributes)
        {
            this.fieldType = fieldType;
            this.fieldName = fieldName;
            this.attributes = attributes ?? new object[0];
        }

        public string FieldName { get { return fieldName; } }
        public Type FieldType { get { return fieldType; } }
        public object[] Attributes { get { return attributes; } }

        public CheckIntegrityResult CheckStructureIntegrity(bool usePredefinedConvention = false)
        {
            if (string.IsNullOrEmpty(fieldName))
                return new CheckIntegrityResult(false, "FieldDescriptor has no FieldName.");
            if (fieldType == null)
                return new CheckIntegrityResult(false, string.Format("FieldDescriptor {0} has no FieldType.", fieldName));
            return new CheckIntegrityResult(true, string.Empty);
        }

        #region Equality

        public static bool operator ==(FieldDescriptor a, FieldDescriptor b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
            return KeyedItems.SameField(a, b);
        }

        public static bool operator !=(FieldDescriptor a, FieldDescriptor b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj as FieldDescriptor;
        }

        public override int GetHashCode()
        {
            return KeyedItems.NameHash(fieldName) ^ (fieldType == null ? 0 : fieldType.GetHashCode());
        }

        #endregion

        #region XML

        /// <summary>
        /// Reads the descriptor from the attributes of the element the reader is on; the reader
        /// ends on that element's end tag, or stays on it when it is empty.
        /// </summary>
        public static FieldDescriptor CreateFromXml(XmlReader reader)
        {
            string name = XmlAux.Attr(reader, FieldNameAttr);
            Type type = XmlAux.ReadType(XmlAux.Attr(reader, FieldTypeAttr));
            string attrs = XmlAux.Attr(reader, AttributesAttr);
            object[] attributes = string.IsNullOrEmpty(attrs)
                ? new object[0]
                : attrs.Split(';').Select(a => (object)int.Parse(a, CultureInfo.InvariantCulture)).ToArray();
            XmlAux.ToEnd(reader);
            return new FieldDescriptor(type, name, attributes);
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString(FieldNameAttr, fieldName);
            writer.WriteAttributeString(FieldTypeAttr, fieldType.ToString());
            if (attributes.Length > 0)
                writer.WriteAttributeString(AttributesAttr, string.Join(";", attributes.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture))));
        }

        #endregion
    }
}
