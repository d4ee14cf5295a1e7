namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>One conversion: Count of From becomes To.</summary>
    public readonly struct SettlementRecipe
    {
        public readonly string From;
        public readonly int Count;
        public readonly string To;
        public SettlementRecipe(string from, int count, string to) { From = from; Count = count; To = to; }
        /// <summary>
        /// Lets a recipe unpack as var (from, count, to) = recipe.
        /// </summary>
        public void Deconstruct(out string from, out int count, out string to) { from = From; count = Count; to = To; }
    }

    /// <summary>A delivery target and what it pays.</summary>
    public readonly struct SettlementDelivery
    {
        public readonly string Prefab;
        public readonly int Count;
        public readonly int Coins;
        /// <summary>
        /// Coins is the pay for delivering Count of Prefab.
        /// </summary>
        public SettlementDelivery(string prefab, int count, int coins) { Prefab = prefab; Count = count; Coins = coins; }
    }
    /// <summary>One life event: the day and the whole line.</summary>
    public readonly struct SagaEntry
    {
        public readonly int Day;
        public readonly string Text;
        public SagaEntry(int day, string text) { Day = day; Text = text; }
    }

}
