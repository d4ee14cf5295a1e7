/*
 * Cure check results: Ok, the default, or one of four refusals.
 */
namespace ZaltaVel.Logic {
    public enum CureCheck { Ok, NotVampire, NeverEmbraced, WindowClosed, Sealed }
}
