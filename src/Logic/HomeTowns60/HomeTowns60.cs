using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Spawn60;

namespace ZaltaVel.Logic.HomeTowns60
{
    /// <summary>
    /// P-VAMP-60: one home town per player race, each a vsvillage with six thralls and a Seer,
    /// each with its own clan, and each a spawn point for new players of that race.
    /// A site is checked for its biome first, then for its rule of where the race lives inside
    /// the biome; after many refused sites the rule is widened and finally dropped.
    /// The spawn spot is marked by a post with a sign on the centre of the town's layout.
    /// </summary>
    public static class HomeTowns60
    {
        /// <summary>Section [HomeTowns] (max_radius and the per-town decor).</summary>
        public const string Section = "HomeTowns";

        /// <summary>Config group of this file.</summary>
        public const string Group = "vg_hometowns";

        /// <summary>Location name prefix: VG_HomeTown_&lt;Name&gt;.</summary>
        public const string LocationPrefix = "VG_HomeTown_";

        /// <summary>Layout name prefix: home-town-&lt;name&gt;.</summary>
        public const string LayoutPrefix = "home-town-";

        /// <summary>The start location, placed before the home towns.</summary>
        public const string StartTemple = "StartTemple";

        /// <summary>Size of each distance band the distances run between, metres (centre to home town).</summary>
        public const float DefaultSpacing = 400f;
        /// <summary>Smallest inner band limit, metres.</summary>
        public const float MinBand = 200f;
        /// <summary>Largest outer band limit, metres.</summary>
        public const float MaxBand = 5000f;
        /// <summary>Smallest width of a band, metres.</summary>
        public const float MinBandWidth = 200f;
        /// <summary>After this many refused sites the rule radius is doubled.</summary>
        public const int RelaxWideAfter = 3000;
        /// <summary>After this many refused sites the rule is no longer checked, only the biome.</summary>
        public const int RelaxOffAfter = 8000;

        /// <summary>The four race home towns: Midgard (Human, inner Meadows), Nidavellir (Dvergar, Black Forest at a mountain's foot), Greenwood (Trenta, Black Forest at the Meadows' edge), Alfheim (Alfar, Meadows by the water).</summary>
        public static readonly HomeTownDef60[] Defs =
        {
            new HomeTownDef60 { Index = 0, Town = "midgard",    Clan = "Midgard",   Race = "Human", Biome = "Meadows",     Style = VillageBiome51.Meadows,      Rule = HomeTownRule60.InnerMeadows, BiomeArea = "Median", DefaultMinDistance = 300f,  DefaultMaxDistance = 1000f, MinAltitude = 3f,  MaxAltitude = 40f, MaxTerrainDelta = 6f, Seed = 6001, RuleRadius = 100f },
            new HomeTownDef60 { Index = 1, Town = "nidavellir", Clan = "Nidavellir", Race = "Dvergar", Biome = "BlackForest", Style = VillageBiome51.Mistlands,  Rule = HomeTownRule60.MountainFoot, DefaultMinDistance = 600f,  DefaultMaxDistance = 2000f, MinAltitude = 8f,  MaxAltitude = 60f, MaxTerrainDelta = 8f, Seed = 6002, RuleRadius = 250f },
            new HomeTownDef60 { Index = 2, Town = "greenwood",  Clan = "Greenwood",  Race = "Trenta", Biome = "BlackForest", Style = VillageBiome51.BlackForest, Rule = HomeTownRule60.ForestEdge,  DefaultMinDistance = 500f,  DefaultMaxDistance = 1500f, MinAltitude = 3f,  MaxAltitude = 50f, MaxTerrainDelta = 6f, Seed = 6003, RuleRadius = 150f },
            new HomeTownDef60 { Index = 3, Town = "alfheim",    Clan = "Alfheim",    Race = "Alfar",  Biome = "Meadows",     Style = VillageBiome51.Plains,       Rule = HomeTownRule60.MeadowsShore, DefaultMinDistance = 300f,  DefaultMaxDistance = 1200f, MinAltitude = 2f,  MaxAltitude = 30f, MaxTerrainDelta = 6f, Seed = 6006, RuleRadius = 150f },
        };

