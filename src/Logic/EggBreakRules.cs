namespace ZaltaVel.Logic
{
    /// <summary>
    /// Which hits break a dragon egg: a pickaxe or a hammer, unless the egg sits on an item stand.
    /// </summary>
    public static class EggBreakRules
    {
        /// <summary>
        /// An item stand protects the egg from a pickaxe or hammer too. Any other tool never breaks
        /// it.
        /// </summary>
        public static bool Breaks(bool isDragonEgg, bool onItemStand, bool holdsPickaxe, bool holdsHammer)
            => isDragonEgg && !onItemStand && (holdsPickaxe || holdsHammer);
    }
}
