/*
 * Registers the switch and the two settler caps for village life in grown towns, and returns them
 * as one settings object. Before Bind has run, Settings takes each value from
 * TownLifeSettings55_4.Defaults instead of from config. Either way, the result passes through
 * Clamped.
 */
using BepInEx.Configuration;
using ZaltaVel.Logic.Village55;

namespace ZaltaVel.Game.Village55
{
    /// <summary>
    /// P-VAMP-55: configures Blóðætt's village life in the towns that Vikings Village grows.
    /// This covers the on/off toggle and the cap on our own settlers for each town size.
    /// </summary>
    internal static class Config55_4
    {
        const string Section = "VikingsVillageTownLife";
        static ConfigEntry<bool> _on;
        /// <summary>
        /// Settler caps for ordinary towns and for market towns; Bind bounds each to 0 to 30.
        /// </summary>
        static ConfigEntry<int> _town, _market;

        /// <summary>
        /// Adds the admin-only flag and an optional accepted range; the switch passes none.
        /// </summary>
        static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            // The switch reaches the logic only through Settings; this class never acts on it
            // itself.
            _on = cfg.Bind(Section, "Enabled", true, Admin("P-VAMP-55: a Vikings Village town grown by Blóðætt gets Blóðætt's village life alongside Vikings Village's own once its growth is done: an invisible Blóðætt heart at the town's site marker with food and mead stores and mood, our own settlers in the growth's houses, work spots, annexes, production chains, house upgrades on the growth's houses, and captives and blood tribute when Bloodreavers take it. Vikings Village's villagers, buildings and notice board are never touched. Off: towns finished from now on stay as before (a town that already has its heart keeps it)."));
            _town = cfg.Bind(Section, "TownSettlersMax", 10, Admin("P-VAMP-55: most Blóðætt settlers in a Vikings Village town's growth (Hamlet, Fishing village): one per bed in its houses, up to this.", new AcceptableValueRange<int>(0, 30)));
            _market = cfg.Bind(Section, "MarketTownSettlersMax", 14, Admin("P-VAMP-55: most Blóðætt settlers in a Market town's growth: one per bed in its houses, up to this.", new AcceptableValueRange<int>(0, 30)));
        }

        internal static TownLifeSettings55_4 Settings()
        {
            // Fallbacks come from the logic type's Defaults rather than from literals, so values
            // used before Bind follow that type. Those defaults need not equal the 10 and 14 given
            // to Bind.
            TownLifeSettings55_4 d = TownLifeSettings55_4.Defaults;
            return new TownLifeSettings55_4
            {
                Enabled = _on?.Value ?? d.Enabled,
                TownSettlers = _town?.Value ?? d.TownSettlers,
                MarketSettlers = _market?.Value ?? d.MarketSettlers
            }.Clamped();
        }
    }
}
