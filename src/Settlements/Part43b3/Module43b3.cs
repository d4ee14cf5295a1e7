/*
 * Installs the caravan, ambush report, trades and mission board part. Install registers the
 * drop-chest builder for when vanilla prefabs become available and hooks the server's totem-broken
 * handler. AllowDamage passes each hit to the caravan ambush report but never blocks it, and
 * Patches lists the five trader and store Harmony classes.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Game;

namespace ZaltaVel.Settlements.Part43b3 {
    // P-VAMP-43b part 3: the caravan, the ambush report, the trades and the mission board.
    internal static class Module43b3 {
        internal static void Bind(ConfigFile cfg) {
            Config43b3.Bind(cfg);
        }

        internal static void Install() {
            PrefabManager.OnVanillaPrefabsAvailable += CaravanClient43b3.CreateDropChest;

            // The server's totem-broken handler, hooked once.
            Events43b.TotemBroken -= ZaltaVel.Game.VgServer.OnTotemBroken43b3;
            Events43b.TotemBroken += ZaltaVel.Game.VgServer.OnTotemBroken43b3;
        }

        internal static bool AllowDamage(Character target, HitData hit) {
            try {
                // If the report throws, it is logged at debug level and the hit still goes
                // through.
                CaravanClient43b3.ReportHit(target, hit);
            }
            catch (Exception e) {
                Plugin.Log.LogDebug("Caravan ambush report skipped: " + e.Message);
            }
            return true;
        }

        internal static readonly Type[] Patches = new[] { typeof(ZaltaVel.Settlements.Part43b3.TraderStartPatch43b3), typeof(ZaltaVel.Settlements.Part43b3.TraderInteractPatch43b3), typeof(ZaltaVel.Settlements.Part43b3.TraderHoverPatch43b3), typeof(ZaltaVel.Settlements.Part43b3.StoreSellablePatch43b3), typeof(ZaltaVel.Settlements.Part43b3.StoreSellPatch43b3) };
    }
}
