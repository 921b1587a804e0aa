/*
 * Maps business objects to and from database rows by calling the static Entity, EntityRelation and
 * RowDescriptorMapper helpers with one connection string and DBMS kind, and adds graph walks on
 * top of them. Deep reads, deep writes and cascade deletes each have a private recursive helper
 * and a dictionary keyed by primary key. The public entry point clears that dictionary, and the
 * helper then registers each object before it visits the object's children, so each row is handled
 * once and cycles end. Most operations come in two forms, one taking the type from T and one
 * taking a Type, and the two follow the same steps.
 */
using DynORM.Enums;
using System;
using System.Collections.Generic;
using System.Reflection;
using DynORM.ER.Mappers;
using DynORM.Mappers;
using DynORM.ConfigExtensions;
using System.Linq;
using DynORM.Interfaces;
using DynORM.BLLMapper.Helpers;
using DynORM.ER.Interfaces;
using DynORM.Interfaces.BLLMapper.Enum;
using DynORM.Interfaces.BLLMapper.Attributes;

namespace DynORM.BLLMapper
{
    /// <summary>
    /// Keeps three identity maps as instance state between calls, so a deep operation's result
    /// dictionary stays valid only until the next call on the same mapper clears it.
    /// </summary>
    public class BLLAdaptiveMapper : IBLLAdaptiveMapper
    {

        /// <summary>
        /// Set once in a constructor and passed unchanged to every static mapper call, so all
        /// operations on one instance use the same database and dialect.
        /// </summary>
        private string connectionString;
        private DBMSTypes dbmsType;

        /// <summary>
        /// Holds one instance per primary key for deep reads. ReadingDeepInner and the Read-all
        /// overloads use it to reuse an object already built for a key instead of a second copy.
        /// UploadLazyDeep returns this same dictionary to its caller.
        /// </summary>
        private Dictionary<IPrimaryKey, object> instanciatedObjects =
            new Dictionary<IPrimaryKey, object>();
        /// <summary>
        /// Records the primary keys already passed to Entity.Store during one WriteDeep, so
        /// WritingDeepInner stores each row once and stops on cyclic references.
        /// </summary>
        private Dictionary<IPrimaryKey, object> storedEntities =
            new Dictionary<IPrimaryKey, object>();
        /// <summary>
        /// Records the primary keys already visited during one cascade or deep delete. An object is
        /// added before its children are visited, so a child that points back to it is not deleted
        /// again.
        /// </summary>
        private Dictionary<IPrimaryKey, object> deletedObjects =
            new Dictionary<IPrimaryKey, object>();

        /// <summary>
        /// Uses the given values directly. The settings section is not read.
        /// </summary>
        public BLLAdaptiveMapper(string connectionString, DBMSTypes dbmsType)
        {
            this.connectionString = connectionString;
            this.dbmsType = dbmsType;
        }        

        /// <summary>
        /// Takes both values from DatabaseConfigSection. Enum.Parse is case-sensitive here and
        /// throws if the configured DBMS name is not a DBMSTypes member.
        /// </summary>
        public BLLAdaptiveMapper()
        {
            this.connectionString = DatabaseConfigSection.Settings.ConnectionString;
            var dbms = DatabaseConfigSection.Settings.DBMS;
            this.dbmsType = (DBMSTypes)Enum.Parse(typeof(DBMSTypes), dbms);
        }


        /// <summary>
        /// Walks the graph depth-first from bllObj. A key seen for the first time gets its
        /// relations read, is registered, and then its children are walked with it as their parent.
        /// A repeated key is not read again. Instead, the parent's reference is pointed at the
        /// instance already registered.
        /// </summary>
        private void ReadingDeepInner(object parent, object bllObj)
        {
            object oldObjWithTheSameID;

            // The primary key comes from the object's own key members, so it must already be set;
            // Entity.Read fills it for the root.
            if (!this.instanciatedObjects.TryGetValue(
                ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(bllObj), out oldObjWithTheSameID))
            {
                EntityRelation.Read(bllObj,
                                    this.connectionString,
                                    this.dbmsType);

                // Registration happens before the recursion, so a child that refers back to bllObj
                // finds it and takes the substitute branch instead of looping.
                this.instanciatedObjects.Add(ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(bllObj), bllObj);

                foreach (var child in EntityRelation.GetChildren(bllObj))
                {
                    ReadingDeepInner(bllObj, child);
                }
            }
            else
            {
                // Argument order is (parent, newchild, oldchild). The registered instance replaces
                // the freshly read bllObj inside parent. The root call passes a null parent, and
                // after the Clear in each entry point the root is never already registered, so
                // parent is not null here.
                ObjectAndRowAux.SubstituteChildInObj(parent, oldObjWithTheSameID, bllObj);
            }
        }

