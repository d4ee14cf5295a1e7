/*
 * Holds localization tokens for refusals at the bench and forge, the generation check, the silver
 * burn and the mist ward; the forge has separate build, use and missing-altar refusals.
 */
namespace ZaltaVel.Game.Gear;

internal static class GearText
{
    internal const string BenchRefusedBuild = "$vg_msg_bench_refusedbuild";
    internal const string BenchRefusedUse = "$vg_msg_bench_refuseduse";
    internal const string GenerationTooWeak = "$vg_msg_gear_generationtooweak";
    internal const string SilverBurnStart = "$vg_msg_silver_burn";
    internal const string MistWarded = "$vg_msg_gear_mistwarded";
    internal const string ForgeRefusedBuild = "$vg_msg_forge_refusedbuild";
    internal const string ForgeRefusedUse = "$vg_msg_forge_refuseduse";
    internal const string ForgeNoAltar = "$vg_msg_forge_noaltar";
}
