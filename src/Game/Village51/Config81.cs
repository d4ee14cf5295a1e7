/*
 * Registers the admin-only string settings that choose whole buildings for each settlement type,
 * plus production-chain workshops, upgrades, annexes, extra blueprint folders and the
 * collapse-check overrule, all in one config section. Bind must run once with the plugin's config
 * file. It binds every entry, applies the overrule, then copies the current text of the other
 * entries into the static properties of VillageBuildings81 through Apply. It also hooks
 * SettingChanged, so a later edit re-runs Apply, or ApplyOverrule for the overrule entry. Values
 * are passed on as raw text; nothing here parses or checks them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ZaltaVel.Game.Collapse93;
using ZaltaVel.Game.Runtime96;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Game.Village51
{
    /// <summary>P-VAMP-81: the whole-building lists the villages build from, set by an admin here
    /// (keys vv:&lt;Vikings Village building&gt;, pb:&lt;PlanBuild file&gt;).</summary>
    internal static class Config81
    {
        /// <summary>
        /// Shared by every entry. BepInEx finds saved values by section and key, so renaming this
        /// makes every entry fall back to its default.
        /// </summary>
        private const string Section = "VillageBuildings";

        /// <summary>
        /// One entry per settlement type, then chains, three upgrade tiers and annexes. Every one
        /// of them is in the array Bind subscribes to, so an edit to any of them runs Apply.
        /// </summary>
        private static ConfigEntry<string> _human, _dvergr, _trenta, _alfar,
            _meadows, _outpost, _steading, _camp, _swamp, _mountain, _mistlands, _hamlet, _fishing,
            _market, _chains, _upStone, _upIron, _upMarble, _annexes;

        /// <summary>
        /// Semicolon-separated folder list. Apply does not copy it; it is read on demand through
        /// PlanBuildFolders, but editing it still runs Apply and so clears the runtime plans.
        /// </summary>
        private static ConfigEntry<string> _planBuild;

        /// <summary>
        /// Kept out of Apply and handled by ApplyOverrule, which logs the overrule as well as
        /// setting it.
        /// </summary>
        private static ConfigEntry<string> _overrule;

        /// <summary>
        /// The null argument means no acceptable-value list, so any string is stored. The only
        /// extra flag is IsAdminOnly on the ConfigurationManagerAttributes tag.
        /// </summary>
        private static ConfigDescription Admin(string text)
        {
            return new ConfigDescription(text, null, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        /// <summary>
        /// Every entry is bound before Apply runs, so Apply reads bound values rather than its
        /// fallbacks. Each default is looked up by key in VillageBuildings81.Defaults or
        /// UpgradeDefaults, so a key missing there throws KeyNotFoundException here at startup.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // The key string here must match the key in Defaults and the type name Apply passes to
            // Set, because Apply stores each list under that name.
            _human = cfg.Bind(Section, "HumanHomeTown", VillageBuildings81.Defaults["HumanHomeTown"],
                Admin("P-VAMP-81: the whole buildings of the human home town (Midgard). Format: role: key, " +
                      "key; role: key (roles house, hall, workshop, farm; keys vv:<Vikings Village building>, " +
                      "pb:<PlanBuild file name>). Skipped: not installed, failing the whole-building rules " +
                      "(closed roof, a door, no stilts outside the Swamp, no ruin, nothing loose on the " +
                      "roof) or not fitting the plot. PlanBuild files named vg_<role>_<biome|any>_<name> " +
                      "join by themselves (ADMIN.md)."));
            // Unlike the other home towns, this entry's format allows loc: keys. Apply tells
            // RuntimeBuildings96Game.ListsChanged after every change so that the location list is
            // re-read.
            _dvergr = cfg.Bind(Section, "DvergrHomeTown", VillageBuildings81.Defaults["DvergrHomeTown"],
                Admin("P-VAMP-81: the whole buildings of the Dvergar home town (Nidavellir). Format: " +
                      "role: key, key; role: key (roles house, hall, workshop, farm; keys vv:<Vikings " +
                      "Village building>, pb:<PlanBuild file name>, loc:<the game's own Mistlands Dvergr " +
                      "location, read by name: P-VAMP-96; its spawners and guard stone are left out>). " +
                      "Skipped: " +
                      "not installed, failing the whole-building rules (closed roof, a door, no stilts " +
                      "outside the Swamp, no ruin, nothing loose on the roof) or not fitting the plot. " +
                      "PlanBuild files named vg_<role>_<biome|any>_<name> join by themselves (ADMIN.md)."));
            _trenta = cfg.Bind(Section, "TrentaHomeTown", VillageBuildings81.Defaults["TrentaHomeTown"],
                Admin("P-VAMP-81: the whole buildings of the Trenta home town (Greenwood). Format: role: " +
                      "key, key; role: key (roles house, hall, workshop, farm; keys vv:<Vikings Village " +
                      "building>, pb:<PlanBuild file name>). Skipped: not installed, failing the " +
                      "whole-building rules (closed roof, a door, no stilts outside the Swamp, no ruin, " +
                      "nothing loose on the roof) or not fitting the plot. PlanBuild files named vg_<role>_" +
                      "<biome|any>_<name> join by themselves (ADMIN.md)."));
            _alfar = cfg.Bind(Section, "AlfarHomeTown", VillageBuildings81.Defaults["AlfarHomeTown"],
                Admin("P-VAMP-81: the whole buildings of the Alfar home town (Alfheim). Format: role: key, " +
                      "key; role: key (roles house, hall, workshop, farm; keys vv:<Vikings Village " +
                      "building>, pb:<PlanBuild file name>). Skipped: not installed, failing the " +
                      "whole-building rules (closed roof, a door, no stilts outside the Swamp, no ruin, " +
                      "nothing loose on the roof) or not fitting the plot. PlanBuild files named vg_<role>_" +
                      "<biome|any>_<name> join by themselves (ADMIN.md)."));
            _meadows = cfg.Bind(Section, "MeadowsVillage", VillageBuildings81.Defaults["MeadowsVillage"],
                Admin("P-VAMP-81: the whole buildings of the Meadows villages (vs-village). Format: role: " +
                      "key, key; role: key (roles house, hall, workshop, farm; keys vv:<Vikings Village " +
                      "building>, pb:<PlanBuild file name>). Skipped: not installed, failing the whole-" +
                      "building rules (closed roof, a door, no stilts outside the Swamp, no ruin, nothing " +
                      "loose on the roof) or not fitting the plot. PlanBuild files named vg_<role>_<biome|" +
                      "any>_<name> join by themselves (ADMIN.md)."));
            _outpost = cfg.Bind(Section, "ForestOutpost", VillageBuildings81.Defaults["ForestOutpost"],
                Admin("P-VAMP-81: the whole buildings of the Black Forest outposts (vs-outpost). Format: " +
                      "role: key, key; role: key (roles house, hall, workshop, farm; keys vv:<Vikings " +
                      "Village building>, pb:<PlanBuild file name>). Skipped: not installed, failing the " +
                      "whole-building rules (closed roof, a door, no stilts outside the Swamp, no ruin, " +
                      "nothing loose on the roof) or not fitting the plot. PlanBuild files named vg_<role>_" +
                      "<biome|any>_<name> join by themselves (ADMIN.md)."));
            _steading = cfg.Bind(Section, "PlainsSteading", VillageBuildings81.Defaults["PlainsSteading"],
                Admin("P-VAMP-81: the whole buildings of the Plains steadings (vs-steading). Format: role: " +
                      "key, key; role: key (roles house, hall, workshop, farm; keys vv:<Vikings Village " +
                      "building>, pb:<PlanBuild file name>). Skipped: not installed, failing the whole-" +
                      "building rules (closed roof, a door, no stilts outside the Swamp, no ruin, nothing " +
                      "loose on the roof) or not fitting the plot. PlanBuild files named vg_<role>_<biome|" +
                      "any>_<name> join by themselves (ADMIN.md)."));
            _camp = cfg.Bind(Section, "ClanlessCamp", VillageBuildings81.Defaults["ClanlessCamp"],
                Admin("P-VAMP-81: the whole buildings of the clanless camps (vs-camp). Format: role: key, " +
                      "key; role: key (roles house, hall, workshop, farm; keys vv:<Vikings Village " +
                      "building>, pb:<PlanBuild file name>). Skipped: not installed, failing the whole-" +
                      "building rules (closed roof, a door, no stilts outside the Swamp, no ruin, nothing " +
                      "loose on the roof) or not fitting the plot. PlanBuild files named vg_<role>_<biome|" +
                      "any>_<name> join by themselves (ADMIN.md)."));
            _swamp = cfg.Bind(Section, "SwampSettlement", VillageBuildings81.Defaults["SwampSettlement"],
                Admin("P-VAMP-81: the whole buildings of the Swamp settlements (stilt buildings are allowed " +
                      "here only). Format: role: key, key; role: key (roles house, hall, workshop, farm; " +
                      "keys vv:<Vikings Village building>, pb:<PlanBuild file name>). Skipped: not " +
                      "installed, failing the whole-building rules (closed roof, a door, no stilts outside " +
                      "the Swamp, no ruin, nothing loose on the roof) or not fitting the plot. PlanBuild " +
                      "files named vg_<role>_<biome|any>_<name> join by themselves (ADMIN.md)."));
            _mountain = cfg.Bind(Section, "MountainSettlement", VillageBuildings81.Defaults["MountainSettlement"],
                Admin("P-VAMP-81: the whole buildings of the Mountain settlements. Format: role: key, key; " +
                      "role: key (roles house, hall, workshop, farm; keys vv:<Vikings Village building>, " +
                      "pb:<PlanBuild file name>). Skipped: not installed, failing the whole-building rules " +
                      "(closed roof, a door, no stilts outside the Swamp, no ruin, nothing loose on the " +
                      "roof) or not fitting the plot. PlanBuild files named vg_<role>_<biome|any>_<name> " +
                      "join by themselves (ADMIN.md)."));
            _mistlands = cfg.Bind(Section, "MistlandsSettlement", VillageBuildings81.Defaults["MistlandsSettlement"],
                Admin("P-VAMP-81: the whole buildings of the Mistlands settlements. Format: role: key, key; " +
                      "role: key (roles house, hall, workshop, farm; keys vv:<Vikings Village building>, " +
                      "pb:<PlanBuild file name>). Skipped: not installed, failing the whole-building rules " +
                      "(closed roof, a door, no stilts outside the Swamp, no ruin, nothing loose on the " +
                      "roof) or not fitting the plot. PlanBuild files named vg_<role>_<biome|any>_<name> " +
                      "join by themselves (ADMIN.md)."));
            _hamlet = cfg.Bind(Section, "VvHamlet", VillageBuildings81.Defaults["VvHamlet"],
                Admin("P-VAMP-81: the whole buildings round a Vikings Village hamlet (town-hamlet). Format: " +
                      "role: key, key; role: key (roles house, hall, workshop, farm; keys vv:<Vikings " +
                      "Village building>, pb:<PlanBuild file name>). Skipped: not installed, failing the " +
                      "whole-building rules (closed roof, a door, no stilts outside the Swamp, no ruin, " +
                      "nothing loose on the roof) or not fitting the plot. PlanBuild files named vg_<role>_" +
                      "<biome|any>_<name> join by themselves (ADMIN.md)."));
            _fishing = cfg.Bind(Section, "VvFishing", VillageBuildings81.Defaults["VvFishing"],
                Admin("P-VAMP-81: the whole buildings round a Vikings Village fishing village " +
                      "(town-fishing). Format: role: key, key; role: key (roles house, hall, workshop, " +
                      "farm; keys vv:<Vikings Village building>, pb:<PlanBuild file name>). Skipped: not " +
                      "installed, failing the whole-building rules (closed roof, a door, no stilts outside " +
                      "the Swamp, no ruin, nothing loose on the roof) or not fitting the plot. PlanBuild " +
                      "files named vg_<role>_<biome|any>_<name> join by themselves (ADMIN.md)."));
            _market = cfg.Bind(Section, "VvMarket", VillageBuildings81.Defaults["VvMarket"],
                Admin("P-VAMP-81: the whole buildings round a Vikings Village market town (town-market). " +
                      "Format: role: key, key; role: key (roles house, hall, workshop, farm; keys " +
                      "vv:<Vikings Village building>, pb:<PlanBuild file name>). Skipped: not installed, " +
                      "failing the whole-building rules (closed roof, a door, no stilts outside the Swamp, " +
                      "no ruin, nothing loose on the roof) or not fitting the plot. PlanBuild files named " +
                      "vg_<role>_<biome|any>_<name> join by themselves (ADMIN.md)."));
            // This default is written out again as Apply's fallback, so a change to it must be
            // made in both places.
            _chains = cfg.Bind(Section, "ChainWorkshops",
                "kiln: vv:Smithy; bakery: vv:Tavern, vv:Foragers hut; meadery: vv:Beekeepers apiary, " +
                "vv:Tavern; smokehouse: vv:Huntsmans lodge; tannery: vv:Huntsmans lodge, vv:Woodcutters hut",
                Admin("P-VAMP-81: the whole workshop building of each production chain: chain: key, key; " +
                      "... (chains kiln, bakery, meadery, smokehouse, tannery). None installed or fitting: " +
                      "the village's own workshop list."));
            // The defaults come from UpgradeDefaults under "Stone", "IronBound" and "BlackMarble",
            // the same keys Apply writes into Upgrades.
            _upStone = cfg.Bind(Section, "UpgradeStone", VillageBuildings81.UpgradeDefaults["Stone"],
                Admin("P-VAMP-81: the whole building a house or hall becomes when upgraded to stone (role: " +
                      "key, ...; empty for a role = that upgrade is never posted)."));
            _upIron = cfg.Bind(Section, "UpgradeIronBound", VillageBuildings81.UpgradeDefaults["IronBound"],
                Admin("P-VAMP-81: the whole building a house or hall becomes when upgraded to iron-bound " +
                      "(role: key, ...; empty for a role = never posted)."));
            _upMarble = cfg.Bind(Section, "UpgradeBlackMarble", VillageBuildings81.UpgradeDefaults["BlackMarble"],
                Admin("P-VAMP-81: the whole building a house or hall becomes when upgraded to black marble " +
                      "(role: key, ...; empty = never posted)."));
            // Like the chains default, this text is repeated as Apply's fallback for a null entry.
            _annexes = cfg.Bind(Section, "Annexes",
                "vv:Market stall farmer, vv:Market stall hunter, vv:Market stall brewer, " +
                "vv:Market stall fisher, vv:Market stall merchant",
                Admin("P-VAMP-81: the small whole buildings a settlement adds beside its houses over the " +
                      "days ([Annexes]): key, key, ..."));
            // The empty default adds no folders beyond PlanBuild's own.
            _planBuild = cfg.Bind(Section, "PlanBuildFolders", "",
                Admin("P-VAMP-81: extra folders (separated by ;) the server reads PlanBuild blueprints " +
                      "(.blueprint, .vbuild) from, besides PlanBuild's own save and search folders and " +
                      "BepInEx\\config\\PlanBuild\\blueprints. Only the server's files count."));
            // The empty default leaves every design under the collapse check.
            _overrule = cfg.Bind(Section, "CollapseOverrule", "",
                Admin("P-VAMP-96: the designs the collapse check is overruled for (names separated by " +
                      "commas; pb:<PlanBuild name>, vv:<Vikings Village name> or a plain name for any " +
                      "source). Villages may use them even if the check says they would collapse; every " +
                      "other rule and Sigrun's approval still count. Empty = off (every design is checked). " +
                      "The overruled designs are listed in the log and the health check."));
            // changed is false at startup, so only a non-empty overrule is logged, and the plan
            // cache and health report are not touched.
            ApplyOverrule(changed: false);
            // Later edits pass changed true, which also logs an emptied overrule and resets the
            // site plans and health answer.
            _overrule.SettingChanged += delegate { ApplyOverrule(changed: true); };

            // Apply runs once before any handler is attached, so the static lists are filled
            // before the first edit can arrive.
            Apply();
            // Twenty entries are listed here; _overrule is deliberately absent, so editing it
            // never runs Apply.
            foreach (var e in new[] { _human, _dvergr, _trenta, _alfar,
                         _meadows, _outpost, _steading, _camp, _swamp, _mountain, _mistlands, _hamlet,
                         _fishing, _market, _chains, _upStone, _upIron, _upMarble, _annexes, _planBuild })
            {
                // The handler ignores which entry changed and rebuilds every list, so a single
                // edit costs a full Apply.
                e.SettingChanged += delegate { Apply(); };
            }
        }

        /// <summary>
        /// Builds fresh dictionaries and assigns them whole instead of changing the old ones. Code
        /// that already holds the previous Lists or Upgrades reference keeps an unchanged snapshot.
        /// </summary>
        private static void Apply()
        {
            // Ordinal comparison makes the type names case-sensitive: a lookup with
            // "humanhometown" would miss "HumanHomeTown".
            var lists = new Dictionary<string, string>(StringComparer.Ordinal);
            // Only a null entry falls back to Defaults. An admin who blanks an entry stores an
            // empty string, which is passed on as is and does not restore the default.
            void Set(string type, ConfigEntry<string> e) =>
                lists[type] = e?.Value ?? VillageBuildings81.Defaults[type];
            Set("HumanHomeTown", _human);
            Set("DvergrHomeTown", _dvergr);
            Set("TrentaHomeTown", _trenta);
            Set("AlfarHomeTown", _alfar);
            Set("MeadowsVillage", _meadows);
            Set("ForestOutpost", _outpost);
            Set("PlainsSteading", _steading);
            Set("ClanlessCamp", _camp);
            Set("SwampSettlement", _swamp);
            Set("MountainSettlement", _mountain);
            Set("MistlandsSettlement", _mistlands);
            Set("VvHamlet", _hamlet);
            Set("VvFishing", _fishing);
            Set("VvMarket", _market);
            // Published only after all fourteen types are set, so Lists never holds a partly
            // filled dictionary.
            VillageBuildings81.Lists = lists;
            // Same text as the bound default; it is used only if the entry is null.
            VillageBuildings81.Chains = _chains?.Value ??
                "kiln: vv:Smithy; bakery: vv:Tavern, vv:Foragers hut; meadery: vv:Beekeepers apiary, " +
                "vv:Tavern; smokehouse: vv:Huntsmans lodge; tannery: vv:Huntsmans lodge, vv:Woodcutters hut";
            // The fallback here is an empty string, not UpgradeDefaults. Going by the entries'
            // descriptions, an empty upgrade list means that upgrade is never posted.
            VillageBuildings81.Upgrades = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "Stone", _upStone?.Value ?? "" },
                { "IronBound", _upIron?.Value ?? "" },
                { "BlackMarble", _upMarble?.Value ?? "" }
            };
            // Same text as the bound Annexes default, for a null entry only.
            VillageBuildings81.Annexes = _annexes?.Value ??
                "vv:Market stall farmer, vv:Market stall hunter, vv:Market stall brewer, vv:Market stall " +
                "fisher, vv:Market stall merchant";
            // P-VAMP-92: a changed list re-makes the plan in the sites built under it
            VillageRuntime51R.Forget();
            // P-VAMP-96: the Dvergar location list
            RuntimeBuildings96Game.ListsChanged();
        }

        /// <summary>
        /// LogLine returns a line only when some design is overruled. A warning is logged whenever
        /// one exists, and the "no design overruled" info line only after an edit. The cache resets
        /// happen only for edits.
        /// </summary>
        private static void ApplyOverrule(bool changed)
        {
            // A null entry counts as an empty overrule, which turns the overrule off.
            CollapseOverrule96.Set(_overrule?.Value ?? "");
            // P-VAMP-96: say the overrule in the log as well as in the health check; at startup it is
            // spoken once; when changed, the new overrule too
            string line = CollapseOverrule96.LogLine(null);
            // At startup with an empty overrule nothing is logged at all.
            if (line != null) Plugin.Log.LogWarning(line);
            else if (changed) Plugin.Log.LogInfo("Collapse check: no design overruled " +
                                                 "([VillageBuildings] CollapseOverrule is empty).");
            // Skipped at startup, so Bind's first call does not clear plans or post a health
            // report.
            if (changed)
            {
                // the build plan of the sites (P-VAMP-92) and the last health answer
                VillageRuntime51R.Forget();
                // Refreshes the health answer so it lists the new overrule set.
                Collapse93Game.ReportHealth();
            }
        }

        /// <summary>P-VAMP-81: the blueprint folders the game adds to PlanBuild's own load list.</summary>
        internal static string PlanBuildFolders { get { return _planBuild?.Value ?? ""; } }
    }
}
