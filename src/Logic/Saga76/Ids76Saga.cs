/*
 * Gathers the fixed strings of the saga sheet and the plain row types that carry its data. It
 * holds two identifier strings, a report name, three key settings and the "$vg_l76saga_" display
 * tokens, with AllTokens listing all 54 of those tokens. Three stable button ids and eight section
 * ids each map to their label or header token through a switch. Only the row objects hold
 * changeable state. An id and its token stay in step only when both the switch and the id list are
 * edited together.
 */
namespace ZaltaVel.Logic.Saga76
{
    /// <summary>
    /// Every string here is a compile-time constant, so code built against it copies the value in;
    /// changing a value changes what is matched at runtime, not the member name.
    /// </summary>
    public static class Ids76Saga
    {
        /// <summary>Click a button.</summary>
        public const string RpcAsk = "VG_Saga76_Ask";

        /// <summary>The saga sheet.</summary>
        public const string RpcSheet = "VG_Saga76_Sheet";

        /// <summary>The report name.</summary>
        public const string ReportName = "saga";

        /// <summary>Codex-list label.</summary>
        public const string TokName = "$vg_l76saga_name";

        /// <summary>Tooltip.</summary>
        public const string TokHint = "$vg_l76saga_hint";

        /// <summary>Close button.</summary>
        public const string TokClose = "$vg_l76saga_close";

        /// <summary>The not-admin deny line.</summary>
        public const string TokAdminOnly = "$vg_l76saga_admin_only";

        /// <summary>
        /// KeysSection, KeyName and DefaultKey are not display tokens, and neither are the two
        /// identifier constants or ReportName, so all six are left out of AllTokens.
        /// </summary>
        public const string KeysSection = "Keys";

        public const string KeyName = "MySaga";
        public const string DefaultKey = "F9";

        /// <summary>Head: status.</summary>
        public const string TokHeadStatus = "$vg_l76saga_head_status";

        /// <summary>Head: family.</summary>
        public const string TokHeadFamily = "$vg_l76saga_head_family";

        /// <summary>Head: bonds.</summary>
        public const string TokHeadBonds = "$vg_l76saga_head_bonds";

        /// <summary>Head: party.</summary>
        public const string TokHeadParty = "$vg_l76saga_head_party";

        /// <summary>Head: rank.</summary>
        public const string TokHeadRank = "$vg_l76saga_head_rank";

        /// <summary>Head: season.</summary>
        public const string TokHeadSeason = "$vg_l76saga_head_season";

        /// <summary>Head: unlocks.</summary>
        public const string TokHeadUnlocks = "$vg_l76saga_head_unlocks";

        /// <summary>Head: quests.</summary>
        public const string TokHeadQuests = "$vg_l76saga_head_quests";
        /// <summary>
        /// Each token from here to TokQuestsNone is also listed in AllTokens, and nothing builds
        /// that array from the constants, so a new token constant must be added there by hand.
        /// </summary>
        public const string TokVampire = "$vg_l76saga_vampire";
        public const string TokMortal = "$vg_l76saga_mortal";
        public const string TokClan = "$vg_l76saga_clan";
        public const string TokNoClan = "$vg_l76saga_no_clan";
        public const string TokRace = "$vg_l76saga_race";
        public const string TokSeat = "$vg_l76saga_seat";
        public const string TokGift = "$vg_l76saga_gift";
        public const string TokNoGift = "$vg_l76saga_no_gift";
        public const string TokBlood = "$vg_l76saga_blood";
        public const string TokBloodUnknown = "$vg_l76saga_blood_unknown";
        public const string TokSire = "$vg_l76saga_sire";
        public const string TokSireNone = "$vg_l76saga_sire_none";
        public const string TokFledglings = "$vg_l76saga_fledglings";
        public const string TokNoFledglings = "$vg_l76saga_no_fledglings";
        public const string TokFamilyMortal = "$vg_l76saga_family_mortal";
        public const string TokGone = "$vg_l76saga_gone";
        public const string TokBoundTo = "$vg_l76saga_bound_to";
        public const string TokBoundFree = "$vg_l76saga_bound_free";
        public const string TokBoundMe = "$vg_l76saga_bound_me";
        public const string TokBoundMeNone = "$vg_l76saga_bound_me_none";
        public const string TokBondsMortal = "$vg_l76saga_bonds_mortal";
        public const string TokPartyNone = "$vg_l76saga_party_none";
        public const string TokPartyHere = "$vg_l76saga_party_here";
        public const string TokPartyStowed = "$vg_l76saga_party_stowed";
        public const string TokPartyAway = "$vg_l76saga_party_away";
        public const string TokRankNone = "$vg_l76saga_rank_none";
        public const string TokRankPoints = "$vg_l76saga_rank_points";
        public const string TokRankTop = "$vg_l76saga_rank_top";
        public const string TokSeasonNone = "$vg_l76saga_season_none";
        public const string TokSeasonPoints = "$vg_l76saga_season_points";
        public const string TokTitles = "$vg_l76saga_titles";
        public const string TokNoTitles = "$vg_l76saga_no_titles";
        public const string TokUnlocksOff = "$vg_l76saga_unlocks_off";
        public const string TokUnlockOpen = "$vg_l76saga_unlock_open";
        public const string TokUnlockLocked = "$vg_l76saga_unlock_locked";
        public const string TokQuestsNone = "$vg_l76saga_quests_none";

