/*
 * Contract for looking up row descriptors and rows by name or key, registering newly created rows
 * and descriptors, and refreshing; its read members match those of IObjManFacade.
 */
using System.Collections.Generic;
using DynORM.Interfaces;

namespace GenericClient.Interfaces
{
    public interface IIdentityMap
    {
        IRowDescriptor RetrieveDescriptor(string name);
        IEnumerable<IRowDescriptor> RetrieveDescriptors();
        IEnumerable<IRow> Retrieve(string name);
        IRow Retrieve(IRelation primaryKey);
        IRow Retrieve(string tableName, params object[] pkFieldNameAndValues);
        void AddNewlyCreated(IRow row);
        void AddNewlyCreated(IRowDescriptor rowDescriptor);
        void Refresh();
    }
}
