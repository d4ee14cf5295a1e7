/*
 * Registers the gear magic effects with Epic Loot through EpicLootBridge, and reads the local
 * player's totals of those effects. Install always builds Defs from config, then stops at the
 * first missing requirement: the plugin is absent, effects are disabled, the API type is missing,
 * or AddMagicEffect is missing. After registering the effects it adds a tooltip editor and defers
 * Verify until prefabs are registered, and Verify checks the registration once. Read returns 0
 * while Bridge is null, and GearClient.Refresh relies on that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using ZaltaVel.Logic;
using static ZaltaVel.Game.Shared.VgReflect;
namespace ZaltaVel.Game.Gear
{
    internal static class GearEpicLootGame
    {
        /// <summary>
        /// Stays null unless Epic Loot is installed and its effects are enabled in config.
        /// </summary>
        internal static EpicLootBridge Bridge;
        internal static List<GearEffectDef> Defs = new List<GearEffectDef>();
        /// <summary>
        /// Makes Verify run only once.
        /// </summary>
        private static bool _verified;
        /// <summary>
        /// Limits the read-failure warning to one per session.
        /// </summary>
        private static bool _readWarned;
        internal static void Install()
        {
            var warns = new List<string>();
            // Built before the Epic Loot checks, so Defs is filled even when nothing gets
            // registered; parse problems are collected in warns.
            Defs = GearEpicLoot.Build(
                VgConfig19.ElSunValues.Value, VgConfig19.ElGarlicValues.Value, VgConfig19.ElSilverValues.Value,
                VgConfig19.ElHolyValues.Value, VgConfig19.ElVsVampireValues.Value, VgConfig19.ElSilverStrikeValues.Value,
                VgConfig19.ElHolyWardValues.Value, warns);
            foreach (var w in warns) { Plugin.Log.LogWarning("[Gear] Epic Loot values: " + w); }
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot"))
            {
                Plugin.Log.LogInfo("Epic Loot not installed: the seven gear magic effects are not registered (their values read 0).");
                return;
            }
            if (!VgConfig19.EpicLootEffects.Value)
            {
                Plugin.Log.LogInfo("Epic Loot found, [Gear] EpicLootEffects = false: the gear magic effects are not registered.");
                return;
            }
            Bridge = new EpicLootBridge(FindType, "EpicLoot.API, EpicLoot");
            if (!Bridge.Present)
            {
                Plugin.Log.LogWarning("Epic Loot found but its API class EpicLoot.API, EpicLoot is not: gear magic effects off (read 0).");
                return;
            }
            if (!Bridge.CanRegister || !Bridge.HasEndpoint("AddMagicEffect"))
            {
                Plugin.Log.LogWarning("Epic Loot API has no AddMagicEffect: gear magic effects not registered. " + Bridge.LastError);
                return;
            }
            var log = new List<string>();
            foreach (var d in Defs)
            {
                var result = Bridge.AddMagicEffect(GearEpicLoot.Json(d));
                // A null result marks a failure, an empty string marks success, and any other text
                // from the bridge is logged as it is.
                log.Add(d.Type + "=" + (result == null ? "FAILED (" + Bridge.LastError + ")" : result.Length == 0 ? "ok" : result));
            }
            Plugin.Log.LogInfo("Epic Loot: AddMagicEffect " + string.Join(", ", log.ToArray()) + "; reads " + (Bridge.CanRead ? "on" : "OFF (no GetTotalPlayerActiveMagicEffectValue)") + ".");
            AddTooltipEditor();
            // Verification waits until prefabs are registered, because registration can only be
            // checked at that point.
            PrefabManager.OnPrefabsRegistered += Verify;
        }
        private static Type FindType(string assemblyQualified)
        {
            // The assembly-qualified lookup is tried first; otherwise the text after the first
            // comma is dropped and the type is found by name alone, so "EpicLoot.API, EpicLoot"
            // becomes "EpicLoot.API".
            Type t = Type.GetType(assemblyQualified, false);
            if (t != null) { return t; }
            int comma = assemblyQualified.IndexOf(',');
            return TypeByName(comma > 0 ? assemblyQualified.Substring(0, comma).Trim() : assemblyQualified);
        }
        private static void AddTooltipEditor()
        {
            if (!Bridge.CanEditTooltips)
            {
                Plugin.Log.LogInfo("Epic Loot: no AddTooltipEditor; wrong-side gear effects are not greyed in tooltips.");
                return;
            }
            try
            {
                Func<ItemDrop.ItemData, string, string> del = Tooltip;
                Delegate d = del;
                Type t = Bridge.TooltipDelegateType;
                // If the bridge expects another delegate type, the same method is bound to that
                // type.
                if (t != null && t != d.GetType()) { d = Delegate.CreateDelegate(t, del.Target, del.Method); }
                if (Bridge.AddTooltipEditor("dev.example.zaltavel.gear", d)) { Plugin.Log.LogInfo("Epic Loot: tooltip editor added (wrong-side gear effects show greyed)."); }
                else { Plugin.Log.LogWarning("Epic Loot: tooltip editor not added: " + Bridge.LastError); }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Epic Loot: tooltip editor not added: " + ex.Message); }
        }
        private static string Tooltip(ItemDrop.ItemData item, string json)
        {
            try
            {
                var p = Player.m_localPlayer;
                // Returns null when there is no local player or anything throws.
                if (p == null) { return null; }
                bool vamp = VgState.IsVampire(p);
                string edited = GearEpicLoot.RewriteTooltip(json, vamp, Defs, VgText.Resolve);
                // The effect rewrite runs first and the notes are added on top. If the rewrite
                // returns null, the notes use the original json; if the notes return null, the
                // rewritten text is kept.
                return ZaltaVel.Logic.EpicBlood36.AddTooltipNotes(edited ?? json, vamp, VgText.Resolve) ?? edited;
            }
            catch { return null; }
        }
        private static void Verify()
        {
            if (_verified || Bridge == null) { return; }
            _verified = true;
            // Unsubscribes after the first run, together with the flag, so later prefab events do
            // nothing.
            PrefabManager.OnPrefabsRegistered -= Verify;
            if (!Bridge.CanVerify)
            {
                Plugin.Log.LogWarning("Epic Loot: no GetMagicItemEffectDefinition; gear magic effect registration cannot be checked.");
                return;
            }
            var added = Defs.Where(d => Bridge.IsRegistered(d.Type)).Select(d => d.Type).ToList();
            // Effects that were built but do not show up as registered are listed as missing.
            var missing = Defs.Select(d => d.Type).Except(added).ToList();
            if (missing.Count == 0)
            {
                Plugin.Log.LogInfo("Epic Loot: gear magic effects registered: " + string.Join(", ", added.ToArray()) + ".");
            }
            else
            {
                Plugin.Log.LogWarning("Epic Loot: gear magic effects NOT registered: " + string.Join(", ", missing.ToArray()) + (added.Count > 0 ? " (registered: " + string.Join(", ", added.ToArray()) + ")" : "") + ".");
            }
        }
        internal static float Read(Player p, string type)
        {
            if (Bridge == null) { return 0f; }
            float value = Bridge.Total(p, type, 1f);
            // The value from Total is returned even when reads are not available; the warning is
            // logged only once.
            if (!Bridge.CanRead && !_readWarned)
            {
                _readWarned = true;
                Plugin.Log.LogWarning("Epic Loot: reading effect values failed, Blóðætt's Epic Loot effects now read 0: " + Bridge.LastError);
            }
            return value;
        }
    }
}