        /// <summary>Button labels.</summary>
        public const string TokButtonCall = "$vg_l76saga_btn_call";
        public const string TokButtonRecall = "$vg_l76saga_btn_recall";
        public const string TokButtonCodex = "$vg_l76saga_btn_codex";

        /// <summary>Action answers.</summary>
        public const string TokRecalled = "$vg_l76saga_recalled";
        /// <summary>
        /// TokRecalled, TokAllHere and TokLost close AllTokens, which keeps the 54 token constants
        /// in declaration order.
        /// </summary>
        public const string TokAllHere = "$vg_l76saga_all_here";
        public const string TokLost = "$vg_l76saga_lost";

        /// <summary>Every token the pack ships.</summary>
        public static readonly string[] AllTokens =
        {
            TokName, TokHint, TokClose, TokAdminOnly,
            TokHeadStatus, TokHeadFamily, TokHeadBonds, TokHeadParty,
            TokHeadRank, TokHeadSeason, TokHeadUnlocks, TokHeadQuests,
            TokVampire, TokMortal, TokClan, TokNoClan, TokRace, TokSeat,
            TokGift, TokNoGift, TokBlood, TokBloodUnknown, TokSire,
            TokSireNone, TokFledglings, TokNoFledglings, TokFamilyMortal,
            TokGone, TokBoundTo, TokBoundFree, TokBoundMe,
            TokBoundMeNone, TokBondsMortal, TokPartyNone, TokPartyHere,
            TokPartyStowed, TokPartyAway, TokRankNone, TokRankPoints,
            TokRankTop, TokSeasonNone, TokSeasonPoints, TokTitles,
            TokNoTitles, TokUnlocksOff, TokUnlockOpen, TokUnlockLocked,
            TokQuestsNone, TokButtonCall, TokButtonRecall, TokButtonCodex,
            TokRecalled, TokAllHere, TokLost,
        };
    }

    /// <summary>The sheet's buttons.</summary>
    public static class SagaButtons76
    {
        /// <summary>
        /// Button ids are lowercase and Token matches them case-sensitively, so "Call" is not the
        /// id "call".
        /// </summary>
        public const string Call = "call";
        public const string Recall = "recall";
        public const string Codex = "codex";
        /// <summary>
        /// All keeps the Call, Recall, Codex order; a new button needs an entry here and a case in
        /// Token.
        /// </summary>
        public static readonly string[] All = { Call, Recall, Codex };

        /// <summary>
        /// Maps a button id to its label token by exact ordinal match; null, an unknown id or a
        /// differently cased id falls to the default and yields "". For example, Token("recall")
        /// gives TokButtonRecall, while Token("RECALL") gives "".
        /// </summary>
        public static string Token(string id)
        {
            switch (id)
            {
                case Call: return Ids76Saga.TokButtonCall;
                case Recall: return Ids76Saga.TokButtonRecall;
                case Codex: return Ids76Saga.TokButtonCodex;
                default: return "";
            }
        }
    }

    /// <summary>Stable section ids and their header tokens.</summary>
    public static class SagaSections76
    {
        /// <summary>
        /// Section ids are short lowercase strings separate from their header tokens; Head turns
        /// one into the other.
        /// </summary>
        public const string Status = "status";
        public const string Family = "family";
        public const string Bonds = "bonds";
        public const string Party = "party";
        public const string Rank = "rank";
        public const string Season = "season";
        public const string Unlocks = "unlocks";
        public const string Quests = "quests";
        /// <summary>
        /// Order fixes the eight sections from Status to Quests; it and the Head switch both list
        /// every id, so a new section needs an entry in each.
        /// </summary>
        public static readonly string[] Order =
        {
            Status, Family, Bonds, Party, Rank, Season, Unlocks, Quests,
        };

        /// <summary>
        /// Returns the header token for a section id by exact match, or "" for null or any id
        /// outside the eight cases; for example, Head("rank") gives TokHeadRank and Head("Rank")
        /// gives "".
        /// </summary>
        public static string Head(string id)
        {
            switch (id)
            {
                case Status: return Ids76Saga.TokHeadStatus;
                case Family: return Ids76Saga.TokHeadFamily;
                case Bonds: return Ids76Saga.TokHeadBonds;
                case Party: return Ids76Saga.TokHeadParty;
                case Rank: return Ids76Saga.TokHeadRank;
                case Season: return Ids76Saga.TokHeadSeason;
                case Unlocks: return Ids76Saga.TokHeadUnlocks;
                case Quests: return Ids76Saga.TokHeadQuests;
                default: return "";
            }
        }
    }

    /// <summary>Sheet kinship pair: the stored name plus an ended
    /// flag.</summary>
    public sealed class SagaKin76
    {
        /// <summary>
        /// Name starts as "" rather than null and Ended defaults to false, so a fresh pair is
        /// unended with an empty name.
        /// </summary>
        public string Name = "";
        public bool Ended;
    }

    /// <summary>One race unlock row: the race token and, when locked,
    /// the lock line.</summary>
    public sealed class SagaUnlock76
    {
        /// <summary>
        /// Both strings start as "" so neither is null before it is set; an unlocked row leaves
        /// LockedLine empty.
        /// </summary>
        public string RaceToken = "";
        public string LockedLine = "";
    }

    /// <summary>Party roster row.</summary>
    public sealed class SagaPartyRow76
    {
        /// <summary>
        /// The strings start empty and the three ints start at 0 until assigned.
        /// </summary>
        public string Name = "";
        public string StanceToken = "";
        public int State;
        public int HealthPercent;
        public int Metres;
    }
}
