using System;
using System.Globalization;
using System.Xml;

namespace DynORM.ValueObjects
{
    /// <summary>
    /// Attribute and value text shared by the value objects' XML form.
    /// </summary>
    internal static class XmlAux
    {
        public const string KeyAttr = "Key";

        /// <summary>
        /// Reads an attribute of the current element, matching its name without regard to case;
        /// null when it is absent. The reader stays on the element.
        /// </summary>
        public static string Attr(XmlReader reader, string name)
        {
            string value = null;
            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    if (string.Compare(reader.Name, name, StringComparison.OrdinalIgnoreCase) == 0)
                        value = reader.Value;
                } while (reader.MoveToNextAttribute());
                reader.MoveToElement();
            }
            return value;
        }

        /// <summary>
        /// Moves from an element's start tag to its own end tag, past its content; an empty
        /// element is left as it is.
        /// </summary>
        public static void ToEnd(XmlReader reader)
        {
            if (reader.IsEmptyElement) return;
            int depth = reader.Depth;
            while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)) { }
        }

        public static Type ReadType(string typeName)
        {
            return Type.GetType(typeName, true);
        }

        public static string ValueToText(object value)
        {
            if (value is DateTime)
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object TextToValue(string text, Type type)
        {
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(Guid))
                return Guid.Parse(text);
            if (t == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Brings a value to the field's type where it converts (a boxed Int32 0 to a Decimal
        /// column, say); a value that doesn't convert is kept as it is, for the integrity check to
        /// report.
        /// </summary>
        public static object Normalize(object value, Type type)
        {
            if (value == null || type == null) return value;
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (t.IsInstanceOfType(value)) return value;
            try
            {
                if (value is string && t != typeof(string))
                    return TextToValue((string)value, t);
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(t))
                    return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
            }
            catch (FormatException) { }
            catch (InvalidCastException) { }
            catch (OverflowException) { }
            return value;
        }
    }
}
