using System;
using System.Globalization;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// The torpor rules: how long a vampire lies in torpor, what wakes it,
    /// the blood it wakes with, what a hit does and where it rises.
    /// </summary>
    public static class Torpor28
    {
        public const float DefaultSeatHolderMinutes = 2f;
        public const float DefaultSecondGenerationMinutes = 1f;

        /// <summary>The blood percentage a vampire wakes with by default.</summary>
        public const float DefaultWakeBloodPercent = 20f;

        /// <summary>The default wake minutes by generation, index 0 unused.</summary>
        public static float[] DefaultWakeMinutes()
        {
            // There are fourteen slots so that generations 1 to 13 index directly. With the
            // defaults, generation 7 gets 5 minutes and generation 12 gets 10.
            var m = new float[14];
            for (int g = 1; g < m.Length; g++)
            {
                if (g >= 12) m[g] = 10f;
                else if (g >= 9) m[g] = 7f;
                else if (g >= 6) m[g] = 5f;
                else if (g >= 4) m[g] = 3f;
                else if (g == 3) m[g] = 2f;
                else m[g] = 1f;
            }
            return m;
        }

        public const float MinMinutes = 0.1f;
        public const float MaxAdminMinutes = 600f;

        /// <summary>What a wake time is, in seconds. The second generation uses
        /// its own minutes, then a seat holder the seat minutes, everyone else
        /// the generation table; never less than the minimum.</summary>
        public static float WakeSeconds(int generation, bool seatHolder,
            float[] minutesByGeneration, float seatMinutes, float secondGenMinutes)
        {
            float m;
            // The second generation is checked before the seat flag, so a seat holder of
            // generation 2 uses secondGenMinutes.
            if (generation == 2) m = secondGenMinutes;
            else if (seatHolder) m = seatMinutes;
            else m = GenTable.Get(minutesByGeneration ?? DefaultWakeMinutes(),
                GenerationRules.IsValid(generation) ? generation : 13);
            // NaN or anything under 0.1 minute becomes 0.1, which is 6 seconds. There is no upper
            // cap here, so 2 minutes gives 120 seconds.
            if (float.IsNaN(m) || m < MinMinutes) m = MinMinutes;
            return m * 60f;
        }

        /// <summary>The longest a waking can run, in seconds. Never larger than
        /// the admin ceiling.</summary>
        public static float MaxWakeSeconds(float[] minutesByGeneration,
            float seatMinutes, float secondGenMinutes)
        {
            float m = Math.Max(seatMinutes, secondGenMinutes);
            float[] table = minutesByGeneration ?? DefaultWakeMinutes();
            for (int g = 2; g < table.Length; g++)
            {
                if (table[g] > m) m = table[g];
            }
            // The result is clamped to 0.1–600 minutes. With the default values, max(2, 1, 10) =
            // 10 minutes, which is 600 seconds.
            return Math.Max(MinMinutes, Math.Min(m, MaxAdminMinutes)) * 60f;
        }

        /// <summary>Removing the stake wakes only a stake's torpor; the other
        /// wakes end any torpor.</summary>
        public static bool CanWake(TorporSource source, WakeKind kind)
        {
            if (source == TorporSource.None || kind == WakeKind.None) return false;
            // Any wake kind other than StakeRemoved ends a torpor from any source.
            return kind != WakeKind.StakeRemoved || source == TorporSource.Stake;
        }

        /// <summary>The blood a wake leaves the vampire with, or -1 when the
        /// wake must not be applied (waking from the stake and by command
        /// restore only an empty reserve; a blood wake only a reserve below
        /// its threshold).</summary>
        public static float WakeBloodPercent(WakeKind kind, float currentPercent, float wakePercent)
        {
            // The wake level is clamped to 0–100 before any case uses it.
            wakePercent = Clamp(wakePercent, 0f, 100f);
            switch (kind)
            {
                case WakeKind.Timer: return wakePercent;
                // A blood wake never lowers blood. -1 tells the caller to leave the wake
                // unapplied.
                case WakeKind.Blood: return currentPercent < wakePercent ? wakePercent : -1f;
                case WakeKind.StakeRemoved:
                // A stake or admin wake sets blood only from an empty reserve. Otherwise the
                // caller gets -1.
                case WakeKind.Admin: return currentPercent <= 0f ? wakePercent : -1f;
                default: return -1f;
            }
        }

        /// <summary>An empty reserve puts a vampire into torpor, unless it is
        /// already helpless, dead, downed or in mist.</summary>
        public static bool HungerTorpor(bool isVampire, float blood, bool readable,
            bool helpless, bool dead, bool downed, bool inMist)
        {
            // An unreadable blood value never triggers torpor, even if it reads as zero.
            return isVampire && readable && blood <= 0f && !helpless && !dead && !downed && !inMist;
        }

        public enum TorporHit { Ignore, Burn, FinalDeath }

        /// <summary>What a hit in torpor does: beheading is final, fire or sun
        /// burns and a killing burn is final, anything else is ignored.</summary>
        public static TorporHit OnHit(bool fire, bool sun, bool behead, float health, float damage)
        {
            // Beheading is checked first, so it is final regardless of damage type or health.
            if (behead) return TorporHit.FinalDeath;
            if (!fire && !sun) return TorporHit.Ignore;
            // Health that lands exactly on zero is final, so health 30 with damage 30 ends in
            // FinalDeath.
            return health - damage <= 0f ? TorporHit.FinalDeath : TorporHit.Burn;
        }

        /// <summary>How much of the torpor is left, in ticks, clamped to
        /// <paramref name="maxTicks"/>; 0 or less means no ceiling.</summary>
        public static long RemainingToKeep(bool isVampire, long untilTicks,
            long nowTicks, long maxTicks)
        {
            // Non-vampires and a torpor that has already expired keep nothing.
            if (!isVampire || untilTicks <= nowTicks) return 0L;
            long remaining = untilTicks - nowTicks;
            // With maxTicks at 0 or less, the full remainder is kept.
            return maxTicks > 0 && remaining > maxTicks ? maxTicks : remaining;
        }

        public enum ResumeSpot { Wait, Here, Coffin }
        public const string ReasonInsideTerrain = "inside_terrain";
        public const string ReasonZoneMissing = "zone_missing";
        public const string ReasonNoSpot = "no_spot";
        public const string ReasonFell = "below_world";

        /// <summary>Waking where the vampire lay. No spot, a spot below the world
        /// or inside the terrain goes to the coffin. A spot whose zone is not
        /// loaded yet waits up to fifteen seconds, then goes to the coffin.</summary>
        public const float TerrainTolerance = 1.5f;
        public const float ZoneWaitSeconds = 15f;

        public static ResumeSpot CheckSpot(bool haveSpot, bool zoneLoaded,
            double waitedSeconds, float y, float groundHeight, out string reason)
        {
            reason = "";
            if (!haveSpot) { reason = ReasonNoSpot; return ResumeSpot.Coffin; }
            // The height checks run only once the zone is loaded. Until 15 seconds have passed,
            // the caller is told to wait.
            if (!zoneLoaded)
            {
                if (waitedSeconds < ZoneWaitSeconds) return ResumeSpot.Wait;
                reason = ReasonZoneMissing;
                return ResumeSpot.Coffin;
            }
            // NaN or a height below -5000 counts as having fallen out of the world.
            if (float.IsNaN(y) || y < -5000f) { reason = ReasonFell; return ResumeSpot.Coffin; }
            // The vampire may lie up to 1.5 below ground. With ground at 20, y 18.6 resumes here,
            // while y 18.4 goes to the coffin.
            if (y < groundHeight - TerrainTolerance) { reason = ReasonInsideTerrain; return ResumeSpot.Coffin; }
            return ResumeSpot.Here;
        }

        /// <summary>An admin command's minutes argument. Empty gives null and is
        /// valid; a number from 0.1 to 600 is accepted; everything else is
        /// invalid.</summary>
        public static float? ParseMinutes(string word, out bool valid)
        {
            valid = true;
            // A missing argument is valid, and the null result means no override.
            if (string.IsNullOrEmpty(word)) return null;
            float v;
            // Invariant culture makes "1.5" parse the same on every locale. NaN is rejected
            // explicitly, infinities fail the range check, and 0.1 and 600 themselves are
            // accepted.
            if (!float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                || float.IsNaN(v) || v < MinMinutes || v > MaxAdminMinutes)
            {
                valid = false;
                return null;
            }
            return v;
        }

        /// <summary>Only the help command is allowed while in torpor.</summary>
        public static bool CommandAllowedInTorpor(string[] args)
        {
            // Only the first word counts, compared without case, so "HELP" also passes.
            return args != null && args.Length > 0
                && string.Equals(args[0], "help", StringComparison.OrdinalIgnoreCase);
        }

        public static string SourceWord(TorporSource s)
        {
            switch (s)
            {
                case TorporSource.Vampire: return "vampire";
                case TorporSource.Stake: return "stake";
                case TorporSource.Elder: return "elder";
                case TorporSource.Hunger: return "hunger";
                case TorporSource.Admin: return "admin";
                default: return "none";
            }
        }

        public static string WakeWord(WakeKind k)
        {
            switch (k)
            {
                case WakeKind.Timer: return "timer";
                case WakeKind.StakeRemoved: return "stake_removed";
                case WakeKind.Blood: return "blood";
                case WakeKind.Admin: return "admin";
                default: return "none";
            }
        }

        private static float Clamp(float v, float lo, float hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }
    }
}
