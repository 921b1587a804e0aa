/*
 * Reads, increments and checks an Int32 version number kept in the one public instance field or
 * read-write property marked with OptimisticLockAttribute, and compares it with the version in the
 * stored row. CheckOptimisticLock drives the flow: it returns at once when the type lacks a single
 * lock member, otherwise it calls IncrementVersion, then CheckVersion. CheckVersion builds the
 * primary key by reflection, reads the stored row through Entity.Read and compares the two
 * versions with GetVersion. The lock member is found again on every call, and no state is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DynORM.Interfaces.BLLMapper.Attributes;
using System.Linq;

namespace DynORM.BLLMapper.Helpers
{
  public class OptimisticLockChecker
  {
    /// <summary>
    /// Returns true only when exactly one lock member is found. Zero members give false, and so do
    /// two or more, so a type with two marked members is treated as not using the lock at all.
    /// </summary>
    public static bool IsBLLObjTypeUsesOptimisticLock(Type bllObjType)
    {
      List<MemberInfo> members = new List<MemberInfo>();

      IEnumerable<FieldInfo> fieldCandidates = bllObjType.GetFields(BindingFlags.Instance | BindingFlags.Public);
      fieldCandidates = fieldCandidates.Where(fi => fi.GetCustomAttributes(typeof(OptimisticLockAttribute), true).Count() > 0);

      foreach (FieldInfo fi in fieldCandidates)
        members.Add(fi);

      IEnumerable<PropertyInfo> propertyCandidates = bllObjType.GetProperties(BindingFlags.Instance | BindingFlags.Public);
      propertyCandidates = propertyCandidates.Where(pi => pi.GetCustomAttributes(typeof(OptimisticLockAttribute), true).Count() > 0);

      // A marked property without both a getter and a setter is skipped and not counted, because
      // the version must be both read and written.
      foreach (PropertyInfo pi in propertyCandidates)
        if (pi.CanRead && pi.CanWrite)
          members.Add(pi);

      if (members.Count == 1)
        return true;
      else
        return false;
    }

    /// <summary>
    /// Repeats the search in IsBLLObjTypeUsesOptimisticLock, so the two must stay in step or a type
    /// could pass one and fail the other. It throws unless exactly one member is found.
    /// </summary>
    public static MemberInfo GetBLLObjTypeOptimisticLockMemberInfo(Type bllObjType)
    {
      List<MemberInfo> members = new List<MemberInfo>();

      IEnumerable<FieldInfo> fieldCandidates = bllObjType.GetFields(BindingFlags.Instance | BindingFlags.Public);
      fieldCandidates = fieldCandidates.Where(fi => fi.GetCustomAttributes(typeof(OptimisticLockAttribute), true).Count() > 0);

      foreach (FieldInfo fi in fieldCandidates)
        members.Add(fi);

      IEnumerable<PropertyInfo> propertyCandidates = bllObjType.GetProperties(BindingFlags.Instance | BindingFlags.Public);
      propertyCandidates = propertyCandidates.Where(pi => pi.GetCustomAttributes(typeof(OptimisticLockAttribute), true).Count() > 0);

      foreach (PropertyInfo pi in propertyCandidates)
        if (pi.CanRead && pi.CanWrite)
          members.Add(pi);

      if (members.Count != 1)
        throw new Exception("Use optimistic lock infrastructure noly for object that declared with lock members. Invoke GetBLLObjTypeOptimisticLockMemberInfo() only if IsBLLObjTypeUsesOptimisticLock() returned true.");

      // Fields are collected before properties, but with exactly one member the order makes no
      // difference.
      MemberInfo result = members.First();
      return result;
    }

    /// <summary>
    /// A lock member of any type other than Int32 throws instead of being converted. For example, a
    /// long or a nullable int member fails here.
    /// </summary>
    public static int GetVersion(object bllObj)
    {
      int result = 0;

      MemberInfo member = GetBLLObjTypeOptimisticLockMemberInfo(bllObj.GetType());

      if (member is FieldInfo)
      {
        FieldInfo fi = member as FieldInfo;
        if (fi.FieldType != typeof(int))
          throw new Exception("Class member attributed with OptimisticLockAttribute should typed as Int32.");
        result = (int)fi.GetValue(bllObj);
      }
      else if (member is PropertyInfo)
      {
        PropertyInfo pi = member as PropertyInfo;
        if (pi.PropertyType != typeof(int))
          throw new Exception("Class member attributed with OptimisticLockAttribute should typed as Int32.");
        result = (int)pi.GetValue(bllObj, null);
      }
      else
        throw new Exception("Only fields or properties can be attributed with OptimisticLockAttribute");

      return result;
    }

    /// <summary>
    /// Returns true when the stored row is missing, so a first insert always passes. It is called
    /// after the in-memory version was incremented, and returns false when that version is not
    /// higher than the stored one.
    /// </summary>
    public static bool CheckVersion(object bllObj, string connectionString, DynORM.Enums.DBMSTypes dbmsType)
    {
      var primaryKeyMemberInfos = TypeAndRowDescriptorAux.GetBLLObjTypePrimaryKeyMemberInfos(bllObj.GetType());

      // Each member.Key is used as an index into an array sized by the member count, so the keys
      // must run from 0 to count-1. A two-member composite key with keys 0 and 1 fills a
      // two-element array in that order.
      object[] primaryKey = new object[primaryKeyMemberInfos.Count()];
      foreach (var member in primaryKeyMemberInfos)
      {
        if (member.Value is FieldInfo)
          primaryKey[member.Key] = (member.Value as FieldInfo).GetValue(bllObj);
        else if (member.Value is PropertyInfo)
          primaryKey[member.Key] = (member.Value as PropertyInfo).GetValue(bllObj, null);
        else
          throw new Exception("Only fields or properties can be attributed with PrimaryAttribute");
      }

      // The stored row is read as the same type, so GetVersion on it finds the same lock member as
      // on bllObj.
      object realValueTypedAsBllObjectType =
        DynORM.ER.Mappers.Entity.Read(bllObj.GetType(), connectionString, dbmsType, primaryKey);

      if (realValueTypedAsBllObjectType == null)
        return true;
      else if (GetVersion(bllObj) <= GetVersion(realValueTypedAsBllObjectType))
        return false;
      else
        return true;
    }

    public static void IncrementVersion(object bllObj)
    {
      // In the default unchecked context, int.MaxValue plus one wraps to int.MinValue, which then
      // fails CheckVersion against a stored int.MaxValue.
      int curVal = GetVersion(bllObj);
      ++curVal;

      MemberInfo member = GetBLLObjTypeOptimisticLockMemberInfo(bllObj.GetType());

      if (member is FieldInfo)
      {
        FieldInfo fi = member as FieldInfo;
        if (fi.FieldType != typeof(int))
          throw new Exception("Class member attributed with OptimisticLockAttribute should typed as Int32.");
        fi.SetValue(bllObj, curVal);
      }
      else if (member is PropertyInfo)
      {
        PropertyInfo pi = member as PropertyInfo;
        if (pi.PropertyType != typeof(int))
          throw new Exception("Class member attributed with OptimisticLockAttribute should typed as Int32.");
        pi.SetValue(bllObj, curVal, null);
      }
      else
        throw new Exception("Only fields or properties can be attributed with OptimisticLockAttribute");
    }

    /// <summary>
    /// The version is incremented before the check. For example, an object loaded at version 3
    /// becomes 4 and passes against a stored 3, but fails if another save has already raised the
    /// stored version to 4. The increment stays on the object even when the check throws.
    /// </summary>
    public static void CheckOptimisticLock(
      object bllObj, string connectionString, DynORM.Enums.DBMSTypes dbmsType)
    {
      // Types that do not have exactly one lock member skip both the increment and the database
      // read.
      if (!IsBLLObjTypeUsesOptimisticLock(bllObj.GetType()))
        return;

      // The increment has to come before the check, because CheckVersion passes only when the
      // in-memory version is strictly greater than the stored one.
      IncrementVersion(bllObj);

      if (!CheckVersion(bllObj, connectionString, dbmsType))
        throw new Exception("Storing data is obsolete. Reretrieve data from the server and try to store updates again.");
    }
  }
}
