/*
 * Fronts one database by pairing an identity map, which serves tables and rows, with a unit of
 * work, which collects pending creates, updates and deletes until Commit writes them. Lookups go
 * through the identity map, and a found object that the unit of work holds as Deleted is
 * registered clean again, so reading it cancels its pending delete. Creating an object registers
 * it as new and adds it to the identity map, so later lookups see it before it is written. Commit
 * and Refresh both end by refreshing the identity map. Commit first writes the pending work, and
 * Refresh first rolls it back. A whole database can be written to XML and read back as pending
 * creates.
 */
namespace GenericClient.ObjectManagement
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Xml.Serialization;

    using DynORM.Interfaces;
    using DynORM.Mappers;
    using DynORM.ReferenceObjects;
    using DynORM.ValueObjects;

    using GenericClient.Interfaces;
    using GenericClient.Interfaces.Enums;

    public class ObjManFacade : IObjManFacade
    {
        /// <summary>
        /// Serves descriptors and rows and takes newly created ones; it is refreshed after every
        /// Commit and Refresh.
        /// </summary>
        private IIdentityMap identityMap;

        /// <summary>
        /// Holds each object's pending state; the RegisterNew, RegisterDirty, RegisterDeleted and
        /// RegisterClean calls feed it, and Commit or Rollback settles it.
        /// </summary>
        private IUnitOfWork unitOfWork;

        /// <summary>
        /// Kept beside the two helpers because the database methods need its server connection
        /// string, DBMS type and database name.
        /// </summary>
        private IConnection connection;

        public ObjManFacade(IConnection connection)
        {
            this.connection = connection;
            // Both helpers are built on the same connection, so they read and write one database.
            this.identityMap = new IdentityMap(connection);
            this.unitOfWork = new UnitOfWork(connection);
        }

        /// <summary>
        /// Returns null when the identity map has no descriptor of that name; otherwise a
        /// descriptor marked Deleted is first marked clean, so looking it up undoes its pending
        /// delete.
        /// </summary>
        public IRowDescriptor RetrieveDescriptor(string name)
        {
            var descriptor = this.identityMap.RetrieveDescriptor(name);
            if (descriptor == null)
            {
                return descriptor;
            }

            if (this.unitOfWork.GetState(descriptor) == StateInUoW.Deleted)
            {
                this.unitOfWork.RegisterClean(descriptor);
            }

            return descriptor;
        }

        public IEnumerable<IRowDescriptor> RetrieveDescriptors()
        {
            // Each listed descriptor marked Deleted is marked clean, so listing all descriptors
            // cancels every pending descriptor delete.
            var descriptors = this.identityMap.RetrieveDescriptors();
            foreach (var descriptor in descriptors)
            {
                if (this.unitOfWork.GetState(descriptor) == StateInUoW.Deleted)
                {
                    this.unitOfWork.RegisterClean(descriptor);
                }
            }

            return descriptors;
        }

        public IEnumerable<IRow> Retrieve(string name)
        {
            var rows = this.identityMap.Retrieve(name);

            // A null from the identity map is passed back as null, not as an empty sequence.
            if (rows == null)
            {
                return null;
            }

            // Each row of the table that is marked Deleted is marked clean before the rows are
            // returned.
            foreach (var row in rows)
            {
                if (this.unitOfWork.GetState(row) == StateInUoW.Deleted)
                {
                    this.unitOfWork.RegisterClean(row);
                }
            }

            return rows;
        }

        public IRow Retrieve(IRelation primaryKey)
        {
            var row = this.identityMap.Retrieve(primaryKey);
            if (row == null)
            {
                return row;
            }

            // This lookup follows the same rule as the others: a found row with a pending delete
            // is marked clean before it is returned.
            if (this.unitOfWork.GetState(row) == StateInUoW.Deleted)
            {
                this.unitOfWork.RegisterClean(row);
            }

            return row;
        }

        public IRow Retrieve(string tableName, params object[] pkFieldNameAndValues)
        {
            var row = this.identityMap.Retrieve(tableName, pkFieldNameAndValues);
            if (row == null)
            {
                return row;
            }

            if (this.unitOfWork.GetState(row) == StateInUoW.Deleted)
            {
                this.unitOfWork.RegisterClean(row);
            }

            return row;
        }

        public void DeleteDescriptor(IRowDescriptor rowDescriptor)
        {
            this.unitOfWork.RegisterDeleted(rowDescriptor);
        }

        public void DeleteDescriptor(string name)
        {
            // The lookup runs first, and it clears any pending delete, so the net effect is one
            // fresh RegisterDeleted on the current descriptor.
            var descriptor = this.RetrieveDescriptor(name);
            this.unitOfWork.RegisterDeleted(descriptor);
        }

        public void Delete(IRow row)
        {
            this.unitOfWork.RegisterDeleted(row);
        }

        public void Delete(IRelation primaryKey)
        {
            // As with descriptors, the row is looked up first, so a pending delete is cleared and
            // registered again.
            var row = this.Retrieve(primaryKey);
            this.unitOfWork.RegisterDeleted(row);
        }

        public IRowDescriptor CreateDescriptor(string name, IEnumerable<IFieldDescriptor> fieldDescriptors, IEnumerable<IRelationDescriptor> relationDescriptors)
        {
            IRowDescriptor descriptor = new RowDescriptor(name, fieldDescriptors, relationDescriptors);
            // The descriptor is registered as new before the identity map gets it, and nothing
            // reaches the database until Commit.
            this.unitOfWork.RegisterNew(descriptor);
            this.identityMap.AddNewlyCreated(descriptor);
            return descriptor;
        }

        public IRow Create(IEnumerable<IField> fields, IEnumerable<IRelation> relations)
        {
            // Exactly one relation must be a primary key. With none, or with two, the count is 0
            // or 2 and the call throws before any Row exists.
            if (relations.Count(r => r.RelationType == RelationType.PrimaryKey) != 1)
            {
                throw new System.Exception("Relation enumeration shoud contain one primary key.");
            }

            IRow row = new Row(fields, relations);
            this.unitOfWork.RegisterNew(row);
            this.identityMap.AddNewlyCreated(row);
            return row;
        }

        public IRow Create(IPrimaryKey pk, IEnumerable<IField> fields, IEnumerable<IForeignKey> foreignKeys)
        {
            IRow row = new Row(pk, fields, foreignKeys);
            this.unitOfWork.RegisterNew(row);
            this.identityMap.AddNewlyCreated(row);
            return row;
        }

        /// <summary>
        /// Builds a row shaped by the descriptor in which every plain field, and every field on
        /// both sides of each foreign key, holds null. For example, three field descriptors and one
        /// foreign key over one column give three null fields and one foreign key with one null
        /// field on each side.
        /// </summary>
        public IRow Create(IPrimaryKey pk, IRowDescriptor rowDescriptor)
        {
            var fields = new List<IField>();

            var foreignKeys = new List<IForeignKey>();

            foreach (var fieldDescriptor in rowDescriptor.FieldDescriptors)
            {
                fields.Add(new Field(fieldDescriptor, null));
            }

            foreach (var fk in rowDescriptor.ForeignKeyDescriptors)
            {
                var fkFields = new List<IField>();
                var fkRefFields = new List<IField>();

                foreach (var fd in fk.FieldDescriptors.Values)
                {
                    fkFields.Add(new Field(fd, null));
                }

                foreach (var fd in fk.RelatedFieldDescriptors.Values)
                {
                    fkRefFields.Add(new Field(fd, null));
                }

                foreignKeys.Add(new ForeignKey(fk.TableName, fkFields, fk.RelatedTableName, fkRefFields));
            }

            IRow row = new Row(pk, fields, foreignKeys);
            this.unitOfWork.RegisterNew(row);
            this.identityMap.AddNewlyCreated(row);
            return row;
        }

        public void UpdateDescriptor(IRowDescriptor rowDescriptor)
        {
            // Only marks the object dirty; the change is written by Commit.
            this.unitOfWork.RegisterDirty(rowDescriptor);
        }

        public void Update(IRow row)
        {
            this.unitOfWork.RegisterDirty(row);
        }

        public void Commit()
        {
            // Writes all pending work, then refreshes the identity map so later lookups reflect
            // the database.
            this.unitOfWork.Commit();
            this.identityMap.Refresh();
        }

        public void Refresh()
        {
            // Rolls back every pending create, update and delete, then refreshes the identity map.
            this.unitOfWork.Rollback();
            this.identityMap.Refresh();
        }

        /// <summary>
        /// Registers a descriptor built elsewhere, as DeserializeDatabase does with tables read
        /// from XML, using the same two steps as the public CreateDescriptor.
        /// </summary>
        private void CreateDescriptor(IRowDescriptor rowDescriptor)
        {
            this.unitOfWork.RegisterNew(rowDescriptor);
            this.identityMap.AddNewlyCreated(rowDescriptor);
        }

        private void Create(IRow row)
        {
            this.unitOfWork.RegisterNew(row);
            this.identityMap.AddNewlyCreated(row);
        }

        public void SerializeDatabase(System.IO.Stream outXml)
        {
            // The exported database takes the connection's database name.
            var database = new Database(this.connection.Database);

            // The tables are added first, then every row of each table. Because these lookups
            // clear pending deletes, exporting also cancels any delete not yet committed.
            var tables = this.RetrieveDescriptors();
            foreach (var table in tables)
            {
                database.AddTable(table);
            }

            foreach (var table in tables)
            {
                foreach (var value in this.Retrieve(table.TableName))
                {
                    database.AddRow(value);
                }
            }
            XmlSerializer ser = new XmlSerializer(typeof(Database));
            ser.Serialize(outXml, database);
        }

        public bool IsDatabaseExists(string dbName)
        {
            var ret = false;
            try
            {
                // Any exception from this lookup counts as not existing, so false does not prove
                // the database is absent.
                IORMDatabase tempDb = DatabaseMapper.RetrieveDatabase(this.connection.ConnectionStringToServer, this.connection.DBMSType, dbName);

                if (tempDb != null)
                {
                    ret = true;
                }
                else
                {
                    ret = false;
                }
            }
            catch
            {
                ret = false;
            }

            return ret;
        }

        public void DeserializeDatabase(System.IO.Stream inXml)
        {
            var srIn = new XmlSerializer(typeof(Database));
            // DTDs are prohibited and no resolver is set, so a document with a DOCTYPE fails to
            // read and no external entity is fetched.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            var database = (Database)srIn.Deserialize(XmlReader.Create(inXml, readerSettings));

            // A missing database reads as null; any other failure to read it reaches the caller.
            var isDbExist = false;
            IORMDatabase tempDb = DatabaseMapper.RetrieveDatabase(this.connection.ConnectionStringToServer, this.connection.DBMSType, this.connection.Database);

            if (tempDb != null)
            {
                isDbExist = true;
            }
            else
            {
                isDbExist = false;
            }

            // The connection's database is created empty when missing: the next Commit writes the
            // tables and rows below there, whatever name the XML gives.
            if (!isDbExist)
            {
                // ReSharper disable once ReturnValueOfPureMethodIsNotUsed
                DatabaseMapper.CreateDatabase(this.connection.ConnectionStringToServer, this.connection.DBMSType, new Database(this.connection.Database), true, false);
            }

            // Tables are registered before rows, so each table is already pending when its rows
            // are added, and parents before children, so Commit writes each key and row after
            // what it refers to.
            IORMDatabase ordered = DatabaseMapper.ParentsFirst(database);
            // Nothing is written here: the tables and rows only become pending creates, which
            // Commit writes.
            foreach (var table in ordered.Tables)
            {
                this.CreateDescriptor(table);
            }

            foreach (var row in ordered.Rows)
            {
                this.Create(row);
            }
        }
    }
}
