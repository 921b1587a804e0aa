using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using DynORM.Interfaces;

namespace DynORM.ReferenceObjects
{
    /// <summary>
    /// RowsDatabase XML serializer v1.0
    /// </summary>
    [XmlRoot(ElementName = DatabaseTag)]
    public class Database : IORMDatabase, IXmlSerializable
    {
        /// <summary>
        /// Database tag
        /// </summary>
        public const string DatabaseTag = "Database";
        /// <summary>
        /// DatabaseName attribute
        /// </summary>
        public const string DatabaseNameAttr = "DatabaseName";
        /// <summary>
        /// Database tables tag
        /// </summary>
        public const string DatabaseTablesTag = "Tables";
        /// <summary>
        /// Database rows tag
        /// </summary>
        public const string DatabaseRowsTag = "Rows";

        string dbName;
        List<IRowDescriptor> tables = new List<IRowDescriptor>();
        List<IRow> rows = new List<IRow>();
        /// <summary>
        /// Exposed live through AuxDatas, so callers may change it directly.
        /// </summary>
        List<string> auxDatas = new List<string>();

        /// <summary>
        /// Leaves dbName null until ReadXml sets it from the DatabaseName attribute.
        /// </summary>
        private Database() { }

        /// <summary>
        /// Build database descriptor
        /// </summary>
        /// <param name="dbName">Database name</param>
        public Database(string dbName) { this.dbName = dbName; }

        #region IORMDatabase Members

        /// <summary>
        /// List of tables
        /// </summary>
        /// <value>List of tables</value>
        public IEnumerable<IRowDescriptor> Tables { get { return tables; } }

        /// <summary>
        /// Add table to current database
        /// </summary>
        /// <param name="table">Table descriptor to add</param>
        public void AddTable(IRowDescriptor table) { tables.Add(table); }

        /// <summary>
        /// Remove table from current database
        /// </summary>
        /// <param name="tableName">Name of table to remove</param>
        public void RemoveTable(string tableName)
        {
            // Matches names ignoring case and removes only the first match; an unknown name
            // changes nothing.
            IRowDescriptor table = tables.FirstOrDefault(rd => string.Compare(rd.TableName, tableName, System.StringComparison.OrdinalIgnoreCase) == 0);
            if (table != null)
                tables.Remove(table);
        }

        /// <summary>
        /// List of rows
        /// </summary>
        /// <value>List of rows</value>
        public IEnumerable<IRow> Rows { get { return rows; } }

        /// <summary>
        /// Add row to current database
        /// </summary>
        /// <param name="row">Row to add</param>
        public void AddRow(IRow row) { rows.Add(row); }

        /// <summary>
        /// Remove row from current database
        /// </summary>
        /// <param name="row">Row to remove</param>
        public void RemoveRow(IRow row)
        {
            // A null row throws NullReferenceException here.
            IPrimaryKey pk = row.PrimaryKey;

            RemoveRow(pk);
        }

        /// <summary>
        /// Remove row from current database
        /// </summary>
        /// <param name="pk">PrimaryKey of row to remove</param>
        public void RemoveRow(IPrimaryKey pk)
        {
            // Relies on the stored keys' Equals; only the first matching row is removed, and a
            // missing key is ignored.
            IRow row = rows.FirstOrDefault(r => r.PrimaryKey.Equals(pk));
            if (row != null)
                rows.Remove(row);
        }

        /// <summary>
        /// Name of database
        /// </summary>
        /// <value>Database name</value>
        public string DBName { get { return dbName; } }

        /// <summary>
        /// Aux data for database
        /// </summary>
        /// <value>Aux data</value>
        public List<string> AuxDatas { get { return auxDatas; } }
        #endregion IORMDatabase Members

        #region IXmlSerializable Members

        /// <summary>
        /// Get xml schema of database
        /// </summary>
        /// <returns>Xml schema</returns>
        public XmlSchema GetSchema() { return null; }

        /// <summary>
        /// Reconstructs the object from XML
        /// </summary>
        /// <param name="reader">XmlReader stream from which the object is deserialized</param>
        public void ReadXml(XmlReader reader)
        {
            // Scanning starts on the current node, so the Database element's own attributes are
            // read before moving on. Wrapper elements (AuxDatas, Tables, Rows) match no branch and
            // are skipped, so items are taken wherever they appear.
            do
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        if (string.Compare(reader.Name, DatabaseTag, System.StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // Captured before visiting attributes, since IsEmptyElement is false
                            // once the reader sits on an attribute.
                            bool isEmpty = reader.IsEmptyElement;

                            if (reader.HasAttributes)
                                while (reader.MoveToNextAttribute())
                                    if (string.Compare(reader.Name, DatabaseNameAttr, System.StringComparison.OrdinalIgnoreCase) == 0)
                                        dbName = reader.Value;

                            if (isEmpty)
                                return;
                        }
                        else if (string.Compare(reader.Name, AuxData.AuxDataTag, System.StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            auxDatas.Add(AuxData.CreateFromXml(reader));
                        }
                        else if (string.Compare(reader.Name, "RowDescriptor", System.StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            RowDescriptor tmp = RowDescriptor.CreateFromXml(reader);
                            tables.Add(tmp);
                        }
                        else if (string.Compare(reader.Name, "Row", System.StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Row tmp = Row.CreateFromXml(reader);
                            rows.Add(tmp);
                        }
                        break;
                    case XmlNodeType.EndElement:
                        // Ends on the closing Database tag, leaving the reader positioned on it.
                        if (string.Compare(reader.Name, DatabaseTag, System.StringComparison.OrdinalIgnoreCase) == 0)
                            return;
                        break;
                    default:
                        break;
                }
            } while (reader.Read());
        }

        /// <summary>
        /// Converts object into XML form
        /// </summary>
        /// <param name="writer">XmlWriter stream to which the object is serialized</param>
        public void WriteXml(XmlWriter writer)
        {
            // Written first because attributes must precede any child content of the element the
            // caller opened.
            writer.WriteAttributeString(DatabaseNameAttr, DBName);

            // Empty collections write no wrapper element; ReadXml needs none, as it only looks for
            // the item elements.
            if (AuxDatas.Count > 0)
            {
                writer.WriteStartElement(AuxData.AuxDatasTag);
                foreach (string data in AuxDatas)
                    AuxData.WriteToXml(writer, data);
                writer.WriteEndElement();
            }

            if (Tables.Count() > 0)
            {
                writer.WriteStartElement(DatabaseTablesTag);
                // Each table is cast to RowDescriptor, so any other IRowDescriptor implementation
                // throws InvalidCastException.
                foreach (RowDescriptor table in Tables)
                {
                    // Element names here must match the names ReadXml compares against.
                    writer.WriteStartElement("RowDescriptor");
                    table.WriteXml(writer);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }

            if (Rows.Count() > 0)
            {
                writer.WriteStartElement(DatabaseRowsTag);
                foreach (Row row in Rows)
                {
                    writer.WriteStartElement("Row");
                    row.WriteXml(writer);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        #endregion IXmlSerializable Members
    }
}
