using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Frame-cost helpers, pure: the nearest-n pick sorts the whole listing -
    /// ties keep their own listing order.
    /// </summary>
    public static class PerfRules
    {
        public struct Ranked<T>
        {
            public T Item;
            public float Key;
            public int Order;
        }

        /// <summary>
        /// Sorts found in place and appends to into without clearing it. List.Sort is unstable, so
        /// Order breaks ties between equal keys.
        /// </summary>
        public static void TakeNearest<T>(List<Ranked<T>> found, int max, List<T> into)
        {
            if (found == null || into == null || max <= 0 || found.Count == 0) return;
            if (found.Count > 1) found.Sort(Cmp<T>.ByKeyThenOrder);
            int n = Math.Min(max, found.Count);
            for (int i = 0; i < n; i++) into.Add(found[i].Item);
        }

        /// <summary>
        /// A physics overlap call that returned as many colliders as its
        /// buffer holds may have been cut off; under the buffer size the
        /// result is complete.
        /// </summary>
        public static bool BufferComplete(int count, int bufferLength)
        {
            // For example, a 32-slot buffer returning 32 may be cut off, while 31 is complete. A
            // negative count is never complete.
            return count >= 0 && count < bufferLength;
        }

        /// <summary>The comparer per element type: by key, then listing order.</summary>
        private static class Cmp<T>
        {
            /// <summary>
            /// Built once per element type and reused.
            /// </summary>
            internal static readonly Comparison<Ranked<T>> ByKeyThenOrder =
                delegate(Ranked<T> a, Ranked<T> b)
                {
                    int c = a.Key.CompareTo(b.Key);
                    return c != 0 ? c : a.Order.CompareTo(b.Order);
                };
        }
    }
}
