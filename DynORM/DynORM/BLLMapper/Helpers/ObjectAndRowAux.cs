/*
 * Maps business-layer objects to database rows and back through reflection, for MSSQL and
 * PostgreSQL. Attributes on members and types (PrimaryKeyAttribute, FieldAttribute,
 * ForeignKeyDeclarationAttribute, PrimaryConstructorAttribute) decide which member values become
 * key fields, plain fields and foreign keys. TypeAndRowDescriptorAux supplies table names and
 * descriptors, while RowMapper and RowDescriptorMapper do the row reads, writes, deletes and
 * schema work. Loading builds an object from its row with InitPKsandFields and then fills its
 * child members with InitBLLObjFKObjects, reusing already loaded children through a per-instance
 * map keyed by primary key. Storing is split between the object's own row, the rows of its
 * children and link-table rows, and every method that writes or matches these uses the same
 * column, constraint and link-table name formats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynORM.Interfaces;
using DynORM.Enums;
using DynORM.ValueObjects;
using DynORM.ReferenceObjects;
using DynORM.Mappers;
using System.Reflection;
using DynORM.Interfaces.BLLMapper.Enum;
using DynORM.Interfaces.BLLMapper.Attributes;

namespace DynORM.BLLMapper.Helpers
{
    /// <summary>
    /// One instance exists per supported DBMS, handed out by GetInstance; its dbmsType picks the
    /// DBMS for every row and schema call, and its map of loaded objects is shared by every load
    /// made through it. Static members work only from attributes and member values and need no
    /// instance.
    /// </summary>
    public class ObjectAndRowAux
    {
        /// <summary>
        /// Created lazily, one per DBMS: GetInstance sets each on its first request and returns
        /// that same object on every later request.
        /// </summary>
        private static ObjectAndRowAux instance_mssql = null;
        private static ObjectAndRowAux instance_postgresql = null;

        // key: primaryKey that corresponds to the obj referenced by DynOR Mapper
        private Dictionary<IPrimaryKey, Object> instanciatedObjects = new Dictionary<IPrimaryKey, Object>();
        /// <summary>
        /// Private, so instances come only from GetInstance; any DBMS value other than the two
        /// supported ones throws, matching the check made there.
        /// </summary>
        private ObjectAndRowAux(DBMSTypes dbmsType)
        {
            if (dbmsType == DBMSTypes.MSSQL || dbmsType == DBMSTypes.PostgreSQL)
                this.dbmsType = dbmsType;
            else throw new Exception("DBMS type is not supported.");
        }
        /// <summary>
        /// Returns the singleton for the given DBMS, creating it on first use; two calls with
        /// DBMSTypes.MSSQL return the same object, so its loaded-object map is shared between their
        /// callers. An unsupported type throws before any instance is made.
        /// </summary>
        public static ObjectAndRowAux GetInstance(DBMSTypes type)
        {
            if (type == DBMSTypes.MSSQL)
            {
                if (instance_mssql == null) instance_mssql = new ObjectAndRowAux(type);
                return instance_mssql;
            }
            else if (type == DBMSTypes.PostgreSQL)
            {
                if (instance_postgresql == null) instance_postgresql = new ObjectAndRowAux(type);
                return instance_postgresql;
            }
            else throw new Exception("DBMS type is not supported.");
        }

        /// <summary>
        /// Set once by the constructor and passed to every RowMapper, RowDescriptorMapper and
        /// TypeAndRowDescriptorAux call, so one instance only ever talks to one kind of DBMS.
        /// </summary>
        private DBMSTypes dbmsType;

        /// <summary>
        /// Replaces a child reference held in the one-to-many members of parent. A public field, or
        /// a property with getter and setter, qualifies only when the child type, or the element
        /// type of a generic list, carries a ForeignKeyDeclarationAttribute whose ForeignType is
        /// exactly the parent's runtime type, whose MemberName equals the member name and whose
        /// relation is not many-to-many. Matching is by reference, so an equal but distinct copy of
        /// oldchild is not replaced.
        /// </summary>
        private static void SubstituteChildInObjOneToMany(Object parent, Object newchild, Object oldchild)
        {
            // look for child type in parent's first-order members and substitute oldchild for newchild in those members
            IEnumerable<FieldInfo> fs = parent.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (FieldInfo fi in fs)
            {
                // A member counts as a child collection when its type implements IList and
                // IEnumerable and is generic, such as List<Order>; a generic type that is not an
                // IList, such as a dictionary, falls to the single-child branch instead.
                if (fi.FieldType.GetInterfaces().Any(i => i == typeof(System.Collections.IList)) && fi.FieldType.GetInterfaces().Any(i => i == typeof(System.Collections.IEnumerable)) && fi.FieldType.IsGenericType)
                {
                    // The first generic argument is taken as the element type; for List<Order>
                    // this gives Order, and Order's attributes are searched for the declaration.
                    Type childType = fi.FieldType.GetGenericArguments().First();
                    IEnumerable<ForeignKeyDeclarationAttribute> attrs = childType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a);
                    // Only the first matching declaration is used; MemberName is compared exactly,
                    // so a name that differs only in case does not match here.
                    ForeignKeyDeclarationAttribute attribute = attrs.FirstOrDefault(attr1 => attr1.ForeignType == parent.GetType() && attr1.MemberName == fi.Name && attr1.RelationQuantity != RelationQuantity.ManyToMany);
                    if (attribute != null)
                    {
                        // The enumerator is fetched by reflection on the declared collection type,
                        // so the collection must be non-null: invoking an instance method on a
                        // null target throws.
                        MethodInfo getEnum = fi.FieldType.GetMethods().Where<MethodInfo>(m => (m.Name == "GetEnumerator" && m.GetParameters().Count() == 0)).First();
                        System.Collections.IEnumerator childenum = (System.Collections.IEnumerator)getEnum.Invoke(fi.GetValue(parent), new object[0]);
                        bool childExists = false;
                        // compare reference of oldchild to childs in parent's child members
                        while (childenum.MoveNext())
                        {
                            // Membership is tested before anything changes, so a collection that
                            // does not hold oldchild is left exactly as it was.
                            if (Object.ReferenceEquals(childenum.Current, oldchild))
                            {
                                childExists = true;
                                break;
                            }
                        }
                        // substitute oldchild by newchild on matches to parent's child members
                        if (childExists)
                        {
                            // substitution will be by sublist add and remove
                            MethodInfo addme = fi.FieldType.GetMethods().Where<MethodInfo>(m => (m.Name == "Add" && m.GetParameters().Count() == 1)).FirstOrDefault();
                            // newchild is added before oldchild is removed; for a List this puts
                            // newchild at the end, not at oldchild's former position. Add and
                            // Remove are looked up by name and a single parameter, taking the
                            // first public method that fits.
                            addme.Invoke(fi.GetValue(parent), new object[] { newchild });
                            MethodInfo removeme = fi.FieldType.GetMethods().Where<MethodInfo>(m => (m.Name == "Remove" && m.GetParameters().Count() == 1)).FirstOrDefault();
                            removeme.Invoke(fi.GetValue(parent), new object[] { oldchild });
                        }
                    }
                }
                else
                {
                    // For a non-collection member the member's own type is the child type, and the
                    // value is swapped only when it is the very object passed as oldchild.
                    Type childType = fi.FieldType;
                    IEnumerable<ForeignKeyDeclarationAttribute> attrs = childType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a);
                    ForeignKeyDeclarationAttribute attribute = attrs.FirstOrDefault(attr1 => attr1.ForeignType == parent.GetType() && attr1.MemberName == fi.Name && attr1.RelationQuantity != RelationQuantity.ManyToMany);
                    if (attribute != null)
                    {
                        //if the child is the item
                        if (Object.ReferenceEquals(fi.GetValue(parent), oldchild))
                            // substitute it with newchild
                            fi.SetValue(parent, newchild);
                    }
                }
            }

            //the same to properties, other than fields
            IEnumerable<PropertyInfo> ps = parent.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            // Properties get the same treatment as fields, but only when they have both a getter
            // and a setter; read-only and write-only properties are skipped.
            foreach (PropertyInfo pi in ps)
            {
                if (pi.CanRead && pi.CanWrite)
                {
                    if (pi.PropertyType.GetInterfaces().Any(i => i == typeof(System.Collections.IList)) && pi.PropertyType.GetInterfaces().Any(i => i == typeof(System.Collections.IEnumerable)) && pi.PropertyType.IsGenericType)
                    {
                        Type childType = pi.PropertyType.GetGenericArguments().First();
                        IEnumerable<ForeignKeyDeclarationAttribute> attrs = childType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a);
                        ForeignKeyDeclarationAttribute attribute = attrs.FirstOrDefault(attr1 => attr1.ForeignType == parent.GetType() && attr1.MemberName == pi.Name && attr1.RelationQuantity != RelationQuantity.ManyToMany);
                        if (attribute != null)
                        {
                            MethodInfo getEnum = pi.PropertyType.GetMethods().Where<MethodInfo>(m => (m.Name == "GetEnumerator" && m.GetParameters().Count() == 0)).First();
                            // As with fields, the collection behind the property must be non-null
                            // for the enumerator to be fetched.
                            System.Collections.IEnumerator childenum = (System.Collections.IEnumerator)getEnum.Invoke(pi.GetValue(parent, null), new object[0]);
                            bool childExists = false;
                            // compare reference of oldchild to childs in parent's child members
                            while (childenum.MoveNext())
                            {
                                if (Object.ReferenceEquals(childenum.Current, oldchild))
                                {
                                    childExists = true;
                                    break;
                                }
                            }
                            // substitute oldchild by newchild on matches to parent's child members
                            if (childExists)
                            {
                                // substitution will be by sublist add and remove
                                MethodInfo addme = pi.PropertyType.GetMethods().Where<MethodInfo>(m => (m.Name == "Add" && m.GetParameters().Count() == 1)).FirstOrDefault();
                                // Same add-then-remove order as for fields, with the same effect
                                // on element position.
                                addme.Invoke(pi.GetValue(parent, null), new object[] { newchild });
                                MethodInfo removeme = pi.PropertyType.GetMethods().Where<MethodInfo>(m => (m.Name == "Remove" && m.GetParameters().Count() == 1)).FirstOrDefault();
                                removeme.Invoke(pi.GetValue(parent, null), new object[] { oldchild });
                            }
                        }
                    }
                    else
                    {
                        Type childType = pi.PropertyType;
                        IEnumerable<ForeignKeyDeclarationAttribute> attrs = childType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a);
                        ForeignKeyDeclarationAttribute attribute = attrs.FirstOrDefault(attr1 => attr1.ForeignType == parent.GetType() && attr1.MemberName == pi.Name && attr1.RelationQuantity != RelationQuantity.ManyToMany);
                        if (attribute != null)
                        {
                            //if the child is the item
                            if (Object.ReferenceEquals(pi.GetValue(parent, null), oldchild))
                                // substitute it with newchild
                                pi.SetValue(parent, newchild, null);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Replaces oldchild by reference inside many-to-many members. Here the declarations come
        /// from the parent's own type, filtered to ManyToMany, and each names the member that holds
        /// the children; member names match ignoring case.
        /// </summary>
        private static void SubstituteChildInObjManyToMany(Object parent, Object newchild, Object oldchild)
        {
            // iterate parents ForeignKeyDeclarationAttributes
            IEnumerable<ForeignKeyDeclarationAttribute> attrs = parent.GetType().GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a).Where(a => a.RelationQuantity == RelationQuantity.ManyToMany);
            foreach (ForeignKeyDeclarationAttribute attr in attrs)
            {
                // Both a readable-writable property and a field with the declared name are looked
                // up; when both exist, the field wins because it is tested first.
                PropertyInfo childProp = parent.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where<PropertyInfo>(pi => (pi.CanRead && pi.CanWrite && String.Compare(pi.Name, attr.MemberName, System.StringComparison.OrdinalIgnoreCase) == 0)).FirstOrDefault();
                FieldInfo childField = parent.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).Where<FieldInfo>(fi => (String.Compare(fi.Name, attr.MemberName, System.StringComparison.OrdinalIgnoreCase) == 0)).FirstOrDefault();
                // process Enumerable childfield
                if (childField != null)
                {
                    // The member is not checked for IList here, only for a parameterless
                    // GetEnumerator, and its value must be non-null.
                    MethodInfo getEnum = childField.FieldType.GetMethods().Where<MethodInfo>(m => (m.Name == "GetEnumerator" && m.GetParameters().Count() == 0)).First();
                    System.Collections.IEnumerator childenum = (System.Collections.IEnumerator)getEnum.Invoke(childField.GetValue(parent), new object[0]);
                    bool childExists = false;
                    // compare reference of oldchild to childs in parent's child members
                    while (childenum.MoveNext())
                    {
                        if (Object.ReferenceEquals(childenum.Current, oldchild))
                        {
                            childExists = true;
                            break;
                        }
                    }
                    // substitute oldchild by newchild on matches to parent's child members
                    if (childExists)
                    {
                        // substitution will be by sublist add and remove
                        MethodInfo addme = childField.FieldType.GetMethods().Where<MethodInfo>(m => (m.Name == "Add" && m.GetParameters().Count() == 1)).FirstOrDefault();
                        // Same add-then-remove order as in the one-to-many case.
                        addme.Invoke(childField.GetValue(parent), new object[] { newchild });
                        MethodInfo removeme = childField.FieldType.GetMethods().Where<MethodInfo>(m => (m.Name == "Remove" && m.GetParameters().Count() == 1)).FirstOrDefault();
                        removeme.Invoke(childField.GetValue(parent), new object[] { oldchild });
                    }
                }
                // process Enumarable childprop
                else if (childProp != null)
                {
                    MethodInfo getEnum = childProp.PropertyType.GetMethods().Where<MethodInfo>(m => (m.Name == "GetEnumerator" && m.GetParameters().Count() == 0)).First();
                    System.Collections.IEnumerator childenum = (System.Collections.IEnumerator)getEnum.Invoke(childProp.GetValue(parent, null), new object[0]);
                    bool childExists = false;
                    // compare reference of oldchild to childs in parent's child members
                    while (childenum.MoveNext())
                    {
                        if (Object.ReferenceEquals(childenum.Current, oldchild))
                        {
                            childExists = true;
                            break;
                        }
                    }
                    // substitute oldchild by newchild on matches to parent's child members
                    if (childExists)
                    {
                        // substitution will be by sublist add and remove
                        MethodInfo addme = childProp.PropertyType.GetMethods().Where<MethodInfo>(m => (m.Name == "Add" && m.GetParameters().Count() == 1)).FirstOrDefault();
                        // The property path runs only when no field of that name exists.
                        addme.Invoke(childProp.GetValue(parent, null), new object[] { newchild });
                        MethodInfo removeme = childProp.PropertyType.GetMethods().Where<MethodInfo>(m => (m.Name == "Remove" && m.GetParameters().Count() == 1)).FirstOrDefault();
                        removeme.Invoke(childProp.GetValue(parent, null), new object[] { oldchild });
                    }
                }
            }
        }

        /// <summary>
        /// Builds a primary key for a type from raw ID values, without an instance. Members come in
        /// ascending ordinal and each ordinal also indexes bllObjIDs, so ordinals must run from 0
        /// to one less than the number of IDs: ordinals 0 and 1 with IDs (5, "A") give field 0 = 5
        /// and field 1 = "A". An ordinal beyond the array throws IndexOutOfRangeException.
        /// </summary>
        public static IPrimaryKey GetBLLObjPrimaryKey(Type bllObjType, params Object[] bllObjIDs)
        {
            IPrimaryKey pk = null;

            string tableName = TypeAndRowDescriptorAux.GetBLLObjTypeTableName(bllObjType);
            // The constraint name is the table name plus "_PK", such as "Person_PK" for table
            // Person; GetPrimaryKeyFromObj uses the same format, so keys built here and there
            // carry the same name.
            String pkname = String.Format("{0}_PK", tableName);
            Dictionary<int, IField> fields = new Dictionary<int, IField>();
            IEnumerable<KeyValuePair<int, MemberInfo>> members = TypeAndRowDescriptorAux.GetBLLObjTypePrimaryKeyMemberInfos(bllObjType);
            foreach (KeyValuePair<int, MemberInfo> kv in members.OrderBy(kv1 => kv1.Key))
            {
                PrimaryKeyAttribute attr = (PrimaryKeyAttribute)kv.Value.GetCustomAttributes(typeof(PrimaryKeyAttribute), true).First();
                // An empty FieldName on the attribute falls back to the member's own name as the
                // column name.
                String fieldName = (String.IsNullOrEmpty(attr.FieldName) ? kv.Value.Name : attr.FieldName);
                if (kv.Value is FieldInfo)
                {
                    FieldInfo pfi = kv.Value as FieldInfo;
                    // The column type comes from the member's declared type, not from the runtime
                    // type of the supplied ID value.
                    fields.Add(kv.Key, new Field(pfi.FieldType, fieldName, bllObjIDs[kv.Key]));
                }
                if (kv.Value is PropertyInfo)
                {
                    PropertyInfo ppi = kv.Value as PropertyInfo;
                    fields.Add(kv.Key, new Field(ppi.PropertyType, fieldName, bllObjIDs[kv.Key]));
                }
            }
            pk = new PrimaryKey(tableName, fields, pkname);

            return pk;
        }
        /// <summary>
        /// Builds a foreign key from primaryKey1's table to primaryKey2's table, whose local
        /// columns carry primaryKey1's field types and values and whose related side is
        /// primaryKey2's fields as they are. Each column is named
        /// "{table1}_{table2}_{PredefinedFieldNameForForeignIDs}_{fkOrd}_{key}": tables Order and
        /// Customer with fkOrd 1 and key 0 give "Order_Customer_", then the predefined name, then
        /// "_1_0".
        /// </summary>
        public static IForeignKey GetCorrespondingForeignKey(IPrimaryKey primaryKey1, IPrimaryKey primaryKey2, int fkOrd)
        {
            IForeignKey fk = null;

            IDictionary<int, IField> fields = new Dictionary<int, IField>();
            foreach (KeyValuePair<int, IField> kv in primaryKey1.Fields)
            {
                fields.Add(kv.Key, new Field(kv.Value.FieldType, String.Format("{0}_{1}_{2}_{3}_{4}", primaryKey1.TableName, primaryKey2.TableName, ForeignKeyDescriptor.PredefinedFieldNameForForeignIDs, fkOrd, kv.Key), kv.Value.FieldValue));
            }
            // The constraint name has the form "{table1}_{table2}_FK_{fkOrd}", such as
            // "Order_Customer_FK_1", the same form GetForeignKeyFromObj writes.
            String fkname = String.Format("{0}_{1}_FK_{2}", primaryKey1.TableName, primaryKey2.TableName, fkOrd);
            fk = new ForeignKey(primaryKey1.TableName, fields, primaryKey2.TableName, primaryKey2.Fields, fkname);

            return fk;
        }

        /// <summary>
        /// Swaps oldchild for newchild in every one-to-many member and then every many-to-many
        /// member of parent that holds it; members without a matching declaration are left
        /// untouched.
        /// </summary>
        public static void SubstituteChildInObj(Object parent, Object newchild, Object oldchild)
        {
            ObjectAndRowAux.SubstituteChildInObjOneToMany(parent, newchild, oldchild);
            ObjectAndRowAux.SubstituteChildInObjManyToMany(parent, newchild, oldchild);
        }
        /// <summary>
        /// Copies primary-key values from row into bllObj's key members. Each member's ordinal
        /// picks the row's key field by dictionary key, so a row without that ordinal throws
        /// KeyNotFoundException; values are set as they come, so their runtime types must be
        /// assignable to the member types.
        /// </summary>
        public static void InitBLLObjPrimaryKey(Object bllObj, IRow row)
        {
            IEnumerable<KeyValuePair<int, MemberInfo>> members = TypeAndRowDescriptorAux.GetBLLObjTypePrimaryKeyMemberInfos(bllObj.GetType());
            foreach (KeyValuePair<int, MemberInfo> kv in members)
            {
                PrimaryKeyAttribute attr = (PrimaryKeyAttribute)kv.Value.GetCustomAttributes(typeof(PrimaryKeyAttribute), true).First();
                String fieldName = (String.IsNullOrEmpty(attr.FieldName) ? kv.Value.Name : attr.FieldName);

                IField primaryField = row.PrimaryKey.Fields[kv.Key];
                if (kv.Value is FieldInfo)
                {
                    FieldInfo pfi = kv.Value as FieldInfo;
                    pfi.SetValue(bllObj, primaryField.FieldValue);
                }
                if (kv.Value is PropertyInfo)
                {
                    PropertyInfo ppi = kv.Value as PropertyInfo;
                    ppi.SetValue(bllObj, primaryField.FieldValue, null);
                }
            }
        }
        /// <summary>
        /// Copies plain column values from row into bllObj. Columns are matched by name ignoring
        /// case under the invariant culture: member Name with no FieldName matches a column "NAME".
        /// A member without a matching column is skipped and keeps whatever value it already had.
        /// </summary>
        public static void InitBLLObjFields(Object bllObj, IRow row)
        {
            IEnumerable<MemberInfo> fieldInfos = TypeAndRowDescriptorAux.GetBLLObjTypeFieldsMemberInfos(bllObj.GetType());
            foreach (MemberInfo mi in fieldInfos)
            {
                FieldAttribute attr = (FieldAttribute)mi.GetCustomAttributes(typeof(FieldAttribute), true).First();
                String fieldName = (String.IsNullOrEmpty(attr.FieldName) ? mi.Name : attr.FieldName);
                IField field = row.Fields.FirstOrDefault(f1 => (String.Compare(fieldName, f1.FieldName, StringComparison.InvariantCultureIgnoreCase) == 0));
                if (field == null) continue;
                if (mi is FieldInfo)
                {
                    FieldInfo pfi = mi as FieldInfo;
                    pfi.SetValue(bllObj, field.FieldValue);
                }
                if (mi is PropertyInfo)
                {
                    PropertyInfo ppi = mi as PropertyInfo;
                    ppi.SetValue(bllObj, field.FieldValue, null);
                }
            }
        }
        /// <summary>
        /// A type is a child when it declares, on itself, at least one
        /// ForeignKeyDeclarationAttribute that is not many-to-many; such types carry foreign-key
        /// columns in their own rows.
        /// </summary>
        public static bool IsObjTypeChild(Type bllObjType)
        {
            IEnumerable<ForeignKeyDeclarationAttribute> attrs = bllObjType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(item => (ForeignKeyDeclarationAttribute)item);
            if (attrs.Where(fkda => fkda.RelationQuantity != RelationQuantity.ManyToMany).Count() > 0) return true;
            else return false;
        }
        /// <summary>
        /// A type is a parent when it declares a many-to-many relation itself, or when some public
        /// field or readable-writable property has a type, or list element type, whose declarations
        /// point back at this type under that member's name. These member checks do not exclude
        /// many-to-many declarations on the child type. The first match returns true.
        /// </summary>
        public static bool IsObjTypeParent(Type bllObjType)
        {
            IEnumerable<ForeignKeyDeclarationAttribute> attrs = bllObjType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(item => (ForeignKeyDeclarationAttribute)item);
            if (attrs.Where(fkda => fkda.RelationQuantity == RelationQuantity.ManyToMany).Count() > 0)
                return true;
            else
            {
                IEnumerable<FieldInfo> fs = bllObjType.GetFields(BindingFlags.Instance | BindingFlags.Public);
                foreach (FieldInfo fi in fs)
                {
                    if (fi.FieldType.GetInterfaces().Any(i => i == typeof(System.Collections.IList)) && fi.FieldType.GetInterfaces().Any(i => i == typeof(System.Collections.IEnumerable)) && fi.FieldType.IsGenericType)
                    {
                        Type childType = fi.FieldType.GetGenericArguments().First();
                        attrs = childType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a);
                        // ForeignType must equal bllObjType exactly, so a declaration naming a
                        // base type does not make a derived type a parent.
                        if (attrs.Any(attr => attr.ForeignType == bllObjType && attr.MemberName == fi.Name)) return true;
                    }
                    else
                    {
                        Type childType = fi.FieldType;
                        attrs = childType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a);
                        if (attrs.Any(attr => attr.ForeignType == bllObjType && attr.MemberName == fi.Name)) return true;
                    }
                }
                IEnumerable<PropertyInfo> ps = bllObjType.GetProperties(BindingFlags.Instance | BindingFlags.Public);
                foreach (PropertyInfo pi in ps)
                {
                    if (pi.CanRead && pi.CanWrite)
                    {
                        if (pi.PropertyType.GetInterfaces().Any(i => i == typeof(System.Collections.IList)) && pi.PropertyType.GetInterfaces().Any(i => i == typeof(System.Collections.IEnumerable)) && pi.PropertyType.IsGenericType)
                        {
                            Type childType = pi.PropertyType.GetGenericArguments().First();
                            attrs = childType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a);
                            if (attrs.Any(attr => attr.ForeignType == bllObjType && attr.MemberName == pi.Name)) return true;
                        }
                        else
                        {
                            Type childType = pi.PropertyType;
                            attrs = childType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a);
                            if (attrs.Any(attr => attr.ForeignType == bllObjType && attr.MemberName == pi.Name)) return true;
                        }
                    }
                }
                // no other relation
                return false;
            }
        }
        /// <summary>
        /// Collects every one-to-many child currently held by parent as (ordinal, child, relation)
        /// tuples, using the member rules of SubstituteChildInObjOneToMany; each element of a
        /// collection member becomes its own tuple. A List&lt;Order&gt; member holding two orders
        /// under a declaration with Ord 0 and ManyToOne gives (0, order1, ManyToOne) and (0,
        /// order2, ManyToOne).
        /// </summary>
        public static IEnumerable<Tuple<int, Object, RelationQuantity>> GetOneToManyChildsFromObj(Object parent)
        {
            List<Tuple<int, Object, RelationQuantity>> childs = new List<Tuple<int, Object, RelationQuantity>>();

            IEnumerable<FieldInfo> fs = parent.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (FieldInfo fi in fs)
            {
                if (fi.FieldType.GetInterfaces().Any(i => i == typeof(System.Collections.IList)) && fi.FieldType.GetInterfaces().Any(i => i == typeof(System.Collections.IEnumerable)) && fi.FieldType.IsGenericType)
                {
                    Type childType = fi.FieldType.GetGenericArguments().First();
                    IEnumerable<ForeignKeyDeclarationAttribute> attrs = childType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a);
                    ForeignKeyDeclarationAttribute attribute = attrs.FirstOrDefault(attr1 => attr1.ForeignType == parent.GetType() && attr1.MemberName == fi.Name && attr1.RelationQuantity != RelationQuantity.ManyToMany);
                    if (attribute != null)
                    {
                        MethodInfo getEnum = fi.FieldType.GetMethods().Where<MethodInfo>(m => (m.Name == "GetEnumerator" && m.GetParameters().Count() == 0)).First();
                        // The collection itself must be non-null; only single-child members are
                        // skipped when null.
                        System.Collections.IEnumerator childenum = (System.Collections.IEnumerator)getEnum.Invoke(fi.GetValue(parent), new object[0]);
                        while (childenum.MoveNext())
                            childs.Add(new Tuple<int, Object, RelationQuantity>(attribute.Ord, childenum.Current, attribute.RelationQuantity));
                    }
                }
                else
                {
                    Type childType = fi.FieldType;
                    IEnumerable<ForeignKeyDeclarationAttribute> attrs = childType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a);
                    ForeignKeyDeclarationAttribute attribute = attrs.FirstOrDefault(attr1 => attr1.ForeignType == parent.GetType() && attr1.MemberName == fi.Name && attr1.RelationQuantity != RelationQuantity.ManyToMany);
                    // A single child left null has nothing to store or visit.
                    if (attribute != null && fi.GetValue(parent) != null)
                        childs.Add(new Tuple<int, object, RelationQuantity>(attribute.Ord, fi.GetValue(parent), attribute.RelationQuantity));
                }
            }
            IEnumerable<PropertyInfo> ps = parent.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo pi in ps)
            {
                if (pi.CanRead && pi.CanWrite)
                {
                    if (pi.PropertyType.GetInterfaces().Any(i => i == typeof(System.Collections.IList)) && pi.PropertyType.GetInterfaces().Any(i => i == typeof(System.Collections.IEnumerable)) && pi.PropertyType.IsGenericType)
                    {
                        Type childType = pi.PropertyType.GetGenericArguments().First();
                        IEnumerable<ForeignKeyDeclarationAttribute> attrs = childType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a);
                        ForeignKeyDeclarationAttribute attribute = attrs.FirstOrDefault(attr1 => attr1.ForeignType == parent.GetType() && attr1.MemberName == pi.Name && attr1.RelationQuantity != RelationQuantity.ManyToMany);
                        if (attribute != null)
                        {
                            MethodInfo getEnum = pi.PropertyType.GetMethods().Where<MethodInfo>(m => (m.Name == "GetEnumerator" && m.GetParameters().Count() == 0)).First();
                            System.Collections.IEnumerator childenum = (System.Collections.IEnumerator)getEnum.Invoke(pi.GetValue(parent, null), new object[0]);
                            while (childenum.MoveNext())
                                childs.Add(new Tuple<int, object, RelationQuantity>(attribute.Ord, childenum.Current, attribute.RelationQuantity));
                        }
                    }
                    else
                    {
                        Type childType = pi.PropertyType;
                        IEnumerable<ForeignKeyDeclarationAttribute> attrs = childType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a);
                        ForeignKeyDeclarationAttribute attribute = attrs.FirstOrDefault(attr1 => attr1.ForeignType == parent.GetType() && attr1.MemberName == pi.Name && attr1.RelationQuantity != RelationQuantity.ManyToMany);
                        if (attribute != null && pi.GetValue(parent, null) != null)
                            childs.Add(new Tuple<int, object, RelationQuantity>(attribute.Ord, pi.GetValue(parent, null), attribute.RelationQuantity));
                    }
                }
            }
            return childs;
        }
        /// <summary>
        /// Collects the children held in the members named by the parent's many-to-many
        /// declarations, tagging each with the declaration's ordinal; the relation item is always
        /// ManyToMany here. A declaration whose name matches neither a field nor a
        /// readable-writable property contributes nothing.
        /// </summary>
        public static IEnumerable<Tuple<int, Object, RelationQuantity>> GetManyToManyChildsFromObj(Object parent)
        {
            List<Tuple<int, Object, RelationQuantity>> childs = new List<Tuple<int, Object, RelationQuantity>>();

            IEnumerable<ForeignKeyDeclarationAttribute> attrs = parent.GetType().GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a).Where(a => a.RelationQuantity == RelationQuantity.ManyToMany);
            foreach (ForeignKeyDeclarationAttribute attr in attrs)
            {
                PropertyInfo childProp = parent.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where<PropertyInfo>(pi => (pi.CanRead && pi.CanWrite && String.Compare(pi.Name, attr.MemberName, System.StringComparison.OrdinalIgnoreCase) == 0)).FirstOrDefault();
                FieldInfo childField = parent.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).Where<FieldInfo>(fi => (String.Compare(fi.Name, attr.MemberName, System.StringComparison.OrdinalIgnoreCase) == 0)).FirstOrDefault();
                // As in SubstituteChildInObjManyToMany, a matching field is used in preference to
                // a matching property.
                if (childField != null)
                {
                    MethodInfo getEnum = childField.FieldType.GetMethods().Where<MethodInfo>(m => (m.Name == "GetEnumerator" && m.GetParameters().Count() == 0)).First();
                    System.Collections.IEnumerator childenum = (System.Collections.IEnumerator)getEnum.Invoke(childField.GetValue(parent), new object[0]);
                    while (childenum.MoveNext())
                        childs.Add(new Tuple<int, object, RelationQuantity>(attr.Ord, childenum.Current, attr.RelationQuantity));
                }
                else if (childProp != null)
                {
                    MethodInfo getEnum = childProp.PropertyType.GetMethods().Where<MethodInfo>(m => (m.Name == "GetEnumerator" && m.GetParameters().Count() == 0)).First();
                    System.Collections.IEnumerator childenum = (System.Collections.IEnumerator)getEnum.Invoke(childProp.GetValue(parent, null), new object[0]);
                    while (childenum.MoveNext())
                        childs.Add(new Tuple<int, object, RelationQuantity>(attr.Ord, childenum.Current, attr.RelationQuantity));
                }
            }

            return childs;
        }

        /// <summary>
        /// Loads from the database the children that point at parent through one declaration on
        /// childType. The declaration is chosen by parent type and member name without a relation
        /// filter, and a many-to-many one throws. Each child row is rebuilt with InitPKsandFields
        /// with the structure check on, so a child table whose layout does not match childType
        /// throws.
        /// </summary>
        private IEnumerable<Object> RetrieveOneToManyFKObjsFromDB(String connectionString, Object parent, Type childType, MemberInfo mi)
        {
            List<Object> childList = new List<Object>();
            IEnumerable<ForeignKeyDeclarationAttribute> attrs = childType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a);
            ForeignKeyDeclarationAttribute attribute = attrs.FirstOrDefault(attr => attr.ForeignType == parent.GetType() && attr.MemberName == mi.Name);
            if (attribute.RelationQuantity != RelationQuantity.ManyToMany)
            {
                // The filter uses the parent's key as held in the object, not as stored in the
                // database.
                IPrimaryKey parentPK = this.GetPrimaryKeyFromObj(parent);
                List<IORMComparison> predicate = new List<IORMComparison>();
                foreach (KeyValuePair<int, IField> kv in parentPK.Fields)
                {
                    // One equality test per parent key field against the child column
                    // "{childTable}_{parentTable}_{PredefinedFieldNameForForeignIDs}_{Ord}_{key}",
                    // the same name GetForeignKeyFromObj gives these columns when writing, so a
                    // change to either format must be made in both.
                    predicate.Add(new Comparison(String.Format("{0}_{1}_{2}_{3}_{4}", TypeAndRowDescriptorAux.GetBLLObjTypeTableName(childType), TypeAndRowDescriptorAux.GetBLLObjTypeTableName(parent.GetType()), ForeignKeyDescriptor.PredefinedFieldNameForForeignIDs, attribute.Ord, kv.Key), ORMComparisonOperator.Equal, kv.Value.FieldValue));
                }
                IEnumerable<IRow> childRows = RowMapper.RowsRead(connectionString, this.dbmsType, TypeAndRowDescriptorAux.GetBLLObjTypeTableName(childType), predicate);
                // A child table that doesn't exist yet holds no children.
                foreach (IRow childRow in childRows ?? Enumerable.Empty<IRow>())
                {
                    // Children come back with keys and plain fields only; their own relations are
                    // not loaded here.
                    childList.Add(this.InitPKsandFields(childType, childRow, true));
                }
            }
            else throw new Exception("RetrieveOneToManyFKObjsFromDB() is used to process many-to-many relationship. Use RetrieveManyToManyFKObjsFromDB() instead.");

            return childList;
        }
        /// <summary>
        /// Loads many-to-many children through a link table named
        /// "{parentTable}_{childTable}_{ord}" or, when that does not exist,
        /// "{childTable}_{parentTable}_{ord}", such as "Student_Course_0" and then
        /// "Course_Student_0". When neither exists the result is an empty list.
        /// </summary>
        private IEnumerable<Object> RetrieveManyToManyFKObjsFromDB(String connectionString, Object parent, Type childType, MemberInfo mi, int ord)
        {
            List<Object> childList = new List<Object>();

            IPrimaryKey parentPK = this.GetPrimaryKeyFromObj(parent);

            String linkTableName = String.Format("{0}_{1}_{2}", TypeAndRowDescriptorAux.GetBLLObjTypeTableName(parent.GetType()), TypeAndRowDescriptorAux.GetBLLObjTypeTableName(childType), ord);
            if (!RowDescriptorMapper.IsExistsInDB(linkTableName, connectionString, this.dbmsType)) 
            {
                linkTableName = String.Format("{0}_{1}_{2}", TypeAndRowDescriptorAux.GetBLLObjTypeTableName(childType), TypeAndRowDescriptorAux.GetBLLObjTypeTableName(parent.GetType()), ord);
                if (!RowDescriptorMapper.IsExistsInDB(linkTableName, connectionString, this.dbmsType)) return childList; // link table do not exist in db;
            }
            List<IORMComparison> predicate = new List<IORMComparison>();
            foreach (KeyValuePair<int, IField> kv in parentPK.Fields)
            {
                // Link columns for the parent are named
                // "{linkTable}_{parentTable}_{PredefinedFieldNameForForeignIDs}_{key}", with no
                // ordinal, matching the columns StoreManyToManyChildFKs writes.
                predicate.Add(new Comparison(String.Format("{0}_{1}_{2}_{3}", linkTableName, TypeAndRowDescriptorAux.GetBLLObjTypeTableName(parent.GetType()), ForeignKeyDescriptor.PredefinedFieldNameForForeignIDs, kv.Key), ORMComparisonOperator.Equal, kv.Value.FieldValue));
            }
            IEnumerable<IRow> linkedRows = RowMapper.RowsRead(connectionString, this.dbmsType, linkTableName, predicate);
            foreach (IRow linkedRow in linkedRows)
            {
                List<IORMComparison> childPredicate = new List<IORMComparison>();
                // Each link row must carry a foreign key named "{linkTable}_{childTable}_FK",
                // compared ignoring case, or First throws. Its related fields already hold the
                // child's key column names and values, so they form the child lookup directly.
                foreach (KeyValuePair<int, IField> kv in linkedRow.ForeignKeys.First(fk => String.Compare(fk.Name, String.Format("{0}_{1}_FK", linkTableName, TypeAndRowDescriptorAux.GetBLLObjTypeTableName(childType)), StringComparison.OrdinalIgnoreCase) == 0).RelatedFields)
                {
                    childPredicate.Add(new Comparison(kv.Value.FieldName, ORMComparisonOperator.Equal, kv.Value.FieldValue));
                }
                // First throws when no child row matches, so a link row whose child row is gone
                // makes the whole load fail.
                IRow childRow = RowMapper.RowsRead(connectionString, this.dbmsType, TypeAndRowDescriptorAux.GetBLLObjTypeTableName(childType), childPredicate).First();
                childList.Add(this.InitPKsandFields(childType, childRow, true));
            }
            return childList;
        }

        /// <summary>
        /// Fills the one-to-many members of an already loaded parent from the database. A child
        /// whose key is already in instanciatedObjects is replaced by the loaded object, so two
        /// parents sharing a child end up referencing one instance; a new child is passed to
        /// LazyLoadStatus.MarkAsGhost and registered in the map. Nothing in this class removes
        /// entries from the map.
        /// </summary>
        private void InitBLLObjOneToManyFKObjects(String connectionString, Object parent)
        {
            // look for child type in parent's first-order members and initialize their objects corresponding values
            IEnumerable<FieldInfo> fs = parent.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            foreach (FieldInfo fi in fs)
            {
                if (fi.FieldType.GetInterfaces().Any(i => i == typeof(System.Collections.IList)) && fi.FieldType.GetInterfaces().Any(i => i == typeof(System.Collections.IEnumerable)) && fi.FieldType.IsGenericType)
                {
                    Type childType = fi.FieldType.GetGenericArguments().First();
                    IEnumerable<ForeignKeyDeclarationAttribute> attrs = childType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a);
                    ForeignKeyDeclarationAttribute attribute = attrs.FirstOrDefault(attr1 => attr1.ForeignType == parent.GetType() && attr1.MemberName == fi.Name && attr1.RelationQuantity != RelationQuantity.ManyToMany);
                    if (attribute != null)
                    {
                        // The member info is passed so the retrieval picks the declaration tied to
                        // this member's name.
                        IEnumerable<Object> childobjs = this.RetrieveOneToManyFKObjsFromDB(connectionString, parent, childType, fi);
                        List<Object> childobjsAux = new List<object>();
                        foreach (Object childobj in childobjs)
                        {
                            Object childobjInMem = null;
                            // use instanciated child if exists
                            if (this.instanciatedObjects.TryGetValue(this.GetPrimaryKeyFromObj(childobj), out childobjInMem))
                                childobjsAux.Add(childobjInMem);
                            // use new objects
                            else
                            {
                                LazyLoadStatus.MarkAsGhost(childobj);
                                childobjsAux.Add(childobj);
                                // The key is computed again from the same object and so matches
                                // the failed lookup above; the child is registered before the next
                                // one is examined.
                                this.instanciatedObjects.Add(this.GetPrimaryKeyFromObj(childobj), childobj);
                            }
                        }

                        // The collection is cleared first, so reading the parent again doesn't repeat
                        // its children. It must already be non-null on the parent.
                        ((System.Collections.IList)fi.GetValue(parent)).Clear();
                        // Children are added one by one through the collection's own Add, found
                        // the same way as in SubstituteChildInObjOneToMany.
                        MethodInfo addme = fi.FieldType.GetMethods().Where<MethodInfo>(m => (m.Name == "Add" && m.GetParameters().Count() == 1)).FirstOrDefault();
                        foreach (Object childobj in childobjsAux)
                        {
                            addme.Invoke(fi.GetValue(parent), new object[] { childobj });
                        }
                    }
                }
                else
                {
                    Type childType = fi.FieldType;
                    IEnumerable<ForeignKeyDeclarationAttribute> attrs = childType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a);
                    ForeignKeyDeclarationAttribute attribute = attrs.FirstOrDefault(attr1 => attr1.ForeignType == parent.GetType() && attr1.MemberName == fi.Name && attr1.RelationQuantity != RelationQuantity.ManyToMany);
                    if (attribute != null)
                    {
                        // For a single child only the first retrieved row is used; when none is
                        // found the member keeps its current value rather than being set to null.
                        Object childobj = this.RetrieveOneToManyFKObjsFromDB(connectionString, parent, childType, fi).FirstOrDefault();
                        if (childobj != null)
                        {
                            Object childobjInMem = null;
                            // use instanciated child if exists
                            if (this.instanciatedObjects.TryGetValue(this.GetPrimaryKeyFromObj(childobj), out childobjInMem))
                                fi.SetValue(parent, childobjInMem);
                            // use new objects
                            else
                            {
                                LazyLoadStatus.MarkAsGhost(childobj);
                                this.instanciatedObjects.Add(this.GetPrimaryKeyFromObj(childobj), childobj);
                                fi.SetValue(parent, childobj);
                            }
                        }
                    }
                }
            }

            // look for child type in parent's first-order members and initialize their objects corresponding values
            IEnumerable<PropertyInfo> ps = parent.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo pi in ps)
            {
                if (pi.CanRead && pi.CanWrite)
                {
                    if (pi.PropertyType.GetInterfaces().Any(i => i == typeof(System.Collections.IList)) && pi.PropertyType.GetInterfaces().Any(i => i == typeof(System.Collections.IEnumerable)) && pi.PropertyType.IsGenericType)
                    {
                        Type childType = pi.PropertyType.GetGenericArguments().First();
                        IEnumerable<ForeignKeyDeclarationAttribute> attrs = childType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a);
                        ForeignKeyDeclarationAttribute attribute = attrs.FirstOrDefault(attr1 => attr1.ForeignType == parent.GetType() && attr1.MemberName == pi.Name && attr1.RelationQuantity != RelationQuantity.ManyToMany);
                        if (attribute != null)
                        {
                            // Property members go through the same retrieve, reuse-or-register and
                            // refill steps as fields, but only when they have both a getter and a
                            // setter.
                            IEnumerable<Object> childobjs = this.RetrieveOneToManyFKObjsFromDB(connectionString, parent, childType, pi);
                            List<Object> childobjsAux = new List<object>();
                            foreach (Object childobj in childobjs)
                            {
                                Object childobjInMem = null;
                                // use instanciated child if exists
                                if (this.instanciatedObjects.TryGetValue(this.GetPrimaryKeyFromObj(childobj), out childobjInMem))
                                    childobjsAux.Add(childobjInMem);
                                // use new objects
                                else
                                {
                                    LazyLoadStatus.MarkAsGhost(childobj);
                                    childobjsAux.Add(childobj);
                                    this.instanciatedObjects.Add(this.GetPrimaryKeyFromObj(childobj), childobj);
                                }
                            }

                            ((System.Collections.IList)pi.GetValue(parent, null)).Clear();
                            MethodInfo addme = pi.PropertyType.GetMethods().Where<MethodInfo>(m => (m.Name == "Add" && m.GetParameters().Count() == 1)).FirstOrDefault();
                            foreach (Object childobj in childobjsAux)
                            {
                                addme.Invoke(pi.GetValue(parent, null), new object[] { childobj });
                            }
                        }
                    }
                    else
                    {
                        Type childType = pi.PropertyType;
                        IEnumerable<ForeignKeyDeclarationAttribute> attrs = childType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a);
                        ForeignKeyDeclarationAttribute attribute = attrs.FirstOrDefault(attr1 => attr1.ForeignType == parent.GetType() && attr1.MemberName == pi.Name && attr1.RelationQuantity != RelationQuantity.ManyToMany);
                        if (attribute != null)
                        {
                            // As with fields, a missing child leaves the property's current value
                            // in place.
                            Object childobj = this.RetrieveOneToManyFKObjsFromDB(connectionString, parent, childType, pi).FirstOrDefault();
                            if (childobj != null)
                            {
                                Object childobjInMem = null;
                                // use instanciated child if exists
                                if (this.instanciatedObjects.TryGetValue(this.GetPrimaryKeyFromObj(childobj), out childobjInMem))
                                    pi.SetValue(parent, childobjInMem, null);
                                // use new objects
                                else
                                {
                                    LazyLoadStatus.MarkAsGhost(childobj);
                                    this.instanciatedObjects.Add(this.GetPrimaryKeyFromObj(childobj), childobj);
                                    pi.SetValue(parent, childobj, null);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Fills the members named by the parent's many-to-many declarations. The declaration's
        /// ForeignType is used as the child type, so for these declarations it names the other side
        /// of the relation. Loaded children go through the same reuse-or-register step as in the
        /// one-to-many case.
        /// </summary>
        private void InitBLLObjManyToManyFKObjects(String connectionString, Object parent)
        {
            // iterate parents ForeignKeyDeclarationAttributes
            IEnumerable<ForeignKeyDeclarationAttribute> attrs = parent.GetType().GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(a => (ForeignKeyDeclarationAttribute)a).Where(a => a.RelationQuantity == RelationQuantity.ManyToMany);
            foreach (ForeignKeyDeclarationAttribute attr in attrs)
            {
                PropertyInfo childProp = parent.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where<PropertyInfo>(pi => (pi.CanRead && pi.CanWrite && String.Compare(pi.Name, attr.MemberName, System.StringComparison.OrdinalIgnoreCase) == 0)).FirstOrDefault();
                FieldInfo childField = parent.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).Where<FieldInfo>(fi => (String.Compare(fi.Name, attr.MemberName, System.StringComparison.OrdinalIgnoreCase) == 0)).FirstOrDefault();
                // Starts empty, so a declaration without a matching member passes through the
                // reuse step without effect and, further on, clears no collection.
                IEnumerable<Object> childobjs = new List<Object>();
                // process Enumerable child field
                if (childField != null) childobjs = this.RetrieveManyToManyFKObjsFromDB(connectionString, parent, attr.ForeignType, childField, attr.Ord);
                // process Enumarable child property
                else if (childProp != null) childobjs = this.RetrieveManyToManyFKObjsFromDB(connectionString, parent, attr.ForeignType, childProp, attr.Ord);

                List<Object> childobjsAux = new List<object>();
                foreach (Object childobj in childobjs)
                {
                    Object childobjInMem = null;
                    // use instanciated child if exists
                    if (this.instanciatedObjects.TryGetValue(this.GetPrimaryKeyFromObj(childobj), out childobjInMem))
                        childobjsAux.Add(childobjInMem);
                    // use new objects
                    else
                    {
                        LazyLoadStatus.MarkAsGhost(childobj);
                        childobjsAux.Add(childobj);
                        this.instanciatedObjects.Add(this.GetPrimaryKeyFromObj(childobj), childobj);
                    }
                }

                // The collection is emptied and refilled as in the one-to-many case, with the
                // field preferred when both a field and a property match.
                if (childField != null)
                {
                    ((System.Collections.IList)childField.GetValue(parent)).Clear();
                    MethodInfo addme = childField.FieldType.GetMethods().Where<MethodInfo>(m => (m.Name == "Add" && m.GetParameters().Count() == 1)).FirstOrDefault();
                    foreach (Object childobj in childobjsAux)
                    {
                        addme.Invoke(childField.GetValue(parent), new object[] { childobj });
                    }
                }
                else if (childProp != null)
                {
                    ((System.Collections.IList)childProp.GetValue(parent, null)).Clear();
                    MethodInfo addme = childProp.PropertyType.GetMethods().Where<MethodInfo>(m => (m.Name == "Add" && m.GetParameters().Count() == 1)).FirstOrDefault();
                    foreach (Object childobj in childobjsAux)
                    {
                        addme.Invoke(childProp.GetValue(parent, null), new object[] { childobj });
                    }
                }
            }
        }

        /// <summary>
        /// Reads primary-key values off bllObj, keyed by each attribute's Ord. Fields and
        /// properties share one ordinal space, so two key members with the same Ord make
        /// Dictionary.Add throw, and a key member whose type cannot be mapped to a DBMS type
        /// throws.
        /// </summary>
        private IDictionary<int, IField> GetBLLObjTypePrimaryKeyFields(Object bllObj)
        {
            Dictionary<int, IField> fields = new Dictionary<int, IField>();
            IEnumerable<FieldInfo> fs = bllObj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            fs = fs.Where(fi => fi.GetCustomAttributes(typeof(PrimaryKeyAttribute), true).Count() > 0);
            foreach (FieldInfo f in fs)
            {
                PrimaryKeyAttribute attr = (PrimaryKeyAttribute)f.GetCustomAttributes(typeof(PrimaryKeyAttribute), true).First();
                String fieldname = (String.IsNullOrEmpty(attr.FieldName) ? f.Name : attr.FieldName);
                if (!TypeAndRowDescriptorAux.GetInstance(this.dbmsType).IsResolvebleToDBMSType(f.FieldType)) throw new Exception("Types member attributed with PrimaryKeyAttribute have type that is unresolveble to dbms type.");
                int ord = attr.Ord;
                Object value = f.GetValue(bllObj);
                fields.Add(ord, new Field(f.FieldType, fieldname, value));
            }
            // A constructor marked with PrimaryConstructorAttribute lets read-only key properties
            // count, since InitPKsandFields then passes key values to the constructor instead of
            // using setters.
            bool hasPrimaryConstr = false;
            foreach (ConstructorInfo ci in bllObj.GetType().GetConstructors())
                if (ci.GetCustomAttributes(typeof(PrimaryConstructorAttribute), true).Count() == 1) hasPrimaryConstr = true;
            IEnumerable<PropertyInfo> ps = bllObj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            ps = ps.Where(pi => pi.GetCustomAttributes(typeof(PrimaryKeyAttribute), true).Count() > 0);
            foreach (PropertyInfo p in ps)
                if (p.CanRead && (p.CanWrite || hasPrimaryConstr))
                {
                    PrimaryKeyAttribute attr = (PrimaryKeyAttribute)p.GetCustomAttributes(typeof(PrimaryKeyAttribute), true).First();
                    String fieldname = (String.IsNullOrEmpty(attr.FieldName) ? p.Name : attr.FieldName);
                    if (!TypeAndRowDescriptorAux.GetInstance(this.dbmsType).IsResolvebleToDBMSType(p.PropertyType)) throw new Exception("Types member attributed with PrimaryKeyAttribute have type that is unresolveble to dbms type.");
                    int ord = attr.Ord;
                    Object value = p.GetValue(bllObj, null);
                    fields.Add(ord, new Field(p.PropertyType, fieldname, value));
                }
            return fields;
        }
        /// <summary>
        /// Reads plain column values off bllObj for members marked with FieldAttribute, fields
        /// first and then properties; properties need both getter and setter, and a member whose
        /// type cannot be mapped to a DBMS type throws.
        /// </summary>
        private IEnumerable<IField> GetFieldsFromObj(Object bllObj)
        {
            List<IField> resultFields = new List<IField>();
            IEnumerable<FieldInfo> fs = bllObj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            fs = fs.Where(fi => fi.GetCustomAttributes(typeof(FieldAttribute), true).Count() > 0);
            foreach (FieldInfo f in fs)
            {
                FieldAttribute attr = (FieldAttribute)f.GetCustomAttributes(typeof(FieldAttribute), true).First();
                String fieldname = (String.IsNullOrEmpty(attr.FieldName) ? f.Name : attr.FieldName);
                if (!TypeAndRowDescriptorAux.GetInstance(this.dbmsType).IsResolvebleToDBMSType(f.FieldType)) throw new Exception("Types member attributed with PrimaryKeyAttribute have type that is unresolveble to dbms type.");
                Object value = f.GetValue(bllObj);
                resultFields.Add(new Field(f.FieldType, fieldname, value));
            }
            IEnumerable<PropertyInfo> ps = bllObj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            ps = ps.Where(pi => pi.GetCustomAttributes(typeof(FieldAttribute), true).Count() > 0);
            foreach (PropertyInfo p in ps)
                if (p.CanRead && p.CanWrite)
                {
                    FieldAttribute attr = (FieldAttribute)p.GetCustomAttributes(typeof(FieldAttribute), true).First();
                    String fieldname = (String.IsNullOrEmpty(attr.FieldName) ? p.Name : attr.FieldName);
                    if (!TypeAndRowDescriptorAux.GetInstance(this.dbmsType).IsResolvebleToDBMSType(p.PropertyType)) throw new Exception("Types member attributed with PrimaryKeyAttribute have type that is unresolveble to dbms type.");
                    Object value = p.GetValue(bllObj, null);
                    resultFields.Add(new Field(p.PropertyType, fieldname, value));
                }
            return resultFields;
        }
        /// <summary>
        /// Gives the foreign keys to keep in bllObj's own row. Types that are not children get an
        /// empty list without a database read. When the row is stored, its saved foreign keys are
        /// returned as they are; otherwise one foreign key per descriptor is built, with null local
        /// values and related values of Guid.Empty.
        /// </summary>
        private IEnumerable<IForeignKey> RetrieveForeignKeysFromDB(String connectionString, Object bllObj)
        {
            if (!IsObjTypeChild(bllObj.GetType())) return new List<IForeignKey>();

            IPrimaryKey primaryKey = this.GetPrimaryKeyFromObj(bllObj);
            // Returning the stored keys lets links written earlier by StoreOneToManyChildFKs
            // survive a later store of the object's own row.
            IRow row = RowMapper.RowRead(connectionString, this.dbmsType, primaryKey);
            if (row != null)
                return row.ForeignKeys;
            else
            {
                List<IForeignKey> fks = new List<IForeignKey>();
                IRowDescriptor rd = TypeAndRowDescriptorAux.GetInstance(this.dbmsType).GetBLLObjTypeRowDescriptor(bllObj.GetType());
                foreach (IForeignKeyDescriptor fkd in rd.ForeignKeyDescriptors)
                {
                    Dictionary<int, IField> fields = new Dictionary<int, IField>();
                    Dictionary<int, IField> relFields = new Dictionary<int, IField>();
                    foreach (KeyValuePair<int, IFieldDescriptor> kv in fkd.FieldDescriptors)
                    {
                        fields.Add(kv.Key, new Field(kv.Value, null));
                    }
                    foreach (KeyValuePair<int, IFieldDescriptor> kv in fkd.RelatedFieldDescriptors)
                    {
                        relFields.Add(kv.Key, new Field(kv.Value, Guid.Empty));
                    }
                    fks.Add(new ForeignKey(fkd.TableName, fields, fkd.RelatedTableName, relFields, fkd.Name));
                }
                return fks;
            }
        }
        /// <summary>
        /// Reads the stored key for bllObj's current key values; the row must exist, because the
        /// result is read straight off it.
        /// </summary>
        private IPrimaryKey RetrievePrimaryKeyFromDB(String connectionString, Object bllObj)
        {
            IRow row = RowMapper.RowRead(connectionString, this.dbmsType, this.GetPrimaryKeyFromObj(bllObj));
            return row.PrimaryKey;
        }
        /// <summary>
        /// Same as above for plain fields: the row must exist.
        /// </summary>
        private IEnumerable<IField> RetrieveFieldsFromDB(String connectionString, Object bllObj)
        {
            IRow row = RowMapper.RowRead(connectionString, this.dbmsType, this.GetPrimaryKeyFromObj(bllObj));
            return row.Fields;
        }
        /// <summary>
        /// Builds the in-memory foreign key from child's row to parent's row for the declaration
        /// with ordinal ord. Columns are named
        /// "{childTable}_{parentTable}_{PredefinedFieldNameForForeignIDs}_{ord}_{key}", the
        /// constraint is "{childTable}_{parentTable}_FK_{ord}", and local values are the parent's
        /// current key values. First throws when child's type lacks a matching non-many-to-many
        /// declaration.
        /// </summary>
        private IForeignKey GetForeignKeyFromObj(Object parent, Object child, int ord)
        {
            IForeignKey foreignKey = null;

            String childTable = TypeAndRowDescriptorAux.GetBLLObjTypeTableName(child.GetType());
            String parentTable = TypeAndRowDescriptorAux.GetBLLObjTypeTableName(parent.GetType());

            IDictionary<int, IField> fields = new Dictionary<int, IField>();
            IDictionary<int, IFieldDescriptor> pkfd = TypeAndRowDescriptorAux.GetInstance(this.dbmsType).GetBLLObjTypePrimaryKeyFieldDescriptors(parent.GetType());
            IDictionary<int, IField> pkfields = GetBLLObjTypePrimaryKeyFields(parent);

            IEnumerable<ForeignKeyDeclarationAttribute> attrs = child.GetType().GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(fka => (ForeignKeyDeclarationAttribute)fka);
            ForeignKeyDeclarationAttribute attr = attrs.Where(fka => fka.ForeignType == parent.GetType() && fka.Ord == ord && fka.RelationQuantity != RelationQuantity.ManyToMany).First();
            foreach (KeyValuePair<int, IFieldDescriptor> kv in pkfd)
            {
                // OneToOne and ManyToOne columns get the nullable form of the key type, so the
                // link can later be reset to null; Associative and Inherited keep the plain type.
                // Any other relation kind adds no column. Descriptor ordinals must match the
                // object's key ordinals, or pkfields[kv.Key] throws.
                if (attr.RelationQuantity == RelationQuantity.OneToOne || attr.RelationQuantity == RelationQuantity.ManyToOne)
                    fields.Add(kv.Key, new Field(TypeAndRowDescriptorAux.GetCLRNullableType(kv.Value.FieldType), String.Format("{0}_{1}_{2}_{3}_{4}", childTable, parentTable, ForeignKeyDescriptor.PredefinedFieldNameForForeignIDs, attr.Ord, kv.Key), pkfields[kv.Key].FieldValue));
                else if (attr.RelationQuantity == RelationQuantity.Associative || attr.RelationQuantity == RelationQuantity.Inherited)
                    fields.Add(kv.Key, new Field(kv.Value.FieldType, String.Format("{0}_{1}_{2}_{3}_{4}", childTable, parentTable, ForeignKeyDescriptor.PredefinedFieldNameForForeignIDs, attr.Ord, kv.Key), pkfields[kv.Key].FieldValue));
            }
            String fkname = String.Format("{0}_{1}_FK_{2}", childTable, parentTable, attr.Ord);
            foreignKey = new ForeignKey(childTable, fields, parentTable, pkfields, fkname);

            return foreignKey;
        }
        /// <summary>
        /// Unlinks one child from parent in the database by rewriting the child's row with the link
        /// to this parent reset and its other foreign keys kept. Nothing happens when the child's
        /// table or row does not exist. The child's plain fields are written from the object, so
        /// in-memory changes to them are stored along with the reset.
        /// </summary>
        private void DeleteOneToManyRelation(Object parent, Object child, int ord, String connectionString)
        {
            if (!RowDescriptorMapper.IsExistsInDB(TypeAndRowDescriptorAux.GetBLLObjTypeTableName(child.GetType()), connectionString, this.dbmsType)) return;
            IEnumerable<IForeignKey> fks = this.RetrieveForeignKeysFromDBWithResetOne(parent, child, ord, connectionString);
            IPrimaryKey pk = GetPrimaryKeyFromObj(child);
            IRow childRow = RowMapper.RowRead(connectionString, this.dbmsType, pk);
            if (childRow != null)
            {
                IEnumerable<IField> fields = GetFieldsFromObj(child);
                // The row is written in full: the child's current plain fields, the adjusted
                // foreign keys and its key.
                IRow newChildRow = new Row(fields, fks.Union<IRelation>(new List<IRelation>() { pk }));
                RowMapper.RowWrite(connectionString, this.dbmsType, newChildRow);
            }
        }

        /// <summary>
        /// Compares a foreign key's target with a primary key by rebuilding that target as a
        /// primary key on the related table; the name is copied from pk, so the name cannot be what
        /// makes them differ.
        /// </summary>
        private bool ForeignEquality(IForeignKey fk, IPrimaryKey pk)
        {
            IPrimaryKey localPK = new PrimaryKey(fk.RelatedTableName, fk.RelatedFields, pk.Name);
            if (localPK.Equals(pk)) return true;
            return false;
        }
        /// <summary>
        /// Returns child's stored foreign keys with the one linking it to this parent under ordinal
        /// ord replaced by a reset copy. A key is reset only when its table, related table, related
        /// values and name "{childTable}_{parentTable}_FK_{ord}" all match; the others come back
        /// unchanged. If child has no stored row the list is empty.
        /// </summary>
        private IEnumerable<IForeignKey> RetrieveForeignKeysFromDBWithResetOne(Object parent, Object child, int ord, String connectionString)
        {
            List<IForeignKey> fks = new List<IForeignKey>();

            IPrimaryKey parentPK = GetPrimaryKeyFromObj(parent);
            String childTable = TypeAndRowDescriptorAux.GetBLLObjTypeTableName(child.GetType());
            String parentTable = TypeAndRowDescriptorAux.GetBLLObjTypeTableName(parent.GetType());

            String fkname = String.Format("{0}_{1}_FK_{2}", childTable, parentTable, ord);
            IPrimaryKey childPK = GetPrimaryKeyFromObj(child);

            IRow childRow = RowMapper.RowRead(connectionString, this.dbmsType, childPK);
            // First throws when child's type lacks a matching declaration, and this lookup runs
            // even when the child row is missing.
            ForeignKeyDeclarationAttribute attr = child.GetType().GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(o => (ForeignKeyDeclarationAttribute)o).Where(fkda1 => (fkda1.ForeignType == parent.GetType() && fkda1.Ord == ord && fkda1.RelationQuantity != RelationQuantity.ManyToMany)).First();
            if (childRow != null)
            {
                foreach (IForeignKey fk in childRow.ForeignKeys)
                {
                    if (String.Compare(fk.TableName, childTable, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                        String.Compare(fk.RelatedTableName, parentTable, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                        this.ForeignEquality(fk, parentPK) &&
                        String.Compare(fk.Name, fkname, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        Dictionary<int, IField> fields = new Dictionary<int, IField>();
                        Dictionary<int, IField> relFields = new Dictionary<int, IField>();
                        foreach (KeyValuePair<int, IField> kv in fk.Fields)
                        {
                            // Associative and Inherited links get Guid.Empty in their local
                            // columns and OneToOne and ManyToOne get null, matching the column
                            // types chosen in GetForeignKeyFromObj; related fields become
                            // Guid.Empty either way. Each new field reuses the stored field's
                            // descriptor, so names and types stay the same.
                            if (attr.RelationQuantity == RelationQuantity.Associative || attr.RelationQuantity == RelationQuantity.Inherited)
                                fields.Add(kv.Key, new Field((IFieldDescriptor)((IORMObject)kv.Value).GetDescriptor(), Guid.Empty));
                            else if (attr.RelationQuantity == RelationQuantity.OneToOne || attr.RelationQuantity == RelationQuantity.ManyToOne)
                                fields.Add(kv.Key, new Field((IFieldDescriptor)((IORMObject)kv.Value).GetDescriptor(), null));
                        }
                        foreach (KeyValuePair<int, IField> kv in fk.RelatedFields)
                            relFields.Add(kv.Key, new Field((IFieldDescriptor)((IORMObject)kv.Value).GetDescriptor(), Guid.Empty));
                        fks.Add(new ForeignKey(fk.TableName, fields, fk.RelatedTableName, relFields, fk.Name));
                    }
                    else
                    {
                        fks.Add(fk);
                    }
                }
            }

            return fks;
        }
        /// <summary>
        /// Removes the link-table row joining parent and child for ordinal ord, looking for the
        /// parent-first name and then the child-first one; when neither table exists nothing
        /// happens. The row is found by a primary key made of the link columns built from both
        /// objects' current keys.
        /// </summary>
        private void DeleteManyToManyRelation(Object parent, Object child, int ord, String connectionString)
        {
            String linkTableName = String.Format("{0}_{1}_{2}", TypeAndRowDescriptorAux.GetBLLObjTypeTableName(parent.GetType()), TypeAndRowDescriptorAux.GetBLLObjTypeTableName(child.GetType()), ord);
            if (!RowDescriptorMapper.IsExistsInDB(linkTableName, connectionString, this.dbmsType))
            {
                linkTableName = String.Format("{0}_{1}_{2}", TypeAndRowDescriptorAux.GetBLLObjTypeTableName(child.GetType()), TypeAndRowDescriptorAux.GetBLLObjTypeTableName(parent.GetType()), ord);
                if (!RowDescriptorMapper.IsExistsInDB(linkTableName, connectionString, this.dbmsType))
                    return; // link table do not exist in db
            }

            String parfkname = String.Format("{0}_{1}_FK", linkTableName, TypeAndRowDescriptorAux.GetBLLObjTypeTableName(parent.GetType()));
            String chefkname = String.Format("{0}_{1}_FK", linkTableName, TypeAndRowDescriptorAux.GetBLLObjTypeTableName(child.GetType()));

            IPrimaryKey orpk = GetPrimaryKeyFromObj(parent);
            IDictionary<int, IField> foreignParentField = new Dictionary<int, IField>();
            foreach (KeyValuePair<int, IField> orpkField in orpk.Fields)
            {
                foreignParentField.Add(orpkField.Key, new Field(orpkField.Value.FieldType, String.Format("{0}_{1}_{2}_{3}", linkTableName, TypeAndRowDescriptorAux.GetBLLObjTypeTableName(parent.GetType()), ForeignKeyDescriptor.PredefinedFieldNameForForeignIDs, orpkField.Key), orpkField.Value.FieldValue));
            }
            IForeignKey parentForeignKey = new ForeignKey(linkTableName, foreignParentField, TypeAndRowDescriptorAux.GetBLLObjTypeTableName(parent.GetType()), orpk.Fields, parfkname);

            IPrimaryKey chepk = GetPrimaryKeyFromObj(child);
            IDictionary<int, IField> foreignChildField = new Dictionary<int, IField>();
            foreach (KeyValuePair<int, IField> chepkField in chepk.Fields)
            {
                foreignChildField.Add(chepkField.Key, new Field(chepkField.Value.FieldType, String.Format("{0}_{1}_{2}_{3}", linkTableName, TypeAndRowDescriptorAux.GetBLLObjTypeTableName(child.GetType()), ForeignKeyDescriptor.PredefinedFieldNameForForeignIDs, chepkField.Key), chepkField.Value.FieldValue));
            }
            IForeignKey childForeignKey = new ForeignKey(linkTableName, foreignChildField, TypeAndRowDescriptorAux.GetBLLObjTypeTableName(child.GetType()), chepk.Fields, chefkname);

            // Link key fields are renumbered from 0, parent columns in key order first, then child
            // columns; with a one-field key on each side this gives {0: parent column, 1: child
            // column}.
            IDictionary<int, IField> linkedFields = new Dictionary<int, IField>();
            int x = 0;
            foreach (KeyValuePair<int, IField> kv in foreignParentField.OrderBy(kv1 => kv1.Key))
            {
                linkedFields.Add(x++, kv.Value);
            }
            foreach (KeyValuePair<int, IField> kv in foreignChildField.OrderBy(kv1 => kv1.Key))
            {
                linkedFields.Add(x++, kv.Value);
            }
            // The key is named "{linkTable}_PK", the same form StoreManyToManyChildFKs uses for
            // link rows.
            IPrimaryKey linkedPrimaryKey = new PrimaryKey(linkTableName, linkedFields, String.Format("{0}_PK", linkTableName));

            RowMapper.RowDelete(connectionString, this.dbmsType, linkedPrimaryKey);
        }

        /// <summary>
        /// Builds a new object of bllObjType from row, setting its key and plain field members but
        /// no relations; child members are left for InitBLLObjFKObjects. With checkStructure set,
        /// the type must match the row's descriptor, or it throws before any object is created.
        /// </summary>
        public Object InitPKsandFields(Type bllObjType, IRow row, bool checkStructure)
        {
            Object newBLLObj = null;
            if (checkStructure) if (!TypeAndRowDescriptorAux.GetInstance(this.dbmsType).CheckBLLObjTypeAndRowDescCorrespondence(bllObjType, (IRowDescriptor)row.GetDescriptor())) throw new Exception("Type and IRowDescriptor do not corresponds each other.");

            bool hasPrimaryConstr = false;
            ConstructorInfo[] infos = bllObjType.GetConstructors();
            // hasPrimaryConstr becomes true when any public constructor carries exactly one
            // PrimaryConstructorAttribute.
            for (int i = 0; i < infos.Length; i++)
            {
                ConstructorInfo ci = infos[i];
                if (ci.GetCustomAttributes(typeof(PrimaryConstructorAttribute), true).Count() == 1) hasPrimaryConstr = true;
            }
            if (hasPrimaryConstr)
            {
                // Key values are passed in the order of key indexes 0, 1 and so on, so the row's
                // key fields must be numbered from 0 without gaps and in the order of the
                // constructor's parameters; Activator.CreateInstance then uses whichever public
                // constructor fits these argument values.
                Object[] cargs = new Object[row.PrimaryKey.Fields.Count];
                for (int i = 0; i < row.PrimaryKey.Fields.Count; i++)
                    cargs[i] = row.PrimaryKey.Fields[i].FieldValue;
                newBLLObj = Activator.CreateInstance(bllObjType, cargs);
            }
            else
            {
                // Without such a constructor the type needs a public parameterless one, and key
                // members are then set directly from the row.
                newBLLObj = Activator.CreateInstance(bllObjType);
                InitBLLObjPrimaryKey(newBLLObj, row);
            }

            // Plain fields are set after the key, whichever way the object was created.
            InitBLLObjFields(newBLLObj, row);
            return newBLLObj;
        }
        /// <summary>
        /// Loads one object by its ID values, which PrimaryKey pairs with the type's key
        /// descriptor. Returns null when the type's table is not in the database or no row has that
        /// key; relations are not loaded.
        /// </summary>
        public Object CreateBLLObj(Type bllObjType, String connectionString, params Object[] bllObjIDs)
        {
            IRowDescriptor rd = TypeAndRowDescriptorAux.GetInstance(this.dbmsType).GetBLLObjTypeRowDescriptor(bllObjType);
            if (!RowDescriptorMapper.IsExistsInDB(rd, connectionString, this.dbmsType))
                return null;
            IPrimaryKey pk = new PrimaryKey(rd.PrimaryKeyDescriptor, bllObjIDs);
            IRow row = RowMapper.RowRead(connectionString, this.dbmsType, pk);
            if (row == null) return null;
            return this.InitPKsandFields(bllObjType, row, true);
        }
        /// <summary>
        /// Loads objects from the rows of the type's table that satisfy the comparisons, each
        /// converted with PredicateConverter; an empty predicate reads the whole table. Each row is
        /// built with the structure check on, and relations are not loaded.
        /// </summary>
        public IEnumerable<Object> CreateBLLObjs(Type bllObjType, String connectionString, IEnumerable<BLLComparison> predicate)
        {
            List<Object> resList = new List<Object>();
            String tableName = TypeAndRowDescriptorAux.GetBLLObjTypeTableName(bllObjType);
            List<IORMComparison> dbPredicate = new List<IORMComparison>();
            foreach (BLLComparison bc in predicate)
                dbPredicate.Add(PredicateConverter.BLLToORMComparison(bc));

            IEnumerable<IRow> rows;
            if (dbPredicate.Count() > 0)
                rows = RowMapper.RowsRead(connectionString, this.dbmsType, tableName, dbPredicate);
            else
                rows = RowMapper.RowsRead(connectionString, this.dbmsType, tableName);
            foreach (IRow row in rows)
            {
                // GetInstance with this instance's DBMS type returns this same singleton, since
                // the constructor is reached only through GetInstance.
                resList.Add(ObjectAndRowAux.GetInstance(this.dbmsType).InitPKsandFields(bllObjType, row, true));
            }

            return resList;
        }
        /// <summary>
        /// Fills parent's child members, one-to-many first and then many-to-many; both passes share
        /// this instance's map of loaded objects.
        /// </summary>
        public void InitBLLObjFKObjects(String connectionString, Object parent)
        {
            InitBLLObjOneToManyFKObjects(connectionString, parent);
            InitBLLObjManyToManyFKObjects(connectionString, parent);
        }
        /// <summary>
        /// Builds the key from bllObj's current member values. Every PrimaryKeyAttribute's Name
        /// must equal "{table}_PK" ignoring case, such as "person_pk" for table Person, or it
        /// throws.
        /// </summary>
        public IPrimaryKey GetPrimaryKeyFromObj(Object bllObj)
        {
            IPrimaryKey pk = null;

            String tableName = TypeAndRowDescriptorAux.GetBLLObjTypeTableName(bllObj.GetType());
            IDictionary<int, IField> fields = GetBLLObjTypePrimaryKeyFields(bllObj);
            IEnumerable<KeyValuePair<int, MemberInfo>> members = TypeAndRowDescriptorAux.GetBLLObjTypePrimaryKeyMemberInfos(bllObj.GetType());
            String pkname = String.Format("{0}_PK", tableName);
            if (String.IsNullOrEmpty(pkname)) throw new Exception("Name of PrimaryKey constraint is not defined.");
            if (members.Any(kv => String.Compare(((PrimaryKeyAttribute)kv.Value.GetCustomAttributes(typeof(PrimaryKeyAttribute), true).First()).Name, pkname, StringComparison.InvariantCultureIgnoreCase) != 0)) throw new Exception("Primary key constraint's name is not consistent among all the PrimaryKeyAttributes or do not correspods to table name.");
            pk = new PrimaryKey(tableName, fields, pkname);

            return pk;
        }

        /// <summary>
        /// True when a row with bllObj's current key values is stored.
        /// </summary>
        public Boolean IsObjExistsInDB(String connectionString, Object bllObj)
        {
            IRow row = RowMapper.RowRead(connectionString, this.dbmsType, this.GetPrimaryKeyFromObj(bllObj));
            return row == null ? false : true;
        }
        /// <summary>
        /// Writes parent's own row. The table is created when missing, or its descriptor stored
        /// again when updateStructure is set; then key, plain fields and the foreign keys from
        /// RetrieveForeignKeysFromDB are written together.
        /// </summary>
        public void StoreParentsPKsandFields(String connectionString, Object parent, Boolean updateStructure)
        {
            IRowDescriptor parentRowDescriptor = TypeAndRowDescriptorAux.GetInstance(this.dbmsType).GetBLLObjTypeRowDescriptor(parent.GetType());
            if (!RowDescriptorMapper.IsExistsInDB(parentRowDescriptor, connectionString, this.dbmsType) || updateStructure) RowDescriptorMapper.Store(connectionString, this.dbmsType, parentRowDescriptor);

            IEnumerable<IForeignKey> fks = this.RetrieveForeignKeysFromDB(connectionString, parent);
            IPrimaryKey parentPK = this.GetPrimaryKeyFromObj(parent);
            IEnumerable<IField> parentFields = GetFieldsFromObj(parent);
            // Keeping the stored foreign keys in the new row means storing an object does not drop
            // its own links to its parents.
            IRow parentRow = new Row(parentFields, fks.Union<IRelation>(new List<IRelation>() { parentPK }));
            RowMapper.RowWrite(connectionString, this.dbmsType, parentRow);
        }
        /// <summary>
        /// Stores child's row together with its link to parent under ordinal ord. The child's table
        /// is created when missing, and the child's key and plain fields are written along with the
        /// foreign keys.
        /// </summary>
        public void StoreOneToManyChildFKs(Object parent, Object child, int ord, String connectionString)
        {
            ForeignKeyDeclarationAttribute attr = child.GetType().GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true).Select(ca => (ForeignKeyDeclarationAttribute)ca).Where(fkda1 => fkda1.ForeignType == parent.GetType() && fkda1.RelationQuantity != RelationQuantity.ManyToMany && fkda1.Ord == ord).First();
            IForeignKey inMemoryfk = GetForeignKeyFromObj(parent, child, attr.Ord);
            // Stored foreign keys are compared with the new one by descriptor rather than by
            // value; matching ones are dropped and the new one is appended, so the link for this
            // slot is replaced, not doubled, while links to other parents or ordinals stay.
            IEnumerable<IForeignKey> fks = this.RetrieveForeignKeysFromDB(connectionString, child).Where(fk => !((IORMObject)fk).GetDescriptor().Equals(((IORMObject)inMemoryfk).GetDescriptor()));
            List<IForeignKey> newfks = new List<IForeignKey>();
            foreach (IForeignKey fk in fks) newfks.Add(fk);
            newfks.Add(inMemoryfk);
            IPrimaryKey pk = GetPrimaryKeyFromObj(child);
            IEnumerable<IField> fields = GetFieldsFromObj(child);
            IRow row = new Row(fields, newfks.Union<IRelation>(new List<IRelation>() { pk }));
            IRowDescriptor rd = (IRowDescriptor)row.GetDescriptor();
            if (!RowDescriptorMapper.IsExistsInDB(rd, connectionString, this.dbmsType))
                RowDescriptorMapper.Store(connectionString, this.dbmsType, rd);
            RowMapper.RowWrite(connectionString, this.dbmsType, row);
        }
        /// <summary>
        /// Adds the link-table row joining parent and child for ordinal ord. The name
        /// "{parentTable}_{childTable}_{ord}" is used when that table exists; otherwise
        /// "{childTable}_{parentTable}_{ord}" is used and, when missing too, created under that
        /// name.
        /// </summary>
        public void StoreManyToManyChildFKs(Object parent, Object child, int ord, String connectionString)
        {
            String linkTableName = String.Format("{0}_{1}_{2}", TypeAndRowDescriptorAux.GetBLLObjTypeTableName(parent.GetType()), TypeAndRowDescriptorAux.GetBLLObjTypeTableName(child.GetType()), ord);
            bool tableNameSwitched = false;
            // Only the parent-first name is tested; when it is absent the child-first name is
            // taken as it is, and tableNameSwitched records the choice for the key order below.
            if (!RowDescriptorMapper.IsExistsInDB(linkTableName, connectionString, this.dbmsType))
            {
                linkTableName = String.Format("{0}_{1}_{2}", TypeAndRowDescriptorAux.GetBLLObjTypeTableName(child.GetType()), TypeAndRowDescriptorAux.GetBLLObjTypeTableName(parent.GetType()), ord);
                tableNameSwitched = true;
            }

            String parfkname = String.Format("{0}_{1}_FK", linkTableName, TypeAndRowDescriptorAux.GetBLLObjTypeTableName(parent.GetType()));
            String chefkname = String.Format("{0}_{1}_FK", linkTableName, TypeAndRowDescriptorAux.GetBLLObjTypeTableName(child.GetType()));

            IPrimaryKey orpk = GetPrimaryKeyFromObj(parent);
            IDictionary<int, IField> foreignParentField = new Dictionary<int, IField>();
            foreach (KeyValuePair<int, IField> orpkField in orpk.Fields)
            {
                foreignParentField.Add(orpkField.Key, new Field(orpkField.Value.FieldType, String.Format("{0}_{1}_{2}_{3}", linkTableName, TypeAndRowDescriptorAux.GetBLLObjTypeTableName(parent.GetType()), ForeignKeyDescriptor.PredefinedFieldNameForForeignIDs, orpkField.Key), orpkField.Value.FieldValue));
            }
            IForeignKey parentForeignKey = new ForeignKey(linkTableName, foreignParentField, TypeAndRowDescriptorAux.GetBLLObjTypeTableName(parent.GetType()), orpk.Fields, parfkname);

            IPrimaryKey chepk = GetPrimaryKeyFromObj(child);
            IDictionary<int, IField> foreignChildField = new Dictionary<int, IField>();
            foreach (KeyValuePair<int, IField> chepkField in chepk.Fields)
            {
                foreignChildField.Add(chepkField.Key, new Field(chepkField.Value.FieldType, String.Format("{0}_{1}_{2}_{3}", linkTableName, TypeAndRowDescriptorAux.GetBLLObjTypeTableName(child.GetType()), ForeignKeyDescriptor.PredefinedFieldNameForForeignIDs, chepkField.Key), chepkField.Value.FieldValue));
            }
            IForeignKey childForeignKey = new ForeignKey(linkTableName, foreignChildField, TypeAndRowDescriptorAux.GetBLLObjTypeTableName(child.GetType()), chepk.Fields, chefkname);

            IDictionary<int, IField> linkedFields = new Dictionary<int, IField>();
            int x = 0;
            // Key field order depends on the name chosen: under the child-first name parent
            // columns come first, under the parent-first name child columns come first. For
            // Student_Course_0 found as it is, index 0 is the Course column and index 1 the
            // Student column.
            if (tableNameSwitched)
            {
                foreach (KeyValuePair<int, IField> kv in foreignParentField.OrderBy(kv1 => kv1.Key))
                {
                    linkedFields.Add(x++, kv.Value);
                }
                foreach (KeyValuePair<int, IField> kv in foreignChildField.OrderBy(kv1 => kv1.Key))
                {
                    linkedFields.Add(x++, kv.Value);
                }
            }
            else
            {
                foreach (KeyValuePair<int, IField> kv in foreignChildField.OrderBy(kv1 => kv1.Key))
                {
                    linkedFields.Add(x++, kv.Value);
                }
                foreach (KeyValuePair<int, IField> kv in foreignParentField.OrderBy(kv1 => kv1.Key))
                {
                    linkedFields.Add(x++, kv.Value);
                }
            }
            IPrimaryKey linkedPrimaryKey = new PrimaryKey(linkTableName, linkedFields, String.Format("{0}_PK", linkTableName));

            // The link row has no plain fields; its key is made of the two sets of link columns,
            // and it carries a foreign key to each side, named "{linkTable}_{parentTable}_FK" and
            // "{linkTable}_{childTable}_FK".
            IRow linkedRow = new Row(linkedPrimaryKey, new List<IField>(), new List<IForeignKey>() { parentForeignKey, childForeignKey });
            IRowDescriptor rd = (IRowDescriptor)linkedRow.GetDescriptor();
            // The descriptor is stored on every call, before the row is written, whether or not
            // the table already exists.
            RowDescriptorMapper.Store(connectionString, this.dbmsType, rd);
            RowMapper.RowWrite(connectionString, this.dbmsType, linkedRow);
        }
        /// <summary>
        /// Writes the database side of every child parent currently holds: one-to-many children
        /// have their own rows rewritten with a link to parent, and many-to-many children get a
        /// link-table row. Only children present in memory are handled; stored links to children no
        /// longer held are not removed here.
        /// </summary>
        public void StoreChildren(Object parent, String connectionString)
        {
            IEnumerable<Tuple<int, Object, RelationQuantity>> oneToManyChilds = GetOneToManyChildsFromObj(parent);
            foreach (Tuple<int, Object, RelationQuantity> ordchild in oneToManyChilds)
            {
                this.StoreOneToManyChildFKs(parent, ordchild.Item2, ordchild.Item1, connectionString);
            }
            IEnumerable<Tuple<int, Object, RelationQuantity>> manyToManyChilds = GetManyToManyChildsFromObj(parent);
            foreach (Tuple<int, Object, RelationQuantity> ordchild in manyToManyChilds)
            {
                this.StoreManyToManyChildFKs(parent, ordchild.Item2, ordchild.Item1, connectionString);
            }
        }
        /// <summary>
        /// Unlinks every child bllObj currently holds: one-to-many children get the link reset in
        /// their own rows and many-to-many children lose their link-table row. Children no longer
        /// held in memory keep whatever links are stored.
        /// </summary>
        public void DeleteAllRelation(Object bllObj, String connectionString)
        {
            IEnumerable<Tuple<int, Object, RelationQuantity>> oneToManyChilds = GetOneToManyChildsFromObj(bllObj);
            foreach (Tuple<int, Object, RelationQuantity> ordchild in oneToManyChilds)
            {
                this.DeleteOneToManyRelation(bllObj, ordchild.Item2, ordchild.Item1, connectionString);
            }
            IEnumerable<Tuple<int, Object, RelationQuantity>> manyToManyChilds = GetManyToManyChildsFromObj(bllObj);
            foreach (Tuple<int, Object, RelationQuantity> ordchild in manyToManyChilds)
            {
                this.DeleteManyToManyRelation(bllObj, ordchild.Item2, ordchild.Item1, connectionString);
            }
        }
        /// <summary>
        /// Deletes bllObj's own row by its current key, returning quietly when the table or the row
        /// does not exist. Child rows and link rows are not touched here; DeleteAllRelation handles
        /// those.
        /// </summary>
        public void DeleteBLLObj(Object bllObj, String connectionString)
        {
            IRowDescriptor rd = TypeAndRowDescriptorAux.GetInstance(this.dbmsType).GetBLLObjTypeRowDescriptor(bllObj.GetType());
            if (!RowDescriptorMapper.IsExistsInDB(rd, connectionString, this.dbmsType) || !this.IsObjExistsInDB(connectionString, bllObj)) return;
            IPrimaryKey pk = this.GetPrimaryKeyFromObj(bllObj);
            RowMapper.RowDelete(connectionString, this.dbmsType, pk);
        }
    }
}
