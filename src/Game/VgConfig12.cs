/*
 * Binds the admin-only Raids settings plus one Holy setting, then adjusts the config file they
 * live in. Bind snapshots the file's raw key/value text before any entry is bound, and hands that
 * snapshot to UpgradePreRaiderFile once every entry exists. When RaiderRules judges the snapshot
 * to be a pre-raider file, its Sabbat* values are written into the bound Raider* entries and
 * reported in one notice. The retired keys are then pulled from BepInEx's orphaned entries through
 * reflection and the file is saved. NpcVampireGeneration may also be rewritten by
 * RaiderRules.UpgradeNpcGeneration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using ZaltaVel.Game.Health;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    // P-VAMP-24 A13/A4/A12: the vampire-raider config (CHANGELOG 0.19.0: renamed from Sabbat).
    // This file renames and retunes, and carries an old file's Sabbat* values over (one notice)
    // before removing their orphaned lines.
    internal static class VgConfig12
    {
        /// <summary>
        /// Every entry stays null until Bind assigns it, so nothing may read a Value before Bind
        /// has run.
        /// </summary>
        internal static ConfigEntry<float> HealToDamageFactor;
        internal static ConfigEntry<bool> DisableVanillaRaids;
        internal static ConfigEntry<bool> HuntersCanStake;
        internal static ConfigEntry<float> BaseRadius;
        internal static ConfigEntry<float> CheckIntervalMinutes;
        internal static ConfigEntry<float> RaiderChance;
        internal static ConfigEntry<float> HunterChance;
        internal static ConfigEntry<float> CooldownMinutes;
        internal static ConfigEntry<float> SpawnRadius;
        internal static ConfigEntry<float> PackScalePerBoss;
        internal static ConfigEntry<float> FleeSeconds;
        internal static ConfigEntry<float> EmbraceChoiceSeconds;
        internal static ConfigEntry<float> RaiderHealth;
        internal static ConfigEntry<float> RaiderSunDamagePercent;
        internal static ConfigEntry<int> NpcVampireGeneration;
        internal static ConfigEntry<int> RaiderPackMin, RaiderPackMax;
        internal static ConfigEntry<int> HunterMobMin, HunterMobMax;
        internal static ConfigEntry<string> ProgressionKeys;
        internal static ConfigEntry<string> RaiderDrops, HunterDrops;

        internal static void Bind(ConfigFile cfg)
        {
            // P-VAMP-24 A13: the file as it was before the binds, so old values can be carried over.
            var raw = ReadRaw(cfg);

            // This is the only entry in the Holy section; all the others go under Raids, the
            // section that UpgradePreRaiderFile and RemoveRetiredRaidKeys look in.
            HealToDamageFactor = cfg.Bind("Holy", "HealToDamageFactor", 1f, Admin("A class mod's holy heal that would reach a vampire deals this many times the heal amount as holy damage instead (before Holy resistance). P-VAMP-23: used by the generic holy path for class mods (was Ways of the Gods only).", new AcceptableValueRange<float>(0f, 100f)));
            DisableVanillaRaids = cfg.Bind("Raids", "DisableVanillaRaids", true, Admin("Turn off all vanilla raid events (and StarLevelSystem's runs of them, where possible at runtime)."));
            BaseRadius = cfg.Bind("Raids", "BaseRadius", 40f, Admin("A player is at their base within this many metres of a bed or workbench they built (humans) or a coffin they own / undercroft entrance they built (vampires).", new AcceptableValueRange<float>(5f, 500f)));
            CheckIntervalMinutes = cfg.Bind("Raids", "CheckIntervalMinutes", 30f, Admin("Minutes (real time) between raid rolls.", new AcceptableValueRange<float>(0.5f, 1440f)));
            RaiderChance = cfg.Bind("Raids", "RaiderChance", 0.2f, Admin("Chance per eligible human per roll (at night) of a vampire raider pack (P-VAMP-24 A12: renamed in 0.19.0).", new AcceptableValueRange<float>(0f, 1f)));
            HunterChance = cfg.Bind("Raids", "HunterChance", 0.2f, Admin("Chance per eligible vampire per roll (by day) of a hunter mob.", new AcceptableValueRange<float>(0f, 1f)));
            CooldownMinutes = cfg.Bind("Raids", "CooldownMinutes", 60f, Admin("Minutes (real time) before the same base can be raided again (counted from the raid's start).", new AcceptableValueRange<float>(0f, 10080f)));
            SpawnRadius = cfg.Bind("Raids", "SpawnRadius", 60f, Admin("Raiders spawn at the edge of this radius around the base.", new AcceptableValueRange<float>(10f, 300f)));
            // The 4 to 12 range lets NpcVampireGeneration.Value be read directly in
            // UpgradePreRaiderFile. BepInEx clamps an out-of-range number from the file before
            // that read.
            NpcVampireGeneration = cfg.Bind("Raids", "NpcVampireGeneration", 11, Admin("Generation of NPC vampire raiders (an NPC Embrace gives this + 1; P-VAMP-24 A4: 4-12, default 11 so the childe is a 12th like every new vampire; a 12th raider makes a 13th childe).", new AcceptableValueRange<int>(4, 12)));
            RaiderPackMin = cfg.Bind("Raids", "RaiderPackMin", 3, Admin("Smallest vampire raider pack (renamed in 0.19.0).", new AcceptableValueRange<int>(1, 50)));
            RaiderPackMax = cfg.Bind("Raids", "RaiderPackMax", 6, Admin("Largest vampire raider pack before progression scaling (renamed in 0.19.0).", new AcceptableValueRange<int>(1, 50)));
            HunterMobMin = cfg.Bind("Raids", "HunterMobMin", 3, Admin("Smallest hunter mob.", new AcceptableValueRange<int>(1, 50)));
            HunterMobMax = cfg.Bind("Raids", "HunterMobMax", 6, Admin("Largest hunter mob (before progression scaling).", new AcceptableValueRange<int>(1, 50)));
            // The description says the result is rounded down. With three of the listed keys set,
            // 3 × 0.5 = 1.5, so one raider is added.
            PackScalePerBoss = cfg.Bind("Raids", "PackScalePerBoss", 0.5f, Admin("Raiders added per progression boss key set (rounded down).", new AcceptableValueRange<float>(0f, 10f)));
            // The default is a single comma-separated string of seven global keys; parsing and
            // counting happen where the value is read.
            ProgressionKeys = cfg.Bind("Raids", "ProgressionKeys", "defeated_eikthyr,defeated_gdking,defeated_bonemass,defeated_dragon,defeated_goblinking,defeated_queen,defeated_fader", Admin("Global keys counted for PackScalePerBoss (comma separated)."));
            HuntersCanStake = cfg.Bind("Raids", "HuntersCanStake", true, Admin("Hunters stake a downed vampire (or one at or below the stake threshold) near them."));
            // Each comma-separated item follows item:min-max:chance, so AmberPearl:1-1:0.1 reads
            // as AmberPearl, count 1 to 1, chance 0.1.
            RaiderDrops = cfg.Bind("Raids", "RaiderDrops", "Coins:5-15:1,AmberPearl:1-1:0.1", Admin("Drops of an NPC vampire raider: item:min-max:chance, comma separated (renamed in 0.19.0)."));
            HunterDrops = cfg.Bind("Raids", "HunterDrops", "Coins:5-15:1,BoltBone:2-6:0.5", Admin("Drops of an NPC hunter: item:min-max:chance, comma separated."));
            RaiderHealth = cfg.Bind("Raids", "RaiderHealth", 150f, Admin("(interpretation) Max health of an NPC vampire raider at level 1 (StarLevelSystem stars scale it; renamed in 0.19.0).", new AcceptableValueRange<float>(10f, 100000f)));
            RaiderSunDamagePercent = cfg.Bind("Raids", "RaiderSunDamagePercent", 2f, Admin("(interpretation) Percent of max health an NPC vampire raider loses per second in daylight while it flees at dawn (renamed in 0.19.0).", new AcceptableValueRange<float>(0f, 100f)));
            FleeSeconds = cfg.Bind("Raids", "FleeSeconds", 20f, Admin("(interpretation) Seconds raiders flee (at dawn / dusk) before they despawn.", new AcceptableValueRange<float>(0f, 300f)));
            EmbraceChoiceSeconds = cfg.Bind("Raids", "EmbraceChoiceSeconds", 60f, Admin("(interpretation) Seconds a human killed by an NPC vampire raider has to answer the Embrace choice; no answer = die as a human.", new AcceptableValueRange<float>(10f, 600f)));
            // This call must stay after every Bind above, because it finds entries by
            // ConfigDefinition and reads NpcVampireGeneration.Value.
            UpgradePreRaiderFile(cfg, raw);
        }

        /// <summary>
        /// Returns null when cfg or its path is missing, when the file does not exist, or when
        /// reading or parsing throws. Otherwise it returns ConfigValidation22's parse of the whole
        /// file text.
        /// </summary>
        private static Dictionary<string, string> ReadRaw(ConfigFile cfg)
        {
            // Any failure here is swallowed, so a broken or locked file never stops the binds. The
            // raid helpers then simply receive a null snapshot.
            try
            {
                string path = cfg?.ConfigFilePath;
                return string.IsNullOrEmpty(path) || !File.Exists(path) ? null : ConfigValidation22.ParseCfgFile(File.ReadAllText(path));
            }
            catch { return null; }
        }

        private static void UpgradePreRaiderFile(ConfigFile cfg, Dictionary<string, string> raw)
        {
            // When the snapshot is not a pre-raider file, nothing is carried over. Leftover
            // retired keys are still cleaned, with afterMove false, so that path reports its own
            // notice.
            if (!RaiderRules.PreRaiderFile(raw))
            {
                RemoveRetiredRaidKeys(cfg, raw, false);
                return;
            }
            // Collects "key = value" text for the single summary notice below.
            var carried = new List<string>();
            foreach (var pair in RaiderRules.CarryOverRaidKeys(raw))
            {
                try
                {
                    var def = new ConfigDefinition("Raids", pair.Key);
                    // Carry-over keys that no entry in this ConfigFile binds are skipped silently.
                    if (!cfg.ContainsKey(def)) continue;
                    var entry = cfg[def];
                    // SetSerializedValue converts the old text into the entry's type. The notice
                    // reads the value back with GetSerializedValue, so it shows what the entry now
                    // holds rather than the raw old text.
                    entry.SetSerializedValue(pair.Value);
                    carried.Add(pair.Key + " = " + entry.GetSerializedValue());
                }
                catch (Exception e)
                {
                    // A key that fails to convert is only logged, and the loop goes on with the
                    // remaining keys.
                    Plugin.Log.LogWarning("[Raids] " + pair.Key + ": the old Sabbat value could not be carried over: " + e.Message);
                }
            }
            // The log line and the "confignote" report are produced once, and only when at least
            // one value was carried.
            if (carried.Count > 0)
            {
                string msg = "Config: [Raids] old Sabbat* values carried over to the renamed keys: " + string.Join(", ", carried) + "; the old keys were removed from the file.";
                Plugin.Log.LogInfo(msg);
                HealthHooks.Report("confignote", msg);
            }
            // The old Sabbat* keys (left by BepInEx once unbound, or carried over just now).
            RemoveRetiredRaidKeys(cfg, raw, true);
            // NpcVampireGeneration's old default (12) is one too many now: an NPC Embrace makes a
            // childe a 12th, like a new vampire.
            int upgraded = RaiderRules.UpgradeNpcGeneration(NpcVampireGeneration.Value, true);
            // When UpgradeNpcGeneration returns the current value unchanged, nothing is written or
            // reported.
            if (upgraded != NpcVampireGeneration.Value)
            {
                NpcVampireGeneration.Value = upgraded;
                string msg = "Config: [Raids] NpcVampireGeneration was the old default 12 and is now " + upgraded + " (an NPC Embrace makes a 12th, like every new vampire).";
                Plugin.Log.LogInfo(msg);
                HealthHooks.Report("confignote", msg);
            }
        }

        // P-VAMP-24 A13 (0.19.0): BepInEx keeps entries that were read from the file but are no longer
        // bound ("orphaned entries") and writes them back on every save. Removing the retired Sabbat*
        // keys from there (a non-public property, hence reflection) and saving drops them from the file.
        private static void RemoveRetiredRaidKeys(ConfigFile cfg, Dictionary<string, string> raw, bool afterMove)
        {
            // An empty list returns early, so there is no reflection and no save.
            var retired = RaiderRules.RetiredKeysToRemove(raw, afterMove);
            if (retired.Count == 0) return;
            try
            {
                // AccessTools.Property yields null when the property is absent, and the as-cast
                // yields null for an unexpected type. Both cases lead to the warning below instead
                // of an exception.
                var orphaned = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(cfg, null) as System.Collections.Generic.IDictionary<ConfigDefinition, string>;
                if (orphaned == null)
                {
                    Plugin.Log.LogWarning("Config: the retired [Raids] Sabbat* keys could not be removed (BepInEx's orphaned entries not found); remove them by hand.");
                    return;
                }
                int removed = 0;
                foreach (string key in retired)
                    if (orphaned.Remove(new ConfigDefinition("Raids", key))) removed++;
                // With nothing removed, the file is not rewritten.
                if (removed == 0) return;
                cfg.Save(); // rewrites the file without the removed keys
                // Only the path without a carry-over reports here. After a carry-over, the summary
                // notice already said the old keys were removed.
                if (!afterMove)
                {
                    string movedNotice = "Config: [Raids] " + removed + " retired Sabbat* key(s) left from an earlier move were removed from the file (their values are in the Raider* keys).";
                    HealthHooks.Report("confignote", movedNotice);
                }
            }
            catch (Exception e)
            {
                // Reflection or Save failures end up here. The entries bound earlier keep their
                // values; only the cleanup is abandoned.
                Plugin.Log.LogWarning("Config: the retired [Raids] Sabbat* keys could not be removed: " + e.Message);
            }
        }

        /// <summary>
        /// Every entry in this class gets IsAdminOnly set. A null range means the entry's value has
        /// no acceptable-value limit.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
    }
}
