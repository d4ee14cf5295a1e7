namespace ZaltaVel.Logic
{
    public static class FinalDeath28
    {
        // How close a beheading blow must land.
        public const float BeheadRange = 6f;

        // Whether a heavy attack beheads a helpless vampire, checked in order.
        public static BeheadCheck CanBehead(
            bool secondaryAttack,
            bool weaponIsAxe,
            bool weaponIsTwoHanded,
            bool samePlayer,
            bool targetVampire,
            bool targetHelpless,
            bool targetDead,
            float distance,
            bool attackerHelpless)
        {
            // The checks run in a fixed order, and the first failure is reported. A blow at
            // oneself is turned down before anything else is looked at.
            if (samePlayer) return BeheadCheck.SamePlayer;
            if (!secondaryAttack) return BeheadCheck.NotHeavyAttack;
            // Either an axe or any two-handed weapon is enough.
            if (!weaponIsAxe && !weaponIsTwoHanded) return BeheadCheck.WrongWeapon;
            if (attackerHelpless) return BeheadCheck.AttackerHelpless;
            if (!targetVampire) return BeheadCheck.TargetNotVampire;
            if (targetDead) return BeheadCheck.TargetDead;
            // Any target that is not helpless is reported as TargetNotTorpid.
            if (!targetHelpless) return BeheadCheck.TargetNotTorpid;
            if (distance > BeheadRange) return BeheadCheck.OutOfRange;
            return BeheadCheck.Ok;
        }

        public static bool Diablerizes(bool beheaderIsVampire)
        {
            return false;
        }

        /// <summary>What a final death leaves: seat holders and generations 1-2 turn to dust, generation 12
        /// and younger keep a body, everyone else becomes ash.</summary>
        public static AshTier TierFor(int generation, bool seatHolder)
        {
            // A seat holder turns to dust whatever its generation. A generation of 0 or below
            // falls through to ash.
            if (seatHolder || (generation >= 1 && generation <= 2)) return AshTier.Dust;
            if (generation >= 12) return AshTier.Body;
            return AshTier.Ash;
        }

        public static float CrumbleSeconds(AshTier tier)
        {
            // Only dust crumbles, over 4 s. The other tiers get 0.
            return tier == AshTier.Dust ? 4f : 0f;
        }

        public static bool KeepsRagdoll(AshTier tier)
        {
            return tier == AshTier.Body;
        }

        public static float PileScale(AshTier tier)
        {
            // A dust pile is drawn at 0.45 scale; every other tier at full size.
            return tier == AshTier.Dust ? 0.45f : 1f;
        }

        /// <summary>The cause of a final death as a word: behead beats sun beats fire.</summary>
        public static string CauseWord(bool fire, bool sun, bool behead)
        {
            // When several causes are set, behead wins, then sun, then fire.
            if (behead) return "behead";
            if (sun) return "sun";
            if (fire) return "fire";
            return "unknown";
        }
    }
}
