/*
 * Builds this mod's status effects in code as ScriptableObjects, registers them with Jotunn's
 * ItemManager, and offers helpers that apply, toggle and query them on a player by stable hash.
 * Register must run first: it fills the static template fields and hooks BorrowIcons to vanilla
 * prefab availability, so icons can be copied from vanilla effects in ObjectDB. Apply and Toggle
 * write m_ttl on the shared template before adding the effect, so each call sets the duration for
 * the instance it adds. SE_VgGarlicExposure scales the local player's outgoing damage by garlic
 * stacks and builds its tooltip from the same numbers.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-05 status effects, created in code. Durations live on the template instance (StatusEffect.m_ttl is
    /// instance state), so a brew or the cycle sets its template's duration just before applying it.
    /// Icons are borrowed from vanilla SEs once the objects exist.
    /// </summary>
    internal static class VgEffects5
    {
        internal const string GarlicBreath = "VG_GarlicBreath";             // 10 min
        internal const string GarlicExposure = "VG_GarlicExposure";         // 30 s
        internal const string HolyExposure = "VG_HolyExposure";             // 8 s
        internal const string Staked = "VG_Staked";
        internal const string BloodSense = "VG_BloodSense";
        internal const string Mist = "VG_Mist";
        /// <summary>
        /// Brews, BrewNames and BrewTipNames are parallel arrays, and BrewHashes and BrewSE follow
        /// the same order; Register, BorrowIcons and ActiveBrews loop to a literal 4, so each array
        /// must keep exactly four entries.
        /// </summary>
        internal static readonly string[] Brews =
            { "VG_Brew_Sun", "VG_Brew_Garlic", "VG_Brew_Silver", "VG_Brew_Holy" };
        internal static readonly string[] BrewNames =
            { "$vg_se_effect_brew_sun", "$vg_se_effect_brew_garlic", "$vg_se_effect_brew_silver",
              "$vg_se_effect_brew_holy" };
        internal static readonly string[] BrewTipNames =
            { "$vg_se_effect_brew_sun_tip", "$vg_se_effect_brew_garlic_tip", "$vg_se_effect_brew_silver_tip",
              "$vg_se_effect_brew_holy_tip" };

        /// <summary>
        /// Each hash comes from the same id that Make stores as the effect's name, so an id and its
        /// hash must stay in step.
        /// </summary>
        internal static readonly int GarlicBreathHash = GarlicBreath.GetStableHashCode();
        internal static readonly int GarlicExposureHash = GarlicExposure.GetStableHashCode();
        internal static readonly int HolyExposureHash = HolyExposure.GetStableHashCode();
        internal static readonly int StakedHash = Staked.GetStableHashCode();
        internal static readonly int BloodSenseHash = BloodSense.GetStableHashCode();
        internal static readonly int MistHash = Mist.GetStableHashCode();
        internal static readonly int[] BrewHashes =
            Array.ConvertAll(Brews, b => b.GetStableHashCode());

        /// <summary>
        /// These stay null until Register runs; Apply and Toggle return early on a null template.
        /// </summary>
        internal static StatusEffect GarlicBreathSE;
        internal static StatusEffect GarlicExposureSE;
        internal static StatusEffect HolyExposureSE;
        internal static StatusEffect StakedSE;
        internal static StatusEffect BloodSenseSE;
        internal static StatusEffect MistSE;
        internal static readonly StatusEffect[] BrewSE = new StatusEffect[4];

        /// <summary>
        /// The durations here are only starting values; Apply overwrites m_ttl each time.
        /// BloodSense and Mist get 0 to match what Toggle writes, and each brew gets 1200 s (20
        /// min).
        /// </summary>
        internal static void Register()
        {
            GarlicBreathSE = Make<StatusEffect>(GarlicBreath, "$vg_se_hunt_garlicbreath", "$vg_se_hunt_garlicbreath_tip", 600f);
            GarlicExposureSE = Make<SE_VgGarlicExposure>(GarlicExposure, "$vg_se_hunt_garlicexposure", "$vg_se_hunt_garlicexposure_tip", 30f);
            HolyExposureSE = Make<StatusEffect>(HolyExposure, "$vg_se_hunt_holyexposure", "$vg_se_hunt_holyexposure_tip", 8f);
            StakedSE = Make<StatusEffect>(Staked, "$vg_se_stake_staked", "$vg_se_stake_staked_tip", 180f);
            BloodSenseSE = Make<StatusEffect>(BloodSense, "$vg_se_ability_bloodsense", "$vg_se_ability_bloodsense_tip", 0f);
            MistSE = Make<StatusEffect>(Mist, "$vg_se_mist_form", "$vg_se_mist_form_tip", 0f);
            for (int i = 0; i < 4; i++)
                BrewSE[i] = Make<StatusEffect>(Brews[i], BrewNames[i], BrewTipNames[i], 1200f);

            // Icons are deferred because ObjectDB and its vanilla effects may not exist yet at
            // registration time.
            PrefabManager.OnVanillaPrefabsAvailable += BorrowIcons;
        }

        private static StatusEffect Make<T>(string id, string name, string tooltip, float ttl) where T : StatusEffect
        {
            var se = ScriptableObject.CreateInstance<T>();
            se.name = id;
            se.m_name = name;
            se.m_tooltip = tooltip;
            se.m_ttl = ttl;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            return se;
        }

        /// <summary>
        /// Rows follow the order of the array built in BorrowIcons: garlic breath, garlic exposure,
        /// holy exposure, staked, blood sense, mist. Each row is a fallback list, and the first
        /// name found with an icon wins.
        /// </summary>
        private static readonly string[][] IconSources =
        {
            new[] { "Rested", "Warm", "Shelter" },
            new[] { "Poison", "Smoked", "Wet" },
            new[] { "Burning", "Spirit", "Wet" },
            new[] { "Harpooned", "Encumbered", "Wet" },
            new[] { "Rested", "Wet" },
            new[] { "Smoked", "Wet" },
        };

        /// <summary>
        /// Runs from the prefab event and again lazily from Apply and Toggle while a template has
        /// no icon. If ObjectDB is not ready it returns quietly, and a later call retries.
        /// Exceptions are logged as warnings and are not rethrown.
        /// </summary>
        private static void BorrowIcons()
        {
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null) return;
                var mine = new[] { GarlicBreathSE, GarlicExposureSE, HolyExposureSE, StakedSE, BloodSenseSE, MistSE };
                for (int i = 0; i < mine.Length; i++) SetIcon(db, mine[i], IconSources[i]);
                // All four brews share the same fallback list, so they get the same icon.
                for (int i = 0; i < 4; i++) SetIcon(db, BrewSE[i],
                    new[] { "Potion_poisonresist", "Potion_frostresist", "Rested" });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not borrow P-VAMP-05 icons: " + e.Message); }
        }

        private static void SetIcon(ObjectDB db, StatusEffect se, string[] names)
        {
            // Effects that already have an icon are skipped, so repeated BorrowIcons calls do not
            // replace icons that are already set.
            if (se == null || se.m_icon != null) return;
            foreach (var n in names)
            {
                // Linear search of ObjectDB's effect list by object name; null entries are
                // skipped.
                var vanilla = db.m_StatusEffects.Find(s => s != null && s.name == n);
                if (vanilla != null && vanilla.m_icon != null) { se.m_icon = vanilla.m_icon; return; }
            }
        }

        /// <summary>Activates a status effect on a player, replacing the previous instance so the duration ticks again.</summary>
        internal static void Apply(Player p, StatusEffect template, int hash, float seconds)
        {
            if (p == null || template == null) return;
            if (template.m_icon == null) BorrowIcons();
            // The clamp keeps Apply from writing 0, the value Toggle uses for its untimed effects;
            // for example, seconds = 0 or -3 becomes 0.5.
            template.m_ttl = Mathf.Max(0.5f, seconds);
            var sem = p.GetSEMan();
            // The old instance is removed before adding, so the re-added instance is created after
            // the m_ttl written above.
            if (sem.HaveStatusEffect(hash)) sem.RemoveStatusEffect(hash, true);
            sem.AddStatusEffect(hash, true);
        }

        /// <summary>
        /// Acts only when the state changes: on with no effect adds it with m_ttl 0, and off with
        /// the effect removes it. A repeated call in the same state does nothing.
        /// </summary>
        internal static void Toggle(Player p, StatusEffect template, int hash, bool on)
        {
            if (p == null || template == null) return;
            var sem = p.GetSEMan();
            bool has = sem.HaveStatusEffect(hash);
            if (on && !has) { if (template.m_icon == null) BorrowIcons(); template.m_ttl = 0f; sem.AddStatusEffect(hash, true); }
            else if (!on && has) sem.RemoveStatusEffect(hash, true);
        }

        internal static bool Has(Player p, int hash) => p != null && p.GetSEMan().HaveStatusEffect(hash);

        /// <summary>
        /// Returns 0 both when the player is null and when the effect is not active.
        /// </summary>
        internal static float Remaining(Player p, int hash)
        {
            var se = p?.GetSEMan().GetStatusEffect(hash);
            return se == null ? 0f : se.GetRemaningTime();
        }

        /// <summary>
        /// Returns one flag per brew in Brews order; all four are false for a null player.
        /// </summary>
        internal static bool[] ActiveBrews(Player p)
        {
            var active = new bool[4];
            if (p == null) return active;
            for (int i = 0; i < 4; i++) active[i] = p.GetSEMan().HaveStatusEffect(BrewHashes[i]);
            return active;
        }
    }

    /// <summary>While garlic exposure runs, the wearer's swings deal less damage.</summary>
    internal sealed class SE_VgGarlicExposure : StatusEffect
    {
        /// <summary>
        /// Only the local player's hits are changed. A factor of 1 or more is ignored, so garlic
        /// never raises damage; a factor of 0.8 multiplies every damage type by 0.8.
        /// </summary>
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            var p = m_character as Player;
            if (p == null || p != Player.m_localPlayer || hitData == null) return;
            float factor = Garlic34.DamageDealt(VgHunt.GarlicStacks, VgConfig34.S);
            if (factor < 1f) hitData.m_damage.Modify(factor);
        }

        public override string GetTooltipString()
        {
            Garlic34Settings gs = VgConfig34.S;
            int shown = Garlic34.Shown(VgHunt.GarlicStacks);
            // Converts multipliers to percentages: a taken multiplier of 1.25 shows as 25, and a
            // dealt multiplier of 0.8 shows as 20 (1 − 0.8 = 0.2 × 100), each rounded to a whole
            // number.
            float takenPct = (Garlic34.DamageTaken(VgHunt.GarlicStacks, 0f, gs) - 1f) * 100f;
            float dealtPct = (1f - Garlic34.DamageDealt(VgHunt.GarlicStacks, gs)) * 100f;
            return VgText.L("$vg_se_p34_garlic_tip", shown, Mathf.RoundToInt(takenPct), Mathf.RoundToInt(dealtPct));
        }
    }
}
