/*
 * Three hit kinds: Vanilla, the default, then WholeHoly and SpiritHoly.
 */
namespace ZaltaVel.Logic {
    public enum LegendsHitKind { Vanilla, WholeHoly, SpiritHoly }
}
