/*
 * Holds the fixed table of building kits: which prefab each material places for walls, floors,
 * stairs, furniture and roofing. Roofs are built first by MakeRoof, which files each prefab under
 * a pitch of 26, 45 or 67. The kits are gathered in All, which is the only list that Get looks
 * names up in and AllPrefabs walks. All of it is static data set once, when the class is first
 * touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic.Build
{
    /// <summary>P-VAMP-86: the prefab choice per material (pure data, so tested without Unity).</summary>
    public static class KitMaterials
    {
        /// <summary>Wood roofing at the 26, 45 and 67 degree angles, with gables and outer corners.</summary>
        public static readonly KitRoofMaterial WoodRoof = MakeRoof("wood",
            "wood_roof", "wood_roof_45", "wood_roof_67", "wood_roof_top", "wood_roof_top_45", "wood_roof_top_67",
            "wood_wall_roof_a", "wood_wall_roof_45", "wood_wall_roof_67_a", "wood_wall_roof_top", "wood_wall_roof_top_45",
            "wood_wall_roof_top_67", "wood_roof_ocorner", "wood_roof_ocorner_45");

        /// <summary>Darkwood roofing.</summary>
        public static readonly KitRoofMaterial DarkwoodRoof = MakeRoof("darkwood",
            "darkwood_roof", "darkwood_roof_45", "darkwood_roof_67", "darkwood_roof_top", "darkwood_roof_top_45", "darkwood_roof_top_67",
            "wood_wall_roof_a", "wood_wall_roof_45", "wood_wall_roof_67_a", "wood_wall_roof_top", "wood_wall_roof_top_45",
            "wood_wall_roof_top_67", "darkwood_roof_ocorner", "darkwood_roof_ocorner_45");

        /// <summary>Grausten roofing (P-VAMP-97).</summary>
        public static readonly KitRoofMaterial GraustenRoof = MakeRoof("grausten",
            "darkwood_roof", "piece_grausten_roof_45", "darkwood_roof_67", "darkwood_roof_top", "darkwood_roof_top_45", "darkwood_roof_top_67",
            "wood_wall_roof_a", "wood_wall_roof_45", "wood_wall_roof_67_a", "wood_wall_roof_top", "wood_wall_roof_top_45",
            "wood_wall_roof_top_67", "darkwood_roof_ocorner", "darkwood_roof_ocorner_45");

        /// <summary>
        /// C# runs static field initialisers in the order they are written, so the roof fields
        /// above must come before any kit that uses them. If a kit moved above its roof, its Roof
        /// would read as null.
        /// </summary>
        public static readonly KitMaterial Wood = new KitMaterial
        {
            Name = "wood", Walls = new[] { "woodwall", "wood_wall_half" }, Narrow = new[] { "wood_wall_quarter" },
            Floor = "wood_floor", Pillar = "wood_pole2", Beam = "wood_beam", Door = "wood_door", Gate = "wood_gate", Window = "wood_window",
            Stair = "wood_stair", Ladder = "wood_stepladder", SpiralLeft = "piece_dvergr_spiralstair", SpiralRight = "piece_dvergr_spiralstair_right",
            Arch = "darkwood_arch", Railing = "wood_fence", Roof = WoodRoof, CornerPosts = true,
            Bed = "bed", Table = "piece_table", Chest = "piece_chest_wood", Hearth = "hearth", Workstation = "piece_workbench"
        };
        /// <summary>
        /// Narrow is an empty array rather than null, because AllPrefabs concatenates it with Walls
        /// without checking for null.
        /// </summary>
        public static readonly KitMaterial Darkwood = new KitMaterial
        {
            Name = "darkwood", Walls = new[] { "wood_wall_log" }, Narrow = new string[0],
            Floor = "wood_floor", Pillar = "darkwood_pole", Beam = "darkwood_beam", Door = "wood_door", Gate = "darkwood_gate", Window = "wood_window",
            Stair = "wood_stair", Ladder = "wood_stepladder", SpiralLeft = "piece_dvergr_spiralstair", SpiralRight = "piece_dvergr_spiralstair_right",
            Arch = "darkwood_arch", Railing = "wood_fence", Roof = DarkwoodRoof, CornerPosts = true,
            Bed = "bed", Table = "piece_table", Chest = "piece_chest", Hearth = "hearth", Workstation = "piece_workbench"
        };
        /// <summary>
        /// Window is null here, so AllPrefabs skips it. Stone borrows the darkwood roof and sets a
        /// wooden UpperFloor beside its stone ground floor.
        /// </summary>
        public static readonly KitMaterial Stone = new KitMaterial
        {
            Name = "stone", Walls = new[] { "stone_wall_2x1" }, Narrow = new[] { "stone_wall_1x1" },
            Floor = "stone_floor_2x2", UpperFloor = "wood_floor", Pillar = "stone_pillar", Beam = "darkwood_beam",
            Door = "wood_door", Gate = "iron_grate", Window = null, Stair = "stone_stair", Ladder = "wood_stepladder",
            SpiralLeft = "piece_dvergr_spiralstair", SpiralRight = "piece_dvergr_spiralstair_right", Arch = "stone_arch",
            Railing = "stone_fence", Roof = DarkwoodRoof, CornerPosts = false,
            Bed = "bed", Table = "piece_table", Chest = "piece_chest_wood", Hearth = "hearth", Workstation = "forge"
        };
        /// <summary>
        /// This kit's prefab names begin with a capital 'P', unlike the other kits. Its roof is
        /// GraustenRoof.
        /// </summary>
        public static readonly KitMaterial Grausten = new KitMaterial
        {
            Name = "grausten", Walls = new[] { "Piece_grausten_wall_2x2" }, Narrow = new[] { "Piece_grausten_wall_1x2" },
            Floor = "Piece_grausten_floor_2x2", UpperFloor = "wood_floor", Pillar = "Piece_grausten_pillarbase_medium",
            Beam = "Piece_grausten_pillarbeam_medium", Door = "wood_door", Gate = "iron_grate", Window = "Piece_grausten_window_2x2",
            Stair = "piece_grausten_stonestair", Ladder = "Piece_grausten_stone_ladder", SpiralLeft = "piece_dvergr_spiralstair",
            SpiralRight = "piece_dvergr_spiralstair_right", Arch = "Piece_grausten_pillar_arch",
            Railing = "stone_fence", Roof = GraustenRoof, CornerPosts = false,
            Bed = "bed", Table = "piece_table", Chest = "piece_chest_grausten", Hearth = "hearth", Workstation = "piece_stonecutter"
        };
        /// <summary>
        /// Like Stone, this kit has no window and uses the darkwood roof.
        /// </summary>
        public static readonly KitMaterial BlackMarble = new KitMaterial
        {
            Name = "blackmarble", Walls = new[] { "blackmarble_2x2x1", "blackmarble_2x1x1" },
            Narrow = new[] { "blackmarble_1x1" }, Floor = "blackmarble_floor", UpperFloor = "wood_floor",
            Pillar = "blackmarble_column_1", Beam = "darkwood_beam", Door = "wood_door", Gate = "iron_grate",
            Window = null, Stair = "blackmarble_stair", Ladder = "wood_stepladder", SpiralLeft = "piece_dvergr_spiralstair",
            SpiralRight = "piece_dvergr_spiralstair_right", Arch = "blackmarble_arch", Railing = "stone_fence",
            Roof = DarkwoodRoof, CornerPosts = false,
            Bed = "bed", Table = "piece_blackmarble_table", Chest = "piece_chest", Hearth = "hearth", Workstation = "piece_workbench"
        };
        /// <summary>
        /// Get only finds a kit that is listed here, and AllPrefabs only sees those kits. This
        /// array must come after every kit field, or it would hold nulls.
        /// </summary>
        public static readonly KitMaterial[] All = { Wood, Darkwood, Stone, Grausten, BlackMarble };

        /// <summary>
        /// Looks up a kit by a loosely written name and throws on anything it does not recognise.
        /// </summary>
        public static KitMaterial Get(string name)
        {
            // Null becomes "", the text is trimmed and lower-cased, and spaces and underscores are
            // removed. For example, " Black_Marble " becomes "blackmarble", which matches that
            // kit's Name.
            var n = (name ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace("_", "");
            // This alias is checked after normalising, so "Core Wood" and "core_wood" both resolve
            // to the darkwood kit.
            if (n == "corewood") n = "darkwood"; // P-VAMP-99: another name for darkwood
            var m = All.FirstOrDefault(x => x.Name == n);
            // The message quotes the name as the caller gave it, not the normalised form.
            if (m == null) throw new ArgumentException("kit: unknown material '" + name + "' (wood, darkwood, stone, grausten, blackmarble)");
            return m;
        }

        /// <summary>P-VAMP-87: every prefab any material kit may place.</summary>
        public static IEnumerable<string> AllPrefabs()
        {
            // Names are yielded once per kit and are never de-duplicated. Shared pieces such as
            // "wood_floor", "bed" or "woodwall" appear once for each kit that uses them.
            foreach (var m in All)
            {
                foreach (var p in m.Walls.Concat(m.Narrow)) yield return p;
                // Only this group is checked for null. That covers a Window left null, and an
                // UpperFloor that some kits never set.
                foreach (var p in new[] { m.Floor, m.UpperFloor, m.Pillar, m.Beam, m.Door, m.Gate, m.Window, m.Stair, m.Ladder,
                    m.SpiralLeft, m.SpiralRight, m.Arch, m.Railing, m.Bed, m.Table, m.Chest, m.Hearth, m.Workstation }) if (p != null) yield return p;
                var r = m.Roof;
                // Each roof table yields only the pitches it was given: three for most tables, two
                // for Corner.
                foreach (var d in new[] { r.Slope, r.Ridge, r.Gable, r.GableTop, r.Corner }) foreach (var p in d.Values) yield return p;
                // GableFill comes from MakeRoof, so every kit yields the same two wooden wall
                // pieces here.
                foreach (var p in r.GableFill) yield return p;
            }
        }

        /// <summary>
        /// The parameters come in groups of three, one per pitch (26, 45, 67). They cover slope,
        /// ridge, gable wall and gable-wall top, followed by only two outer-corner pieces.
        /// </summary>
        private static KitRoofMaterial MakeRoof(string name,
            string s26, string s45, string s67, string r26, string r45, string r67,
            string g26, string g45, string g67, string t26, string t45, string t67, string c26, string c45)
        {
            // Every roof gets the same wooden gable infill, whatever its material.
            var r = new KitRoofMaterial { Name = name, GableFill = new[] { "woodwall", "wood_wall_half" } };
            // Each piece is keyed by its pitch in degrees, so a caller looks up a piece by angle,
            // for example Slope[45].
            r.Slope[26] = s26; r.Slope[45] = s45; r.Slope[67] = s67;
            r.Ridge[26] = r26; r.Ridge[45] = r45; r.Ridge[67] = r67;
            r.Gable[26] = g26; r.Gable[45] = g45; r.Gable[67] = g67;
            r.GableTop[26] = t26; r.GableTop[45] = t45; r.GableTop[67] = t67;
            // There is no 67-degree corner, so a lookup of Corner[67] finds no entry.
            r.Corner[26] = c26; r.Corner[45] = c45;
            return r;
        }
    }
}
