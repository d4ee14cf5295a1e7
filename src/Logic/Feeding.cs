/*
 * Declares feed channels, feed check results starting at Ok, and blood sources, where Unknown is
 * the default.
 */
namespace ZaltaVel.Logic {
    public enum FeedChannel { Drain, Swarm }
    public enum FeedCheck { Ok, VampireNotVampire, VampireBusy, NoTarget, SamePlayer, TargetVampire, TargetDead, TargetArmed, OutOfReach, TargetUnowned, NotCrouching }
    public enum FeedSource { Unknown, Creature, BloodItem, Player, SabbatNpc, HunterNpc, NpcHuman, Diablerie, ElderDrain, VampireRevive }
}
