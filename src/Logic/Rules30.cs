namespace ZaltaVel.Logic
{
    // Pure 3.0 outcome rules: stake pull vs dragging a torpid body, and the
    // empty-pile delay.
    public static class Rules30
    {
        public const float DefaultEmptyPileMinutes = 10f;

        public enum UseOnBody { None = 0, PullStake = 1, Drag = 2 }

        // A staked or torpid body: crouching drags it, otherwise a staked body offers the stake pull.
        public static UseOnBody Use(bool userIsVampire, bool crouching, bool targetStaked, bool targetTorpid)
        {
            // A body that is neither staked nor torpid offers nothing.
            if (!targetStaked && !targetTorpid) return UseOnBody.None;
            // Crouch is tested before the stake, so crouching on a staked body drags it rather
            // than pulling the stake.
            if (crouching) return UseOnBody.Drag;
            if (!targetStaked) return UseOnBody.None;             // torpid but not staked: crouch to drag
            return UseOnBody.PullStake;
        }

        // Finish offer: any staked vampire body is a stake question.
        public static bool ShowsPull(bool targetStaked)
        {
            return targetStaked;
        }

        // Hint, and the crouch combination on the body.
        public static bool ShowsDrag(bool userIsVampire, bool targetStaked, bool targetTorpid)
        {
            return (targetStaked || targetTorpid);
        }

        // Anyone may drag a vampire body.
        public static bool MayDrag(bool draggerIsVampire)
        {
            return true;
        }

        // The thing on the other end: a staked vampire or a torpid one.
        public static bool CanBeDragged(bool staked, bool torpid)
        {
            return (staked || torpid);
        }

        // --- empty-pile timing ------------------------------------------------------------
        // A final death with nothing to drop spawns an empty pile of its own.
        public static bool SpawnOwnPile(bool finalDeath, int itemCount)
        {
            // Any count of zero or below counts as nothing to drop.
            return finalDeath && itemCount <= 0;
        }

        public static bool KeepEmptyPile(bool emptyPile, double nowSeconds, double untilSeconds)
        {
            // Strict less-than, so the pile is gone at exactly untilSeconds.
            return emptyPile && nowSeconds < untilSeconds;
        }

        public static double EmptyPileUntil(double nowSeconds, float minutes)
        {
            // Negative minutes count as zero, so the pile expires at once. With now 100 s and 10
            // minutes the result is 700 s.
            return nowSeconds + (minutes < 0f ? 0f : minutes) * 60.0;
        }

        // --- interaction routing ----------------------------------------------------------
        // Shift+Use on a body: the finish offer wins while it is open.
        public static bool ShiftUseGoesToVampirizm(bool offeringOpen)
        {
            return offeringOpen;
        }

        // A lethal hit by a vampire player is a torpor hook.
        public static bool LethalHitIsTorpor(bool attackerIsVampirePlayer, bool attackerIsElder)
        {
            return attackerIsVampirePlayer;
        }
    }
}
