/*
 * Holds the pure rules for clans: vampire clans whose membership, ranks and look are fixed by
 * bloodline and seats, and human clans run by commands. Decide vetoes clan commands.
 * DesiredByPriority, Diff and RanksFor turn the roles from VampireClans24.ComputeRoles into member
 * add/remove plans and numeric ranks. The tag, name and look helpers clean configured values and
 * pick free ones. CureNotices queues per-player messages about leaving a vampire clan.
 * VampireClans24 parses clan ids, maps legacy bloodlines, works out leader, officers and members
 * from seats and generations, and builds status and list text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZaltaVel.Logic
{
    public static class VampireClanRules
    {
        /// <summary>
        /// Numeric ranks that ClanRankOf returns and that Successor compares against
        /// ClanMemberInfo.Rank.
        /// </summary>
        public const int RankMember = 0;
        public const int RankOfficer = 1;
        public const int RankLeader = 2;

        /// <summary>
        /// SanitiseName cuts names to this many characters.
        /// </summary>
        public const int MaxNameLength = 32;

        /// <summary>
        /// HoldsRelic counts the relic as held only when its place is this value or
        /// RelicPlaceEquipped.
        /// </summary>
        public const int RelicPlaceCarried = 7;

        public const int RelicPlaceEquipped = 8;

        public const bool VampireClanWarbound = true;

        /// <summary>
        /// Any id not listed here, including null, gets the last tag. PreferredColour and
        /// PreferredEmblem below use the same fallback.
        /// </summary>
        public static string DefaultTag(string clan)
        {
            switch (clan)
            {
                case "iradites": return "IRA";
                case "zillahites": return "ZIL";
                default: return "ENO";
            }
        }

        public static int PreferredColour(string clan)
        {
            switch (clan)
            {
                case "iradites": return 1;
                case "zillahites": return 4;
                default: return 9;
            }
        }

        public static int PreferredEmblem(string clan)
        {
            switch (clan)
            {
                case "iradites": return 16;
                case "zillahites": return 10;
                default: return 23;
            }
        }

        /// <summary>
        /// Returns the first rule that blocks the command, or Allow. A null context, an empty verb
        /// or an unknown verb never blocks. The verb is trimmed and lowercased, so " JOIN " is
        /// treated like "join".
        /// </summary>
        public static ClanVeto Decide(string verb, ClanCommandContext c)
        {
            if (c == null || string.IsNullOrEmpty(verb)) return ClanVeto.Allow;
            switch (verb.Trim().ToLowerInvariant())
            {
                case "create":
                    return c.RequesterIsVampire
                        ? ClanVeto.VampireCannotFound
                        : ClanVeto.Allow;
                case "join":
                    // A vampire is stopped before the target clan is checked. A human may join any
                    // clan that is not a vampire clan.
                    if (c.RequesterIsVampire) return ClanVeto.VampireCannotJoin;
                    return c.TargetClanIsVampireClan
                        ? ClanVeto.HumanCannotJoinVampireClan
                        : ClanVeto.Allow;
                case "invite":
                    // The requester's own vampire clan is checked first. Inside such a clan every
                    // invite gets VampireClanNoInvite, whoever is asking or invited.
                    if (c.OwnClanIsVampireClan) return ClanVeto.VampireClanNoInvite;
                    if (c.RequesterIsVampire) return ClanVeto.VampireCannotInvite;
                    return c.InviteeIsVampire
                        ? ClanVeto.VampireCannotJoinHuman
                        : ClanVeto.Allow;
                case "leave":
                    // Both must hold: only a vampire inside a vampire clan is kept from leaving.
                    return c.OwnClanIsVampireClan && c.RequesterIsVampire
                        ? ClanVeto.VampireClanCannotLeave
                        : ClanVeto.Allow;
                case "kick":
                case "demote":
                case "promote":
                    return c.OwnClanIsVampireClan
                        ? ClanVeto.VampireClanRanksFixed
                        : ClanVeto.Allow;
                case "disband":
                    return c.OwnClanIsVampireClan
                        ? ClanVeto.VampireClanCannotDisband
                        : ClanVeto.Allow;
                case "colour":
                case "emblem":
                    return c.OwnClanIsVampireClan
                        ? ClanVeto.VampireClanLookFixed
                        : ClanVeto.Allow;
                case "ally":
                    // AllianceAllowed is false as soon as either side is a vampire clan.
                    return AllianceAllowed(c.OwnClanIsVampireClan, c.TargetClanIsVampireClan)
                        ? ClanVeto.Allow
                        : ClanVeto.VampireClanNoAlliance;
                default:
                    return ClanVeto.Allow;
            }
        }

        /// <summary>
        /// Accepts the same eleven verbs that Decide has cases for. It tolerates null, which Decide
        /// treats as allowed.
        /// </summary>
        public static bool IsWatchedVerb(string verb)
        {
            switch ((verb ?? "").Trim().ToLowerInvariant())
            {
                case "create":
                case "invite":
                case "demote":
                case "colour":
                case "emblem":
                case "join":
                case "kick":
                case "ally":
                case "leave":
                case "promote":
                case "disband":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// These two are the verbs whose Decide rules read TargetClanIsVampireClan, so they need
        /// the target clan's tag resolved.
        /// </summary>
        public static bool VerbHasTargetTag(string verb)
        {
            var v = (verb ?? "").Trim().ToLowerInvariant();
            return v == "join" || v == "ally";
        }

        /// <summary>
        /// Maps each veto to its text token. Allow, and any value not listed, gives an empty
        /// string.
        /// </summary>
        public static string RefusalText(ClanVeto v)
        {
            switch (v)
            {
                case ClanVeto.VampireCannotFound: return "$vg_reason_vclan_cannot_found";
                case ClanVeto.VampireCannotJoin: return "$vg_reason_vclan_cannot_join";
                case ClanVeto.HumanCannotJoinVampireClan: return "$vg_reason_vclan_human_join";
                case ClanVeto.VampireCannotInvite: return "$vg_reason_vclan_cannot_invite";
                case ClanVeto.VampireClanNoInvite: return "$vg_reason_vclan_no_invite";
                case ClanVeto.VampireCannotJoinHuman: return "$vg_reason_vclan_vampire_join_human";
                case ClanVeto.VampireClanCannotLeave: return "$vg_reason_vclan_cannot_leave";
                case ClanVeto.VampireClanRanksFixed: return "$vg_reason_vclan_ranks_fixed";
                case ClanVeto.VampireClanCannotDisband: return "$vg_reason_vclan_cannot_disband";
                case ClanVeto.VampireClanLookFixed: return "$vg_reason_vclan_look_fixed";
                case ClanVeto.VampireClanNoAlliance: return "$vg_reason_vclan_no_alliance";
                default: return "";
            }
        }

        public static bool AllianceAllowed(bool aIsSect, bool bIsSect)
        {
            return (!aIsSect) && (!bIsSect);
        }

        /// <summary>
        /// Requires a vampire record whose bloodline equals a clan id that VampireClans24
        /// recognises. A null record or an unknown clan is false.
        /// </summary>
        public static bool BelongsTo(PlayerRecord r, string clan)
        {
            return r != null && r.IsVampire
                && VampireClans24.IsVampireClan(clan)
                && r.Bloodline == clan;
        }

        /// <summary>
        /// Lists ids in priority order: leader first (if any), then officers, then plain members,
        /// each group in ascending PlayerId order as produced by Members. Diff relies on this order
        /// to decide who is left out when a limit applies.
        /// </summary>
        public static List<long> DesiredByPriority(IEnumerable<PlayerRecord> players,
                                                    IList<Seat> seats, string clan)
        {
            var roles = VampireClans24.ComputeRoles(players, seats, clan);
            var ids = new List<long>();
            if (roles.LeaderId != 0) ids.Add(roles.LeaderId);
            ids.AddRange(roles.OfficerIds);
            ids.AddRange(roles.MemberIds);
            return ids;
        }

        /// <summary>
        /// Compares current membership with the desired one. Every current id that is not desired
        /// goes to Remove, in ascending order. Desired ids not yet present go to Add in priority
        /// order until the limit is reached, and the rest go to SkippedForLimit. Example: current
        /// [1,2,3], desired [3,4,5], limit 2 gives Remove [1,2], keeps 3 (size 1), adds 4 (size 2)
        /// and skips 5.
        /// </summary>
        public static MembershipPlan Diff(IList<long> current, IList<long> desiredByPriority, int limit)
        {
            var plan = new MembershipPlan();
            var have = new HashSet<long>(current ?? new long[0]);
            var want = new HashSet<long>(desiredByPriority ?? new long[0]);

            foreach (var id in have)
                if (!want.Contains(id)) plan.Remove.Add(id);
            plan.Remove.Sort();

            // Size counts members who stay, so freed seats are available to the adds before any
            // removal is carried out.
            int size = have.Count - plan.Remove.Count;
            if (desiredByPriority != null)
                foreach (var id in desiredByPriority)
                {
                    // Also skips ids repeated in the desired list, so none is added twice.
                    if (have.Contains(id) || plan.Add.Contains(id)) continue;
                    if (HasRoom(size, limit)) { plan.Add.Add(id); size++; }
                    else plan.SkippedForLimit.Add(id);
                }
            return plan;
        }

        /// <summary>
        /// Any rank other than Leader or Officer, including None, maps to RankMember.
        /// </summary>
        public static int ClanRankOf(VampireClanRank r)
        {
            switch (r)
            {
                case VampireClanRank.Leader: return RankLeader;
                case VampireClanRank.Officer: return RankOfficer;
                default: return RankMember;
            }
        }

        /// <summary>
        /// Computes roles among the actual members only, so a desired leader who has not joined
        /// cannot take the leader rank. Every id in actualMembers gets an entry. Ids with no player
        /// record, or whose record is not in this clan, fall to RankMember.
        /// </summary>
        public static Dictionary<long, int> RanksFor(IEnumerable<PlayerRecord> players,
                                                     IList<Seat> seats, string clan,
                                                     ICollection<long> actualMembers)
        {
            var sect = new List<PlayerRecord>();
            var members = new HashSet<long>(actualMembers ?? new long[0]);
            if (players != null)
                foreach (var r in players)
                    if (r != null && members.Contains(r.PlayerId)) sect.Add(r);

            var roles = VampireClans24.ComputeRoles(sect, seats, clan);
            var ranks = new Dictionary<long, int>();
            foreach (var id in members)
                ranks[id] = ClanRankOf(roles.RankOf(id));
            return ranks;
        }

        /// <summary>
        /// Picks who takes over from the leaving player. The first pass looks only at officers and
        /// the second only at plain members. Within a pass the earliest JoinedAt wins, ties go to
        /// the lower PlayerId, and leaders are never chosen. Returns 0 when nobody qualifies.
        /// </summary>
        public static long Successor(IList<ClanMemberInfo> members, long leaving)
        {
            ClanMemberInfo best = null;

            // The second pass runs only if the first found no officer.
            for (int pass = 0; pass < 2 && best == null; pass++)
            {
                int want = pass == 0 ? RankOfficer : RankMember;
                if (members == null) break;
                foreach (var m in members)
                {
                    if (m == null || m.PlayerId == leaving || m.Rank != want) continue;
                    if (best == null || m.JoinedAt < best.JoinedAt
                        || (m.JoinedAt == best.JoinedAt && m.PlayerId < best.PlayerId))
                        best = m;
                }
            }

            return best == null ? 0L : best.PlayerId;
        }

        /// <summary>
        /// Removal waits while any of the four blocking states holds.
        /// </summary>
        public static bool MayRemoveNow(bool raidLocked, bool battleSetupPending,
                                        bool fightingInBattle, bool cleanupCommitted)
        {
            return !raidLocked && !battleSetupPending
                && !fightingInBattle && !cleanupCommitted;
        }

        /// <summary>
        /// A clan of one (or a count of zero or less) is emptied by the exit. A leader of a larger
        /// clan must hand over before leaving.
        /// </summary>
        public static HumanClanExit HumanClanExitFor(int memberCount, bool leavingIsLeader)
        {
            if (memberCount <= 1) return HumanClanExit.LeaveEmpty;
            return leavingIsLeader ? HumanClanExit.HandOverThenLeave : HumanClanExit.Leave;
        }

        public static bool MayLeaveHumanClanNow(HumanClanExit exit, bool raidLocked,
                                                bool battleSetupPending, bool fightingInBattle,
                                                bool cleanupCommitted, bool clanHasLiveBattle)
        {
            if (!MayRemoveNow(raidLocked, battleSetupPending,
                              fightingInBattle, cleanupCommitted))
                return false;
            // Besides the shared blocks, the last member cannot empty the clan while it still has
            // a live battle. Other exits ignore that flag.
            return exit != HumanClanExit.LeaveEmpty || !clanHasLiveBattle;
        }

        /// <summary>
        /// Never moves the timestamp backwards. An earlier stored value is lifted to now.
        /// </summary>
        public static long LastMemberActiveAfterEmptying(long lastMemberActiveAt, long now)
        {
            return Math.Max(lastMemberActiveAt, now);
        }

        /// <summary>
        /// The checks run in order. A vampire, a clan member, a non-combatant or a player already
        /// handled this life gets None. So does one whose last life was not in a vampire clan.
        /// Otherwise the clear is deferred while the relic is carried.
        /// </summary>
        public static CombatantClear CombatantClearFor(
            bool isVampire, bool inAnyClan, bool isCombatant, bool lastLifeInVampireClan,
            bool handledForLife, bool carriesRelic)
        {
            if (isVampire || inAnyClan || !isCombatant || handledForLife) return CombatantClear.None;

            if (!lastLifeInVampireClan) return CombatantClear.None;

            return carriesRelic ? CombatantClear.DeferRelic : CombatantClear.Clear;
        }

        public static bool HoldsRelic(long relicHolder, int relicPlace, long playerId)
        {
            // Player 0 never holds the relic, even when the holder is also 0.
            return playerId != 0L && relicHolder == playerId
                && (relicPlace == RelicPlaceCarried || relicPlace == RelicPlaceEquipped);
        }

        /// <summary>
        /// Returns a new list without every occurrence of the player. A null input gives an empty
        /// list.
        /// </summary>
        public static List<long> WithoutCombatant(IEnumerable<long> combatants, long playerId)
        {
            var keep = new List<long>();
            if (combatants != null)
                foreach (var id in combatants)
                    if (id != playerId) keep.Add(id);
            return keep;
        }

        /// <summary>
        /// Uses the cleaned configured tag if it has at least max(1, min) characters. Otherwise it
        /// cleans the fallback and pads it with X. Example: configured "[a-]" with min 2 cleans to
        /// "A", which is too short, and fallback "z" becomes "ZX".
        /// </summary>
        public static string SanitiseTag(string configured, string fallback, int min, int max)
        {
            string tag = Clean(configured, max);
            if (tag.Length >= Math.Max(1, min)) return tag;
            tag = Clean(fallback, max);
            while (tag.Length < Math.Max(1, min)) tag += "X";
            return tag;
        }

        /// <summary>
        /// Trims whitespace and then outer brackets, uppercases, drops everything that is not a
        /// letter or digit, and cuts the result to max when max is positive. Example: " [ab-c] "
        /// becomes "ABC".
        /// </summary>
        static string Clean(string s, int max)
        {
            var sb = new System.Text.StringBuilder();
            string text = (s ?? "").Trim().Trim('[', ']').ToUpperInvariant();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            string tag = sb.ToString();
            if (max > 0 && tag.Length > max) tag = tag.Substring(0, max);
            return tag;
        }

        /// <summary>
        /// Returns the base tag if it is free. Otherwise it tries numeric suffixes 2 to 999,
        /// trimming the base so the result fits max. Example: "ABCD" with max 4 tries "ABC2", then
        /// "ABC3". Returns null for an empty base, or when no candidate is free.
        /// </summary>
        public static string PickTag(string baseTag, int max, Func<string, bool> taken)
        {
            if (string.IsNullOrEmpty(baseTag)) return null;
            if (taken == null || !taken(baseTag)) return baseTag;
            for (int n = 2; n < 1000; n++)
            {
                string suffix = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Stops once the suffix alone would fill the whole tag, so at least one base
                // character always remains.
                if (max > 0 && suffix.Length >= max) break;
                string room = max > 0 && baseTag.Length + suffix.Length > max
                                   ? baseTag.Substring(0, max - suffix.Length)
                                   : baseTag;
                string candidate = room + suffix;
                if (!taken(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Trims both inputs and uses the fallback only when the configured name is empty. The
        /// result may still be empty.
        /// </summary>
        public static string SanitiseName(string configured, string fallback)
        {
            string name = (configured ?? "").Trim();
            if (name.Length == 0) name = (fallback ?? "").Trim();
            if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength);
            return name;
        }

        /// <summary>
        /// A look clashes with another clan of the same colour when the emblem matches, or when
        /// either emblem is 0, which blocks the whole colour.
        /// </summary>
        public static bool PairBlocked(IEnumerable<ClanLook> others, int colour, int emblem)
        {
            if (others == null) return false;
            foreach (var o in others)
            {
                if (o == null || o.Colour != colour) continue;
                if (o.Emblem == emblem || o.Emblem == 0 || emblem == 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Tries the preferred pair first when both parts are in range (1-based) and free.
        /// Otherwise it scans colours in the outer loop and emblems in the inner loop, and takes
        /// the first free pair. Returns false with colour and emblem left at 0 if every pair is
        /// blocked. A null blocked function means nothing is blocked.
        /// </summary>
        public static bool PickLook(int prefColour, int prefEmblem,
                                    int colourCount, int emblemCount,
                                    Func<int, int, bool> blocked,
                                    out int colour, out int emblem)
        {
            colour = 0;
            emblem = 0;
            var isBlocked = blocked ?? ((c, e) => false);

            if (prefColour >= 1 && prefColour <= colourCount
                && prefEmblem >= 1 && prefEmblem <= emblemCount
                && !isBlocked(prefColour, prefEmblem))
            {
                colour = prefColour;
                emblem = prefEmblem;
                return true;
            }

            for (int c = 1; c <= colourCount; c++)
                for (int e = 1; e <= emblemCount; e++)
                    if (!isBlocked(c, e)) { colour = c; emblem = e; return true; }

            return false;
        }

        /// <summary>
        /// A negative setting becomes 0, which HasRoom treats as no limit.
        /// </summary>
        public static int EffectiveMemberLimit(int configured)
        {
            return Math.Max(0, configured);
        }

        public static bool HasRoom(int count, int limit)
        {
            // A limit of zero or less means unlimited. Otherwise there is room while count is
            // below the limit.
            return limit <= 0 || count < limit;
        }

        /// <summary>
        /// Negative values are clamped to 0.
        /// </summary>
        public static int EffectiveWardAllowance(int configured)
        {
            return Math.Max(0, configured);
        }

        public static bool IsRaidNpc(string prefabName, string npcKind,
                                     IList<string> raidPrefabs)
        {
            // Any non-empty NPC kind counts as a raid NPC. Only without one is the prefab name
            // matched exactly (ordinal) against the list.
            if (!string.IsNullOrEmpty(npcKind)) return true;
            if (string.IsNullOrEmpty(prefabName) || raidPrefabs == null) return false;
            foreach (var p in raidPrefabs)
                if (string.Equals(p, prefabName, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// The drop list is comma separated, and each entry's prefab is the text before its first
        /// colon. Prefabs starting with "Trophy" in any case are kept. Example: "TrophyDeer:1,
        /// Wood:2" gives ["TrophyDeer"]. A null or empty list gives no entries.
        /// </summary>
        public static List<string> TrophiesIn(string dropList)
        {
            var found = new List<string>();
            var entries = (dropList ?? "").Split(',');
            for (int i = 0; i < entries.Length; i++)
            {
                var bits = entries[i].Split(':');
                var prefab = bits[0].Trim();
                if (prefab.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase))
                    found.Add(prefab);
            }
            return found;
        }
    }

    /// <summary>
    /// Queues per-player message tokens about clearing from a vampire clan. Callers drain them with
    /// Take. The wait notice is sent once per key until the wait ends, and a Cleared notice
    /// replaces any pending wait notice.
    /// </summary>
    public sealed class CureNotices
    {
        public const string ClearedText = "$vg_msg_raceclan_cured";

        public const string RelicWaitText = "$vg_msg_sectclan_drop_relic";

        public bool HasPending { get { return _pending.Count > 0; } }

        /// <summary>
        /// Returns true only when a new wait starts for the key and its notice is queued. Repeated
        /// calls while still waiting return false. A call with waitingNow false forgets the key, so
        /// a later wait notifies again.
        /// </summary>
        public bool Waiting(long playerId, string key, bool waitingNow)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (!waitingNow)
            {
                _waiting.Remove(key);
                return false;
            }
            if (!_waiting.Add(key)) return false;
            Queue(playerId, RelicWaitText);
            return true;
        }

        /// <summary>
        /// Drops the pending relic-wait notice for the player so the player does not get both
        /// messages, then queues the cleared notice.
        /// </summary>
        public void Cleared(long playerId, string key)
        {
            if (!string.IsNullOrEmpty(key)) _waiting.Remove(key);

            List<string> list;
            if (_pending.TryGetValue(playerId, out list))
            {
                list.RemoveAll(t => t == RelicWaitText);
                if (list.Count == 0) _pending.Remove(playerId);
            }

            Queue(playerId, ClearedText);
        }

        /// <summary>
        /// Hands over the player's pending tokens and forgets them. The returned list is the stored
        /// one, not a copy. A player with nothing pending gets a new empty list.
        /// </summary>
        public List<string> Take(long playerId)
        {
            List<string> list;
            if (!_pending.TryGetValue(playerId, out list)) return new List<string>();
            _pending.Remove(playerId);
            return list;
        }

        public void Clear()
        {
            _waiting.Clear();
            _pending.Clear();
        }

        /// <summary>
        /// Player 0 is ignored. Each token is queued at most once per player until taken.
        /// </summary>
        void Queue(long playerId, string text)
        {
            if (playerId == 0) return;
            List<string> list;
            if (!_pending.TryGetValue(playerId, out list))
                _pending[playerId] = list = new List<string>();
            if (!list.Contains(text)) list.Add(text);
        }

        /// <summary>
        /// Keys with a wait notice already queued. It uses an ordinal comparison.
        /// </summary>
        readonly HashSet<string> _waiting =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Pending tokens per player, in the order they were queued.
        /// </summary>
        readonly Dictionary<long, List<string>> _pending = new Dictionary<long, List<string>>();
    }

    public sealed class VampireClanRoles
    {
        public string Clan = "";

        public long LeaderId;

        public List<long> OfficerIds = new List<long>();

        public List<long> MemberIds = new List<long>();

        /// <summary>
        /// Counts the leader only when the leader id is non-zero.
        /// </summary>
        public int Count { get { return (LeaderId != 0 ? 1 : 0) + OfficerIds.Count + MemberIds.Count; } }

        /// <summary>
        /// Id 0 is never ranked. The leader is checked before the officer and member lists.
        /// </summary>
        public VampireClanRank RankOf(long playerId)
        {
            if (playerId == 0) return VampireClanRank.None;
            if (playerId == LeaderId) return VampireClanRank.Leader;
            if (OfficerIds.Contains(playerId)) return VampireClanRank.Officer;
            if (MemberIds.Contains(playerId)) return VampireClanRank.Member;
            return VampireClanRank.None;
        }
    }

    public static class VampireClans24
    {
        public static bool IsVampireClan(string id)
        {
            // Membership in Contract24.VampireClans decides validity, matched exactly and
            // case-sensitively.
            return id != null && Array.IndexOf(Contract24.VampireClans, id) >= 0;
        }

        public static bool IsValid(string id)
        {
            return IsVampireClan(id);
        }

        /// <summary>
        /// Trims and lowercases before checking, so " Iradites " parses to "iradites". Anything
        /// unrecognised, or empty input, gives null.
        /// </summary>
        public static string Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string t = text.Trim().ToLowerInvariant();
            return IsValid(t) ? t : null;
        }

        public static string ValidList()
        {
            // Lists AllIds, not Contract24.VampireClans.
            return string.Join(", ", AllIds);
        }

        public static string DisplayToken(string id)
        {
            if (string.IsNullOrEmpty(id)) return "-";
            // Known ids become a name token. Unknown text is returned as is, and empty input gives
            // "-".
            return IsValid(id) ? "$vg_name_clan_" + id : id;
        }

        public static string Show(string id)
        {
            if (string.IsNullOrEmpty(id)) return "-";
            return IsValid(id)
                ? VgLang.T("$vg_name_clan_with_id", DisplayToken(id), id)
                : id;
        }

        public static readonly string[] AllIds =
        {
            "enochians", "iradites", "zillahites"
        };

        public static readonly string[] LegacyBloodlineIds =
        {
            "brujah", "gangrel", "malkavian", "nosferatu", "toreador", "salubri",
            "ventrue", "lasombra", "tzimisce", "banuhaqim", "setite", "cappadocian",
            "ravnos", "caitiff"
        };

        public static readonly Dictionary<string, string> LegacyFounderBySeat =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "elder_Eikthyr", "gangrel" },
                { "elder_gd_king", "tzimisce" },
                { "elder_Bonemass", "nosferatu" },
                { "elder_Dragon", "ventrue" },
                { "elder_GoblinKing", "cappadocian" },
                { "elder_SeekerQueen", "malkavian" },
                { "elder_Fader", "setite" },
                { "elder_FrozenKing", "lasombra" },
                { "elder_Skeleton_Hildir", "brujah" },
                { "elder_Fenring_Cultist_Hildir", "salubri" },
                { "elder_GoblinBrute_Hildir", "banuhaqim" },
                { "elder_GoblinShaman_Hildir", "ravnos" },
                { "elder_custom_13", "toreador" }
            };

        /// <summary>
        /// A child keeps the sire's clan only if it is a recognised vampire clan. Otherwise null.
        /// </summary>
        public static string Inherit(string sireClan)
        {
            return IsVampireClan(sireClan) ? sireClan : null;
        }

        /// <summary>
        /// Founder seats take precedence. Otherwise the clan comes from the seat record, and an
        /// unknown seat gives null.
        /// </summary>
        public static string ClanOfSeat(string seatId)
        {
            if (string.IsNullOrEmpty(seatId)) return null;
            string founder;
            if (Contract24.FounderSeats.TryGetValue(seatId, out founder)) return founder;
            return Contract24.SeatById(seatId)?.Clan;
        }

        /// <summary>
        /// Returns the first founder seat mapped to the clan, in dictionary enumeration order, or
        /// null.
        /// </summary>
        public static string FounderSeatOf(string clan)
        {
            foreach (var kv in Contract24.FounderSeats)
                if (kv.Value == clan) return kv.Key;
            return null;
        }

        /// <summary>
        /// Returns the clan's vampire records sorted by ascending PlayerId. This order carries
        /// through to the officer and member lists in ComputeRoles. An unknown clan gives an empty
        /// list.
        /// </summary>
        public static List<PlayerRecord> Members(
            IEnumerable<PlayerRecord> players, string clan)
        {
            var list = new List<PlayerRecord>();
            if (players == null || !IsVampireClan(clan)) return list;
            foreach (var r in players)
            {
                if (r == null) continue;
                if (!r.IsVampire) continue;
                if (r.Bloodline != clan) continue;
                list.Add(r);
            }
            list.Sort((a, b) => a.PlayerId.CompareTo(b.PlayerId));
            return list;
        }

        /// <summary>
        /// The leader is the member with a capped generation who holds a seat and has the lowest
        /// generation. Ties go to the earlier ClaimSeq, then the lower id. If no member qualifies,
        /// the leader is the member with the lowest generation, with ties going to the earlier
        /// EmbracedUtc and then the lower id. Other members holding seats with capped generations
        /// become officers, and the rest are members.
        /// </summary>
        public static VampireClanRoles ComputeRoles(
            IEnumerable<PlayerRecord> players, IList<Seat> seats, string clan)
        {
            var roles = new VampireClanRoles { Clan = clan ?? "" };
            var members = Members(players, clan);
            if (members.Count == 0) return roles;

            var heldBy = new Dictionary<long, Seat>();
            if (seats != null)
                foreach (var s in seats)
                {
                    if (s == null) continue;
                    if (s.HolderPlayerId == 0) continue;
                    // If one player holds several seats, the first one in the list counts.
                    if (!heldBy.ContainsKey(s.HolderPlayerId))
                        heldBy[s.HolderPlayerId] = s;
                }

            PlayerRecord leader = null;
            Seat leaderSeat = null;
            foreach (var r in members)
            {
                Seat held;
                if (!heldBy.TryGetValue(r.PlayerId, out held)) continue;
                if (!GenerationRules.IsCapped(r.Generation)) continue;
                if (leader == null
                    || r.Generation < leader.Generation
                    || (r.Generation == leader.Generation
                        && Earlier(held.ClaimSeq, leaderSeat.ClaimSeq,
                                   r.PlayerId, leader.PlayerId)))
                {
                    leader = r;
                    leaderSeat = held;
                }
            }

            // Members is non-empty here, so this fallback always picks a leader and the later
            // dereference is reached only with one set.
            if (leader == null)
            {
                foreach (var r in members)
                {
                    if (leader == null
                        || r.Generation < leader.Generation
                        || (r.Generation == leader.Generation
                            && Earlier(r.EmbracedUtc, leader.EmbracedUtc,
                                       r.PlayerId, leader.PlayerId)))
                        leader = r;
                }
            }

            roles.LeaderId = leader.PlayerId;
            foreach (var r in members)
            {
                if (r.PlayerId == leader.PlayerId) continue;
                bool holdsCappedSeat = heldBy.ContainsKey(r.PlayerId)
                    && GenerationRules.IsCapped(r.Generation);
                if (holdsCappedSeat) roles.OfficerIds.Add(r.PlayerId);
                else roles.MemberIds.Add(r.PlayerId);
            }
            return roles;
        }

        public static Dictionary<string, VampireClanRoles> AllRoles(
            IEnumerable<PlayerRecord> players, IList<Seat> seats)
        {
            // Copies the non-null records once, so each clan's computation sees the same set and a
            // lazy sequence is enumerated only once.
            var snapshot = new List<PlayerRecord>();
            if (players != null)
                foreach (var r in players)
                    if (r != null) snapshot.Add(r);

            var result = new Dictionary<string, VampireClanRoles>(StringComparer.Ordinal);
            foreach (var id in Contract24.VampireClans)
                result[id] = ComputeRoles(snapshot, seats, id);
            return result;
        }

        /// <summary>
        /// Builds a string from every field that role computation reads, so two snapshots with the
        /// same signature give the same roles. Callers can compare it to skip recomputing.
        /// Non-vampires, unknown bloodlines and empty seats are left out.
        /// </summary>
        public static string Signature(IEnumerable<PlayerRecord> players, IEnumerable<Seat> seats)
        {
            var parts = new List<string>();
            if (players != null)
                foreach (var r in players)
                {
                    if (r == null || !r.IsVampire || !IsVampireClan(r.Bloodline)) continue;
                    parts.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "p{0}:{1}:{2}:{3}",
                        r.PlayerId, r.Generation, r.Bloodline, r.EmbracedUtc));
                }
            if (seats != null)
                foreach (var s in seats)
                {
                    if (s == null || s.HolderPlayerId == 0) continue;
                    parts.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "s{0}:{1}:{2}:{3}",
                        s.Id, s.HolderPlayerId, s.Generation, s.ClaimSeq));
                }
            // Ordinal, not culture: a client and a dedicated server must agree on this order.
            parts.Sort(StringComparer.Ordinal);
            return string.Join("|", parts.ToArray());
        }

        public static string RankName(VampireClanRank rank)
        {
            switch (rank)
            {
                case VampireClanRank.Leader: return "$vg_name_clan_rank_leader";
                case VampireClanRank.Officer: return "$vg_name_clan_rank_officer";
                case VampireClanRank.Member: return "$vg_name_clan_rank_member";
                default: return "-";
            }
        }

        /// <summary>
        /// Non-vampires get an empty string. A rank is shown only when the roles passed in belong
        /// to the player's own bloodline.
        /// </summary>
        public static string StatusText(PlayerRecord r, VampireClanRoles roles)
        {
            if (r == null || !r.IsVampire) return "";
            VampireClanRank rank = roles != null && roles.Clan == r.Bloodline
                                       ? roles.RankOf(r.PlayerId)
                                       : VampireClanRank.None;
            string bloodline = string.IsNullOrEmpty(r.Bloodline) ? "-" : r.Bloodline;
            return rank == VampireClanRank.None
                ? VgLang.T("$vg_cmd_clan_status", DisplayToken(r.Bloodline), bloodline)
                : VgLang.T("$vg_cmd_clan_status_ranked",
                    DisplayToken(r.Bloodline), r.Bloodline, RankName(rank));
        }

        /// <summary>
        /// Builds the clan list: a header, then for each clan a count line, a leader line, the
        /// officers with generation and seat, and a member count. The parts are joined by
        /// VgLang.Concat.
        /// </summary>
        public static string ClansText(IEnumerable<PlayerRecord> players,
                                       IList<Seat> seats, Func<long, string> nameOf)
        {
            var list = new List<PlayerRecord>();
            if (players != null)
                foreach (var r in players)
                    if (r != null) list.Add(r);

            // Linear lookup by id in the copied list. It returns null for ids without a record.
            Func<long, PlayerRecord> rec = id => list.Find(x => x.PlayerId == id);
            // Display name order: nameOf if it gives a non-empty result, then the record's name,
            // then the id digits.
            Func<long, string> who = id =>
            {
                var r = rec(id);
                string n = nameOf != null ? nameOf(id) : null;
                if (string.IsNullOrEmpty(n))
                    n = r != null && !string.IsNullOrEmpty(r.Name)
                        ? r.Name
                        : id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return n;
            };
            Func<PlayerRecord, string> seat =
                r => string.IsNullOrEmpty(r.SeatId) ? "" : ", " + r.SeatId;

            var lines = new List<string> { "$vg_cmd_clan_list_head" };
            foreach (var clan in Contract24.VampireClans)
            {
                var roles = ComputeRoles(list, seats, clan);
                lines.Add(VgLang.T(roles.Count == 1 ? "$vg_cmd_clan_list_clan_one" : "$vg_cmd_clan_list_clan", DisplayToken(clan), clan, roles.Count));

                if (roles.LeaderId == 0) lines.Add(VgLang.T("$vg_cmd_clan_list_leader", "$vg_name_clan_none"));
                else
                {
                    var l = rec(roles.LeaderId);
                    lines.Add(l != null
                        ? VgLang.T("$vg_cmd_clan_list_leader_gen",
                            who(roles.LeaderId), l.Generation, seat(l))
                        : VgLang.T("$vg_cmd_clan_list_leader", who(roles.LeaderId)));
                }

                lines.Add(VgLang.T("$vg_cmd_clan_list_officers", roles.OfficerIds.Count));
                if (roles.OfficerIds.Count == 0) lines.Add("$vg_name_clan_none");
                else
                    for (int i = 0; i < roles.OfficerIds.Count; i++)
                    {
                        // Separators are added as separate parts between officer entries.
                        if (i > 0) lines.Add(", ");
                        var o = rec(roles.OfficerIds[i]);
                        lines.Add(o != null
                            ? VgLang.T("$vg_cmd_clan_list_name",
                                who(o.PlayerId), o.Generation, seat(o))
                            : who(roles.OfficerIds[i]));
                    }

                lines.Add(VgLang.T("$vg_cmd_clan_list_members", roles.MemberIds.Count));
            }
            return VgLang.Concat(lines.ToArray());
        }

        /// <summary>
        /// Returns false without changes for a null record, a non-vampire or an unknown clan.
        /// Otherwise it sets the bloodline and reports through changed whether it differed.
        /// </summary>
        public static bool AdminSet(PlayerRecord r, string clan, out bool changed)
        {
            changed = false;
            if (r == null || !r.IsVampire || !IsValid(clan)) return false;
            changed = r.Bloodline != clan;
            r.Bloodline = clan;
            return true;
        }

        /// <summary>
        /// Values of zero or less count as unknown and lose to any positive value. Two unknown
        /// values, or two equal values, fall back to the lower id. Example: a=0, b=5 gives false,
        /// and a=5, b=0 gives true.
        /// </summary>
        static bool Earlier(long a, long b, long idA, long idB)
        {
            if (a != b) return a > 0 && (b <= 0 || a < b);
            return idA < idB;
        }

        /// <summary>
        /// Valid ids pass through, and empty input gives "". A legacy bloodline is found by value
        /// in LegacyFounderBySeat, and the clan of that seat key is returned, or "" if the seat has
        /// none. Any other value gives "".
        /// </summary>
        public static string MigrateBloodline(string old)
        {
            if (IsValid(old)) return old;
            if (string.IsNullOrEmpty(old)) return "";
            foreach (var kv in LegacyFounderBySeat)
                if (kv.Value == old) return ClanOfSeat(kv.Key) ?? "";
            return "";
        }
    }
}
