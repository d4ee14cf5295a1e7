using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village54;

namespace ZaltaVel.Logic.Village55
{
    /// <summary>
    /// P-VAMP-55 slice 4 — town daily life. The pure rules the server applies to
    /// a town: its life definition, how many named settlers it keeps, its work
    /// radius, which annexes lie outside its core, whether tribute applies and
    /// where the tribute chest stands on the square. No server and no Unity.
    /// </summary>
    public static class TownLife55_4
    {
        // ZDO keys of the town's heart and site.
        public const string KeyHeart = "vg_l554_heart";
        public const string KeySite = "vg_l554_site";

        public const int TownChains = 2;
        public const int MarketChains = 3;

        // The heart sits at the layout's centre.
        public const float HeartOffsetX = 0f;
        public const float HeartOffsetZ = 0f;

        /// <summary>
        /// The ring added to the layout radius to get the town's work area.
        /// </summary>
        public const float HuntRing = 50f;

        /// <summary>The square's part and its fire prefab — the tribute chest is
        /// offset from the fire.</summary>
        public const string SquarePart = "centre";
        public const string SquareFire = "fire_pit";

        // Offset of the tribute chest from the fire along X, in metres.
        public const float ChestFromFireX = 6f;

        /// <summary>Offset of the tribute chest from the fire along Z, in metres.</summary>
        public const float ChestFromFireZ = 6f;

        // Yaw of the tribute chest.
        public const float ChestYaw = 270f;

        /// <summary>
        /// True when the layout belongs to a settlement definition that is a town.
        /// </summary>
        public static bool IsTownLayout(string layout)
        {
            // A layout with no settlement definition is not a town.
            SettlementDef51R d = Settlements51R.ByLayout(layout);
            return d != null && d.Town;
        }

        /// <summary>
        /// The definition a town lives under: a copy of the layout's definition,
        /// with the given biome when one is passed, no seer and marked as a town.
        /// A layout that is not a town has no life at all.
        /// </summary>
        public static SettlementDef51R LifeDef(string layout, VillageBiome51? biome)
        {
            SettlementDef51R d = Settlements51R.ByLayout(layout);
            if (d == null || !d.Town)
            {
                return null;
            }
            // A fresh definition is built so that overriding biome, seer and town never changes
            // the entry held by Settlements51R.
            return new SettlementDef51R
            {
                Layout = d.Layout,
                Location = d.Location,
                Kind = d.Kind,
                Biome = biome ?? d.Biome,
                Seed = d.Seed,
                Settler = d.Settler,
                Settlers = d.Settlers,
                Seer = false,
                Town = true,
                CoreRadius = d.CoreRadius,
            };
        }

        /// <summary>How many named settlers a town keeps — one per bed, up to its
        /// full house.</summary>
        public static int SettlerTarget(VillageKind51 kind, int beds, TownLifeSettings55_4 s = null)
        {
            // Null settings fall back to the defaults, and they are clamped before use.
            s = (s ?? TownLifeSettings55_4.Defaults).Clamped();
            if (!s.Enabled)
            {
                return 0;
            }

            // Only market towns and VV towns keep settlers; any other kind gets 0. For example, a
            // VV town with 7 beds and TownSettlers 5 keeps 5, and negative beds give 0.
            int full = kind == VillageKind51.MarketTown ? s.MarketSettlers
                     : kind == VillageKind51.VvTown ? s.TownSettlers
                     : 0;
            return Math.Max(0, Math.Min(Math.Max(0, beds), full));
        }

        /// <summary>
        /// The work radius: the layout's own radius plus the hunt ring, never below
        /// the configured radius. A NaN layout radius counts as zero.
        /// </summary>
        public static float WorkArea(float layoutRadius, float configured)
        {
            // With a layout radius of 30 and a configured 60, the result is max(60, 30 + 50) = 80,
            // then clamped. A NaN layout radius gives at least the hunt ring before clamping.
            float layout = float.IsNaN(layoutRadius) ? 0f : layoutRadius;
            return Settle53_3.ClampRadius(Math.Max(Settle53_3.ClampRadius(configured), layout + HuntRing));
        }

        /// <summary>
        /// Whether an annex lies outside the core radius. Without a core radius
        /// (NaN) every annex is outside.
        /// </summary>
        public static bool OutsideCore(AnnexSite53_3 s, float coreRadius)
        {
            // A null site is never outside. The test is strict, so an annex exactly on the core
            // radius counts as inside, the same as InCore's <= test.
            return s != null && (float.IsNaN(coreRadius) || s.Box().DistanceToOrigin() > coreRadius);
        }

        /// <summary>
        /// A town's annexes outside its core.
        /// </summary>
        public static List<AnnexSite53_3> TownAnnexSites(IEnumerable<AnnexSite53_3> sites, float coreRadius)
        {
            // Null sites give an empty list.
            return (sites ?? Enumerable.Empty<AnnexSite53_3>()).Where(s => OutsideCore(s, coreRadius)).ToList();
        }

        /// <summary>
        /// A town with town life fills every plot.
        /// </summary>
        public static bool FullHouses(bool townLife)
        {
            return townLife;
        }

        /// <summary>
        /// Whether tribute applies to a place of this kind: every kind the base
        /// tribute rule covers, and a town that has town life.
        /// </summary>
        public static bool TributeApplies(PlaceKind43 kind, bool townLife)
        {
            return Tribute54_4.AppliesTo(kind)
                || (kind == PlaceKind43.VvTown && townLife);
        }

        // ==================================================================
        // Tribute & the chest on the square
        // ==================================================================

