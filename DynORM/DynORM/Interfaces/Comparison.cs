/*
 * Holds one immutable column condition and checks that its column exists in a table's structure.
 * Items spreads an In comparison's value into its items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DynORM.Interfaces
{
    public class Comparison : IORMComparison
    {
        public Comparison(string fieldName, ORMComparisonOperator condition, object value)
        {
            FieldName = fieldName;
            Condition = condition;
            Value = value;
        }

        public string FieldName { get; private set; }
        public ORMComparisonOperator Condition { get; private set; }
        public object Value { get; private set; }

        /// <summary>
        /// The items an In comparison lists: those of an enumerable value, or the value alone.
        /// </summary>
        public static IEnumerable<object> Items(object value)
        {
            // A string is enumerable as characters, so it is kept whole: "ab" gives one item,
            // new[] { 1, 2 } gives two, and null gives one null item.
            return value is IEnumerable && !(value is string) ? ((IEnumerable)value).Cast<object>() : new[] { value };
        }

        public void CheckCorrespondenceToRowDescriptor(IRowDescriptor rowDescriptor)
        {
            // The name may match a column of the table or a column of any of its relations,
            // ignoring case; with no match the check throws.
            bool found = rowDescriptor.FieldDescriptors
                .Concat(rowDescriptor.RelationDescriptors.SelectMany(rd => rd.FieldDescriptors.Values))
                .Any(fd => string.Compare(fd.FieldName, FieldName, StringComparison.OrdinalIgnoreCase) == 0);
            if (!found)
                throw new Exception(string.Format("Table {0} has no field {1}.", rowDescriptor.TableName, FieldName));
        }
    }
}
