namespace ZaltaVel.Logic.Spawn60
{
    /// <summary>The racial bonuses and restrictions for one run, as the four server rules carry them.</summary>
    public sealed class RaceRuleSettings60
    {
        // The XP factor is running XP, not a character stat, so it is a field rather than a Race or a Power.
        public float HumanXpFactor = 2f;

        // Off drops the Trenta and Alfar restrictions from the cards.
        public bool VampireRacePowers = true;

        // Human standing with the settlements. SettlementStanding off means no standing bonus.
        public float HumanStandingFactor = 1.5f;
        /// <summary>
        /// This is checked before the factor. When it is off, HumanStandingFactor is not read and
        /// the card draws no standing line.
        /// </summary>
        public bool SettlementStanding = true;
    }
}
