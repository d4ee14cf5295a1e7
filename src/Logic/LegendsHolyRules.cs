using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Holy Knowledge and Holy Spirit: which of a hit's damage is holy when a caster with a
    /// Valheim Legends class hits, and whether the vanilla part of the hit still runs.
    /// Pure rules, no game references.
    ///
    /// Which classes are holy classes is the player's list (defaulting to Priest, Valkyrie,
    /// Shaman), so the rules take the caster's class and a class list rather than naming one.
    /// </summary>
    public static class LegendsHolyRules
    {
        /// <summary>The default holy class list</summary>
        public const string DefaultHolyClasses = "Priest, Valkyrie, Shaman";

        /// <summary>
        /// The sum of the eight damage types, each counted only when positive and finite.
        /// </summary>
        public static float TotalDamage(float blunt, float slash, float pierce, float fire,
            float frost, float lightning, float poison, float spirit)
        {
            float t = 0f;
            // Negative, NaN and infinite parts are skipped, so one bad part cannot poison the sum.
            // Example: blunt 10, slash -5, pierce NaN and fire +Infinity total 10.
            t = AddPart(t, blunt);
            t = AddPart(t, slash);
            t = AddPart(t, pierce);
            t = AddPart(t, fire);
            t = AddPart(t, frost);
            t = AddPart(t, lightning);
            t = AddPart(t, poison);
            t = AddPart(t, spirit);
            return t;
        }

        static float AddPart(float s, float v)
        {
            return v > 0f && !float.IsNaN(v) && !float.IsInfinity(v) ? s + v : s;
        }

        /// <summary>
        /// May this caster get a holy hit at all. A spirit-holy setting makes every class
        /// holy; otherwise no class never, a class not in the list never.
        /// </summary>
        public static bool CasterQualifies(int casterClass, ICollection<int> holyClasses, bool spiritIsHoly)
        {
            // No class is never holy, even with spirit holy on. A null list counts as empty.
            return casterClass != LegendsClasses.None && (spiritIsHoly
                || (holyClasses != null && holyClasses.Contains(casterClass)));
        }

        /// <summary>
        /// How a hit is classified: a local human's ability hit on a holy target by a caster
        /// with a class in the holy list is wholly holy (the whole damage); otherwise, with
        /// spirit holy, its finite positive spirit part is holy; anything else is vanilla.
        /// holyDamage is the holy amount.
        /// </summary>
        public static LegendsHitKind Classify(
            bool attackerIsLocalHuman, bool victimIsHolyTarget, bool abilityHit,
            int casterClass, ICollection<int> holyClasses, bool spiritIsHoly,
            float spirit, float total, out float holyDamage)
        {
            holyDamage = 0f;
            // Any failed precondition returns Vanilla with holyDamage 0.
            if (!attackerIsLocalHuman || !victimIsHolyTarget || !abilityHit
                || casterClass == LegendsClasses.None)
            {
                return LegendsHitKind.Vanilla;
            }
            // A listed class makes the whole hit holy, but only when something positive is left to
            // deal. Otherwise it falls through to the spirit rule.
            if (holyClasses != null && holyClasses.Contains(casterClass) && total > 0f)
            {
                holyDamage = total;
                return LegendsHitKind.WholeHoly;
            }
            // NaN fails the > 0 test, so only a finite positive spirit part qualifies.
            if (spiritIsHoly && spirit > 0f && !float.IsInfinity(spirit))
            {
                holyDamage = spirit;
                return LegendsHitKind.SpiritHoly;
            }
            return LegendsHitKind.Vanilla;
        }

        /// <summary>
        /// Whether damage besides the spirit part remains.
        /// </summary>
        public static bool RestRemains(float total, float spirit)
        {
            // A negative spirit counts as 0. The 0.0001 margin treats rounding leftovers as
            // nothing: total 30 with spirit 30 leaves no rest, and spirit 20 leaves 10.
            return (total - Math.Max(0f, spirit)) > 0.0001f;
        }

        /// <summary>
        /// Whether the hit may deal its vanilla part at all: a qualified caster only with PvP on,
        /// any other caster always.
        /// </summary>
        public static bool VanillaPartAllowed(bool casterQualifies, bool casterPvpEnabled)
        {
            return !casterQualifies || casterPvpEnabled;
        }

        /// <summary>
        /// Whether the vanilla part of a hit runs: a wholly holy hit only when no holy damage was
        /// sent, a spirit-holy hit only when a rest remains after the holy damage was sent, always
        /// gated on the vanilla part being allowed.
        /// </summary>
        public static bool RunVanilla(LegendsHitKind kind, bool holySent, bool restRemains,
            bool vanillaPartAllowed)
        {
            switch (kind)
            {
                case LegendsHitKind.WholeHoly:
                    // The holy damage already carried the whole total, so once it is sent the
                    // vanilla hit does not run.
                    return !holySent && vanillaPartAllowed;
                case LegendsHitKind.SpiritHoly:
                    // If holy damage was not sent, the full vanilla hit runs. If it was sent,
                    // vanilla runs only for the remaining non-spirit damage.
                    return holySent ? restRemains && vanillaPartAllowed : vanillaPartAllowed;
                default:
                    return vanillaPartAllowed;
            }
        }

        /// <summary>
        /// Make the target an enemy: when it already is one, or for a local human's ability hit
        /// (not a heal) on a holy target by a qualified caster.
        /// </summary>
        public static bool ForceEnemy(bool vanillaEnemy, bool abilityScope, bool healScope,
            bool attackerIsLocalHuman, bool targetIsHolyTarget, bool casterQualifies)
        {
            // A heal is never turned into a hostile hit, even on a holy target.
            return vanillaEnemy ||
                (abilityScope && !healScope && attackerIsLocalHuman && targetIsHolyTarget
                    && casterQualifies);
        }
    }
}
