/*
 * Reads the asking player's record from the register into a flat fact set, turns those facts into
 * a sheet of ordered sections of language tokens plus buttons, and renders or round-trips that
 * sheet. Gather fills SagaFacts76 from RegisterData: status fields, then the sire (live players
 * first, then the archive), then fledglings (live then archived), then blood bonds. Build makes
 * one section per entry of SagaSections76.Order and fills each from the facts. AddBlood and
 * AddParty amend an already built sheet. Body renders it as rich text for the panel, and ToJson
 * and FromJson carry it with tokens unresolved; FromJson keeps only known section ids and buttons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZaltaVel.Logic.Gift77;
using ZaltaVel.Logic.Quests67;
using ZaltaVel.Logic.Seasons67;
using ZaltaVel.Logic.Spawn60;

namespace ZaltaVel.Logic.Saga76
{
    /// <summary>What the codex is allowed to learn about the asker.</summary>
    public sealed class SagaFacts76
    {
        /// <summary>
        /// Gather sets this true once it finds the viewer's record, so a default instance reads as
        /// unknown.
        /// </summary>
        public bool Known;
        public bool IsVampire;
        /// <summary>
        /// Gather stores 0 here for mortals whatever the record holds.
        /// </summary>
        public int Generation;
        /// <summary>
        /// Gather sets this from Sire being non-null, and Build checks both before showing a sire.
        /// </summary>
        public bool HasSire;
        public SagaKin76 Sire;
        /// <summary>
        /// Gather adds live fledglings first, then archived ones, each sorted by life id, with each
        /// life id at most once.
        /// </summary>
        public List<SagaKin76> Fledglings = new List<SagaKin76>();
        /// <summary>Raw own name of whoever holds them on a blood-bond leash; "" = free.</summary>
        public string BoundTo = "";
        /// <summary>Raw own names of who they hold.</summary>
        public List<string> BoundToMe = new List<string>();
        public string Clan = "";
        public string Race = "";
        /// <summary>
        /// Left empty for mortals, as is Gift below.
        /// </summary>
        public string SeatToken = "";
        public string Gift = "";
        public string GiftWhere = "";
        public int Rank;
        public string RankTitle = "";
        public int RankPoints;
        /// <summary>
        /// A value of 0 or less makes Build show the top-rank line instead of points toward the
        /// next rank.
        /// </summary>
        public int RankNextAt;
        public bool SeasonRunning;
        public int SeasonNumber;
        public int SeasonPoints;
        public List<string> Titles = new List<string>();
        public bool UnlocksOn;
        public List<SagaUnlock76> Unlocks = new List<SagaUnlock76>();
        public bool QuestHas;
        /// <summary>
        /// In Build, 6 or more shows the finished board, and lower values mark each step as done,
        /// current or to do.
        /// </summary>
        public int QuestStep;
    }

    public sealed class SagaSection76
    {
        public string Id = "";
        public string Head = "";
        public List<string> Lines = new List<string>();
    }

    public sealed class SagaSheet76
    {
        public bool IsVampire;
        public List<SagaSection76> Sections = new List<SagaSection76>();
        public List<string> Buttons = new List<string>();

        /// <summary>
        /// Linear search by string equality that returns the first match. FromJson relies on the
        /// null result to skip repeated ids.
        /// </summary>
        public SagaSection76 Section(string id)
        {
            foreach (SagaSection76 s in Sections)
            {
                if (s.Id == id) return s;
            }
            return null;
        }
    }

    /// <summary>Decides what names and lines the codex shows.</summary>
    public static class MySaga76
    {
        /// <summary>
        /// With 15 names, Names shows the first 12 and then "+3".
        /// </summary>
        public const int MaxNames = 12;

        /// <summary>"my saga" is a query about the asker, so the subject is the sender.</summary>
        public static long SubjectOf(long senderPlayerId) => senderPlayerId;

        /// <summary>
        /// Returns a fact set with Known false when there is no data, no player table, or no record
        /// for the viewer.
        /// </summary>
        public static SagaFacts76 Gather(RegisterData data, long viewerPlayerId)
        {
            SagaFacts76 f = new SagaFacts76();
            PlayerRecord me;
            if (data == null || data.Players == null
                || !data.Players.TryGetValue(viewerPlayerId, out me) || me == null)
                return f;

            f.Known = true;
            f.IsVampire = me.IsVampire;
            f.Generation = me.IsVampire ? me.Generation : 0;
            string clanKey = SeasonRules67.ClanKey(me);
            f.Clan = !string.IsNullOrEmpty(clanKey) ? SeasonRules67.ClanDisplay(clanKey) : "";
            f.Race = RaceToken(me.Race);
            // A seat token and a gift are looked up only for vampires with a non-empty seat id or
            // path.
            f.SeatToken = me.IsVampire && !string.IsNullOrEmpty(me.SeatId) ? ElderSeats.SeatToken(me.SeatId) : "";
            f.Gift = me.IsVampire && !string.IsNullOrEmpty(me.DemigodPath) ? DarkGifts35.Token(me.DemigodPath) : "";
            f.GiftWhere = LairGift77.SagaWhereLine(me.IsVampire, me.Generation, me.Bloodline);

            // Without lineage access or a life id nothing about kin can be matched, so family and
            // bond facts stay empty.
            if (!Lineage40.MayView(me.IsVampire) || me.LifeId == 0L) return f;

            // Sire may be dead; they live in the archive then.
            if (me.SireLifeId != 0L && me.SireLifeId != me.LifeId)
            {
                // A sire equal to one's own life id is ignored. Only a vampire record can match
                // here, and the first match wins.
                foreach (PlayerRecord p in data.Players.Values)
                {
                    if (p == null || !p.IsVampire || p.LifeId != me.SireLifeId) continue;
                    f.Sire = new SagaKin76 { Name = p.Name ?? "" };
                    break;
                }
                // The archive is searched only when no live vampire matched. Ended marks the sire
                // as gone when shown.
                if (f.Sire == null && data.Archive != null)
                {
                    foreach (ArchivedLife a in data.Archive)
                    {
                        if (a == null || a.LifeId != me.SireLifeId) continue;
                        f.Sire = new SagaKin76 { Name = a.Name ?? "", Ended = true };
                        break;
                    }
                }
            }
            f.HasSire = f.Sire != null;

            // Live fledglings first, then archived ones.
            HashSet<long> taken = new HashSet<long>();
            // A fledgling is any other vampire whose sire life id is this player's life id.
            List<PlayerRecord> live = new List<PlayerRecord>();
            foreach (PlayerRecord p in data.Players.Values)
            {
                if (p != null && p.IsVampire && p.LifeId != 0L && p.LifeId != me.LifeId
                    && p.SireLifeId == me.LifeId)
                    live.Add(p);
            }
            // Sorting by life id gives a fixed order whatever order the player dictionary yields.
            live.Sort(delegate (PlayerRecord x, PlayerRecord y) { return x.LifeId.CompareTo(y.LifeId); });
            foreach (PlayerRecord p in live)
            {
                // A life id present both live and in the archive is listed once, as live, because
                // live records are added to taken first.
                if (!taken.Add(p.LifeId)) continue;
                f.Fledglings.Add(new SagaKin76 { Name = p.Name ?? "" });
            }
            if (data.Archive != null)
            {
                List<ArchivedLife> gone = new List<ArchivedLife>();
                foreach (ArchivedLife a in data.Archive)
                {
                    if (a != null && a.LifeId != 0L && a.SireLifeId == me.LifeId) gone.Add(a);
                }
                gone.Sort(delegate (ArchivedLife x, ArchivedLife y) { return x.LifeId.CompareTo(y.LifeId); });
                foreach (ArchivedLife a in gone)
                {
                    if (!taken.Add(a.LifeId)) continue;
                    f.Fledglings.Add(new SagaKin76 { Name = a.Name ?? "", Ended = true });
                }
            }

            // Names by id so two vampires named alike stay apart.
            Func<long, string> nameOf = delegate (long id)
            {
                PlayerRecord p;
                // A player id with no record shows as its invariant digits, e.g. 1234 as "1234",
                // so bonds stay distinguishable.
                return data.Players.TryGetValue(id, out p) && p != null
                    ? (p.Name ?? "")
                    : id.ToString(CultureInfo.InvariantCulture);
            };
            if (data.Bonds != null)
            {
                foreach (BloodBond b in data.Bonds)
                {
                    // Only the first bond that names this life as bound is used for BoundTo.
                    if (b != null && b.BoundLifeId == me.LifeId) { f.BoundTo = nameOf(b.ToPlayerId); break; }
                }
                foreach (BondedVampire b in BondListRules.BoundTo(data.Bonds, me.LifeId, nameOf))
                    f.BoundToMe.Add(b.Name ?? "");
            }

            return f;
        }

        /// <summary>The race's name token; "" for an empty or unknown race.</summary>
        public static string RaceToken(string race)
        {
            if (string.IsNullOrEmpty(race)) return "";
            // A negative index is treated as an unknown race and yields "".
            int rv = Spawn60Contract.IndexOfRace(race);
            return rv >= 0 ? RaceCards60.NameTokens[rv] : "";
        }

        /// <summary>
        /// A null fact set is replaced by a default one, so a bare mortal sheet is still built.
        /// </summary>
        public static SagaSheet76 Build(SagaFacts76 f)
        {
            if (f == null) f = new SagaFacts76();
            SagaSheet76 sheet = new SagaSheet76 { IsVampire = f.IsVampire };
            // Every section is created up front in SagaSections76.Order, so the Section lookups
            // below find them and the sheet keeps that order.
            foreach (string id in SagaSections76.Order)
                sheet.Sections.Add(new SagaSection76 { Id = id, Head = SagaSections76.Head(id) });

            List<string> L = sheet.Section("status").Lines;
            // Lines without arguments are bare tokens. Lines with values go through VgLang.T with
            // their arguments.
            L.Add(f.IsVampire ? VgLang.T("$vg_l76saga_vampire", f.Generation) : "$vg_l76saga_mortal");
            L.Add(f.Clan.Length > 0 ? VgLang.T("$vg_l76saga_clan", f.Clan) : "$vg_l76saga_no_clan");
            if (f.Race.Length > 0) L.Add(VgLang.T("$vg_l76saga_race", f.Race));
            if (f.IsVampire)
            {
                if (f.SeatToken.Length > 0) L.Add(VgLang.T("$vg_l76saga_seat", f.SeatToken));
                L.Add(f.Gift.Length > 0 ? VgLang.T("$vg_l76saga_gift", f.Gift) : "$vg_l76saga_no_gift");
                if (!string.IsNullOrEmpty(f.GiftWhere)) L.Add(f.GiftWhere);
            }

            List<string> fam = sheet.Section("family").Lines;
            if (!f.IsVampire)
            {
                fam.Add("$vg_l76saga_family_mortal");
            }
            else
            {
                // The sire line needs both HasSire and a non-null Sire.
                fam.Add(f.HasSire && f.Sire != null ? VgLang.T("$vg_l76saga_sire", Kin(f.Sire)) : "$vg_l76saga_sire_none");
                List<string> kids = new List<string>();
                foreach (SagaKin76 k in f.Fledglings) kids.Add(Kin(k));
                fam.Add(kids.Count > 0 ? VgLang.T("$vg_l76saga_fledglings", Names(kids)) : "$vg_l76saga_no_fledglings");
            }

            List<string> bonds = sheet.Section("bonds").Lines;
            if (!f.IsVampire)
            {
                bonds.Add("$vg_l76saga_bonds_mortal");
            }
            else
            {
                // Raw own names are passed through LangParts.Own before formatting.
                bonds.Add(f.BoundTo.Length > 0 ? VgLang.T("$vg_l76saga_bound_to", LangParts.Own(f.BoundTo)) : "$vg_l76saga_bound_free");
                List<string> held = new List<string>();
                foreach (string s in f.BoundToMe) held.Add(LangParts.Own(s));
                bonds.Add(held.Count > 0 ? VgLang.T("$vg_l76saga_bound_me", Names(held)) : "$vg_l76saga_bound_me_none");
            }

            // Placeholder party line with a cap of 0. AddParty clears it when it runs.
            sheet.Section("party").Lines.Add(VgLang.T("$vg_l76saga_party_none", 0));

            List<string> rank = sheet.Section("rank").Lines;
            // A rank below 1 or an empty title shows the no-rank line.
            if (f.Rank < 1 || f.RankTitle.Length == 0) rank.Add("$vg_l76saga_rank_none");
            else rank.Add(f.RankTitle);
            // The points line appears only for positive points. For example, 40 points with the
            // next rank at 100 gives rank_points(40, 100), and 40 with a next-at of 0 gives
            // rank_top(40).
            if (f.RankPoints > 0)
                rank.Add(f.RankNextAt > 0
                    ? VgLang.T("$vg_l76saga_rank_points", f.RankPoints, f.RankNextAt)
                    : VgLang.T("$vg_l76saga_rank_top", f.RankPoints));

            List<string> season = sheet.Section("season").Lines;
            season.Add(f.SeasonRunning
                ? VgLang.T("$vg_l76saga_season_points", f.SeasonNumber, f.SeasonPoints,
                    f.Clan.Length > 0 ? f.Clan : "$vg_l67seasons_no_clan")
                : "$vg_l76saga_season_none");
            season.Add(f.Titles.Count > 0
                ? VgLang.T("$vg_l76saga_titles", VgLang.Join(", ", f.Titles))
                : "$vg_l76saga_no_titles");

            List<string> open = sheet.Section("unlocks").Lines;
            // Unlocks show the off line when switched off or when the list is empty. Otherwise
            // each entry is open when it has no LockedLine and locked with that line when it has
            // one.
            if (!f.UnlocksOn || f.Unlocks.Count == 0)
            {
                open.Add("$vg_l76saga_unlocks_off");
            }
            else
            {
                foreach (SagaUnlock76 u in f.Unlocks)
                    open.Add(string.IsNullOrEmpty(u.LockedLine)
                        ? VgLang.T("$vg_l76saga_unlock_open", u.RaceToken)
                        : VgLang.T("$vg_l76saga_unlock_locked", u.RaceToken, u.LockedLine));
            }

            List<string> quests = sheet.Section("quests").Lines;
            if (!f.QuestHas) quests.Add("$vg_l76saga_quests_none");
            else if (f.QuestStep >= 6) quests.Add("$vg_l67quests_board_done");
            else
            {
                // One line per entry of StepTitles. With QuestStep 3, steps 1 and 2 are marked
                // done, step 3 current, and the rest to do.
                for (int s = 1; s <= Ids67Quests.StepTitles.Length; s++)
                    quests.Add(VgLang.T(
                        s < f.QuestStep ? "$vg_l67quests_mark_done" : s == f.QuestStep ? "$vg_l67quests_mark_now" : "$vg_l67quests_mark_todo",
                        Ids67Quests.StepTitles[s - 1]));
            }

            // The call button is added only for a vampire with at least one fledgling not marked
            // Ended. Codex is always added last.
            bool anyLive = false;
            foreach (SagaKin76 k in f.Fledglings) { if (!k.Ended) anyLive = true; }
            if (f.IsVampire && anyLive) sheet.Buttons.Add("call");
            sheet.Buttons.Add("codex");
            return sheet;
        }

        /// <summary>Supplier-resolved local name line.</summary>
        private static string Kin(SagaKin76 k)
        {
            // Archived kin are wrapped in the gone line, and live kin show their own name alone.
            if (k == null) return "";
            return k.Ended ? VgLang.T("$vg_l76saga_gone", LangParts.Own(k.Name)) : LangParts.Own(k.Name);
        }

        /// <summary>Up to <see cref="MaxNames"/> names, then "+N".</summary>
        public static string Names(IList<string> names)
        {
            // Null or empty input gives "" rather than a joined empty list.
            if (names == null || names.Count == 0) return "";
            List<string> part = new List<string>();
            for (int i = 0; i < names.Count && i < MaxNames; i++) part.Add(names[i]);
            if (names.Count > MaxNames)
                part.Add("+" + (names.Count - MaxNames).ToString(CultureInfo.InvariantCulture));
            return VgLang.Join(", ", part);
        }

        /// <summary>Adds the blood line to a vampire's status section.</summary>
        public static void AddBlood(SagaSheet76 sheet, float blood, float capacity)
        {
            // Does nothing without a sheet, a status section, or a vampire sheet. Negative blood
            // or a capacity of 0 or less shows the unknown line. Values are rounded by Math.Round,
            // which rounds halves to even, e.g. 37.6 of 100 gives "38" and "100".
            SagaSection76 status = sheet == null ? null : sheet.Section("status");
            if (status == null || !sheet.IsVampire) return;
            status.Lines.Add(blood < 0f || capacity <= 0f ? "$vg_l76saga_blood_unknown"
                : VgLang.T("$vg_l76saga_blood",
                    Math.Round(blood).ToString("0", CultureInfo.InvariantCulture),
                    Math.Round(capacity).ToString("0", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Replaces the saga's party rows and the recall button together.
        /// </summary>
        public static void AddParty(SagaSheet76 sheet, IList<SagaPartyRow76> rows, int maxParty)
        {
            // Existing party lines and any recall button are removed first, so calling this again
            // replaces the rows rather than adding to them.
            SagaSection76 party = sheet == null ? null : sheet.Section("party");
            if (party == null) return;
            party.Lines.Clear();
            sheet.Buttons.Remove("recall");
            if (rows == null || rows.Count == 0)
            {
                // With no rows, only the empty-party line with the given cap is shown, and no
                // recall button is added.
                party.Lines.Add(VgLang.T("$vg_l76saga_party_none", maxParty));
                return;
            }
            foreach (SagaPartyRow76 r in rows)
            {
                string name = LangParts.Own(r.Name ?? "");
                if (r.State == VampirePartyState76.Stowed)
                    party.Lines.Add(VgLang.T("$vg_l76saga_party_stowed", name));
                else if (r.State == VampirePartyState76.Away)
                    party.Lines.Add(VgLang.T("$vg_l76saga_party_away", name, r.Metres));
                else party.Lines.Add(VgLang.T("$vg_l76saga_party_here", name, r.StanceToken ?? "", r.HealthPercent, r.Metres));
            }
            // Recall goes just before codex, or at the end when codex is absent.
            int codex = sheet.Buttons.IndexOf("codex");
            sheet.Buttons.Insert(codex < 0 ? sheet.Buttons.Count : codex, "recall");
        }

        /// <summary>
        /// For example, (0, 0) gives the all-here token, (3, 0) the recalled line alone, and (3, 1)
        /// the recalled and lost lines joined by a space.
        /// </summary>
        public static string RecallText(int recalled, int unreachable)
        {
            if (recalled == 0 && unreachable == 0) return "$vg_l76saga_all_here";
            string text = VgLang.T("$vg_l76saga_recalled", recalled);
            return unreachable <= 0 ? text : VgLang.Join(" ", new[] { text, VgLang.T("$vg_l76saga_lost", unreachable) });
        }

        /// <summary>
        /// The panel's resolved body text. <paramref name="resolve"/> turns a $token into the local
        /// player's own words; the default leaves tokens alone.
        /// </summary>
        public static string Body(SagaSheet76 sheet, Func<string, string> resolve)
        {
            // A null resolver is replaced by the identity, so tokens pass through unchanged.
            if (sheet == null) return "";
            if (resolve == null) resolve = delegate (string s) { return s; };
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (SagaSection76 s in sheet.Sections)
            {
                // Each line ends in a newline, so this extra newline leaves an empty line between
                // sections.
                if (sb.Length > 0) sb.Append('\n');
                // The head is wrapped in size and colour rich-text tags. Each line below it is
                // indented two spaces.
                sb.Append("<size=24><color=#ff9c2e>")
                    .Append(resolve(s.Head)).Append("</color></size>\n");
                foreach (string line in s.Lines)
                    sb.Append("  ").Append(resolve(line)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Compact JSON of the sheet, tokens intact.</summary>
        public static string ToJson(SagaSheet76 sheet)
        {
            // A null sheet serialises as a non-vampire with empty lists, and null strings become
            // "".
            List<object> sections = new List<object>();
            IEnumerable<SagaSection76> all = (sheet == null ? null : sheet.Sections) ?? new List<SagaSection76>();
            foreach (SagaSection76 s in all)
            {
                List<object> lines = new List<object>();
                foreach (string l in s.Lines) lines.Add(l ?? "");
                sections.Add(new Dictionary<string, object>
                {
                    { "id", s.Id ?? "" },
                    { "head", s.Head ?? "" },
                    { "lines", lines }
                });
            }
            List<object> buttons = new List<object>();
            IEnumerable<string> bs = (sheet == null ? null : sheet.Buttons) ?? new List<string>();
            foreach (string b in bs) buttons.Add(b ?? "");
            return MiniJson.Serialize(new Dictionary<string, object>
            {
                { "vampire", sheet != null && sheet.IsVampire },
                { "sections", sections },
                { "buttons", buttons }
            }, false);
        }

        /// <summary>Reads what <see cref="ToJson"/> wrote; null on malformed input so the caller can fall back.</summary>
        public static SagaSheet76 FromJson(string text)
        {
            // Returns null for empty text, for a parse exception, or for a root that is not an
            // object.
            if (string.IsNullOrEmpty(text)) return null;
            IDictionary<string, object> root = null;
            try { root = MiniJson.Parse(text) as IDictionary<string, object>; }
            catch { return null; }
            if (root == null) return null;

            // The head is rebuilt from the id, so any "head" value in the JSON is ignored.
            SagaSheet76 sheet = new SagaSheet76 { IsVampire = MiniJson.Bool(root, "vampire", false) };
            object sec;
            if (root.TryGetValue("sections", out sec))
            {
                IList<object> list = sec as IList<object>;
                if (list != null) foreach (object o in list)
                {
                    IDictionary<string, object> row = o as IDictionary<string, object>;
                    if (row == null) continue;
                    string id = MiniJson.Str(row, "id", "");
                    // Unknown or repeated section ids are skipped.
                    if (Array.IndexOf(SagaSections76.Order, id) < 0 || sheet.Section(id) != null) continue;
                    SagaSection76 s = new SagaSection76 { Id = id, Head = SagaSections76.Head(id) };
                    object lines;
                    if (row.TryGetValue("lines", out lines))
                    {
                        IList<object> l = lines as IList<object>;
                        if (l != null) foreach (object x in l)
                        {
                            // Entries that are not strings are dropped silently.
                            string t = x as string;
                            if (t != null) s.Lines.Add(t);
                        }
                    }
                    sheet.Sections.Add(s);
                }
            }
            object btns;
            if (root.TryGetValue("buttons", out btns))
            {
                IList<object> list = btns as IList<object>;
                if (list != null) foreach (object o in list)
                {
                    string b = o as string;
                    // Buttons outside SagaButtons76.All and repeats are dropped, and the first
                    // occurrence keeps its position.
                    if (b == null || Array.IndexOf(SagaButtons76.All, b) < 0 || sheet.Buttons.Contains(b)) continue;
                    sheet.Buttons.Add(b);
                }
            }
            return sheet;
        }
    }
}
