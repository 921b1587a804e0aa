/*
 * Conditions a BLLComparison can apply to a business object's member.
 */
namespace DynORM.Interfaces
{
    public enum BLLComparisonOperator
    {
        Equal,
        NotEqual
    }
}
