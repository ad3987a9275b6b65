/*
 * Treats two SerialNumber instances as equal when their MaterialNumber values are equal, so a
 * HashSet or Distinct keeps one serial per material number.
 */
using System.Collections.Generic;

namespace Lannetra.Common.Update2X.Serial
{
    internal class SerialNumberByMatComparer : IEqualityComparer<SerialNumber>
    {
        public bool Equals(SerialNumber x, SerialNumber y)
        {
            if (ReferenceEquals(x, y)) return true;
            // Two nulls already returned true above, so here exactly one side is null.
            if (x is null || y is null) return false;
            return object.Equals(x.MaterialNumber, y.MaterialNumber);
        }

        public int GetHashCode(SerialNumber product)
        {
            // Null hashes to 0, as does a null MaterialNumber, which keeps hashes consistent with
            // Equals.
            if (product is null) return 0;

            int hashProductMat = product.MaterialNumber == null ? 0 : product.MaterialNumber.GetHashCode();

            return hashProductMat;
        }
    }
}
