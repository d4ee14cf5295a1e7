/*
 * Builds and checks patrol routes on the XZ plane: length and bound checks, adding and removing
 * points, a text encoding, and how a patroller steps through the points. Add and RemoveLast change
 * the PatrolRoute in place. Validate, Encode and Decode are meant to keep its limits consistent
 * across a round trip. Next, Nearest and MayChase hold no state; the caller keeps the Progress
 * between steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZaltaVel.Logic
{
    // Pure patrol route rules: bounds, open chain, closed loop, ping-pong progress and target choice.
    public static class Route32
    {
        public const int DefaultMaxPoints = 12;
        public const float DefaultMaxLength = 300f;
        public const float DefaultMaxFromStart = 150f;
        public const float DefaultCloseMeters = 8f;
        public const float ReachMeters = 3f;

        public static float Length(IList<RoutePoint> pts, bool closed)
        {
            if (pts == null || pts.Count < 2) return 0f;
            float total = 0f;
            for (int i = 1; i < pts.Count; i++) total += pts[i - 1].DistanceTo(pts[i]);
            // The closing segment back to point 0 is added only for three or more points. Example:
            // (0,0),(3,0),(3,4) measures 7 open and 12 closed.
            if (closed && pts.Count > 2) total += pts[pts.Count - 1].DistanceTo(pts[0]);
            return total;
        }

        public static RouteCheck Validate(PatrolRoute r, float startX, float startZ, int maxPoints,
            float maxLength, float maxFromStart)
        {
            if (r == null) return RouteCheck.Ok;      // cleared is fine
            // Math.Max turns a negative maxPoints into 0, so any non-empty route then fails.
            if (r.Count > Math.Max(0, maxPoints)) return RouteCheck.TooManyPoints;
            foreach (var p in r.Points)
            {
                // NaN and infinity are rejected first; a NaN distance would fail every comparison
                // and slip past the limits below.
                if (float.IsNaN(p.X) || float.IsNaN(p.Z) || float.IsInfinity(p.X) || float.IsInfinity(p.Z))
                    return RouteCheck.NotAPoint;
                if (p.DistanceTo(startX, startZ) > maxFromStart) return RouteCheck.TooFarFromStart;
            }
            if (Length(r.Points, r.Closed) > maxLength) return RouteCheck.TooLong;
            return RouteCheck.Ok;
        }

        // Adding near the first point (closed loop needs at least three points) closes the loop.
        public static RouteAdd Add(PatrolRoute r, RoutePoint p, float startX, float startZ, int maxPoints,
            float maxLength, float maxFromStart, float closeMeters)
        {
            if (r.Closed) return RouteAdd.AlreadyClosed;
            // The closing test comes before the point limit, so a full route can still close. The
            // closing point is not stored; the segment back to point 0 is what gets measured.
            if (r.Count >= 3 && p.DistanceTo(r.Points[0]) <= closeMeters)
            {
                if (Length(r.Points, true) > maxLength) return RouteAdd.TooLong;
                r.Closed = true;
                return RouteAdd.ClosedLoop;
            }
            if (r.Count >= maxPoints) return RouteAdd.TooManyPoints;
            if (p.DistanceTo(startX, startZ) > maxFromStart) return RouteAdd.TooFarFromStart;
            // The point is appended, then measured, and removed again on overflow, so a TooLong
            // answer leaves the route as it was.
            r.Points.Add(p);
            if (Length(r.Points, false) > maxLength)
            {
                r.Points.RemoveAt(r.Count - 1);
                return RouteAdd.TooLong;
            }
            return RouteAdd.Added;
        }

        // Removing after a close: reopens; otherwise drops the last point.
        public static bool RemoveLast(PatrolRoute r)
        {
            // Undoing a close keeps every point, so a second call is needed to drop one.
            if (r.Closed) { r.Closed = false; return true; }
            if (r.Count == 0) return false;
            r.Points.RemoveAt(r.Count - 1);
            return true;
        }

        // --- encoding for the widget: "<0|1 closed>|x,z;x,z;..." with invariant floats ----
        public static string Encode(PatrolRoute r)
        {
            if (r == null || r.Count == 0) return "";
            var sb = new StringBuilder(r.Closed ? "1|" : "0|");
            for (int i = 0; i < r.Count; i++)
            {
                if (i > 0) sb.Append(';');
                // One decimal place: 12.34 encodes as "12.3", so a decoded route can differ
                // slightly from the one encoded.
                sb.Append(r.Points[i].X.ToString("0.0", CultureInfo.InvariantCulture)).Append(',')
                  .Append(r.Points[i].Z.ToString("0.0", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // null on garbage. Fewer than three points decodes as an open route.
        public static PatrolRoute Decode(string text)
        {
            var r = new PatrolRoute();
            if (string.IsNullOrEmpty(text)) return r;
            // Empty text has already returned an empty open route. Otherwise the flag must be
            // exactly the first character and the pipe the second.
            if (text.IndexOf('|') != 1 || (text[0] != '0' && text[0] != '1')) return null;
            r.Closed = text[0] == '1';
            // Empty entries are skipped, so "1|" or "0|;;" decode to a route with no points.
            foreach (var part in text.Substring(2).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int comma = part.IndexOf(',');
                if (comma <= 0) return null;
                float x, z;
                if (!float.TryParse(part.Substring(0, comma), NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                    !float.TryParse(part.Substring(comma + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return null;
                r.Points.Add(new RoutePoint(x, z));
                // The count is checked after adding, so a 65th point rejects the whole text.
                if (r.Count > 64) return null;
            }
            // Mirrors Add, which closes only with three or more points.
            if (r.Count < 3) r.Closed = false;
            return r;
        }

        // --- patrol progress: ping-pong for open routes, wrap-around for closed loops -----
        public struct Progress { public int Index; public bool Back; }

        public static Progress Next(Progress at, int count, bool closed)
        {
            if (count <= 1) return new Progress { Index = 0 };
            // Wraps around: with count 4, index 3 goes to 0.
            if (closed) return new Progress { Index = (at.Index + 1) % count };
            if (!at.Back)
            {
                // Ping-pong with count 4 runs 0,1,2,3,2,1,0,1. At index 3 going forward, the next
                // is 2 with Back set.
                if (at.Index + 1 >= count) return new Progress { Index = count - 2, Back = true };
                return new Progress { Index = at.Index + 1 };
            }
            // At index 0 going back, the next is 1 going forward. With count 2, this alternates
            // 0,1,0,1.
            if (at.Index - 1 < 0) return new Progress { Index = 1 };
            return new Progress { Index = at.Index - 1, Back = true };
        }

        // Nearest point of the route: distance and index (-1 for an empty route).
        public static float Nearest(IList<RoutePoint> pts, float x, float z, out int index)
        {
            index = -1;
            // With no points, the result is positive infinity and index stays -1.
            float best = float.PositiveInfinity;
            if (pts == null) return best;
            for (int i = 0; i < pts.Count; i++)
            {
                float d = pts[i].DistanceTo(x, z);
                if (d < best) { best = d; index = i; }
            }
            return best;
        }

        // Chase budget: the creature may chase while near the route — or near home if the route
        // is empty. Leash is measured from the route, not from the swarm centre.
        public static bool MayChase(PatrolRoute r, float x, float z, float homeX, float homeZ, float leash)
        {
            int i;
            // Distance is measured to the nearest route point, not to the segments between points.
            float d = r == null || r.IsEmpty ? new RoutePoint(homeX, homeZ).DistanceTo(x, z) : Nearest(r.Points, x, z, out i);
            // A leash of zero or less means the chase is never limited.
            return leash <= 0f || d <= leash;
        }
    }
}
