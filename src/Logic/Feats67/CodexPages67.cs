/*
 * String ids of the codex pages, used as the page keys in Codex67Pages and in its saved
 * comma-separated lists.
 */
namespace ZaltaVel.Logic.Feats67
{
    // The ids of the pages the feature adds to the codex.
    public static class CodexPages67
    {
        public const string Vampires = "vampires";
        public const string Gifts = "gifts";
        public const string Torpor = "torpor";
        public const string Hunters = "hunters";
        public const string Reveals = "reveals";
        public const string Races = "races";
        public const string Settlements = "settlements";
        public const string Bloodreavers = "bloodreavers";
        public const string Seasons = "seasons";

        public const string BloodHunts = "bloodhunts";

        public const string Dvergar = "dvergar";
        public const string Kings = "kings";

        /// <summary>
        /// Lists the twelve ids in the same order Codex67Pages.Defs declares them; keep both in
        /// step when adding a page.
        /// </summary>
        public static readonly string[] All = { Vampires, Gifts, Torpor, Hunters, Reveals, Races, Settlements, Bloodreavers, Seasons, BloodHunts, Dvergar, Kings };
    }
}