        /// <summary>
        /// The active chain of each house in the layout whose plot has a source
        /// (not empty and not "none"), one entry per plot.
        /// </summary>
        public static List<KeyValuePair<string, string>> BuiltChains(
            LayoutFile47 layout, IDictionary<string, string> sources, VillageBiome51 biome, ChainSettings54_5 settings = null)
        {
            List<KeyValuePair<string, string>> have = new List<KeyValuePair<string, string>>();
            foreach (BpHouse51R h in VillageRealise51R.Houses(layout, null))
            {
                // Plots missing from sources, empty or "none" are skipped, and null sources give
                // an empty list.
                if (sources == null || !sources.TryGetValue(h.Plot, out string src) || string.IsNullOrEmpty(src) || src == "none")
                {
                    continue;
                }

                string chain = Workshops54_5.ActiveChain(h, biome, settings);
                // Only the first chain found for a plot is kept; later houses on the same plot are
                // ignored.
                if (chain != null && !have.Any(x => x.Key == h.Plot))
                {
                    have.Add(new KeyValuePair<string, string>(h.Plot, chain));
                }
            }
            return have;
        }

        public static bool IsTributeChest(LayoutMarker47 m)
        {
            // Must match the type and data AddTributeChest writes, or the idempotence check in
            // AddTributeChest fails and a second chest is added.
            return m != null && m.Type == "chest" && m.Data == "VG_LootChest58";
        }

        /// <summary>
        /// The town's tribute chest marker in the layout, if any.
        /// </summary>
        public static LayoutMarker47 TributeChest(LayoutFile47 l)
        {
            return l == null ? null : l.Markers.FirstOrDefault(IsTributeChest);
        }

        /// <summary>
        /// Add the town's tribute chest marker beside the square's fire, facing
        /// the fire, and note it in the layout. Idempotent: a layout that already
        /// carries one is left alone; a layout without a square fire gets none.
        /// </summary>
        public static void AddTributeChest(SettlementDef51R d, LayoutFile47 l)
        {
            // Returning on an existing chest marker is what makes repeated calls add only one
            // chest.
            if (d == null || !d.Town || l == null || l.Markers.Any(IsTributeChest))
            {
                return;
            }

            // The square's fire: part "centre", prefab the vanilla fire pit.
            LayoutPiece47 fire = l.Pieces.FirstOrDefault(p => p.Part == SquarePart && p.Prefab == SquareFire);
            // A fire without exactly three coordinates gets no chest.
            if (fire == null || fire.Pos == null || fire.Pos.Length != 3)
            {
                return;
            }

            l.Markers.Add(new LayoutMarker47
            {
                Type = "chest",
                Pos = new[] { R2(fire.Pos[0] + ChestFromFireX), fire.Pos[1], R2(fire.Pos[2] + ChestFromFireZ) },
                Rot = new[] { 0f, ChestYaw, 0f },
                Data = "VG_LootChest58",
            });
            // F formats the offsets with the invariant culture, so the note reads "6 m" on every
            // machine.
            l.Notes.Add("P-VAMP-55 4: the tribute chest (VG_LootChest58) stands on the square " + F(ChestFromFireX) + " m east and "
                + F(ChestFromFireZ) + " m toward the core from its fire, hasp to the fire. The server places it only when Bloodreavers take the town (Blóðætt's village life in the town: its heart at the site marker).");
        }

        /// <summary>Distance of a local (x,z) from the layout's centre.</summary>
        public static float FromCentre(float x, float z)
        {
            // Only X and Z count; height is ignored.
            return (float)Math.Sqrt((x * x) + (z * z));
        }

        /// <summary>
        /// Everything the layout plans inside the core radius, so each hit can be
        /// logged. Markers of type "flatten" and "street" are not findings.
        /// </summary>
        public static List<string> InCore(LayoutFile47 l, float coreRadius)
        {
            List<string> hit = new List<string>();
            if (l == null || float.IsNaN(coreRadius))
            {
                return hit;
            }

            foreach (LayoutPiece47 p in l.Pieces)
            {
                // Pieces without three coordinates are skipped. The boundary is inclusive: a piece
                // exactly on the radius is a hit.
                if (p.Pos != null && p.Pos.Length == 3 && FromCentre(p.Pos[0], p.Pos[2]) <= coreRadius)
                {
                    hit.Add("piece " + p.Prefab + " (" + p.Part + ")");
                }
            }

            foreach (LayoutMarker47 m in l.Markers)
            {
                // Ground shaping and street markers may lie in the core without being reported.
                if (m.Type == "flatten" || m.Type == "street")
                {
                    continue;
                }

                if (m.Pos != null && m.Pos.Length == 3 && FromCentre(m.Pos[0], m.Pos[2]) <= coreRadius)
                {
                    hit.Add("marker " + m.Type + " " + m.Data);
                }
            }

            return hit;
        }

        public static bool IsVikingsVillagePrefab(string prefab)
        {
            // The test is ordinal and case-sensitive, so "vv_" does not match.
            return prefab != null && prefab.StartsWith("VV_", StringComparison.Ordinal);
        }

        private static float R2(float v)
        {
            return (float)Math.Round(v, 2);
        }

        private static string F(float v)
        {
            // Gives at most two decimals with a point in any culture: 6 gives "6" and 1.5 gives
            // "1.5".
            return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Holds the same strings as KeyHeart and KeySite; change both together.
        /// </summary>
        public static readonly string[] ZdoKeys = new[] { "vg_l554_heart", "vg_l554_site" };
    }
}
