using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Lairs45;

namespace ZaltaVel.Logic.Build
{
    /// <summary>
    /// The construction-kit spiral stair planner.
    ///
    /// It walks back from the arrival at the top down to the foot: a straight run per step, a 45° corner wherever the walk has
    /// reached far enough out, and rest landings at regular heights. This class owns only the pieces, sequence and geometry.
    /// </summary>
    public static class PolySpiral49A
    {
        /// <summary>Sides of the polygon ring, the turn per corner in degrees, and the default foot apothem in metres.</summary>
        public const int Sides = 8;
        public const float Turn = 45f;
        public const float FootApothem = 10f;
        public const float ArriveYaw = 90f;
        public const float HoldHeight = 24f;
        /// <summary>Exponent of the reach curve that carries the walk from the foot apothem out to the arrival.</summary>
        public const double Growth = 1d;
        public const float RestTurnSlack = 2.5f;

        // ---- construction ----------------------------------------------------------------------------

        public static StairPlan48 Plan(
            float baseY, float topX, float topY, float topZ,
            float maxRise, float run, float width,
            float pieceRise, float landingTop, int maxPieces,
            float landingEvery, int landingPieces,
            float footApothem = FootApothem,
            float arriveYaw = ArriveYaw, float axisX = 0f, float axisZ = 0f)
        {
            // Writing the guards as !(x > limit) also catches NaN, which is replaced by the
            // default just like a value that is too small.
            if (!(run > 0.25f)) run = 2f;
            if (!(width > 0.25f)) width = 2f;
            if (!(maxRise > 0.05f)) maxRise = 1f;
            if (!(pieceRise > 0.05f)) pieceRise = 1f;
            if (!(landingEvery > 0.5f)) landingEvery = 25f;
            landingPieces = Math.Max(1, landingPieces);

            // A top at or below the base still yields a rise of 0.01, so there is always at least
            // one step.
            float totalRise = Math.Max(0.01f, topY - baseY);
            // Fewest steps that keep each one within maxRise; an exact fit is not rounded up.
            float exactSteps = totalRise / maxRise;
            // Example: a total rise of 6 with a maxRise of 0.5 gives exactly 12 steps, while a
            // rise of 6.2 gives 12.4, which rounds up to 13.
            int steps = Math.Max(1, (int)Math.Ceiling(exactSteps - 0.0001));
            int budget = Math.Max(2, maxPieces);
            StairPlan48 plan = null;
            // There are at most 12 attempts. If the plan is still over budget after them, the last
            // plan is returned anyway.
            for (int iter = 0; iter < 12; iter++)
            {
                StairPlan48 p = Build(baseY, topX, topY, topZ, steps, run, width,
                    pieceRise, landingTop, landingEvery, landingPieces, footApothem, arriveYaw, axisX, axisZ);
                plan = p;
                if (p.Count <= budget || steps <= 1) break;
                // Over budget: drop as many steps as the plan overshoots by.
                steps = Math.Max(1, steps - Math.Max(1, p.Count - budget));
            }
            return plan;
        }

        /// <summary>
        /// rest[k] marks a rest after step k. Indices 0 and steps are never set. A rest falls each
        /// time the cumulative rise passes another multiple of every, with 1 mm of slack for exact
        /// multiples. For example, rise 0.5 and every 2 give rests after steps 4 and 8.
        /// </summary>
        public static bool[] RestAfter(int steps, float rise, float every)
        {
            var rest = new bool[steps + 1];
            int placed = 0;
            for (int k = 1; k < steps; k++)
            {
                if (Math.Floor((k * rise + 0.001) / every) <= placed) continue;
                rest[k] = true;
                placed++;
            }
            return rest;
        }

        // ---- internals -------------------------------------------------------------------------------

