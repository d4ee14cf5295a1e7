namespace ZaltaVel.Logic
{
    /// <summary>
    /// The facts a path decision is made on.
    ///
    /// Defaults are fail-closed where they can be: an unset fact does not open anything.
    /// </summary>
    public sealed class PathFacts
    {
        /// <summary>
        /// Unset, this reads as not a vampire, so nothing opens by default.
        /// </summary>
        public bool IsVampire;
        public int Generation;
        public string SeatId;
        public bool NearAltar;
        public string Clan = "";
        public string CurrentPath = ""; // "" = no path chosen
        /// <summary>
        /// Unlike the other bools, this one starts true.
        /// </summary>
        public bool FounderAnywhere = true;
        public double Now;
        public double ReadyAt;
    }
}
