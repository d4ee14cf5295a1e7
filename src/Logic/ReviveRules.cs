using System;

namespace ZaltaVel.Logic
{
    public static class ReviveRules
    {
        public static ReviveCheck Check(bool samePlayer, bool reviverVampire,
            bool targetVampire, bool targetDown, float reviverBlood, float cost)
        {
            // Checked in this order, so the first failing rule is reported and blood is tested
            // last.
            if (samePlayer) return ReviveCheck.SamePlayer;
            if (!reviverVampire) return ReviveCheck.ReviverNotVampire;
            if (!targetVampire) return ReviveCheck.TargetNotVampire;
            if (!targetDown) return ReviveCheck.TargetNotDown;
            if (reviverBlood < cost) return ReviveCheck.NotEnoughBlood;
            return ReviveCheck.Ok;
        }

        /// <summary>The clamped fraction of max health, at least 1 HP.</summary>
        public static float RevivedHealth(float maxHealth, float fraction)
        {
            // Example: max 200 with fraction 0.25 gives 50; fraction 0 or negative still gives 1
            // HP.
            return Math.Max(1f, maxHealth * Math.Max(0f, Math.Min(1f, fraction)));
        }

        /// <summary>An attacker bound to the victim deals scaled damage. Everyone else deals full damage.</summary>
        public static float BondDamage(float damage, bool attackerBoundToVictim, float factor)
        {
            if (!attackerBoundToVictim) return damage;
            // A negative factor counts as zero, so a bound attacker's hit is never flipped in
            // sign.
            return damage * Math.Max(0f, factor);
        }
    }
}
