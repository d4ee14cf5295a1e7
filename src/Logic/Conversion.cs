/*
 * Declares conversion kinds, Unknown by default, and an accept-or-revert verdict.
 */
namespace ZaltaVel.Logic {
    public enum ConversionKind { Unknown, Rune, Bite, Fledgling, AdminEmbrace }
    public enum ConversionVerdict { Accept, Revert }
}
