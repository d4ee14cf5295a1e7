/*
 * Binds the admin-only Feed section: health and blood per sip and per second of drain, the faint
 * threshold and duration, bite reach, hold time, cooldown and tick cadence. The entries stay null
 * until Bind runs, so feed code must read them only afterwards. BepInEx clamps each value from the
 * file into its acceptable range before it is read.
 */
using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    // P-VAMP-25 S5/S6 (0.21.0): the vampire feed (server-only tuning).
    internal static class VgConfig15C
    {
        internal static ConfigEntry<float> SipHealth, SipBlood;
        internal static ConfigEntry<float> DrainPerSecond, DrainBloodPerSecond;
        internal static ConfigEntry<float> FaintThreshold, FaintSeconds;
        internal static ConfigEntry<float> ReachMeters, HoldSeconds, SipCooldownSeconds, DrainTickSeconds;

        internal static void Bind(ConfigFile cfg)
        {
            // Per-sip values and per-second drain values are separate entries, so tuning a sip
            // leaves the drain untouched.
            SipHealth = cfg.Bind("Feed", "SipHealth", 10f, Admin("Health a human player or villager loses from one sip of a vampire's bite (never below 1).", new AcceptableValueRange<float>(0f, 1000f)));
            SipBlood = cfg.Bind("Feed", "SipBlood", 10f, Admin("Blood the vampire gains from one sip.", new AcceptableValueRange<float>(0f, 1000f)));
            DrainPerSecond = cfg.Bind("Feed", "DrainPerSecond", 15f, Admin("Health per second a full drain (held bite) takes from the victim.", new AcceptableValueRange<float>(0f, 1000f)));
            DrainBloodPerSecond = cfg.Bind("Feed", "DrainBloodPerSecond", 10f, Admin("Blood per second the vampire gains during a full drain.", new AcceptableValueRange<float>(0f, 1000f)));
            // A fraction, not an absolute amount. At max health 200 the default 0.25 means
            // fainting at or under 200 × 0.25 = 50 health.
            FaintThreshold = cfg.Bind("Feed", "FaintThreshold", 0.25f, Admin("Fraction of max health at or under which a drained victim faints (lies down, cannot act).", new AcceptableValueRange<float>(0f, 1f)));
            FaintSeconds = cfg.Bind("Feed", "FaintSeconds", 30f, Admin("Seconds a fainted victim lies helpless before they come to by themselves.", new AcceptableValueRange<float>(1f, 3600f)));
            ReachMeters = cfg.Bind("Feed", "ReachMeters", 3f, Admin("Reach of the bite in metres (the server allows a small tolerance on top).", new AcceptableValueRange<float>(0.5f, 20f)));
            // The description makes this the boundary between the two feed kinds: releasing before
            // it counts as a sip, holding past it counts as a full drain.
            HoldSeconds = cfg.Bind("Feed", "HoldSeconds", 0.5f, Admin("Hold the bite input at least this long for a full drain; released earlier = a sip.", new AcceptableValueRange<float>(0.1f, 10f)));
            SipCooldownSeconds = cfg.Bind("Feed", "SipCooldownSeconds", 4f, Admin("Seconds between sips (or a drain start) by the same vampire on the same victim (server rate limit).", new AcceptableValueRange<float>(0f, 600f)));
            // The 0.1 second floor matches HoldSeconds' lower limit, so neither timing can be set
            // to zero.
            DrainTickSeconds = cfg.Bind("Feed", "DrainTickSeconds", 0.5f, Admin("Seconds between drain ticks (the client reports the held input at this cadence; the server applies health per tick).", new AcceptableValueRange<float>(0.1f, 5f)));
        }

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
    }
}
