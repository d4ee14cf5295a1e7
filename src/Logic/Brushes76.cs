using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// P-VAMP-76: Groundwork's bigger terrain brushes stay behind the admin
    /// lock, and a remembered size above vanilla is clamped back for anyone
    /// the lock refuses.
    /// </summary>
    public static class Brushes76
    {
        public const string AdminOnlyBrushesKey = "AdminOnlyBrushes";

        /// <summary>Groundwork's plugin GUID and package name.</summary>
        public const string GroundworkGuid = "sighsorry.Groundwork";
        public const string GroundworkPackage = "sighsorry-Groundwork";

        /// <summary>Groundwork's dig entry. A list that names it also locks
        /// every exact name in the dig table passed to IsListed -- never a
        /// substring match.</summary>
        public const string DigEntry = "terrainDig";

        /// <summary>The refusal message's localization token.</summary>
        public const string RefusedToken = "$vg_l76_big_brush";

        /// <summary>Floats inside this of a vanilla size count as unchanged:
        /// a size copied through string formatting can land a hair off.</summary>
        public const float Tolerance = 0.01f;

        /// <summary>The shipped default lock list: the v2 road, raise, path,
        /// paving, cultivate and replant brushes, then terrainDig.</summary>
        public static readonly string[] GroundworkBrushes =
            { "mud_road_v2", "raise_v2", "path_v2", "paved_road_v2",
              "cultivate_v2", "replant_v2", DigEntry };

        /// <summary>
        /// Built from GroundworkBrushes, so the shipped default always satisfies CoversGroundwork.
        /// </summary>
        public static readonly string DefaultAdminOnlyBrushes =
            string.Join(",", GroundworkBrushes);

        /// <summary>One brush's four saved sizes.</summary>
        public struct Radii
        {
            public float Level, Raise, Smooth, Paint;

            public Radii(float level, float raise, float smooth, float paint)
            {
                Level = level; Raise = raise; Smooth = smooth; Paint = paint;
            }

            public override string ToString()
            {
                // For logs only; the numbers use the current culture's format.
                return "level " + Level + ", raise " + Raise + ", smooth " + Smooth
                    + ", paint " + Paint;
            }
        }

        /// <summary>Is this brush on the locked list? The name is compared
        /// without the "(Clone)" the game appends.</summary>
        /// <param name="digNames">The dig table's names (null while it is not
        /// installed). A name in it matches only when the list names
        /// <see cref="DigEntry"/>, and only exactly.</param>
        public static bool IsListed(string name, IList<string> list,
            ICollection<string> digNames)
        {
            // A null or empty list locks nothing.
            if (list == null || list.Count == 0) return false;
            // Drops "(Clone)" and anything after it, then trims: "raise_v2(Clone)" becomes
            // "raise_v2".
            string n = Strip(name);
            if (n.Length == 0) return false;
            if (list.Contains(n)) return true;
            // A dig-table name is locked only while the list itself names terrainDig.
            return digNames != null && list.Contains(DigEntry) && digNames.Contains(n);
        }

        /// <summary>True when now is meaningfully bigger than vanilla in
        /// any one of the four sizes.</summary>
        public static bool Bigger(Radii now, Radii vanilla)
        {
            // Example: vanilla level 4 with 4.005 now is not bigger; 4.02 is.
            return now.Level > vanilla.Level + Tolerance
                || now.Raise > vanilla.Raise + Tolerance
                || now.Smooth > vanilla.Smooth + Tolerance
                || now.Paint > vanilla.Paint + Tolerance;
        }

        /// <summary>The per-size minimum of the current and the vanilla sizes.</summary>
        public static Radii Clamp(Radii now, Radii vanilla)
        {
            // Only sizes above vanilla shrink; smaller sizes stay as they are.
            return new Radii(
                Math.Min(now.Level, vanilla.Level),
                Math.Min(now.Raise, vanilla.Raise),
                Math.Min(now.Smooth, vanilla.Smooth),
                Math.Min(now.Paint, vanilla.Paint));
        }

        /// <summary>True when the size must be clamped: the lock is on, the
        /// brush is listed, vanilla is known, the size now is meaningfully
        /// bigger, and the verdict does not pass the wielder.</summary>
        public static bool MustClamp(bool lockOn, bool listed, bool known,
            Radii now, Radii vanilla, TerrainTools52.Verdict verdict)
        {
            // Any verdict other than Allow clamps.
            return lockOn && listed && known && Bigger(now, vanilla)
                && verdict != TerrainTools52.Verdict.Allow;
        }

        /// <summary>True when the list names every default Groundwork brush,
        /// terrainDig included.</summary>
        public static bool CoversGroundwork(IList<string> list)
        {
            if (list == null) return false;
            foreach (string b in GroundworkBrushes)
                if (!list.Contains(b)) return false;
            return true;
        }

        /// <summary>One-line health status of the bigger-brushes lock. An
        /// open lock is headlined with "WARNING: ".</summary>
        public static string HealthLine(bool groundwork, bool lockOn,
            IList<string> list, bool patchReady, int vanillaKnown)
        {
            const string head = "Groundwork bigger brushes (P-VAMP-76, [TerrainTools] "
                + AdminOnlyBrushesKey + "): ";
            if (!groundwork) return head + "Groundwork not installed.";
            // The lock is open when it is off, the patch is not ready, or a default brush is
            // missing; the reason names the first of these in that order.
            bool open = !lockOn || !patchReady || !CoversGroundwork(list);
            string reason = !lockOn ? "[TerrainTools] AdminOnly = false"
                : !patchReady ? "the Blóðætt block is NOT installed"
                : !CoversGroundwork(list)
                    ? "the list misses " + string.Join(", ", Missing(list).ToArray())
                    : "Blóðætt block";
            return (open ? "WARNING: " : "") + head
                + (open ? "OPEN to everyone" : "admins only") + " (" + reason + "); "
                + (vanillaKnown >= 0 ? vanillaKnown + " brushes with a known vanilla size; " : "")
                + "the vanilla brush size stays for everyone.";
        }

        public static List<string> Missing(IList<string> list)
        {
            var m = new List<string>();
            foreach (string b in GroundworkBrushes)
                if (list == null || !list.Contains(b)) m.Add(b);
            return m;
        }

        private static string Strip(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // Ordinal search, so only the exact casing "(Clone)" is stripped.
            int c = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return (c >= 0 ? name.Substring(0, c) : name).Trim();
        }
    }
}
