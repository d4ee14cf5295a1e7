namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>Damage seen by a vampire's villagers.</summary>
    public readonly struct DamageVerdict43
    {
        public readonly bool Allow;
        /// <summary>the multiplier to apply when Allow</summary>
        public readonly float Multiplier;
        /// <summary>whether armour applies to the hit</summary>
        public readonly bool ApplyArmor;

        public DamageVerdict43(bool allow, float multiplier, bool applyArmor)
        {
            Allow = allow;
            Multiplier = multiplier;
            ApplyArmor = applyArmor;
        }
    }

    /// <summary>
    /// Decisions only, no Unity, no ZDO, no send: the settlers a vampire has taken over:
    /// a stance, a fallback trigger, and the new owner's damage rules. Pure and tested.
    /// </summary>
    public static class Party43
    {
        public const float FallbackDamageMultiplier = 0.25f;
        public const float GravelyWoundedFraction = 0.25f;
        /// <summary>
        /// The gap between a quarter and a half keeps a settler from switching back and forth near
        /// one threshold.
        /// </summary>
        public const float RecoveredFraction = 0.5f;

        /// <summary>
        /// The settlers' stance keys target holding only when at least one member is not already holding; otherwise
        /// the key asks them back to following.
        /// </summary>
        public static Stance43 HoldKeyTarget(bool anyMemberNotHolding) => anyMemberNotHolding ? Stance43.Hold : Stance43.Follow;

        /// <summary>
        /// Same rule as HoldKeyTarget for the fallback key.
        /// </summary>
        public static Stance43 FallbackKeyTarget(bool anyMemberNotFallingBack) => anyMemberNotFallingBack ? Stance43.Fallback : Stance43.Follow;

        /// <summary>The key's toggle: Hold goes back to Follow, any other stance holds.</summary>
        public static Stance43 ToggleHold(Stance43 current) => current == Stance43.Hold ? Stance43.Follow : Stance43.Hold;

        /// <summary>The localization key of a stance.</summary>
        public static string StanceToken(Stance43 stance)
        {
            switch (stance)
            {
                case Stance43.Hold:
                    return "$vs_party_stance_hold";
                case Stance43.Fallback:
                    return "$vs_party_stance_fallback";
                default:
                    return "$vs_party_stance_follow";
            }
        }

        /// <summary>Above half health a fallen-back settler counts as recovered again.</summary>
        public static bool Recovered(float healthFraction) => healthFraction > RecoveredFraction;

        // Below a quarter health, not yet fallen back and not already in Fallback: fall back.
        public static bool ShouldAutoFallback(float healthFraction, bool alreadyFellBack, Stance43 current)
        {
            // Exactly a quarter health does not trigger. The alreadyFellBack flag keeps this from
            // firing again while the health stays low.
            return healthFraction < GravelyWoundedFraction && !alreadyFellBack && current != Stance43.Fallback;
        }

        /// <summary>
        /// Damage received by a settler. Player and turret hits never hurt them; an active member
        /// takes none without an attacker or away from its owner, and reduced damage in Fallback.
        /// </summary>
        public static DamageVerdict43 Damage(
            bool isSettler,
            bool isWild,
            bool attackerIsPlayer,
            bool turretHit,
            bool activeMember,
            bool attackerNull,
            bool ownerNearby,
            Stance43 stance)
        {
            // Non-settlers and wild settlers get the hit as it came, unchanged.
            if (!isSettler || isWild)
            {
                return new DamageVerdict43(true, 1f, false);
            }
            // This comes before the membership checks, so a player hit never lands on any settler
            // who isn't wild, member or not.
            if (attackerIsPlayer)
            {
                return new DamageVerdict43(false, 1f, false);
            }
            if (turretHit)
            {
                return new DamageVerdict43(false, 1f, false);
            }
            float multiplier = 1f;
            // A settler that is not an active member takes full damage, with armour.
            if (activeMember)
            {
                if (attackerNull)
                {
                    return new DamageVerdict43(false, 1f, false);
                }
                if (!ownerNearby)
                {
                    return new DamageVerdict43(false, 1f, false);
                }
                if (stance == Stance43.Fallback)
                {
                    // Fallback quarters the hit: 40 damage becomes 10, and armour still applies.
                    multiplier = FallbackDamageMultiplier;
                }
            }
            return new DamageVerdict43(true, multiplier, true);
        }
    }
}
