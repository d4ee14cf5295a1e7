/*
 * Holds a fixed table of collision shapes for vanilla prefabs, one immutable LayoutShape48 per
 * prefab name. Each shape pairs the prefab name and a one-letter kind with eight float
 * measurements, all set once by the constructor, and LayoutShapes48.All lists every shape in an
 * array built by the static initializer. Nothing here computes or checks a value: every number
 * comes straight from the table, and because the shape is a struct, reading a row out of All gives
 * a copy.
 */
namespace ZaltaVel.Logic.Layouts47
{
    /// <summary>
    /// A prefab's collision shape: size, centre offset, and the XZ of the piece's model-up in its own frame.
    /// </summary>
    public struct LayoutShape48
    {
        /// <summary>The prefab name.</summary>
        public readonly string Prefab;
        /// <summary>f floor, r roof, w wall.</summary>
        public readonly char Kind;
        /// <summary>
        /// All readonly, so a shape cannot change after construction; a new measurement means a new
        /// table row. A default-constructed shape has a null Prefab, the char zero as Kind and all
        /// floats zero, which matches none of the kind letters.
        /// </summary>
        public readonly float SX, SY, SZ, CX, CY, CZ, UpX, UpZ;

        /// <summary>
        /// Copies each argument to the field of the same position, so a table row reads prefab,
        /// kind, then SX, SY, SZ, CX, CY, CZ, UpX, UpZ; since all eight are float, two swapped
        /// values still compile and only change the shape.
        /// </summary>
        public LayoutShape48(string prefab, char kind, float sx, float sy, float sz, float cx, float cy, float cz, float upX, float upZ)
        {
            Prefab = prefab;
            Kind = kind;
            SX = sx;
            SY = sy;
            SZ = sz;
            CX = cx;
            CY = cy;
            CZ = cz;
            UpX = upX;
            UpZ = upZ;
        }
    }

