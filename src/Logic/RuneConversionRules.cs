namespace ZaltaVel.Logic
{
    // Rune: a claimed conversion to Rune is reverted; every other conversion is accepted.
    public static class RuneConversionRules
    {
        // Message key reported when a Rune conversion is reverted.
        public const string MsgRuneOff = "$vg_msg_rune_off_reverted";

        // Pure decision over one conversion kind; the caller reverts before the rune shape.
        // Accept → proceed. Revert → the caller restores the generation and, if it should,
        // reports MsgRuneOff.
        public static ConversionVerdict Decide(ConversionKind claimed)
        {
            // Only Rune is reverted; Unknown and every other kind are accepted.
            return claimed == ConversionKind.Rune ? ConversionVerdict.Revert : ConversionVerdict.Accept;
        }
    }
}
