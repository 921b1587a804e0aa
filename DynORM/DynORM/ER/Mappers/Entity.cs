using System.Collections.Generic;
using DynORM.BLLMapper.Helpers;
using DynORM.Enums;
using DynORM.Interfaces;
using DynORM.Mappers;
using System;

namespace DynORM.ER.Mappers
{
    /// <summary>
    /// This class maps BLL objects to and from a database.
    /// You can use it to read, store and delete BLL objects in databases.
    /// </summary>
    public class Entity
    {
        /// <summary>
        /// Read (load) BLL objects, given their class and their PKs (eventually composed PKs), from the database.
        /// </summary>
        /// <param name="bllObjType">BLL class of the BLL objects to be read (loaded).</param>
        /// <param name="connectionString">Connection string to database where BLL objects are.</param>
        /// <param name="dbmsType">Database Management System vendor of the database where BLL objects are.</param>
        /// <param name="bllObjIDs">BLL object ID(s) (PK or PKs).</param>
        /// <returns>The BLL loaded object.</returns>
        public static object Read(Type bllObjType, string connectionString, DBMSTypes dbmsType,
                                  params object[] bllObjIDs)
        {
            // Only the keys are passed here, so the new object holds its PKs; a composed PK is
            // given as several values, in the order the factory expects.
            object ret = ObjectAndRowAux.GetInstance(dbmsType).CreateBLLObj(bllObjType, connectionString, bllObjIDs);
            // The object is marked as ghost straight after creation, so callers know its non-PK
            // fields still have to be loaded. A null result or an object that is not a
            // BLLSuperType passes through unchanged.
            LazyLoadStatus.MarkAsGhost(ret);

            return ret;
        }


        /// <summary>
        /// Read (load) a set (as generic IEnumerable) of BLL objects, from database, without a filter.
        /// </summary>
        /// <param name="bllObjType">BLL class (type) of the BLL objects to be loaded.</param>
        /// <param name="connectionString">Connection string to database where BLL objects are.</param>
        /// <param name="dbmsType">Database Management System vendor of the database where BLL objects are.</param>
        /// <returns>The loaded BLL objects.</returns>
        public static IEnumerable<object> Read(Type bllObjType, string connectionString, DBMSTypes dbmsType)
        {
            // An empty comparison list means no filter, so this overload goes through the same
            // path as a filtered read.
            return Read(bllObjType, connectionString, dbmsType, new List<BLLComparison>());
        }

        /// <summary>
        /// Read (load) a set (as generic IEnumerable) of BLL objects, from database, based on a predicate.
        /// </summary>
        /// <param name="bllObjType">BLL class (type) of the BLL objects to be loaded.</param>
        /// <param name="connectionString">Connection string to database where BLL objects are.</param>
        /// <param name="dbmsType">Database Management System vendor of the database where BLL objects are.</param>
        /// <param name="predicate">Enumerable of BLLComparison items to be used as filter.</param>
        /// <returns>The loaded BLL objects.</returns>
        public static IEnumerable<object> Read(Type bllObjType, string connectionString, DBMSTypes dbmsType,
                                               IEnumerable<BLLComparison> predicate)
        {
            // A list is always returned, never null, so callers can enumerate the result without a
            // null check.
            List<object> ret = new List<object>();

            // Without the type's table there are no BLL objects of that type in the database.
            if (!TypeAndRowDescriptorAux.GetInstance(dbmsType).IsExistsInDB(bllObjType, connectionString)) return ret;

            ret.AddRange(ObjectAndRowAux.GetInstance(dbmsType).CreateBLLObjs(bllObjType, connectionString, predicate));

            // Each returned object gets the same ghost status as a single read, so both read paths
            // leave objects in the same lazy-load state.
            foreach (object o in ret)
                LazyLoadStatus.MarkAsGhost(o);

            return ret;
        }


        /// <summary>
        /// REALLY Store the specified BLL object into database.
        /// As ORMs have a lot of overhead-cost for this, e.g., grabbing lock, verifying concurrency, use this
        /// method very carefully.
        /// </summary>
        /// <param name="bllObj">BLL object to store into database.</param>
        /// <param name="updateStructure">TRUE: update the database structure.</param>
        /// <param name="connectionString">Connection string to database where BLL objects should be stored.</param>
        /// <param name="dbmsType">Database Management System vendor of the database where BLL objects should be stored.</param>
        public static void Store(object bllObj, bool updateStructure, string connectionString, DBMSTypes dbmsType)
        {
            // Verify if we didn't start writing a version that someone with a version number
            // greater or equal than ours overwrote.
            OptimisticLockChecker.CheckOptimisticLock(bllObj, connectionString, dbmsType);

            // This runs only after the optimistic lock check has returned. Parent PKs are written
            // together with the fields, and the table structure is changed only when
            // updateStructure is true.
            ObjectAndRowAux.GetInstance(dbmsType).StoreParentsPKsandFields(connectionString, bllObj, updateStructure);
        }


        /// <summary>
        /// Create the table of a BLL class, or alter it to the class's current members.
        /// </summary>
        /// <param name="bllObjType">BLL class whose table is stored.</param>
        /// <param name="connectionString">Connection string to database where the table should be.</param>
        /// <param name="dbmsType">Database Management System vendor of that database.</param>
        public static void StoreStructure(Type bllObjType, string connectionString, DBMSTypes dbmsType)
        {
            RowDescriptorMapper.Store(connectionString, dbmsType, TypeAndRowDescriptorAux.GetInstance(dbmsType).GetBLLObjTypeRowDescriptor(bllObjType));
        }


        /// <summary>
        /// Delete from database the BLL object mapped in.
        /// </summary>
        /// <param name="bllObj">BLL object mapped in which specifies the row to be deleted.</param>
        /// <param name="connectionString">Connection string to database where BLL objects is.</param>
        /// <param name="dbmsType">Database Management System vendor of the database where BLL object is.</param>
        public static void Delete(object bllObj, string connectionString, DBMSTypes dbmsType)
        {
            // Which row is deleted is taken from the object's own mapped keys, so the object must
            // already carry its PK values.
            ObjectAndRowAux.GetInstance(dbmsType).DeleteBLLObj(bllObj, connectionString);
        }
    }
}
