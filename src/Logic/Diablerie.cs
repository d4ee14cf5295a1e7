/*
 * Declares diablerie check results, Ok first, and the victim's strength against the eater, Invalid
 * by default.
 */
namespace ZaltaVel.Logic {
    public enum DiablerieCheck { Ok, DiableristNotVampire, VictimNotVampire, VictimNotInTorpor, SamePlayer, OutOfRange, DiableristMoved, TooEarly, DuplicateSession, InSpawnSafeZone }
    public enum DiablerieKind { Invalid, StrongerVictim, WeakerVictim } // vs the eater's exact generation
}
