/*
 * Binds six admin-only settings under the "ValheimCityBuilder" section of a BepInEx config file
 * and keeps them as static entries. The town mood and city view code gate on On. Bind must run
 * before the entries are read, because until then every field is null and On answers false.
 */
using UnityEngine;
using HarmonyLib;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Vcb51
{
    // P-VAMP-51: the admin-only settings for ValheimCityBuilder's people and towns. Enabled is off by default.
    internal static class Config51V
    {
        /// <summary>
        /// Null until Bind runs, so read it through On rather than directly.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> RequireRoleKey;
        internal static ConfigEntry<bool> WatchtowersWarn;
        internal static ConfigEntry<bool> ServerSetsNoCreatorKey;
        internal static ConfigEntry<string> ExtraTownsfolkPrefabs;
        internal static ConfigEntry<float> TownRadius;

        /// <summary>
        /// Wraps the text in ConfigurationManagerAttributes with IsAdminOnly set, so every entry
        /// bound here carries that flag. A range, when given, limits the accepted values.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("ValheimCityBuilder", "Enabled", false, Admin("P-VAMP-51: ValheimCityBuilder's people (settlers, soldiers, archers, scouts, heroes, clan villagers) count as mortals for feeding, the village reveal, dark mending and bounty points, and a VCB town (its warehouse) is a Bloodreaver raid target whose watch warns a night ahead. P-VAMP-52: also its city view is no shelter for a vampire (sun, torpor, stakes and hunters still apply), feeding on one's own town lowers its mood, and Bloodreavers attack its townsfolk and soldiers. Off by default: ValheimCityBuilder is a learning and test mod (Val nam tester), not part of Belrolin. Nothing happens without ValheimCityBuilder."));
            RequireRoleKey = cfg.Bind("ValheimCityBuilder", "RequireRoleKey", true, Admin("P-VAMP-51: a VCB body (AnnoViking) counts only when its ZDO carries a VCB role key (settler, soldier, archer, scout, hero, clan villager). Off = every AnnoViking body counts."));
            ExtraTownsfolkPrefabs = cfg.Bind("ValheimCityBuilder", "ExtraTownsfolkPrefabs", "", Admin("P-VAMP-51: more VCB body prefab names that count as townsfolk (comma separated), e.g. VCB's SettlerPrefab when its HumanSettlers is off. AnnoViking is always on the list."));
            // AcceptableValueRange keeps the radius between 10 and 300 metres, and the default of
            // 45 lies inside it.
            TownRadius = cfg.Bind("ValheimCityBuilder", "TownRadius", 45f, Admin("P-VAMP-51: a VCB town reaches this far around its warehouse (metres): its townsfolk witness reveals inside it, and its watchtowers and seers watch for raids inside it.", new AcceptableValueRange<float>(10f, 300f)));
            WatchtowersWarn = cfg.Bind("ValheimCityBuilder", "WatchtowersWarn", true, Admin("P-VAMP-51: a VCB watchtower in the town warns of a Bloodreaver raid a night ahead, like a seer ([SettlementRaids] SeerWarningRadius). Off = only a seer standing in the town warns."));
            // Defaults to false, so the global key is set only when an admin turns this on.
            ServerSetsNoCreatorKey = cfg.Bind("ValheimCityBuilder", "ServerSetsNoCreatorKey", false, Admin("P-VAMP-51: the server sets World Edit's global key cb_nocreator when the world loads (World Edit becomes admins-only, so it cannot clear lair pieces or dig past [LairProtection]). For a test world with World Edit; Belrolin has no World Edit."));
        }

        /// <summary>
        /// The null check lets callers ask before Bind has run, so an unbound Enabled counts as off
        /// instead of throwing.
        /// </summary>
        internal static bool On { get { return Enabled != null && Enabled.Value; } }
    }
}
