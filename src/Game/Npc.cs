using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    // ----- Bosses inside the region --------------------------------------------

    /// <summary>Apply the recorded health when the boss instance wakes.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
    static class BossHealthPatch
    {
        /// <summary>
        /// Runs before vanilla Awake reads m_health. The multiplier is floored at 0.1, and only
        /// when ApplyMultipliers is set. For example, base 5000 times 2 gives 10000, and a
        /// multiplier of 0 gives 500.
        /// </summary>
        static void Prefix(Character __instance)
        {
            var marker = __instance.GetComponent<VgBossMarker>();
            if (marker != null && marker.BaseHealth > 0f)
                __instance.m_health = marker.BaseHealth * (marker.ApplyMultipliers
                    ? Mathf.Max(0.1f, VgConfig9.HealthMultiplier.Value) : 1f);
        }
    }

    /// <summary>Scale the damage dealt by marked bosses.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    static class BossDamageOutPatch
    {
        /// <summary>
        /// Both factors are floored at 0, so a negative setting zeroes the damage instead of
        /// inverting it. For example, a factor of 1.5 with a multiplier of 2 scales the hit by 3.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        static void Prefix(HitData hit)
        {
            if (hit == null) return;
            var marker = hit.GetAttacker() != null ? VgBosses.Marker(hit.GetAttacker()) : null;
            if (marker != null)
                hit.m_damage.Modify(Mathf.Max(0f, marker.DamageFactor)
                    * (marker.ApplyMultipliers ? Mathf.Max(0f, VgConfig9.DamageMultiplier.Value) : 1f));
        }
    }

    /// <summary>
    /// Boss Torpor: a boss takes no damage while VgBosses blocks it.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    static class BossTorporPatch
    {
        // Last: other prefixes decide before the torpor shell.
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(Character __instance)
        {
            // Players are never blocked here.
            return __instance is Player || !VgBosses.BlocksDamage(__instance);
        }

        /// <summary>
        /// Harmony runs postfixes even when a prefix skipped the original. AfterBossDamage
        /// therefore also runs for hits the torpor blocked.
        /// </summary>
        static void Postfix(Character __instance)
        {
            if (!(__instance is Player)) VgBosses.AfterBossDamage(__instance);
        }
    }

    /// <summary>Boss Torpor: a torpid marker boss is made inert (vanilla's
    /// calls — StopMoving, and for a flying boss Land), so it sleeps in its
    /// spot.</summary>
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    static class BossTorporAIPatch
    {
        static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            // This skips the component lookup on every AI update while the counter is zero.
            if (VgBossMarker.Live == 0) return true;   // nobody is napping
            var marker = __instance.GetComponent<VgBossMarker>();
            if (marker == null || !marker.Torpid) return true;
            // Errors from StopMoving or Land are swallowed, and the AI update is still skipped.
            try
            {
                __instance.StopMoving();
                var ch = __instance.GetComponent<Character>();
                if (ch != null && ch.IsFlying()) ch.Land();
            }
            catch { }
            __result = false;
            return false;
        }
    }

    /// <summary>A torpid boss reads as torpid.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
    static class BossHoverPatch
    {
        static void Postfix(Character __instance, ref string __result)
        {
            var marker = VgBosses.Marker(__instance);
            if (marker != null && marker.Torpid)
                __result += VgText.L("$vg_hover_torpor_tag");
        }
    }

    // ----- Boss defeat and lair cooldown ---------------------------------------

    /// <summary>A marked boss dying is reported once to the server by its
    /// owner.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    static class BossDeathReportPatch
    {
        static void Prefix(Character __instance)
        {
            var marker = VgBosses.Marker(__instance);
            // Only the owner reports, and the Dying flag stops a second report. A null DefeatKey
            // is sent as an empty string.
            if (marker == null || !marker.IsOwner || marker.Dying) return;
            marker.Dying = true;
            var pos = __instance.transform.position;
            VgNet.ToServer("VG_BossDefeated", VgNet.Pkg(marker.CloneName, false, marker.DefeatKey ?? "", pos.x, pos.y, pos.z));
        }
    }

    // ----- Vanilla boss summoning: lairs and cooldown --------------------------

    /// <summary>The one seal test for the offering bowls.  Returns true to
    /// refuse the action, after telling the local player why.</summary>
    internal static class AltarGate
    {
        internal static bool Refuse(OfferingBowl bowl, Humanoid user)
        {
            // Bowls with no boss, or whose boss has no clone, are never refused.
            if (bowl == null || bowl.m_bossPrefab == null) return false;
            string clone = VgBosses.CloneForVanilla(bowl.m_bossPrefab.name);
            if (clone == null) return false;
            string lair;
            bool inConsolidated = VgBosses.InLair(bowl.transform.position, out lair);
            string reason = null;
            // Inside a lair the bowl is refused while its seat is held. Outside a lair it is
            // refused whenever vanilla bosses are removed.
            if (inConsolidated && VgBosses.SeatHeldByPlayer(VgBosses.SeatForSummon(clone)))
                reason = VgLang.T("$vg_msg_client_altar_dead");
            else if (!inConsolidated && VgConfig9.RemoveVanillaBosses.Value)
                reason = VgLang.T("$vg_msg_client_altar_silent");
            if (reason == null) return false;
            if (user is Player p && p == Player.m_localPlayer)
                p.Message(MessageHud.MessageType.Center, reason);
            return true;
        }
    }

    /// <summary>Called only for non-held interactions; refusal leaves the
    /// ingredient with the player.</summary>
    [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.Interact))]
    static class AltarInteractPatch
    {
        static bool Prefix(OfferingBowl __instance, Humanoid user, bool hold, ref bool __result)
        {
            if (hold || !AltarGate.Refuse(__instance, user)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>Tribute used on the bowl; a refusal keeps the item.</summary>
    [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.UseItem))]
    static class AltarUseItemPatch
    {
        static bool Prefix(OfferingBowl __instance, Humanoid user, ref bool __result)
        {
            if (!AltarGate.Refuse(__instance, user)) return true;
            // Vanilla is skipped, so the tribute stays in the inventory.
            __result = true;
            return false;
        }
    }

    /// <summary>Inside a lair, point DelayedSpawnBoss at the clone for the
    /// duration of the call, then put the vanilla prefab back.  If the clone
    /// cannot resolve this stays a no-op.</summary>
    [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.DelayedSpawnBoss))]
    static class AltarSpawnPatch
    {
        static void Prefix(OfferingBowl __instance, ref GameObject __state)
        {
            __state = null;
            if (__instance.m_bossPrefab == null ||
                !VgBosses.InLair(__instance.transform.position, out _)) return;
            string clone = VgBosses.CloneForVanilla(__instance.m_bossPrefab.name);
            var prefab = clone != null ? ZNetScene.instance?.GetPrefab(clone) : null;
            if (prefab == null) return;
            // The vanilla prefab is kept in __state. The Finalizer restores it even if the spawn
            // throws.
            __state = __instance.m_bossPrefab;
            __instance.m_bossPrefab = prefab;
        }

        static void Finalizer(OfferingBowl __instance, GameObject __state)
        {
            if (__state != null) __instance.m_bossPrefab = __state;
        }
    }

    /// <summary>Hildir's bosses are spawned by CreatureSpawner, not an
    /// offering bowl.  Inside a lair the clone spawns instead (or nothing while
    /// its seat is held); outside, nothing spawns when vanilla bosses are
    /// removed.</summary>
    [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
    static class HildirSpawnerPatch
    {
        static bool Prefix(CreatureSpawner __instance, ref ZNetView __result, ref GameObject __state)
        {
            __state = null;
            var prefab = __instance.m_creaturePrefab;
            // Only prefabs named with Hildir, or GoblinBruteBros, are handled here.
            if (prefab == null || (!prefab.name.Contains("Hildir") && prefab.name != "GoblinBruteBros"))
                return true;
            string clone = VgBosses.CloneForVanilla(prefab.name);
            if (clone == null) return true;
            if (!VgBosses.InLair(__instance.transform.position, out _))
            {
                if (!VgConfig9.RemoveVanillaBosses.Value) return true;
                // A null result with the original skipped means nothing spawns.
                __result = null;
                return false;
            }
            var clonePrefab = ZNetScene.instance?.GetPrefab(clone);
            // If the clone prefab cannot be resolved, the vanilla spawner runs unchanged.
            if (clonePrefab == null) return true;
            if (VgBosses.SeatHeldByPlayer(VampireBosses.SeatOf(clone)))
            {
                __result = null;   // this foe is already out
                return false;
            }
            __state = prefab;
            __instance.m_creaturePrefab = clonePrefab;
            return true;
        }

        static void Finalizer(CreatureSpawner __instance, GameObject __state)
        {
            if (__state != null) __instance.m_creaturePrefab = __state;
        }
    }

    /// <summary>The vegvisir pin: boss runes say nothing to non-vampires; for
    /// vampires they point at clone destinations with clone pin names while
    /// vanilla bosses are removed.</summary>
    [HarmonyPatch(typeof(Vegvisir), nameof(Vegvisir.Interact))]
    static class VegvisirPatch
    {
        static bool Prefix(Vegvisir __instance, Humanoid character, ref bool __result, ref List<string> __state)
        {
            // A null state tells the Finalizer there is nothing to restore.
            __state = null;   // nothing mutated yet
            if (__instance.m_locations == null) return true;
            bool bossRune = false;
            foreach (var loc in __instance.m_locations) if (IsBossLocation(loc.m_locationName)) bossRune = true;
            if (!bossRune) return true;
            var character2 = character as Player;
            // Non-vampires, and anyone who is not a player, are refused whenever any location on
            // the rune is a boss location.
            if (character2 == null || !VgState.IsVampire(character2))
            {
                (character as Player)?.Message(MessageHud.MessageType.Center, VgLang.T("$vg_msg_client_runes_nothing"));
                __result = false;
                return false;
            }
            if (!VgConfig9.RemoveVanillaBosses.Value) return true;
            // Every location is saved, not only boss ones, as name at 2i and pin at 2i+1, so the
            // indexes line up with m_locations in the Finalizer.
            __state = new List<string>();
            foreach (var loc in __instance.m_locations)
            {
                __state.Add(loc.m_locationName);
                __state.Add(loc.m_pinName);
                if (IsBossLocation(loc.m_locationName))
                {
                    loc.m_locationName = VampireBosses.CloneName(loc.m_locationName);
                    // The pin name is replaced only for lairs with their own name. Other pins keep
                    // the vanilla name.
                    if (ZaltaVel.Logic.OwnNames84.OfLair(loc.m_locationName) != null)   // own pin name
                        loc.m_pinName = VgText.Resolve(ZaltaVel.Logic.LairRules.DisplayName(loc.m_locationName));
                }
            }
            return true;
        }

        static void Finalizer(Vegvisir __instance, List<string> __state)
        {
            if (__state == null) return;
            // The bounds guard against m_locations having a different count than the saved pairs.
            for (int i = 0; 2 * i + 1 < __state.Count && i < __instance.m_locations.Count; i++)
            {
                __instance.m_locations[i].m_locationName = __state[2 * i];
                __instance.m_locations[i].m_pinName = __state[2 * i + 1];
            }
        }

        static bool IsBossLocation(string name)
        {
            foreach (var lair in VgBosses.Lairs)
                if (string.Equals(lair.Location, name, StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
