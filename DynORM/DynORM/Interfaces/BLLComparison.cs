using System.Reflection;

namespace DynORM.Interfaces
{
    /// <summary>
    /// One condition on a business object's member: Member Condition Value.
    /// </summary>
    public class BLLComparison
    {
        public BLLComparison(MemberInfo member, BLLComparisonOperator condition, object value)
        {
            Member = member;
            Condition = condition;
            Value = value;
        }

        public MemberInfo Member { get; private set; }
        public BLLComparisonOperator Condition { get; private set; }
        public object Value { get; private set; }
    }
}
