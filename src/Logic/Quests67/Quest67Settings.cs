/*
 * Holds the starter-quest reward and distance rules with their defaults. The server reads coin,
 * standing and item values each time a step advances, and reads NearestRadius when judging the
 * step-5 trader.
 */
namespace ZaltaVel.Logic.Quests67
{
    /// <summary>
    /// Starter-quest rules, nothing secret.
    /// </summary>
    public sealed class Quest67Settings
    {
        /// <summary>
        /// Coins for each finished step. The server caps each payment at 999 and pays nothing when
        /// the value is zero or below.
        /// </summary>
        public const int DefaultStepCoins = 10;
        public const int DefaultFinishCoins = 100;         // paid with the last step
        public const int DefaultFinishStanding = 10;
        /// <summary>
        /// Prefab:count pairs joined by commas, handed to QuestItems67.Parse when the last step is
        /// done.
        /// </summary>
        public const string DefaultFinishItems = "ArrowFlint:20,Torch:2,Resin:10";
        public const string DefaultHelpItems = "VG_GarlicSeeds:2";
        public const float DefaultNearHomeRadius = 150f;
        public const float DefaultNearestRadius = 1500f;

        public bool Enabled = true;
        public int StepCoins = DefaultStepCoins;
        public int FinishCoins = DefaultFinishCoins;
        public int FinishStanding = DefaultFinishStanding;
        public string FinishItems = DefaultFinishItems;
        public string HelpItems = DefaultHelpItems;

        public float NearHomeRadius = DefaultNearHomeRadius;
        public float NearestRadius = DefaultNearestRadius;
    }
}
