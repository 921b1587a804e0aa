using System.Xml;

namespace DynORM.ReferenceObjects
{
    /// <summary>
    /// XML serializer for aux data - can contain as many nodes as needed
    /// </summary>
    public static class AuxData
    {
        /// <summary>
        /// Tag that holds all aux datas
        /// </summary>
        public const string AuxDatasTag = "AuxDatas";
        /// <summary>
        /// Tag for a single aux data
        /// </summary>
        public const string AuxDataTag = "AuxData";

        /// <summary>
        /// Creates aux data from xml
        /// </summary>
        /// <param name="reader">Stream to load from</param>
        /// <returns>Aux data</returns>
        public static string CreateFromXml(XmlReader reader)
        {
            // Returned as is when no text node is met, so a self-closing AuxData element yields an
            // empty string.
            string data = string.Empty;

            do
            {
                XmlNodeType nodeType = reader.NodeType;
                if (nodeType == XmlNodeType.Text)
                    data = (string)reader.ReadContentAs(typeof(string), null);

                // ReadContentAs moves the reader past the text, so the node is read again here
                // instead of reusing nodeType.
                if (reader.NodeType == XmlNodeType.Element && reader.IsEmptyElement)
                    break;
                // Stops on the closing tag, leaving the reader there for the caller's next Read.
                if (reader.NodeType == XmlNodeType.EndElement && string.Compare(reader.Name, AuxDataTag, System.StringComparison.OrdinalIgnoreCase) == 0)
                    break;
            } while (reader.Read());

            return data;
        }

        /// <summary>
        /// Writes aux data to xml
        /// </summary>
        /// <param name="writer">Stream to save to</param>
        /// <param name="value">Aux data</param>
        public static void WriteToXml(XmlWriter writer, string value)
        {
            writer.WriteStartElement(AuxDataTag);
            writer.WriteString(value);
            writer.WriteEndElement();
        }
    }
}
