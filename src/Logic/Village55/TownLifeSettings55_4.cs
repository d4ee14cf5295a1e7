namespace ZaltaVel.Logic.Village55
{
    /// <summary>
    /// Town life settings: whether town life runs, and how many
    /// settlers a town and a market hold.
    /// </summary>
    public sealed class TownLifeSettings55_4
    {
        /// <summary>The settings section and the settler count
        /// defaults and bounds.</summary>
        public const string Section = "VikingsVillageTownLife";
        public const int DefaultTownSettlers = 10;
        public const int DefaultMarketSettlers = 14;
        public const int MinSettlers = 0;
        public const int MaxSettlers = 30;

        public static TownLifeSettings55_4 Defaults => new TownLifeSettings55_4();

        /// <summary>
        /// This returns a new instance with both counts held in 0 to 30: 45 becomes 30 and -2
        /// becomes 0. Enabled is copied unchanged.
        /// </summary>
        public TownLifeSettings55_4 Clamped()
        {
            return new TownLifeSettings55_4
            {
                Enabled = Enabled,
                TownSettlers = System.Math.Max(
                    MinSettlers,
                    System.Math.Min(MaxSettlers, TownSettlers)),
                MarketSettlers = System.Math.Max(
                    MinSettlers,
                    System.Math.Min(MaxSettlers, MarketSettlers))
            };
        }

        /// <summary>
        /// The defaults 10 and 14 already lie inside the bounds.
        /// </summary>
        public bool Enabled = true;
        // both in-band so the Clamped round trip is the identity.
        public int TownSettlers = DefaultTownSettlers;
        public int MarketSettlers = DefaultMarketSettlers;
    }
}
