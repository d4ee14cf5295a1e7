/*
 * Declares HealFacts, seven flags about caster and target, and enums for heal outcome, heal source
 * and holy kind.
 */
namespace ZaltaVel.Logic {
    public struct HealFacts { public bool CasterKnown, Self, CasterVampire, TargetVampire, TargetIsPlayer, TargetHumanNpc, Holy; }
    public enum HealOutcome { Heal, HolyDamage, MortalHealDamage, DarkMendingDamage, Nothing }
    public enum HealSource { ClassModHoly, ClassModOther, NorseDemigodsEir, Other }
    public enum HolyKind { Heal, Buff, Ground }
}
