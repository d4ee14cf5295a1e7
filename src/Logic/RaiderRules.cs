using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Raiders: NPC vampires that come at night. Their clan, generation, pack size, behaviour,
    /// sun damage, staking and the carry-over of the renamed raid settings.
    /// </summary>
    public static class RaiderRules
    {
        /// <summary>
        /// The old default NPC generation, and the upper bound of <see cref="NpcGeneration"/>.
        /// </summary>
        public const int OldDefaultNpcGeneration = 12;

        /// <summary>The vampire clans a raider may belong to (a copy).</summary>
        public static string[] NpcClans { get { return (string[])Contract24.VampireClans.Clone(); } }

        /// <summary>
        /// A random clan for a raider.
        /// </summary>
        public static string PickClan(Random rng)
        {
            // Each raider draws from the caller's generator, so several calls on one generator can
            // give different clans.
            return Contract24.VampireClans[rng.Next(Contract24.VampireClans.Length)];
        }

        /// <summary>The clan of a raid night, from its seed.</summary>
        public static string PlanClan(int seed)
        {
            // A new generator from the same seed gives the same clan on the same runtime, so one
            // raid night keeps one clan.
            return PickClan(new Random(seed));
        }

        /// <summary>One entry per member of the pack, every one of them the night's clan.</summary>
        public static List<string> PlanBloodlines(int seed, int size)
        {
            string night = PlanClan(seed);
            var bl = new List<string>();
            // A size of zero or less gives an empty list.
            for (int i = 0; i < size; i++) bl.Add(night);
            return bl;
        }

        /// <summary>The configured NPC generation, bounded to 4..12.</summary>
        public static int NpcGeneration(int configured)
        {
            // For example 2 gives 4 and 15 gives 12.
            if (configured < 4) return 4;
            if (configured > OldDefaultNpcGeneration) return OldDefaultNpcGeneration;
            return configured;
        }

        /// <summary>The generation of a childe made by a raider.</summary>
        public static int ChildeGeneration(int npcGeneration)
        {
            // The generation is bounded before the embrace rule sees it, so an out-of-range
            // setting cannot produce an out-of-range childe.
            return EmbraceRules.IntendedGeneration(NpcGeneration(npcGeneration));
        }

        /// <summary>May raiders come for this target: it needs an anchor, and the raid rules must allow it.</summary>
        public static bool TargetEligible(bool isNight, bool targetIsVampire, bool hasAnchor, float distanceToAnchor,
            float baseRadius, IDictionary<string, long> cooldowns, string baseKey, long nowUtc, ICollection<string> activeBases)
        {
            // The anchor is checked first, so without an anchor the raid rules are never
            // consulted.
            return hasAnchor && RaidRules.Eligible(RaidRules.KindRaiders, isNight, targetIsVampire, distanceToAnchor,
                baseRadius, cooldowns, baseKey, nowUtc, activeBases);
        }

        public static int PackSize(Random rng, int min, int max, int bossKeysSet, float perBoss)
        {
            return RaidRules.GroupSize(rng, min, max, bossKeysSet, perBoss);
        }

        /// <summary>What a raider does now: flee when the raid must end (and despawn once it has
        /// fled long enough), avoid garlic, or hunt.</summary>
        public static RaiderBrainAction Decide(bool isNight, double secondsFleeing, float fleeSeconds, bool inGarlicAura)
        {
            if (RaidNpcRules.ShouldFlee(RaidRules.KindRaiders, isNight))
            {
                // A negative fleeing time never despawns, even when the raid must end.
                if (secondsFleeing >= 0d && RaidNpcRules.ShouldDespawn(true, secondsFleeing, fleeSeconds))
                    return RaiderBrainAction.Despawn;
                return RaiderBrainAction.Flee;
            }
            // Garlic is considered only while the raid may go on. A fleeing raider ignores it.
            return inGarlicAura ? RaiderBrainAction.AvoidGarlic : RaiderBrainAction.Hunt;
        }

        public static bool IndoorNight(bool isNight, bool inCity)
        {
            // Inside a city it counts as night regardless of the time of day.
            return isNight || inCity;
        }

        public static bool InDaylight(bool isDaylight, bool inCity)
        {
            // A city shields from daylight.
            return isDaylight && !inCity;
        }

        /// <summary>Sun damage for one frame: a percentage of max health per second while in daylight.</summary>
        public static float SunDamage(float maxHealth, float percentPerSecond, float dt, bool inDaylight)
        {
            // Any non-positive input gives no damage, so a zero or negative setting turns sun
            // damage off.
            if (!inDaylight || maxHealth <= 0f || percentPerSecond <= 0f || dt <= 0f) return 0f;
            // For example max health 200, 5 percent per second and a 0.5 s frame give 5 damage.
            return maxHealth * percentPerSecond / 100f * dt;
        }

        /// <summary>May a non-vampire holding a stake stake this raider: alive, in range, and
        /// worn down to the given health fraction.</summary>
        public static bool CanStake(bool stakerIsVampire, bool holdingStake, bool npcDead, float distance, float range,
            float health, float maxHealth, float healthFraction)
        {
            if (stakerIsVampire || !holdingStake || npcDead) return false;
            if (distance > range || maxHealth <= 0f) return false;
            // The fraction is clamped to 0..1, and 0.001 lets health landing exactly on the
            // threshold count. For example max 100 and fraction 0.25 allow staking at health 25.
            return health <= maxHealth * Math.Max(0f, Math.Min(1f, healthFraction)) + 0.001f;
        }

        public static NpcDrainOutcome DrainOutcome(bool victimIsNpcVampire, bool victimDead)
        {
            // A dead NPC vampire or any other victim gives no donor outcome.
            if (!victimIsNpcVampire || victimDead) return NpcDrainOutcome.NotDonor;
            return NpcDrainOutcome.BloodOnly;
        }

        public static float DamageTakenMultiplier(bool inGarlicAura, float garlicBonus, float maxReduction)
        {
            return ExposureRules.GarlicDamageTakenMultiplier(inGarlicAura, garlicBonus, 0f, maxReduction);
        }

        /// <summary>A file from before the raider rename that still holds the old default gets 11.</summary>
        public static int UpgradeNpcGeneration(int configured, bool preRaiderFile)
        {
            // Only the exact old default is changed. A value set to anything else is kept.
            if (preRaiderFile && configured == OldDefaultNpcGeneration) return 11;
            return configured;
        }

        /// <summary>
        /// True for a file that holds old raid keys and none of the renamed ones.
        /// </summary>
        public static bool PreRaiderFile(System.Collections.Generic.IDictionary<string, string> raw)
        {
            if (raw == null)
                return false;
            bool anyOld = false;
            foreach (var pair in RenamedRaidKeys)
            {
                // One renamed key already present marks the file as migrated, whatever old keys it
                // still holds.
                if (raw.ContainsKey(ConfigValidation22.RawKey("Raids", pair[1])))
                    return false;
                if (raw.ContainsKey(ConfigValidation22.RawKey("Raids", pair[0])))
                    anyOld = true;
            }
            return anyOld;
        }

        /// <summary>The old values to carry over to renamed keys that are not in the file yet.</summary>
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>
            CarryOverRaidKeys(System.Collections.Generic.IDictionary<string, string> raw)
        {
            var carried = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            if (raw == null)
                return carried;
            foreach (var pair in RenamedRaidKeys)
            {
                // The new key wins. An old value is never carried over one already written.
                string fixedKey = ConfigValidation22.RawKey("Raids", pair[1]);
                if (raw.ContainsKey(fixedKey))
                    continue;
                string old;
                if (!raw.TryGetValue(ConfigValidation22.RawKey("Raids", pair[0]), out old))
                    continue;
                // Empty old values are not carried. The pair holds the new short name, not the raw
                // key.
                if (!string.IsNullOrEmpty(old))
                    carried.Add(new System.Collections.Generic.KeyValuePair<string, string>(pair[1], old));
            }
            return carried;
        }

        /// <summary>
        /// Which retired keys to remove from a file: all of them after the move, otherwise only
        /// those whose new key is already there.
        /// </summary>
        public static System.Collections.Generic.List<string> RetiredKeysToRemove(
            System.Collections.Generic.IDictionary<string, string> raw, bool afterMove)
        {
            var gone = new System.Collections.Generic.List<string>();
            if (raw == null)
                return gone;
            foreach (var pair in RenamedRaidKeys)
            {
                // Returns old short names. Without the move, an old key goes only when its new key
                // exists, so no unmoved value is lost.
                if (!raw.ContainsKey(ConfigValidation22.RawKey("Raids", pair[0])))
                    continue;
                if (afterMove || raw.ContainsKey(ConfigValidation22.RawKey("Raids", pair[1])))
                    gone.Add(pair[0]);
            }
            return gone;
        }

        /// <summary>Old and new names of the renamed keys in the Raids section.</summary>
        public static readonly string[][] RenamedRaidKeys = new string[][]
        {
            new[] { "SabbatChance",          "RaiderChance" },
            new[] { "SabbatPackMin",         "RaiderPackMin" },
            new[] { "SabbatPackMax",         "RaiderPackMax" },
            new[] { "SabbatDrops",           "RaiderDrops" },
            new[] { "SabbatHealth",          "RaiderHealth" },
            new[] { "SabbatSunDamagePercent","RaiderSunDamagePercent" },
        };
    }
}
