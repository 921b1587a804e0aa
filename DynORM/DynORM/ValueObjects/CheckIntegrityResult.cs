/*
 * An immutable check outcome compared by value: Result and Reason decide equality and the hash,
 * and InnerResult plays no part in either.
 */
namespace DynORM.ValueObjects
{
    /// <summary>
    /// Outcome of an integrity check: success is (true, ""); a failure tells its reason and may
    /// carry the failed check of a part.
    /// </summary>
    public class CheckIntegrityResult
    {
        public CheckIntegrityResult(bool result, string reason)
            : this(result, reason, null)
        {
        }

        public CheckIntegrityResult(bool result, string reason, CheckIntegrityResult innerResult)
        {
            Result = result;
            // A null reason becomes empty, so GetHashCode cannot fail on Reason, and (false, null)
            // equals (false, "").
            Reason = reason ?? string.Empty;
            InnerResult = innerResult;
        }

        public bool Result { get; private set; }
        public string Reason { get; private set; }
        public CheckIntegrityResult InnerResult { get; private set; }

        public static bool operator ==(CheckIntegrityResult a, CheckIntegrityResult b)
        {
            if (ReferenceEquals(a, b)) return true;
            // When exactly one side is null the results are unequal; two nulls already matched in
            // the reference check above.
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
            return a.Result == b.Result && a.Reason == b.Reason;
        }

        public static bool operator !=(CheckIntegrityResult a, CheckIntegrityResult b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            // The as cast yields null for any other type, and the operator then returns false
            // because this is never null.
            return this == obj as CheckIntegrityResult;
        }

        public override int GetHashCode()
        {
            return Result.GetHashCode() ^ Reason.GetHashCode();
        }
    }
}
