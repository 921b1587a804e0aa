/*
 * Caches table descriptors and rows for one connection, so a descriptor or row found once comes
 * back as the same instance afterwards. Descriptors are keyed by table name ignoring case, and
 * rows by their primary key. A table's rows are read in full on its first request and afterwards
 * served by filtering the cached rows. The name-and-values Retrieve builds a primary key from the
 * table's descriptor and passes it to the key Retrieve. Refresh empties every cache, so the next
 * calls read the database again.
 */
namespace GenericClient.ObjectManagement
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using DynORM.Interfaces;
    using DynORM.Mappers;
    using DynORM.ValueObjects;

    using GenericClient.Interfaces;

    /// <summary>
    /// Holds one instance of each table descriptor and row of a connection's database: the first
    /// retrieval reads it through the mappers, later ones return the same instance, and newly
    /// created ones are held beside them until Refresh forgets everything.
    /// </summary>
    public class IdentityMap : IIdentityMap
    {
        private readonly IConnection connection;

        private readonly Dictionary<string, IRowDescriptor> descriptors = new Dictionary<string, IRowDescriptor>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the primary keys' own equality and hash code. Rows of every table share this one
        /// dictionary.
        /// </summary>
        private readonly Dictionary<IPrimaryKey, IRow> rows = new Dictionary<IPrimaryKey, IRow>();

        /// <summary>
        /// Tables whose full row set has been read. A table missing here may still have single rows
        /// cached from key lookups.
        /// </summary>
        private readonly HashSet<string> tablesRead = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set after the full descriptor list is read, so RetrieveDescriptors queries the database
        /// once per refresh.
        /// </summary>
        private bool allDescriptorsRead;

        public IdentityMap(IConnection connection)
        {
            this.connection = connection;
        }

        public IRowDescriptor RetrieveDescriptor(string name)
        {
            IRowDescriptor descriptor;
            if (!this.descriptors.TryGetValue(name, out descriptor))
            {
                descriptor = RowDescriptorMapper.Retrieve(this.connection.ConnectionStringToDataBase, this.connection.DBMSType, name);
                // A missing table isn't cached, so asking for it again queries the database again.
                if (descriptor != null)
                {
                    this.descriptors.Add(name, descriptor);
                }
            }

            return descriptor;
        }

        public IEnumerable<IRowDescriptor> RetrieveDescriptors()
        {
            if (!this.allDescriptorsRead)
            {
                foreach (var descriptor in RowDescriptorMapper.Retrieve(this.connection.ConnectionStringToDataBase, this.connection.DBMSType))
                {
                    // Descriptors already held, including newly created ones, are kept over what
                    // the database returns.
                    if (!this.descriptors.ContainsKey(descriptor.TableName))
                    {
                        this.descriptors.Add(descriptor.TableName, descriptor);
                    }
                }

                this.allDescriptorsRead = true;
            }

            // Returns a copy, so a caller's list doesn't change with later additions.
            return this.descriptors.Values.ToList();
        }

        public IEnumerable<IRow> Retrieve(string name)
        {
            // This check also loads the descriptor into the cache. An unknown table yields null,
            // not an empty list.
            if (this.RetrieveDescriptor(name) == null)
            {
                return null;
            }

            if (!this.tablesRead.Contains(name))
            {
                var read = RowMapper.RowsRead(this.connection.ConnectionStringToDataBase, this.connection.DBMSType, name);
                // Rows already cached keep their instance, so an in-memory change isn't
                // overwritten by the database copy.
                foreach (var row in read ?? Enumerable.Empty<IRow>())
                {
                    if (!this.rows.ContainsKey(row.PrimaryKey))
                    {
                        this.rows.Add(row.PrimaryKey, row);
                    }
                }

                this.tablesRead.Add(name);
            }

            // Filters all cached rows by table name ignoring case, so newly created rows are
            // included.
            return this.rows.Values.Where(r => string.Compare(r.TableName, name, StringComparison.OrdinalIgnoreCase) == 0).ToList();
        }

        public IRow Retrieve(IRelation primaryKey)
        {
            // Only a primary key is accepted; any other IRelation makes the cast throw
            // InvalidCastException.
            var pk = (IPrimaryKey)primaryKey;
            IRow row;
            if (!this.rows.TryGetValue(pk, out row))
            {
                row = RowMapper.RowRead(this.connection.ConnectionStringToDataBase, this.connection.DBMSType, pk);
                if (row != null)
                {
                    this.rows.Add(row.PrimaryKey, row);
                }
            }

            return row;
        }

        /// <summary>
        /// pkFieldNameAndValues holds pairs: a key field's name, then its value.
        /// </summary>
        public IRow Retrieve(string tableName, params object[] pkFieldNameAndValues)
        {
            var descriptor = this.RetrieveDescriptor(tableName);
            if (descriptor == null)
            {
                return null;
            }

            var fields = new Dictionary<int, IField>();
            foreach (var kv in descriptor.PrimaryKeyDescriptor.FieldDescriptors)
            {
                object value = null;
                // Walks name-value pairs. A trailing name without a value is ignored, a key field
                // not named gets null, and a repeated name takes its last value. For example,
                // ("Id", 5) against a one-field key Id sets Id to 5.
                for (int i = 0; i + 1 < pkFieldNameAndValues.Length; i += 2)
                {
                    if (string.Compare((string)pkFieldNameAndValues[i], kv.Value.FieldName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        value = pkFieldNameAndValues[i + 1];
                    }
                }

                fields.Add(kv.Key, new Field(kv.Value, value));
            }

            // The built key goes through the cache like any other key lookup.
            return this.Retrieve(new PrimaryKey(tableName, fields, descriptor.PrimaryKeyDescriptor.Name));
        }

        public void AddNewlyCreated(IRow row)
        {
            // The indexer replaces a row already held under the same key, where Add would throw.
            this.rows[row.PrimaryKey] = row;
        }

        public void AddNewlyCreated(IRowDescriptor rowDescriptor)
        {
            // A descriptor already held for the table is replaced.
            this.descriptors[rowDescriptor.TableName] = rowDescriptor;
        }

        public void Refresh()
        {
            this.descriptors.Clear();
            this.rows.Clear();
            this.tablesRead.Clear();
            this.allDescriptorsRead = false;
        }
    }
}
