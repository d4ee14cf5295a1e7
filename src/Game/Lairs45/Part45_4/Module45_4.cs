/*
 * Binds five admin-only entries for the tower under one config section, turns them into tower
 * settings with fixed floor, guard and chest counts, and registers the tower builder. Install
 * stores the builder, and Settings feeds both construction and the later shape check. Each Update
 * advances the floor darkness and then compares the synced interior height with the height of the
 * tower built at game start, warning once on a mismatch. Bind must run before Settings for config
 * values to count; until then Settings uses the same defaults that Bind declares.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Settlements;

namespace ZaltaVel.Game.Lairs45.Part45_4
{
    // P-VAMP-45, part 4 (Logic.Lairs45) -- Zillah's tower: its config, its settings, its builder and
    // the darkness of its floors.
    internal static class Module45_4
    {
        /// <summary>
        /// Shared by every entry in Bind and quoted in the mismatch warning, so renaming it moves
        /// all five settings to a new section.
        /// </summary>
        internal const string Section = "ZillahTower";

        internal static ConfigEntry<int> DarkFloors;
        internal static ConfigEntry<float> InteriorHeight;
        internal static ConfigEntry<float> MinAmbient;
        internal static ConfigEntry<float> LightRefreshSeconds;
        internal static ConfigEntry<float> LightRadius;

        /// <summary>
        /// Empty: this part adds no Harmony patches.
        /// </summary>
        internal static readonly Type[] Patches = new Type[0];

        /// <summary>
        /// Wraps the text and optional range with IsAdminOnly set, so every entry bound through it
        /// is flagged as admin-only.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            DarkFloors = cfg.Bind(Section, "DarkFloors", 2, Admin("P-VAMP-45: the last floors where every light is out (above them lights fade floor by floor).", new AcceptableValueRange<int>(1, 11)));
            InteriorHeight = cfg.Bind(Section, "InteriorHeight", 6000f, Admin("P-VAMP-45: metres from the fort up to the tower's top floor (an interior, as vanilla dungeons). Built at game start. New worlds only.", new AcceptableValueRange<float>(3500f, 9000f)));
            MinAmbient = cfg.Bind(Section, "MinAmbient", 0f, Admin("P-VAMP-45: brightness of the last floor's surroundings (1 = as the top floor, 0 = black); every floor is darker than the one above.", new AcceptableValueRange<float>(0f, 1f)));
            LightRefreshSeconds = cfg.Bind(Section, "LightRefreshSeconds", 0.5f, Admin("P-VAMP-45: seconds between the darkness checks inside the tower (floor, and the lights near the player).", new AcceptableValueRange<float>(0.1f, 5f)));
            LightRadius = cfg.Bind(Section, "LightRadius", 64f, Admin("P-VAMP-45: lights this close to the player are dimmed inside the tower (metres).", new AcceptableValueRange<float>(8f, 200f)));
        }

        /// <summary>
        /// Each value falls back to its Bind default while the entry is null, e.g. an unbound
        /// DarkFloors gives 2. The result passes through Clamped, so callers always get the clamped
        /// form.
        /// </summary>
        internal static TowerSettings45 Settings()
        {
            var s = default(TowerSettings45);
            s.Floors = 7; s.DarkFloors = DarkFloors?.Value ?? 2;
            s.GuardsPerFloor = 3;
            s.ChestEveryFloors = 2;
            s.InteriorHeight = InteriorHeight?.Value ?? 6000f;
            s.MinAmbient = MinAmbient?.Value ?? 0f;
            return s.Clamped();
        }

        internal static void Install()
        {
            // Keyed by "Zillah"; a second Install replaces the builder rather than adding another.
            Lairs45Module.Builders["Zillah"] = ZillahTower45Game.Build;
        }

        internal static void Update()
        {
            // A failure in either step is logged as a warning and retried on the next Update; if
            // Tick throws, the shape check is skipped for that call.
            try
            {
                ZillahDark45.Tick();
                WarnShapeOnce();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Zillah's tower update failed: " + e.Message); }
        }

        // A changed InteriorHeight cannot be applied to an already-built tower: warn once.
        private static void WarnShapeOnce()
        {
            var built = ZillahTower45Game.Built;
            // Nothing to compare until a tower exists and the config is bound; after one warning
            // the check stops for good.
            if (_warnedShape || built == null || InteriorHeight == null) return;
            var want = Settings();
            // Compares clamped heights with a 0.01 tolerance, e.g. 6000 against 6000.004 gives no
            // warning, but 6000 against 6500 does.
            if (Math.Abs(want.InteriorHeight - built.Settings.InteriorHeight) < 0.01f) return;
            // Set before logging and never reset here, so the warning appears at most once per
            // process.
            _warnedShape = true;
            Plugin.Log.LogWarning($"Zillah's tower: the synced [{Section}] InteriorHeight {want.InteriorHeight:0} differs from the one built at game start ({built.Settings.InteriorHeight:0}); use the same value on every machine and restart.");
        }
        private static bool _warnedShape;
    }
}
