using System;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Classifies the bonus stat names by the kind of bonus they give.
    /// </summary>
    public static class GenBonusRules
    {
        /// <summary>The kind of bonus a stat name hands out.</summary>
        public static GenBonusKind KindOf(string stat)
        {
            // The matches are ordinal and case-sensitive. For example, "damage_fire_percent" and
            // even "damage_percent" are Damage, while "Damage_fire_percent" is None.
            if (string.IsNullOrEmpty(stat)) return GenBonusKind.None;
            if (stat == "max_health_flat") return GenBonusKind.MaxHealth;
            if (stat == "max_blood_flat") return GenBonusKind.MaxBlood;
            if (stat.StartsWith("damage_", StringComparison.Ordinal)
                && stat.EndsWith("_percent", StringComparison.Ordinal))
                return GenBonusKind.Damage;
            return GenBonusKind.None;
        }
    }
}
