/*
 * Operators an IORMComparison may use; an In value's items come from Comparison.Items.
 */
namespace DynORM.Interfaces
{
    public enum ORMComparisonOperator
    {
        Equal,
        NotEqual,
        Greater,
        GreaterOrEqual,
        Less,
        LessOrEqual,
        Like,
        In
    }
}