        static StairPlan48 Build(float baseY, float tx, float ty, float tz, int steps, float run, float width,
            float pieceRise, float landingTop, float every, int lp, float footA, float arriveYaw, float ax, float az)
        {
            // All steps share the same rise, so the top is reached exactly.
            float rise = Math.Max(0.01f, ty - baseY) / steps;
            bool[] rest = RestAfter(steps, rise, every);
            // The arrival direction is rounded to six places so quarter-turn axes stay exact.
            double radians = arriveYaw * Math.PI / 180.0;
            // (cx, cz) is the walking direction, and it points +Z at yaw 0. When turns are taken,
            // it is replaced by the turned direction from Rot, which is rounded to six places as
            // well.
            double cx = Math.Round(Math.Sin(radians), 6), cz = Math.Round(Math.Cos(radians), 6);
            double endX = tx, endZ = tz;
            // Reach is the offset from the axis measured along the walk direction yawed 90°,
            // through Rx and Rz.
            double arriveReach = Dot(endX - ax, endZ - az, Rx(cx, cz), Rz(cx, cz));
            double halfW = width * 0.5;
            // Items are collected from the top down and reversed later into foot-first order.
            var reversed = new List<Item> { };
            int corners = 0;
            // k = steps down to 1, each run ending where the one chosen at step k+1 starts.
            int k = steps;
            while (k >= 1)
            {
                // --- the run ---
                double ex = endX - cx * run, ez = endZ - cz * run;
                reversed.Add(new Item { InX = (float)ex, InZ = (float)ez, OutX = (float)endX, OutZ = (float)endZ,
                    CX = (float)((ex + endX) * 0.5), CZ = (float)((ez + endZ) * 0.5), DX = (float)cx, DZ = (float)cz, Step = k });
                endX = ex; endZ = ez;
                k--;
                if (k == 0) break;

                // Low steps hold the foot apothem; above them the wanted reach grows towards the arrival's.
                int rising = Math.Min(steps / 3, (int)Math.Ceiling(HoldHeight / rise));
                double want = k <= rising ? footA
                    : footA + (arriveReach - footA) * Math.Pow((double)(k - rising) / Math.Max(1, steps - rising), Growth);

                // --- the turn ---
                // P: the next corner, turned by one polygon side from the current direction.
                Rot(cx, cz, -Turn, out double e1x, out double e1z);
                // o1 is the outer edge at the run's end, half a width out along its side. The
                // corner pivots there: c1 steps half a width back along the new side, and d1, one
                // width behind c1, is where the corner piece is entered.
                double o1x = endX + Rx(cx, cz) * halfW, o1z = endZ + Rz(cx, cz) * halfW;
                double c1x = o1x - Rx(e1x, e1z) * halfW, c1z = o1z - Rz(e1x, e1z) * halfW;
                double d1x = c1x - e1x * width, d1z = c1z - e1z * width;
                double reachP = Dot(d1x - ax, d1z - az, Rx(e1x, e1z), Rz(e1x, e1z));
                // A corner is taken when it keeps the walk at least as far out as wanted. At a
                // rest with multi-piece landings, up to RestTurnSlack metres short is accepted so
                // the corner can double as the rest.
                bool turns = reachP >= want || (rest[k] && lp > 1 && reachP >= want - RestTurnSlack);
                bool hasRest = turns && rest[k] && lp > 1;

                if (turns)
                {
                    reversed.Add(new Item { Landing = true, Corner = true, Rest = hasRest,
                        InX = (float)d1x, InZ = (float)d1z, OutX = (float)endX, OutZ = (float)endZ,
                        CX = (float)(c1x - e1x * width * 0.5), CZ = (float)(c1z - e1z * width * 0.5), DX = (float)e1x, DZ = (float)e1z, Step = k });
                    endX = d1x; endZ = d1z; cx = e1x; cz = e1z;
                    // Only plain corners are counted. A corner that is also a rest is not.
                    if (!hasRest) corners++;
                }
                // Extra rest pieces keep the current direction and share the step's level.
                if (rest[k])
                {
                    // landingPieces=2: this rest IS the last turn's second piece, so it adds none.
                    for (int i = hasRest ? 1 : 0; i < lp; i++)
                    {
                        // A shared landing is one level: each extra piece trails behind the last.
                        double lx = endX - cx * width, lz = endZ - cz * width;
                        reversed.Add(new Item { Landing = true, InX = (float)lx, InZ = (float)lz, OutX = (float)endX, OutZ = (float)endZ,
                            CX = (float)((lx + endX) * 0.5), CZ = (float)((lz + endZ) * 0.5), DX = (float)cx, DZ = (float)cz, Step = k });
                        endX = lx; endZ = lz;
                    }
                }
            }
            // From here on, Pieces[0] is the foot piece. Because steps >= 1, at least one run
            // exists.
            reversed.Reverse();

            var plan = new StairPlan48 { Run = run, Rise = rise, Steps = steps, Corners = corners, Sides = Sides };
            int landings = 0, lastLanded = -1; // a shared landing spans several pieces, so it is counted once per step.
            foreach (Item it in reversed)
            {
                // The +180 makes each piece face back down the walk. For example, a walk towards
                // +Z gives yaw 180.
                float yaw = KitMath.NormYaw((float)(Math.Atan2(it.DX, it.DZ) * 180d / Math.PI) + 180f);
                if (!it.Landing)
                {
                    // A run at step k is entered at baseY + (k - 1) × rise. WalkOut adds
                    // pieceRise, which need not equal rise.
                    float walkIn = baseY + (it.Step - 1) * rise;
                    plan.Pieces.Add(new StairPiece48 { X = it.CX, Y = walkIn, Z = it.CZ, Yaw = yaw,
                        Landing = false, WalkIn = walkIn, WalkOut = walkIn + pieceRise,
                        InX = it.InX, InZ = it.InZ, OutX = it.OutX, OutZ = it.OutZ });
                }
                else
                {
                    // A landing sits level with the top of its step's piece. The piece is lowered
                    // by landingTop so that its deck lands at that level.
                    float level = baseY + (it.Step - 1) * rise + pieceRise;
                    // A plain corner is not counted as a landing; an optional rest remains one.
                    if (!it.Corner || it.Rest)
                    {
                        if (it.Step != lastLanded) { landings++; lastLanded = it.Step; }
                    }
                    float pieceY = level - landingTop;
                    plan.Pieces.Add(new StairPiece48 { X = it.CX, Y = pieceY, Z = it.CZ, Yaw = yaw, Landing = true,
                        Corner = it.Corner, WalkIn = level, WalkOut = level,
                        InX = it.InX, InZ = it.InZ, OutX = it.OutX, OutZ = it.OutZ });
                }
            }
            plan.Landings = landings;

            StairPiece48 first = plan.Pieces[0];
            plan.FootX = first.InX; plan.FootZ = first.InZ; plan.FootY = baseY;
            plan.TopX = tx; plan.TopY = ty; plan.TopZ = tz;
            float fdx = first.OutX - first.InX, fdz = first.OutZ - first.InZ;
            // This guards against a foot run of zero length.
            float fl = (float)Math.Max(1e-6, Math.Sqrt(fdx * fdx + fdz * fdz));
            plan.FootDirX = fdx / fl; plan.FootDirZ = fdz / fl;
            plan.FootRadius = (float)Math.Sqrt((plan.FootX - ax) * (plan.FootX - ax) + (plan.FootZ - az) * (plan.FootZ - az));
            plan.TopRadius = (float)Math.Sqrt((tx - ax) * (tx - ax) + (tz - az) * (tz - az));
            // Each piece's angle change is wrapped into (-π, π] before it is added, so a stair
            // that circles more than once sweeps past 360°.
            double prev = Math.Atan2(plan.FootZ - az, plan.FootX - ax), sweep = 0;
            foreach (StairPiece48 s in plan.Pieces)
            {
                // Angle swept around the axis, piece by piece, measured at each piece's exit.
                double ang = Math.Atan2(s.OutZ - az, s.OutX - ax);
                double d = ang - prev;
                for (; d > Math.PI; d -= 2 * Math.PI) { }
                for (; d < -Math.PI; d += 2 * Math.PI) { }
                sweep += d; prev = ang;
            }
            plan.SweepDegrees = (float)(sweep * 180d / Math.PI);
            return plan;
        }



        static double Rx(double x, double z) => z;      // unit = R(0°) (+Z) yawed +90°
        static double Rz(double x, double z) => -x;
        static double Dot(double ax, double az, double bx, double bz) => ax * bx + az * bz;
        static void Rot(double x, double z, double deg, out double ox, out double oz)
        {
            double r = deg * Math.PI / 180d, c = Math.Cos(r), s = Math.Sin(r);
            ox = Math.Round(x * c - z * s, 6);   // rounded so repeated turns stay exact
            oz = Math.Round(x * s + z * c, 6);
        }
        /// <summary>
        /// Step ties every run, corner and landing to the height of the step it belongs to.
        /// </summary>
        struct Item { public bool Landing, Corner, Rest; public float InX, InZ, OutX, OutZ, CX, CZ, DX, DZ; public int Step; }
    }
}
