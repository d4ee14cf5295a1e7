/*
 * Three answers for a combatant: None, Clear or DeferRelic; None is the default.
 */
namespace ZaltaVel.Logic {
    public enum CombatantClear { None, Clear, DeferRelic }
}
