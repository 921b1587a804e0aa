/*
 * Routes relation work on a business-layer object to ObjectAndRowAux: loading its foreign-key
 * objects, collecting its child objects, deleting its relations and storing its children. Calls
 * that need the database get a DBMS-specific helper from GetInstance(dbmsType) and pass the
 * connection string through. The child-collection methods use static helpers and take no
 * connection. Read wraps loading in lazy-load status marks.
 */
using System;
using System.Collections.Generic;
using DynORM.BLLMapper.Helpers;
using DynORM.Enums;
using DynORM.Interfaces.BLLMapper;
using DynORM.Interfaces.BLLMapper.Enum;

namespace DynORM.ER.Mappers
{
    public class EntityRelation
    {
        public static void Read(
            object bllObj,
            string connectionString,
            DBMSTypes dbmsType)
        {
            // The object is marked as loading before its foreign-key objects are filled in, and
            // marked loaded only after that call returns; if initialization throws, the loaded
            // mark is never set.
            LazyLoadStatus.MarkAsLoading(bllObj);
            ObjectAndRowAux.GetInstance(dbmsType)
                .InitBLLObjFKObjects(connectionString, bllObj);
            LazyLoadStatus.MarkAsLoaded(bllObj);
        }

        public static IEnumerable<object> GetChildren(
            object bllObj)
        {
            // One-to-many children come first, then many-to-many children, each group in the order
            // the helper returns them; an object with no relations gives an empty list.
            var result = new List<object>();

            var oneToManies =
                ObjectAndRowAux.GetOneToManyChildsFromObj(bllObj);
            foreach (var item in oneToManies)
                result.Add(item.Item2);

            var manyToManies =
                ObjectAndRowAux.GetManyToManyChildsFromObj(bllObj);
            foreach (var item in manyToManies)
                result.Add(item.Item2);

            return result;
        }

        public static IEnumerable<Tuple<int, object, RelationQuantity>> GetChildrenExtended
            (object bllObj)
        {
            // Each helper tuple is copied field by field (int, child object, RelationQuantity), so
            // callers see the same values as in GetChildren plus the two extra fields.
            var result = new List<Tuple<int, object, RelationQuantity>>();

            var oneToManies =
                ObjectAndRowAux.GetOneToManyChildsFromObj(bllObj);
            foreach (var item in oneToManies)
                result.Add(new Tuple<int, object, RelationQuantity>(
                    item.Item1, item.Item2, item.Item3));

            var manyToManies =
                ObjectAndRowAux.GetManyToManyChildsFromObj(bllObj);
            foreach (var item in manyToManies)
                result.Add(new Tuple<int, object, RelationQuantity>(
                    item.Item1, item.Item2, item.Item3));

            return result;
        }

        public static IEnumerable<object> GetChildsFromObjExcludeManyToMany(
            object bllObj)
        {
            // Same as GetChildren without the many-to-many pass.
            var result = new List<object>();

            var oneToManies =
                ObjectAndRowAux
                    .GetOneToManyChildsFromObj(bllObj);

            foreach (var item in oneToManies)
                result.Add(item.Item2);

            return result;
        }

        public static IEnumerable<Tuple<int, object, RelationQuantity>>
            GetChildsFromObjExcludeManyToManyExtended(
                object bllObj)
        {
            var result = new List<Tuple<int, object, RelationQuantity>>();

            var oneToManies =
                ObjectAndRowAux
                    .GetOneToManyChildsFromObj(bllObj);

            foreach (var item in oneToManies)
                result.Add(new Tuple<int, object, RelationQuantity>(
                             item.Item1, item.Item2, item.Item3));

            return result;
        }

        public static void ResetAll(
            object bllObj,
            string connectionString, 
            DBMSTypes dbmsType)
        {
            // Nothing is kept between calls; the connection string goes straight through to the
            // helper.
            ObjectAndRowAux.GetInstance(dbmsType)
                .DeleteAllRelation(bllObj, connectionString);
        }

        public static void Store(
            object parent,
            string connectionString, 
            DBMSTypes dbmsType)
        {
            ObjectAndRowAux.GetInstance(dbmsType)
                .StoreChildren(parent, connectionString);
        }
    }
}
