/*
 * Tells a player bounty kill from a villager one; Player is the default.
 */
namespace ZaltaVel.Logic {
    public enum BountyKillKind { Player, Villager }
}
