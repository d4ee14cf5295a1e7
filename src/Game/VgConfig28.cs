/*
 * Registers the admin-only torpor, frenzy and beheading settings and caches the per-generation
 * wake table as a parsed array. Reparse rebuilds that cache from the gen=minutes text through
 * GenTable.Parse, with Torpor28's defaults as fallback; it runs once in Bind and again whenever
 * that entry changes. WakeSeconds and MaxWakeTicks pass the cached table plus the live seat-holder
 * and second-generation minutes (2 and 1 when unbound) to Torpor28; MaxWakeTicks turns seconds
 * into .NET ticks by multiplying by 1e7, so 600 seconds become 6,000,000,000 ticks.
 */
using BepInEx.Configuration;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-28. Torpor wake and blood frenzy: how long a vampire lies in
    /// torpor before waking by themselves, the blood after waking, and the low-blood frenzy.
    ///
    /// Server-synced (admin only, live): the wake table, the seat-holder and 2nd-generation
    /// wake numbers, the frenzy numbers, the head axe.
    /// </summary>
    internal static class VgConfig28
    {
        /// <summary>
        /// Text form only; wake calculations read the parsed WakeTable, which changes solely
        /// through Reparse.
        /// </summary>
        internal static ConfigEntry<string> WakeMinutesByGeneration;
        /// <summary>
        /// Both wake entries are limited to 0.1 to 600 minutes; WakeBloodPercent is a share of
        /// capacity from 0 to 100.
        /// </summary>
        internal static ConfigEntry<float> SeatHolderWakeMinutes, SecondGenerationWakeMinutes, WakeBloodPercent;
        internal static ConfigEntry<bool> FrenzyEnabled, FrenzyPull;
        internal static ConfigEntry<float> FrenzyThresholdPercent, FrenzySeconds, FrenzyCooldownSeconds,
            FrenzySpeedBonusPercent, FrenzyTargetRange, FrenzyRevealMeters;
        internal static ConfigEntry<bool> BeheadEnabled;

        /// <summary>
        /// Returns the cached array itself, not a copy, so a caller that writes into it alters
        /// every later wake calculation.
        /// </summary>
        internal static float[] WakeTable { get { return _wakeTable; } }

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null) =>
            new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Must run before the entry-backed accessors use configured numbers; until then they use
        /// the built-in fallbacks.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // The default is the default table formatted back to text, so an untouched config
            // parses to the same numbers the field initialiser holds.
            WakeMinutesByGeneration = cfg.Bind("Torpor", "WakeMinutesByGeneration",
                GenTable.Format(Torpor28.DefaultWakeMinutes()),
                Admin("P-VAMP-28 1.3: minutes a vampire lies in torpor before waking by themselves, as gen=minutes "
                    + "pairs (default: 12th-13th 10, 9th-11th 7, 6th-8th 5, 4th-5th 3). Seat holders and the 2nd "
                    + "generation use the two entries below."));
            SeatHolderWakeMinutes = cfg.Bind("Torpor", "SeatHolderWakeMinutes", 2f,
                Admin("P-VAMP-28 1.3: torpor minutes of a seat holder (default 2).",
                    new AcceptableValueRange<float>(0.1f, 600f)));
            SecondGenerationWakeMinutes = cfg.Bind("Torpor", "SecondGenerationWakeMinutes", 1f,
                Admin("P-VAMP-28 1.3: torpor minutes of the 2nd generation (default 1).",
                    new AcceptableValueRange<float>(0.1f, 600f)));
            WakeBloodPercent = cfg.Bind("Torpor", "WakeBloodPercent", 20f,
                Admin("P-VAMP-28 1.3 / 3.2: blood (percent of the capacity) a vampire has after waking from torpor "
                    + "by themselves (default 20).", new AcceptableValueRange<float>(0f, 100f)));

            FrenzyEnabled = cfg.Bind("Frenzy", "Enabled", true,
                Admin("P-VAMP-28 3.1: low blood starts a blood frenzy."));
            // Example: with a capacity of 200 blood and the default 10, a frenzy can start once
            // blood drops below 20.
            FrenzyThresholdPercent = cfg.Bind("Frenzy", "ThresholdPercent", 10f,
                Admin("P-VAMP-28 3.1: blood below this percent of the capacity starts a frenzy (default 10).",
                    new AcceptableValueRange<float>(0f, 100f)));
            FrenzySeconds = cfg.Bind("Frenzy", "Seconds", 20f,
                Admin("P-VAMP-28 3.1: how long a frenzy lasts (default 20).", new AcceptableValueRange<float>(1f, 600f)));
            FrenzyCooldownSeconds = cfg.Bind("Frenzy", "CooldownSeconds", 120f,
                Admin("P-VAMP-28 3.1: seconds after a frenzy before another can start (default 120).",
                    new AcceptableValueRange<float>(0f, 3600f)));
            FrenzySpeedBonusPercent = cfg.Bind("Frenzy", "SpeedBonusPercent", 20f,
                Admin("P-VAMP-28 3.1: extra movement speed in a frenzy (default +20 %).",
                    new AcceptableValueRange<float>(0f, 200f)));
            FrenzyPull = cfg.Bind("Frenzy", "PullTowardsTarget", true,
                Admin("P-VAMP-28 3.1: while you give no movement input, a frenzied vampire walks towards the "
                    + "creature it is drawn to (the facing is always turned to it)."));
            FrenzyTargetRange = cfg.Bind("Frenzy", "TargetRange", 30f,
                Admin("P-VAMP-28 3.1: how far a frenzied vampire looks for a living creature to be drawn to, in "
                    + "metres.", new AcceptableValueRange<float>(1f, 200f)));
            FrenzyRevealMeters = cfg.Bind("Frenzy", "RevealMeters", 30f,
                Admin("P-VAMP-28 3.1: mortal players this close to a frenzied vampire are told it is a vampire "
                    + "(villagers and hunters use the village reveal rule).",
                    new AcceptableValueRange<float>(0f, 200f)));

            BeheadEnabled = cfg.Bind("Behead", "Enabled", true,
                Admin("P-VAMP-28 4.1: a heavy axe or two-handed hit on a vampire in torpor is final death."));

            // Only this entry needs a hook because it alone is cached; every other entry is read
            // live. Each Bind call adds one more handler.
            WakeMinutesByGeneration.SettingChanged += delegate { Reparse(); };
            // Parses right away so the cache reflects a value already saved in the file, not just
            // the initialiser defaults.
            Reparse();
        }

        private static void Reparse()
        {
            // GenTable.Parse gets null when the entry is unbound, and Torpor28's default table as
            // its fallback argument; the whole array reference is swapped, never edited in place.
            _wakeTable = GenTable.Parse(WakeMinutesByGeneration?.Value,
                Torpor28.DefaultWakeMinutes());
        }

        /// <summary>Seconds a vampire of the given generation lies in torpor before waking.</summary>
        internal static float WakeSeconds(int generation, bool seatHolder) =>
            Torpor28.WakeSeconds(generation, seatHolder, WakeTable, SeatHolderWakeMinutes?.Value ?? 2f,
                SecondGenerationWakeMinutes?.Value ?? 1f);

        /// <summary>The longest configured wake, in .NET ticks.</summary>
        internal static long MaxWakeTicks =>
            (long)(Torpor28.MaxWakeSeconds(WakeTable, SeatHolderWakeMinutes?.Value ?? 2f,
                SecondGenerationWakeMinutes?.Value ?? 1f) * 1e7f);

        /// <summary>
        /// Initialised to the defaults so WakeTable and WakeSeconds work even if Bind never runs.
        /// </summary>
        private static float[] _wakeTable = Torpor28.DefaultWakeMinutes();
    }
}