    /// <summary>
    /// The table of known vanilla shapes.
    /// </summary>
    public static class LayoutShapes48
    {
        /// <summary>
        /// Rows are in ordinal order of prefab name, uppercase names before lowercase, and each
        /// name appears once. Kind is 'f' on the chests, bed, bench, chair and table, 'r' on the
        /// two roof pieces and 'w' on the rest. The two roof rows are the only ones with a nonzero
        /// up, both (0, -1); every other row has 0 for UpX and UpZ. piece_chest_wood and five
        /// TreasureChest rows carry the same eight floats, each listed under its own name.
        /// </summary>
        public static readonly LayoutShape48[] All = new[]
        {
            new LayoutShape48("Ashlands_Fortress_Gate", 'w', 8.5458f, 7.5601f, 2f, 0f, 3.5495f, 0f, 0f, 0f)
            , new LayoutShape48("Ashlands_Fortress_Gate_Door", 'w', 4.0398f, 5.5688f, 1.6685f, 0f, 2.7593f, -0.4588f, 0f, 0f)
            , new LayoutShape48("Ashlands_Fortress_Wall_Pillar", 'w', 4.5652f, 7.9972f, 4.546f, 0f, 3.9986f, 2.273f, 0f, 0f)
            , new LayoutShape48("Ashlands_Fortress_Wall_PillarTop", 'w', 1.6145f, 4.9986f, 3.118f, 0f, 2.4993f, 0f, 0f, 0f)
            , new LayoutShape48("Ashlands_Fortress_Wall_PillarTopStone", 'w', 1.6145f, 5.0186f, 2.5948f, 0f, -1.4346f, 0.2616f, 0f, 0f)
            , new LayoutShape48("Ashlands_Fortress_Wall_Pillar_base", 'w', 4.5652f, 3f, 4.546f, 0f, 1.5f, 2.273f, 0f, 0f)
            , new LayoutShape48("Ashlands_Fortress_Wall_Spikes", 'w', 2.1422f, 2.7836f, 4f, 0.7329f, -0.4147f, 0f, 0f, 0f)
            , new LayoutShape48("Ashlands_Wall_2x2", 'w', 2.7538f, 2.4453f, 1.1864f, 0.1132f, 0.7913f, -0.0055f, 0f, 0f)
            , new LayoutShape48("Ashlands_Wall_2x2_cornerR", 'w', 2.6644f, 2.4324f, 2.3279f, 0.0159f, 0.7977f, -0.1068f, 0f, 0f)
            , new LayoutShape48("Ashlands_Wall_2x2_cornerR_top", 'w', 2.6644f, 2.5297f, 2.3279f, 0.023f, 0.83f, -0.0833f, 0f, 0f)
            , new LayoutShape48("Ashlands_Wall_2x2_edge", 'w', 2.4065f, 2.4453f, 1.1823f, 0.1358f, 0.7913f, 0.0058f, 0f, 0f)
            , new LayoutShape48("Ashlands_Wall_2x2_edge2", 'w', 2.7994f, 2.4453f, 1.1864f, 0.3404f, 0.7913f, -0.0055f, 0f, 0f)
            , new LayoutShape48("Ashlands_Wall_2x2_top", 'w', 2.7538f, 2.5445f, 1.1864f, 0.0932f, 0.8328f, -0.0055f, 0f, 0f)
            , new LayoutShape48("Morkhalla_Wall", 'w', 5f, 10f, 1.0652f, 0f, 5f, 0f, 0f, 0f)
            , new LayoutShape48("Morkhalla_Wall_20", 'w', 20f, 10.01f, 3.1776f, 0f, 5.005f, 0.5888f, 0f, 0f)
            , new LayoutShape48("Morkhalla_Wall_20_broken3_2", 'w', 20f, 10.4467f, 2.0509f, 0f, 4.7866f, 0f, 0f, 0f)
            , new LayoutShape48("Morkhalla_Wall_20_broken5", 'w', 20f, 13.1667f, 2.0555f, 0f, 6.1466f, -0.0023f, 0f, 0f)
            , new LayoutShape48("Morkhalla_Wall_20_stair", 'w', 20f, 10.01f, 2.0026f, 0f, 5.005f, 0.0013f, 0f, 0f)
            , new LayoutShape48("Morkhalla_Wall_20_wGate", 'w', 20f, 10.2966f, 4f, 0f, 4.8617f, 0f, 0f, 0f)
            , new LayoutShape48("Morkhalla_jotun_gate", 'w', 2.0193f, 3.0346f, 0.7523f, -0.6403f, 1.4773f, 0.1347f, 0f, 0f)
            , new LayoutShape48("Piece_grausten_wall_1x2", 'w', 1.0315f, 2.0493f, 0.3849f, 0.0006f, 1.0172f, 0f, 0f, 0f)
            , new LayoutShape48("Piece_grausten_wall_2x2", 'w', 2.0502f, 2.0365f, 0.3825f, 0.0012f, 1.0223f, 0f, 0f, 0f)
            , new LayoutShape48("Piece_grausten_wall_4x2", 'w', 4.0952f, 2.0339f, 0.382f, 0.0023f, 1.021f, 0f, 0f, 0f)
            , new LayoutShape48("Piece_grausten_window_4x2", 'w', 4.08f, 2.0264f, 0.3911f, 0.0023f, 1.0172f, 0f, 0f, 0f)
            , new LayoutShape48("TreasureChest_blackforest", 'f', 1.6447f, 0.787f, 0.7542f, 0f, 0.3938f, 0.0084f, 0f, 0f)
            , new LayoutShape48("TreasureChest_charredfortress", 'f', 2.7093f, 1.7538f, 1.7582f, 0f, 0.8325f, 0f, 0f, 0f)
            , new LayoutShape48("TreasureChest_dvergrtown", 'f', 1.3944f, 0.7306f, 0.7691f, 0f, 0.3624f, -0.0057f, 0f, 0f)
            , new LayoutShape48("TreasureChest_heath", 'f', 1.6447f, 0.787f, 0.7542f, 0f, 0.3938f, 0.0084f, 0f, 0f)
            , new LayoutShape48("TreasureChest_meadows", 'f', 1.6447f, 0.787f, 0.7542f, 0f, 0.3938f, 0.0084f, 0f, 0f)
            , new LayoutShape48("TreasureChest_morkhalla", 'f', 2.6145f, 1.0581f, 1.583f, -0.0001f, 0.5591f, 0.0075f, 0f, 0f)
            , new LayoutShape48("TreasureChest_mountaincave", 'f', 2.0183f, 0.6454f, 0.8676f, 0f, 0.323f, -0.0092f, 0f, 0f)
            , new LayoutShape48("TreasureChest_mountains", 'f', 1.6447f, 0.787f, 0.7542f, 0f, 0.3938f, 0.0084f, 0f, 0f)
            , new LayoutShape48("TreasureChest_swamp", 'f', 1.6447f, 0.787f, 0.7542f, 0f, 0.3938f, 0.0084f, 0f, 0f)
            , new LayoutShape48("bed", 'f', 1.696f, 0.679f, 3.1295f, 0.0321f, 0.336f, 0.1f, 0f, 0f)
            , new LayoutShape48("darkwood_roof_45", 'r', 2.3591f, 2.4705f, 2.7621f, 0f, -0.161f, 0.3471f, 0f, -1f)
            , new LayoutShape48("dungeon_sunkencrypt_irongate", 'w', 2f, 3.0534f, 0.1138f, 0f, 1.128f, -0.0015f, 0f, 0f)
            , new LayoutShape48("piece_bench01", 'f', 2.5f, 0.5405f, 0.6125f, 0.0164f, 0.2692f, -0.0336f, 0f, 0f)
            , new LayoutShape48("piece_chair", 'f', 0.5937f, 0.5226f, 0.4968f, 0f, 0.3325f, 0f, 0f, 0f)
            , new LayoutShape48("piece_chest_wood", 'f', 1.6447f, 0.787f, 0.7542f, 0f, 0.3938f, 0.0084f, 0f, 0f)
            , new LayoutShape48("piece_table", 'f', 2.5f, 0.8333f, 1.25f, 0.0037f, 0.4032f, -0.0158f, 0f, 0f)
            , new LayoutShape48("stone_wall_1x1", 'w', 1.091f, 1.1796f, 1.2029f, 0.009f, 0.014f, 0.0067f, 0f, 0f)
            , new LayoutShape48("stone_wall_2x1", 'w', 2.182f, 1.1796f, 1.2029f, -0.0014f, 0.014f, 0.0067f, 0f, 0f)
            , new LayoutShape48("stone_wall_4x2", 'w', 4.2213f, 2.2178f, 1.3424f, -0.0464f, -0.0022f, -0.0154f, 0f, 0f)
            , new LayoutShape48("wood_door", 'w', 2f, 2.0199f, 0.5f, 0f, -0.0001f, 0f, 0f, 0f)
            , new LayoutShape48("wood_gate", 'w', 1.993f, 3.026f, 0.5f, 0.0035f, 0.487f, 0f, 0f, 0f)
            , new LayoutShape48("wood_roof_45", 'r', 2.2137f, 2.7881f, 2.917f, 0.029f, -0.0048f, 0.0203f, 0f, -1f)
            , new LayoutShape48("woodwall", 'w', 2f, 2f, 0.4274f, 0f, 0f, -0.0637f, 0f, 0f)
        };
    }
}