        /// <summary>
        /// Stores the entity row, then its relations, then walks every child not yet in
        /// storedEntities. Parents are therefore written before their children, and each key is
        /// written at most once per WriteDeep.
        /// </summary>
        private void WritingDeepInner(object bllObj, bool updateStructure)
        {
            Entity.Store(bllObj, updateStructure, this.connectionString, this.dbmsType);
            // Dictionary.Add throws on a duplicate key. The root is safe because WriteDeep clears
            // the dictionary first, and each child is checked before recursion.
            this.storedEntities.Add(ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(bllObj) , bllObj);
            
            // For a BLLSuperType object whose relations are still a ghost or are loading, only the
            // entity row is written. Its relations are neither reset nor stored, and its children
            // are not walked.
            if (bllObj is BLLSuperType && LazyLoadStatus.IsGhostOrLoading(bllObj))
                return;

            // Existing relation rows are reset before the current ones are stored, so relations
            // removed from the object do not survive the write.
            EntityRelation.ResetAll(bllObj,
                                        this.connectionString,
                                        this.dbmsType);

            EntityRelation.Store(bllObj,
                                    this.connectionString,
                                    this.dbmsType);

            object objDummy;
            // Item2 of each extended child tuple is the child object itself. Children already
            // stored in this pass, including the root, are skipped.
            foreach (var child in EntityRelation.GetChildrenExtended(bllObj))
            {
                if (!this.storedEntities.TryGetValue(ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(child.Item2), out objDummy))
                {
                    WritingDeepInner(child.Item2, updateStructure);
                }
            }
        }


        /// <summary>
        /// Deletes children before their parent, following every relation except many-to-many. Each
        /// object is registered in deletedObjects first. The walk returns early when the type's
        /// table or the object's row is missing.
        /// </summary>
        public void DeletingCascadeInner(object bllObj)
        {
            // Add throws if the key is already present. DeleteCascade clears the dictionary, and
            // the loop below checks before recursing, so a key reaches here once per cascade.
            deletedObjects.Add(ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(bllObj),bllObj);

            var bllObjRowDescriptor = TypeAndRowDescriptorAux.GetInstance(dbmsType).GetBLLObjTypeRowDescriptor(bllObj.GetType());

            // Stops at once when the table for this type is missing or the row for this key is
            // missing, so a child that is absent from the database does not cause a delete.
            if (!RowDescriptorMapper
                .IsExistsInDB(bllObjRowDescriptor,
                                this.connectionString,
                                this.dbmsType)
                ||
                !ObjectAndRowAux.GetInstance(dbmsType).IsObjExistsInDB(
                                this.connectionString,
                                bllObj)
                )
                return;

            // Children linked only through many-to-many relations are left in place. Those links
            // are reset with the parent below.
            var children = EntityRelation.GetChildsFromObjExcludeManyToManyExtended(bllObj);
            object objDummy;

            foreach (var child in children)
            {
                if (!deletedObjects.TryGetValue(ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(child.Item2), out objDummy))
                {
                    DeletingCascadeInner(child.Item2);
                }
            }

            // Checks again after the children were processed, because those deletes ran in
            // between. The row is deleted only if it is still present.
            if (!ObjectAndRowAux.GetInstance(dbmsType).IsObjExistsInDB(
                                this.connectionString,
                                bllObj)
                )
                return;

            // Relation rows are reset before the entity row is deleted.
            EntityRelation.ResetAll(bllObj,
                            this.connectionString,
                            this.dbmsType);

            Entity.Delete(bllObj,
                            this.connectionString,
                            this.dbmsType);
        }

        /// <summary>
        /// Same walk as DeletingCascadeInner, except that it follows every child, including
        /// many-to-many ones, and deletes each entity without resetting its relations first.
        /// </summary>
        public void DeletingDeepInner(object bllObj)
        {
            deletedObjects.Add(ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(bllObj), bllObj);

            var bllObjRowDescriptor = TypeAndRowDescriptorAux.GetInstance(dbmsType).GetBLLObjTypeRowDescriptor(bllObj.GetType());

            if (!RowDescriptorMapper
                .IsExistsInDB(bllObjRowDescriptor,
                                this.connectionString,
                                this.dbmsType)
                ||
                !ObjectAndRowAux.GetInstance(dbmsType).IsObjExistsInDB(
                                this.connectionString,
                                bllObj)
                )
                return;

            // GetChildrenExtended includes many-to-many children, so objects reachable only
            // through a link table are deleted as well.
            var children = EntityRelation.GetChildrenExtended(bllObj);
            object objDummy;

            foreach (var child in children)
            {
                if (!deletedObjects.TryGetValue(ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(child.Item2), out objDummy)) 
                {
                    DeletingDeepInner(child.Item2);
                }
            }

            // Checks the row again after the recursive deletes, and deletes only if it still
            // exists.
            if (!ObjectAndRowAux.GetInstance(dbmsType).IsObjExistsInDB(
                                this.connectionString,
                                bllObj)
                )
                return;

            Entity.Delete(bllObj,
                            this.connectionString,
                            this.dbmsType);
        }

        /// <summary>
        /// Returns the items of listToConsider whose primary key equals that of some child of
        /// bllObj. Results follow the order of the children, then of the list. If the list holds
        /// two objects with the same key, both are returned. An empty list or a childless object
        /// gives an empty result.
        /// </summary>
        private IEnumerable<object> GetChildren(object bllObj, IEnumerable<object> listToConsider)
        {
            List<object> toReturn = new List<object>();

            IEnumerable<object> children = EntityRelation.GetChildren(bllObj);
            foreach (var child in children)
            {
                foreach (var l in listToConsider)
                {
                    if (ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(child).Equals(ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(l)))
                    {
                        toReturn.Add(l);
                    }
                }
            }

            return toReturn;
        }


