namespace ZaltaVel.Logic.Feats67
{
    /// <summary>One line of a player's feats.</summary>
    public sealed class Feat67
    {
        public long PlayerId;
        public FeatKind67 Kind;
        public long OtherId;
        public string PlayerName = "";
        /// <summary>
        /// A new line counts once. PlayerName and Detail start empty, not null.
        /// </summary>
        public int Count = 1;
        public string Detail = "";
    }
}
