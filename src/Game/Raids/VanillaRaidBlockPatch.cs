/*
 * Prefix on RandEventSystem.SetRandomEvent that asks VanillaRaidRules.BlockStart whether an event
 * may start. It passes the "vg_raid_" prefix so the rules can tell this plugin's own events apart.
 * A blocked event is logged and skipped.
 */
using System;
using HarmonyLib;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Raids
{
    /// <summary>
    /// Blocks vanilla random events while vanilla raids are disabled.
    /// Our own <c>vg_raid_*</c> events never match.
    /// </summary>
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SetRandomEvent))]
    internal static class VanillaRaidBlockPatch
    {
        /// <summary>
        /// Priority.First makes this prefix decide before any other prefix on SetRandomEvent.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(RandomEvent ev)
        {
            try
            {
                // If the event, the network instance or the config entry is missing, the event is
                // let through.
                if (ev == null || ZNet.instance == null || VgConfig12.DisableVanillaRaids == null)
                    return true;
                bool scope = VanillaRaids.InAdminScope;
                if (!VanillaRaidRules.BlockStart(VgConfig12.DisableVanillaRaids.Value, ZNet.instance.IsServer(), ev.m_name,
                    "vg_raid_", scope, VanillaRaids.AllowAdmin))
                {
                    // For an allowed foreign event started under admin scope with AllowAdmin on a
                    // server, the name is stored in VanillaRaids.AdminEventName and logged.
                    if (scope && VanillaRaids.AllowAdmin && ZNet.instance.IsServer() && !VanillaRaidRules.IsOurs(ev.m_name, "vg_raid_"))
                    {
                        VanillaRaids.AdminEventName = ev.m_name;
                        Plugin.Log.LogInfo("Admin event '" + ev.m_name + "' allowed ([Raids] AllowAdminEvents).");
                    }
                    return true;
                }
                VanillaRaids.LogBlocked(ev.m_name);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Vanilla raid block failed: " + e.Message);
                // Any exception lets the event start, unlike the clan command check, which rejects
                // on failure.
                return true;
            }
        }
    }
}
