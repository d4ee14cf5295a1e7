/*
 * Reads gear on the server from ZDO data. It lazily builds hash sets of hunter helmet and cape
 * prefab names and tests the worn-item ints in a ZDO against them. Those visible-gear checks, the
 * ZDO's claimed values and config feed the drain reduction of a non-vampire. The same checks
 * decide whether a vampire is within ward radius of another living, non-downed player whose cape
 * ward is accepted. A Harmony prefix routes every Character.Damage hit to the hunter weapon
 * handler, passing failures to WarnOnce.
 */
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Gear
{
    /// <summary>
    /// Server-side reading of gear: identifies worn pieces from the ZDO hashes
    /// and answers the drain reduction and mist ward queries.
    /// </summary>
    internal static class GearServer
    {
        /// <summary>
        /// Null until BuildSets runs; both sets are assigned together at the end.
        /// </summary>
        private static HashSet<int> _hunterHelmets;

        private static HashSet<int> _hunterCapes;

        private static void BuildSets()
        {
            if (_hunterHelmets != null)
            {
                return;
            }

            var helmets = new HashSet<int>();
            var capes = new HashSet<int>();
            // Walks HunterArmor in groups of four, taking index 0 as the helmet and index 3 as the
            // cape; a trailing partial group is ignored, e.g. length 8 visits i=0 and i=4.
            for (int i = 0; i + 3 < GearIds.HunterArmor.Length; i += 4)
            {
                helmets.Add(GearIds.HunterArmor[i].GetStableHashCode());
                capes.Add(GearIds.HunterArmor[i + 3].GetStableHashCode());
            }
            helmets.Add(GearIds.HunterRootArmor[0].GetStableHashCode());
            capes.Add(GearIds.HunterRootArmor[3].GetStableHashCode());
            // Assigned only after both sets are complete, so a non-null helmet set implies the
            // cape set is ready too.
            _hunterHelmets = helmets;
            _hunterCapes = capes;
        }

        private static bool EpicLootLoaded
        {
            get { return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot"); }
        }

        internal static bool HunterHelmetVisible(ZDO zdo)
        {
            BuildSets();
            // A missing helmet entry reads as 0.
            return zdo != null && _hunterHelmets.Contains(
                zdo.GetInt(ZDOVars.s_helmetItem, 0));
        }

        internal static bool HunterCapeVisible(ZDO zdo)
        {
            BuildSets();
            return zdo != null && _hunterCapes.Contains(
                zdo.GetInt(ZDOVars.s_shoulderItem, 0));
        }

        /// <summary>The hunter's reduction of the drain it suffers ("vg_gear_drain_red").</summary>
        internal static float DrainReduction(ZDO victim)
        {
            // Vampires and missing ZDOs get no reduction.
            if (victim == null || VgState.IsVampire(victim))
            {
                return 0f;
            }
            float claimed = victim.GetFloat("vg_gear_drain_red", 0f);
            // The cap is clamped to 0..1 before the plausibility check.
            float cap = Mathf.Clamp01(VgConfig19.HunterReductionCap.Value);
            return ZaltaVel.Logic.Sender22.PlausibleDrainReduction(
                claimed, cap, VgConfig22A.VerifyGear, EpicLootLoaded,
                HunterHelmetVisible(victim), VgConfig19.HunterHelmetDrainReduction.Value);
        }

        /// <summary>Is there a hunter with the mist cape within the configured radius?</summary>
        internal static bool MistWarded(ZDO vampire)
        {
            if (vampire == null)
            {
                return false;
            }
            Vector3 pos = vampire.GetPosition();
            bool verify = VgConfig22A.VerifyGear;
            // Candidates exclude the vampire itself, dead and downed players; each carries its
            // distance, accepted ward flag and vampire flag for the rules to judge against the
            // radius.
            return GearRules.MistWarded(
                from o in VgServer.OnlineForModules()
                where o.Zdo != null && o.Zdo != vampire && !o.Zdo.GetBool(ZDOVars.s_dead, false)
                    && !ZaltaVel.Game.Downed.DownedModule.IsDowned(o.Zdo)
                select new WardCandidate(
                    Vector3.Distance(pos, o.Zdo.GetPosition()),
                    ZaltaVel.Logic.Sender22.PlausibleMistWard(
                        o.Zdo.GetBool("vg_gear_mist_ward", false), verify, HunterCapeVisible(o.Zdo)),
                    VgState.IsVampire(o.Zdo)),
                VgConfig19.HunterCapeWardRadius.Value);
        }
    }

    /// <summary>Hunter weapons hitting NPCs.</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    [HarmonyAfter("com.asmith.vampirizm")]
    internal static class HunterWeaponNpcPatch39
    {
        /// <summary>
        /// Runs before Character.Damage and after prefixes from the named Harmony owner; errors are
        /// caught so the hit still proceeds.
        /// </summary>
        private static void Prefix(Character __instance, ref HitData hit)
        {
            try
            {
                HunterWeaponsNpc39.OnHit(__instance, ref hit);
            }
            catch (Exception e)
            {
                HunterWeaponsNpc39.WarnOnce(e);
            }
        }
    }
}
