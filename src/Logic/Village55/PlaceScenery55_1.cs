using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Village55
{
    /// <summary>A place's piece counts: the layout kit's, the
    /// houses', and the life pieces', each with how many are
    /// networked.</summary>
    public sealed class PlaceCount55
    {
        public string Layout = "";
        public bool Town;
        public int KitParts;
        public int KitNetworked;
        public int Houses;
        public int HousePieces;
        public int HouseNetworked;
        public int LifePieces;
        public int LifeNetworked;

        /// <summary>
        /// All and Plain are the same sum: every piece, networked or not.
        /// </summary>
        public int All => KitParts + HousePieces + LifePieces;

        public int Plain => KitParts + HousePieces + LifePieces;

        /// <summary>
        /// In a town only networked kit parts count. Elsewhere every kit part counts. Houses and
        /// life pieces count only networked ones.
        /// </summary>
        public int AsScenery =>
            (Town ? KitNetworked : KitParts) + HouseNetworked + LifeNetworked;

        /// <summary>
        /// This tests the plain total, not the scenery total. 3000 pieces stays plain and 3001
        /// becomes scenery.
        /// </summary>
        public bool Scenery =>
            PlaceScenery55_1.Decide(Plain) || TownScenery53_1.IsSceneryTown(Layout, true);

        public int Networked => Scenery ? AsScenery : Plain;
    }

    // The whole-town scenery trigger: a place whose piece count
    // passes the threshold, or a scenery town by name, is held
    // as scenery. One holder carries the recording material —
    // layout, biome, seed, yaw and anchor — and the persisted
    // answer.
    public static class PlaceScenery55_1
    {
        // The decision (pure).
        public const int Threshold = 3000;

        // The holder ZDO keys.
        public const string KeyScenery = "vg_p55_1_scenery";

        // The persisted scenery answer.
        public const int Undecided = 0;
        public const int SceneryOn = 1;
        public const int SceneryOff = 2;

        public const string KeyHolder = "vg_p55_1_holder";
        public const string HolderPrefab = "VG_PlaceScenery55";
        public const string KeyLayout = "vg_p55_1_layout";
        public const string KeyBiome = "vg_p55_1_biome";
        public const string KeySeed = "vg_p55_1_seed";
        public const string KeyYaw = "vg_p55_1_yaw";
        // The anchor marker's position, persisted with the holder.
        public const string KeyAnchor = "vg_p55_1_anchor";

        public static readonly string[] ZdoKeys =
            new[]
            {
                KeyScenery, KeyHolder, KeyLayout, KeyBiome,
                KeySeed, KeyYaw, KeyAnchor
            };

        /// <summary>
        /// The comparison is strict, so exactly Threshold is not scenery.
        /// </summary>
        public static bool Decide(int plainNetworked)
        {
            return plainNetworked > Threshold;
        }

        /// <summary>The branch truth: the persisted answer as a
        /// boolean, falling back on the town name while no answer
        /// is stored (`enabled` is the town consent gate).</summary>
        public static bool IsScenery(
            int answer,
            string layoutName,
            bool enabled)
        {
            // The consent gate overrides even a stored SceneryOn.
            if (!enabled)
            {
                return false;
            }

            if (answer == SceneryOn)
            {
                return true;
            }

            if (answer == SceneryOff)
            {
                return false;
            }

            // Undecided, or any unrecognised stored value, falls back on the town name.
            return TownScenery53_1.IsSceneryTown(layoutName, true);
        }

        /// <summary>The place's piece counts for a district: the
        /// layout kit and its houses. PURE.</summary>
        public static PlaceCount55 Count(
            LayoutFile47 layout,
            bool town,
            IEnumerable<HouseBuild51R> houses,
            Func<string, bool, bool> networked)
        {
            var c = new PlaceCount55
            {
                Layout = layout?.Name ?? "",
                Town = town
            };
            if (layout != null)
            {
                foreach (var p in layout.Pieces)
                {
                    c.KitParts++;
                    // Kit pieces are always asked with true. House pieces are asked with true only
                    // when the build is not a design.
                    if (networked(p.Prefab, true))
                    {
                        c.KitNetworked++;
                    }
                }
            }

            // Null houses are skipped and not counted. Life counts are never filled here, so they
            // stay 0.
            foreach (var h in houses ?? Enumerable.Empty<HouseBuild51R>())
            {
                if (h == null)
                {
                    continue;
                }

                c.Houses++;
                foreach (var p in h.Pieces)
                {
                    c.HousePieces++;
                    if (networked(p.Prefab, !h.IsDesign))
                    {
                        c.HouseNetworked++;
                    }
                }
            }

            return c;
        }

        /// <summary>The scenery ANSWER to store: explicit 'off' for a
        /// normal district. Pure.</summary>
        public static int Answer(PlaceCount55 c)
        {
            // A null count stores an explicit Off rather than Undecided. IsScenery then ignores
            // the town name.
            if (c == null || !c.Scenery)
            {
                return SceneryOff;
            }

            return SceneryOn;
        }

        // Drops the plan's unkeyed pieces whose prefab is not
        // networked — from the parts when asked, and from each
        // house's pieces and old pieces. Returns the count
        // removed.
        public static int FilterPlan(
            SitePlan53_2 plan,
            bool parts,
            Func<string, bool> networked)
        {
            if (plan == null || networked == null)
            {
                return 0;
            }

            var removed = 0;
            if (parts)
            {
                // Keyed pieces are always kept, networked or not.
                removed += plan.Parts.RemoveAll(p =>
                    !p.Key && !networked(p.Prefab));
            }

            foreach (var h in plan.Houses)
            {
                removed += h.Pieces.RemoveAll(p =>
                    !p.Key && !networked(p.Prefab));
                removed += h.Old.RemoveAll(p =>
                    !p.Key && !networked(p.Prefab));
            }

            return removed;
        }

        // Stored scenery house branch: source + tier — the target
        // ones while an upgrade moves — or a noted blueprint key
        // at tier 0.
        public static string Signature(HouseRecord53_2 rec, string noted)
        {
            // The format is source|tier. Source "ub:x" at tier 2 gives "ub:x|2". Only an upgrade
            // in its move phase that has a target records the target.
            if (rec != null && rec.Source.Length > 0)
            {
                var upgrading = rec.State == Rec53.Upgrading
                    && rec.Phase == Phase53.Move
                    && rec.ToSource.Length > 0;
                return upgrading
                    ? rec.ToSource + "|" + I(rec.ToTier)
                    : rec.Source + "|" + I(rec.Tier);
            }

            // A noted blueprint key k gives "bp:k|0". With neither a record nor a key the result
            // is null.
            return string.IsNullOrEmpty(noted) ? null : "bp:" + noted + "|0";
        }

        public static bool ReadSignature(string sig, out string source, out int tier)
        {
            source = "";
            tier = 0;
            if (string.IsNullOrEmpty(sig))
            {
                return false;
            }

            // Splitting at the last '|' leaves a source that contains '|' intact. sep <= 0 rejects
            // an empty source.
            var sep = sig.LastIndexOf('|');
            if (sep <= 0 || !int.TryParse(sig.Substring(sep + 1),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out tier))
            {
                return false;
            }

            source = sig.Substring(0, sep);
            // Only tiers 0 to 3 are accepted. tier keeps its parsed value even when this returns
            // false.
            return tier >= 0 && tier <= 3;
        }

        /// <summary>Opaque source key from the stored branch: "bp:k"
        /// and "ub:k" answer k; anything else is not a design and
        /// answers null. PURE.</summary>
        public static string KeyOf(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return null;
            }

            if (source.StartsWith("bp:", StringComparison.Ordinal))
            {
                return source.Substring("bp:".Length);
            }

            if (source.StartsWith("ub:", StringComparison.Ordinal))
            {
                return source.Substring("ub:".Length);
            }

            return null;
        }

        // The scenery house for a marker, realised from the stored
        // branch's key. A key absent from the library realises as
        // an explicit no-build with `missing` set.
        public static HouseBuild51R Realise(
            BpHouse51R m,
            VillageBiome51 biome,
            string sig,
            IBlueprintSource51R designs,
            int seed,
            out bool missing)
        {
            missing = false;
            // An unreadable signature or a non-design source returns null, and missing stays
            // false.
            if (m == null || !ReadSignature(sig, out var src, out var tier))
            {
                return null;
            }

            var key = KeyOf(src);
            if (key == null)
            {
                return null;
            }

            // A key absent from the library realises as a
            // no-build.
            if (designs?.Load(key) == null)
            {
                missing = true;
                // This build carries only the marker, flagged missing so callers can tell it from
                // an unreadable branch.
                return new HouseBuild51R { Marker = m };
            }

            var lifted = VillageRealise51R.RealiseFrom(
                m,
                biome,
                designs,
                new[] { key },
                seed,
                "",
                null,
                m.Chain.Length > 0 ? "workshop" : null);
            if (!lifted.IsDesign)
            {
                // A key that does not realise as a design cannot
                // build the recorded tier.
                missing = true;
            }

            return lifted;
        }

        static string I(int v) => v.ToString(CultureInfo.InvariantCulture);
    }
}
