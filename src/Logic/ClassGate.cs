/*
 * A class gate answer: Allow, the default, or RefuseVampire.
 */
namespace ZaltaVel.Logic {
    public enum ClassGate { Allow, RefuseVampire }
}