        /// <summary>
        /// Reads one object by its key values and then loads its whole reachable graph, sharing one
        /// instance per primary key.
        /// </summary>
        public T ReadDeep<T>(params object[] bllObjIDs)
        {
            Type bllObjType = typeof(T);

            if (bllObjType == null)
                throw new NullReferenceException("ReadDeep method's parameter 'bllObjType' cannot be null");

            // Resets identity tracking so objects from an earlier read are not reused in this
            // graph.
            instanciatedObjects.Clear();
            var toReturn = (T)Entity.Read(
                                    bllObjType,
                                    this.connectionString,
                                    this.dbmsType,
                                    bllObjIDs);

            // A null result means no row matched. It is returned as is, without walking relations.
            if (toReturn != null)
                this.ReadingDeepInner(null, toReturn);

            return toReturn;

        }

        /// <summary>
        /// Chooses the depth by type. A BLLSuperType-derived object gets its row and one level of
        /// relations. Any other type goes through ReadDeep and gets the full graph.
        /// </summary>
        public T Read<T>(params object[] bllObjIDs)
        {
            Type bllObjType = typeof(T);

            if (bllObjType == null)
                throw new NullReferenceException("Read method's parameter 'bllObjType' cannot be null");

            T toReturn;

            // Only the root's relations are read here. Children are not walked, and no identity
            // map is used.
            if (typeof(BLLSuperType).IsAssignableFrom(bllObjType))
            {
                toReturn = (T)Entity
                         .Read(
                             bllObjType,
                             this.connectionString,
                             this.dbmsType,
                             bllObjIDs);
                if (toReturn != null)
                    EntityRelation
                         .Read(
                                     toReturn,
                                     this.connectionString,
                                     this.dbmsType);

            }
            else
            {
                // Types not derived from BLLSuperType are always read as the full graph.
                toReturn = this.ReadDeep<T>(bllObjIDs);
            }

            return toReturn;
        }

        /// <summary>
        /// Reads every row of a BLLSuperType-derived type and one level of relations for each row.
        /// Children with the same key are shared across all the returned roots.
        /// </summary>
        public IEnumerable<T> Read<T>()
        {
            Type bllObjType = typeof(T);

            if (bllObjType == null)
                throw new NullReferenceException("Read method's parameter 'bllObjType' cannot be null");

            // Other types throw here, because they would need a full graph for every row.
            if (!typeof(BLLSuperType).IsAssignableFrom(bllObjType))
                throw new Exception(
                    "Reading full graph of related objects for all objects of this type is not implemented. It may cause huge overhead. Use Read(Type bllObjType, params object[] bllObjIDs) instead.");

            // Only children are registered below. The roots themselves are not added as keys.
            instanciatedObjects.Clear();

            IEnumerable<T> toReturn = Entity.Read(
                                        bllObjType,
                                        this.connectionString,
                                        this.dbmsType).Cast<T>();

            object objDummy;
            // Example: roots A and B both have a child C with key 7. While A is processed, A's C
            // is registered under 7. When B is processed, key 7 is found, and
            // SubstituteChildInObj(B, A's C, B's C) makes B point at A's instance.
            foreach (var rootBLLObj in toReturn)
            {
                EntityRelation
                     .Read(
                                 rootBLLObj,
                                 this.connectionString,
                                 this.dbmsType);

                foreach (var child in EntityRelation.GetChildrenExtended(rootBLLObj))
                {
                    // On a hit, objDummy holds the earlier instance, and it replaces the current
                    // child inside rootBLLObj.
                    if (instanciatedObjects.TryGetValue(
                        ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(child.Item2), out objDummy))
                    {
                        ObjectAndRowAux.SubstituteChildInObj(rootBLLObj, objDummy, child.Item2);
                    }
                    else
                    {
                        instanciatedObjects.Add(ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(child.Item2), child.Item2);
                    }
                }

            }

            return toReturn;
        }

        /// <summary>
        /// Same as the read-all overload, but the rows come from Entity.Read filtered by the given
        /// comparisons before relations are read and children are shared.
        /// </summary>
        public IEnumerable<T> Read<T>(IEnumerable<BLLComparison> predicate)
        {
            Type bllObjType = typeof(T);

            if (bllObjType == null)
                throw new NullReferenceException("Read method's parameter 'bllObjType' cannot be null");

            if (!typeof(BLLSuperType).IsAssignableFrom(bllObjType))
                throw new Exception(
                    "Reading full graph of related objects for all objects of this type is not implemented. It may cause huge overhead. Use Read(Type bllObjType, params object[] bllObjIDs) instead.");

            instanciatedObjects.Clear();

            IEnumerable<T> toReturn =
                Entity.Read(bllObjType,
                            this.connectionString,
                            this.dbmsType,
                            predicate).Cast<T>();

            object objDummy;
            foreach (var rootBLLObj in toReturn)
            {
                EntityRelation
                     .Read(
                                 rootBLLObj,
                                 this.connectionString,
                                 this.dbmsType);

                foreach (var child in EntityRelation.GetChildrenExtended(rootBLLObj))
                {
                    if (instanciatedObjects.TryGetValue(
                        ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(child.Item2), out objDummy))
                    {
                        ObjectAndRowAux.SubstituteChildInObj(rootBLLObj, objDummy, child.Item2);
                    }
                    else
                    {
                        instanciatedObjects.Add(ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(child.Item2), child.Item2);
                    }
                }

            }

            return toReturn;
        }

        /// <summary>
        /// Reads only the entity row for the given keys. No relations are read, and the identity
        /// map is not touched. Only BLLSuperType-derived types are accepted.
        /// </summary>
        public T ReadLazy<T>(params object[] bllObjIDs)
        {
            Type bllObjType = typeof(T);

            if (bllObjType == null)
                throw new NullReferenceException("ReadLazy method's parameter 'bllObjType' cannot be null");
            if (!typeof(BLLSuperType).IsAssignableFrom(bllObjType))
                throw new Exception(
                    "Lazy loading can't be applied to POCO. Object should be of BLLSuperType-derived class.");

            var toReturn = (T)Entity
                     .Read(
                         bllObjType,
                         this.connectionString,
                         this.dbmsType,
                         bllObjIDs);

            return toReturn;

        }

