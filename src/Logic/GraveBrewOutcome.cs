/*
 * A grave brew either heals or poisons; Heal is the default value.
 */
namespace ZaltaVel.Logic {
    public enum GraveBrewOutcome { Heal, Poison }
}
