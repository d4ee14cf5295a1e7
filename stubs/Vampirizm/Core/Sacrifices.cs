// Stand-in for Vampirizm's Blood Altar progression: the sacrifices made (receipts by operation id), the
// operations refused, the ritual under way, and the stat bonuses the receipts add up to.
using System;
using System.Collections.Generic;

namespace Vampirizm.Core
{
    public class SacrificeProgression
    {
        public Dictionary<string, SacrificeReceipt> Receipts = new Dictionary<string, SacrificeReceipt>(StringComparer.Ordinal);
        public HashSet<string> RejectedOperations = new HashSet<string>(StringComparer.Ordinal);
        public SacrificeRitual ActiveRitual;
    }

    public class SacrificeReceipt
    {
        internal string Stat;
        internal float Amount;
    }

    public class SacrificeRitual
    {
    }

    public static class SacrificeBonusRules
    {
        // The stats a sacrifice can raise.
        public static readonly string[] Stats =
        {
            "run_speed_percent", "jump_height_percent", "drain_damage_percent", "unarmed_damage_percent",
            "max_health_flat", "max_stamina_flat", "max_blood_flat", "max_eitr_flat", "eitr_regen_flat",
            "swim_speed_percent", "parry_bonus_percent",
            "resist_blunt_percent", "resist_slash_percent", "resist_pierce_percent", "resist_fire_percent",
            "resist_frost_percent", "resist_lightning_percent", "resist_poison_percent", "resist_spirit_percent",
            "damage_blunt_percent", "damage_slash_percent", "damage_pierce_percent", "damage_fire_percent",
            "damage_frost_percent", "damage_lightning_percent", "damage_poison_percent", "damage_spirit_percent",
        };

        // The bonus the receipts add up to for one stat.
        internal static float Sum(SacrificeProgression progression, string stat)
        {
            if (progression == null || progression.Receipts == null || string.IsNullOrEmpty(stat)) return 0f;
            float total = 0f;
            foreach (SacrificeReceipt r in progression.Receipts.Values)
                if (r != null && r.Stat == stat) total += r.Amount;
            return total;
        }
    }
}
