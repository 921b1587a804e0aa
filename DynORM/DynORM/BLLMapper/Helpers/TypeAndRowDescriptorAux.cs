/*
 * Turns a business-object type into the table, primary-key, foreign-key and column descriptors the
 * mapper works with, by reflecting over its public instance fields, properties, constructors and
 * class-level attributes. The static helpers collect attributed members and the table name and
 * need no DBMS. The instance methods check member types against the type mapping of the DBMS the
 * instance was created for. GetBLLObjTypeRowDescriptor combines all the pieces into one row
 * descriptor. IsExistsInDB hands that descriptor to RowDescriptorMapper, and
 * CheckBLLObjTypeAndRowDescCorrespondence compares it against a descriptor supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynORM.Interfaces.BLLMapper.Attributes;
using DynORM.Mappers;
using System.Reflection;
using DynORM.ValueObjects;
using DynORM.ReferenceObjects;
using DynORM.Enums;
using DynORM.TypeMappingSubsystem;
using DynORM.Interfaces;

namespace DynORM.BLLMapper.Helpers
{
    public class TypeAndRowDescriptorAux
    {
        #region Construction: << private void ctor() >>
        /// <summary>
        /// One cached instance per supported DBMS, created on first request in GetInstance and
        /// returned on every later call for that DBMS.
        /// </summary>
        private static TypeAndRowDescriptorAux instance_mssql = null;
        private static TypeAndRowDescriptorAux instance_postgresql = null;

        /// <summary>
        /// Singleton - access to the instance of this class
        /// </summary>
        public static TypeAndRowDescriptorAux GetInstance(DBMSTypes type)
        {
            // Any DBMS value other than these two throws, so at most two distinct instances ever
            // exist.
            if (type == DBMSTypes.MSSQL)
            {
                if (instance_mssql == null)
                    instance_mssql = new TypeAndRowDescriptorAux(type);
                return instance_mssql;
            }
            else if (type == DBMSTypes.PostgreSQL)
            {
                if (instance_postgresql == null)
                    instance_postgresql = new TypeAndRowDescriptorAux(type);
                return instance_postgresql;
            }
            else
                throw new Exception("DBMS type is not supported.");
        }

        /// <summary>
        /// Chooses which Types mapping instance the resolvability checks and IsExistsInDB consult.
        /// </summary>
        DBMSTypes dbmsType;
        /// <summary>
        /// Private constructor - it's a singleton.
        /// </summary>
        private TypeAndRowDescriptorAux(DBMSTypes dbmsType)
        {
            if (dbmsType == DBMSTypes.MSSQL || dbmsType == DBMSTypes.PostgreSQL)
                this.dbmsType = dbmsType;
            else
                throw new Exception("DBMS type is not supported.");
        }
        #endregion

        /// <summary>
        /// Returns primary-key members keyed by PrimaryKeyAttribute.Ord, adding fields before
        /// properties. Two members with the same Ord make Dictionary.Add throw ArgumentException. A
        /// field is taken whenever it carries the attribute. A property also needs a getter, plus
        /// either a setter or a public constructor marked PrimaryConstructorAttribute. Attribute
        /// lookups pass inherit true.
        /// </summary>
        public static IDictionary<int, MemberInfo> GetBLLObjTypePrimaryKeyMemberInfos(Type bllObjType)
        {
            Dictionary<int, MemberInfo> result = new Dictionary<int, MemberInfo>();
            IEnumerable<FieldInfo> fis = bllObjType.GetFields(BindingFlags.Instance | BindingFlags.Public);
            fis = from fi in fis where fi.GetCustomAttributes(typeof(PrimaryKeyAttribute), true).Count() > 0 select fi;
            foreach (FieldInfo fi in fis)
            {
                // If several PrimaryKeyAttributes are applied, only the first returned by
                // reflection supplies the Ord.
                PrimaryKeyAttribute pka = (from o in fi.GetCustomAttributes(typeof(PrimaryKeyAttribute), true) select (PrimaryKeyAttribute)o).First();
                result.Add(pka.Ord, fi);
            }

            // Set when any public constructor carries exactly one PrimaryConstructorAttribute; it
            // relaxes the setter requirement for key properties below.
            bool existsPrimaryConstructorAttribute = false;
            foreach (ConstructorInfo ci in bllObjType.GetConstructors())
                if (ci.GetCustomAttributes(typeof(PrimaryConstructorAttribute), true).Count() == 1)
                    existsPrimaryConstructorAttribute = true;
            IEnumerable<PropertyInfo> pis = bllObjType.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            pis = from pi in pis where pi.GetCustomAttributes(typeof(PrimaryKeyAttribute), true).Count() > 0 select pi;
            // For example, a get-only key property is kept only if such a constructor exists;
            // otherwise it is left out without any error.
            foreach (PropertyInfo pi in pis)
                if (pi.CanRead && (pi.CanWrite || existsPrimaryConstructorAttribute))
                {
                    PrimaryKeyAttribute pka = (from o in pi.GetCustomAttributes(typeof(PrimaryKeyAttribute), true) select (PrimaryKeyAttribute)o).First();
                    result.Add(pka.Ord, pi);
                }

            return result;
        }

        /// <summary>
        /// Collects members carrying FieldAttribute, fields first and then properties, in
        /// reflection order. Unlike the key lookup, a property here must always have both a getter
        /// and a setter.
        /// </summary>
        public static IEnumerable<MemberInfo> GetBLLObjTypeFieldsMemberInfos(Type bllObjType)
        {
            List<MemberInfo> result = new List<MemberInfo>();
            IEnumerable<FieldInfo> fis = bllObjType.GetFields(BindingFlags.Instance | BindingFlags.Public);
            fis = from fi in fis where fi.GetCustomAttributes(typeof(FieldAttribute), true).Count() > 0 select fi;
            foreach (FieldInfo fi in fis)
                result.Add(fi);

            IEnumerable<PropertyInfo> pis = bllObjType.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            pis = from pi in pis where pi.GetCustomAttributes(typeof(FieldAttribute), true).Count() > 0 select pi;
            foreach (PropertyInfo pi in pis)
                if (pi.CanRead && pi.CanWrite)
                    result.Add(pi);

            return result;
        }

        public static Type GetCLRNullableType(Type type)
        {
            return Types.GetCLRNullableType(type);
        }

        /// <summary>
        /// Reads only a TableAttribute declared on the type itself (inherit false). Without one,
        /// the short CLR name is used, so a class Customer with no attribute maps to "Customer".
        /// </summary>
        public static string GetBLLObjTypeTableName(Type bllObjType)
        {
            string result = string.Empty;
            object[] tas = bllObjType.GetCustomAttributes(typeof(TableAttribute), false);
            if (tas.Count() > 0 && tas[0] != null)
                result = ((TableAttribute)tas[0]).TableName;
            else
                result = bllObjType.Name;
            return result;
        }

        /// <summary>
        /// Builds the row descriptor through the cached instance for this same DBMS, then asks
        /// RowDescriptorMapper whether it exists over the given connection.
        /// </summary>
        public bool IsExistsInDB(Type bllObjType, string connectionString)
        {
            IRowDescriptor rd = GetInstance(dbmsType).GetBLLObjTypeRowDescriptor(bllObjType);
            return RowDescriptorMapper.IsExistsInDB(rd, connectionString, dbmsType);
        }

        /// <summary>
        /// An empty type name, or any exception from the type mapping, counts as not resolvable, so
        /// this never throws.
        /// </summary>
        public bool IsResolvebleToDBMSType(Type type)
        {
            try
            {
                string temp = Types.GetInstance(dbmsType).CLRType2DBTypeName(type);
                if (temp != string.Empty)
                    return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same pattern in the other direction: null or any exception means false.
        /// </summary>
        public bool IsResolvebleToCLRType(string dbTypeName, bool isNullable)
        {
            try
            {
                Type temp = Types.GetInstance(dbmsType).DBTypeName2CLRType(dbTypeName, isNullable);
                if (temp != null)
                    return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns the key members into column descriptors keyed by the same Ord values. The column
        /// name is the attribute's FieldName, or the member name when FieldName is null or empty.
        /// It throws when a member's CLR type cannot be mapped to a DBMS type.
        /// </summary>
        public IDictionary<int, IFieldDescriptor> GetBLLObjTypePrimaryKeyFieldDescriptors(Type bllObjType)
        {
            #region Implementation
            Dictionary<int, IFieldDescriptor> result = new Dictionary<int, IFieldDescriptor>();

            IDictionary<int, MemberInfo> items = GetBLLObjTypePrimaryKeyMemberInfos(bllObjType);
            // Only the dictionary's values are used; each member's PrimaryKeyAttribute is read
            // again to get its name and Ord.
            foreach (MemberInfo mi in from kv in items select kv.Value)
            {
                if (mi is FieldInfo)
                {
                    FieldInfo fi = mi as FieldInfo;
                    PrimaryKeyAttribute pka = (PrimaryKeyAttribute)fi.GetCustomAttributes(typeof(PrimaryKeyAttribute), true).First();

                    string fieldName;
                    if (string.IsNullOrEmpty(pka.FieldName))
                        fieldName = fi.Name;
                    else
                        fieldName = pka.FieldName;
                    if (!IsResolvebleToDBMSType(fi.FieldType))
                        throw new Exception("Types memeber attributed with PrimaryKeyAttribute have type that is unresolveble to dbms type.");

                    int resultKey = pka.Ord;
                    result.Add(resultKey, new FieldDescriptor(fi.FieldType, fieldName));
                }
                else if (mi is PropertyInfo)
                {
                    PropertyInfo pi = mi as PropertyInfo;
                    PrimaryKeyAttribute pka = (PrimaryKeyAttribute)pi.GetCustomAttributes(typeof(PrimaryKeyAttribute), true).First();

                    string fieldName;
                    if (string.IsNullOrEmpty(pka.FieldName))
                        fieldName = pi.Name;
                    else
                        fieldName = pka.FieldName;
                    if (!IsResolvebleToDBMSType(pi.PropertyType))
                        throw new Exception("Types memeber attributed with PrimaryKeyAttribute have type that is unresolveble to dbms type.");

                    int resultKey = pka.Ord;
                    result.Add(resultKey, new FieldDescriptor(pi.PropertyType, fieldName));
                }
            }

            return result;
            #endregion
        }

        /// <summary>
        /// Builds the primary-key descriptor from the table name, the key columns and a constraint
        /// name. The constraint name is taken from the first key member's attribute. Every other
        /// key member must carry the same name, compared ignoring case, or an exception is thrown.
        /// A type with no key members makes First() throw InvalidOperationException, so every
        /// mapped type needs at least one.
        /// </summary>
        public IPrimaryKeyDescriptor GetBLLObjTypePrimaryKeyDescriptor(Type bllObjType)
        {
            #region Implementation
            IPrimaryKeyDescriptor result = null;

            string tableName;
            IDictionary<int, IFieldDescriptor> primaryKeyFields;

            tableName = GetBLLObjTypeTableName(bllObjType);
            primaryKeyFields = GetBLLObjTypePrimaryKeyFieldDescriptors(bllObjType);

            // This LINQ query is lazy, so it is enumerated once by First() and again by Any().
            IEnumerable<MemberInfo> mis = from kv in GetBLLObjTypePrimaryKeyMemberInfos(bllObjType) select kv.Value;
            PrimaryKeyAttribute pka = (PrimaryKeyAttribute)mis.First().GetCustomAttributes(typeof(PrimaryKeyAttribute), true).First();
            if (mis.Any(fi => string.Compare(((PrimaryKeyAttribute)fi.GetCustomAttributes(typeof(PrimaryKeyAttribute), true).First()).Name, pka.Name, StringComparison.InvariantCultureIgnoreCase) != 0))
                throw new Exception("Primary key constraint's name is not consistent among all the PrimaryKeyAttributes.");

            string pkName = pka.Name;

            result = new PrimaryKeyDescriptor(tableName, primaryKeyFields, pkName);
            return result;
            #endregion
        }

        /// <summary>
        /// Builds descriptors for FieldAttribute members, with the same naming and type checks as
        /// the key columns. Key members get a column here only if they also carry FieldAttribute.
        /// Properties must have both a getter and a setter.
        /// </summary>
        public IEnumerable<IFieldDescriptor> GetBLLObjTypeFieldDescriptors(Type bllObjType)
        {
            #region Implementation
            List<IFieldDescriptor> result = new List<IFieldDescriptor>();

            IEnumerable<FieldInfo> fis = bllObjType.GetFields(BindingFlags.Instance | BindingFlags.Public);
            fis = from fi in fis where fi.GetCustomAttributes(typeof(FieldAttribute), true).Count() > 0 select fi;
            foreach (FieldInfo fi in fis)
            {
                FieldAttribute fa = (FieldAttribute)fi.GetCustomAttributes(typeof(FieldAttribute), true).First();

                string fieldName;
                if (string.IsNullOrEmpty(fa.FieldName))
                    fieldName = fi.Name;
                else
                    fieldName = fa.FieldName;
                if (!IsResolvebleToDBMSType(fi.FieldType))
                    throw new Exception("Types memeber attributed with PrimaryKeyAttribute have type that is unresolveble to dbms type.");

                // A string member with exactly one Attributes value gets that value passed on. For
                // example, Attributes {50} gives FieldDescriptor(string, name, 50). A decimal
                // member with exactly two values, such as {18, 2}, gets both. Any other count or
                // type falls back to the two-argument descriptor.
                if (fi.FieldType == typeof(string) && fa.Attributes != null && fa.Attributes.Count() == 1)
                    result.Add(new FieldDescriptor(fi.FieldType, fieldName, fa.Attributes[0]));
                else if (fi.FieldType == typeof(decimal) && fa.Attributes != null && fa.Attributes.Count() == 2)
                    result.Add(new FieldDescriptor(fi.FieldType, fieldName, fa.Attributes[0], fa.Attributes[1]));
                else
                    result.Add(new FieldDescriptor(fi.FieldType, fieldName));
            }

            IEnumerable<PropertyInfo> pis = bllObjType.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            pis = from pi in pis where pi.GetCustomAttributes(typeof(FieldAttribute), true).Count() > 0 select pi;
            foreach (PropertyInfo pi in pis)
                if (pi.CanRead && pi.CanWrite)
                {
                    FieldAttribute fa = (FieldAttribute)pi.GetCustomAttributes(typeof(FieldAttribute), true).First();

                    string fieldName;
                    if (string.IsNullOrEmpty(fa.FieldName))
                        fieldName = pi.Name;
                    else
                        fieldName = fa.FieldName;
                    if (!IsResolvebleToDBMSType(pi.PropertyType))
                        throw new Exception("Types memeber attributed with PrimaryKeyAttribute have type that is unresolveble to dbms type.");

                    if (pi.PropertyType == typeof(string) && fa.Attributes != null && fa.Attributes.Count() == 1)
                        result.Add(new FieldDescriptor(pi.PropertyType, fieldName, fa.Attributes[0]));
                    else if (pi.PropertyType == typeof(decimal) && fa.Attributes != null && fa.Attributes.Count() == 2)
                        result.Add(new FieldDescriptor(pi.PropertyType, fieldName, fa.Attributes[0], fa.Attributes[1]));
                    else
                        result.Add(new FieldDescriptor(pi.PropertyType, fieldName));
                }

            return result;
            #endregion
        }

        /// <summary>
        /// Builds one foreign key for each ForeignKeyDeclarationAttribute, except many-to-many ones.
        /// Those are skipped here, so this type gets no key columns for them.
        /// </summary>
        public IEnumerable<IForeignKeyDescriptor> GetBLLObjTypeForeignKeyDescriptors(Type bllObjType)
        {
            #region Implementation
            List<IForeignKeyDescriptor> result = new List<IForeignKeyDescriptor>();

            // ForeignKeyDeclarationAttributes are read from the class itself, including inherited
            // ones.
            IEnumerable<ForeignKeyDeclarationAttribute> fks = from a in bllObjType.GetCustomAttributes(typeof(ForeignKeyDeclarationAttribute), true) 
                                                              select (ForeignKeyDeclarationAttribute)a;
            fks = fks.Where(fkda => fkda.RelationQuantity != DynORM.Interfaces.BLLMapper.Enum.RelationQuantity.ManyToMany);
            foreach (ForeignKeyDeclarationAttribute fkda in fks)
            {
                // With origin table Order, foreign table Customer and Ord 1, the constraint name
                // is "Order_Customer_FK_1". Distinct Ord values keep two keys to the same table
                // from clashing.
                string
                    originTableName = GetBLLObjTypeTableName(bllObjType),
                    foreignTableName = GetBLLObjTypeTableName(fkda.ForeignType),
                    fkName = string.Format("{0}_{1}_FK_{2}", originTableName, foreignTableName, fkda.Ord);
                // The foreign type's key columns are the referenced columns. Each origin column
                // reuses the matching Ord key, so the two dictionaries pair up column by column.
                IDictionary<int, IFieldDescriptor> foreignFieldNames = GetBLLObjTypePrimaryKeyFieldDescriptors(fkda.ForeignType);
                Dictionary<int, IFieldDescriptor> originFieldNames = new Dictionary<int, IFieldDescriptor>();
                foreach (KeyValuePair<int, IFieldDescriptor> kv in foreignFieldNames)
                {
                    // One-to-one and many-to-one origin columns take the type GetCLRNullableType
                    // returns for the referenced key type; other relation kinds keep the exact
                    // type. The column name joins the origin table, the foreign table,
                    // PredefinedFieldNameForForeignIDs, the attribute Ord and the key Ord, so Ord
                    // 1 and key 0 give "Order_Customer_<predefined>_1_0".
                    if (fkda.RelationQuantity == DynORM.Interfaces.BLLMapper.Enum.RelationQuantity.OneToOne || fkda.RelationQuantity == DynORM.Interfaces.BLLMapper.Enum.RelationQuantity.ManyToOne)
                        originFieldNames.Add(kv.Key, new FieldDescriptor(
                            GetCLRNullableType(kv.Value.FieldType), 
                            string.Format("{0}_{1}_{2}_{3}_{4}", originTableName, foreignTableName, ForeignKeyDescriptor.PredefinedFieldNameForForeignIDs, fkda.Ord, kv.Key)
                            ));
                    else
                        originFieldNames.Add(kv.Key, new FieldDescriptor(
                            kv.Value.FieldType, 
                            string.Format("{0}_{1}_{2}_{3}_{4}", originTableName, foreignTableName, ForeignKeyDescriptor.PredefinedFieldNameForForeignIDs, fkda.Ord, kv.Key)
                            ));
                }

                result.Add(new ForeignKeyDescriptor(originTableName, originFieldNames, foreignTableName, foreignFieldNames, fkName));
            }

            return result;
            #endregion
        }

        /// <summary>
        /// Composes the whole row descriptor. The primary key is built before the foreign keys and
        /// columns, so a type without key members fails there first.
        /// </summary>
        public IRowDescriptor GetBLLObjTypeRowDescriptor(Type bllObjType)
        {
            #region Implementation
            IRowDescriptor result = null;

            string tableName;
            IPrimaryKeyDescriptor pk;
            IEnumerable<IForeignKeyDescriptor> fks;
            IEnumerable<IFieldDescriptor> fds;

            tableName = GetBLLObjTypeTableName(bllObjType);
            pk = GetBLLObjTypePrimaryKeyDescriptor(bllObjType);
            fks = GetBLLObjTypeForeignKeyDescriptors(bllObjType);
            fds = GetBLLObjTypeFieldDescriptors(bllObjType);

            // Foreign keys and the primary key are merged into one sequence of relation
            // descriptors, with the primary key last. Union drops entries that compare equal under
            // Equals.
            result = new RowDescriptor(tableName, fds, fks.Union(new List<IRelationDescriptor>() { pk }));
            return result;
            #endregion
        }

        /// <summary>
        /// Rebuilds the type's descriptor and checks it against rd. Table names must match ignoring
        /// case, and primary keys must be Equal. Every foreign key and field of the type must have
        /// an Equal counterpart in rd.
        /// </summary>
        public bool CheckBLLObjTypeAndRowDescCorrespondence(Type bllObjType, IRowDescriptor rd)
        {
            #region Implementation
            IRowDescriptor rdAct = GetBLLObjTypeRowDescriptor(bllObjType);

            if (string.Compare(rdAct.TableName, rd.TableName, StringComparison.InvariantCultureIgnoreCase) != 0)
                return false;

            if (!rdAct.PrimaryKeyDescriptor.Equals(rd.PrimaryKeyDescriptor))
                return false;

            // The check runs one way only: extra foreign keys or fields present in rd but not on
            // the type still return true.
            bool isFound;
            foreach (IForeignKeyDescriptor fkdAct in rdAct.ForeignKeyDescriptors)
            {
                isFound = false;
                foreach (IForeignKeyDescriptor fkdComp in rd.ForeignKeyDescriptors)
                    if (fkdAct.Equals(fkdComp))
                    {
                        isFound = true;
                        break;
                    }
                if (!isFound)
                    return false;
            }

            // Each nested scan stops at the first Equal match; the method returns false as soon as
            // a field has none.
            foreach (IFieldDescriptor fdAct in rdAct.FieldDescriptors)
            {
                isFound = false;
                foreach (IFieldDescriptor fdComp in rd.FieldDescriptors)
                    if (fdAct.Equals(fdComp))
                    {
                        isFound = true;
                        break;
                    }
                if (!isFound)
                    return false;
            }

            return true;
            #endregion
        }
    }
}
