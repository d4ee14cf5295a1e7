using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>City builder links, part 3: learning-only mod checks, the damage takeover and the town mood.
    /// Pure logic: no game state is touched here.</summary>
    public static partial class Vcb52_3
    {
        /// <summary>Mod list state of a refused mod.</summary>
        public const string ModsetAbsent = "absent";
        /// <summary>Packages that must be listed as absent.</summary>
        public static readonly string[] LearningOnlyPackages =
        {
            "RustyProductions-ValheimCityBuilder",
            "RustyProductions-World_Edit",
            "SampleAuthor-World_Edit_Commands"
        };
        /// <summary>Config files of the learning-only mods.</summary>
        public static readonly string[] LearningOnlyConfigFiles =
        {
            "rusty.valheimcitybuilder.cfg",
            "rusty.worldedit.cfg",
            "world_edit_commands.cfg"
        };

        /// Mood steps back toward 0 once per this many in-game days without a bite.
        public const int DefaultRecoveryDays = 1;
        /// <summary>Damage at or below this is ignored.</summary>
        public const float MinDamage = 0.1f;
        /// <summary>
        /// Moods are never above 0 or below -5, and every mood helper clamps into this range.
        /// </summary>
        public const int MoodMax = 0;
        public const int MoodMin = -5;

        // ------------------------------ Type and member names looked up by reflection ------------------------------
        public const string AnnoModeType = "ValheimAnno.AnnoMode";
        public const string AnnoModeActiveField = "Active";
        public const string PluginType = "ValheimAnno.Plugin";
        public const string PluginCityActiveProperty = "CityActive";

        // ------------------------------ Mod list checks ------------------------------
        /// <summary>Modpack profile check for the learning-only mods: each listed, each absent.
        /// Empty = nothing wrong.</summary>
        public static List<string> ModsetProblems(IList<KeyValuePair<string, string>> rows)
        {
            List<string> missing = new List<string>();
            foreach (string package in LearningOnlyPackages)
            {
                bool listed = false;
                if (rows != null)
                    foreach (KeyValuePair<string, string> row in rows)
                    {
                        if (!StringComparer.OrdinalIgnoreCase.Equals((row.Key ?? "").Trim(), package)) continue;
                        listed = true;
                        string state = (row.Value ?? "").Trim();
                        if (!StringComparer.OrdinalIgnoreCase.Equals(state, ModsetAbsent))
                            missing.Add(package + " is in the Belrolin mod list as '" + state + "' (learning and test mod: Val nam tester only, state must be absent)");
                    }
                if (!listed)
                    missing.Add(package + " is missing from the Belrolin mod list (list it as absent, so the profile check refuses it)");
            }
            return missing;
        }

        /// <summary>True for a config file of a learning-only mod, or any file starting with "rusty.".</summary>
        public static bool IsLearningOnlyConfig(string file)
        {
            // Null and blank names give false. The prefix test also matches any other file whose
            // name starts with "rusty.".
            string f = (file ?? "").Trim();
            foreach (string listed in LearningOnlyConfigFiles)
                if (StringComparer.OrdinalIgnoreCase.Equals(f, listed)) return true;
            return f.StartsWith("rusty.", StringComparison.OrdinalIgnoreCase);
        }

        // ------------------------------ Damage takeover ------------------------------
        /// <summary>Whether a hit on a vampire is ours to handle.</summary>
        public static bool Owed(bool victimIsVampire, bool sunTick, bool stakedOrTorpor, bool attackerIsPlayer,
            bool attackerIsRaidNpc, bool ownHit)
        {
            // Only hits on a vampire qualify, and any one of the listed causes is enough.
            return victimIsVampire && (sunTick || stakedOrTorpor || attackerIsPlayer || attackerIsRaidNpc || ownHit);
        }

        public static bool TakeOver(bool enabled, bool localPlayer, bool cityView, bool owed, bool reentrant)
        {
            // A hit arriving while reentrant is true is never taken over, so the handling cannot
            // recurse into itself.
            return enabled && localPlayer && cityView && owed && !reentrant;
        }

        /// <summary>Health after the damage, never below 0; damage that is NaN or at most MinDamage changes nothing.</summary>
        public static float HealthAfter(float health, float damage)
        {
            // Example: health 100 with damage 30 gives 70, and damage 150 gives 0. Damage of 0.1
            // or any negative amount leaves 100, so this never heals.
            if (float.IsNaN(damage) || damage <= MinDamage) return health;
            return Math.Max(0f, health - damage);
        }
    }
}
