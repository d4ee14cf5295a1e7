/*
 * Names the two ways a boss torpor ends: Drained or TimedOut.
 */
namespace ZaltaVel.Logic {
    public enum BossTorporEnd { Drained, TimedOut }
}