        /// <summary>
        /// Reads every row of the type without relations. Only BLLSuperType-derived types are
        /// accepted.
        /// </summary>
        public IEnumerable<T> ReadLazy<T>()
        {
            Type bllObjType = typeof(T);

            if (bllObjType == null)
                throw new NullReferenceException("ReadLazy method's parameter 'bllObjType' cannot be null");
            if (!typeof(BLLSuperType).IsAssignableFrom(bllObjType))
                throw new Exception(
                    "Lazy loading can't be applied to POCO. Object should be of BLLSuperType-derived class.");

            IEnumerable<T> toReturn = Entity.Read(
                                        bllObjType,
                                        this.connectionString,
                                        this.dbmsType).Cast<T>();

            return toReturn;
        }

        /// <summary>
        /// Reads the rows matching the comparisons without relations. Only BLLSuperType-derived
        /// types are accepted.
        /// </summary>
        public IEnumerable<T> ReadLazy<T>(IEnumerable<BLLComparison> predicate)
        {
            Type bllObjType = typeof(T);

            if (bllObjType == null)
                throw new NullReferenceException("ReadLazy method's parameter 'bllObjType' cannot be null");

            if (!typeof(BLLSuperType).IsAssignableFrom(bllObjType))
                throw new Exception(
                    "Lazy loading can't be applied to POCO. Object should be of BLLSuperType-derived class.");

            IEnumerable<T> toReturn =
                Entity.Read(bllObjType,
                            this.connectionString,
                            this.dbmsType,
                            predicate).Cast<T>();

            return toReturn;
        }


        /// <summary>
        /// Loads the full graph under an object that was read lazily and returns every instance it
        /// registered, keyed by primary key, with bllObj among them.
        /// </summary>
        public IDictionary<IPrimaryKey, object> UploadLazyDeep<T>(T bllObj) 
        {
            if (bllObj == null)
                throw new NullReferenceException("UploadLazy method's parameter 'bllObj' cannot be null");
            if (!(bllObj is BLLSuperType))
                throw new Exception(
                    "Lazy loading logic can be applied only to BLLSuperType-derived class object.");
            // An object already loaded or loading yields a new empty dictionary, and nothing is
            // read.
            if (LazyLoadStatus.IsLoaded(bllObj) || LazyLoadStatus.IsLoading(bllObj))
                return new Dictionary<IPrimaryKey,object>();

            this.instanciatedObjects.Clear();
            this.ReadingDeepInner(null, bllObj);

            // The caller gets the mapper's own dictionary. A later deep read, read-all or
            // UploadLazyDeep on this mapper clears or refills it.
            return this.instanciatedObjects;
        }

        /// <summary>
        /// Reads one level of relations for a lazily read object and returns its direct children.
        /// </summary>
        public System.Collections.IEnumerable UploadLazy<T>(T bllObj)
        {
            if (bllObj == null)
                throw new NullReferenceException("UploadLazy method's parameter 'bllObj' cannot be null");
            if (!(bllObj is BLLSuperType))
                throw new Exception(
                    "Lazy loading logic can be applied only to BLLSuperType-derived class object.");
            // Returns null, not an empty sequence, when the object is already loaded or loading.
            if (LazyLoadStatus.IsLoaded(bllObj) || LazyLoadStatus.IsLoading(bllObj))
                return null;


            EntityRelation.Read(bllObj,
                                this.connectionString,
                                this.dbmsType);

            // Children come from the relations just read into bllObj.
            return EntityRelation.GetChildren(bllObj);
        }

        /// <summary>
        /// newchild takes the place of oldchild inside parent. The order matches the calls in
        /// ReadingDeepInner.
        /// </summary>
        public void SubstituteChildInObj<T1, T2>(T1 parent, T2 newchild, T2 oldchild)
        {
            ObjectAndRowAux.SubstituteChildInObj(parent, newchild, oldchild);
        }

        /// <summary>
        /// Writes bllObj and everything reachable from it. storedEntities is cleared first, so
        /// every object is written again, even if an earlier call stored it.
        /// </summary>
        public void WriteDeep<T>(T bllObj, bool updateStructure)
        {
            if (bllObj == null) throw new NullReferenceException("WriteDeep method's parameter 'bllObj' cannot be null");

            this.storedEntities.Clear();
            this.WritingDeepInner(bllObj, updateStructure);
        }

        /// <summary>
        /// Writes the entity row and replaces its relation rows. Related objects are not stored
        /// themselves.
        /// </summary>
        public void Write<T>(T bllObj, bool updateStructure)
        {
            if (bllObj == null) throw new NullReferenceException("Write method's parameter 'bllObj' cannot be null");

            Entity.Store(bllObj,
                            updateStructure,
                            this.connectionString,
                            this.dbmsType);

            EntityRelation.ResetAll(bllObj,
                                    this.connectionString,
                                    this.dbmsType);

            EntityRelation.Store(bllObj,
                                    this.connectionString,
                                    this.dbmsType);
        }

