using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    // The bite's decisions: what the attacker holds, sip or drain, fainting, and whether a bite may land.
    // Everything arrives as facts; nothing here reads a player or a ZDO.
    public static class BiteRules
    {
        /// <summary>ItemDrop.ItemData.ItemType.Shield, as a number. A shield does not count as a weapon.</summary>
        public const int ShieldItemType = 5;

        public const bool ConsultsPvp = false;

        // A sip never takes a victim below this much health.
        public const float SipFloor = 1f;
        // A victim who faints keeps at least this much health.
        public const float FaintFloor = 1f;
        /// <summary>
        /// The base timeout for HoldLost. It is scaled only when the tick is longer than one
        /// second.
        /// </summary>
        public const float HoldTimeoutSeconds = 2.5f;
        // How long a health order is trusted over the ZDO's value.
        public const float OrderTrustSeconds = 1.5f;
        // How long an embrace intent stays valid.
        public const float EmbraceIntentSeconds = 60f;

        /// <summary>Whether either hand holds something other than a shield. A null hand holds nothing.</summary>
        public static bool WeaponInHand(int? rightType, int? leftType)
        {
            // Only a shield is excluded. Any other item type in either hand counts as a weapon.
            return (rightType.HasValue && rightType.Value != ShieldItemType)
                || (leftType.HasValue && leftType.Value != ShieldItemType);
        }

        public static bool ArmedForBite(bool weaponInHand, bool villager)
        {
            return weaponInHand && !villager;
        }

        /// <summary>A fainted target's weapon does not count.</summary>
        public static bool EffectiveArmed(bool weaponInHand, bool fainted)
        {
            return weaponInHand && !fainted;
        }

        /// <summary>A press held at least the threshold is a drain; anything shorter is a sip.</summary>
        public static PressKind Press(float heldSeconds, float holdThreshold)
        {
            // A negative threshold counts as 0, which makes every press a drain. Holding exactly
            // the threshold is already a drain.
            return heldSeconds >= Math.Max(0f, holdThreshold) ? PressKind.Drain : PressKind.Sip;
        }

        /// <summary>Crouching at a non-villager is an embrace; everything else is a feed.</summary>
        public static InputRoute Route(bool crouching, bool victimIsVillager)
        {
            // A villager is always fed from, even by a crouching vampire.
            return !crouching || victimIsVillager ? InputRoute.Feed : InputRoute.Embrace;
        }

        public static bool IntentValid(double recordedAt, double now)
        {
            // A timestamp in the future is invalid. An intent exactly 60 s old still holds.
            return now >= recordedAt && now - recordedAt <= EmbraceIntentSeconds;
        }

        /// <summary>The victim's health after a sip; a sip never takes it below the floor.</summary>
        public static float SipResult(float health, float maxHealth, float sipHealth)
        {
            // Health above maxHealth is capped to it, and a maxHealth under the floor is raised to
            // the floor first.
            float current = Math.Min(health, Math.Max(SipFloor, maxHealth));
            // A victim already at or below the floor is returned unchanged, not lifted up to it.
            if (current <= SipFloor) return current;
            // Health 30 with a 40 sip ends at 1, not at -10. A negative sip takes nothing.
            return Math.Max(SipFloor, current - Math.Max(0f, sipHealth));
        }

        public static float DrainAmount(float perSecond, float dt)
        {
            return Math.Max(0f, perSecond) * Math.Max(0f, dt);
        }

        public static float DrainBlood(float bloodPerSecond, float dt)
        {
            return Math.Max(0f, bloodPerSecond) * Math.Max(0f, dt);
        }

        /// <summary>The health at which a drained victim faints: threshold is a fraction of maxHealth.</summary>
        public static float FaintHealth(float maxHealth, float threshold)
        {
            // The threshold is clamped to 0-1. With maxHealth 200 and threshold 0.25, the victim
            // faints at 50.
            return Math.Max(0f, maxHealth) * Clamp01(threshold);
        }

        /// <summary>One tick of a drain. A fainted victim dies at zero; a conscious one faints at the
        /// faint health and keeps at least the floor.</summary>
        public static DrainStepResult DrainStep(float health, float maxHealth, float perSecond, float dt, float threshold, bool alreadyFainted)
        {
            var result = default(DrainStepResult);
            float next = health - DrainAmount(perSecond, dt);
            if (alreadyFainted)
            {
                // A fainted victim has no floor and dies at zero or below.
                if (next <= 0f)
                {
                    result.NewHealth = 0f;
                    result.Dies = true;
                    return result;
                }
                result.NewHealth = next;
                return result;
            }
            // A conscious victim cannot die in the tick it faints. With maxHealth 100, threshold
            // 0.2 and health 25, a drain of 10 faints at 15. From health 5, the same drain faints
            // at 1 instead of -5.
            if (next <= FaintHealth(maxHealth, threshold))
            {
                result.NewHealth = Math.Max(FaintFloor, next);
                result.Faints = true;
                return result;
            }
            result.NewHealth = next;
            return result;
        }

        public static long FaintUntil(long nowTicks, float seconds)
        {
            return DownedRules.Until(nowTicks, seconds);
        }

        public static bool IsFainted(long untilTicks, long nowTicks)
        {
            return DownedRules.IsDowned(untilTicks, nowTicks);
        }

        public static float FaintRemaining(long untilTicks, long nowTicks)
        {
            return DownedRules.RemainingSeconds(untilTicks, nowTicks);
        }

        public static bool SipAllowed(bool hasPrevious, double previousAt, double now, float cooldownSeconds)
        {
            // The first sip is always allowed. A cooldown of zero or less never blocks.
            return !hasPrevious || now - previousAt >= Math.Max(0f, cooldownSeconds);
        }

        public static bool HoldLost(double lastHoldAt, double now, float tickSeconds = 0.5f)
        {
            // With the default 0.5 s tick this is 2.5 s. A 2 s tick stretches it to 5 s.
            return now - lastHoldAt > Math.Max(HoldTimeoutSeconds, HoldTimeoutSeconds * tickSeconds);
        }

        /// <summary>The health to believe: a recent order caps the ZDO's value, an old one is ignored.</summary>
        public static float TrustedHealth(float zdoHealth, bool hasOrder, float orderedHealth, double orderedAt, double now)
        {
            // A fresh order can only lower the ZDO's value, never raise it. The order stops
            // counting at 1.5 s.
            if (hasOrder && now - orderedAt < OrderTrustSeconds) return Math.Min(zdoHealth, orderedHealth);
            return zdoHealth;
        }

        public static FeedSource SourceFor(bool villager)
        {
            return villager ? FeedSource.NpcHuman : FeedSource.Player;
        }

        /// <summary>Whether a bite may land, checked in order.</summary>
        public static FeedCheck CanBite(bool vampireIsVampire, bool vampireBusy, bool targetExists, bool samePlayer, bool targetVampire, bool targetDead, bool weaponInHand, bool targetFainted, float distance, float reach, float tolerance, bool targetOwned)
        {
            if (!vampireIsVampire) return FeedCheck.VampireNotVampire;
            if (vampireBusy) return FeedCheck.VampireBusy;
            if (!targetExists) return FeedCheck.NoTarget;
            if (samePlayer) return FeedCheck.SamePlayer;
            if (targetVampire) return FeedCheck.TargetVampire;
            if (targetDead) return FeedCheck.TargetDead;
            if (EffectiveArmed(weaponInHand, targetFainted)) return FeedCheck.TargetArmed;
            // tolerance adds slack on top of reach. Being exactly at reach + tolerance still
            // passes.
            if (distance > reach + tolerance) return FeedCheck.OutOfReach;
            if (!targetOwned) return FeedCheck.TargetUnowned;
            return FeedCheck.Ok;
        }

        /// <summary>An embrace bite is an ordinary bite taken while crouching.</summary>
        public static FeedCheck CanEmbraceBite(bool vampireIsVampire, bool vampireBusy, bool targetExists, bool samePlayer, bool targetVampire, bool targetDead, bool weaponInHand, bool targetFainted, float distance, float reach, float tolerance, bool targetOwned, bool crouching)
        {
            FeedCheck check = CanBite(vampireIsVampire, vampireBusy, targetExists, samePlayer, targetVampire, targetDead, weaponInHand, targetFainted, distance, reach, tolerance, targetOwned);
            // Crouching is checked last, so every ordinary bite failure is reported ahead of
            // NotCrouching.
            if (check != FeedCheck.Ok) return check;
            if (!crouching) return FeedCheck.NotCrouching;
            return FeedCheck.Ok;
        }

        private static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }
    }

    /// <summary>
    /// Every embrace intent, keyed by the (sire, victim) pair rather than the player so one sire can
    /// hold several at once. An intent is taken once and is valid for BiteRules.EmbraceIntentSeconds.
    /// </summary>
    public sealed class EmbraceIntents
    {
        /// <summary>
        /// Holds one entry per (sire, victim) pair. Recording the pair again overwrites its time.
        /// </summary>
        private readonly Dictionary<Pair, double> _at = new Dictionary<Pair, double>();

        public int Count => _at.Count;

        public void Record(long sireId, long victimId, double now)
        {
            // An id of 0 is never stored, and Take always answers false for it.
            if (sireId == 0 || victimId == 0) return;
            _at[new Pair { SireId = sireId, VictimId = victimId }] = now;
        }

        /// <summary>Removes the pair's intent and says whether it was still valid.</summary>
        public bool Take(long sireId, long victimId, double now)
        {
            if (sireId == 0 || victimId == 0) return false;
            var pair = new Pair { SireId = sireId, VictimId = victimId };
            if (!_at.TryGetValue(pair, out double at)) return false;
            // The intent is removed even when it has expired, so a stale intent cannot be taken a
            // second time.
            _at.Remove(pair);
            return BiteRules.IntentValid(at, now);
        }

        public void Expire(double now)
        {
            // Stale keys are collected first because removing entries while enumerating the
            // dictionary throws.
            var stale = new List<Pair>();
            foreach (KeyValuePair<Pair, double> entry in _at)
                if (!BiteRules.IntentValid(entry.Value, now)) stale.Add(entry.Key);
            foreach (Pair pair in stale)
                _at.Remove(pair);
        }

        public void Clear()
        {
            _at.Clear();
        }

        private struct Pair : IEquatable<Pair>
        {
            public long SireId;
            public long VictimId;

            public bool Equals(Pair o)
            {
                return SireId == o.SireId && VictimId == o.VictimId;
            }

            public override bool Equals(object o)
            {
                return o is Pair other && Equals(other);
            }

            public override int GetHashCode()
            {
                // Multiplying by 397 before the XOR keeps (a, b) and (b, a) from always hashing
                // alike.
                return SireId.GetHashCode() * 397 ^ VictimId.GetHashCode();
            }
        }
    }
}
