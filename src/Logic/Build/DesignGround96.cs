using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    // A design's own #Terrain ground. A design that ships #Terrain lines says where its
    // ground is; off those spots it has no ground. A design without #Terrain lines keeps
    // the old reading (flat ground at the lowest footing).
    public static class DesignGround96
    {
        // A design's terrain edits are bounded, so one read never hands an unbounded
        // number of lines to the build checks, not even from a damaged or oversized
        // layout file.
        public const int MaxLines = 500;

        // The usable terrain blots of a design, in file order. Blots that cannot be used
        // (no radius, or a ground height out of range) are left out.
        public static List<TerrainMod51> Mods(IEnumerable<string> lines)
        {
            List<TerrainMod51> mods = new List<TerrainMod51>();
            foreach (string line in lines ?? Enumerable.Empty<string>())
            {
                // Counts kept blots, not lines read. Unusable lines do not use up the limit, and
                // reading stops once MaxLines blots are kept.
                if (mods.Count >= MaxLines) break;
                TerrainMod51 m = VillageRealise51R.TerrainLine(line);
                // A NaN or infinite height is dropped because GroundAt returns NaN to mean "no
                // ground here", and such a blot would look like none.
                if (m != null && m.Radius > 0 && !float.IsNaN(m.Y) && !float.IsInfinity(m.Y)) mods.Add(m);
            }
            return mods;
        }

        // Whether a spot is inside one blot. Circle blots are round; square blots turn
        // with their rotation (degrees) about their center.
        public static bool Covers(TerrainMod51 t, double x, double z)
        {
            // The negated test also rejects a NaN radius.
            if (t == null || !(t.Radius > 0)) return false;
            // The small margin lets a spot exactly on the edge count despite float rounding.
            double dx = x - t.X, dz = z - t.Z, r = t.Radius + 0.0001;
            // Only the exact, case-sensitive "circle" is round. Every other shape is treated as a
            // square with half-side Radius.
            if (t.Shape == "circle") return dx * dx + dz * dz <= r * r;
            // Turns the offset into the blot's own frame. Radius 2, rotation 45, offset (2, 0)
            // gives u = v = 1.414, so the spot is inside.
            double rad = -t.Rotation * Math.PI / 180.0;
            double u = dx * Math.Cos(rad) + dz * Math.Sin(rad);
            double v = -dx * Math.Sin(rad) + dz * Math.Cos(rad);
            return Math.Abs(u) <= r && Math.Abs(v) <= r;
        }

        // The ground height of the last blot that covers a spot, so the last blot given
        // wins where blots overlap. No blot covers the spot: NaN (the design has no
        // ground there).
        public static double GroundAt(IList<TerrainMod51> mods, double x, double z)
        {
            // Walks backwards so the first hit is the last blot given.
            if (mods != null)
                for (int i = mods.Count - 1; i >= 0; i--)
                    if (Covers(mods[i], x, z)) return mods[i].Y;
            return double.NaN;
        }

        // A design's ground in words, for logs and the map.
        public static string Words(int lines)
        {
            // Zero or a negative count means the design has no #Terrain lines.
            return lines <= 0 ? "flat ground at the lowest footing"
                : "its own #Terrain ground (" + lines + " line" + (lines == 1 ? "" : "s") + "; no ground outside them)";
        }
    }
}
