/*
 * Decides whether a diablerie channel may start, may go on, and may finish. Each check returns the
 * first failing DiablerieCheck, or Ok. CheckComplete repeats the vampire checks and then delegates
 * to CheckOngoing, so finishing obeys the same tolerances as the running session. No state is
 * kept: distances, movement and elapsed time all come from the caller.
 */
namespace ZaltaVel.Logic
{
    // Diablerie channel rules: session start, ongoing, completion.
    // Values are the configured values at the checks, so an ongoing session obeys the new
    // configuration within one tick.
    public static class DiablerieRules
    {
        /// <summary>
        /// Added to both the range limit and the movement limit. With range 2, a distance of 2.3
        /// still passes because 2.3 ≤ 2.35.
        /// </summary>
        public const float PositionTolerance = 0.35f;
        public const float MaxStartMovement = 1.0f;

        // Start gate, in priority order.
        public static DiablerieCheck CheckStart(bool diableristVampire, bool victimVampire, bool victimTorpid,
            bool samePlayer, float distance, float range, bool alreadyInSession,
            bool inSafeZone, bool safeZoneProtects)
        {
            if (samePlayer) return DiablerieCheck.SamePlayer;
            if (!diableristVampire) return DiablerieCheck.DiableristNotVampire;
            if (!victimVampire) return DiablerieCheck.VictimNotVampire;
            if (!victimTorpid) return DiablerieCheck.VictimNotInTorpor;
            if (alreadyInSession) return DiablerieCheck.DuplicateSession;
            // The range test comes before the safe-zone test, so an out-of-range victim in a
            // protected zone reports OutOfRange.
            if (distance > range + PositionTolerance) return DiablerieCheck.OutOfRange;
            if (inSafeZone && safeZoneProtects) return DiablerieCheck.InSpawnSafeZone;
            return DiablerieCheck.Ok;
        }

        // Ongoing checks, in priority order: torpor, actor movement, range.
        public static DiablerieCheck CheckOngoing(bool victimTorpid, float distance, float range,
            float movedFromStart)
        {
            if (!victimTorpid) return DiablerieCheck.VictimNotInTorpor;
            // Movement from the start position may reach 1.35 (1.0 + 0.35) before the session
            // fails.
            if (movedFromStart > MaxStartMovement + PositionTolerance) return DiablerieCheck.DiableristMoved;
            if (distance > range + PositionTolerance) return DiablerieCheck.OutOfRange;
            return DiablerieCheck.Ok;
        }

        public static DiablerieCheck CheckComplete(bool diableristVampire, bool victimVampire, bool victimTorpid,
            float distance, float range, float movedFromStart, double elapsedSeconds,
            float channelSeconds, bool inSafeZone, bool safeZoneProtects)
        {
            if (!diableristVampire) return DiablerieCheck.DiableristNotVampire;
            if (!victimVampire) return DiablerieCheck.VictimNotVampire;
            // Reusing CheckOngoing keeps the torpor, movement and range order. The safe zone is
            // tested only after those pass. CheckComplete never tests samePlayer or a duplicate
            // session.
            DiablerieCheck ongoing = CheckOngoing(victimTorpid, distance, range, movedFromStart);
            if (ongoing != DiablerieCheck.Ok) return ongoing;
            if (inSafeZone && safeZoneProtects) return DiablerieCheck.InSpawnSafeZone;
            // The 0.001 s slack absorbs clock rounding. With a 5 s channel, an elapsed time of
            // 4.9995 counts as finished.
            if (elapsedSeconds + 0.001 < channelSeconds) return DiablerieCheck.TooEarly;
            return DiablerieCheck.Ok;
        }
    }
}
