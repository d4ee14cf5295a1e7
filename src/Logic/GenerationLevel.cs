/*
 * Declares generation bonus kinds, None first, and generation check results, Ok first.
 */
namespace ZaltaVel.Logic {
    public enum GenBonusKind { None, MaxHealth, MaxBlood, Damage }
    public enum GenCheck { Ok, NotVampire, Capped, Mortal, OutOfRange, HoldsSeat }
}
