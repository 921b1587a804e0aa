namespace DynORM.Interfaces
{
    /// <summary>
    /// One condition of a row filter: FieldName Condition Value.
    /// </summary>
    public interface IORMComparison
    {
        string FieldName { get; }
        ORMComparisonOperator Condition { get; }
        object Value { get; }

        /// <summary>
        /// Throws when the table described has no column of that name.
        /// </summary>
        void CheckCorrespondenceToRowDescriptor(IRowDescriptor rowDescriptor);
    }
}
