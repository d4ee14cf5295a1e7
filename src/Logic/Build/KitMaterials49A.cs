/*
 * Defines one further building material, a grausten city set, as a static instance that names the
 * prefab for each building role, next to a standalone black marble triangle floor prefab name.
 */
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    /// A new material (RECIPES.md §4.9): defined once with the pieces that fill each role.
    public static class KitMaterials49A
    {
        public static readonly string FloorTriangle = "blackmarble_floor_triangle";

        /// <summary>
        /// The ground and upper floors share the 4x4 grausten floor, both spiral roles are null and
        /// corner posts are off; the roof is taken from KitMaterials.GraustenRoof, and the door,
        /// bed, table and hearth use plain non-grausten prefabs.
        /// </summary>
        public static readonly KitMaterial GraustenCity = new KitMaterial
        {
            Name = "grausten-city",
            Walls = new[] { "Piece_grausten_wall_4x2", "Piece_grausten_wall_2x2" },
            Narrow = new[] { "Piece_grausten_wall_1x2" },
            Floor = "Piece_grausten_floor_4x4",
            UpperFloor = "Piece_grausten_floor_4x4",
            Pillar = "Piece_grausten_pillarbase_medium",
            Beam = "Piece_grausten_pillarbeam_medium",
            Door = "wood_door",
            Gate = "iron_grate",
            Window = "Piece_grausten_window_4x2",
            Stair = "piece_grausten_stonestair",
            Ladder = "Piece_grausten_stone_ladder",
            SpiralLeft = null,
            SpiralRight = null,
            Arch = "Piece_grausten_pillar_arch",
            Railing = "stone_fence",
            Roof = KitMaterials.GraustenRoof,
            CornerPosts = false,
            Bed = "bed",
            Table = "piece_table",
            Chest = "piece_chest_grausten",
            Hearth = "hearth",
            Workstation = "piece_stonecutter",
        };
    }
}
