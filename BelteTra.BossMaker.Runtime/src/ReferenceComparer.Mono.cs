/*
 * Equality comparer that treats two values as equal only when they are the same object, using the
 * runtime identity hash so any overridden Equals or GetHashCode is ignored.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BelteTra.BossMaker.Runtime
{
    internal sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
    {
        internal static readonly ReferenceComparer<T> Instance =
            new ReferenceComparer<T>();
        ReferenceComparer() { }

        public bool Equals(T x, T y) { return ReferenceEquals(x, y); }
        public int GetHashCode(T obj) { return RuntimeHelpers.GetHashCode(obj); }
    }
}
