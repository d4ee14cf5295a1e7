/*
 * Holds one sky island piece and the settings for a set of sky islands, and turns those settings
 * into and out of a thirteen-field comma string. Pack writes the fields in a fixed order with
 * invariant culture, and TryParse reads them back in that same order, so the two must change
 * together.
 */
using System;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Logic.Lairs45
{
    /// <summary>One piece of a sky island.</summary>
    public struct SkyPart45
    {
        public string Prefab;
        public float X, Y, Z, RotY;
        public float Size;
        public SkyRole45 Role;
        public int Spot;
        public bool NoSupport;
        /// <summary>
        /// A negative Spot marks a piece that is not a spot; zero or more counts as one.
        /// </summary>
        public bool IsSpot => Spot >= 0;
    }

    public sealed class SkySpec45
    {
        public const int CurrentVersion = 1;
        public int Version = 1;
        public int Count = 13;
        public float Radius = 10300f;
        public float Height = 300f;
        public float StartAngle;
        public float IslandRadius = 24f; public int Seed = 4501;
        public int Trees = 14, Bushes = 6, Berries = 4, Pickables = 8;
        public int Rocks = 3, Ore = 2;

        /// <summary>Comma-separated: version, count, radius, height, start angle,
        /// island radius, seed, trees, bushes, berries, pickables, rocks, ore.</summary>
        public string Pack() => string.Join(",",
            Version.ToString(CultureInfo.InvariantCulture),
            Count.ToString(CultureInfo.InvariantCulture),
            F(Radius), F(Height), F(StartAngle), F(IslandRadius),
            Seed.ToString(CultureInfo.InvariantCulture),
            Trees.ToString(CultureInfo.InvariantCulture),
            Bushes.ToString(CultureInfo.InvariantCulture),
            Berries.ToString(CultureInfo.InvariantCulture),
            Pickables.ToString(CultureInfo.InvariantCulture),
            Rocks.ToString(CultureInfo.InvariantCulture),
            Ore.ToString(CultureInfo.InvariantCulture));
        /// <summary>
        /// Keeps at most three decimals, so 24.12345 packs as "24.123" and a packed then reparsed
        /// float can differ from the original.
        /// </summary>
        private static string F(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);

        public static bool TryParse(string s, out SkySpec45 spec)
        {
            spec = null;
            if (string.IsNullOrEmpty(s)) return false;
            var p = s.Trim().Split(',');
            // Fewer than thirteen fields fails; any fields past the thirteenth are ignored.
            if (p.Length < 13) return false;
            var v = new SkySpec45();
            // The non-short-circuit & runs every parse, so each out field is assigned even after
            // one fails; any failure returns false with spec left null.
            if (!(I(p[0], out v.Version) & I(p[1], out v.Count) & Fl(p[2], out v.Radius)
                & Fl(p[3], out v.Height) & Fl(p[4], out v.StartAngle)
                & Fl(p[5], out v.IslandRadius) & I(p[6], out v.Seed) & I(p[7], out v.Trees)
                & I(p[8], out v.Bushes) & I(p[9], out v.Berries) & I(p[10], out v.Pickables)
                & I(p[11], out v.Rocks) & I(p[12], out v.Ore))) return false;
            // Only these ranges are checked: version at least 1, count 1 to 64, island radius at
            // least 12; other values, negative counts included, pass as parsed.
            if (v.Version < 1 || v.Count < 1 || v.Count > 64 || v.IslandRadius < 12) return false;
            spec = v;
            return true;
        }
        private static bool I(string s, out int v) =>
            int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
        private static bool Fl(string s, out float v) =>
            float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }

}
