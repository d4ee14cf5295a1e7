using System;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Rules for the Races of Valheim mod that this one works beside: the human XP and standing
    /// factors, the powers a vampire of a race loses, the Rested buff and the night recovery.
    /// </summary>
    public static class Races37
    {
        // ---- predicates ----

        /// <summary>A player without a race: empty, "Human" or "none".</summary>
        public static bool IsHuman(string race)
        {
            // Whitespace-only counts as human, matching a player who has no race.
            return string.IsNullOrWhiteSpace(race)
                || string.Equals(race.Trim(), "Human", StringComparison.OrdinalIgnoreCase)
                || string.Equals(race.Trim(), "none", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when the race names the wanted race, caseless.</summary>
        public static bool IsRace(string race, string want)
        {
            return !string.IsNullOrEmpty(race)
                && race.Trim().IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---- 1. human XP multiplier ----

        public const float DefaultHumanXpFactor = 2f;

        /// <summary>
        /// The factor for gained XP: 1 for anyone not human, the configured factor (never below 0)
        /// for a human.
        /// </summary>
        public static float XpFactor(string race, float humanFactor)
        {
            // For example, factor 2 gives "Human" and "" double XP and "Alfar" 1. A negative
            // factor gives 0, so humans gain nothing.
            return IsHuman(race) ? Math.Max(0f, humanFactor) : 1f;
        }

        // ---- 2. established standing ----

        /// <summary>The standing factor a human earns, bounded to 1..5.</summary>
        public const float DefaultHumanStandingFactor = 1.5f;
        public const float MinHumanStandingFactor = 1f;
        public const float MaxHumanStandingFactor = 5f;

        /// <summary>Clamp used by config. A NaN gives 1.</summary>
        public static float ClampStandingFactor(float f)
        {
            // For example 0.5 gives 1 and 7 gives 5. NaN is handled first, since Math.Min and
            // Math.Max would pass it through.
            return float.IsNaN(f) ? 1f : Math.Min(MaxHumanStandingFactor, Math.Max(MinHumanStandingFactor, f));
        }

        /// <summary>The standing factor: the clamped human factor for a human, 1 for every other race.</summary>
        public static float StandingFactor(string race, bool isVampire, bool vampireRacePowers, float humanFactor)
        {
            if (!IsHuman(race)) return 1f;
            return ClampStandingFactor(humanFactor);
        }

        // ---- the race mod's frames on the stack ----

        /// <summary>The word in the race mod's assembly name.</summary>
        public const string RovAssemblyWord = "RacesOfValheim";
        public const string Photosynthesis = "Photosynth";
        public const string Heimkall = "Heimkall";
        public const string Sameining = "Sameining";

        /// <summary>Reads assembly.Type.Method of one frame: the race mod's assembly, and a
        /// Type.Method that speaks of the power.</summary>
        public static bool FrameOf(string assemblyName, string typeName, string methodName, string power)
        {
            // Both tests are caseless substrings. For example an assembly containing
            // "RacesOfValheim" with "TrentaPowers.PhotosynthTick" matches the Photosynth power.
            return !string.IsNullOrEmpty(assemblyName)
                && assemblyName.IndexOf(RovAssemblyWord, StringComparison.OrdinalIgnoreCase) >= 0
                && (typeName + "." + methodName).IndexOf(power, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---- 1. the Trenta punishment ----
        /// <summary>
        /// A Trenta vampire loses the race's photosynthesis power.</summary>
        public static bool BlockPhotosynthesis(bool isVampire, string race)
        {
            // Only a vampire loses the power. A non-vampire Trenta keeps it.
            return isVampire && IsRace(race, "Trenta");
        }

        /// <summary>
        /// An Alfar vampire loses the race's teleport.</summary>
        public static bool BlockAlfarTeleport(bool isVampire, string race)
        {
            return isVampire && IsRace(race, "Alfar");
        }

        // ---- Rested: bosses lengthen it ----

        /// <summary>
        /// How long the Rested buff lasts: a base plus minutes per defeated boss, never below 0.
        /// </summary>
        public static float RestedMinutes(MoonSettings s, int bossesDefeated)
        {
            // For example 5 base minutes plus 1 per boss with 3 bosses gives 8 minutes. A negative
            // boss count counts as 0.
            return Math.Max(0f, s.RestBaseMinutes + s.RestMinutesPerBoss * Math.Max(0, bossesDefeated));
        }

        // ---- 2. blinding healing ----

        /// <summary>
        /// The health, in points, that Sameining ends on: one point, whatever the hit left.
        /// </summary>
        public static float SameiningEndHealth(float health)
        {
            if (float.IsNaN(health)) health = 1f;
            return Math.Min(Math.Max(1f, health), 1f);
        }

        // ---- 3. night recovery ----

        /// <summary>
        /// The settings behind the night recovery and the Rested buff.
        /// </summary>
        public sealed class MoonSettings
        {
            /// <summary>Standing still this long counts as "stopped".</summary>
            public float StillSeconds = 10f;

            /// <summary>The share of max health healed per tick.</summary>
            public float HealPercentPerTick = 0.1f;

            public float RestBaseMinutes = 5f;

            public float RestMinutesPerBoss = 1f;

            /// <summary>How many healing ticks one earned rest gives.</summary>
            public int Ticks = 8;
        }

        /// <summary>
        /// One player's night recovery: a still counter while it is being earned, then a number of
        /// healing ticks once it has been.
        /// </summary>
        public sealed class Moonlight
        {
            public float Still;
            public int TicksLeft;                 // the healing still owed
            float _tickTimer;

            /// <summary>
            /// One frame: spend delta time on the healing and return the health fraction to heal
            /// this frame, and say through <paramref name="giveRested"/> when enough still time has
            /// been earned. Healing in progress finishes whatever happens; while earning, any
            /// interruption restarts the still counter.
            /// </summary>
            public float Step(float dt, bool eligible, bool night, bool openSky, bool standingStill,
                Races37.MoonSettings s, out bool giveRested)
            {
                giveRested = false;
                // A missing settings object falls back to the defaults instead of failing.
                if (s == null) s = new MoonSettings();
                // NaN or negative frame time counts as no time, so neither the counter nor the
                // tick timer goes backwards.
                if (float.IsNaN(dt) || dt < 0f) dt = 0f;
                float heal = 0f;
                // Healing that began finishes even if the sky closes or the player moves.
                if (TicksLeft > 0)
                {
                    _tickTimer += dt;
                    // A long frame can pay several ticks. For example dt 2.5 with the defaults
                    // pays 2 ticks, heals 0.2 and carries 0.5 s to the next frame.
                    while (_tickTimer >= 1f && TicksLeft > 0)
                    {
                        _tickTimer -= 1f;
                        TicksLeft--;
                        heal += Math.Max(0f, s.HealPercentPerTick);
                    }
                    // While healing is owed, the still counter is left untouched and no Rested is
                    // given.
                    return heal;
                }
                // Any condition failing resets the earned still time to zero, so the still time
                // must be unbroken.
                if (!(eligible && night && openSky && standingStill)) { Still = 0f; return 0f; }
                Still += dt;
                // The 0.1 s floor keeps a zero or negative setting from granting the rest on every
                // frame.
                if (Still >= Math.Max(0.1f, s.StillSeconds))
                {
                    Still = 0f;
                    // At least one tick is always owed, even for a zero or negative setting.
                    TicksLeft = Math.Max(1, s.Ticks);
                    _tickTimer = 0f;
                    giveRested = true;
                }
                // The frame that grants the rest heals nothing. Healing starts on the next frame.
                return heal;
            }
        }
    }
}
