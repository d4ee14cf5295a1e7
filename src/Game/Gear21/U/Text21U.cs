/*
 * Two localization tokens for the blood forge and hunter bench extension refusals.
 */
namespace ZaltaVel.Game.Gear21.U;

internal static class Text21U
{
    internal const string BloodForgeExtRefused = "$vg_msg_ext_bloodrefused";
    internal const string HunterBenchExtRefused = "$vg_msg_ext_hunterrefused";
}
