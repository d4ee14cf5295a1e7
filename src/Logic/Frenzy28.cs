using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Feeding frenzy. A frenzy starts when a vampire's blood, read as a
    /// percent of her bar, is above zero but under the feeding threshold and
    /// no cooldown is running. While it lasts she is faster and can only bite
    /// and move. It ends when she is fed above the threshold, when time runs
    /// out, or when she is interrupted (no longer a vampire, helpless or dead).
    /// A burst can also be forced, whatever the reading.
    /// </summary>
    public static class Frenzy28
    {
        public const float DefaultThresholdPercent = 10f;
        public const float DefaultSeconds = 20f;
        public const float DefaultCooldownSeconds = 120f;
        public const float DefaultSpeedBonusPercent = 20f;

        /// <summary>
        /// One frame of the machine. Blood is a percent of the readable bar.
        /// Dead or helpless ends a burst already running, starting waits for
        /// them to pass.
        /// </summary>
        public static FrenzyStep Tick(
            FrenzyState s, double now, bool isVampire, bool readable, float bloodPercent,
            float thresholdPercent, float seconds, float cooldownSeconds,
            bool helpless, bool dead)
        {
            if (s == null) return FrenzyStep.None;
            if (s.Active)
            {
                FrenzyEnd end = FrenzyEnd.None;
                // Interruption is tested first, so a vampire who dies on the frame she is fed ends
                // as Interrupted, not Fed.
                if (!isVampire || helpless || dead) end = FrenzyEnd.Interrupted;
                // Fed means above the feeding threshold. A forced burst ignores
                // the reading until time runs out.
                else if (readable && bloodPercent > thresholdPercent && !s.Forced) end = FrenzyEnd.Fed;
                else if (now >= s.Until) end = FrenzyEnd.Timeout;
                // Nothing ended, so the burst keeps running and the frame reports nothing.
                if (end == FrenzyEnd.None) return FrenzyStep.None;
                Stop(s, now, end, cooldownSeconds);
                return FrenzyStep.End;
            }
            // An unreadable bar starts nothing. It also never ends a running burst as Fed; only
            // the timer or an interruption can.
            if (!isVampire || !readable || helpless || dead) return FrenzyStep.None;
            // A blood bar that is already empty starts no burst.
            if (!(bloodPercent > 0f)) return FrenzyStep.None;
            // At exactly the threshold no burst starts, and a running one is not fed either, since
            // fed needs strictly above. With threshold 10, blood 10 does neither.
            if (bloodPercent >= thresholdPercent) return FrenzyStep.None;
            // CooldownUntil is set by Stop, so a new burst waits the cooldown after the last one
            // ended, whatever the cause.
            if (now < s.CooldownUntil) return FrenzyStep.None;
            Start(s, now, seconds, false);
            return FrenzyStep.Begin;
        }

        /// <summary>
        /// Start a burst whatever the reading; it then holds until time runs
        /// out. A dead or helpless vampire cannot be forced. The cooldown is
        /// left alone.
        /// </summary>
        public static bool Force(FrenzyState s, double now, float seconds, bool isVampire, bool helpless, bool dead)
        {
            // Active is not checked. Forcing during a burst restarts its timer from now and marks
            // it forced, so it then ignores a fed reading.
            if (s == null || !isVampire || helpless || dead) return false;
            Start(s, now, seconds, true);
            return true;
        }

        /// <summary>
        /// Whether a blood level counts as fed enough for a burst to stop early.
        /// </summary>
        public static bool FedEnough(float bloodPercent, float thresholdPercent)
        {
            // The same test Tick uses to end a burst as Fed.
            return bloodPercent > thresholdPercent;
        }

        static void Start(FrenzyState s, double now, float seconds, bool forced)
        {
            s.Active = true;
            s.Forced = forced;
            // A burst lasts at least one second: seconds 0 or 0.5 both give now + 1.
            s.Until = now + (seconds < 1f ? 1f : seconds);
            // A new burst clears the previous end reason until it stops again.
            s.LastEnd = FrenzyEnd.None;
        }

        /// <summary>
        /// Stop the burst: the timer clears, and the cooldown starts at the end
        /// of it.
        /// </summary>
        public static void Stop(FrenzyState s, double now, FrenzyEnd end, float cooldownSeconds)
        {
            s.Active = false;
            s.Forced = false;
            s.LastEnd = end;
            // A negative cooldown counts as none, so the next Tick may start a new burst straight
            // away.
            s.CooldownUntil = now + (cooldownSeconds < 0f ? 0f : cooldownSeconds);
        }

        /// <summary>
        /// Allow list for a frenzied vampire's actions: no action, biting and
        /// moving; everything else is blocked.
        /// </summary>
        public static bool Allowed(FrenzyAction a)
        {
            return a == FrenzyAction.None || a == FrenzyAction.Bite || a == FrenzyAction.Move;
        }

        public static float SpeedFactor(float bonusPercent)
        {
            // Example: 20 gives 1.2. A negative bonus gives 1, so she is never slower.
            return 1f + (bonusPercent < 0f ? 0f : bonusPercent) / 100f;
        }

        public struct Candidate
        {
            public long Id;
            public float Distance;
            public bool Alive;
            public bool IsPlayer;
            public bool IsVampire;
            public bool IsSelf;
            public bool Tamed;
        }

        /// <summary>
        /// The chase target: the nearest live candidate in range that is
        /// neither a vampire nor the frenzied one herself. On equal distance
        /// the later entry wins.
        /// </summary>
        public static int PickTarget(IList<Candidate> list, float range)
        {
            int best = -1;
            // Starting the bound at range drops anything farther out. The <= admits the range
            // itself and lets later ties replace earlier ones; a NaN distance fails it and is
            // skipped.
            float bestD = range;
            // A null or empty list gives -1, meaning no target.
            if (list == null) return -1;
            for (int i = 0; i < list.Count; i++)
            {
                Candidate c = list[i];
                if (c.IsSelf || !c.Alive || c.IsVampire || !(c.Distance <= bestD)) continue;
                best = i;
                bestD = c.Distance;
            }
            return best;
        }

        /// <summary>
        /// Whether a witness sees the frenzy: a live mortal player, villager or
        /// hunter within the reveal range.
        /// </summary>
        public static bool Reveals(bool witnessIsMortalPlayer, bool witnessIsVillager, bool witnessIsHunter,
            bool witnessDead, float distance, float revealRange)
        {
            // A witness exactly at revealRange still sees.
            return !witnessDead && (witnessIsMortalPlayer || witnessIsVillager || witnessIsHunter) && distance <= revealRange;
        }

        /// <summary>
        /// The hold on the bite: the normal timing, none at all under frenzy.
        /// </summary>
        public static float BiteHoldSeconds(bool frenzied, float normalHoldSeconds)
        {
            return frenzied ? 0f : normalHoldSeconds;
        }

        public static string EndWord(FrenzyEnd e)
        {
            switch (e)
            {
                case FrenzyEnd.Timeout: return "timeout";
                case FrenzyEnd.Fed: return "fed";
                case FrenzyEnd.Interrupted: return "interrupted";
                case FrenzyEnd.Admin: return "admin";
                // Any other value, None included, reads as "none".
                default: return "none";
            }
        }
    }
}
