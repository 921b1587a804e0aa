/*
 * Declares the business-object mapper's operations. Each generic member has an untyped twin that
 * takes a Type or an object and returns object; WriteBatch and DeleteBatch exist only in the
 * untyped form. Reads by id take key values, and filtered reads take BLLComparison conditions on
 * members.
 */
using System;
using System.Collections.Generic;
using DynORM.Interfaces;

namespace DynORM.ER.Interfaces
{
    /// <summary>
    /// Maps attributed business classes onto tables: structure, reads (whole, deep or lazy),
    /// writes and deletes.
    /// </summary>
    public interface IBLLAdaptiveMapper
    {
        /// <summary>
        /// bllObjIDs holds one value per primary key member, ordered by each member's
        /// PrimaryKeyAttribute.Ord.
        /// </summary>
        T ReadDeep<T>(params object[] bllObjIDs);
        T Read<T>(params object[] bllObjIDs);
        IEnumerable<T> Read<T>();
        /// <summary>
        /// The predicate's conditions compare business members, not columns, and
        /// BLLComparisonOperator allows only Equal and NotEqual.
        /// </summary>
        IEnumerable<T> Read<T>(IEnumerable<BLLComparison> predicate);
        T ReadLazy<T>(params object[] bllObjIDs);
        IEnumerable<T> ReadLazy<T>();
        IEnumerable<T> ReadLazy<T>(IEnumerable<BLLComparison> predicate);
        /// <summary>
        /// Returns objects keyed by primary key, whereas UploadLazy returns an untyped sequence.
        /// </summary>
        IDictionary<IPrimaryKey, object> UploadLazyDeep<T>(T bllObj);
        System.Collections.IEnumerable UploadLazy<T>(T bllObj);
        void SubstituteChildInObj<T1, T2>(T1 parent, T2 newchild, T2 oldchild);
        void WriteDeep<T>(T bllObj, bool updateStructure);
        void Write<T>(T bllObj, bool updateStructure);
        void UpdateStructure<T>();
        void Delete<T>(T bllObj);
        void Delete<T>(params object[] bllObjIDs);
        void DeleteCascade<T>(T bllObj);
        void DeleteCascade<T>(params object[] bllObjIDs);
        T Create<T>(params object[] bllObjIDs);
        object ReadDeep(Type bllObjType, params object[] bllObjIDs);
        object Read(Type bllObjType, params object[] bllObjIDs);
        IEnumerable<object> Read(Type bllObjType);
        IEnumerable<object> Read(Type bllObjType, IEnumerable<BLLComparison> predicate);
        object ReadLazy(Type bllObjType, params object[] bllObjIDs);
        IEnumerable<object> ReadLazy(Type bllObjType);
        IEnumerable<object> ReadLazy(Type bllObjType, IEnumerable<BLLComparison> predicate);
        IDictionary<IPrimaryKey, object> UploadLazyDeep(object bllObj);
        System.Collections.IEnumerable UploadLazy(object bllObj);
        void SubstituteChildInObj(object parent, object newchild, object oldchild);
        void WriteDeep(object bllObj, bool updateStructure);
        void Write(object bllObj, bool updateStructure);
        /// <summary>
        /// The batch members take arrays of objects and have no generic form.
        /// </summary>
        void WriteBatch(object[] bllObjs, bool updateStructure);
        void UpdateStructure(Type bllObjType);
        void Delete(object bllObj);
        void Delete(Type bllObjType, params object[] bllObjIDs);
        void DeleteBatch(object[] bllObjs);
        void DeleteCascade(object bllObj);
        void DeleteCascade(Type bllObjType, params object[] bllObjIDs);
        object Create(Type bllObjType, params object[] bllObjIDs);
    }
}