        /// <summary>
        /// Asks Entity.StoreStructure to update the storage structure for T. No object data is
        /// written.
        /// </summary>
        public void UpdateStructure<T>()
        {
            Type bllObjType = typeof(T);

            Entity.StoreStructure(bllObjType,
                                     this.connectionString,
                                     this.dbmsType);
        }


        /// <summary>
        /// Resets the object's relation rows, then deletes its entity row. Related objects are not
        /// deleted.
        /// </summary>
        public void Delete<T>(T bllObj)
        {
            if (bllObj == null)
                throw new NullReferenceException("Delete method's parameter 'bllObj' cannot be null");

            EntityRelation.ResetAll(bllObj,
                                    this.connectionString,
                                    this.dbmsType);

            Entity.Delete(bllObj,
                                this.connectionString,
                                this.dbmsType);


        }

        /// <summary>
        /// Loads the object first, because Delete needs an instance. For a type not derived from
        /// BLLSuperType, Read&lt;T&gt; loads its full graph, yet only the root is deleted.
        /// </summary>
        public void Delete<T>(params object[] bllObjIDs)
        {
            Type bllObjType = typeof(T);

            if (bllObjType == null)
                throw new NullReferenceException("Delete method's parameter 'bllObjType' cannot be null");

            // When no row matches, Read<T> returns null and nothing is deleted.
            var bllObj = this.Read<T>(bllObjIDs);
            if (bllObj != null)
                this.Delete<T>(bllObj);
        }

        /// <summary>
        /// Starts a cascade delete from bllObj with a fresh deletedObjects set.
        /// </summary>
        public void DeleteCascade<T>(T bllObj)
        {
            if (bllObj == null)
                throw new NullReferenceException("Delete method's parameter 'bllObj' cannot be null");

            // Without this Clear, keys from an earlier cascade would block DeletingCascadeInner's
            // Add or skip children.
            deletedObjects.Clear();
            this.DeletingCascadeInner(bllObj);
        }

        /// <summary>
        /// There is no null guard of its own. If no row matches, the null check in DeleteCascade
        /// throws NullReferenceException.
        /// </summary>
        public void DeleteCascade<T>(params object[] bllObjIDs)
        {
            T bllObj = this.Read<T>(bllObjIDs);
            this.DeleteCascade<T>(bllObj);
        }

        /// <summary>
        /// Builds a new, unsaved instance and sets its key. The key goes through constructor
        /// arguments if any public constructor carries PrimaryConstructorAttribute. Otherwise the
        /// parameterless constructor runs and the key members are assigned by position.
        /// </summary>
        public T Create<T>(params object[] bllObjIDs)
        {
            Type bllObjType = typeof(T);

            if (bllObjType == null)
                throw new NullReferenceException("Create method's parameter 'bllObjType' cannot be null");

            T toReturn;

            bool hasPrimaryConstructorDefined = false;

            // Check constructors marked with PrimaryConstructorAttribute
            foreach (var constructor in bllObjType.GetConstructors())
            {
                // A constructor counts only when the attribute appears on it exactly once.
                // Inherited attributes are included.
                if (constructor.GetCustomAttributes(typeof(PrimaryConstructorAttribute), true).Count() == 1)
                {
                    //Found PrimaryConstructorAttribute
                    hasPrimaryConstructorDefined = true;
                }
            }

            if (hasPrimaryConstructorDefined)
            {
                // Activator picks whichever public constructor fits the argument types of
                // bllObjIDs, which is not necessarily the marked one. If none fits, it throws.
                toReturn = (T)Activator.CreateInstance(bllObjType, bllObjIDs);
            }
            else
            {
                // Handling no parameters constructor
                toReturn = (T)Activator.CreateInstance(bllObjType);

                // Each entry maps a position in bllObjIDs to the field or property that receives
                // it.
                var primaryKeyMemberInfoCollection =
                    TypeAndRowDescriptorAux.GetBLLObjTypePrimaryKeyMemberInfos(bllObjType);

                // Example: entries {0: field Id, 1: property Code} with bllObjIDs (5, "X") set Id
                // = 5 and Code = "X". Passing fewer values than the highest position needs throws
                // IndexOutOfRangeException.
                foreach (var primaryKeyMemberInfoCollectionItem in primaryKeyMemberInfoCollection)
                {
                    if (primaryKeyMemberInfoCollectionItem.Value is FieldInfo)
                        ((FieldInfo)primaryKeyMemberInfoCollectionItem.Value)
                            .SetValue(toReturn, bllObjIDs[primaryKeyMemberInfoCollectionItem.Key]);
                    else if (primaryKeyMemberInfoCollectionItem.Value is PropertyInfo)
                        ((PropertyInfo)primaryKeyMemberInfoCollectionItem.Value)
                            .SetValue(toReturn, bllObjIDs[primaryKeyMemberInfoCollectionItem.Key], null);
                    else
                        throw new Exception("Primary key member should be either field or property.");
                }
            }

            return toReturn;
        }



        //non-generic type methods


        public object ReadDeep(Type bllObjType, params object[] bllObjIDs)
        {
            if (bllObjType == null)
                throw new NullReferenceException("ReadDeep method's parameter 'bllObjType' cannot be null");

            // Type-based twin of ReadDeep<T>. The identity map is cleared, the root is read by
            // key, and a non-null result has its whole graph walked.
            instanciatedObjects.Clear();
            var toReturn = Entity.Read(
                                    bllObjType,
                                    this.connectionString,
                                    this.dbmsType,
                                    bllObjIDs);
            
            if (toReturn != null)
                this.ReadingDeepInner(null, toReturn);

