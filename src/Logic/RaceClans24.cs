using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Races as clans: which races may have a clan of their own, the default look of such a clan,
    /// and the rules that keep a race clan to its own race.
    /// </summary>
    public static class RaceClans24
    {
        /// <summary>The default value of the setting that lists the races allowed a clan of their own.</summary>
        public const string DefaultAllowed = "Human, Dvergar, Trenta, Alfar";

        /// <summary>The race clan keys, in a fixed order.</summary>
        public static string[] ClanKeys { get { return Contract24.AllowedRaces; } }

        /// <summary>Is this storage key one of the race clans.</summary>
        public static bool IsRaceClanKey(string key)
        {
            // Array.IndexOf compares with ordinal, case-sensitive equality, so only the exact
            // stored key spelling counts as a race clan key.
            return key != null && Array.IndexOf(Contract24.AllowedRaces, key) >= 0;
        }

        /// <summary>The default display name of a race clan.</summary>
        public static string DefaultName(string key)
        {
            // Any key not listed here, null included, gets the human clan's name, "Midgard".
            switch (key)
            {
                case "dvergar": return "Nidavellir";
                case "trenta":  return "Greenwood";
                case "alfar":   return "Alfheim";
                default:        return "Midgard";
            }
        }

        /// <summary>The default clan name tag for a race clan.</summary>
        public static string DefaultTag(string key)
        {
            switch (key)
            {
                case "dvergar": return "NID";
                case "trenta":  return "GRW";
                case "alfar":   return "ALF";
                default:        return "MID";
            }
        }

        /// <summary>The default colour for a race clan.</summary>
        public static int PreferredColour(string key)
        {
            switch (key)
            {
                case "dvergar": return 14;
                case "trenta":  return 5;
                case "alfar":   return 7;
                default:        return 8;
            }
        }

        /// <summary>The default emblem for a race clan.</summary>
        public static int PreferredEmblem(string key)
        {
            switch (key)
            {
                case "dvergar": return 26;
                case "trenta":  return 22;
                case "alfar":   return 24;
                default:        return 28;
            }
        }

        /// <summary>
        /// Turn the configured text into race names, caseless and trimmed, separated by commas or
        /// semicolons. Each race is listed once, whatever its spelling, and "none" is skipped.
        /// Anything that is not a race goes back to the caller in <paramref name="unknown"/>.
        /// </summary>
        public static List<string> ParseAllowed(string csv, List<string> unknown = null)
        {
            var list = new List<string>();
            // A null setting splits as an empty string, so it yields an empty list rather than
            // throwing. For example "human; Dvergur, dvergar" gives ["Human", "Dvergar"].
            string[] parts = (csv ?? "").Split(new[] { ',', ';' });
            for (int p = 0; p < parts.Length; p++)
            {
                string word = parts[p].Trim();
                if (word.Length == 0) continue;
                string race = RaceRules.Normalize(word);
                // Unrecognised words are reported as typed, trimmed, so the caller can show the
                // player exactly what was rejected.
                if (race == null) { if (unknown != null) unknown.Add(word); continue; }
                if (race == "none") continue;
                if (list.Contains(race)) continue;        // one spelling, one slot
                list.Add(race);
            }
            return list;
        }

        /// <summary>
        /// May a race have a clan of its own: "none" always, otherwise only the entries of the list,
        /// caselessly.
        /// </summary>
        public static bool IsAllowed(string race, IList<string> allowed)
        {
            // Normalising first lets "ALFAR", " alfar " and "Alfar" match the same entry.
            string r = RaceRules.Normalize(race);
            if (r == null) return false;
            // "none" passes before the list is read, so it is allowed even with a null or empty
            // list.
            if (r == "none") return true;
            if (allowed == null) return false;
            foreach (string a in allowed) if (string.Equals(a, r, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>The allowed races followed by "none", for a sentence.</summary>
        public static string AllowedList(IList<string> allowed)
        {
            // A null list still gives "none", so the sentence is never empty. For example
            // ["Human", "Alfar"] gives "Human, Alfar, none".
            var all = new List<string>((allowed != null ? allowed : new string[0]));
            all.Add("none");
            return string.Join(", ", all.ToArray());
        }

        /// <summary>
        /// Is this stored value a recorded race? A player who has not picked one yet has nothing
        /// stored, so an empty value is not a race.
        /// </summary>
        public static bool IsKnown(string stored)
        {
            // Only null and "" count as unrecorded. A whitespace-only value counts as a recorded
            // race.
            return !string.IsNullOrEmpty(stored);
        }

        /// <summary>
        /// The race clan that belongs to this stored race, or null when it has none.
        /// </summary>
        public static string ClanKeyOf(string race)
        {
            string r = RaceRules.Normalize(race);
            if (r == null) return null;
            // "none" and "Human" share the human clan. Races outside the four clan races, such as
            // "Skadi", fall through to null.
            if (r == "none" || r == "Human") return "human";
            if (r == "Dvergar") return "dvergar";
            if (r == "Trenta") return "trenta";
            if (r == "Alfar") return "alfar";
            return null;
        }

        /// <summary>
        /// The group of a stored race: the race clan it belongs to, or its own race in lower case
        /// for everyone else.
        /// </summary>
        public static string GroupOf(string stored)
        {
            // An unrecorded race groups with humans, so such a player is never shut out of the
            // human clan by AllSame.
            if (!IsKnown(stored)) return "human";
            string race = ClanKeyOf(stored);
            if (race != null) return race;
            // Groups are lower case to match the clan keys. For example "Skadi" gives "skadi", and
            // an unrecognised " Foo " gives "foo".
            return (RaceRules.Normalize(stored) ?? stored).Trim().ToLowerInvariant();
        }

        /// <summary>True when every entry belongs to the named group, so an empty clan is open to
        /// its own race.</summary>
        public static bool AllSame(IEnumerable<string> groups, string group)
        {
            if (groups == null) return true;
            // The comparison is ordinal, so every group must be lower case as GroupOf returns it.
            // An empty sequence returns true.
            foreach (string g in groups) if (!string.Equals(g, group, StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>
        /// The clan verbs the race gate has a view on.
        /// </summary>
        public static bool IsWatchedVerb(string verb)
        {
            string v = (verb ?? "").Trim().ToLowerInvariant();
            return v == "invite" || v == "join" || v == "leave" || v == "disband" || v == "colour" || v == "emblem";
        }

        /// <summary>
        /// Decide a clan verb for race clans. Other verbs and empty input pass.
        /// </summary>
        public static RaceVeto Decide(string verb, RaceCommandContext c)
        {
            // A missing context or verb allows the action, so the gate never blocks something it
            // cannot judge.
            if (c == null || string.IsNullOrEmpty(verb)) return RaceVeto.Allow;
            switch (verb.Trim().ToLowerInvariant())
            {
                // With no invitee group known, the invite passes. Otherwise every current member
                // must be of the invitee's group.
                case "invite":   return c.InviteeGroup == null ? RaceVeto.Allow
                    : (AllSame(c.OwnClanGroups, c.InviteeGroup) ? RaceVeto.Allow : RaceVeto.InviteOtherRace);
                case "join":     return c.TargetClanGroups == null ? RaceVeto.Allow
                    : (AllSame(c.TargetClanGroups, c.RequesterGroup) ? RaceVeto.Allow : RaceVeto.JoinOtherRace);
                case "disband":  return c.OwnClanIsRaceClan ? RaceVeto.RaceClanCannotDisband : RaceVeto.Allow;
                case "colour": case "emblem": return c.OwnClanIsRaceClan ? RaceVeto.RaceClanLookFixed : RaceVeto.Allow;
                // Only the sole remaining member of a race clan is refused when leaving. Any
                // larger race clan may lose members.
                case "leave":    return (c.OwnClanIsRaceClan && c.OwnClanMemberCount == 1) ? RaceVeto.LeaveLastOfRaceClan : RaceVeto.Allow;
                default:         return RaceVeto.Allow;
            }
        }

        /// <summary>The text key for a race veto.</summary>
        public static string RefusalText(RaceVeto v)
        {
            switch (v)
            {
                case RaceVeto.InviteOtherRace:       return "$vg_reason_raceclan_invite_other_race";
                case RaceVeto.JoinOtherRace:         return "$vg_reason_raceclan_join_other_race";
                case RaceVeto.RaceClanCannotDisband: return "$vg_reason_raceclan_cannot_disband";
                case RaceVeto.RaceClanLookFixed:     return "$vg_reason_raceclan_look_fixed";
                // This veto maps to a message key rather than a reason key. Allow and unknown
                // vetoes give "".
                case RaceVeto.LeaveLastOfRaceClan:   return "$vg_msg_raceclan_left_last";
                default:                             return "";
            }
        }

        /// <summary>What should happen to a player's race clan, given what is known about them.
        /// A vampire keeps none, and a player whose race is not recorded yet waits.</summary>
        public static RacePlacement Placement(bool isVampire, string storedRace, string placedFor,
            bool inAnyClan, string currentRaceClanKey, bool curePending)
        {
            // Vampires are handled first, so no later rule ever places a vampire into a race clan.
            if (isVampire) return RacePlacement.None;
            if (!IsKnown(storedRace)) return RacePlacement.Wait;       // no race recorded yet: wait for it
            string group = GroupOf(storedRace);
            string mine = ClanKeyOf(storedRace);                        // null for a race with no race clan
            // In another race's clan: move out, or only mark a race that has no clan of its own.
            if (currentRaceClanKey != null && currentRaceClanKey != mine)
            {
                // A race with no clan of its own is never moved out. It is only marked, so it can
                // stay in whichever race clan it is in.
                if (mine == null)
                {
                    // A placement already recorded for this group needs nothing more, which stops
                    // the same decision from repeating.
                    if (placedFor == group) return RacePlacement.None;
                    return RacePlacement.MarkPlaced;
                }
                return RacePlacement.Move;
            }
            // A race with no race clan of its own never gets one.
            if (mine == null)
            {
                if (placedFor == group) return RacePlacement.None;
                return RacePlacement.MarkPlaced;
            }
            bool already = currentRaceClanKey == mine;                 // already in this race's clan
            // A cure with no clan joins the race clan.
            if (curePending && !inAnyClan) return RacePlacement.Join;
            if (placedFor == group) return RacePlacement.None;
            // For example, stored "Alfar" while in the "alfar" clan with placedFor still empty
            // only records the placement.
            if (already) return RacePlacement.MarkPlaced;
            if (!inAnyClan) return RacePlacement.Join;
            // A non-empty placedFor that differs from the group means the race changed since the
            // last placement, so the player moves. For example "human" placed, now "Alfar".
            if (!string.IsNullOrEmpty(placedFor)) return RacePlacement.Move;
            // On a first placement a player already in a non-race clan is never pulled out of it.
            return RacePlacement.MarkPlaced;                            // in some other clan: record it, so it is not asked again
        }

        /// <summary>
        /// What happens to a cured vampire's combatant clan: nothing unless he is a combatant and
        /// his last life was in a vampire clan; deferred while he carries a relic.
        /// </summary>
        public static CombatantClear CureCombatant(bool isCombatant, bool lastLifeInVampireClan, bool carriesRelic)
        {
            if (!isCombatant || !lastLifeInVampireClan) return CombatantClear.None;
            return carriesRelic ? CombatantClear.DeferRelic : CombatantClear.Clear;
        }

        /// <summary>
        /// True when one of the player's lives since the last peaceful one was in a vampire clan
        /// or carried a legacy sect.
        /// </summary>
        public static bool InVampireClanSincePeaceful(System.Collections.Generic.IDictionary<long, ArchivedLife> lives,
            long playerId, long lastLifeId, long peacefulLifeId)
        {
            if (lives == null) return false;
            long cur = lastLifeId;
            // The walk runs back through PreviousLifeId from the last life. It stops at 0 or at
            // the peaceful life, which is itself never inspected.
            for (int steps = 0; cur != 0 && cur != peacefulLifeId && steps < 1000; steps++) // the step bound guards against a cycle in the chain
            {
                ArchivedLife l;
                // A missing life, a null entry or a life of another player ends the walk with
                // false. The chain is not trusted past a break.
                if (!lives.TryGetValue(cur, out l) || l == null || l.PlayerId != playerId) return false;
                if (VampireClans24.IsVampireClan(l.Bloodline) || !string.IsNullOrEmpty(l.LegacySect)) return true;
                cur = l.PreviousLifeId;
            }
            return false;
        }
        /// <summary>
        /// Is the cure finished for this player: not while the combatant clan is deferred, and not
        /// while the player is in no clan but can still be placed.
        /// </summary>
        public static bool CureSettled(bool inAnyClan, bool canBePlaced, CombatantClear combatant)
        {
            // Both conditions must hold. A deferred relic clear keeps the cure open even while the
            // player is in a clan.
            return combatant != CombatantClear.DeferRelic && (inAnyClan || !canBePlaced);
        }

        /// <summary>
        /// The member a clan passes its leadership to, or 0 while it still has a leader.
        /// </summary>
        public static long LeaderToPromote(IList<ClanMemberInfo> members)
        {
            if (members == null || members.Count == 0) return 0L;
            // Any member with rank 2 means no promotion, so 0 is returned. Null entries are
            // skipped.
            foreach (ClanMemberInfo m in members) if (m != null && m.Rank == 2) return 0L;
            return VampireClanRules.Successor(members, 0L);
        }

        /// <summary>
        /// Whom a race clan keeps in its invites: the listed players, once each and in their order,
        /// minus vampires and players of another group. While the clan is open to its own race, every
        /// other non-vampire of that race who was placed before and is in no clan now is added,
        /// sorted by id.
        /// </summary>
        public static System.Collections.Generic.List<long> Invites(string clanKey,
            System.Collections.Generic.IList<long> current,
            System.Collections.Generic.IEnumerable<PlayerRecord> players,
            System.Func<long, bool> inAnyClan, bool openToOwnRace)
        {
            var byId = new System.Collections.Generic.Dictionary<long, PlayerRecord>();
            // A later record with the same PlayerId replaces an earlier one.
            if (players != null) foreach (var p in players) if (p != null) byId[p.PlayerId] = p;
            var kept = new System.Collections.Generic.List<long>();
            if (current != null) foreach (long id in current)
            {
                // Duplicate ids in the current list are kept once, at their first position.
                if (kept.Contains(id)) continue;
                PlayerRecord p;
                // An id with no player record is kept. Only records known to be vampires or of
                // another group are dropped.
                if (byId.TryGetValue(id, out p) && (p.IsVampire || GroupOf(p.Race) != clanKey)) continue;
                kept.Add(id);
            }
            if (!openToOwnRace) return kept;
            var extra = new System.Collections.Generic.List<long>();
            foreach (var p in byId.Values)
            {
                if (p.IsVampire) continue;
                // A player with no recorded race is never added, even though GroupOf files them
                // with humans at the line above.
                if (!IsKnown(p.Race)) continue;                        // no race recorded is no race's clan
                if (ClanKeyOf(p.Race) != clanKey) continue;            // a clan stays closed to every other race
                // Only players who have been placed before are re-invited. An empty placedFor is
                // skipped.
                if (string.IsNullOrEmpty(p.RaceClanPlacedFor)) continue;
                if (inAnyClan != null && inAnyClan(p.PlayerId)) continue;
                if (!kept.Contains(p.PlayerId)) extra.Add(p.PlayerId);
            }
            // Sorting the additions by id makes the list order the same on every call with the
            // same data.
            extra.Sort();
            kept.AddRange(extra);
            return kept;
        }
        /// <summary>The text to store for the race the client reported, or null for "store
        /// nothing": when the race is not known yet, or when it is already stored. An empty report
        /// is "none"; a known race is stored in its normal spelling, anything else trimmed, at most
        /// 32 characters.</summary>
        public static string Record(string stored, string reported, bool known)
        {
            if (!known) return null;                     // the game has not read a race yet
            // An empty report is stored as "none". A recognised race is stored in the game
            // spelling, and anything else is trimmed but kept.
            string raw = string.IsNullOrEmpty(reported) ? "none" : (RaceRules.Normalize(reported) ?? reported.Trim());
            // For example, a 40-character unknown race is stored as its first 32 characters.
            if (raw.Length > 32) raw = raw.Substring(0, 32);
            // The comparison uses the truncated value, so a long report already stored truncated
            // returns null and nothing is rewritten.
            return string.Equals(stored, raw, StringComparison.Ordinal) ? null : raw;
        }

        /// <summary>How a stored race is shown: "-" means nothing was ever recorded.</summary>
        public static string ShowStored(string stored)
        {
            return IsKnown(stored) ? stored : "-";
        }

        /// <summary>
        /// Races that were removed.
        /// </summary>
        public static readonly string[] RemovedRaces = { "Aswid", "Skeleton", "Skadi", "Fenrir", "Furling", "Trol", "Draugh", "Sverm" };
    }
}
