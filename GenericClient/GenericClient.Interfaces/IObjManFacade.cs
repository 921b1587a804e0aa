/*
 * Contract of the object manager each IConnection exposes over DynORM rows and row descriptors:
 * create, retrieve, update and delete both schemas and rows, then Commit or Refresh, plus XML
 * stream serialization of the whole database and a database existence check by name.
 */
using System.Collections.Generic;
using DynORM.Interfaces;

namespace GenericClient.Interfaces
{
    public interface IObjManFacade
    {
        IRowDescriptor RetrieveDescriptor(string name);
        IEnumerable<IRowDescriptor> RetrieveDescriptors();
        IEnumerable<IRow> Retrieve(string name);
        IRow Retrieve(IRelation primaryKey);
        IRow Retrieve(string tableName, params object[] pkFieldNameAndValues);
        void DeleteDescriptor(IRowDescriptor rowDescriptor);
        void DeleteDescriptor(string name);
        void Delete(IRow row);
        void Delete(IRelation primaryKey);
        IRowDescriptor CreateDescriptor(string name, IEnumerable<IFieldDescriptor> fieldDescriptors, IEnumerable<IRelationDescriptor> relationDescriptors);
        IRow Create(IEnumerable<IField> fields, IEnumerable<IRelation> relations);
        /// <summary>
        /// Row creation overloads take fields plus relations, an explicit key plus fields and
        /// foreign keys, or a key plus a descriptor.
        /// </summary>
        IRow Create(IPrimaryKey pk, IEnumerable<IField> fields, IEnumerable<IForeignKey> foreignKeys);
        IRow Create(IPrimaryKey pk, IRowDescriptor rowDescriptor);
        void UpdateDescriptor(IRowDescriptor rowDescriptor);
        void Update(IRow row);
        void Commit();
        void Refresh();
        void SerializeDatabase(System.IO.Stream outXml);
        void DeserializeDatabase(System.IO.Stream inXml);
        bool IsDatabaseExists(string dbName);

    }
}