            return toReturn;

        }

        /// <summary>
        /// Type-based twin of Read&lt;T&gt;(ids). BLLSuperType-derived types get one level of
        /// relations, and every other type gets the full graph through ReadDeep.
        /// </summary>
        public object Read(Type bllObjType, params object[] bllObjIDs)
        {
            if (bllObjType == null)
                throw new NullReferenceException("Read method's parameter 'bllObjType' cannot be null");

            object toReturn;

            if (typeof(BLLSuperType).IsAssignableFrom(bllObjType))
            {
                toReturn = Entity
                         .Read(
                             bllObjType,
                             this.connectionString,
                             this.dbmsType,
                             bllObjIDs);
                if (toReturn != null)
                    EntityRelation
                         .Read(
                                     toReturn,
                                     this.connectionString,
                                     this.dbmsType);

            }
            else
            {
                toReturn = this.ReadDeep(bllObjType, bllObjIDs);
            }

            return toReturn;
        }

        /// <summary>
        /// Type-based twin of Read&lt;T&gt;(). Roots get one level of relations, and children that
        /// share a primary key are merged across roots. The sequence from Entity.Read is returned
        /// without a cast.
        /// </summary>
        public IEnumerable<object> Read(Type bllObjType)
        {
            if (bllObjType == null)
                throw new NullReferenceException("Read method's parameter 'bllObjType' cannot be null");

            if (!typeof(BLLSuperType).IsAssignableFrom(bllObjType))
                throw new Exception(
                    "Reading full graph of related objects for all objects of this type is not implemented. It may cause huge overhead. Use Read(Type bllObjType, params object[] bllObjIDs) instead.");

            instanciatedObjects.Clear();
            
            IEnumerable<object> toReturn = Entity.Read(
                                        bllObjType,
                                        this.connectionString, 
                                        this.dbmsType);

            object objDummy;
            foreach (var rootBLLObj in toReturn)
            {
                EntityRelation
                     .Read(
                                 rootBLLObj,
                                 this.connectionString,
                                 this.dbmsType);

                foreach (var child in EntityRelation.GetChildrenExtended(rootBLLObj))
                {
                    if (instanciatedObjects.TryGetValue(
                        ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(child.Item2), out objDummy))
                    {
                        ObjectAndRowAux.SubstituteChildInObj(rootBLLObj, objDummy, child.Item2);
                    }
                    else 
                    {
                        instanciatedObjects.Add(ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(child.Item2), child.Item2);
                    }
                }

            }

            return toReturn;
        }

        /// <summary>
        /// Type-based twin of Read&lt;T&gt;(predicate). The rows are filtered by the comparisons,
        /// then child instances are shared by key as in the read-all overload.
        /// </summary>
        public IEnumerable<object> Read(Type bllObjType, IEnumerable<BLLComparison> predicate)
        {
            if (bllObjType == null)
                throw new NullReferenceException("Read method's parameter 'bllObjType' cannot be null");

            if (!typeof(BLLSuperType).IsAssignableFrom(bllObjType))
                throw new Exception(
                    "Reading full graph of related objects for all objects of this type is not implemented. It may cause huge overhead. Use Read(Type bllObjType, params object[] bllObjIDs) instead.");

            instanciatedObjects.Clear();

            IEnumerable<object> toReturn =
                Entity.Read(bllObjType,
                            this.connectionString,
                            this.dbmsType,
                            predicate);

            object objDummy;
            foreach (var rootBLLObj in toReturn)
            {
                EntityRelation
                     .Read(
                                 rootBLLObj,
                                 this.connectionString,
                                 this.dbmsType);

                foreach (var child in EntityRelation.GetChildrenExtended(rootBLLObj))
                {
                    if (instanciatedObjects.TryGetValue(
                        ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(child.Item2), out objDummy))
                    {
                        ObjectAndRowAux.SubstituteChildInObj(rootBLLObj, objDummy, child.Item2);
                    }
                    else
                    {
                        instanciatedObjects.Add(ObjectAndRowAux.GetInstance(dbmsType).GetPrimaryKeyFromObj(child.Item2), child.Item2);
                    }
                }

            }

            return toReturn;
        }

        /// <summary>
        /// Type-based twin of ReadLazy&lt;T&gt;(ids). Only the entity row is read.
        /// </summary>
        public object ReadLazy(Type bllObjType, params object[] bllObjIDs)
        {
            if (bllObjType == null)
                throw new NullReferenceException("ReadLazy method's parameter 'bllObjType' cannot be null");
            if (!typeof(BLLSuperType).IsAssignableFrom(bllObjType))
                throw new Exception(
                    "Lazy loading can't be applied to POCO. Object should be of BLLSuperType-derived class.");


            var toReturn = Entity
                     .Read(
                         bllObjType,
                         this.connectionString,
                         this.dbmsType,
                         bllObjIDs);

            return toReturn;

        }

        /// <summary>
        /// Type-based twin of ReadLazy&lt;T&gt;(). Every row is read without relations.
        /// </summary>
        public IEnumerable<object> ReadLazy(Type bllObjType)
        {
            if (bllObjType == null)
                throw new NullReferenceException("ReadLazy method's parameter 'bllObjType' cannot be null");
            if (!typeof(BLLSuperType).IsAssignableFrom(bllObjType))
                throw new Exception(
                    "Lazy loading can't be applied to POCO. Object should be of BLLSuperType-derived class.");

            IEnumerable<object> toReturn = Entity.Read(
                                        bllObjType,
                                        this.connectionString, 
                                        this.dbmsType);

            return toReturn;
        }

