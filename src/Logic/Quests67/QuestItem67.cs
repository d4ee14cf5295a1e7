namespace ZaltaVel.Logic.Quests67
{
    /// <summary>One parsed item of a reward or the help kit: a prefab and a count.</summary>
    public sealed class QuestItem67
    {
        public string Prefab = "";
        /// <summary>
        /// Coin entries built by Advance never exceed 999.
        /// </summary>
        public int Count;
    }
}
