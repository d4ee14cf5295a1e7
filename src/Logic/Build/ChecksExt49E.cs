using System;
using System.Collections.Generic;
using System.Globalization;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    // Plants and decks: a plant whose foot is inside a rock is an error; a
    // deck with no piece of the body under it is reported as a warning.
    public static class ChecksExt49E
    {
        public const string PropInRock = "prop-in-rock";    // a weed or a plant whose foot is inside a rock
        public const string DeckUnheld = "deck-unheld";     // a body-floor deck with nothing of the body under it

        public const double RockInside = 0.3;                 // deeper than this and the foot is in the rock
        public const double HoldGap = 1.0;                    // how far under a deck the body may be

        public const string BodyPart = "body";

        public static bool IsRock(Checks49.Placed p)
        {
            // Rock and plant names match exactly, case included.
            return p.Ok && Array.IndexOf(Rocks, p.Prefab) >= 0;
        }

        public static readonly string[] Plants = new string[] {
            "Beech_Sapling", "Birch_Sapling", "BlueberryBush", "Bush01",
            "FirTree", "FirTree_Sapling", "FirTree_big_Sapling", "FirTree_small",
            "Oak_Sapling", "Pickable_Barley", "Pickable_Branch", "Pickable_Carrot",
            "Pickable_Flax", "Pickable_Mushroom", "Pickable_Mushroom_yellow",
            "Pickable_SeedCarrot", "Pickable_Stone", "Pickable_Thistle",
            "Pickable_Turnip", "PineTree_Sapling", "Pinetree_01",
            "VG_sapling_garlic", "VineAsh_sapling", "VineGreen_sapling",
            "sapling_Kale", "sapling_barley", "sapling_carrot", "sapling_flax",
            "sapling_jotunpuffs", "sapling_magecap", "sapling_oat", "sapling_onion",
            "sapling_poteitr", "sapling_seedcarrot", "sapling_seedkale",
            "sapling_seedonion", "sapling_seedturnip", "sapling_turnip",
            "shrub_2"
        };

        public static readonly string[] Rocks = new string[] {
            "Ashlands_rock1", "MineRock_Tin", "RockFinger", "Rock_3", "Rock_4", "Rock_7",
            "cliff_ashlands1", "cliff_ashlands2", "rock1_mountain", "rock2_mountain",
            "rock3_mountain", "rock4_coast", "rock4_copper", "rock4_forest"
        };

        public static bool IsPlant(Checks49.Placed p)
        {
            return p.Ok && Array.IndexOf(Plants, p.Prefab) >= 0;
        }

        // Where the plant stands: the centre of its shape's floor (y min),
        // in world space.
        public static V49 Foot(Checks49.Placed p)
        {
            V49 mid = p.World(new V49((p.Shape.Min.X + p.Shape.Max.X) * 0.5, p.Shape.Min.Y,
                                      (p.Shape.Min.Z + p.Shape.Max.Z) * 0.5));
            return mid;
        }

        public static List<Finding49> Run(LayoutFile47 layout, IList<Checks49.Placed> placed)
        {
            var f = new List<Finding49>();
            if (layout == null || placed == null) return f;
            var rocks = new List<Checks49.Placed>();
            foreach (var p in placed) if (IsRock(p)) rocks.Add(p);
            foreach (var p in placed)
            {
                if (!IsPlant(p)) continue;
                V49 foot = Foot(p);
                foreach (var r in rocks)
                {
                    // A piece is never tested against itself.
                    if (r.Index == p.Index) continue;
                    // The negative tolerance shrinks each half of the rock's box by RockInside, so
                    // the foot must be more than 0.3 m inside on all three axes. With a half of
                    // 1.0 m only the inner 0.7 m counts, and an axis with a half under 0.3 m never
                    // holds it.
                    if (r.Box.Contains(foot, -RockInside))
                    {
                        f.Add(Make(PropInRock, p, r, foot,
                            "stands inside piece " + (r.Index + 1).ToString() + " (" + r.Prefab + "): its foot is more than "
                            + F(RockInside) + " m inside the rock's box; move it clear of the rock"));
                        // Each plant gets at most one finding: the first rock in piece order that
                        // holds its foot.
                        break;
                    }
                }
            }
            // Decks with no part body near them: only checked when the layout
            // has body pieces at all.
            var body = new List<Checks49.Placed>();
            // Body pieces of role 'x' do not hold decks.
            foreach (var p in placed) if (p.Ok && p.Part == BodyPart && p.Role != 'x') body.Add(p);
            if (body.Count > 0)
            {
                foreach (var d in placed)
                {
                    // Decks are role 'f' pieces outside the body part.
                    if (!d.Ok || d.Role != 'f' || d.Part == BodyPart) continue;
                    Obb49 bx = d.Box;
                    // The probe sits half a metre under the deck and takes half a
                    // metre of tolerance: a body piece within HoldGap under it holds it.
                    const double HOLD = 0.5;
                    // Only the deck's middle x and z are probed, so a body piece under one edge
                    // alone does not hold it. bx.Min.Y is the bottom of the world-aligned bounds.
                    // With HOLD at 0.5 the reach is 1.0 m under the deck, which is the HoldGap the
                    // message quotes, so keep the two in step.
                    V49 probe = new V49(bx.C.X, bx.Min.Y - HOLD, bx.C.Z);
                    bool held = false;
                    foreach (var r in body)
                    {
                        if (!r.Box.Contains(probe, HOLD)) continue;
                        held = true; break;
                    }
                    if (!held)
                    {
                        // The report sits at the middle of the deck's underside.
                        V49 foot = new V49(bx.C.X, bx.Min.Y, bx.C.Z);
                        f.Add(Make(DeckUnheld, d, null, foot,
                            "no piece of the rock body comes within " + F(HoldGap) + " m under it (y "
                            + Checks49.F2(bx.Min.Y) + "): the sky shows through under the deck; add body rocks under it"));
                    }
                }
            }
            return f;
        }

        static Finding49 Make(string code, Checks49.Placed p, Checks49.Placed other, V49 at, string text)
        {
            // Without another piece, Other is -1 and OtherPrefab is empty. The text numbers pieces
            // from 1.
            return new Finding49 {
                Code = code, Error = IsError(code), List = "pieces", Index = p.Index, Prefab = p.Prefab,
                Other = other != null ? other.Index : -1, OtherPrefab = (other != null ? other.Prefab : null) ?? "",
                X = at.X, Y = at.Y, Z = at.Z,
                Text = "piece " + (p.Index + 1).ToString() + " (" + p.Prefab + ") at (" + Checks49.F2(at.X) + ", " + Checks49.F2(at.Y) + ", " + Checks49.F2(at.Z) + "): " + text
            };
        }

        public static readonly KeyValuePair<string, bool>[] Rules = new KeyValuePair<string, bool>[]
        {
            new KeyValuePair<string, bool>(PropInRock, true), new KeyValuePair<string, bool>(DeckUnheld, false)
        };
        /// <summary>
        /// A code not listed in Rules counts as a warning.
        /// </summary>
        public static bool IsError(string code)
        {
            foreach (var kv in Rules)
                if (kv.Key == code) return kv.Value;
            return false;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark in any locale. 1 prints as "1.0" and
        /// 0.05 as "0.05".
        /// </summary>
        static string F(double v) { return v.ToString("0.0#", CultureInfo.InvariantCulture); }
    }
}