        /// <summary>
        /// Type-based twin of ReadLazy&lt;T&gt;(predicate). Filtered rows are read without
        /// relations.
        /// </summary>
        public IEnumerable<object> ReadLazy(Type bllObjType, IEnumerable<BLLComparison> predicate)
        {
            if (bllObjType == null)
                throw new NullReferenceException("ReadLazy method's parameter 'bllObjType' cannot be null");
            if (!typeof(BLLSuperType).IsAssignableFrom(bllObjType))
                throw new Exception(
                    "Lazy loading can't be applied to POCO. Object should be of BLLSuperType-derived class.");

            IEnumerable<object> toReturn =
                Entity.Read(bllObjType,
                            this.connectionString,
                            this.dbmsType,
                            predicate);
            return toReturn;
        }

        /// <summary>
        /// Type-based twin of UploadLazyDeep&lt;T&gt;. It returns the mapper's live identity map,
        /// or a new empty dictionary when the object is already loaded or loading.
        /// </summary>
        public IDictionary<IPrimaryKey, object> UploadLazyDeep(object bllObj) 
        {
            if (bllObj == null)
                throw new NullReferenceException("UploadLazy method's parameter 'bllObj' cannot be null");
            if (!(bllObj is BLLSuperType))
                throw new Exception(
                    "Lazy loading logic can be applied only to BLLSuperType-derived class object.");
            if (LazyLoadStatus.IsLoaded(bllObj) || LazyLoadStatus.IsLoading(bllObj))
                return new Dictionary<IPrimaryKey, object>();
            
            this.instanciatedObjects.Clear();
            this.ReadingDeepInner(null, bllObj);

            return this.instanciatedObjects;
        }

        /// <summary>
        /// Type-based twin of UploadLazy&lt;T&gt;. It returns null when the object is already
        /// loaded or loading, and otherwise the direct children after reading one level.
        /// </summary>
        public System.Collections.IEnumerable UploadLazy(object bllObj)
        {
            if (bllObj == null)
                throw new NullReferenceException("UploadLazy method's parameter 'bllObj' cannot be null");
            if (!(bllObj is BLLSuperType))
                throw new Exception(
                    "Lazy loading logic can be applied only to BLLSuperType-derived class object.");
            if (LazyLoadStatus.IsLoaded(bllObj) || LazyLoadStatus.IsLoading(bllObj))
                return null;


            EntityRelation.Read(bllObj,
                                this.connectionString,
                                this.dbmsType);

            return EntityRelation.GetChildren(bllObj);
        }

        /// <summary>
        /// newchild replaces oldchild inside parent.
        /// </summary>
        public void SubstituteChildInObj(object parent, object newchild, object oldchild)
        {
            ObjectAndRowAux.SubstituteChildInObj(parent, newchild, oldchild);
        }

        /// <summary>
        /// Type-based twin of WriteDeep&lt;T&gt;. The per-call set of stored keys is cleared before
        /// the walk.
        /// </summary>
        public void WriteDeep(object bllObj, bool updateStructure)
        {
            if (bllObj == null) throw new NullReferenceException("WriteDeep method's parameter 'bllObj' cannot be null");

            this.storedEntities.Clear();
            this.WritingDeepInner(bllObj, updateStructure);
        }

        /// <summary>
        /// Writes the entity row, then resets and stores its relations. Related objects themselves
        /// are not stored.
        /// </summary>
        public void Write(object bllObj, bool updateStructure)
        {
            if (bllObj == null) throw new NullReferenceException("Write method's parameter 'bllObj' cannot be null");

            Entity.Store(bllObj,
                            updateStructure,
                            this.connectionString,
                            this.dbmsType);

            EntityRelation.ResetAll(bllObj, 
                                    this.connectionString, 
                                    this.dbmsType);

            EntityRelation.Store(bllObj,  
                                    this.connectionString, 
                                    this.dbmsType);
        }

        /// <summary>
        /// Writes many objects in two passes. The first pass stores every entity row. The second
        /// resets and stores relations, so all rows in the batch exist before any relation among
        /// them is written. A null array throws, and an empty array does nothing.
        /// </summary>
        public void WriteBatch(object[] bllObjs, bool updateStructure)
        {
            if (bllObjs == null) throw new NullReferenceException("Write method's parameter 'bllObjs' cannot be null");
            if (bllObjs.Count() == 0) return;


            HashSet<string> checkedTypes = new HashSet<string>();

            foreach (var bllObj in bllObjs)
            {
                // The updateStructure argument is replaced here for each object. It is true for
                // the first object of each full type name and false after that. For example,
                // [Order, Order, Customer] gives true, false, true.
                DetermineNecessityStructureCheck(checkedTypes, bllObj.GetType().FullName, out updateStructure);
                Entity.Store(bllObj,
                            updateStructure,
                            this.connectionString,
                            this.dbmsType);

            }

            checkedTypes.Clear();

            // Relations are written only once every entity in the array has been stored.
            foreach (var bllObj in bllObjs)
            {
                EntityRelation.ResetAll(bllObj,
                                        this.connectionString,
                                        this.dbmsType);

                EntityRelation.Store(bllObj,
                                             this.connectionString,
                                             this.dbmsType);
            }


        }

