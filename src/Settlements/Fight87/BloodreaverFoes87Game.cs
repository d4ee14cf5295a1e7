/*
 * Lets non-player characters in settlements and villages and raid NPCs of the "raiders" kind count
 * as enemies of each other in `BaseAI.IsEnemy`, behind an admin-only config switch. The Harmony
 * postfix only ever turns a false result into true. It calls `Fight`, which screens out players,
 * other raid NPCs and non-raider kinds. It then classifies the other character from its ZDO fields
 * or the villager check, and asks `BloodreaverFoes87` for the verdict, passing whether the
 * character is dead and whether it stands inside a held place. Held places come from village
 * hearts and live village sites and are cached for five seconds of game time.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ZaltaVel.Game.Shared;
using ZaltaVel.Game.Villages;
using ZaltaVel.Game.Villages41;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Part43b4;
using UnityEngine;

namespace ZaltaVel.Settlements.Fight87
{
    /// <summary>P-VAMP-87: who Bloodreavers fight, game side.</summary>
    internal static class BloodreaverFoes87Game
    {
        private static ConfigEntry<bool> _on;

        /// <summary>
        /// Builds a description carrying `ConfigurationManagerAttributes` with `IsAdminOnly` set,
        /// so the entry is marked as an admin setting.
        /// </summary>
        private static ConfigDescription Admin(string text) =>
            new ConfigDescription(text, null,
                new object[] { new ConfigurationManagerAttributes { IsAdminOnly = true } });

        internal static void Bind(ConfigFile cfg)
        {
            _on = cfg.Bind("SettlementSettlers", "FightBloodreavers", true, Admin(
                "P-VAMP-87: the people of settlements no player owns (wild settlers and"
                + " seers of the villages, biome settlements, home towns and Vikings"
                + " Village towns) and Vikings Village's villagers fight Bloodreavers"
                + " (raid packs, camp guards, the guards and overseers of a taken place,"
                + " caravan ambushers), and the Bloodreavers fight them, as with your own"
                + " settlers. Never inside a place Bloodreavers hold, never captives;"
                + " players, hunters and other villagers are not touched. Off = as before"
                + " (only your own settlers fight them)."));
        }

        /// <summary>
        /// Until `Bind` has run `_on` is null, so `On` reads true and the feature behaves as
        /// enabled.
        /// </summary>
        internal static bool On => _on?.Value ?? true;

        /// <summary>
        /// These hashes are computed once and used as keys for the ZDO reads in `Classify` and
        /// `RefreshHeld`.
        /// </summary>
        private static readonly int StateHash = StringExtensionMethods.GetStableHashCode("vs_state");
        private static readonly int CaptiveHash = StringExtensionMethods.GetStableHashCode("vg_s43_captive");
        private static readonly int PlaceStateHash = StringExtensionMethods.GetStableHashCode("vg_s43_place_state");

        /// <summary>
        /// Players and characters without a valid view or ZDO yield None. A settler-person prefab,
        /// when the settlements module is active, passes its state int and whether its captive
        /// string is non-empty. Anything else is judged only by the Vikings Village villager check.
        /// </summary>
        internal static FoeKind87 Classify(Character c)
        {
            if (c == null || c is Player) return FoeKind87.None;
            ZNetView v = c.m_nview;
            ZDO z = v != null && v.IsValid() ? v.GetZDO() : null;
            if (z == null) return FoeKind87.None;
            if (SettlementsModule43.Active && Settlers43b4.IsPersonHash(z.GetPrefab()))
                return BloodreaverFoes87.Classify(true, z.GetInt(StateHash, 0),
                    z.GetString(CaptiveHash, "").Length > 0, false);
            // Otherwise: Vikings Village's villagers.
            return BloodreaverFoes87.Classify(false, 0, false, VvInterop.IsVillager(c));
        }

        // -- places Bloodreavers hold - checked fresh-ish, cached briefly -

        private static float _nextHeld = -1f;
        /// <summary>
        /// Each entry holds x, z and a third value: 48 for a heart, `SiteRadius` for a site. The
        /// list is handed as a whole to `InsideAny`.
        /// </summary>
        private static readonly List<float[]> HeldPlaces = new List<float[]>();

        private static void RefreshHeld()
        {
            // The next refresh time is set before scanning. If the scan throws, the entries added
            // so far stay in use for five seconds rather than being rebuilt on every call.
            _nextHeld = Time.time + 5f;
            HeldPlaces.Clear();
            try
            {
                foreach (VillageHeart vh in VillageHeart.Instances)
                {
                    ZNetView v = vh != null ? vh.GetComponent<ZNetView>() : null;
                    if (v == null || !v.IsValid()) continue;
                    // Only places whose stored place state `BloodreaverFoes87.Held` accepts are
                    // kept. A missing state reads as 0.
                    if (!BloodreaverFoes87.Held(v.GetZDO().GetInt(PlaceStateHash, 0))) continue;
                    Vector3 p = vh.transform.position;
                    HeldPlaces.Add(new[] { p.x, p.z, 48f });
                }
                float divisions = BloodreaverFoes87.SiteRadius;
                foreach (VgVillageSite41 site in VgVillageSite41.Live)
                {
                    ZDO z = site != null ? site.Zdo : null;
                    if (z == null || !BloodreaverFoes87.Held(z.GetInt(PlaceStateHash, 0))) continue;
                    Vector3 p = site.transform.position;
                    HeldPlaces.Add(new[] { p.x, p.z, divisions });
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogDebug("P-VAMP-87 held places: " + e.Message);
            }
        }

        internal static bool InHeldPlace(Vector3 p)
        {
            // `_nextHeld` starts at -1, so the first call always scans. After that, at most one
            // rescan happens per five seconds of `Time.time`.
            if (Time.time >= _nextHeld) RefreshHeld();
            return HeldPlaces.Count > 0
                && BloodreaverFoes87.InsideAny(p.x, p.z, HeldPlaces);
        }

        /// <summary>The one question the patch asks: screen, then judge.</summary>
        internal static bool Fight(string npcKind, Character other)
        {
            // Only the "raiders" kind qualifies, and any character that is itself a raid NPC is
            // rejected. This path therefore never makes raid NPCs enemies of each other.
            if (npcKind != "raiders" || other == null || other is Player || VgRaidNpc.KindOf(other) != null)
                return false;
            FoeKind87 who = Classify(other);
            if (who == FoeKind87.None) return false;
            return BloodreaverFoes87.Fight(On, npcKind, who, other.IsDead(),
                InHeldPlace(other.transform.position));
        }
    }

    // ------------------------------------------------------------------
    // IsEnemy hook: Bloodreavers against settlement people, both ways
    // ------------------------------------------------------------------

    [HarmonyLib.HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy),
        new[] { typeof(Character), typeof(Character) })]
    [HarmonyLib.HarmonyAfter(ZaltaVel.Game.Ids15D.VikingsVillageGuid)]
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Low)]
    internal static class BloodreaverFoesEnemyPatch87
    {
        // The early return keeps any existing true result and skips all work when no raid NPC is
        // loaded or the switch is off.
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (__result || a == null || b == null || a == b || VgRaidNpc.Loaded.Count == 0
                || !BloodreaverFoes87Game.On)
                return;
            try
            {
                // One side must be a raider and the other no raid NPC at all. Testing both orders
                // gives the same answer whichever character asks, and any exception leaves
                // `__result` unchanged.
                string ka = VgRaidNpc.KindOf(a), kb = VgRaidNpc.KindOf(b);
                if (ka == "raiders" && kb == null) { if (BloodreaverFoes87Game.Fight(ka, b)) __result = true; }
                else if (kb == "raiders" && ka == null && BloodreaverFoes87Game.Fight(kb, a)) __result = true;
            }
            catch (System.Exception)
            {
            }
        }
    }
}
