/*
 * Adapts a Comparison<T> delegate to IComparer<T>, for example for sort APIs that take a comparer.
 */
using System;
using System.Collections.Generic;

namespace ZenleMex.Api.Requests
{
    public sealed class ComparisonComparer<T> : IComparer<T>
    {
        private readonly Comparison<T> _comparison;

        public ComparisonComparer(Comparison<T> comparison)
        {
            // Rejecting null here means Compare never invokes a null delegate.
            if (comparison == null)
            {
                throw new ArgumentNullException(nameof(comparison));
            }
            _comparison = comparison;
        }

        public int Compare(T x, T y)
        {
            return _comparison(x, y);
        }
    }
}
