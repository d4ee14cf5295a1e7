/*
 * Pure server-side rules for settlements: each Check method takes facts the caller has already
 * gathered, such as existence, state, distances, coins and standing, and returns the first failing
 * verdict in a fixed order, or Ok. StandingDelta gives the size of a standing change, while
 * StandingKeyFor and StandingCooldown give the key and the window for holding a repeat back. After
 * an Ok, Writes lists the key values to store for the action. RefusalToken gives the line for some
 * refusals. The rest parses the admin command and maps settlement kinds to words and locations by
 * index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>Server-side rules for settlement standing, settler recruiting, assigning and donations.</summary>
    public static class SettlementServer43
    {
        /// <summary>
        /// All five RPC names are gathered again in Rpcs at the end of the class.
        /// </summary>
        public const string RpcAct = "VG_SettlementAct";
        public const string RpcStanding = "VG_SettlementStanding";
        public const string RpcResult = "VG_SettlementResult";

        public const string RpcSpawnOrder = "VG_SettlementSpawnOrder";

        public const string RpcFindPin = "VG_SettlementFindPin";

        /// <summary>Settlement standing: one signed value.</summary>
        public const string StandingKey = "vs_rep";
        public const int MinStanding = -100;
        public const int MaxStanding = 100;

        public const string HeartPrefab = "VS_VillageHeart";

        public const string BountyBoardPrefab = "VS_BountyBoard";

        public const string BannerPrefab = "VS_SettlementBanner";

        public const float VillageRadius = 48f;

        /// <summary>A standing report from further away than this is refused.</summary>
        public const float MaxReportDistance = 64f;

        /// <summary>Acting on a settler needs the sender to be this close.</summary>
        public const float MaxActDistance = 10f;
        public const float BannerMatchDistance = 4f;

        /// <summary>
        /// Keys that Writes fills; StateKey holds one of the three State values below, and the
        /// recruiter is stored as a player id where 0 means none.
        /// </summary>
        public const string StateKey = "vs_state";
        public const string RecruiterKey = "vs_recruiter";
        public const string JobKey = "vs_job";
        public const string HomeKey = "vs_home";
        public const string PartyKey = "vs_party";
        public const string StanceKey = "vs_stance";
        public const int StateWild = 0;
        public const int StateFollowing = 1;
        public const int StateAssigned = 2;

        public const int RecruitStanding = -2;
        public const string CommandWord = "settlement";

        public const float SpawnDistance = 15f;

        public static int ClampStanding(int value)
        {
            // Example: 150 becomes 100, -130 becomes -100 and 40 is kept.
            return value < MinStanding ? MinStanding : value > MaxStanding ? MaxStanding : value;
        }

        public static int ApplyStanding(int current, int delta)
        {
            return Standing43.Apply(current, delta);
        }

        /// <summary>
        /// Any reason not listed gives 0, and CheckStanding refuses such a report as NoSettler
        /// before any other check.
        /// </summary>
        public static int StandingDelta(StandingReason reason)
        {
            switch (reason)
            {
                case StandingReason.PlayerHit: return -5;
                case StandingReason.PlayerKill: return -25;
                case StandingReason.BountyCamp: return 15;
                case StandingReason.BountyDelivery: return 5;
                case StandingReason.Defense: return 1;
                default: return 0;
            }
        }

        /// <summary>How long the same standing change is held back before it may count again.</summary>
        public static double StandingCooldown(StandingReason reason)
        {
            // Bounties and unlisted reasons get a zero window. SettlementCooldowns43.Allow refuses
            // any repeat of a seen key under a zero window, so a bounty, keyed by board and day,
            // would count once per board per day.
            switch (reason)
            {
                case StandingReason.PlayerHit: return 5;
                case StandingReason.PlayerKill: return 3;
                case StandingReason.Defense: return 60;
                default: return 0;
            }
        }

        public static bool IsBounty(StandingReason reason)
        {
            return reason == StandingReason.BountyCamp || reason == StandingReason.BountyDelivery;
        }

        public static SettlementVerdict CheckStanding(StandingReason reason, bool standingEnabled,
            bool sourceExists, bool sourceIsSettler, bool sourceIsBoard, int sourceState,
            float senderDistance, bool hasHeart)
        {
            // The first failure wins, in this order: no delta, standing off, distance, source,
            // then heart.
            if (StandingDelta(reason) == 0) return SettlementVerdict.NoSettler;
            if (!standingEnabled) return SettlementVerdict.StandingOff;
            // NaN fails every comparison, so it is tested on its own; otherwise a NaN distance
            // would slip past the > check. The later checks do the same.
            if (float.IsNaN(senderDistance) || senderDistance > MaxReportDistance) return SettlementVerdict.TooFar;

            // Bounties need an existing board as source; other reasons need an existing wild
            // settler, except a player kill, which also passes with no source at all.
            if (IsBounty(reason))
            {
                if (!sourceExists || !sourceIsBoard) return SettlementVerdict.NoSettler;
            }
            else if (sourceExists)
            {
                if (!sourceIsSettler) return SettlementVerdict.NoSettler;
                if (sourceState != StateWild) return SettlementVerdict.NotWild;
            }
            else if (reason != StandingReason.PlayerKill)
            {
                return SettlementVerdict.NoSettler;
            }
            if (!hasHeart) return SettlementVerdict.NoHeart;
            return SettlementVerdict.Ok;
        }

        /// <summary>The cooldown key of a standing change: every kind of change has its own.</summary>
        public static string StandingKeyFor(StandingReason reason, long sender, long source, long heart, int day)
        {
            // InvariantCulture keeps the digits the same on every machine. Example: a bounty from
            // board 9 on day 3 gives "bounty:9:3". A player kill is keyed only by sender, so one
            // killer shares one cooldown across victims; defense is keyed only by heart, so all
            // senders share it.
            string r = ((int)reason).ToString(CultureInfo.InvariantCulture);
            if (IsBounty(reason)) return "bounty:" + source.ToString(CultureInfo.InvariantCulture) + ":" + day.ToString(CultureInfo.InvariantCulture);
            if (reason == StandingReason.Defense) return r + ":heart:" + heart.ToString(CultureInfo.InvariantCulture);
            if (reason == StandingReason.PlayerKill) return r + ":" + sender.ToString(CultureInfo.InvariantCulture);
            return r + ":" + sender.ToString(CultureInfo.InvariantCulture) + ":" + source.ToString(CultureInfo.InvariantCulture);
        }

        public static float CostMultiplier(int standing)
        {
            return Standing43.CostMultiplier(standing);
        }

        public static bool RefusesRecruits(int standing)
        {
            return Standing43.RefusesRecruits(standing);
        }

        /// <summary>No heart means the flat price, never the refusal.</summary>
        public static int RecruitCost(int baseCost, bool hasHeart, int standing)
        {
            // Without a heart the multiplier is skipped; a negative base still gives 0.
            if (!hasHeart) return Math.Max(0, baseCost);
            // Banker's rounding: if base 10 met a multiplier of 1.25, 12.5 would round to 12, and
            // 11.5 would also round to 12.
            return Math.Max(0, (int)Math.Round(baseCost * CostMultiplier(standing), MidpointRounding.ToEven));
        }

        public static SettlementVerdict CheckRecruit(bool settlerExists, int state, float senderDistance,
            int partyCount, int maxParty, bool standingEnabled, bool hasHeart, int standing, int baseCost,
            int coinsReported, out int cost)
        {
            // Set first so every early refusal reports a cost of 0.
            cost = 0;
            if (!settlerExists) return SettlementVerdict.NoSettler;
            if (float.IsNaN(senderDistance) || senderDistance > MaxActDistance) return SettlementVerdict.TooFar;
            if (state != StateWild) return SettlementVerdict.NotWild;
            // A max party of 0 or less counts as 1: with maxParty 0, one follower already makes
            // the party full.
            if (partyCount >= Math.Max(1, maxParty)) return SettlementVerdict.PartyFull;
            // Standing counts only when enabled and a heart exists; otherwise there is no Hated
            // refusal and, since usesStanding is passed as hasHeart, the flat price applies.
            bool usesStanding = standingEnabled && hasHeart;
            if (usesStanding && RefusesRecruits(standing)) return SettlementVerdict.Hated;
            cost = RecruitCost(baseCost, usesStanding, standing);
            // A cost of 0 passes whatever coinsReported is; on a shortfall cost returns as 0 with
            // the refusal.
            if (cost > 0 && coinsReported < cost)
            {
                cost = 0;
                return SettlementVerdict.NotEnoughCoins;
            }
            return SettlementVerdict.Ok;
        }

        public static SettlementVerdict CheckDismiss(bool settlerExists, int state, long recruiter, long senderPlayer, float senderDistance)
        {
            if (!settlerExists) return SettlementVerdict.NoSettler;
            if (float.IsNaN(senderDistance) || senderDistance > MaxActDistance) return SettlementVerdict.TooFar;
            if (state != StateFollowing) return SettlementVerdict.NotFollowing;
            // Sender 0 is refused even when the stored recruiter is also 0, so a following settler
            // with no recruiter can never be dismissed.
            if (recruiter != senderPlayer || senderPlayer == 0) return SettlementVerdict.NotRecruiter;
            return SettlementVerdict.Ok;
        }

        public static SettlementVerdict CheckAssign(bool settlerExists, int state, long recruiter, long senderPlayer,
            float senderDistance, bool bannerFound, float bannerToSettler, float settlementRadius)
        {
            // Assign first needs everything Dismiss needs: a following settler, near the sender,
            // recruited by the sender.
            SettlementVerdict basic = CheckDismiss(settlerExists, state, recruiter, senderPlayer, senderDistance);
            if (basic != SettlementVerdict.Ok) return basic;
            // The banner distance is measured to the settler, not the sender; a NaN distance
            // counts as no banner.
            if (!bannerFound || float.IsNaN(bannerToSettler) || bannerToSettler > settlementRadius) return SettlementVerdict.NoBanner;
            return SettlementVerdict.Ok;
        }

        public static SettlementVerdict CheckUnassign(bool settlerExists, int state, long recruiter, long senderPlayer,
            float senderDistance, int partyCount, int maxParty)
        {
            if (!settlerExists) return SettlementVerdict.NoSettler;
            if (float.IsNaN(senderDistance) || senderDistance > MaxActDistance) return SettlementVerdict.TooFar;
            if (state != StateAssigned) return SettlementVerdict.NotAssigned;
            if (recruiter != senderPlayer || senderPlayer == 0) return SettlementVerdict.NotRecruiter;
            // The party check runs last, so a full party is reported only after the settler's
            // state and recruiter pass.
            if (partyCount >= Math.Max(1, maxParty)) return SettlementVerdict.PartyFull;
            return SettlementVerdict.Ok;
        }

        /// <summary>A donation goes to a wild settler of a settlement with a heart.</summary>
        public static SettlementVerdict CheckDonate(bool settlerExists, int state, float senderDistance,
            bool standingEnabled, bool hasHeart, int cost, int coinsReported)
        {
            // Unlike CheckRecruit, standing off is tested before distance, and the heart after the
            // state; a cost of 0 or less accepts any coin count.
            if (!settlerExists) return SettlementVerdict.NoSettler;
            if (!standingEnabled) return SettlementVerdict.StandingOff;
            if (float.IsNaN(senderDistance) || senderDistance > MaxActDistance) return SettlementVerdict.TooFar;
            if (state != StateWild) return SettlementVerdict.NotWild;
            if (!hasHeart) return SettlementVerdict.NoHeart;
            if (cost > 0 && coinsReported < cost) return SettlementVerdict.NotEnoughCoins;
            return SettlementVerdict.Ok;
        }

        // --- RESULT ------------------------------------------------------------------

        /// <summary>The line a settlement refuses with.</summary>
        public static string RefusalToken(SettlementVerdict v)
        {
            // Verdicts not listed, such as TooFar or NoSettler, give an empty string.
            switch (v)
            {
                case SettlementVerdict.PartyFull: return "$vs_party_full";
                case SettlementVerdict.Hated: return "$vs_rep_refuse";
                case SettlementVerdict.NotEnoughCoins: return "$vs_needcoins";
                case SettlementVerdict.NoBanner: return "$vs_nosettlement";
                case SettlementVerdict.Revealed: return "$vg_thrall_refuse_revealed";
                default: return "";
            }
        }

        /// <summary>The state/job/recruiter/party/stance keys a successful action writes, in one place.</summary>
        public static List<KeyValuePair<string, long>> Writes(SettlementAction action, long recruiterPlayer)
        {
            // Recruit and Unassign make recruiterPlayer the recruiter of a following party member
            // with stance 0, and Unassign also clears the job. Dismiss returns the settler to wild
            // with no recruiter. Assign keeps the recruiter, which CheckUnassign later matches
            // against the sender.
            List<KeyValuePair<string, long>> w = new List<KeyValuePair<string, long>>();
            switch (action)
            {
                case SettlementAction.Recruit:
                case SettlementAction.Unassign:
                    w.Add(new KeyValuePair<string, long>(RecruiterKey, recruiterPlayer));
                    w.Add(new KeyValuePair<string, long>(StateKey, StateFollowing));
                    if (action == SettlementAction.Unassign) w.Add(new KeyValuePair<string, long>(JobKey, 0));
                    w.Add(new KeyValuePair<string, long>(PartyKey, 1));
                    w.Add(new KeyValuePair<string, long>(StanceKey, 0));
                    break;
                case SettlementAction.Dismiss:
                    w.Add(new KeyValuePair<string, long>(PartyKey, 0));
                    w.Add(new KeyValuePair<string, long>(StanceKey, 0));
                    w.Add(new KeyValuePair<string, long>(StateKey, StateWild));
                    w.Add(new KeyValuePair<string, long>(RecruiterKey, 0));
                    break;
                case SettlementAction.Assign:
                    w.Add(new KeyValuePair<string, long>(PartyKey, 0));
                    w.Add(new KeyValuePair<string, long>(StanceKey, 0));
                    w.Add(new KeyValuePair<string, long>(StateKey, StateAssigned));
                    w.Add(new KeyValuePair<string, long>(JobKey, 0));
                    break;
                    // Donate writes nothing: it removes the coins.
            }
            // Actions without a case, such as Donate, get an empty list.
            return w;
        }

        public static bool IsPartyMemberOf(int state, long recruiter, bool partyFlag, long player)
        {
            // All four must hold, and player 0 never counts, even against a stored recruiter of 0.
            return player != 0 && recruiter == player && state == StateFollowing && partyFlag;
        }

        // --- STORY CHESTS ------------------------------------------------------------

        /// <summary>Whether a chest may be used before it is claimed.</summary>
        public static ChestUse BeforeClaim(bool valid, bool openHere, bool inUseFlag, bool ownedHere)
        {
            // Order matters: a chest open here wins over the in-use flag, and the flag is ignored
            // when the chest is owned here.
            if (!valid) return ChestUse.Invalid;
            if (openHere) return ChestUse.OpenHere;
            if (inUseFlag && !ownedHere) return ChestUse.OpenElsewhere;
            return ChestUse.Use;
        }

        /// <summary>After a claim: a usable chest stays usable only when the claim made us the owner.</summary>
        public static ChestUse AfterClaim(ChestUse before, bool ownedAfterClaim)
        {
            // Only Use can change; any refusal from before the claim passes through unchanged.
            return before == ChestUse.Use ? (ownedAfterClaim ? ChestUse.Use : ChestUse.NotOwner) : before;
        }

        // --- ADMIN -------------------------------------------------------------------

        public static string KindWord(SettlementKind kind)
        {
            // The enum's numeric value indexes KindWords, so kinds must keep the array's order; a
            // value outside it throws IndexOutOfRangeException.
            return KindWords[(int)kind];
        }

        public static string KindLocation(SettlementKind kind)
        {
            return KindLocations[(int)kind];
        }

        /// <summary>"settlement spawn|find [kind]"; anything else is Usage.</summary>
        public static SettlementCommand ParseCommand(string[] args, out SettlementKind kind)
        {
            // args[0] is the command word and is not checked; args[1] is the verb, matched without
            // regard to case, and null entries count as empty. kind stays Village on Usage or when
            // no kind word follows. Example: {"settlement", "find", "Swamp"} gives Find with the
            // kind at index 4 of KindWords.
            kind = SettlementKind.Village;
            if (args == null || args.Length < 2) return SettlementCommand.Usage;
            string verb = (args[1] ?? "").ToLowerInvariant();
            SettlementCommand command = verb == "spawn" ? SettlementCommand.Spawn : verb == "find" ? SettlementCommand.Find : SettlementCommand.Usage;
            if (command == SettlementCommand.Usage || args.Length > 3) return SettlementCommand.Usage;
            if (args.Length == 3)
            {
                int index = Array.IndexOf(KindWords, (args[2] ?? "").ToLowerInvariant());
                if (index < 0) return SettlementCommand.Usage;
                kind = (SettlementKind)index;
            }
            return command;
        }

        /// <summary>Horizontal distance between two points.</summary>
        public static float Flat(float ax, float az, float bx, float bz)
        {
            // Y is left out, so height does not count. Example: (0,0) to (3,4) gives 5.
            float dx = ax - bx;
            float dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        public static readonly string[] Rpcs = { RpcAct, RpcStanding, RpcResult, RpcSpawnOrder, RpcFindPin };
        public static readonly string[] SettlerPrefabs = { "VS_Settler", "VS_Seer" };

        /// <summary>
        /// KindWords and KindLocations pair by index, so both must keep the SettlementKind order:
        /// index 4 is "swamp" and "VG_SwampSettlement".
        /// </summary>
        public static readonly string[] KindWords = { "village", "outpost", "steading", "camp", "swamp", "mountain", "mistlands" };
        public static readonly string[] KindLocations = { "VS_MeadowsVillage", "VS_ForestOutpost", "VS_PlainsSteading", "VS_ClanlessCamp", "VG_SwampSettlement", "VG_MountainSettlement", "VG_MistlandsSettlement" };
    }
}
