/*
 * Binds the admin-only caravan raid loot settings and reads them back clamped. Until Bind runs,
 * GuardRadius and Settings use the same defaults as the bindings. Settings also carries the
 * server's day length in seconds alongside the goods' lifetime in days.
 */
using System;
using Jotunn.Configs;
using BepInEx.Configuration;
using ZaltaVel.Logic.Village57;
using ZaltaVel.Logic.Village58;

namespace ZaltaVel.Game.Village57
{
    internal static class Config57
    {
        /// <summary>
        /// Internal, so other code can match this section by name.
        /// </summary>
        internal const string Section = "CaravanRaidLoot";
        private static ConfigEntry<bool> _on;
        private static ConfigEntry<float> _speed, _days, _guard;
        private static ConfigEntry<int> _size;
        /// <summary>
        /// Each entry is flagged IsAdminOnly; only the number entries pass a range.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        internal static void Bind(ConfigFile cfg)
        {
            _on = cfg.Bind(Section, "Enabled", true, Admin("P-VAMP-57: Bloodreavers who rob a caravan carry the goods back to their camp (split between them; killing one drops its share), where they go into the camp's loot chest; a robbery nobody sees puts the goods straight into the chest. Off: P-VAMP-56's rule (the raiders leave at once with the goods)."));
            _speed = cfg.Bind(Section, "WalkSpeed", 2.5f, Admin("P-VAMP-57: metres per second the raiders walk home with the goods (their own AI near players; the server moves them on its timer farther away, frozen beyond 1.5 km as the caravans). Untuned.", new AcceptableValueRange<float>(0.5f, 10f)));
            _size = cfg.Bind(Section, "ChestSize", 100, Admin("P-VAMP-57: the most goods a camp's loot chest holds (items in all); what does not fit is used up by the camp at once. Untuned.", new AcceptableValueRange<int>(1, 1000)));
            _days = cfg.Bind(Section, "GoodsLastDays", 0f, Admin("P-VAMP-57: in-game days goods stay in a camp's loot chest before the camp uses them up (0 = until someone takes them). Untuned.", new AcceptableValueRange<float>(0f, 100f)));
            _guard = cfg.Bind(Section, "GuardRadius", 30f, Admin("P-VAMP-58: a camp's loot chest takes no damage until its war totem is broken AND no living Bloodreaver of the camp stands within this many metres of it (flat distance); the attacker is told why. Untuned.", new AcceptableValueRange<float>(0f, 200f)));
        }

        /// <summary>
        /// Falls back to 30 m when unbound, then goes through ChestGuard58.ClampRadius.
        /// </summary>
        internal static float GuardRadius => ChestGuard58.ClampRadius(_guard?.Value ?? 30f);

        /// <summary>The on-site settings; the day length is the server's clock (30 min when unknown).</summary>
        internal static LootSettings57 Settings()
        {
            // The fallback of 1800 s (30 min) is used when EnvMan is absent, reports a day length
            // of zero or less, or throws; errors are swallowed.
            var day = 1800f;
            try { if (EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0) day = EnvMan.instance.m_dayLengthSec; } catch { }
            // Each value is clamped again to its bound range, with the bound default when unbound;
            // a WalkSpeed of 12, for example, would read as 10.
            return new LootSettings57
            {
                On = _on?.Value ?? true,
                WalkSpeed = Math.Max(0.5f, Math.Min(10f, _speed?.Value ?? 2.5f)),
                ChestSize = Math.Max(1, Math.Min(1000, _size?.Value ?? 100)),
                GoodsLastDays = Math.Max(0f, Math.Min(100f, _days?.Value ?? 0f)),
                DaySeconds = day,
            };
        }
    }
}