        /// <summary>Thralls a new home town begins with: the vsvillage's six.</summary>
        public const int Settlers = 6;
        /// <summary>Part the spawn spot pieces carry.</summary>
        public const string SpawnPart = "spawn-spot";
        /// <summary>The post of the spawn spot.</summary>
        public const string PolePrefab = "wood_pole2";
        /// <summary>The sign of the spawn spot.</summary>
        public const string SignPrefab = "sign";
        /// <summary>Distance of the spawn spot in front of the sign, metres.</summary>
        public const float SpotInFront = 1.5f;
        /// <summary>Its sign's height above the ground, metres.</summary>
        public const float SignHeight = 1.5f;
        /// <summary>Clearance kept round the spawn spot, metres.</summary>
        public const float SpotClearance = 1.5f;
        /// <summary>A piece whose top is at or below this height is paving, not an obstacle.</summary>
        public const float FlatTop = 0.1f;

        /// <summary>The command word: '@vgworld hometown'.</summary>
        public const string CommandWord = "hometown";
        /// <summary>Markdown section title.</summary>
        public const string SectionTitle = "Home towns";
        /// <summary>Exported-spot sheet name suffix: &lt;world&gt;.vg_hometowns.csv.</summary>
        public const string CsvSuffix = ".vg_hometowns.csv";

        /// <summary>
        /// Every lookup below compares against Location and Layout, so both are filled here, before
        /// any member of the class is used.
        /// </summary>
        static HomeTowns60()
        {
            // Location and layout names follow from the town name.
            foreach (HomeTownDef60 c in Defs)
            {
                c.Location = Spawn60Contract.LocationName(c.Town);
                c.Layout = LayoutPrefix + c.Town;
            }
        }

        /// <summary>Location names: VG_HomeTown_&lt;Town&gt;.</summary>
        public static IEnumerable<string> Locations { get { return Defs.Select(d => d.Location); } }
        /// <summary>Layout names: home-town-&lt;town&gt;.</summary>
        public static IEnumerable<string> LayoutNames { get { return Defs.Select(d => d.Layout); } }

        /// <summary>True when location is a home town.</summary>
        public static bool IsHomeTown(string location) { return DefOfLocation(location) != null; }

        /// <summary>The home town a location is, or null.</summary>
        public static HomeTownDef60 DefOfLocation(string location)
        {
            // The ordinal prefix test turns away most other locations without scanning Defs. Null
            // or empty gives null, and case must match exactly.
            return !string.IsNullOrEmpty(location) && location.StartsWith(LocationPrefix, StringComparison.Ordinal)
                ? Defs.FirstOrDefault(d => d.Location == location) : null;
        }

        /// <summary>The home town a place belongs to: the home town itself, or Nidavellir for Nidavellir's gate.</summary>
        public static HomeTownDef60 DefOfPlace(string location)
        {
            // The gate resolves through the literal Nidavellir location name. If no def carries
            // that exact name, the gate belongs to no town.
            return location == "VG_Nidavellir_Gate"
                ? DefOfLocation("VG_HomeTown_Nidavellir") : DefOfLocation(location);
        }

        /// <summary>True when a race spawns at location (a home town, or Nidavellir's gate).</summary>
        public static bool IsHomeTownPlace(string location) { return DefOfPlace(location) != null; }

