/*
 * Turns a business-layer comparison on an attributed class member into an ORM comparison. The
 * column name comes from the member's FieldAttribute or PrimaryKeyAttribute, and the operator is
 * mapped by BLLToORMComparisonOperator. The comparison value is passed through unchanged.
 */
using System;
using System.Linq;
using System.Reflection;
using DynORM.Interfaces.BLLMapper.Attributes;

namespace DynORM.BLLMapper
{
  public class PredicateConverter
  {
    /// <summary>
    /// Any operator other than Equal or NotEqual silently maps to Equal.
    /// </summary>
    public static DynORM.Interfaces.ORMComparisonOperator BLLToORMComparisonOperator(DynORM.Interfaces.BLLComparisonOperator bllComparisonOperator)
    {
      switch (bllComparisonOperator)
      {
        case DynORM.Interfaces.BLLComparisonOperator.Equal: return DynORM.Interfaces.ORMComparisonOperator.Equal;
        case DynORM.Interfaces.BLLComparisonOperator.NotEqual: return DynORM.Interfaces.ORMComparisonOperator.NotEqual;
        default: return DynORM.Interfaces.ORMComparisonOperator.Equal;
      }
    }

    /// <summary>
    /// FieldAttribute takes precedence over PrimaryKeyAttribute when a member carries both. An
    /// empty or null FieldName falls back to the member name.
    /// </summary>
    public static DynORM.Interfaces.IORMComparison BLLToORMComparison(DynORM.Interfaces.BLLComparison bllComparison)
    {
      MemberInfo member = bllComparison.Member;

      string fieldName;

      // This check only tests whether the attribute is present, so the attribute list is fetched
      // again below to read the first match.
      if (member.GetCustomAttributes(typeof(FieldAttribute), true).Any((p) => p is FieldAttribute))
      {
        // If several FieldAttribute instances come back, only the first one's FieldName is used.
        FieldAttribute fa = (FieldAttribute)
          member.GetCustomAttributes(typeof(FieldAttribute), true).First();
        fieldName = string.IsNullOrEmpty(fa.FieldName) ? member.Name : fa.FieldName;
      }
      else if (member.GetCustomAttributes(typeof(PrimaryKeyAttribute), true).Any((p) => p is PrimaryKeyAttribute))
      {
        // This branch is reached only for members without FieldAttribute, so a primary key
        // member's FieldName counts only when no field mapping is declared.
        PrimaryKeyAttribute pk =
          (PrimaryKeyAttribute)
          member.GetCustomAttributes(typeof(PrimaryKeyAttribute), true).First();
        fieldName = string.IsNullOrEmpty(pk.FieldName) ? member.Name : pk.FieldName;
      }
      else
        throw new Exception(
          "Comparison should be described on a class member attributed with PrimaryKey or Field custom attribute.");

      // The value is not converted to the column's type here.
      return new DynORM.Interfaces.Comparison(
        fieldName, BLLToORMComparisonOperator(bllComparison.Condition), bllComparison.Value);
    }
  }
}
