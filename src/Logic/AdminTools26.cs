using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// The pure, game-free part of the player-admin command surface.
    /// </summary>
    public static class AdminTools26
    {
        // ----- boss spawn (A1-BOSS-FLOOR / A1-BOSS-CONTRACT) -----

        /// <summary>Horizontal distance in front of the admin for a boss spawn.</summary>
        public const float BossSpawnDistance = 10f;

        /// <summary>A floor found more than this far above the admin is not used.</summary>
        public const float BossSpawnRayAboveAdmin = 3f;

        /// <summary>A1-BOSS-FLOOR. Where a boss lands: just above the floor when one was found
        /// no higher than <see cref="BossSpawnRayAboveAdmin"/> above the admin, otherwise just
        /// above the admin.</summary>
        public static float BossSpawnY(float adminY, bool floorFound, float floorY)
        {
            // A NaN floor counts as no floor. With adminY 20 and floorY 24 the limit is 23, so the
            // boss goes at 20.5; floorY 22 gives 22.5. A floor any distance below the admin is
            // accepted.
            if (!floorFound || float.IsNaN(floorY) || floorY > adminY + BossSpawnRayAboveAdmin)
                return adminY + 0.5f;
            return floorY + 0.5f;
        }

        /// <summary>A1-BOSS-BLOOD-LOG. True while the deadline has not passed.</summary>
        public static bool BloodStillPending(double now, double until)
        {
            // Pending includes the deadline itself: now equal to until still counts.
            return now <= until;
        }

        /// <summary>A one-line excerpt of at most <paramref name="max"/> characters: line breaks
        /// and tabs become spaces, other control characters are dropped, and '$' is replaced so
        /// the text is never read as a translation token.</summary>
        public static string LiteralText(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Capacity is clamped at 0; a zero or negative max appends nothing, because the loop
            // breaks at once.
            var out_ = new System.Text.StringBuilder(Math.Min(s.Length, Math.Max(0, max)));
            foreach (char ch in s)
            {
                // The limit counts characters before the final Trim, so leading or trailing
                // whitespace uses up room and the result can be shorter than max.
                if (out_.Length >= max) break;
                if (ch == '\r' || ch == '\n' || ch == '\t') out_.Append(' ');
                else if (ch == '$') out_.Append('＄');
                else if (!char.IsControl(ch)) out_.Append(ch);
            }
            return out_.ToString().Trim();
        }

        // ----- command routing (A1-ADMIN-COMMANDS) -----

        /// <summary>Commands whose behaviour must run on the issuing client.</summary>
        public static bool RunsOnClient(string[] args)
        {
            // "call" runs on the client with any number of arguments.
            if (args != null && args.Length >= 1 && string.Equals(args[0], "call", StringComparison.OrdinalIgnoreCase)) return true;
            if (Settlements43.Answers44.IsPartyCommand(args)) return true;
            // The other client verbs run there only as a single word; "bonds x" is not routed
            // here.
            if (args == null || args.Length != 1 || string.IsNullOrEmpty(args[0])) return false;
            string verb = args[0].ToLowerInvariant();
            return verb == "bonds" || verb == "path" || verb == "lineage";
        }

        /// <summary>A1-INFO-NOT-SERVER-FIELD. Running on the client also needs the local
        /// admin gate.</summary>
        public static bool MayRunOnClient(bool localIsAdmin, string[] args)
        {
            return localIsAdmin && RunsOnClient(args);
        }

        /// <summary>The authority decision (A1-ADMIN-COMMANDS): only an admin sender may run
        /// the command. Pure so it can be tested without a server.</summary>
        public static bool MayRun(bool senderIsAdmin, string[] args)
        {
            return senderIsAdmin;
        }

        /// <summary>Admin audit line (X3-admin-audit): the longest command text kept in one
        /// line.</summary>
        public const int AuditMaxChars = 300;

        public static string AuditLine(DateTime utc, string adminName, long playerId, string line, bool allowed)
        {
            string say = Clean(line);
            // Text over 300 characters keeps 300 plus "...", so the command field is at most 303
            // characters.
            if (say.Length > AuditMaxChars) say = say.Substring(0, AuditMaxChars) + "...";
            // The Z is written literally and no conversion is made, so utc must already be in UTC.
            // Tabs separate the fields, so every free text goes through Clean first.
            return string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\tadmin_command\t{1}({2})\t{3}\tvg {4}",
                utc, Clean(adminName), playerId, allowed ? "allowed" : "refused", say);
        }

        static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            // Unlike LiteralText, '$' and other control characters are kept; only the field and
            // line separators become spaces.
            foreach (char ch in s) sb.Append(ch == '\t' || ch == '\r' || ch == '\n' ? ' ' : ch);
            return sb.ToString().Trim();
        }

        /// <summary>Drop the subcommand word.</summary>
        public static string[] Shift(string[] a)
        {
            // Null or empty input gives a new empty array. Otherwise the result is always a copy
            // one element shorter.
            if (a == null || a.Length == 0) return new string[0];
            var b = new string[a.Length - 1];
            Array.Copy(a, 1, b, 0, b.Length);
            return b;
        }

        // ----- gen / seat (A1-VAMPIRATE-GEN / A1-SEAT-TAKE-NAME / A1-SEAT-GIVE-GUIDE) -----

        /// <summary>Which form of the seat command a line is: the old form, the new "give"
        /// or the new "take".</summary>
        public static SeatForm ClassifySeat(string[] a, Func<string, bool> seatExists,
                                            Func<string[], bool> oldFormFindsPlayer = null)
        {
            // A line needs the command word, the verb and at least one more word before it can be
            // a new form. The verb is always a[1].
            if (a == null || a.Length < 3) return SeatForm.Old;
            string verb = a[1].ToLowerInvariant();
            // Only the last word is tested as a seat.
            bool wordIsSeat = seatExists != null && seatExists(a[a.Length - 1]);
            // "take" ending in a known seat keeps the old form.
            if (verb == "take") return wordIsSeat ? SeatForm.Old : SeatForm.Take;
            if (verb != "give") return SeatForm.Old;
            // "give" needs a player and a seat after the verb, so a line of three words stays old.
            if (a.Length < 4) return SeatForm.Old;
            // The old form wins only when both the last word is a seat and the old parse finds a
            // player. If the callback is missing, "give" is always treated as the new form.
            if (wordIsSeat && oldFormFindsPlayer != null && oldFormFindsPlayer(a)) return SeatForm.Old;
            return SeatForm.Give;
        }

        /// <summary>Keep the first word and drop the second.</summary>
        public static string[] ShiftSeatForm(string[] a)
        {
            // The input array itself is returned here, not a copy.
            if (a == null || a.Length < 2) return a ?? new string[0];
            var b = new string[a.Length - 1];
            b[0] = a[0];
            // ["seat","give","x","y"] becomes ["seat","x","y"].
            Array.Copy(a, 2, b, 1, a.Length - 2);
            return b;
        }

        /// <summary>A1-SEAT-TRAILING-TAKE. Strip a trailing <paramref name="word"/> from a line
        /// of at least three words, unless the text after the first word already names exactly
        /// one player.
        /// <param name="fullTextNamesOnePlayer">Whole text after the first word, no word removed,
        /// names exactly one player. Unspecified always strips.</param></summary>
        public static bool CutTrailing(ref string[] a, string word, Func<string, bool> fullTextNamesOnePlayer = null)
        {
            if (a == null || a.Length < 3 || !string.Equals(a[a.Length - 1], word, StringComparison.OrdinalIgnoreCase)) return false;
            // The check covers every word after the first, the trailing word included. For
            // ["seat","A","take"] the text "A take" is tested, so a player really named that keeps
            // the word.
            if (fullTextNamesOnePlayer != null && fullTextNamesOnePlayer(string.Join(" ", a, 1, a.Length - 1))) return false;
            var cut = new string[a.Length - 1];
            Array.Copy(a, cut, cut.Length);
            a = cut;
            return true;
        }

        /// <summary>A1-SEAT-GUIDE-SPLIT. The longest prefix of the words that names exactly one
        /// player is the name and the rest is the tail. Without a match the whole text is the
        /// name and the tail stays empty.
        /// <param name="namesOnePlayer">Whether a text names exactly one player.</param></summary>
        public static bool SplitNameAndTail(string[] words, Func<string, bool> namesOnePlayer,
                                            out string name, out string tail)
        {
            name = "";
            tail = "";
            if (words == null || words.Length == 0 || namesOnePlayer == null) return false;
            // The longest prefix is tried first, so ["A","B","C"] tries "A B C", then "A B", then
            // "A". With a match on "A B" the tail is "C".
            for (int k = words.Length; k >= 1; k--)
            {
                string candidate = string.Join(" ", words, 0, k);
                if (namesOnePlayer(candidate))
                {
                    name = candidate;
                    tail = k < words.Length ? string.Join(" ", words, k, words.Length - k) : "";
                    return true;
                }
            }
            // The fallback name joins every word even though the call returns false.
            name = string.Join(" ", words);
            return false;
        }

        /// <summary>Whether a generation may be set: mortal, capped, outside 4..13, not a
        /// vampire or holding a seat refuse it.</summary>
        public static GenCheck CheckGen(int generation, bool isVampire, bool holdsSeat)
        {
            // Order decides the reason: 0 reports Mortal and a capped value reports Capped, before
            // either is range-checked.
            if (generation == 0) return GenCheck.Mortal;
            if (GenerationRules.IsCapped(generation)) return GenCheck.Capped;
            if (generation < 4 || generation > 13) return GenCheck.OutOfRange;
            if (!isVampire) return GenCheck.NotVampire;
            if (holdsSeat) return GenCheck.HoldsSeat;
            return GenCheck.Ok;
        }

        /// <summary>Reason a generation change is refused, or null when it may go ahead.</summary>
        public static string GenRefusal(GenCheck c, string name, int generation, string seatId = null)
        {
            switch (c) {
                case GenCheck.Mortal:       return VgLang.T("$vg_cmd_s5_gen_mortal", name);
                case GenCheck.Capped:       return VgLang.T("$vg_cmd_s5_gen_capped", generation, name);
                case GenCheck.OutOfRange:   return VgLang.T("$vg_cmd_s5_gen_range", generation);
                case GenCheck.NotVampire:   return VgLang.T("$vg_cmd_s5_gen_not_vampire", name);
                case GenCheck.HoldsSeat:    return VgLang.T("$vg_cmd_s5_gen_holds_seat", name, seatId ?? "-");
                default:                    return null;
            }
        }

        public static string SeatTakeRefusal(PlayerRecord r)
        {
            // A refusal is given only for a known record without a seat. A null record gives none
            // here.
            if (r != null && r.SeatId == null) return VgLang.T("$vg_cmd_s5_seat_take_none", r.Name ?? "");
            return null;
        }

        // ----- check (A1-PLAYER-CHECK) -----

        /// <summary>The path part of a player check, or "none" when there is no path.</summary>
        public static string PathPart(string path, float percent)
        {
            return string.IsNullOrEmpty(path)
                ? VgLang.T("$vg_cmd_s5_path_none")
                : VgLang.T("$vg_cmd_s5_path_part", DarkGifts35.AdminName(path), percent.ToString("0.#", CultureInfo.InvariantCulture));
        }

        // ----- boss spawn (A1-BOSS-WHERE-ARE-THEY) -----

        public static BossPlan PlanBoss(string seatArg, bool torpor)
        {
            // The argument must be an exact seat id, ignoring case. What is returned is the id as
            // ElderSeats spells it.
            string id = CanonicalSeat(seatArg);
            if (id == null) return null;
            // Elder definitions win over the contract seat table. Torpor selects the final phase,
            // otherwise the first phase is used.
            foreach (ElderDef e in ElderDefs.All)
                if (e.SeatId == id)
                    return new BossPlan { SeatId = id, Prefab = torpor ? e.FinalPhase : e.Phases[0], Torpor = torpor };
            Contract24.SeatDef s = Contract24.SeatById(id);
            return s != null ? new BossPlan { SeatId = id, Prefab = s.BossPrefab, Torpor = torpor } : null;
        }

        public static string CanonicalSeat(string arg)
        {
            if (string.IsNullOrEmpty(arg)) return null;
            foreach (ElderSeats.Definition d in ElderSeats.All)
                if (string.Equals(d.Id, arg, StringComparison.OrdinalIgnoreCase)) return d.Id;
            return null;
        }

        public static string SeatList()
        {
            var ids = new List<string>();
            foreach (ElderSeats.Definition d in ElderSeats.All) ids.Add(d.Id);
            return string.Join(", ", ids.ToArray());
        }

        /// <summary>The status note for one boss spawn (A1-BOSS-CHARM-ARGUMENT): a seat held by
        /// a player names the holder, a vacant Elder seat says so, anything else is empty.</summary>
        public static string BossSeatNote(Seat seat, string holderName)
        {
            if (seat == null) return "";
            // A seat not held by an Elder is treated as player-held before vacancy is checked. So
            // the vacant note only appears for Elder seats.
            if (!seat.HeldByElder) return VgLang.T("$vg_cmd_s5_boss_note_player", seat.Id, holderName ?? "?");
            if (seat.Vacant) return VgLang.T("$vg_cmd_s5_boss_note_vacant", seat.Id);
            return "";
        }

        // ----- tp (A1-TP-COORDS) -----

        public static readonly TpPlace[] Places = new TpPlace[]
        {
            new TpPlace("elder_enoch", "VG_Lair_Enoch", new string[] { "Enoch" }),
            new TpPlace("elder_irad", "VG_Lair_Irad", new string[] { "Irad" }),
            new TpPlace("elder_zillah", "VG_Lair_Zillah", new string[] { "Zillah" }),
            new TpPlace("elder_Eikthyr", "VG_Eikthyrnir"),
            new TpPlace("elder_gd_king", "VG_GDKing"),
            new TpPlace("elder_Bonemass", "VG_Bonemass"),
            new TpPlace("elder_Dragon", "VG_Dragonqueen"),
            new TpPlace("elder_GoblinKing", "VG_GoblinKing"),
            new TpPlace("elder_SeekerQueen", "VG_Mistlands_DvergrBossEntrance1"),
            new TpPlace("elder_Fader", "VG_FaderLocation"),
            new TpPlace("elder_Skeleton_Hildir", "VG_Hildir_crypt"),
            new TpPlace("elder_Fenring_Cultist_Hildir", "VG_Hildir_cave"),
            new TpPlace("elder_sea", "VG_Lair_Serpent", new string[] { "sea" }),
            new TpPlace("hildir", HildirCampLocation),
        };

        /// <summary>The location the "hildir" place points at.</summary>
        public const string HildirCampLocation = "Hildir_camp";

        public const int SeatlessGeneration = 4;

        /// <summary>The place a known key or alias names, or null. Exact, case-insensitive.</summary>
        public static TpPlace FindPlace(string arg)
        {
            if (string.IsNullOrEmpty(arg)) return null;
            // Keys and aliases are compared in array order; the first place whose key or alias
            // matches wins.
            foreach (TpPlace p in Places)
            {
                if (string.Equals(p.Key, arg, StringComparison.OrdinalIgnoreCase)) return p;
                foreach (string a in p.Aliases)
                    if (string.Equals(a, arg, StringComparison.OrdinalIgnoreCase)) return p;
            }
            return null;
        }

        public static string PlaceWords()
        {
            var parts = new List<string>();
            foreach (TpPlace p in Places)
            {
                parts.Add(p.Key);
                parts.AddRange(p.Aliases);
            }
            return string.Join(", ", parts.ToArray());
        }

        public static string PlaceLabel(TpPlace p)
        {
            // A place with an alias shows as "elder_sea (sea)"; one without shows its key alone.
            return p == null ? "" : (p.Aliases.Length == 0 ? p.Key : p.Key + " (" + string.Join(", ", p.Aliases) + ")");
        }

        /// <summary>Rounded distance on the ground plane (A1-TP-NEAREST).</summary>
        public static int Distance2D(float ax, float az, float bx, float bz)
        {
            double dx = ax - bx, dz = az - bz;
            // Math.Round rounds halves to even, so 2.5 gives 2. Example: (0,0) to (3,4) is 5.
            return (int)Math.Round(Math.Sqrt(dx * dx + dz * dz));
        }

        /// <summary>Index of the nearest point over the shorter of the two lists, -1 on an
        /// empty or missing list.</summary>
        public static int Nearest(float ax, float az, IList<float> xs, IList<float> zs)
        {
            int best = -1;
            double bestD = double.MaxValue;
            if (xs == null || zs == null) return -1;
            // Points past the end of the longer list are ignored.
            for (int i = 0; i < xs.Count && i < zs.Count; i++)
            {
                double dx = ax - xs[i], dz = az - zs[i];
                double d = dx * dx + dz * dz;
                // Squared distances are enough for comparing. The strict < keeps the earliest
                // index on a tie.
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        /// <summary>One "vg tp list" line. A negative distance means the place was not found in
        /// this world, and says so (A1-TP-LIST).</summary>
        public static string TpListLine(TpPlace p, string location, int distance)
        {
            // 0 is a real distance; only negatives mean missing.
            return distance >= 0
                ? VgLang.T("$vg_cmd_s5_tp_list_line", PlaceLabel(p), location, distance)
                : VgLang.T("$vg_cmd_s5_tp_list_missing", PlaceLabel(p), location);
        }

        // ----- raid (A1-RAID-FIND / A1-RAID-COUNT) -----

        /// <summary>Resolve the clan word (A1-RAID-FIND). Null when there is no word, "" when
        /// the word names no clan, otherwise the clan key.</summary>
        public static string RaidClan(string arg)
        {
            if (string.IsNullOrEmpty(arg)) return null;
            // There are three outcomes: null means no word, "" means an unknown word, and anything
            // else is a clan key.
            return VampireClans24.Parse(arg) ?? "";
        }

        /// <summary>The smallest seed at or above <paramref name="start"/> whose clan plan is the
        /// named clan, or <paramref name="start"/> when 1000 seeds do not reach it.</summary>
        public static int SeedForClan(string clan, int start)
        {
            if (string.IsNullOrEmpty(clan)) return start;
            // At most 1000 seeds are tried. If none matches, the result is start, the same value
            // as when start itself matches.
            for (int i = 0; i < 1000; i++)
                if (RaiderRules.PlanClan(start + i) == clan) return start + i;
            return start;
        }

        /// <summary>The base key of an admin raid: its kind and its rounded position.</summary>
        public static string AdminRaidBaseKey(string kind, float x, float z)
        {
            // Invariant culture fixes the minus sign, and Math.Round rounds halves to even. Kind
            // "x" at (12.6, -3.4) gives "admin:x@13,-3".
            return "admin:" + kind + "@" + ((int)Math.Round((double)x)).ToString(CultureInfo.InvariantCulture)
                + "," + ((int)Math.Round((double)z)).ToString(CultureInfo.InvariantCulture);
        }

        // ----- reveal (A1-REVEAL-UNDO) -----

        /// <summary>Resolve a village by key, by exact name, by a unique name prefix, by a unique
        /// name part, or the nearest one when no query is given.</summary>
        /// <returns>The outcome; candidates carries the name list on ambiguity or when nothing
        /// matched.</returns>
        public static VillagePick PickVillage(string query, IList<VillageGeometry> villages,
                                              float px, float pz, out VillageGeometry picked,
                                              out string candidates)
        {
            picked = null;
            candidates = "";
            if (villages == null || villages.Count == 0) return VillagePick.NoneKnown;
            if (string.IsNullOrEmpty(query))
            {
                var xs = new List<float>(); var zs = new List<float>();
                foreach (VillageGeometry v in villages) { xs.Add(v.X); zs.Add(v.Z); }
                // villages is non-empty here, so Nearest returns a valid index.
                int n = Nearest(px, pz, xs, zs);
                picked = villages[n];
                return VillagePick.Ok;
            }
            long key;
            // A numeric query is tried as a key first. If no key matches, it falls through to the
            // name rules.
            if (long.TryParse(query, NumberStyles.Integer, CultureInfo.InvariantCulture, out key))
            {
                foreach (VillageGeometry v in villages) if (v.Key == key) { picked = v; return VillagePick.Ok; }
            }
            foreach (VillageGeometry v in villages)
                if (string.Equals(v.Name, query, StringComparison.OrdinalIgnoreCase)) { picked = v; return VillagePick.Ok; }
            Func<VillageGeometry, bool>[] rules = new Func<VillageGeometry, bool>[]
            {
                v => (v.Name ?? "").StartsWith(query, StringComparison.OrdinalIgnoreCase),
                v => (v.Name ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0,
            };
            // Prefix runs before substring. Several prefix hits end the search as Ambiguous
            // without trying substrings.
            foreach (Func<VillageGeometry, bool> rule in rules)
            {
                var hits = new List<VillageGeometry>();
                foreach (VillageGeometry v in villages) if (rule(v)) hits.Add(v);
                if (hits.Count == 1) { picked = hits[0]; return VillagePick.Ok; }
                if (hits.Count > 1) { candidates = VillageList(hits); return VillagePick.Ambiguous; }
            }
            // On no match the full list is offered, not just near misses.
            candidates = VillageList(villages);
            return VillagePick.NotFound;
        }

        public static string VillageList(IEnumerable<VillageGeometry> villages)
        {
            var names = new List<string>();
            if (villages != null) foreach (VillageGeometry v in villages) names.Add(v.Name + " (" + v.Key.ToString(CultureInfo.InvariantCulture) + ")");
            return string.Join(", ", names.ToArray());
        }

        /// <summary>Clears one player's revealed sites; the count for the reply.</summary>
        public static int ClearReveals(PlayerRecord r)
        {
            if (r == null || r.RevealedVillages == null) return 0;
            // The count is taken before clearing, so the reply reports what was removed.
            int n = r.RevealedVillages.Count;
            r.RevealedVillages.Clear();
            return n;
        }

        /// <summary>A1-CD-CONTROL. Reset one record's mist recharge and path cooldown and
        /// return what was left of each.</summary>
        public static void ResetRecordCooldowns(PlayerRecord r, long nowUtc, double gameNow,
                                                out long mistLeft, out double pathLeft)
        {
            mistLeft = 0; pathLeft = 0;
            if (r == null) return;
            // Both remainders are read before the deadlines are cleared. Mist is measured in UTC
            // and the path in game time, so the two are never compared.
            mistLeft = Math.Max(0L, r.MistCooldownUntilUtc - nowUtc);
            pathLeft = Math.Max(0.0, r.PathReadyGameTime - gameNow);
            // A zero deadline is always in the past, so both are ready at once.
            r.MistCooldownUntilUtc = 0L;
            r.PathReadyGameTime = 0.0;
        }

        public static string CooldownPart(double secondsLeft)
        {
            // Anything up to half a second counts as ready. Above that the time is rounded up, so
            // 0.6 shows "1".
            return secondsLeft > 0.5
                ? VgLang.T("$vg_cmd_s5_cd_was_left", Math.Ceiling(secondsLeft).ToString("0", CultureInfo.InvariantCulture))
                : VgLang.T("$vg_cmd_s5_cd_was_ready");
        }

        // ----- blood (A1-BLOOD-CAP / A1-BLOOD-APPLY) -----

        /// <summary>Clamp the requested amount into 0..capacity and plan the pool change
        /// (A1-BLOOD-CAP). A capacity of 0 or less sets no upper bound. Clamped is set exactly
        /// when the target differs from the request.</summary>
        public static BloodPlan PlanBlood(float requested, float current, float capacity)
        {
            var plan = new BloodPlan();
            float target = requested;
            if (float.IsNaN(target) || float.IsInfinity(target)) target = 0f;
            if (target < 0f) target = 0f;
            if (capacity > 0f && target > capacity) target = capacity;
            // A NaN or infinite request becomes 0. Example: requested 150, capacity 100, current
            // 40 gives Target 100, Clamped true, Delta 60 and AddBlood.
            plan.Clamped = Math.Abs(target - requested) > 0.0001f;
            plan.Target = target;
            plan.Delta = target - current;
            // A change under 0.05 in either direction leaves Method null, meaning no call is made.
            plan.Method = Math.Abs(plan.Delta) < 0.05f ? null
                : (plan.Delta > 0f ? "AddBlood" : "SpendBlood");
            return plan;
        }

        /// <summary>Did the game land within half a unit of the plan? A refused AddBlood or
        /// SpendBlood would otherwise be reported as done.</summary>
        public static bool BloodApplied(BloodPlan plan, float after)
        {
            // The 0.5 tolerance is far wider than the 0.05 that PlanBlood treats as no change.
            return plan != null && Math.Abs(after - plan.Target) <= 0.5f;
        }

        // ----- kit (A1-KIT-DEFAULTS / A1-NO-DVERGR) -----

        /// <summary>vampires / hunters; anything else is no default roster at all.</summary>
        public static KitSide ParseSide(string arg)
        {
            if (string.IsNullOrEmpty(arg)) return KitSide.None;
            string a = arg.ToLowerInvariant();
            // Singular and plural are both accepted, and "human" also selects hunters.
            if (a == "vampire" || a == "vampires") return KitSide.Vampire;
            if (a == "hunter" || a == "hunters" || a == "human") return KitSide.Hunter;
            return KitSide.None;
        }

        /// <summary>Parse "prefab:count,prefab:count". Count is optional and defaults to 1.
        /// Entries with a blank or spaced prefab or a count outside 1..999 are not returned --
        /// they are handed back through <paramref name="errors"/> in their original text.</summary>
        public static List<KitEntry> ParseKit(string text, List<string> errors = null)
        {
            var list = new List<KitEntry>();
            if (string.IsNullOrEmpty(text)) return list;
            // ',' and ';' both separate entries. Blank pieces are skipped, not reported.
            foreach (string raw in text.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string part = raw.Trim();
                if (part.Length == 0) continue;
                int colon = part.IndexOf(':');
                // Example: "A:2; B ,C:1000" gives A:2 and B:1, and reports "C:1000".
                string prefab = (colon < 0 ? part : part.Substring(0, colon)).Trim();
                int amount = 1;
                // Spaces inside a name fail; spaces around it were trimmed.
                bool valid = prefab.Length > 0 && prefab.IndexOf(' ') < 0;
                // "A:" has an empty count, so it fails TryParse and is reported, not defaulted to
                // 1.
                if (valid && colon >= 0)
                    valid = int.TryParse(part.Substring(colon + 1).Trim(), NumberStyles.Integer,
                                         CultureInfo.InvariantCulture, out amount) && amount >= 1 && amount <= 999;
                if (!valid) { if (errors != null) errors.Add(part); continue; }
                list.Add(new KitEntry(prefab, amount));
            }
            return list;
        }

        public static string FormatKit(IEnumerable<KitEntry> entries)
        {
            var parts = new List<string>();
            // The count is always written, even 1, and only ',' is used, so ParseKit reads the
            // output back entry for entry.
            if (entries != null) foreach (KitEntry e in entries) parts.Add(e.Prefab + ":" + e.Amount.ToString(CultureInfo.InvariantCulture));
            return string.Join(",", parts.ToArray());
        }

        /// <summary>The vampire roster: blood, a dvergr key, the idols, and the vampire weapons
        /// and armour.</summary>
        public static string DefaultVampireKit()
        {
            var list = new List<KitEntry>();
            list.Add(new KitEntry("VG_GraveBrew", 5));
            list.Add(new KitEntry("DvergrKey", 1));
            AddIdols(list);
            foreach (string s in GearIds.VampireWeapons) list.Add(new KitEntry(s, 1));
            foreach (string s in GearIds.VampireArmor) list.Add(new KitEntry(s, 1));
            foreach (string s in GearIds.VampireRootArmor) list.Add(new KitEntry(s, 1));
            return FormatKit(list);
        }

        /// <summary>The hunter roster: the vampire roster's counterpart, with the same idols.</summary>
        public static string DefaultHunterKit()
        {
            var list = new List<KitEntry>();
            list.Add(new KitEntry("VG_HolyWater", 20));
            list.Add(new KitEntry("VG_WoodenStake", 10));
            list.Add(new KitEntry("VG_Garlic", 20));
            AddIdols(list);
            foreach (string s in GearIds.HunterWeapons) list.Add(new KitEntry(s, 1));
            foreach (string s in GearIds.HunterArmor) list.Add(new KitEntry(s, 1));
            foreach (string s in GearIds.HunterRootArmor) list.Add(new KitEntry(s, 1));
            return FormatKit(list);
        }

        private static void AddIdols(List<KitEntry> e)
        {
            // Every idol goes in with a count of 3, so both rosters carry the same idols.
            foreach (string s in ForgeUpgradeRules.BattleIdols) e.Add(new KitEntry(s, 3));
            foreach (string s in ForgeUpgradeRules.ProtectionIdols) e.Add(new KitEntry(s, 3));
        }

        /// <summary>The total number of items in a kit.</summary>
        public static int KitItemCount(IEnumerable<KitEntry> entries)
        {
            int n = 0;
            // This sums the item amounts, not the entries: "A:2,B:3" is 5.
            if (entries != null) foreach (KitEntry e in entries) n += e.Amount;
            return n;
        }

        // ----- help (A1-HELP-LISTS-NEW / A1-MISSION-HELP26 / A1-TP-LIST) -----

        public static readonly CommandNameSpec Gen = new CommandNameSpec("gen", NameTerminator.Integer);
        public static readonly CommandNameSpec Blood = new CommandNameSpec("blood", NameTerminator.Number);
        public static readonly CommandNameSpec Unreveal = new CommandNameSpec("unreveal", NameTerminator.None);
        public static readonly CommandNameSpec CureNow = new CommandNameSpec("cure", NameTerminator.None);
        /// <summary>
        /// Both seat forms share the word "seat"; they differ only in what ends the player name.
        /// </summary>
        public static readonly CommandNameSpec SeatGive = new CommandNameSpec("seat", NameTerminator.SeatId);
        public static readonly CommandNameSpec SeatTake = new CommandNameSpec("seat", NameTerminator.None);
        public static readonly CommandNameSpec CdReset = new CommandNameSpec("cd", NameTerminator.None);

        // A1-MISSION-HELP26. Every accepted subcommand.
        public static readonly string[] Subcommands = new string[]
        {
            "help", "status", "list", "lineage", "bonds", "history",
            "clans", "resist", "debug", "set", "gen",
            "seat", "embrace", "cure", "stake", "expose", "inactive", "clan", "path",
            "race", "torpor", "wake", "frenzy",
            "mistcd", "cd", "blood", "boss", "tp",
            "raid", "reveal", "unreveal", "testkit",
            "panel", "spawner", "bloodmoon", "bounty", "village",
            "settlement", "mission", "thrall", "party",
            "world", "lair", "sky", "layout", "spawnchoice",
            "hometown", "unlock", "season",
            "quest", "rank", "codex",
            "testas", "catalogue", "photo", "event", "randomevent", "backup", "restore",
        };

        /// <summary>The former player-command names.</summary>
        public static readonly string[] FormerPlayerCommands76 = new string[] { "bonds", "path", "lineage", "call", "party" };

        /// <summary>The subcommands added with the admin surface.</summary>
        public static readonly string[] NewSubcommands = new string[]
            { "help", "gen", "cd", "blood", "boss", "tp", "raid", "reveal", "unreveal", "testkit" };

        /// <summary>
        /// HelpSubcommand maps each token to a Subcommands entry; a token with no match returns
        /// null there.
        /// </summary>
        public static readonly string[] HelpTokens = new string[]
        {
            "$vg_cmd_s5_help_help", "$vg_cmd_s5_help_status", "$vg_cmd_s5_help_list", "$vg_cmd_s5_help_lineage",
            "$vg_cmd_s5_help_bonds", "$vg_cmd_s5_help_history", "$vg_cmd_s5_help_clans",
            "$vg_cmd_s5_help_resist", "$vg_cmd_s5_help_debug", "$vg_cmd_s5_help_set", "$vg_cmd_s5_help_gen",
            "$vg_cmd_s5_help_seat", "$vg_cmd_s5_help_seat_give", "$vg_cmd_s5_help_seat_take",
            "$vg_cmd_s5_help_embrace",
            "$vg_cmd_s5_help_cure", "$vg_cmd_s5_help_cure_now", "$vg_cmd_s5_help_stake", "$vg_cmd_s5_help_expose",
            "$vg_cmd_s5_help_inactive",
            "$vg_cmd_s5_help_clan",
            "$vg_cmd_s5_help_path", "$vg_cmd_s5_help_race", "$vg_cmd_s5_help_torpor", "$vg_cmd_s5_help_wake",
            "$vg_cmd_s5_help_frenzy", "$vg_cmd_s5_help_mistcd", "$vg_cmd_s5_help_cd",
            "$vg_cmd_s5_help_blood", "$vg_cmd_s5_help_bloodmoon", "$vg_cmd_s5_help_boss_spawn", "$vg_cmd_s5_help_boss_torpor", "$vg_cmd_s5_help_tp_lair", "$vg_cmd_s5_help_tp_list",
            "$vg_cmd_s5_help_raid", "$vg_cmd_s5_help_reveal", "$vg_cmd_s5_help_unreveal", "$vg_cmd_s5_help_testkit",
            "$vg_cmd_s5_help_panel", "$vg_cmd_s5_help_spawner", "$vg_cmd_s5_help_bounty",
            "$vg_cmd_s5_help_village", "$vg_cmd_s5_help_settlement", "$vg_cmd_s5_help_mission",
            "$vg_cmd_s5_help_thrall", "$vg_cmd_s5_help_party",
            "$vg_cmd_s5_help_world", "$vg_cmd_s5_help_lair", "$vg_cmd_s5_help_sky", "$vg_cmd_s5_help_layout", "$vg_cmd_s5_help_spawnchoice", "$vg_cmd_s5_help_hometown", "$vg_cmd_s5_help_unlock", "$vg_cmd_s5_help_season",
            "$vg_cmd_s5_help_quest", "$vg_cmd_s5_help_rank", "$vg_cmd_s5_help_codex",
            "$vg_cmd_s5_help_testas", "$vg_cmd_s5_help_catalogue", "$vg_cmd_s5_help_photo", "$vg_cmd_s5_help_event", "$vg_cmd_s5_help_randomevent", "$vg_cmd_s5_help_backup", "$vg_cmd_s5_help_restore"
        };

        /// <summary>Which subcommand one help token advertises: "$vg_cmd_s5_help_seat_give" is
        /// "seat", "$vg_cmd_s5_help_tp_lair" is "tp". The first subcommand that is the whole
        /// rest of the token or its first part wins.</summary>
        public static string HelpSubcommand(string token)
        {
            const string p = "$vg_cmd_s5_help_";
            if (string.IsNullOrEmpty(token) || !token.StartsWith(p, StringComparison.Ordinal)) return null;
            string rest = token.Substring(p.Length);
            foreach (string s in Subcommands)
                if (rest == s || rest.StartsWith(s + "_", StringComparison.Ordinal)) return s;
            return null;
        }

        /// <summary>The help body (A1-HELP-LISTS-NEW / A1-MISSION-HELP26): the head line
        /// followed by every help token.</summary>
        public static string HelpText()
        {
            // The head line always comes first, followed by the tokens in array order.
            var parts = new List<string>() { "$vg_cmd_s5_help_head" };
            parts.AddRange(HelpTokens);
            return LangParts.Concat(parts.ToArray());
        }
    }

    /// <summary>
    /// Target is the clamped pool and Delta is Target minus current. Method is null when no change
    /// is needed.
    /// </summary>
    public sealed class BloodPlan
    {
        public float Target;
        public float Delta;
        public string Method;
        public bool Clamped;
    }

    /// <summary>
    /// Built by ParseKit with a prefab free of spaces and an amount in 1..999; the default rosters
    /// build entries directly.
    /// </summary>
    public sealed class KitEntry
    {
        public string Prefab = "";
        public int Amount = 1;
        public KitEntry(string prefab, int amount) { Prefab = prefab; Amount = amount; }
    }
}
