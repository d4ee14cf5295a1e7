/*
 * Gift check results: Ok, the default, or one of seven refusals.
 */
namespace ZaltaVel.Logic {
    public enum GiftChoice { Ok, NotVampire, TargetNotVampire, Self, TooFar, Cooldown, Busy, NoTarget }
}
