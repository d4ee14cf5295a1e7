using System.Collections.Generic;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    // A frame piece over a doorway: where its lintel is.
    public static class ChecksExt50IR
    {
        public const double FrameMin = 0.3;  // a lintel thinner than this is not a lintel
        // Where a frame's lintel is: on the box's top, within Tol below it,
        // searching up no higher than Headroom above it.
        public const double Headroom = 0.5;
        public const double Tol = 0.05;

        // The lowest bottom that sits at the box's top, or NaN when the
        // frame is not a frame (too thin over the leaf) or none is found.
        public static double FrameLintel(double leafTop, double boxTop, System.Collections.Generic.IEnumerable<double> bottoms)
        {
            // The test is written negated so that a NaN top or leaf also returns NaN. Example: a
            // leaf top of 2.0 needs a box top above 2.3.
            if (!(boxTop - leafTop > FrameMin)) return double.NaN;
            double best = double.NaN;
            foreach (double b in bottoms)
            {
                // Example: a box top of 3.0 accepts bottoms from 2.95 to 3.5, and the lowest of
                // them wins. No matching bottoms gives NaN.
                if (b >= boxTop - Tol && b <= boxTop + Headroom)
                {
                    if (double.IsNaN(best) || b < best) best = b;
                }
            }
            return best;
        }
    }
}
