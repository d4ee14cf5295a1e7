namespace ZaltaVel.Logic
{
    /// <summary>Pure garlic-bite decision.</summary>
    public static class GarlicRules
    {
        /// <summary>
        /// A bite is refused only when the victim is a human with garlic breath.
        /// </summary>
        public static bool BiteBlocked(bool victimIsHuman, bool victimHasGarlicBreath)
        {
            // Vampire victims never benefit from garlic breath, and humans without it are always
            // bitten.
            return victimIsHuman && victimHasGarlicBreath;
        }
    }
}
