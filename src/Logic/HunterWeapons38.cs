using System;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// 1.0.38 — the hunter's weapons: the crossbow strikes with silver, the dawn mace with holy,
    /// and only against a vampire, from an attacker who is not one.
    /// </summary>
    public static class HunterWeapons38
    {
        public enum Kind { None, Silver, Holy }

        public const string Crossbow = "VG_HuntCrossbow_BlackForest";
        public const string DawnMace = "VG_HuntHolyMace_DeepNorth";

        public static Kind KindOf(string weaponPrefab)
        {
            // Ordinal, case-sensitive match on the full prefab name. A null or other name gives
            // None.
            if (string.Equals(weaponPrefab, Crossbow, StringComparison.Ordinal)) return Kind.Silver;
            if (string.Equals(weaponPrefab, DawnMace, StringComparison.Ordinal)) return Kind.Holy;
            return Kind.None;
        }

        /// <summary>
        /// What a hit deals extra, by the victim and the weapon: only a hunter's weapon, only against
        /// a vampire, and only with that weapon switched on.
        /// </summary>
        public static Kind ForHit(string weaponPrefab, bool targetIsVampire, bool attackerIsVampire,
            bool crossbowOn, bool maceOn)
        {
            // This check comes first, so no weapon or switch matters when the target is not a
            // vampire or the attacker is one.
            if (!targetIsVampire || attackerIsVampire) return Kind.None;
            var k = KindOf(weaponPrefab);
            if (k == Kind.Silver && !crossbowOn) return Kind.None;
            if (k == Kind.Holy && !maceOn) return Kind.None;
            return k;
        }

        /// <summary>
        /// The silver strike's multiplier, through the shared silver rule.
        /// </summary>
        public static float SilverMultiplier(float weakness, float vampirizmFactor, float silverRating, float maxReduction)
        {
            return GearRules.SilverStrikeOnTop(true, false, true, weakness, 1f, vampirizmFactor, silverRating, maxReduction);
        }

        public static bool SkipEpicSilverStrike(Kind k) { return k == Kind.Silver; }

        /// <summary>
        /// What a raider carries: its generation's ratings from the by-generation table. Anyone else,
        /// and any generation outside the table, carries nothing.
        /// </summary>
        public static Ratings NpcRatings(bool raider, int generation, Ratings[] table)
        {
            if (!raider) return default(Ratings);
            // Only generations 1 to 13 are read, so index 0 is never used. The table needs at
            // least generation + 1 entries, so 14 entries are needed to reach generation 13.
            if (table == null || generation < 1 || generation > 13 || generation >= table.Length)
                return default(Ratings);
            return table[generation];
        }

        /// <summary>A raider's silver weakness, when the Vampirizm silver setting is on.</summary>
        public static float NpcVampirizmFactor(bool raider, bool vampirizmSilver, float weakness)
        {
            // A weakness of 1 or below gives 1, so the factor never lowers the damage.
            return raider && vampirizmSilver && weakness > 1f ? weakness : 1f;
        }

        /// <summary>The holy strike, after the target's resist and times the blood moon factor.</summary>
        public static float HolyDamage(float baseHoly, float holyRating, float maxReduction, float bloodMoonFactor)
        {
            // A negative base counts as zero, and the final result is clamped, so a negative blood
            // moon factor gives 0 instead of healing.
            return Math.Max(0f, ExposureRules.HolyDamage(Math.Max(0f, baseHoly), holyRating, maxReduction) * bloodMoonFactor);
        }
    }
}
