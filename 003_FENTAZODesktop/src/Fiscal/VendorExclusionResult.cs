using System.Collections.Generic;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Outcome of applying the user's vendor exclusions to a Formato 606
    /// candidate set.
    /// </summary>
    public sealed class VendorExclusionResult<T>
    {
        /// <summary>
        /// The lists are stored as given, not copied, so ExcludedCount follows any later change to
        /// Excluded.
        /// </summary>
        public VendorExclusionResult(List<T> kept, List<T> excluded)
        {
            Kept = kept;
            Excluded = excluded;
        }

        public List<T> Kept { get; }
        public List<T> Excluded { get; }
        public int ExcludedCount => Excluded.Count;
    }
}
