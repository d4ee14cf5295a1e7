/*
 * Binds the coffin bonus table and the two Hammer recipes as admin-only settings. Table turns the
 * bonus text into Havens37.Bonus entries, caches them, and reports any entries the parser skipped.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Havens
{
    // Havens (P-VAMP-37): the bonuses a vampire gets while in his own
    // coffin, and the Hammer costs of the haven pieces. The bonus table is
    // one string setting, parsed again whenever its text changes.
    internal static class VgConfig37H
    {
        internal static ConfigEntry<string> CoffinBonuses, MarbleCoffinRecipe, ShutterRecipe;

        private static Havens37.Bonus[] _table;
        private static string _tableText;

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            // The default text comes from formatting Havens37.DefaultBonuses, so it is always in
            // the form that Havens37.Parse reads.
            CoffinBonuses = cfg.Bind("Havens", "CoffinBonuses",
                Havens37.Format(Havens37.DefaultBonuses()),
                Admin("P-VAMP-37 2.1: bonuses for the vampire whose coffin " +
                    "(spawn point) it is, as tier=torpor%/mist%/rested minutes: " +
                    "torpor waking time cut, Mist Escape cooldown cut, extra " +
                    "Rested minutes after day sleep. Tier 1 = wooden coffin, " +
                    "2 = vampire coffin, 3 = black-marble coffin."));
            MarbleCoffinRecipe = cfg.Bind("Havens", "MarbleCoffinRecipe",
                "BlackMarble:20,Bloodbag:10,GiantBloodSack:2",
                Admin("P-VAMP-37 2.1: Hammer cost of the black-marble coffin " +
                    "(tier 3)."));
            ShutterRecipe = cfg.Bind("Havens", "ShutterRecipe", "Wood:4,Resin:1",
                Admin("P-VAMP-37 2.2: Hammer cost of a sun-proof shutter " +
                    "(anyone may build it)."));
        }

        /// <summary>The parsed bonuses, rebuilt only when the setting changes.</summary>
        internal static Havens37.Bonus[] Table
        {
            get
            {
                // Before Bind runs the entry is null, and the table is parsed from an empty string
                // instead.
                var text = CoffinBonuses?.Value ?? "";
                // Parsing and warning happen only on the first read or after the text changes. A
                // bad entry is therefore logged and reported once per edit, not on every read.
                if (_table == null || text != _tableText)
                {
                    var ignored = new List<string>();
                    // Parse adds a reason to ignored for each entry it skips, and the loop below
                    // logs and reports each reason.
                    _table = Havens37.Parse(text, ignored);
                    _tableText = text;
                    foreach (var why in ignored)
                    {
                        Plugin.Log.LogWarning("Config entry ignored: " + why);
                        Health.HealthHooks.Report("config", why);
                    }
                }
                return _table;
            }
        }
    }
}
