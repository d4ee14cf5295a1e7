using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ZaltaVel.Logic.Lairs45;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Elder lair spacing: each elder lair keeps its distance from the vanilla dungeons, forts and
    /// boss altars and from every other Blóðætt place (\[LairSpacing\] FromDungeons / FromForts /
    /// FromBossAltars / FromZenmenia), and the audit reports the lairs under the limit.
    /// </summary>
    public static class LairSpacing50
    {
        /// <summary>2000 m, the default distance.</summary>
        public const float DefaultDistance = 2000f;
        /// <summary>The largest spacing distance, m.</summary>
        public const float MaxDistance = 5000f;
        /// <summary>The cfg section the limits live in.</summary>
        public const string Section = "LairSpacing";
        /// <summary>The similarity radius used when none is configured.</summary>
        public const float SimilarEpsilon = 0.01f;

        /// <summary>
        /// Filled on the first VanillaOf call from Vanilla. Names are keyed ordinally, so lookups
        /// are case-sensitive, unlike HasNoDungeonInside.
        /// </summary>
        static Dictionary<string, VanillaPlace50> _byName;
        /// <summary>One vanilla place by its location prefab, ordinal.</summary>
        public static VanillaPlace50 VanillaOf(string location)
        {
            if (string.IsNullOrEmpty(location)) { return null; }
            if (_byName == null)
            {
                // A later entry with the same Name would replace an earlier one. The table holds
                // each name once.
                Dictionary<string, VanillaPlace50> m = new Dictionary<string, VanillaPlace50>(StringComparer.Ordinal);
                VanillaPlace50[] v = Vanilla;
                for (int i = 0; i < v.Length; i++) { m[v[i].Name] = v[i]; }
                _byName = m;
            }
            VanillaPlace50 p;
            return _byName.TryGetValue(location, out p) ? p : null;
        }

        /// <summary>The CSV header line.</summary>
        public const string CsvHeader =
            "lair,gate_copy,x,z,nearest_vanilla,vanilla_x,vanilla_z,vanilla_m,vanilla_limit_m," +
            "nearest_zenmenia,zenmenia_x,zenmenia_z,zenmenia_m,zenmenia_limit_m,flag";
        /// <summary>File-name suffix of the CSV next to an exported world.</summary>
        public const string CsvSuffix = ".vg_lairspacing.csv";

        /// <summary>The gate copy an elder lair keeps its distance from.</summary>
        public static string GateCopyOf(string lair)
        {
            switch (lair)
            {
                case "VG_Lair_Enoch": return "Charred Fortress copy (CharredFortress)";
                case "VG_Lair_Zillah": return "Mörkhalla fort copy (MorkBorg)";
                case "VG_Lair_Irad": return "frozen giant (Mistlands_Giant1 copy)";
                // Anything but the three lairs has no gate copy and gets "".
                default: return "";
            }
        }

        /// <summary>True for the three elder lairs.</summary>
        public static bool IsLair(string location)
        {
            // Array.IndexOf uses string equality here, so the match is exact and case-sensitive.
            return location != null && Array.IndexOf(LairNames, location) >= 0;
        }
        /// <summary>True for a place the mod places (VG_ or VS_ prefix).</summary>
        public static bool IsZenmenia(string location)
        {
            // The prefix test is ordinal and case-sensitive, so "vg_" or "vs_" does not count.
            return location != null && (location.StartsWith("VG_", StringComparison.Ordinal) || location.StartsWith("VS_", StringComparison.Ordinal));
        }

        /// <summary>True for the places that have no dungeon of their own inside.</summary>
        public static bool HasNoDungeonInside(string location)
        {
            if (string.IsNullOrEmpty(location)) { return false; }
            for (int i = 0; i < NoDungeonInside.Length; i++)
            {
                // Unlike the other name checks, this one ignores case: "theHole01" matches.
                if (string.Equals(NoDungeonInside[i], location, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }
        /// <summary>How a placed location takes part: the lairs, the sky islands and the
        /// Blóðætt places by mod prefix, then the curated vanilla list by name.</summary>
        public static SpacingRole50 RoleOf(string location)
        {
            // The checks run in a fixed order. NoDungeonInside wins even over a Vanilla entry with
            // a structure role. The lair check comes before the prefix test because the lair names
            // also start with "VG_".
            if (string.IsNullOrEmpty(location)) { return SpacingRole50.None; }
            if (HasNoDungeonInside(location)) { return SpacingRole50.None; }
            if (IsLair(location)) { return SpacingRole50.Lair; }
            // The sky name is lower-case, so the ordinal "VG_" test below would not catch it.
            if (location == "vg_l45_sky") { return SpacingRole50.SkyIsland; }
            if (IsZenmenia(location)) { return SpacingRole50.Zenmenia; }
            VanillaPlace50 p = VanillaOf(location);
            return p == null ? SpacingRole50.None : p.Role;
        }

        /// <summary>A vanilla place of any of the three structure roles.</summary>
        public static bool IsVanilla(SpacingRole50 r)
        {
            return r == SpacingRole50.VanillaDungeon || r == SpacingRole50.VanillaFort || r == SpacingRole50.VanillaBossAltar;
        }
        /// <summary>An other-Blóðætt place, the lairs and the sky islands included.</summary>
        public static bool IsZenmeniaRole(SpacingRole50 r)
        {
            return r == SpacingRole50.Lair || r == SpacingRole50.Zenmenia || r == SpacingRole50.SkyIsland;
        }

        /// <summary>True when the location takes part in the spacing at all.</summary>
        public static bool Covered(string location)
        {
            return RoleOf(location) != SpacingRole50.None;
        }
        /// <summary>The effective similarity radius: the configured one, the epsilon when unset.</summary>
        public static float SimilarRadius(float current)
        {
            // Zero, negative and NaN all fall back to the epsilon, because NaN > 0 is false.
            return current > 0f ? current : SimilarEpsilon;
        }

        /// <summary>
        /// Squared distance, so that callers can compare against a squared limit and skip the
        /// square root.
        /// </summary>
        static float D2(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            return dx * dx + dz * dz;
        }
        /// <summary>True when a spot is too close to a placed one: a lair keeps each role's limit from
        /// every placed spot but a lair of its own name, any other covered place keeps its limit from
        /// every lair. Sky islands are never refused.</summary>
        public static bool Refuse(string placing, float x, float z, IList<SpacingSpot50> placed,
            LairSpacingSettings50 s, out SpacingSpot50 blocker)
        {
            // Refuse returns the first offending spot in the order of placed, not the nearest one.
            blocker = default(SpacingSpot50);
            if (placed == null || s == null) { return false; }
            SpacingRole50 r = RoleOf(placing);
            // Unknown places and sky islands are never refused.
            if (r == SpacingRole50.None || r == SpacingRole50.SkyIsland) { return false; }
            for (int i = 0; i < placed.Count; i++)
            {
                SpacingSpot50 p = placed[i];
                // Placed spots of role None never block anything.
                if (p.Role == SpacingRole50.None) { continue; }
                float need;
                if (r == SpacingRole50.Lair)
                {
                    // A lair is not held apart from a placed lair of its own name. Every other
                    // covered spot, sky islands included, blocks it with that spot's own role
                    // limit.
                    if (p.Role == SpacingRole50.Lair && p.Name == placing) { continue; }
                    need = s.Limit(p.Role);
                }
                else
                {
                    // A non-lair place is checked only against lairs. It uses its own vanilla
                    // role's limit, and every non-vanilla role uses the Zenmenia limit.
                    if (p.Role != SpacingRole50.Lair) { continue; }
                    need = s.Limit(IsVanilla(r) ? r : SpacingRole50.Zenmenia);
                }
                // A limit of 0 or less turns the check off. Strictly closer than the limit is
                // refused. Example: limit 2000 and a spot 1200, 1500 away give 1,440,000 +
                // 2,250,000 = 3,690,000 < 4,000,000 (about 1921 m), so it is refused.
                if (need > 0f && D2(x, z, p.X, p.Z) < need * need)
                {
                    blocker = p;
                    return true;
                }
            }
            return false;
        }

        /// <summary>True when a spot is too close to a placed one.</summary>
        public static bool Refuse(string placing, float x, float z, IList<SpacingSpot50> placed,
            LairSpacingSettings50 s)
        {
            SpacingSpot50 blocker;
            return Refuse(placing, x, z, placed, s, out blocker);
        }

        /// <summary>The three elder lairs first in their fixed order, then the other spots in
        /// their own order.</summary>
        public static int[] PlaceOrder(IList<string> names)
        {
            // The result is a permutation of the indexes 0..Count-1: each lair name matches one
            // LairNames entry, and non-lairs are added once below. Example: {"A",
            // "VG_Lair_Zillah", "VG_Lair_Enoch"} gives [2, 1, 0]. A null list throws.
            List<int> o = new List<int>(names.Count);
            for (int i = 0; i < LairNames.Length; i++)
            {
                // Every copy of a lair name is kept, grouped in LairNames order, with copies in
                // their input order.
                for (int j = 0; j < names.Count; j++) { if (names[j] == LairNames[i]) { o.Add(j); } }
            }
            for (int i = 0; i < names.Count; i++) { if (!IsLair(names[i])) { o.Add(i); } }
            return o.ToArray();
        }

        /// <summary>The sky-island spots of the chain, for the measure.</summary>
        public static List<SpacingSpot50> SkySpots(SkySpec45 spec)
        {
            List<SpacingSpot50> o = new List<SpacingSpot50>();
            if (spec == null) { return o; }
            for (int i = 0; i < spec.Count; i++)
            {
                float x, z, alt;
                // The out order is x, altitude, z. The altitude is dropped because spacing is
                // measured on the ground.
                SkyRing45.Position(spec, i, out x, out alt, out z);
                // Island names are 1-based: index 0 becomes "Sky island 1".
                o.Add(new SpacingSpot50(x, z, SpacingRole50.SkyIsland, "Sky island " +
                    (i + 1).ToString(CultureInfo.InvariantCulture)));
            }
            return o;
        }

        // ---------- the audit ----------

        /// <summary>One elder lair: its two sides and its two verdicts.</summary>
        public sealed class Row
        {
            /// <summary>The lair.</summary>
            public string Lair = "";
            /// <summary>Its gate copy.</summary>
            public string GateCopy = "";
            /// <summary>Position on the ground.</summary>
            public float X, Z;
            /// <summary>The nearest vanilla place.</summary>
            public SpacingSpot50 NearestVanilla;
            /// <summary>The nearest other Blóðætt place.</summary>
            public SpacingSpot50 NearestZenmenia;
            /// <summary>The first vanilla place found inside its limit.</summary>
            public SpacingSpot50 VanillaBlocker;
            /// <summary>True when any vanilla place is on the map.</summary>
            public bool HasVanilla;
            /// <summary>True when any other Blóðætt place is on the map.</summary>
            public bool HasZenmenia;
            /// <summary>m, the nearest vanilla place's limit.</summary>
            public float VanillaLimit;
            /// <summary>m, the nearest Blóðætt place's limit.</summary>
            public float ZenmeniaLimit;
            /// <summary>m, the blocking vanilla place's limit.</summary>
            public float VanillaBlockerLimit;
            /// <summary>True when a vanilla place is inside its limit.</summary>
            public bool VanillaFlag;
            /// <summary>True when the nearest Blóðætt place is inside its limit.</summary>
            public bool ZenmeniaFlag;
            /// <summary>True when either verdict is a problem.</summary>
            public bool Flagged { get { return VanillaFlag || ZenmeniaFlag; } }
            /// <summary>m, the distance to the nearest vanilla place (NaN when HasVanilla is false).</summary>
            public float VanillaDistance = float.NaN;
            /// <summary>m, the distance to the nearest other Blóðætt place (NaN when HasZenmenia is false).</summary>
            public float ZenmeniaDistance = float.NaN;
        }

        /// <summary>One placed lair and the distance to its two nearest spots.</summary>
        public static List<Row> Rows(IList<SpacingSpot50> all, LairSpacingSettings50 s)
        {
            List<Row> o = new List<Row>();
            if (all == null) { return o; }
            // A null settings object falls back to the defaults, so the audit still reports.
            s = s ?? new LairSpacingSettings50();
            for (int i = 0; i < all.Count; i++)
            {
                SpacingSpot50 p = all[i];
                if (p.Role != SpacingRole50.Lair) { continue; }
                Row r = new Row { Lair = p.Name, GateCopy = GateCopyOf(p.Name), X = p.X, Z = p.Z };
                // MaxValue is the starting point, so the first place of each kind always becomes
                // the nearest.
                float dv = float.MaxValue, db = float.MaxValue;
                for (int j = 0; j < all.Count; j++)
                {
                    // Only the lair's own entry is skipped. Another spot at the same position
                    // still counts at 0 m, as does another lair of the same name.
                    if (j == i) { continue; }
                    SpacingSpot50 q = all[j];
                    float d = (float)Math.Sqrt(D2(p.X, p.Z, q.X, q.Z));
                    if (IsVanilla(q.Role))
                    {
                        if (d < dv) { dv = d; r.NearestVanilla = q; r.HasVanilla = true; }
                    }
                    else if (IsZenmeniaRole(q.Role))
                    {
                        if (d < db) { db = d; r.NearestZenmenia = q; r.HasZenmenia = true; }
                    }
                }
                // When no place of a kind exists, the distance stays NaN, the limit stays 0 and
                // the flag stays false.
                if (r.HasVanilla)
                {
                    r.VanillaDistance = dv;
                    r.VanillaLimit = s.Limit(r.NearestVanilla.Role);
                    // Every vanilla place is tested against its own role's limit, not only the
                    // nearest, because limits differ by role. A fort nearer than a dungeon can
                    // pass while the dungeon is inside its larger limit.
                    for (int j = 0; j < all.Count; j++)
                    {
                        SpacingSpot50 q = all[j];
                        // The !VanillaFlag guard keeps the first blocker found in the order of
                        // all.
                        if (!r.VanillaFlag && IsVanilla(q.Role) && s.Limit(q.Role) > 0f
                            && D2(p.X, p.Z, q.X, q.Z) < s.Limit(q.Role) * s.Limit(q.Role))
                        {
                            r.VanillaFlag = true;
                            r.VanillaBlocker = q;
                            r.VanillaBlockerLimit = s.Limit(q.Role);
                        }
                    }
                }
                if (r.HasZenmenia)
                {
                    r.ZenmeniaDistance = db;
                    r.ZenmeniaLimit = s.Limit(r.NearestZenmenia.Role);
                    // Only the nearest Blóðætt place is judged, using the limit for its role.
                    r.ZenmeniaFlag = r.ZenmeniaLimit > 0f && db < r.ZenmeniaLimit;
                }
                o.Add(r);
            }
            // The output is sorted ordinally by lair name, so report order does not depend on
            // input order.
            o.Sort((x, y) => StringComparer.Ordinal.Compare(x.Lair, y.Lair));
            return o;
        }

        static string M(float v)
        {
            // Whole metres with the invariant culture, so the text does not change with the
            // machine's locale. NaN (no place of that kind) prints as "-".
            return float.IsNaN(v) ? "-" : v.ToString("0", CultureInfo.InvariantCulture) + " m";
        }
        static string P(float x, float z)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0}, {1:0})", x, z);
        }
        /// <summary>The structural word for one role.</summary>
        public static string RoleText(SpacingRole50 r)
        {
            switch (r)
            {
                case SpacingRole50.VanillaDungeon: return "dungeon";
                case SpacingRole50.VanillaFort: return "fort";
                case SpacingRole50.VanillaBossAltar: return "boss altar";
                case SpacingRole50.Lair: return "elder lair";
                case SpacingRole50.SkyIsland: return "sky island";
                case SpacingRole50.Zenmenia: return "Blóðætt place";
                default: return "place";
            }
        }

        /// <summary>The problem lines for the flagged lairs.</summary>
        public static List<string> ProblemTexts(IList<Row> rows)
        {
            List<string> o = new List<string>();
            foreach (Row r in rows ?? new List<Row>())
            {
                if (r.VanillaFlag)
                {
                    SpacingSpot50 b = r.VanillaBlocker;
                    // The distance is recomputed to the blocker, which need not be the nearest
                    // vanilla place that VanillaDistance measures.
                    float d = (float)Math.Sqrt(D2(r.X, r.Z, b.X, b.Z));
                    o.Add(r.Lair + " at " + P(r.X, r.Z) + " is " + M(d) + " from " + b.Name + " at "
                        + P(b.X, b.Z) + ", a vanilla " + RoleText(b.Role) + " (min " + M(r.VanillaBlockerLimit)
                        + ", [LairSpacing]).");
                }
                if (r.ZenmeniaFlag)
                {
                    o.Add(r.Lair + " at " + P(r.X, r.Z) + " is " + M(r.ZenmeniaDistance) + " from " + r.NearestZenmenia.Name
                        + " at " + P(r.NearestZenmenia.X, r.NearestZenmenia.Z) + " (min " + M(r.ZenmeniaLimit)
                        + ", [LairSpacing] FromZenmeniaPlaces).");
                }
            }
            return o;
        }

        /// <summary>The per-lair section of the export's markdown.</summary>
        public static string Markdown(IList<Row> rows, LairSpacingSettings50 s)
        {
            s = s ?? new LairSpacingSettings50();
            StringBuilder o = new StringBuilder();
            int flagged = 0;
            foreach (Row r in rows ?? new List<Row>()) { if (r.Flagged) { flagged++; } }
            o.Append("## ").Append(SectionTitle).Append("\n\n");
            // With no rows, only the "no lair" sentence is written and the table is left out.
            o.Append(rows == null || rows.Count == 0
                ? "No elder lair is placed in this world."
                : rows.Count + " elder lairs, " + flagged + " under the limit. Each lair (and its gate copy) keeps "
                    + M(s.FromDungeons) + " from vanilla dungeons, " + M(s.FromForts) + " from forts, "
                    + M(s.FromBossAltars) + " from boss altars and " + M(s.FromZenmenia) + " from every other Blóðætt place ([" + Section + "]). The map draws each lair's circle (white, red when flagged) and a green cross on its nearest vanilla place.");
            o.Append("\n\n");
            if (rows != null && rows.Count > 0)
            {
                o.Append("| Lair | Gate copy | At | Nearest vanilla | Distance | Nearest Blóðætt place | Distance | Flag |\n|---|---|---|---|---|---|---|---|\n");
                foreach (Row r in rows)
                {
                    o.Append("| ").Append(r.Lair).Append(" | ").Append(r.GateCopy).Append(" | ").Append(P(r.X, r.Z)).Append(" | ")
                     .Append(r.HasVanilla ? r.NearestVanilla.Name + " " + P(r.NearestVanilla.X, r.NearestVanilla.Z) : "none placed").Append(" | ")
                     .Append(M(r.VanillaDistance)).Append(" | ")
                     .Append(r.HasZenmenia ? r.NearestZenmenia.Name + " " + P(r.NearestZenmenia.X, r.NearestZenmenia.Z) : "none").Append(" | ")
                     .Append(M(r.ZenmeniaDistance)).Append(" | ").Append(r.Flagged ? "UNDER THE LIMIT" : "ok").Append(" |\n");
                }
                o.Append('\n');
            }
            return o.ToString();
        }

        /// <summary>The CSV text behind the markdown table, one row per lair.</summary>
        public static string Csv(IList<Row> rows)
        {
            // NaN becomes an empty CSV field, not "NaN".
            string F0(float v) { return float.IsNaN(v) ? "" : v.ToString("0", CultureInfo.InvariantCulture); }
            StringBuilder o = new StringBuilder();
            o.Append(CsvHeader).Append('\n');
            foreach (Row r in rows ?? new List<Row>())
            {
                // There are 15 fields, in the same order as CsvHeader. Keep the two in step.
                o.Append(WorldCheck44.CsvField(r.Lair, true)).Append(',')
                 .Append(WorldCheck44.CsvField(r.GateCopy, true)).Append(',')
                 .Append(F0(r.X)).Append(',').Append(F0(r.Z)).Append(',')
                 .Append(r.HasVanilla ? WorldCheck44.CsvField(r.NearestVanilla.Name, true) : "").Append(',')
                 .Append(r.HasVanilla ? F0(r.NearestVanilla.X) : "").Append(',')
                 .Append(r.HasVanilla ? F0(r.NearestVanilla.Z) : "").Append(',')
                 .Append(F0(r.VanillaDistance)).Append(',')
                 .Append(r.HasVanilla ? F0(r.VanillaLimit) : "").Append(',')
                 .Append(r.HasZenmenia ? WorldCheck44.CsvField(r.NearestZenmenia.Name, true) : "").Append(',')
                 .Append(r.HasZenmenia ? F0(r.NearestZenmenia.X) : "").Append(',')
                 .Append(r.HasZenmenia ? F0(r.NearestZenmenia.Z) : "").Append(',')
                 .Append(F0(r.ZenmeniaDistance)).Append(',')
                 .Append(r.HasZenmenia ? F0(r.ZenmeniaLimit) : "").Append(',')
                 .Append(r.Flagged ? "under" : "ok").Append('\n');
            }
            return o.ToString();
        }

        /// <summary>The order the three lairs are placed in: VG_Lair_Enoch, VG_Lair_Irad,
        /// VG_Lair_Zillah.</summary>
        public static readonly string[] LairNames = { "VG_Lair_Enoch", "VG_Lair_Irad", "VG_Lair_Zillah" };

        /// <summary>The subsection title.</summary>
        public const string SectionTitle = "Lair spacing";

        /// <summary>The named vanilla places with the structure that lives inside each of them; the
        /// places of role None are not covered.</summary>
        public static readonly VanillaPlace50[] Vanilla =
        {
            new VanillaPlace50("Crypt2", SpacingRole50.VanillaDungeon, "Burial chamber",
                "DungeonGenerator DG_ForestCrypt; Teleport into the interior (interior radius 21)"),
            new VanillaPlace50("Crypt3", SpacingRole50.VanillaDungeon, "Burial chamber",
                "DungeonGenerator DG_ForestCrypt; Teleport into the interior (interior radius 21)"),
            new VanillaPlace50("Crypt4", SpacingRole50.VanillaDungeon, "Burial chamber",
                "DungeonGenerator DG_ForestCrypt; Teleport into the interior (interior radius 21)"),
            new VanillaPlace50("SunkenCrypt4", SpacingRole50.VanillaDungeon, "Sunken crypt",
                "DungeonGenerator DG_SunkenCrypt; Teleport into the interior (interior radius 14)"),
            new VanillaPlace50("MountainCave02", SpacingRole50.VanillaDungeon, "Frost cave",
                "DungeonGenerator DG_Cave; Teleport into the interior (interior radius 32)"),
            new VanillaPlace50("AncientUpgradeStation", SpacingRole50.VanillaDungeon, "Forge of Potential cave",
                "a frost cave copy in _LocationList_MountainCaves; Teleport into the interior (interior radius 22)"),
            new VanillaPlace50("TrollCave02", SpacingRole50.VanillaDungeon, "Troll cave",
                "a cave: Teleport into the interior (interior radius 24)"),
            new VanillaPlace50("BearCave", SpacingRole50.VanillaDungeon, "Bear cave",
                "a cave: Teleport into the interior (interior radius 24)"),
            new VanillaPlace50("Mistlands_DvergrTownEntrance1", SpacingRole50.VanillaDungeon, "Infested mine",
                "DungeonGenerator DG_DvergrTown; Teleport into the interior (interior radius 32)"),
            new VanillaPlace50("Mistlands_DvergrTownEntrance2", SpacingRole50.VanillaDungeon, "Infested mine",
                "DungeonGenerator DG_DvergrTown; Teleport into the interior (interior radius 32)"),
            new VanillaPlace50("MorgenHole1", SpacingRole50.VanillaDungeon, "Ashlands putrid hole",
                "Ashlands dungeon: Teleport into the interior (interior radius 24)"),
            new VanillaPlace50("MorgenHole2", SpacingRole50.VanillaDungeon, "Ashlands putrid hole",
                "Ashlands dungeon: Teleport into the interior (interior radius 24)"),
            new VanillaPlace50("MorgenHole3", SpacingRole50.VanillaDungeon, "Ashlands putrid hole",
                "Ashlands dungeon: Teleport into the interior (interior radius 24)"),
            new VanillaPlace50("PlaceofMystery3", SpacingRole50.VanillaDungeon, "Ashlands place of mystery",
                "Ashlands: Teleport into the interior (interior radius 24)"),
            new VanillaPlace50("Hildir_crypt", SpacingRole50.VanillaDungeon, "Hildir's smouldering tomb",
                "DungeonGenerator DG_Hildir_ForestCrypt; Teleport into the interior (interior radius 21)"),
            new VanillaPlace50("Hildir_cave", SpacingRole50.VanillaDungeon, "Hildir's howling cavern",
                "DungeonGenerator DG_Hildir_Cave; Teleport into the interior (interior radius 32)"),
            new VanillaPlace50("CharredFortress", SpacingRole50.VanillaFort, "Charred Fortress",
                "the Ashlands fort (20 per world, prioritized)"),
            new VanillaPlace50("MorkBorg", SpacingRole50.VanillaFort, "Mörkhalla and its fort",
                "the Deep North fort over Mörkhalla: DungeonGenerator DG_MorkHalla, key gate Morkhalla_jotun_gate"),
            new VanillaPlace50("Hildir_plainsfortress", SpacingRole50.VanillaFort, "Hildir's sealed tower",
                "DungeonGenerator DG_Hildir_PlainsFortress (a fort)"),
            new VanillaPlace50("FortressRuins", SpacingRole50.VanillaFort, "Ashlands fortress ruins",
                "DungeonGenerator DG_FortressRuins (the ruined Ashlands forts)"),
            new VanillaPlace50("Eikthyrnir", SpacingRole50.VanillaBossAltar, "Eikthyr's altar",
                "the boss's summoning altar"),
            new VanillaPlace50("GDKing", SpacingRole50.VanillaBossAltar, "The Elder's altar",
                "the boss's summoning altar"),
            new VanillaPlace50("Bonemass", SpacingRole50.VanillaBossAltar, "Bonemass's altar",
                "the boss's summoning altar"),
            new VanillaPlace50("Dragonqueen", SpacingRole50.VanillaBossAltar, "Moder's altar",
                "the boss's summoning altar"),
            new VanillaPlace50("GoblinKing", SpacingRole50.VanillaBossAltar, "Yagluth's altar",
                "the boss's summoning altar"),
            new VanillaPlace50("Mistlands_DvergrBossEntrance1", SpacingRole50.VanillaBossAltar,
                "The Queen's dungeon (Seeker Queen)",
                "boss altar inside a dungeon: DungeonGenerator DG_DvergrBoss, interior radius 32"),
            new VanillaPlace50("FaderLocation", SpacingRole50.VanillaBossAltar, "Fader's altar",
                "the boss's summoning altar"),
            new VanillaPlace50("DN_Bossroom", SpacingRole50.VanillaBossAltar, "Deep North boss room",
                "the Deep North boss location (_LocationList_DeepNorth \"bosslocation\", interior radius 32)"),
            new VanillaPlace50("WoodVillage1", SpacingRole50.None, "Draugr village",
                "not covered: DG_MeadowsVillage lays out open-air houses, no interior"),
            new VanillaPlace50("WoodFarm1", SpacingRole50.None, "Farm",
                "not covered: DG_MeadowsFarm lays out open-air houses, no interior"),
            new VanillaPlace50("NorthVillage", SpacingRole50.None, "Deep North village",
                "not covered: DG_NorthVillage lays out open-air houses, no interior"),
            new VanillaPlace50("GoblinCamp2", SpacingRole50.None, "Fuling village",
                "not covered: DG_GoblinCamp lays out an open-air camp, no interior"),
            new VanillaPlace50("AshlandRuins", SpacingRole50.None, "Ashlands ruins",
                "not covered: open-air ruins (DG_AshlandRuins), no interior"),
            new VanillaPlace50("CharredRuins1", SpacingRole50.None, "Charred ruins",
                "not covered: open-air ruins, no interior"),
            new VanillaPlace50("PlaceofMystery1", SpacingRole50.None, "Ashlands place of mystery",
                "not covered: no interior radius, no DungeonGenerator"),
            new VanillaPlace50("PlaceofMystery2", SpacingRole50.None, "Ashlands place of mystery",
                "not covered: no interior radius, no DungeonGenerator"),
            new VanillaPlace50("TheHole01", SpacingRole50.None, "Deep North hole",
                "not covered: no interior radius in the location list (a surface pit)"),
            new VanillaPlace50("StoneTower1", SpacingRole50.None, "Fuling tower",
                "not covered: a ruin tower, no interior"),
            new VanillaPlace50("StoneTower3", SpacingRole50.None, "Fuling tower",
                "not covered: a ruin tower, no interior"),
            new VanillaPlace50("Mistlands_GuardTower1_new", SpacingRole50.None, "Dvergr tower",
                "not covered: an open-air Dvergr tower, no interior"),
            new VanillaPlace50("Vendor_BlackForest", SpacingRole50.None, "Haldor",
                "not covered: a trader camp"),
            new VanillaPlace50("Hildir_camp", SpacingRole50.None, "Hildir",
                "not covered: a trader camp"),
            new VanillaPlace50("BogWitch_Camp", SpacingRole50.None, "Bog Witch",
                "not covered: a trader camp"),
        };

        /// <summary>The named vanilla places with no dungeon inside: nothing to walk into, not covered.</summary>
        public static readonly string[] NoDungeonInside =
        {
            "TheHole01", "AshlandRuins", "CharredRuins1", "CharredRuins2", "CharredRuins3", "CharredRuins4",
            "PlaceofMystery1", "PlaceofMystery2",
        };
    }
}