        /// <summary>
        /// Sets updateStructure to true the first time a type name is seen and records it. Later
        /// calls with the same name set it to false.
        /// </summary>
        private static void DetermineNecessityStructureCheck(HashSet<string> checkedTypes, string fullType, out bool updateStructure)
        {
            if (checkedTypes.Contains(fullType))
            {
                updateStructure = false;
                return;
            }

            checkedTypes.Add(fullType);
            updateStructure = true;
        }

        /// <summary>
        /// Updates the storage structure for the given type without writing any object data.
        /// </summary>
        public void UpdateStructure(Type bllObjType)
        {
            if (bllObjType == null)
                throw new NullReferenceException("UpdateStructure method's parameter 'bllObjType' cannot be null");

            Entity.StoreStructure(bllObjType,
                                     this.connectionString,
                                     this.dbmsType);
        }


        /// <summary>
        /// Type-based twin of Delete&lt;T&gt;. Relations are reset first, then the entity row is
        /// deleted, and related objects are kept.
        /// </summary>
        public void Delete(object bllObj)
        {
            if (bllObj == null)
                throw new NullReferenceException("Delete method's parameter 'bllObj' cannot be null");

            EntityRelation.ResetAll(bllObj,
                                    this.connectionString,
                                    this.dbmsType);

            Entity.Delete(bllObj,
                                this.connectionString,
                                this.dbmsType);
        }

        /// <summary>
        /// Reads the object by key, using the same depth rules as Read, and deletes only the root
        /// when a row matched.
        /// </summary>
        public void Delete(Type bllObjType, params object[] bllObjIDs)
        {
            if (bllObjType == null)
                throw new NullReferenceException("Delete method's parameter 'bllObjType' cannot be null");

            object bllObj = this.Read(bllObjType, bllObjIDs);
            if(bllObj != null)
                this.Delete(bllObj);
        }

        /// <summary>
        /// Resets the relations of every object before any entity row is deleted, so links between
        /// objects in the batch are gone first. A null array throws, and an empty array does
        /// nothing.
        /// </summary>
        public void DeleteBatch(object[] bllObjs)
        {
            if (bllObjs == null) throw new NullReferenceException("Write method's parameter 'bllObjs' cannot be null");
            if (bllObjs.Count() == 0) return;

            foreach(object bllObj in bllObjs)
            {
                EntityRelation.ResetAll(bllObj,
                                        this.connectionString,
                                        this.dbmsType);
            }

            // Deletes the entity rows in array order after all relations are cleared.
            foreach (var bllObj in bllObjs)
            {
                Entity.Delete(bllObj,
                            this.connectionString,
                            this.dbmsType);
            }


        }

        /// <summary>
        /// Starts a cascade delete from bllObj after clearing the set of visited keys.
        /// </summary>
        public void DeleteCascade(object bllObj)
        {
            if (bllObj == null)
                throw new NullReferenceException("Delete method's parameter 'bllObj' cannot be null");

            deletedObjects.Clear();
            this.DeletingCascadeInner(bllObj);
        }

        /// <summary>
        /// A null type makes Read throw. A key that matches no row gives null, and DeleteCascade
        /// then throws NullReferenceException.
        /// </summary>
        public void DeleteCascade(Type bllObjType, params object[] bllObjIDs)
        {
            object bllObj = this.Read(bllObjType, bllObjIDs);
            this.DeleteCascade(bllObj);
        }

        /// <summary>
        /// Type-based twin of Create&lt;T&gt;. It uses the constructor route when a public
        /// constructor is marked with PrimaryConstructorAttribute, and otherwise assigns key
        /// members by position after parameterless construction.
        /// </summary>
        public object Create(Type bllObjType, params object[] bllObjIDs)
        {
            if (bllObjType == null)
                throw new NullReferenceException("Create method's parameter 'bllObjType' cannot be null");

            object toReturn;

            bool hasPrimaryConstructorDefined = false;

            // Check constructors marked with PrimaryConstructorAttribute
            foreach (var constructor in bllObjType.GetConstructors())
            {
                if (constructor.GetCustomAttributes(typeof(PrimaryConstructorAttribute), true).Count() == 1)
                {
                    //Found PrimaryConstructorAttribute
                    hasPrimaryConstructorDefined = true;
                }
            }

            if (hasPrimaryConstructorDefined)
            {
                toReturn = Activator.CreateInstance(bllObjType, bllObjIDs);
            }
            else 
            {

                // Handling no parameters constructor
                toReturn = Activator.CreateInstance(bllObjType);

                var primaryKeyMemberInfoCollection =
                    TypeAndRowDescriptorAux.GetBLLObjTypePrimaryKeyMemberInfos(bllObjType);

                // Each entry's Key is the index into bllObjIDs. Members that are neither a field
                // nor a property throw.
                foreach (var primaryKeyMemberInfoCollectionItem in primaryKeyMemberInfoCollection)
                {
                    if (primaryKeyMemberInfoCollectionItem.Value is FieldInfo)
                        ((FieldInfo)primaryKeyMemberInfoCollectionItem.Value)
                            .SetValue(toReturn, bllObjIDs[primaryKeyMemberInfoCollectionItem.Key]);
                    else if (primaryKeyMemberInfoCollectionItem.Value is PropertyInfo)
                        ((PropertyInfo)primaryKeyMemberInfoCollectionItem.Value)
                            .SetValue(toReturn, bllObjIDs[primaryKeyMemberInfoCollectionItem.Key], null);
                    else
                        throw new Exception("Primary key member should be either field or property.");
                }

            }

            return toReturn;
        }
    }
}