        /// <summary>The home town a town name is (case-insensitive), or null: greenwood, midgard, ….</summary>
        public static HomeTownDef60 DefOfTown(string town)
        {
            // A null town gives null. Matching ignores case, so "Midgard" and "midgard" find the
            // same def.
            return town == null ? null : Defs.FirstOrDefault(d => string.Equals(d.Town, town, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The home town a layout name is, or null: home-town-greenwood, ….</summary>
        public static HomeTownDef60 DefOfLayout(string layout)
        {
            return layout == null ? null : Defs.FirstOrDefault(d => d.Layout == layout);
        }

        /// <summary>The home town a Settlements43 entry is, or null.</summary>
        public static HomeTownDef60 DefOf(SettlementDef51R d) { return d == null ? null : DefOfLayout(d.Layout); }

        /// <summary>The home towns as Settlements43 entries (vsvillage plan), each with its Seer.</summary>
        public static IEnumerable<SettlementDef51R> SettlementDefs()
        {
            foreach (HomeTownDef60 d in Defs)
            {
                // Layout and Location are built the same way as in the static constructor, so
                // DefOf finds these entries again through DefOfLayout.
                yield return new SettlementDef51R
                {
                    Layout = LayoutPrefix + d.Town, Location = Spawn60Contract.LocationName(d.Town),
                    Kind = VillageKind51.VsVillage, Biome = d.Style, Seed = d.Seed,
                    Settler = SettlerLooks72.SettlerOf(d.Race), Settlers = Settlers,
                    // Each home town has its own Seer (P-VAMP-60), her look is her race's.
                    Seer = true, SeerPrefab = RaceLooks73.SeerOf(d.Race)
                };
            }
        }

        /// <summary>Order to place the named locations in, as indices into names: StartTemple first, then each home town (Nidavellir's gate right before Nidavellir), then every other place.</summary>
        public static int[] PlaceOrder(IList<string> names)
        {
            // Every index whose name matches is added, so duplicate names keep all their indices.
            // The result covers each index at most once.
            List<int> order = new List<int>(names.Count);
            string shell = "VG_Nidavellir_Gate";
            // Example: ["X", midgard's location, "StartTemple"] gives [2, 1, 0].
            for (int i = 0; i < names.Count; i++) if (names[i] == StartTemple) order.Add(i);
            foreach (HomeTownDef60 d in Defs)
            {
                // The gate is added just before Nidavellir, so the gate is placed first.
                if (d.Location == "VG_HomeTown_Nidavellir")
                    for (int i = 0; i < names.Count; i++) if (names[i] == shell) order.Add(i);
                for (int i = 0; i < names.Count; i++) if (names[i] == d.Location) order.Add(i);
            }
            for (int i = 0; i < names.Count; i++)
            {
                // Remaining places keep their original relative order. A name that has the prefix
                // but no def is not a home town here, so it lands in this tail.
                if (names[i] != StartTemple && !IsHomeTown(names[i]) && names[i] != shell) order.Add(i);
            }
            return order.ToArray();
        }

        /// <summary>A band's limits within the world's edges and in order: a NaN limit gets a default, the inner limit is held inside [MinBand, MaxBand - MinBandWidth], and the outer is at least MinBandWidth beyond the inner and at most MaxBand unless the inner needs more.</summary>
        public static void ClampBand(float min, float max, out float cMin, out float cMax)
        {
            // Order matters: a NaN max takes its default from the already-defaulted min, so NaN
            // and NaN give 200 to 400.
            if (float.IsNaN(min)) min = MinBand;
            if (float.IsNaN(max)) max = min + MinBand;
            // Examples: (100, 150) gives 200 to 400. (4900, 6000) gives 4800 to 5000. (300, 1000)
            // stays unchanged.
            cMin = Math.Max(MinBand, Math.Min(MaxBand - MinBandWidth, min));
            cMax = Math.Max(cMin + MinBandWidth, Math.Min(MaxBand, max));
        }

        /// <summary>True when (x,z) is inside the inclusive band [min, max].</summary>
        public static bool InBand(float x, float z, float min, float max)
        {
            // Done in double so large coordinates lose no precision in the squares. Example: (300,
            // 400) is 500 m.
            double d = Math.Sqrt((double)x * x + (double)z * z);
            // The 0.01 m slack lets a distance rounded onto a band edge still count as inside.
            return d >= min - 0.01 && d <= max + 0.01;
        }

        /// <summary>0: the configured rule radius; 1: wide (refused RelaxWideAfter or more times); 2: off (refused RelaxOffAfter or more times). The biome check applies at every stage.</summary>
        public static int RelaxStage(int refused) { return refused >= RelaxOffAfter ? 2 : (refused >= RelaxWideAfter ? 1 : 0); }

        /// <summary>Null when the site is in the right biome and fits its rule at this relax stage (wide doubles the radius, off stops checking the rule at all); otherwise a short refusal reason. altitudeAt may be null: water is then not checked.</summary>
        public static string SiteRefusal(HomeTownDef60 d, float x, float z, int stage,
                                         Func<float, float, string> biomeAt, Func<float, float, float> altitudeAt)
        {
            // Without a def or a biome source nothing can be checked, so the site is accepted
            // rather than refused.
            if (d == null || biomeAt == null) return null;
            // The biome test runs at every stage, even with the rule dropped.
            if (!string.Equals(biomeAt(x, z), d.Biome, StringComparison.Ordinal)) return "not " + d.Biome;
            if (stage >= 2) return null;
            // Example: RuleRadius 150 gives rings at 75 and 150 m. When wide, the rings are at 150
            // and 300 m.
            float radius = d.RuleRadius * (stage == 1 ? 2f : 1f);
            bool near = false;
            // Two rings, at half and at the full radius, 16 bearings each.
            for (int ring = 1; ring <= 2; ring++)
            {
                float dist = radius * ring / 2f;
                for (int i = 0; i < 16; i++)
                {
                    // 16 bearings, 22.5° apart. Bearing 0 points along +z because sin feeds x and
                    // cos feeds z.
                    double b = i * Math.PI / 8.0;
                    float tx = x + (float)(Math.Sin(b) * dist), tz = z + (float)(Math.Cos(b) * dist);
                    string life = biomeAt(tx, tz);
                    switch (d.Rule)
                    {
                        // InnerMeadows is the only all-samples rule. The first sample that is not
                        // Meadows, or is below 0 altitude, refuses the site.
                        case HomeTownRule60.InnerMeadows:
                            if (life != "Meadows") return "not inner Meadows";
                            if (altitudeAt != null && altitudeAt(tx, tz) < 0f) return "water near";
                            break;
                        case HomeTownRule60.MountainFoot:
                            if (life == "Mountain") { near = true; continue; }
                            break;
                        case HomeTownRule60.ForestEdge:
                            if (life == "Meadows") { near = true; continue; }
                            break;
                        case HomeTownRule60.MeadowsShore:
                            // Without altitudeAt no water is ever found, so a MeadowsShore site is
                            // refused until stage 2.
                            if (altitudeAt != null && altitudeAt(tx, tz) < 0f) near = true;
                            break;
                    }
                }
            }
            // An InnerMeadows site that gets this far passed all 32 samples. The other rules need
            // at least one sample that sets near.
            if (d.Rule == HomeTownRule60.InnerMeadows || near) return null;
            switch (d.Rule)
            {
                case HomeTownRule60.MountainFoot: return "no mountain near";
                case HomeTownRule60.ForestEdge:   return "no Meadows near";
                // Only MeadowsShore reaches the default.
                default:                          return "no water near";
            }
        }

        /// <summary>True when a village site placed at (x,z) would stand within guardDistance of a home town.</summary>
        public static bool RefuseNearHomeTown(string placing, float x, float z, IList<GuardSpot43b> homeTowns, float guardDistance)
        {
            // Only VG_VillageSite placements are guarded. The negated comparison also turns a NaN
            // distance into no guard.
            if (placing == null || !placing.StartsWith("VG_VillageSite", StringComparison.Ordinal)
                || homeTowns == null || !(guardDistance > 0f)) return false;
            // Comparing squared distances avoids a square root. The test is strict, so a site
            // exactly at guardDistance is allowed.
            float limit = guardDistance * guardDistance;
            foreach (GuardSpot43b h in homeTowns)
            {
                if (h.Kind != GuardTarget43b.HomeTown) continue;
                float dx = h.X - x, dz = h.Z - z;
                if (dx * dx + dz * dz < limit) return true;
            }
            return false;
        }

        /// <summary>False for a home town: no other place takes it over.</summary>
        public static bool CanBeTakenOver(PlaceKind43 kind) { return kind != PlaceKind43.HomeTown; }

        /// <summary>True when a home town whose anchor still stands has no one living in it, so it is given its people and its Seer back.</summary>
        public static bool ShouldRepopulate(PlaceKind43 kind, bool anchorExists, int livingPeople)
        {
            // A count at or below zero counts as empty, so a stray negative count still triggers
            // repopulation.
            return kind == PlaceKind43.HomeTown && anchorExists && livingPeople <= 0;
        }

        /// <summary>How many people to bring back to a home town with <paramref name="living"/> in it, aiming at <paramref name="target"/> but never fewer than Settlers (0 when there are at least that many).</summary>
        public static int RepopulateCount(int living, int target)
        {
            // A negative living counts as 0. Examples: (2, 4) gives 4, (-1, 0) gives 6, (10, 4)
            // gives 0.
            return Math.Max(0, Math.Max(Settlers, target) - Math.Max(0, living));
        }

        /// <summary>The spawn spot of a home town, from its village layout: SpotInFront metres in front of the spawn-spot sign, along its own rotation; y is always 0.</summary>
        public static bool SpawnSpot(LayoutFile47 l, out float x, out float y, out float z)
        {
            x = y = z = 0f;
            // Only the first sign that carries the spawn-spot part is used.
            LayoutPiece47 s = l == null ? null : l.Pieces.FirstOrDefault(p => p.Prefab == SignPrefab && p.Part == SpawnPart);
            if (s == null || s.Pos == null || s.Pos.Length != 3) return false;
            // Without a y rotation the sign is taken as unturned.
            float rotY = s.Rot != null && s.Rot.Length > 1 ? s.Rot[1] : 0f;
            PieceVec o = KitMath.Rot(new PieceVec(0f, 0f, SpotInFront), rotY);        // layout-time: away from the sign's back, whatever the site's turn is
            // Rounded to 2 decimals with Math.Round, which rounds an exact half to even.
            x = R2(s.Pos[0] + o.X);
            y = 0f;
            z = R2(s.Pos[2] + o.Z);
            return true;
        }

        /// <summary>Converts a layout position to the world's: the location's position plus the layout offset <paramref name="lx"/>, <paramref name="lz"/>.</summary>
        public static void ToWorld(float locX, float locZ, float lx, float lz, out float wx, out float wz)
        {
            // The offset is added as is; no turn of the location is applied.
            wx = locX + lx;
            wz = locZ + lz;
        }

        /// <summary>Adds the home town's signpost (post and sign, part spawn-spot) onto the centre of its layout. Returns false when the layout is not a home town's, already has a spawn-spot piece, or the centre has no clear place for it.</summary>
        public static bool AddSignpost(SettlementDef51R d, VillagePlan51 plan, LayoutFile47 l, Catalogue cat)
        {
            // A layout that already has any spawn-spot piece is left alone, so a second call adds
            // nothing.
            if (DefOf(d) == null || plan == null || l == null || cat == null
                || l.Pieces.Any(p => p.Part == SpawnPart)) return false;
            KitRect c = plan.Centre;
            PieceBox post = cat.Get(PolePrefab).Bounds, sign = cat.Get(SignPrefab).Bounds;
            // Example: post Max.Z 0.1 and sign Min.Z -0.05 give d2 = 1.5 + 0.05 + 0.1 = 1.65 m
            // between the spot and the post.
            float postReach = post.Max.Z, signBack = -sign.Min.Z;            // .max.z of the post, -(.min.z) of the sign
            // Obstacles are gathered once, before the signpost is written, so its own pieces never
            // block the search.
            List<Blocker> blockers = Blockers(l, cat);
            // Candidate spots on a 0.5 m grid, 1.5 m inside the centre's edges, nearest the centre first; for each, the post
            // goes behind the sign on the first of four turns that keeps it inside the centre and clear of everything else.
            PieceVec[] turns = { new PieceVec(0f, 0f, 1f), new PieceVec(1f, 0f, 0f), new PieceVec(0f, 0f, -1f), new PieceVec(-1f, 0f, 0f) };
            List<PieceVec> cands = new List<PieceVec>();
            // The 1e-3 slack keeps float steps from dropping the last row. A centre narrower than
            // 3 m yields no candidate, and the method returns false.
            for (float x = c.X0 + 1.5f; x <= c.X1 - 1.5f + 1e-3f; x += 0.5f)
                for (float z = c.Z0 + 1.5f; z <= c.Z1 - 1.5f + 1e-3f; z += 0.5f)
                    cands.Add(new PieceVec(x, 0f, z));
            // The X and Z tie-breaks make the chosen spot the same on every run for the same
            // layout.
            foreach (PieceVec spot in cands.OrderBy(s => (s.X - c.CentreX) * (s.X - c.CentreX) + (s.Z - c.CentreZ) * (s.Z - c.CentreZ)).ThenBy(s => s.X).ThenBy(s => s.Z))
            {
                if (!Clear(spot, 0.3f, blockers)) continue;
                foreach (PieceVec turn in turns)
                {
                    // The post stands d2 behind the spot, against the turn, so the sign's face
                    // looks toward the spot.
                    float d2 = SpotInFront + signBack + postReach;
                    PieceVec anchorPos = new PieceVec(spot.X - turn.X * d2, 0f, spot.Z - turn.Z * d2);
                    // The post must stay 0.5 m inside the centre's edges.
                    if (anchorPos.X < c.X0 + 0.5f || anchorPos.X > c.X1 - 0.5f || anchorPos.Z < c.Z0 + 0.5f || anchorPos.Z > c.Z1 - 0.5f) continue;
                    if (!Clear(anchorPos, 0.7f, blockers)) continue;
                    Kit k = new Kit(cat, null) { Part = SpawnPart };
                    PlacedPiece pole = k.Prop(PolePrefab, anchorPos, 0f, "prop");
                    float sturn = KitMath.YawOfForward(turn);
                    // The sign starts at the post's front face, raised to SignHeight.
                    PieceVec sign0 = new PieceVec(anchorPos.X + turn.X * postReach, SignHeight, anchorPos.Z + turn.Z * postReach);
                    // The sign is anchored at its back (-signBack on z), so its back meets the
                    // post's face.
                    PlacedPiece sgn = k.PlaceAnchored(SignPrefab, sturn, new PieceVec(0f, 0f, -signBack), sign0, "prop", "signpost", -1);
                    k.AllowOverlap(pole, sgn, "the sign hangs on the pole's face");                  // contact, not intrusion
                    k.Result.WriteTo(l);
                    l.Notes.Add("P-VAMP-60 towns: the signpost (wood_pole2 and a sign named after the town at run time, part spawn-spot) stands on the centre; the spawn spot is "
                        + F(SpotInFront) + " m in front of the sign at (" + F(R2(spot.X)) + ", " + F(R2(spot.Z)) + "), where a new " + DefOf(d).Race + " player of the race clan "
                        + DefOf(d).Clan + " appears.");
                    return true;
                }
            }
            return false;
        }

        // The obstacles of a layout for Clear and SpotClearOf: each piece as a circle of its bounds' radius, each marker as a 1 m circle.
        private struct Blocker { public float X, Z, R; }
        private static List<Blocker> Blockers(LayoutFile47 l, Catalogue cat)
        {
            List<Blocker> o = new List<Blocker>();
            foreach (LayoutPiece47 p in l.Pieces)
            {
                // A prefab missing from the catalogue counts as a 0.5 m obstacle and is never
                // treated as paving.
                float r = 0.5f; PieceInfo pi; if (cat.TryGet(p.Prefab, out pi))
                {
                    PieceBox b = pi.Bounds;
                    // A piece whose top is at or below FlatTop is paving, not an obstacle.
                    if (p.Pos[1] + b.Max.Y <= FlatTop) continue;
                    float xr = Math.Max(Math.Abs(b.Min.X), Math.Abs(b.Max.X)), zr = Math.Max(Math.Abs(b.Min.Z), Math.Abs(b.Max.Z));
                    // The bounds' farthest x and z give a circle that covers the footprint at any
                    // yaw. Example: xr 1, zr 2 give r ≈ 2.24.
                    r = (float)Math.Sqrt((double)(xr * xr + zr * zr));
                }
                o.Add(new Blocker { X = p.Pos[0], Z = p.Pos[2], R = r });
            }
            foreach (LayoutMarker47 m in l.Markers)
            {
                // Flatten, street and bp-house markers are not obstacles.
                if (m.Type == "flatten" || m.Type == "street" || m.Type == "bp-house") continue;
                // A marker without a position adds no obstacle.
                if (m.Pos != null) o.Add(new Blocker { X = m.Pos[0], Z = m.Pos[2], R = 1f });
            }
            return o;
        }

        // True when a circle of myRadius at 'at' keeps SpotClearance metres off every obstacle.
        private static bool Clear(PieceVec at, float myRadius, List<Blocker> blockers)
        {
            foreach (Blocker o in blockers)
            { float dx = o.X - at.X, dz = o.Z - at.Z, lim = o.R + myRadius + SpotClearance; if (dx * dx + dz * dz < lim * lim) return false; }
            return true;
        }

        /// <summary>True when (x,z) keeps <paramref name="clearance"/> metres off every piece and marker of the layout <paramref name="other"/> (true when there is no layout).</summary>
        public static bool SpotClearOf(LayoutFile47 other, Catalogue cat, float x, float z, float clearance)
        {
            if (other == null) return true;
            // Unlike Clear, the caller's clearance replaces both SpotClearance and any radius of
            // its own.
            foreach (Blocker o in Blockers(other, cat))
            { float dx = o.X - x, dz = o.Z - z, lim = o.R + clearance; if (dx * dx + dz * dz < lim * lim) return false; }
            return true;
        }

        /// <summary>The subcommand words. tp takes one town word; under Nidavellir it may take a second, where to go there.</summary>
        public enum Command60 { Usage, List, Tp }

        /// <summary>'list' or 'tp &lt;town&gt;'; out the home town the tp is for.</summary>
        public static Command60 Parse(string[] a, out HomeTownDef60 town)
        {
            string where;
            // The second word, if any, is discarded.
            return Parse(a, out town, out where);
        }

        /// <summary>'list' or 'tp &lt;town&gt;' (Nidavellir alone takes a second word, 'tp nidavellir &lt;where&gt;'); out the home town the tp is for, and the second word in <paramref name="where"/> (lower-cased; null when there is none).</summary>
        public static Command60 Parse(string[] a, out HomeTownDef60 town, out string where)
        {
            town = null; where = null;
            // a[0] is not read. The subcommand is a[1].
            if (a == null || a.Length < 2) return Command60.Usage;
            string head = (a[1] ?? "").ToLowerInvariant();
            // 'list' takes no further word.
            if (head == "list" && a.Length == 2) return Command60.List;
            if (head == "tp" && (a.Length == 3 || a.Length == 4))
            {
                town = DefOfTown(a[2]);
                if (town != null && a.Length == 4)
                {
                    // An extra word after any other town makes the whole command Usage.
                    if (town.Location != "VG_HomeTown_Nidavellir") { town = null; return Command60.Usage; }    // only Nidavellir has more than one place to go
                    where = (a[3] ?? "").ToLowerInvariant();
                }
                // An unknown town word gives Usage.
                return town != null ? Command60.Tp : Command60.Usage;
            }
            return Command60.Usage;
        }

        /// <summary>
        /// Builds the Markdown report: a count of placed towns, one table row per given row, then
        /// the problems list. Null rows count as none.
        /// </summary>
        public static string Markdown(IList<HomeTownRow60> rows)
        {
            StringBuilder b = new StringBuilder();
            b.Append("## ").Append(SectionTitle).Append("\n\n");
            int n = rows == null ? 0 : rows.Count(r => r.Placed);
            b.Append(n).Append(" of ").Append(Defs.Length).Append(" race home towns placed (P-VAMP-60). Each is placed before every other "
                + "Bl\u00f3\u00f0\u00e6tt place, in its biome rule, inside its distance band from the centre ([").Append(Section).Append(
                "]); the spawn spot is where a new player of the race appears.\n\n");
            b.Append("| Town | Race | Location | At | From centre | Band | Biome | State | Spawn spot |\n|---|---|---|---|---|---|---|---|---|\n");
            foreach (HomeTownRow60 r in rows ?? new List<HomeTownRow60>())
                b.Append("| ").Append(r.Def.Clan).Append(" | ").Append(r.Def.Race).Append(" | `").Append(r.Def.Location).Append("` | ")
                    .Append(r.Placed ? P(r.X, r.Z) : "not placed").Append(" | ").Append(r.Placed ? M(r.CentreDistance) + (r.InBand ? "" : " (OUTSIDE)") : "-")
                    .Append(" | ").Append(M(r.MinDistance)).Append(" - ").Append(M(r.MaxDistance)).Append(" | ")
                    .Append(r.Placed ? r.Biome : "-").Append(" | ").Append(r.Placed ? r.State : "-").Append(" | ")
                    .Append(r.Placed ? P(r.SpawnX, r.SpawnZ) : "-").Append(" |\n");
            b.Append('\n');
            List<string> problems = Problems(rows);
            // The Problems heading appears only when there is at least one problem.
            if (problems.Count > 0)
            {
                b.Append("Problems:\n\n");
                foreach (string p in problems) b.Append("- ").Append(p).Append('\n');
                b.Append('\n');
            }
            return b.ToString();
        }

        /// <summary>CSV of the same facts.</summary>
        public static string Csv(IList<HomeTownRow60> rows)
        {
            // Numbers come from N, so NaN values leave empty cells and decimals always use '.',
            // which keeps the commas unambiguous.
            StringBuilder b = new StringBuilder("town,race,location,placed,x,z,from_centre_m,band_min_m,band_max_m,in_band,biome,state,spawn_x,spawn_y,spawn_z\n");
            foreach (HomeTownRow60 r in rows ?? new List<HomeTownRow60>())
                b.Append(r.Def.Town).Append(',').Append(r.Def.Race).Append(',').Append(r.Def.Location).Append(',').Append(r.Placed ? "1" : "0")
                    .Append(',').Append(N(r.X)).Append(',').Append(N(r.Z)).Append(',').Append(N(r.CentreDistance)).Append(',')
                    .Append(N(r.MinDistance)).Append(',').Append(N(r.MaxDistance)).Append(',').Append(r.InBand ? "1" : "0").Append(',')
                    .Append(r.Biome).Append(',').Append(r.State).Append(',').Append(N(r.SpawnX)).Append(',').Append(N(r.SpawnY)).Append(',')
                    .Append(N(r.SpawnZ)).Append('\n');
            return b.ToString();
        }

        /// <summary>One sentence per problem: unplaced, or outside its distance band.</summary>
        public static List<string> Problems(IList<HomeTownRow60> rows)
        {
            List<string> o = new List<string>();
            foreach (HomeTownRow60 r in rows ?? new List<HomeTownRow60>())
            {
                // An unplaced town is reported as unplaced only, never also as outside its band.
                if (!r.Placed) o.Add(r.Def.Clan + " (" + r.Def.Location + ") is not placed: new " + r.Def.Race + " players have no home town to start in.");
                else if (!r.InBand) o.Add(r.Def.Clan + " at " + P(r.X, r.Z) + " is " + M(r.CentreDistance) + " from the centre, outside its band " + M(r.MinDistance) + " - " + M(r.MaxDistance) + ".");
            }
            return o;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark whatever the player's locale. Empty
        /// output for NaN marks a value that is not there.
        /// </summary>
        private static string N(float v) { return float.IsNaN(v) ? "" : v.ToString("0.##", CultureInfo.InvariantCulture); }
        private static string M(float v) { return v.ToString("0", CultureInfo.InvariantCulture) + " m"; }
        private static string P(float x, float z) { return string.Format(CultureInfo.InvariantCulture, "({0:0}, {1:0})", x, z); }
        private static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
        private static float R2(float v) { return (float)Math.Round(v, 2); }
    }
}
