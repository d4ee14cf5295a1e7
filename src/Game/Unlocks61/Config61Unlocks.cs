/*
 * Binds the race unlock settings as admin-only config entries and serves them as parsed rules
 * through the Rules getter. Rules joins the six current values into a signature string and
 * rebuilds only when that string differs from the one the cached rules were built from, so an edit
 * takes effect on the next read. Each rebuild logs every rule error and reports a health line.
 * Until Bind has run, the getter falls back to the same defaults Bind uses, so reading Rules early
 * still yields usable rules.
 */
using BepInEx.Configuration;
using ZaltaVel.Game.Health;
using ZaltaVel.Logic.Unlocks61;

namespace ZaltaVel.Game.Unlocks61
{
    /// <summary>
    /// P-VAMP-61/62: the race unlocks' configuration. P-VAMP-62 turns the feature on
    /// (Enabled default true) with per-race requirements as the defaults. The rule
    /// texts are admin-only config: a change takes effect for the next unlock check,
    /// no restart. A text with an error keeps the race locked and is reported in the
    /// log and the health check.
    /// </summary>
    internal static class Config61Unlocks
    {
        /// <summary>
        /// These entries stay null until Bind runs; every reader below guards them with ?. and a
        /// default.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Dvergar;
        internal static ConfigEntry<string> Trenta;
        internal static ConfigEntry<string> Alfar;
        internal static ConfigEntry<float> KillRadius;
        internal static ConfigEntry<float> HitRange;

        /// <summary>
        /// The cached parse, paired with the signature in _sig that it was built from.
        /// </summary>
        private static UnlockRules61 _rules;
        private static string _sig;

        internal static void Bind(ConfigFile cfg)
        {
            // Bind must run before the config file is saved or synced, since only bound entries
            // are written and shown.
            Enabled = cfg.Bind("RaceUnlocks", "Enabled", true,
                Admin("P-VAMP-61/62: race unlocks by playing (on by default since P-VAMP-62). false = every race is open (as P-VAMP-60). true = Human is always free; Dvergar, Trenta and Alfar are locked for a player until they reach the race's condition below (per player by platform id, across all their characters in this world; progress is counted also while false)."));
            Dvergar = cfg.Bind("RaceUnlocks", "Dvergar", "all: boss=Eikthyr, hours=5, missions=3, biome=Mountain",
                Admin("P-VAMP-61/62: what a player must reach to unlock Dvergar (when Enabled)."
                    + Syntax
                    + " Default (P-VAMP-62, every requirement must be met): all: boss=Eikthyr, hours=5, missions=3, biome=Mountain"));
            Trenta = cfg.Bind("RaceUnlocks", "Trenta", "all: boss=gd_king, standing=20, hours=10, camps=1, biome=Swamp, missions=5",
                Admin("P-VAMP-61/62: what a player must reach to unlock Trenta (when Enabled). The same syntax as Dvergar."
                    + " Default (P-VAMP-62, every requirement must be met): all: boss=gd_king, standing=20, hours=10, camps=1, biome=Swamp, missions=5"));
            Alfar = cfg.Bind("RaceUnlocks", "Alfar", "all: boss=Bonemass, boss=Dragon, standing=50, camps=2, hours=20",
                Admin("P-VAMP-61/62: what a player must reach to unlock Alfar (when Enabled). The same syntax as Dvergar; a rule may name several bosses."
                    + " Default (P-VAMP-62, every requirement must be met): all: boss=Bonemass, boss=Dragon, standing=50, camps=2, hours=20"));
            // AcceptableValueRange keeps this between 1 and 500 metres; BossHitRange below allows
            // up to 1000.
            KillRadius = cfg.Bind("RaceUnlocks", "BossKillRadius", 50f,
                Admin("P-VAMP-61: a player this close to a boss or elder when it dies took part in the kill (metres).", new AcceptableValueRange<float>(1f, 500f)));
            HitRange = cfg.Bind("RaceUnlocks", "BossHitRange", 150f,
                Admin("P-VAMP-61: a player who hit the boss or elder took part when they are this close when it dies (metres).", new AcceptableValueRange<float>(1f, 1000f)));
        }

        /// <summary>
        /// Appended only to the Dvergar description; the Trenta and Alfar descriptions refer back
        /// to it.
        /// </summary>
        private const string Syntax =
            " Empty = free (open to everyone). 'never' = only an admin gives it (vg unlock give). Otherwise groups separated by ';', each 'all:' (every condition) or 'any:' (at least one; a group without a word is all:), conditions separated by ','; the race unlocks when every group is met. Conditions: boss=<Eikthyr|TheElder|Bonemass|Moder|Yagluth|Queen|Fader|Brenna|Geirrhafa|Thungr|Zil|Enoch|Irad|Zillah|SeaSerpent> (killed while taking part), bosses=<n> (any n of them), hours=<h> (played on this server, any character), missions=<n> (settlement or town missions completed), standing=<1-100> (reached with any settlement), camps=<n> (Bloodreaver camps freed), biome=<Meadows|BlackForest|Swamp|Mountain|Plains|Mistlands|AshLands|DeepNorth|Ocean> (reached). A text with an error keeps the race locked and is reported in the log and the health check.";

        /// <summary>
        /// Marks an entry IsAdminOnly for ConfigurationManager; a null range leaves the value
        /// unbounded.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>The parsed rules; rebuilt only when a config value changed, so a config edit is live without a restart.</summary>
        internal static UnlockRules61 Rules
        {
            get
            {
                // With the defaults this yields "True|all: boss=Eikthyr, ...|...|50|150", so any
                // changed entry gives a different string.
                string sig = (Enabled?.Value ?? true) + "|"
                    + (Dvergar?.Value ?? "all: boss=Eikthyr, hours=5, missions=3, biome=Mountain") + "|"
                    + (Trenta?.Value ?? "all: boss=gd_king, standing=20, hours=10, camps=1, biome=Swamp, missions=5") + "|"
                    + (Alfar?.Value ?? "all: boss=Bonemass, boss=Dragon, standing=50, camps=2, hours=20") + "|"
                    + (KillRadius?.Value ?? 50f) + "|"
                    + (HitRange?.Value ?? 150f);
                // A null _rules forces the first build even if the signature happens to match.
                if (_rules != null && sig == _sig) return _rules;
                _sig = sig;
                // The fallback values here must match those in the signature and in Bind, or the
                // cache would describe rules other than the ones built.
                _rules = UnlockRules61.Build(
                    Enabled?.Value ?? true,
                    Dvergar?.Value ?? "all: boss=Eikthyr, hours=5, missions=3, biome=Mountain",
                    Trenta?.Value ?? "all: boss=gd_king, standing=20, hours=10, camps=1, biome=Swamp, missions=5",
                    Alfar?.Value ?? "all: boss=Bonemass, boss=Dragon, standing=50, camps=2, hours=20",
                    KillRadius?.Value ?? 50f,
                    HitRange?.Value ?? 150f);
                // Errors are logged once per rebuild, not on every read, so an unchanged bad text
                // does not flood the log.
                foreach (string e in _rules.Errors)
                    Plugin.Log.LogWarning("[RaceUnlocks] " + e + " (the race stays locked until this is fixed).");
                // A throwing health report is swallowed so the freshly built rules are still
                // cached and returned.
                try { HealthHooks.Report("race_unlocks", UnlockHealth61.Line(_rules)); }
                catch { /* health is best-effort */ }
                return _rules;
            }
        }
    }
}
