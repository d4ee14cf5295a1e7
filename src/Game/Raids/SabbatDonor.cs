/*
 * Adds two Harmony patches for raid NPCs. A postfix on DonorRegistry.CanFeed turns a refusal into
 * a yes for raid vampires whose drain outcome is BloodOnly and for hunters that the hunter donor
 * rule accepts. A prefix on Character.Damage scales every hit on a raid vampire by Vampirizm's
 * silver and spirit weakness and by a garlic factor, then swaps in a scaled copy of the hit. Both
 * patches do nothing while no raid NPC is loaded.
 */
using System;
using HarmonyLib;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;
using UnityEngine;

namespace ZaltaVel.Game.Raids
{
    /// <summary>
    /// Lets vampires feed from raid vampires and hunters, as the raider and hunter donor
    /// rules allow.
    /// </summary>
    [HarmonyPatch(typeof(Vampirizm.Feeding.DonorRegistry), "CanFeed")]
    internal static class SabbatDonorPatch
    {
        static void Postfix(Character character, ref bool __result)
        {
            // Only a refusal is reconsidered, so a true result from the original method stands.
            if (__result || character == null || VgRaidNpc.Loaded.Count == 0) return;
            var outcome = RaiderRules.DrainOutcome(VgRaidNpc.IsNpcVampire(character), character.IsDead());
            // Any outcome other than BloodOnly falls through to the hunter check.
            if (outcome == NpcDrainOutcome.BloodOnly) { __result = true; return; }
            if (ZaltaVel.Logic.HunterDonorRules.IsDonor(VgRaidNpc.KindOf(character) == "hunters", character.IsDead()))
                __result = true;
        }
    }

    /// <summary>Applies Vampirizm's silver and spirit weakness, and garlic, to hits on a raid vampire.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    [HarmonyAfter("com.igentuman.vampirizm")]
    internal static class SabbatDamagePatch
    {
        static void Prefix(Character __instance, ref HitData hit)
        {
            if (hit == null || VgRaidNpc.Loaded.Count == 0 || !VgRaidNpc.IsNpcVampire(__instance)) return;

            Vampirizm.Configuration.VampireConfig cfg;
            float mult = 1f, spiritExtra = 1f;
            // If the Vampirizm settings cannot be read, both factors stay at 1 and the skip is
            // logged at debug level.
            try
            {
                cfg = Vampirizm.Plugin.Instance?.Settings;
                if (cfg != null)
                {
                    // Vampirizm's own weakness rule for silver and spirit damage.
                    Vampirizm.Combat.DamageScale scale = Vampirizm.Combat.VampireDamageRules.Scale(
                        Vampirizm.Combat.HitSource.IsSilver, hit.m_damage.m_spirit > 0f,
                        cfg.SpiritDamageRule.Value, cfg.WeaknessMultiplier.Value);
                    // Whole applies to every damage type; Spirit multiplies spirit damage a second
                    // time on top of it.
                    mult = scale.Whole;
                    spiritExtra = scale.Spirit;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Raider silver scale skipped: " + ex.Message);
            }

            // Garlic near the raider brings the same weakness a player/sentinel gets.
            float garlicMult = 1f;
            try
            {
                var vcfg5 = VgConfig5.S;
                Vector3 pos = __instance.transform.position;
                // Wreaths and garlic plants are counted separately, each within its own radius.
                int wreaths = VgAura.CountAround(VgAura.AuraKind.Garlic, pos, vcfg5.GarlicWreathRadius);
                int plants = VgAura.CountAround(VgAura.AuraKind.GarlicPlant, pos, VgConfig34.S.PlantRadius);
                if (ZaltaVel.Logic.Garlic34.InSource(wreaths, plants)) garlicMult = ZaltaVel.Logic.Garlic34.DamageTaken(VgConfig34.S.RaiderStacks, 0f, VgConfig34.S);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Raider garlic weakness skipped: " + ex.Message);
            }

            float all = mult * garlicMult;
            // When every factor is 1, the method returns before cloning, so the hit is left as it
            // came.
            if (mult == 1f && spiritExtra == 1f && garlicMult == 1f) return;
            // For example, with mult 2 and garlic 1.5, all is 3, and 10 spirit damage with
            // spiritExtra 2 becomes 60.
            hit = Scaled(hit, all, spiritExtra);
        }

        private static HitData Scaled(HitData hit, float all, float spiritExtra)
        {
            // The copy is scaled and handed back through the ref parameter, so the caller's
            // original HitData object is not changed.
            var h = hit.Clone();
            var d = h.m_damage;
            d.m_damage *= all;
            d.m_blunt *= all; d.m_slash *= all; d.m_pierce *= all; d.m_chop *= all; d.m_pickaxe *= all;
            d.m_fire *= all; d.m_frost *= all; d.m_lightning *= all; d.m_poison *= all;
            d.m_spirit *= all * spiritExtra;
            // The scaled values are written back into h here; the edits made through d do not
            // reach h until this assignment.
            h.m_damage = d;
            return h;
        }
    }
}
