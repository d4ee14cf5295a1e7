/*
 * Seven outcomes for a downed player, with None first as the default.
 */
namespace ZaltaVel.Logic {
    public enum DownedOutcome { None, Revived, Staked, Torpor, MistReturn, NormalDeath, Dead }
}
