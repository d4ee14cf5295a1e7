/*
 * Calls StarLevelSystem's API by reflection to add a modifier to a creature, then, for modifier
 * names listed in KnownConfig, passes that modifier's settings as well. Available reports whether
 * the API type could be found.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;
#pragma warning disable CS0618

namespace ZaltaVel.Game
{
    internal static class Sls
    {
        private static Type Api { get { return VgReflect.TypeByName("StarLevelSystem.modules.APIReciever"); } }
        internal static bool Available { get { return Api != null; } }

        internal static bool AddBossModifier(Character c, string modifier)
        {
            try
            {
                Type api = Api;
                if (api == null || c == null || string.IsNullOrEmpty(modifier)) return false;
                // Any failure here, including a missing method, is caught below and gives false.
                bool ok = (bool)AccessTools.Method(api, "AddModifierToCreature").Invoke(null, new object[] { c, modifier, 2, true });
                Dictionary<string, float> cfg;
                // Settings are sent only when the modifier was added, and only when the API has a
                // SetCreatureModifierConfig method.
                if (ok && KnownConfig.TryGetValue(modifier, out cfg))
                    AccessTools.Method(api, "SetCreatureModifierConfig")?.Invoke(null, new object[] { c, modifier, cfg });
                return ok;
            }
            catch (Exception e) { Plugin.Log.LogWarning("StarLevelSystem modifier failed: " + e.GetBaseException().Message); return false; }
        }

        /// <summary>
        /// Keyed by modifier name; each inner dictionary is passed to the API as-is.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, float>> KnownConfig = new Dictionary<string, Dictionary<string, float>>
        {
            { "Shielded", new Dictionary<string, float> { { "BasePower", 0.3f }, { "PerlevelPower", 0.02f }, { "RegenDuration", 15f }, { "RegenDelay", 4f } } },
        };
    }
}
