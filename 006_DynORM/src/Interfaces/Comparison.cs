using System;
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

        public void CheckCorrespondenceToRowDescriptor(IRowDescriptor rowDescriptor)
        {
            bool found = rowDescriptor.FieldDescriptors
                .Concat(rowDescriptor.RelationDescriptors.SelectMany(rd => rd.FieldDescriptors.Values))
                .Any(fd => string.Compare(fd.FieldName, FieldName, StringComparison.OrdinalIgnoreCase) == 0);
            if (!found)
                throw new Exception(string.Format("Table {0} has no field {1}.", rowDescriptor.TableName, FieldName));
        }
    }
}
