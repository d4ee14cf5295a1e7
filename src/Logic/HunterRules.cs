using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>Pure rules of the stake hunters (AI raiders that stake vampire targets).</summary>
    public static class HunterRules
    {
        /// <summary>Slack a hunter gets on top of the stake range.</summary>
        public const float StakeLatencySlack = 1.5f;

        /// <summary>How far a hunter notices a target.</summary>
        public const float SenseRange = 60f;

        /// <summary>Distance for hunter targeting and the stake hint.</summary>
        /// <param name="insideInterior">Target in an interior: use the XZ distance. Otherwise the
        /// full 3D distance.</param>
        public static float EffectiveDistance(float dx, float dy, float dz, bool insideInterior)
        {
            // Inside an interior dy is ignored, so a height gap alone never puts the target out of
            // reach.
            return insideInterior
                ? (float)Math.Sqrt(dx * dx + dz * dz)
                : (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>Who owns a coffin: the bed owner when set, the creator otherwise.</summary>
        public static bool OwnsCoffin(long playerId, long bedOwner, long creator)
        {
            // Id 0 never owns anything, even when the owner fields are also 0.
            if (playerId == 0L) return false;
            // A set bed owner overrides the creator entirely.
            return bedOwner != 0L ? bedOwner == playerId : creator == playerId;
        }

        public static bool OwnsEntrance(long playerId, long creator) { return playerId != 0L && creator == playerId; }

        /// <summary>Raid eligibility. <paramref name="distanceToAnchor"/> 0 = on the anchor; MaxValue = unknown.</summary>
        public static bool Eligible(bool isNight, bool targetIsVampire, float distanceToAnchor,
            float baseRadius, IDictionary<string, long> cooldowns, string baseKey, long nowUtc, System.Collections.Generic.ICollection<string> activeBases)
        {
            return RaidRules.Eligible("hunters", isNight, targetIsVampire, distanceToAnchor,
                baseRadius, cooldowns, baseKey, nowUtc, activeBases);
        }

        public static int MobSize(Random rng, int min, int max, int bossKeysSet, float perBoss)
        {
            return RaidRules.GroupSize(rng, min, max, bossKeysSet, perBoss);
        }

        /// <summary>Can the hunter stake the target now: hunters may stake, the target is a vampire
        /// not choosing and not inside the croft, then the common stake checks.</summary>
        public static StakeCheck CanStake(bool huntersCanStake, bool targetIsVampire, bool targetChoosing, bool targetInsideCroft,
            bool targetDead, bool targetStaked, bool targetInMist, float distance, float range,
            float health, float maxHealth, float thresholdFraction, bool targetDowned)
        {
            if (!huntersCanStake) return StakeCheck.NoStake;
            if (!targetIsVampire) return StakeCheck.TargetNotVampire;
            // a choosing target or one inside the croft counts as out of reach
            if (targetChoosing || targetInsideCroft) return StakeCheck.OutOfRange;
            // The hunter is passed as a human holding a stake and the target as a vampire. Both
            // were already settled above, so only the target-state, range and health checks
            // remain.
            return StakeRules.CanStake(false, false, true, true, targetDead, targetStaked,
                targetInMist, distance, range, health, maxHealth, thresholdFraction, targetDowned);
        }

        /// <summary>Server-side start gate: the sender owns the NPC, the NPC is a hunter,
        /// then the hunter checks with the latency slack added to the range.</summary>
        public static StakeCheck ServerCanStake(bool senderOwnsHunter, bool npcIsHunter, bool huntersCanStake,
            bool targetIsVampire, bool targetChoosing, bool targetDead, bool targetStaked, bool targetInMist,
            float distance, float range, float health, float maxHealth, float thresholdFraction, bool targetDowned)
        {
            if (!senderOwnsHunter || !npcIsHunter) return StakeCheck.StakerNotHuman;
            // The croft is not checked here. The range widens twice: range 2 accepts up to 2 + 1.5
            // + 0.35 = 3.85.
            return CanStake(huntersCanStake, targetIsVampire, targetChoosing, false, targetDead, targetStaked,
                targetInMist, distance, range + StakeLatencySlack, health, maxHealth, thresholdFraction,
                targetDowned);
        }

        /// <summary>Has the stake been held for the whole channel time.</summary>
        public static bool ChannelDone(float heldSeconds, float channelSeconds)
        {
            // The 0.001 tolerance absorbs float drift in the held time. A negative channel time
            // counts as 0, so it is done at once.
            return heldSeconds + 0.001f >= Math.Max(0f, channelSeconds);
        }

        /// <summary>May a hunter target this player at all (AI filter).</summary>
        public static bool MayTarget(bool targetIsVampire, bool dead, bool choosing, bool insideCroft,
            bool inMist, float distance)
        {
            // The limit is inclusive: a target at exactly 60 can still be targeted.
            return targetIsVampire && !dead && !choosing && !insideCroft && !inMist && distance <= SenseRange;
        }

        /// <summary>
        /// Lower = hunters prefer the target: stakeable first, then staked, then the rest.
        /// </summary>
        public static int Priority(bool stakeable, bool staked)
        {
            if (stakeable) return 0;
            if (staked) return 1;
            return 2;
        }


        /// <summary>True if only the torch tactic applies: the target is staked.</summary>
        public static bool TorchOnly(bool targetStaked)
        {
            return targetStaked;
        }

        /// <summary>May a hunter attack a placed piece now: only a vampire's own piece, never the
        /// croft's entrance, and never one inside the croft.</summary>
        public static bool MayAttackPiece(bool builtByVampire, bool isCroftEntrance, bool insideCroft)
        {
            return builtByVampire && !isCroftEntrance && !insideCroft;
        }

        /// <summary>The hunter's phase as a function of time, never stored: fight, then start of
        /// the flee, then a timed flee before the despawn.</summary>
        public static HunterPhase Phase(bool isNight, long fleeSinceTicks, long nowTicks, float fleeSeconds)
        {
            // Once a flee start is recorded, the hunter keeps fleeing whatever the time of day.
            bool fleeing = fleeSinceTicks > 0L || RaidNpcRules.ShouldFlee("hunters", isNight);
            if (!fleeing) return HunterPhase.Fight;
            // StartFlee means no start time is recorded yet. The caller must store one, because
            // the phase itself is never stored.
            if (fleeSinceTicks <= 0L) return HunterPhase.StartFlee;
            // Example: 300,000,000 ticks elapsed is 30 seconds.
            double elapsedSeconds = (nowTicks - fleeSinceTicks) / 10000000.0; // DateTime ticks are 100ns
            return RaidNpcRules.ShouldDespawn(fleeSinceTicks > 0L, elapsedSeconds, fleeSeconds)
                ? HunterPhase.Despawn : HunterPhase.Flee;
        }

        /// <summary>
        /// The flee endpoint, pure math: the point <paramref name="distance"/> m from the hunter,
        /// directly away from its home base. A hunter ON its own base flees in a fixed direction.
        /// </summary>
        public static void FleePoint(float hx, float hz, float bx, float bz, float distance,
            out float fx, out float fz)
        {
            float dx = hx - bx;
            float dz = hz - bz;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            // This guard avoids dividing by a near-zero length when the hunter stands on its base.
            if (len < 0.01f)
            {
                dx = 1f;
                dz = 0f; // hunter on its own base: flee in an arbitrary fixed direction
                len = 1f;
            }

            // Example: hunter at (10,0), base at (0,0), distance 50 gives the point (60,0).
            fx = hx + dx / len * distance;
            fz = hz + dz / len * distance;
        }
    }
}
