/*
 * Gathers the bell's localization tokens, the $vg_ keys for its name, description, refusal,
 * ringing message and pin label.
 */
namespace ZaltaVel.Game.Bell;

internal static class BellText
{
    internal const string Name = "$vg_piece_bell";
    internal const string Description = "$vg_desc_bell";
    internal const string VampireRefused = "$vg_msg_bell_vampire_refused";
    internal const string Ringing = "$vg_msg_bell_ringing";
    internal const string PinLabel = "$vg_hud_bell_pin";
}
