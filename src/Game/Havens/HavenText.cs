/*
 * One localization token for a haven's human refusal message.
 */
namespace ZaltaVel.Game.Havens;

internal static class HavenText
{
    internal const string HumanRefused = "$vg_msg_haven_human_refused";
}
