/*
 * Wires the settlement-stone feature into the plugin. Bind registers its admin-only config
 * entries, and Install checks the Enabled switch, then whether Vikings Village is present, and
 * logs the result. Install sets no state here, and Update passes every call on to
 * StonesClient43b2.Tick whatever Install found. AllowDamage lets every hit through, and this part
 * adds no Harmony patch classes.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Game.Villages;

namespace ZaltaVel.Settlements.Part43b2 {
    // P-VAMP-43b part 2: the settlement stones. Every place with people gets a Vikings Village stone, built once
    // when a player first comes near (needs Vikings Village).
    internal static class Module43b2 {
        internal static void Bind(ConfigFile cfg) {
            // Must run before Install, because Install reads Config43b2.Enabled.
            Config43b2.Bind(cfg);
        }

        internal static void Install() {
            // If Enabled is still null because Bind never ran, the feature counts as on; only an
            // explicit false stops here.
            if (!(Config43b2.Enabled?.Value ?? true)) {
                Plugin.Log.LogInfo("Settlement stones (P-VAMP-43b part 2): [SettlementStones] Enabled = false; no Vikings Village stones are built.");
                return;
            }

            // The config switch is checked first, so a disabled feature logs that reason even when
            // Vikings Village is also absent.
            if (!VvInterop.Installed) {
                Plugin.Log.LogInfo("Settlement stones (P-VAMP-43b part 2): Vikings Village is not installed; no stones are built.");
                return;
            }

            Plugin.Log.LogInfo("Settlement stones (P-VAMP-43b part 2): every place with people gets a Vikings Village stone when a player first comes near.");
        }

        internal static void Update() {
            StonesClient43b2.Tick();
        }

        /// <summary>
        /// Returns true for every target and hit, so this module never vetoes damage.
        /// </summary>
        internal static bool AllowDamage(Character target, HitData hit) {
            return true;
        }

        /// <summary>
        /// An empty array: this part hands no Harmony patch classes to the plugin.
        /// </summary>
        internal static readonly Type[] Patches = new Type[0];
    }

    internal static class Config43b2 {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> UseShippedMarkerNames;
        internal static ConfigEntry<bool> CopyToVikingsVillageFolder;
        internal static ConfigEntry<float> BuildRange;
        internal static ConfigEntry<float> PinRadius;
        internal static ConfigEntry<float> BossLairMin;
        internal static ConfigEntry<float> OverlapMargin;
        internal static ConfigEntry<float> RadiusMargin;

        /// <summary>
        /// Every entry built through this helper is marked IsAdminOnly. A null range gives the
        /// entry no acceptable-value bound, which is how the two bool entries are bound.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null) {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg) {
            Enabled = cfg.Bind("SettlementStones", "Enabled", true,
                Admin("P-VAMP-43b: every place with people (Meadows villages, Black Forest outposts, Plains steadings, Swamp, Mountain and Mistlands settlements; not camps) gets a Vikings Village stone, built once when a player first comes near. Needs Vikings Village."));
            // Float entries carry AcceptableValueRange bounds, for example 50 to 1000 here, so
            // config values outside them are brought back into range by BepInEx.
            BuildRange = cfg.Bind("SettlementStones", "BuildRange", 200f,
                Admin("P-VAMP-43b: the server orders a stone only from a player this close to the place (metres). Players report from 120 m.", new AcceptableValueRange<float>(50f, 1000f)));
            PinRadius = cfg.Bind("SettlementStones", "MapPinRadius", 100f,
                Admin("P-VAMP-43b: a place with a stone gets a map pin with its name once a player comes this close (metres).", new AcceptableValueRange<float>(10f, 1000f)));
            BossLairMin = cfg.Bind("SettlementStones", "MinDistanceFromBosses", 300f,
                Admin("P-VAMP-43b: no stone closer than this to a boss altar or a Blóðætt lair (metres; checked before it is built; the place is skipped for good).", new AcceptableValueRange<float>(0f, 5000f)));
            OverlapMargin = cfg.Bind("SettlementStones", "OverlapMargin", 0f,
                Admin("P-VAMP-43b: free ground kept between a stone's village and any OTHER location (metres, on top of both radii). The place's own location never counts.", new AcceptableValueRange<float>(0f, 500f)));
            RadiusMargin = cfg.Bind("SettlementStones", "RadiusMargin", 8f,
                Admin("P-VAMP-43b: the stone's village radius is the layout's reach plus this (metres, rounded up to 5, at least 20).", new AcceptableValueRange<float>(0f, 100f)));
            UseShippedMarkerNames = cfg.Bind("SettlementStones", "UseShippedMarkerNames", true,
                Admin("P-VAMP-43b: the markers-only templates use only marker names found in Vikings Village's shipped Hamlet template (read as data)."));
            CopyToVikingsVillageFolder = cfg.Bind("SettlementStones", "CopyToVikingsVillageFolder", true,
                Admin("P-VAMP-43b / P-VAMP-44: only if Vikings Village cannot load a template from Blóðætt's own config folder: copy it into Vikings Village's blueprints folder (config/VikingsVillage/blueprints), log the copy and load it from there. On by default; off = Blóðætt never writes into another mod's folder (that place then gets no stone)."));
        }
    }
}
