/*
 * Maps between CLR type names and the column type names of four database systems, and answers type
 * questions used when values move between them. GetInstance lazily builds one Types per DBMSTypes
 * value and caches it in a static field, so every later call for that system shares the same two
 * lookup lists. The constructor fills typeMappings, read by CLR-to-database lookups, and
 * reverseTypeMappings, read by database-to-CLR lookups. The reverse list also holds aliases, so
 * more column names can be read than are ever written. The static helpers work only on Type
 * objects: nullability, compatible conversion targets, ordered types and default values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynORM.Enums;

namespace DynORM.TypeMappingSubsystem
{
    public class Types
    {
        #region Singletons

        /// <summary>
        /// One cached instance per supported system; each stays null until the first GetInstance
        /// call for that system and is not replaced afterwards.
        /// </summary>
        private static Types instance_mssql;
        private static Types instance_postgresql;
        private static Types instance_mysql;
        private static Types instance_oracle;

        /// <summary>
        /// Returns the cached instance for the given system, creating it on first request; any
        /// value other than the four handled throws a plain Exception before any instance is built.
        /// </summary>
        public static Types GetInstance(DBMSTypes type)
        {
            if (type == DBMSTypes.MSSQL)
            {
                if (instance_mssql == null)
                    instance_mssql = new Types(type);
                return instance_mssql;
            }

            if (type == DBMSTypes.PostgreSQL)
            {
                if (instance_postgresql == null)
                    instance_postgresql = new Types(type);
                return instance_postgresql;
            }

            if (type == DBMSTypes.MySQL)
            {
                if (instance_mysql == null)
                    instance_mysql = new Types(type);
                return instance_mysql;
            }

            if (type == DBMSTypes.Oracle)
            {
                if (instance_oracle == null)
                    instance_oracle = new Types(type);
                return instance_oracle;
            }
            
            throw new Exception("DBMS type is not supported.");
        }

        #endregion


        /// <summary>
        /// Forward list, CLR name to the database type name written for it. Lookups take the first
        /// entry whose CLRName matches; within each system's block every CLR name appears here
        /// exactly once, so the match is unambiguous.
        /// </summary>
        private List<TypeMapping> typeMappings = new List<TypeMapping>();
        /// <summary>
        /// Reverse list, holding every forward entry plus database-only aliases. DBMS names are
        /// distinct within each system, even ignoring case, so match order does not matter here.
        /// </summary>
        private List<TypeMapping> reverseTypeMappings = new List<TypeMapping>();

        /// <summary>
        /// Private, so instances come only through GetInstance. Entries added only to
        /// reverseTypeMappings are aliases recognised on read but never chosen on write; entries
        /// added to both lists define the type written for that CLR name.
        /// </summary>
        private Types(DBMSTypes type)
        {
            if (type == DBMSTypes.MSSQL)
            {
                // Reverse-only aliases: reading a varbinary, xml or varchar column yields String,
                // while writing String produces nvarchar.
                TypeMapping varbinary = new TypeMapping("String", "varbinary");
                reverseTypeMappings.Add(varbinary);

                TypeMapping xml = new TypeMapping("String", "xml");
                reverseTypeMappings.Add(xml);

                TypeMapping varchar = new TypeMapping("String", "varchar");
                reverseTypeMappings.Add(varchar);

                // The DBMS name differs in case from the other entries; the lookups compare
                // ignoring case, so a column reported as datetime still matches.
                TypeMapping datetime = new TypeMapping("DateTime", "DateTime");
                typeMappings.Add(datetime);
                reverseTypeMappings.Add(datetime);


                TypeMapping uniqueidentifier = new TypeMapping("Guid", "uniqueidentifier");
                typeMappings.Add(uniqueidentifier);
                reverseTypeMappings.Add(uniqueidentifier);

                TypeMapping int32 = new TypeMapping("Int32", "int");
                typeMappings.Add(int32);
                reverseTypeMappings.Add(int32);

                TypeMapping int16 = new TypeMapping("Int16", "smallint");
                typeMappings.Add(int16);
                reverseTypeMappings.Add(int16);

                TypeMapping bigint = new TypeMapping("Int64", "bigint");
                typeMappings.Add(bigint);
                reverseTypeMappings.Add(bigint);


                // The only forward String entry for MSSQL, so every string property is written as
                // nvarchar.
                TypeMapping nvarchar = new TypeMapping("String", "nvarchar");
                typeMappings.Add(nvarchar);
                reverseTypeMappings.Add(nvarchar);

                TypeMapping bit = new TypeMapping("Boolean", "bit");
                typeMappings.Add(bit);
                reverseTypeMappings.Add(bit);

                TypeMapping numeric = new TypeMapping("Decimal", "numeric");
                typeMappings.Add(numeric);
                reverseTypeMappings.Add(numeric);

                TypeMapping @float = new TypeMapping("Double", "float");
                typeMappings.Add(@float);
                reverseTypeMappings.Add(@float);

                TypeMapping real = new TypeMapping("Single", "real");
                typeMappings.Add(real);
                reverseTypeMappings.Add(real);
            }
            else if (type == DBMSTypes.PostgreSQL)
            {
                // Reverse-only long-form names, so columns reported as character varying, integer
                // or double precision still resolve; writes use the short forms below, e.g. Int32
                // is written as int4.
                TypeMapping characterVarying = new TypeMapping("String", "character varying");
                reverseTypeMappings.Add(characterVarying);

                TypeMapping integer = new TypeMapping("Int32", "integer");
                reverseTypeMappings.Add(integer);

                TypeMapping doublePrecision = new TypeMapping("Double", "double precision");
                reverseTypeMappings.Add(doublePrecision);

                TypeMapping real = new TypeMapping("Single", "real");
                reverseTypeMappings.Add(real);

                TypeMapping smallint = new TypeMapping("Int16", "smallint");
                reverseTypeMappings.Add(smallint);

                TypeMapping bigint = new TypeMapping("Int64", "bigint");
                reverseTypeMappings.Add(bigint);

                TypeMapping date = new TypeMapping("DateTime", "date");
                typeMappings.Add(date);
                reverseTypeMappings.Add(date);


                TypeMapping uuid = new TypeMapping("Guid", "uuid");
                typeMappings.Add(uuid);
                reverseTypeMappings.Add(uuid);

                TypeMapping int4 = new TypeMapping("Int32", "int4");
                typeMappings.Add(int4);
                reverseTypeMappings.Add(int4);

                TypeMapping int2 = new TypeMapping("Int16", "int2");
                typeMappings.Add(int2);
                reverseTypeMappings.Add(int2);

                TypeMapping int8 = new TypeMapping("Int64", "int8");
                typeMappings.Add(int8);
                reverseTypeMappings.Add(int8);


                TypeMapping varchar = new TypeMapping("String", "varchar");
                typeMappings.Add(varchar);
                reverseTypeMappings.Add(varchar);

                TypeMapping @boolean = new TypeMapping("Boolean", "boolean");
                typeMappings.Add(@boolean);
                reverseTypeMappings.Add(@boolean);

                TypeMapping numeric = new TypeMapping("Decimal", "numeric");
                typeMappings.Add(numeric);
                reverseTypeMappings.Add(numeric);

                TypeMapping float8 = new TypeMapping("Double", "float8");
                typeMappings.Add(float8);
                reverseTypeMappings.Add(float8);

                TypeMapping float4 = new TypeMapping("Single", "float4");
                typeMappings.Add(float4);
                reverseTypeMappings.Add(float4);
            }
            else if (type == DBMSTypes.MySQL)
            {
                // Reverse-only aliases: a bare binary column reads as Guid and tinyint as Boolean,
                // while writes use binary(16) and bool. Matching is on the whole name, so binary
                // and binary(16) are separate keys.
                TypeMapping binary = new TypeMapping("Guid", "binary");
                reverseTypeMappings.Add(binary);

                TypeMapping char_ = new TypeMapping("String", "char");
                reverseTypeMappings.Add(char_);

                TypeMapping tinyint = new TypeMapping("Boolean", "tinyint");
                reverseTypeMappings.Add(tinyint);

                TypeMapping mediumint = new TypeMapping("Int32", "mediumint");
                reverseTypeMappings.Add(mediumint);

                TypeMapping enum_ = new TypeMapping("String", "enum");
                reverseTypeMappings.Add(enum_);

                TypeMapping decimal_ = new TypeMapping("Decimal", "decimal");
                reverseTypeMappings.Add(decimal_);


                TypeMapping date = new TypeMapping("DateTime", "date");
                typeMappings.Add(date);
                reverseTypeMappings.Add(date);

                // The forward Guid entry for MySQL; a column created from it reads back through
                // this same exact name.
                TypeMapping guid = new TypeMapping("Guid", "binary(16)");
                typeMappings.Add(guid);
                reverseTypeMappings.Add(guid);

                TypeMapping int32 = new TypeMapping("Int32", "int");
                typeMappings.Add(int32);
                reverseTypeMappings.Add(int32);

                TypeMapping int16 = new TypeMapping("Int16", "smallint");
                typeMappings.Add(int16);
                reverseTypeMappings.Add(int16);

                TypeMapping bigint = new TypeMapping("Int64", "bigint");
                typeMappings.Add(bigint);
                reverseTypeMappings.Add(bigint);


                TypeMapping varchar = new TypeMapping("String", "varchar");
                typeMappings.Add(varchar);
                reverseTypeMappings.Add(varchar);

                TypeMapping bool_ = new TypeMapping("Boolean", "bool");
                typeMappings.Add(bool_);
                reverseTypeMappings.Add(bool_);

                TypeMapping numeric = new TypeMapping("Decimal", "numeric");
                typeMappings.Add(numeric);
                reverseTypeMappings.Add(numeric);

                TypeMapping double_ = new TypeMapping("Double", "double");
                typeMappings.Add(double_);
                reverseTypeMappings.Add(double_);

                TypeMapping float_ = new TypeMapping("Single", "float");
                typeMappings.Add(float_);
                reverseTypeMappings.Add(float_);
            }
            else if (type == DBMSTypes.Oracle)
            {
                // Lookups compare whole strings, so a bare RAW needs its own alias, and NUMBER(9)
                // resolves to Int32 while plain NUMBER resolves to Decimal.
                TypeMapping raw = new TypeMapping("Guid", "RAW");
                reverseTypeMappings.Add(raw);

                TypeMapping char_ = new TypeMapping("Boolean", "CHAR");
                reverseTypeMappings.Add(char_);


                TypeMapping date = new TypeMapping("DateTime", "DATE");
                typeMappings.Add(date);
                reverseTypeMappings.Add(date);

                TypeMapping raw16 = new TypeMapping("Guid", "RAW(16)");
                typeMappings.Add(raw16);
                reverseTypeMappings.Add(raw16);

		TypeMapping int32 = new TypeMapping("Int32", "NUMBER(9)");
                typeMappings.Add(int32);
                reverseTypeMappings.Add(int32);

                TypeMapping int16 = new TypeMapping("Int16", "NUMBER(4)");
                typeMappings.Add(int16);
                reverseTypeMappings.Add(int16);

                TypeMapping int64 = new TypeMapping("Int64", "NUMBER(18)");
                typeMappings.Add(int64);
                reverseTypeMappings.Add(int64);


                TypeMapping nvarchar = new TypeMapping("String", "NVARCHAR2");
                typeMappings.Add(nvarchar);
                reverseTypeMappings.Add(nvarchar);

                // Boolean is written as CHAR(1); a column reported as plain CHAR also reads as
                // Boolean through the alias above.
                TypeMapping bool_ = new TypeMapping("Boolean", "CHAR(1)");
                typeMappings.Add(bool_);
                reverseTypeMappings.Add(bool_);

                TypeMapping numeric = new TypeMapping("Decimal", "NUMBER");
                typeMappings.Add(numeric);
                reverseTypeMappings.Add(numeric);

                TypeMapping double_ = new TypeMapping("Double", "BINARY_DOUBLE");
                typeMappings.Add(double_);
                reverseTypeMappings.Add(double_);

                TypeMapping float_ = new TypeMapping("Single", "BINARY_FLOAT");
                typeMappings.Add(float_);
                reverseTypeMappings.Add(float_);
            }
            else
                throw new Exception("DBMS type is not supported.");
        }

        #region Methods

        /// <summary>
        /// Unwraps Nullable&lt;T&gt; to T before lookup, because the table holds only plain names;
        /// e.g. typeof(int?) gives Int32, which MSSQL maps to int. Type.Name carries no namespace,
        /// matching the stored keys.
        /// </summary>
        public string CLRType2DBTypeName(Type clrType)
        {
            string clrTypeName = (Nullable.GetUnderlyingType(clrType)==null) ? clrType.Name : Nullable.GetUnderlyingType(clrType).Name;
            string dbTypeName = CLRTypeName2DBTypeName(clrTypeName);
            return dbTypeName;
        }

        public string CLRTypeName2DBTypeName(string clrTypeName)
        {
            // Compares ignoring case; First throws InvalidOperationException when no entry
            // matches, e.g. for Byte or any type not listed for this system.
            string dbTypeName = typeMappings.Where(tm => String.Compare(tm.CLRName, clrTypeName, StringComparison.OrdinalIgnoreCase) == 0).First().DBMSName;
            return dbTypeName;
        }

        /// <summary>
        /// Reads the reverse list, so aliases resolve too: PostgreSQL integer gives Int32. The
        /// whole name must match, ignoring case; an unmatched name makes First throw
        /// InvalidOperationException.
        /// </summary>
        public string DBTypeName2CLRTypeName(string dbType)
        {
            string typeName = reverseTypeMappings.Where(tm => String.Compare(tm.DBMSName, dbType, StringComparison.OrdinalIgnoreCase) == 0).First().CLRName;
            return typeName;
        }

        /// <summary>
        /// Turns a column type name into a runtime Type, wrapping value types in Nullable&lt;T&gt;
        /// when the column allows nulls. String stays unwrapped because Nullable&lt;T&gt; accepts
        /// only value types. Example: MSSQL bit with isNullable true gives Boolean, then
        /// Nullable&lt;Boolean&gt;; nvarchar with isNullable true stays String.
        /// </summary>
        public Type DBTypeName2CLRType(string dbType, bool isNullable)
        {
            Type type;
            string typeName = DBTypeName2CLRTypeName(dbType);
            if (!isNullable || String.Compare(typeName, "String", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Every CLR name in the tables is a core System type, so the System. prefix lets
                // Type.GetType resolve it without an assembly name.
                type = Type.GetType("System."+typeName);
            }
            else
            {
                // MakeGenericType closes Nullable<> over the resolved type, e.g. Int64 becomes
                // Nullable<Int64>.
                type = typeof(Nullable<>).MakeGenericType(Type.GetType("System." + typeName));
            }
            return type;
        }

        /// <summary>
        /// True for any closed Nullable&lt;T&gt;, whose Name is Nullable`1 like the open generic's,
        /// and for String; every other reference type returns false.
        /// </summary>
        public static bool IsCLRTypeNullable(Type type)
        {
            bool result = (type.Name == typeof(Nullable<>).Name || type == typeof(String));
            return result;
        }

        /// <summary>
        /// Converts to nullable type if it wasn't nullable before.
        /// Returns string if type was string before conversion.
        /// </summary>
        public static Type GetCLRNullableType(Type type)
        {
            // Callers should pass a value type, Nullable<T> or String: for any other reference
            // type MakeGenericType throws ArgumentException, since Nullable<T> requires a
            // non-nullable value type.
            if (!IsCLRTypeNullable(type))
                return typeof(Nullable<>).MakeGenericType(type);
            else
                return type;
        }

        /// <summary>
        /// Returns the given type together with the types its values can be converted to:
        /// wider numeric types and the nullable counterparts.
        /// </summary>
        public static IEnumerable<Type> GetCLRCompatibleTypes(Type type)
        {
            // The input is always first and in its original form, since it is added before any
            // unwrapping.
            List<Type> result = new List<Type>();
            result.Add(type);
            bool typeWasNullable = false;

            // Unwraps Nullable<T> to T so the checks below compare against plain types;
            // typeWasNullable then limits the additions to nullable targets, since a null value
            // cannot go into a non-nullable type.
            if (IsCLRTypeNullable(type) && type!=typeof(String))
            {
                type = type.GetGenericArguments().First();
                typeWasNullable = true;
            }

            //We can convert numeric types one to other,
            //also we can convert value types to nullable types.

            if (type == typeof(Int16))
            {
                // Example: Int16 gives Int16, Single, Double, Int32, Int64 and the nullable forms
                // including Nullable<Int16>; Nullable<Int16> gives itself plus Nullable<Single>,
                // Nullable<Double>, Nullable<Int32> and Nullable<Int64>.
                if (typeWasNullable)
                {
                    result.Add(typeof(Nullable<Single>));
                    result.Add(typeof(Nullable<Double>));
                    result.Add(typeof(Nullable<Int32>));
                    result.Add(typeof(Nullable<Int64>));
                }
                else
                {
                    result.Add(typeof(Single));
                    result.Add(typeof(Double));
                    result.Add(typeof(Int32));
                    result.Add(typeof(Int64));
                    result.Add(typeof(Nullable<Single>));
                    result.Add(typeof(Nullable<Double>));
                    result.Add(typeof(Nullable<Int16>));
                    result.Add(typeof(Nullable<Int32>));
                    result.Add(typeof(Nullable<Int64>));
                }
            }
            // Int16 is not added here, as that would narrow; Nullable<Int32> yields
            // Nullable<Int32>, Nullable<Single>, Nullable<Double> and Nullable<Int64>.
            if (type == typeof(Int32))
            {
                if (typeWasNullable)
                {
                    result.Add(typeof(Nullable<Single>));
                    result.Add(typeof(Nullable<Double>));
                    result.Add(typeof(Nullable<Int64>));
                }
                else
                {
                    result.Add(typeof(Single));
                    result.Add(typeof(Double));
                    result.Add(typeof(Int64));
                    result.Add(typeof(Nullable<Single>));
                    result.Add(typeof(Nullable<Double>));
                    result.Add(typeof(Nullable<Int32>));
                    result.Add(typeof(Nullable<Int64>));
                }

            }
            if (type == typeof(Int64))
            {
                if (typeWasNullable)
                {
                    result.Add(typeof(Nullable<Single>));
                    result.Add(typeof(Nullable<Double>));
                }
                else
                {
                    result.Add(typeof(Single));
                    result.Add(typeof(Double));
                    result.Add(typeof(Nullable<Single>));
                    result.Add(typeof(Nullable<Double>));
                    result.Add(typeof(Nullable<Int64>));
                }
            }
            if (type == typeof(Single))
            {
                if (typeWasNullable)
                {
                    result.Add(typeof(Nullable<Double>));
                }
                else
                {
                    result.Add(typeof(Double));
                    result.Add(typeof(Nullable<Single>));
                    result.Add(typeof(Nullable<Double>));
                }
            }
            // Double, Decimal, DateTime, Guid and Boolean gain only their nullable form, and a
            // nullable input of these returns just itself. Decimal and the other numeric types
            // never list each other.
            if (type == typeof(Double))
            {
                if (!typeWasNullable)
                    result.Add(typeof(Nullable<Double>));
            }

            if (type == typeof(Decimal))
            {
                if (!typeWasNullable)
                    result.Add(typeof(Nullable<Decimal>));
            }
            if (type == typeof(DateTime))
            {
                if (!typeWasNullable)
                    result.Add(typeof(Nullable<DateTime>));
            }
            if (type == typeof(Guid))
            {
                if (!typeWasNullable)
                    result.Add(typeof(Nullable<Guid>));
            }
            if (type == typeof(Boolean))
            {
                if (!typeWasNullable)
                    result.Add(typeof(Nullable<Boolean>));
            }
            // Types without a branch, String included, return a one-element list holding only the
            // input.
            return result;
        }

        /// <summary>
        /// A new list is built per call, so callers may change it freely. String, Boolean and Guid
        /// are absent; only numeric and date types, plain or nullable, appear.
        /// </summary>
        public static IEnumerable<Type> GetCLRLessGreaterTypes()
        {
            List<Type> result = new List<Type>() { typeof(Single), typeof(Double), typeof(Int16), typeof(Int32), typeof(Int64), 
                typeof(Nullable<Single>), typeof(Nullable<Double>), typeof(Nullable<Int16>), typeof(Nullable<Int32>), typeof(Nullable<Int64>),
                typeof(Decimal), typeof(Nullable<Decimal>), typeof(DateTime), typeof(Nullable<DateTime>)};
            return result;
        }

        /// <summary>
        /// Matches exact types only, so Nullable&lt;T&gt;, String and any type not listed return
        /// null; DateTime gets MinValue and Guid gets Guid.Empty.
        /// </summary>
        public static object GetDefaultValue(Type type)
        {
            if (type == typeof(Int16) || type == typeof(Int32) || type == typeof(Int64) || type == typeof(Decimal) || type == typeof(Double) || type == typeof(Single))
                return 0;
            else if (type == typeof(Boolean))
                return false;
            else if (type == typeof(DateTime))
                return DateTime.MinValue;
            else if (type == typeof(Guid))
                return Guid.Empty;
            else
                return null;
        }

        #endregion

    }
}
