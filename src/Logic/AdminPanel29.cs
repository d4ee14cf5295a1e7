/*
 * Builds the Bloodline Editor's view of the server, and checks and carries out the edit requests
 * it sends back. Snapshot reads the GenerationRegister and the caller's online list into a
 * PanelSnapshot. ToJson flattens that to one JSON line and FromJson rebuilds it on the receiving
 * side. The option builders Generations, SeatsFor, Sires and Paths each return PanelOption lists
 * with a pickable flag and a reason, and for Make and Apply Check accepts only values those lists
 * mark pickable. Execute reruns Check on the server, edits the register in a fixed order and
 * returns a PanelOutcome that the caller must still act on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    /// <summary>The /vg admin Bloodline Editor and the request it sends.
    ///
    /// Two halves:
    ///   - The SNAPSHOT: what the admin saw when the dialog was opened - every
    ///     online player with their vampire state, and every generation 2 and 3
    ///     seat. Serialised to one line so it can be handed over; the server
    ///     reads the same line it was sent. The live facts (torpid state,
    ///     spawner counts, thrall counts) are supplied by the caller through the
    ///     optional torpid/spawners/thralls delegates; without them none are sent.
    ///
    ///   - The CHECK: whether a request could succeed, and the server's half
    ///     that applies it to the register.</summary>
    public static class AdminPanel29
    {
        /// <summary>The longest request line we read.</summary>
        public const int MaxRequestChars = 1024;

        public const double BloodDelaySeconds = 5.0d;

        /// <summary>What "no path" is on the wire - an empty string.</summary>
        public const string NoPath = "";

        /// <summary>The sire an admin-made vampire is LOGGED with when the admin
        /// names no donor.</summary>
        public const string LogSireAdmin = "admin(seeded)";

        /// <summary>A steam id as it travels on the panel line and in every log:
        /// the bare invariant number.</summary>
        public static string IdText(long id)
        {
            // Invariant culture keeps the text a plain run of digits with no group separators,
            // whatever the server locale, so FromJson and log readers see the same form
            // everywhere.
            return id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns a 0-100 blood percent into an absolute amount of the given capacity, clamping the
        /// percent first.
        /// </summary>
        public static float BloodAmount(float percent, float capacity)
        {
            // A NaN on either side, or a capacity that is infinite, zero or negative, has no
            // meaningful amount, so the result is zero rather than NaN or infinity.
            if (float.IsNaN(percent) || float.IsNaN(capacity) || float.IsInfinity(capacity) || capacity <= 0.0f)
            {
                return 0.0f;
            }

            // Example: capacity 200 and percent 25 give 200 * 25 / 100 = 50. Percent 150 clamps to
            // 100 and gives 200. Percent -10, or negative infinity, clamps to 0 and gives 0.
            return capacity * Math.Max(0.0f, Math.Min(100.0f, percent)) / 100.0f;
        }

        /// <summary>The snapshot the dialog is filled from: the register's
        /// view of the server. online is every connected steam id with its
        /// name and whether Vampirizm counts them a vampire; adminId is the
        /// admin who asked.</summary>
        public static PanelSnapshot Snapshot(
            GenerationRegister reg,
            IEnumerable<KeyValuePair<long, KeyValuePair<string, bool>>> online,
            long adminId,
            float[] strength,
            float seatPercent,
            Func<long, bool> torpid = null,
            Func<long, int> spawners = null,
            Func<long, int> thralls = null)
        {
            // A null strength table becomes an empty array so ToJson and Paths24Rules can loop
            // over it without a null check. SeatPercent is copied as given.
            PanelSnapshot s = new PanelSnapshot { AdminId = adminId, Strength = strength ?? new float[0], SeatPercent = seatPercent };
            // With no register the snapshot still carries the admin id and strength settings, but
            // has no players or seats. Every target check then ends at TargetOffline.
            if (reg == null)
            {
                return s;
            }

            // online is enumerated directly, so it must not be null. Each entry is steam id ->
            // (display name, Vampirizm vampire flag).
            foreach (KeyValuePair<long, KeyValuePair<string, bool>> kv in online)
            {
                // The register record may be absent for players it has never seen. Every field
                // below then falls back to mortal defaults: empty strings, generation 0, no sire.
                PlayerRecord r = reg.Get(kv.Key);
                // Clan and Generation are filled only for register vampires. Seat, path and sire
                // are copied from any record, so a mortal with a leftover record still shows them.
                s.Players.Add(new PanelPlayer
                {
                    Id = kv.Key,
                    Name = r?.Name ?? kv.Value.Key ?? "",
                    Vampire = r != null && r.IsVampire,
                    // Vampirizm runs its own rank - it is not a /vg vampire,
                    // but it must be tellable on this list.
                    VampirizmVampire = kv.Value.Value,
                    Clan = r != null && r.IsVampire ? r.Bloodline ?? "" : "",
                    Generation = r != null && r.IsVampire ? r.Generation : 0,
                    SeatId = r != null ? r.SeatId ?? "" : "",
                    Path = r != null ? r.DemigodPath ?? "" : "",
                    SireId = r != null ? r.SireId : 0L,
                    SireName = r != null && r.SireId != 0L ? reg.Get(r.SireId)?.Name ?? "" : "",
                    // The live facts - absent (null delegate) when the caller
                    // has none to give: torpid state, spawner and thrall counts.
                    Torpid = torpid != null && torpid(kv.Key),
                    Spawners = spawners != null ? spawners(kv.Key) : 0,
                    Thralls = thralls != null ? thralls(kv.Key) : 0
                });
            }

            // Yourself first, then by name - the list the admin scans.
            s.Players.Sort((a, b) => a.Id == b.Id ? 0 : a.Id == adminId ? -1 : b.Id == adminId ? 1
                : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            // Only generation 2 and 3 seats reach the dialog. These are the only seats SeatFor can
            // hand out.
            foreach (Seat seat in reg.Data.Seats)
            {
                if (seat.Generation != 2 && seat.Generation != 3)
                {
                    continue;
                }

                // A seat held by an elder is sent with holder id 0 and no name. FreeFor then
                // counts it as free, just like a vacant seat.
                PlayerRecord holder = seat.HeldByElder ? null : reg.Get(seat.HolderPlayerId);
                s.Seats.Add(new PanelSeat
                {
                    Id = seat.Id,
                    Generation = seat.Generation,
                    Clan = GenerationRegister.SeatClan(seat) ?? "",
                    HolderId = seat.HeldByElder ? 0L : seat.HolderPlayerId,
                    HolderName = holder?.Name ?? "",
                    Vacant = seat.Vacant
                });
            }

            return s;
        }

        /// <summary>
        /// Writes the snapshot as one compact JSON object. Ids travel as IdText strings, ints are
        /// widened to long and floats to double, so FromJson reads them back with MiniJson.Long and
        /// MiniJson.Num.
        /// </summary>
        public static string ToJson(PanelSnapshot s)
        {
            List<object> players = new List<object>();
            foreach (PanelPlayer p in s.Players)
            {
                // These keys must match the ones FromJson reads. Renaming one on either side
                // silently drops that field to its default.
                players.Add(new Dictionary<string, object>
                {
                    ["id"] = IdText(p.Id), ["name"] = p.Name, ["vampire"] = p.Vampire, ["vampirizm"] = p.VampirizmVampire,
                    ["clan"] = p.Clan, ["generation"] = (long)p.Generation,
                    ["seat"] = p.SeatId, ["path"] = p.Path, ["sire"] = IdText(p.SireId), ["sireName"] = p.SireName,
                    ["torpid"] = p.Torpid, ["spawners"] = (long)p.Spawners, ["thralls"] = (long)p.Thralls
                });
            }

            List<object> seats = new List<object>();
            foreach (PanelSeat x in s.Seats)
            {
                seats.Add(new Dictionary<string, object>
                {
                    ["id"] = x.Id, ["generation"] = (long)x.Generation, ["clan"] = x.Clan,
                    ["holder"] = IdText(x.HolderId), ["holderName"] = x.HolderName, ["vacant"] = x.Vacant
                });
            }

            // The strength table is kept in order as doubles. Its position in the list is what
            // Paths24Rules gets back after FromJson.
            List<object> strength = new List<object>();
            foreach (float f in s.Strength)
            {
                strength.Add((double)f);
            }

            Dictionary<string, object> root = new Dictionary<string, object>
            {
                ["admin"] = IdText(s.AdminId),
                ["players"] = players,
                ["seats"] = seats,
                ["strength"] = strength,
                ["seatPercent"] = (double)s.SeatPercent
            };
            // backOnly is written only when set, so FromJson's default of false covers every
            // ordinary snapshot.
            if (s.BackOnly)
            {
                root["backOnly"] = true;
            }
            return MiniJson.Serialize(root, false);
        }

        /// <summary>
        /// Rebuilds a snapshot from a ToJson line. It returns null for empty text, for text
        /// MiniJson cannot parse, and for JSON whose root is not an object.
        /// </summary>
        public static PanelSnapshot FromJson(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            IDictionary<string, object> root;
            try
            {
                // Parse failures of any kind are caught, so a malformed line from the wire becomes
                // null, not an exception.
                root = MiniJson.Parse(text) as IDictionary<string, object>;
            }
            catch
            {
                return null;
            }
            if (root == null)
            {
                return null;
            }

            // Absent keys fall back to defaults: admin 0, seat percent 100, not back-only.
            PanelSnapshot s = new PanelSnapshot
            {
                AdminId = MiniJson.Long(root, "admin", 0L),
                SeatPercent = (float)MiniJson.Num(root, "seatPercent", 100.0d),
                // A back-only snapshot carries no player or seat lists.
                BackOnly = MiniJson.Bool(root, "backOnly", false)
            };

            // A back-only snapshot returns here, so its player, seat and strength data are
            // whatever a new PanelSnapshot holds.
            if (s.BackOnly)
            {
                return s;
            }
            object arr;
            // The pattern match skips a missing or non-array "players" value. Inside the loop,
            // entries that are not JSON objects are skipped one by one, so one bad entry does not
            // drop the rest.
            if (root.TryGetValue("players", out arr) && arr is IList<object> players)
            {
                foreach (object o in players)
                {
                    if (!(o is IDictionary<string, object> m))
                    {
                        continue;
                    }
                    s.Players.Add(new PanelPlayer
                    {
                        Id = MiniJson.Long(m, "id", 0L),
                        Name = MiniJson.Str(m, "name", ""),
                        Vampire = MiniJson.Bool(m, "vampire", false),
                        VampirizmVampire = MiniJson.Bool(m, "vampirizm", false),
                        Clan = MiniJson.Str(m, "clan", ""),
                        Generation = (int)MiniJson.Long(m, "generation", 0L),
                        SeatId = MiniJson.Str(m, "seat", ""),
                        Path = MiniJson.Str(m, "path", ""),
                        SireId = MiniJson.Long(m, "sire", 0L),
                        SireName = MiniJson.Str(m, "sireName", ""),
                        Torpid = MiniJson.Bool(m, "torpid", false),
                        Spawners = (int)MiniJson.Long(m, "spawners", 0L),
                        Thralls = (int)MiniJson.Long(m, "thralls", 0L)
                    });
                }
            }

            // Seats follow the same rules as players: a missing array is ignored and non-object
            // entries are skipped.
            if (root.TryGetValue("seats", out arr) && arr is IList<object> seats)
            {
                foreach (object o in seats)
                {
                    if (!(o is IDictionary<string, object> m))
                    {
                        continue;
                    }
                    s.Seats.Add(new PanelSeat
                    {
                        Id = MiniJson.Str(m, "id", ""),
                        Generation = (int)MiniJson.Long(m, "generation", 0L),
                        Clan = MiniJson.Str(m, "clan", ""),
                        HolderId = MiniJson.Long(m, "holder", 0L),
                        HolderName = MiniJson.Str(m, "holderName", ""),
                        Vacant = MiniJson.Bool(m, "vacant", false)
                    });
                }
            }

            // Numbers may arrive as double or long depending on how MiniJson parsed them. Anything
            // else becomes 0 in its place, so later entries keep their index.
            if (root.TryGetValue("strength", out arr) && arr is IList<object> values)
            {
                List<float> f = new List<float>();
                foreach (object o in values)
                {
                    f.Add(o is double d ? (float)d : o is long l ? (float)l : 0.0f);
                }
                s.Strength = f.ToArray();
            }

            return s;
        }

        /// <summary>
        /// Finds the clan's Founder seat through VampireClans24.FounderSeatOf. It returns null
        /// unless that seat is in the snapshot with generation 2, so an unknown clan or a missing
        /// seat both give null.
        /// </summary>
        public static PanelSeat FounderSeat(PanelSnapshot s, string clan)
        {
            string id = VampireClans24.FounderSeatOf(clan);
            PanelSeat seat = s.Seat(id);
            return seat != null && seat.Generation == 2 ? seat : null;
        }

        /// <summary>
        /// A seat is free for the target when nobody is recorded on it (holder 0, which also covers
        /// elder-held seats) or when the target already holds it. Re-picking your own seat
        /// therefore never counts as taken.
        /// </summary>
        private static bool FreeFor(PanelSeat seat, long targetId)
        {
            return seat != null && (seat.HolderId == 0L || seat.HolderId == targetId);
        }

        /// <summary>The seat a request places the target on: generation 2 takes
        /// its clan's Founder seat, generation 3 the chosen seat; every other
        /// generation takes none.</summary>
        public static string SeatFor(PanelSnapshot s, string clan, int generation, string chosenSeat)
        {
            switch (generation)
            {
                case 2:
                    // Null when the clan has no Founder seat in the snapshot. Generations marks
                    // generation 2 unpickable in that case.
                    return FounderSeat(s, clan)?.Id;
                case 3:
                    // The chosen seat is passed through unchecked here. Check confirms it against
                    // SeatsFor, and an empty choice becomes null, meaning no seat.
                    return !string.IsNullOrEmpty(chosenSeat) ? chosenSeat : (string)null;
                default:
                    return null;
            }
        }

        /// <summary>The generation options for the target, with the reason
        /// behind every one that cannot be picked.</summary>
        public static List<PanelOption<int>> Generations(PanelSnapshot s, long targetId, string clan)
        {
            // Always returns twelve options, generations 2 through 13, in order. Unpickable ones
            // stay in the list with a reason, so the dialog can show why.
            List<PanelOption<int>> list = new List<PanelOption<int>>();
            for (int generation = 2; generation <= 13; generation++)
            {
                bool ok = true;
                string reason = "";
                // An invalid clan disables every generation with the same reason. A valid clan
                // leaves 4 through 13 always pickable.
                if (!VampireClans24.IsValid(clan))
                {
                    ok = false;
                    reason = "$vg_ui_p29_reason_pick_clan";
                }
                else if (generation == 2)
                {
                    // Generation 2 needs the clan's Founder seat to exist and to be free for this
                    // target.
                    PanelSeat seat = FounderSeat(s, clan);
                    if (seat == null)
                    {
                        ok = false;
                        reason = VgLang.T("$vg_ui_p29_reason_no_founder_seat", VampireClans24.Show(clan));
                    }
                    else if (!FreeFor(seat, targetId))
                    {
                        ok = false;
                        reason = VgLang.T("$vg_ui_p29_reason_founder_taken", seat.HolderName.Length > 0 ? seat.HolderName : IdText(seat.HolderId));
                    }
                }
                else if (generation == 3)
                {
                    bool free = false;
                    // Generation 3 is pickable when at least one of the clan's generation 3 seats
                    // is free for the target. The loop stops at the first one found.
                    foreach (PanelOption<string> seat in SeatsFor(s, targetId, clan))
                    {
                        if (seat.Ok)
                        {
                            free = true;
                            break;
                        }
                    }

                    if (!free)
                    {
                        ok = false;
                        reason = VgLang.T("$vg_ui_p29_reason_no_free_seat", VampireClans24.Show(clan));
                    }
                }

                list.Add(new PanelOption<int>(generation, VgLang.T("$vg_ui_p29_generation_label", generation), ok, reason));
            }
            return list;
        }

        /// <summary>Every generation 3 seat of the clan: pickable when vacant
        /// or already held by the target.</summary>
        public static List<PanelOption<string>> SeatsFor(PanelSnapshot s, long targetId, string clan)
        {
            // Lists the clan's generation 3 seats in snapshot order. The clan must match exactly,
            // as an ordinal string comparison.
            List<PanelOption<string>> list = new List<PanelOption<string>>();
            foreach (PanelSeat seat in s.Seats)
            {
                if (seat.Generation != 3 || seat.Clan != clan)
                {
                    continue;
                }

                // The seat's path name comes from Contract24's seat table. A seat missing there,
                // or with no path, is labelled "-".
                Contract24.SeatDef def = Contract24.SeatById(seat.Id);
                bool free = FreeFor(seat, targetId);
                string label = VgLang.T(seat.Vacant ? "$vg_ui_p29_seat_label_vacant" : "$vg_ui_p29_seat_label",
                    seat.Id, def != null && def.Path != null ? DarkGifts35.AdminName(def.Path) : "-");
                // The reason names the holder, or the holder's id when the snapshot has no name
                // for them. It stays empty for a free seat.
                string reason = free ? "" : VgLang.T("$vg_ui_p29_reason_seat_held", seat.HolderName.Length > 0 ? seat.HolderName : IdText(seat.HolderId));
                list.Add(new PanelOption<string>(seat.Id, label, free, reason));
            }
            return list;
        }

        /// <summary>
        /// Builds the sire choices for the target at the requested clan and generation. Only
        /// players in the snapshot can be picked, apart from the admin-seeded choice and the
        /// target's current offline sire.
        /// </summary>
        public static List<PanelOption<long>> Sires(PanelSnapshot s, long targetId, string clan, int generation)
        {
            List<PanelOption<long>> list = new List<PanelOption<long>>();

            // Admin seeded (0) is always a valid choice.
            list.Add(new PanelOption<long>(0L, "$vg_ui_p29_sire_admin", true, ""));

            // The target's current sire stays pickable while offline.
            PanelPlayer target = s.Player(targetId);
            // Without this entry, an Apply that leaves the sire untouched would fail Check's
            // BadSire step just because the sire is not online.
            if (target != null && target.Vampire && target.SireId != 0L && s.Player(target.SireId) == null)
            {
                list.Add(new PanelOption<long>(target.SireId,
                    VgLang.T("$vg_ui_p29_sire_current_offline", target.SireName.Length > 0 ? target.SireName : IdText(target.SireId)), true, ""));
            }

            foreach (PanelPlayer p in s.Players)
            {
                // Neither the target nor a non-vampire is ever offered.
                if (p.Id == targetId || !p.Vampire)
                {
                    continue;
                }
                string reason = "";
                if (p.Clan != clan)
                {
                    reason = VgLang.T("$vg_ui_p29_reason_sire_other_clan", p.Name, VampireClans24.Show(p.Clan));
                }
                else if (p.Generation >= generation || !GenerationRules.CanEmbrace(p.Generation))
                {
                    reason = VgLang.T("$vg_ui_p29_reason_sire_not_stronger", p.Name, p.Generation, generation);
                }

                // A candidate is pickable exactly when no reason was set.
                list.Add(new PanelOption<long>(p.Id, VgLang.T("$vg_ui_p29_sire_label", p.Name, p.Generation), reason.Length == 0, reason));
            }
            return list;
        }

        /// <summary>Every path the clan may take, with the strength it begins at.
        /// None is always allowed: the admin may make someone a vampire and
        /// say nothing about paths yet.</summary>
        public static List<PanelOption<string>> Paths(PanelSnapshot s, string clan, int generation, string chosenSeat)
        {
            // NoPath is always the first entry and always pickable. With an invalid clan it is the
            // only entry.
            List<PanelOption<string>> list = new List<PanelOption<string>>();
            list.Add(new PanelOption<string>(NoPath, "$vg_ui_p29_path_none", true, ""));
            if (!VampireClans24.IsValid(clan))
            {
                return list;
            }

            // The seat is derived the same way Execute will place the target, so each label's
            // strength matches what the request would get.
            string seat = SeatFor(s, clan, generation, chosenSeat);
            foreach (string path in Contract24.PathsOf(clan))
            {
                float pct = Strength(s, generation, seat, path);
                // Strength is shown with at most one decimal: 62.5 prints as "62.5" and 40.0 as
                // "40".
                list.Add(new PanelOption<string>(path, VgLang.T("$vg_ui_p29_path_label", DarkGifts35.AdminName(path), pct.ToString("0.#", CultureInfo.InvariantCulture)), true, ""));
            }
            return list;
        }

        /// <summary>What a path's strength begins at under this generation + seat.</summary>
        public static float Strength(PanelSnapshot s, int generation, string seatId, string path)
        {
            // Passes the snapshot's strength table and seat percent to Paths24Rules, so the dialog
            // and the server work from the same numbers.
            return Paths24Rules.StrengthPercent(true, generation, seatId, path, s.Strength, s.SeatPercent);
        }

        /// <summary>
        /// Returns the Ok flag of the first option whose value equals the given one. A value that
        /// is not offered at all returns false, so anything off the lists is refused.
        /// </summary>
        private static bool Picks<T>(List<PanelOption<T>> list, T value)
        {
            foreach (PanelOption<T> o in list)
            {
                if (EqualityComparer<T>.Default.Equals(o.Value, value))
                {
                    return o.Ok;
                }
            }
            return false;
        }

        /// <summary>Whether a request can succeed - the dialog's gate for
        /// the Apply button, and the first thing the server checks.</summary>
        public static PanelCheck Check(PanelSnapshot s, PanelRequest q, bool senderIsAdmin)
        {
            // The order of checks sets which refusal is reported when several apply: admin rights
            // first, then target, then action-specific state, then the choices.
            if (!senderIsAdmin)
            {
                return PanelCheck.NotAdmin;
            }

            // A target id of 0 is treated as no target.
            if (s == null || q == null || q.TargetId == 0L)
            {
                return PanelCheck.NoTarget;
            }

            // The target must be in the snapshot, meaning online when it was taken. Otherwise the
            // request is refused as offline.
            PanelPlayer t = s.Player(q.TargetId);
            if (t == null)
            {
                return PanelCheck.TargetOffline;
            }

            // Make needs a mortal who is not already a Vampirizm vampire. It then falls through to
            // the full choice checks below.
            if (q.Action == PanelAction.Make)
            {
                if (t.Vampire)
                {
                    return PanelCheck.MakeNeedsMortal;
                }

                if (t.VampirizmVampire)
                {
                    return PanelCheck.MakeVampirizmVampire;
                }
            }
            else if (q.Action == PanelAction.Apply || q.Action == PanelAction.Cure)
            {
                if (!t.Vampire)
                {
                    return PanelCheck.NeedsVampire;
                }

                if (q.Action == PanelAction.Cure)
                {
                    return PanelCheck.Ok;
                }
            }
            else if (q.Action == PanelAction.Torpor || q.Action == PanelAction.Frenzy)
            {
                if (!t.Vampire)
                {
                    return PanelCheck.NeedsVampire;
                }

                if (t.Torpid)
                {
                    return PanelCheck.AlreadyTorpid;
                }

                return PanelCheck.Ok;
            }
            else if (q.Action == PanelAction.Wake)
            {
                if (!t.Vampire)
                {
                    return PanelCheck.NeedsVampire;
                }

                if (!t.Torpid)
                {
                    return PanelCheck.NotTorpid;
                }

                return PanelCheck.Ok;
            }
            else
            {
                // Any other action value is refused as NoTarget.
                return PanelCheck.NoTarget;
            }

            // From here on a full set of choices is required - cure and the
            // vampire state switches have none to give.

            if (!VampireClans24.IsValid(q.Clan))
            {
                return PanelCheck.BadClan;
            }

            // Each step below runs the same option builder the dialog used and asks Picks whether
            // the requested value was pickable.
            if (!Picks(Generations(s, t.Id, q.Clan), q.Generation))
            {
                return PanelCheck.BadGeneration;
            }

            // Generation 3 must name a pickable clan seat. Every other generation must send no
            // seat at all, because generation 2's Founder seat is derived by SeatFor, never sent.
            if (q.Generation == 3 ? !Picks(SeatsFor(s, t.Id, q.Clan), q.SeatId ?? "") : !string.IsNullOrEmpty(q.SeatId))
            {
                return PanelCheck.BadSeat;
            }

            if (!Picks(Sires(s, t.Id, q.Clan, q.Generation), q.SireId))
            {
                return PanelCheck.BadSire;
            }

            // A null path counts as NoPath, which is always pickable.
            if (!Picks(Paths(s, q.Clan, q.Generation, q.SeatId), q.Path ?? ""))
            {
                return PanelCheck.BadPath;
            }

            // Blood is checked only when it is to be set. The negated comparisons also refuse NaN,
            // which fails both tests, as well as values like -1 or 100.5.
            if (q.SetBlood && (!(q.BloodPercent >= 0.0f) || !(q.BloodPercent <= 100.0f)))
            {
                return PanelCheck.BadBlood;
            }

            // Only Apply can be refused as a no-op. Make always changes the target from mortal to
            // vampire.
            if (q.Action == PanelAction.Apply && !Changes(s, t, q))
            {
                return PanelCheck.NothingToChange;
            }

            return PanelCheck.Ok;
        }

        /// <summary>Whether applying would change anything.</summary>
        public static bool Changes(PanelSnapshot s, PanelPlayer t, PanelRequest q)
        {
            // Compares the requested state with the target's snapshot state, deriving the seat as
            // Execute would, so generation 2 compares against the Founder seat.
            string seat = SeatFor(s, q.Clan, q.Generation, q.SeatId) ?? "";
            if (q.Clan == t.Clan && q.Generation == t.Generation
                && seat == (t.SeatId ?? "")
                && (q.Path ?? "") == (t.Path ?? "")
                && q.SireId == t.SireId)
            {
                // With clan, generation, seat, path and sire all unchanged, the request changes
                // something only if it sets blood.
                return q.SetBlood;
            }

            return true;
        }

        /// <summary>The one line the dialog shows when Apply cannot be used -
        /// and the line the server sends back when it refused.</summary>
        public static string Refusal(PanelCheck c, PanelSnapshot s, PanelRequest q)
        {
            // The target is named from the snapshot when possible, otherwise by its id; a null
            // request shows "0".
            string name = s?.Player(q?.TargetId ?? 0L)?.Name ?? ((q?.TargetId ?? 0L).ToString(CultureInfo.InvariantCulture));
            switch (c)
            {
                // Some cases return a bare language key, others a key already filled through
                // VgLang.T with names or values. Anything not listed, including Failed, gets the
                // generic failure key.
                case PanelCheck.Ok:
                    return "";
                case PanelCheck.NotAdmin:
                    return "$vg_cmd_p29_refuse_not_admin";
                case PanelCheck.NoTarget:
                    return "$vg_cmd_p29_refuse_no_target";
                case PanelCheck.TargetOffline:
                    return VgLang.T("$vg_cmd_p29_refuse_offline", name);
                case PanelCheck.MakeNeedsMortal:
                    return VgLang.T("$vg_cmd_p29_refuse_make_vampire", name);
                case PanelCheck.MakeVampirizmVampire:
                    return VgLang.T("$vg_cmd_p29_refuse_make_vampirizm", name);
                case PanelCheck.NeedsVampire:
                    return VgLang.T("$vg_cmd_p29_refuse_needs_vampire", name);
                case PanelCheck.BadClan:
                    return VgLang.T("$vg_cmd_p29_refuse_clan", q?.Clan ?? "", VampireClans24.ValidList());
                case PanelCheck.BadGeneration:
                    return VgLang.T("$vg_cmd_p29_refuse_generation", q?.Generation ?? 0, VampireClans24.Show(q?.Clan));
                case PanelCheck.BadSeat:
                    return VgLang.T("$vg_cmd_p29_refuse_seat", q?.SeatId ?? "", VampireClans24.Show(q?.Clan));
                case PanelCheck.BadSire:
                    return "$vg_cmd_p29_refuse_sire";
                case PanelCheck.BadPath:
                    return VgLang.T("$vg_cmd_p29_refuse_path", DarkGifts35.AdminName(q?.Path ?? ""), VampireClans24.Show(q?.Clan));
                case PanelCheck.BadBlood:
                    return "$vg_cmd_p29_refuse_blood";
                case PanelCheck.NothingToChange:
                    return VgLang.T("$vg_cmd_p29_refuse_nothing", name);
                case PanelCheck.AlreadyTorpid:
                    return VgLang.T("$vg_cmd_p28_already_torpid", name);
                case PanelCheck.NotTorpid:
                    return VgLang.T("$vg_cmd_p28_not_torpid", name);
                default:
                    return "$vg_cmd_p29_refuse_failed";
            }
        }

        /// <summary>The confirm line shown before the request is sent.</summary>
        public static string Summary(PanelSnapshot s, PanelRequest q)
        {
            // A missing snapshot or request gives an empty line, and a target not in the snapshot
            // gives the no-target key.
            if (s == null || q == null)
            {
                return "";
            }

            PanelPlayer t = s.Player(q.TargetId);
            if (t == null)
            {
                return "$vg_cmd_p29_refuse_no_target";
            }

            // Cure and the three state actions carry no choices, so each summary names only the
            // target.
            if (q.Action == PanelAction.Cure)
            {
                return VgLang.T("$vg_ui_p29_sum_cure", t.Name);
            }

            if (q.Action == PanelAction.Torpor)
            {
                return VgLang.T("$vg_ui_p28_sum_torpor", t.Name);
            }

            if (q.Action == PanelAction.Wake)
            {
                return VgLang.T("$vg_ui_p28_sum_wake", t.Name);
            }

            if (q.Action == PanelAction.Frenzy)
            {
                return VgLang.T("$vg_ui_p28_sum_frenzy", t.Name);
            }

            string seat = SeatFor(s, q.Clan, q.Generation, q.SeatId);
            // The sire is shown by online name, then by id, or as the admin-seeded key when no
            // sire is chosen.
            string sire = q.SireId != 0L ? s.Player(q.SireId)?.Name ?? IdText(q.SireId) : "$vg_ui_p29_sire_admin";

            // Absent pieces (no seat, no blood, no thralls line) are added as empty strings. The
            // list passes straight to LangParts.Concat.
            List<string> parts = new List<string>();
            parts.Add(VgLang.T(q.Action == PanelAction.Make ? "$vg_ui_p29_sum_make" : "$vg_ui_p29_sum_apply", t.Name, q.Generation, VampireClans24.Show(q.Clan)));
            parts.Add(seat != null ? VgLang.T("$vg_ui_p29_sum_seat", seat) : "");
            // The path's starting strength is recomputed here with the same SeatFor seat the Paths
            // list used.
            parts.Add(string.IsNullOrEmpty(q.Path) ? "$vg_ui_p29_sum_no_path" : VgLang.T("$vg_ui_p29_sum_path", DarkGifts35.AdminName(q.Path), Strength(s, q.Generation, seat, q.Path).ToString("0.#", CultureInfo.InvariantCulture)));
            parts.Add(VgLang.T("$vg_ui_p29_sum_sire", sire));
            parts.Add(q.SetBlood ? VgLang.T("$vg_ui_p29_sum_blood", q.BloodPercent.ToString("0", CultureInfo.InvariantCulture)) : "");
            parts.Add(VgLang.T("$vg_ui_p31_spawners", t.Spawners));
            // The thrall count is shown for vampires, and for mortals only when they have thralls.
            parts.Add(t.Vampire || t.Thralls > 0 ? VgLang.T("$vg_ui_c1_thralls", t.Thralls) : "");
            return LangParts.Concat(parts.ToArray());
        }

        /// <summary>One player's line in the picker. Vampirizm's own blood is
        /// not a /vg blood line, so it is labelled as such rather than left blank.</summary>
        public static string PlayerLabel(PanelPlayer p)
        {
            // A player without a register vampire record is labelled unrecorded if Vampirizm
            // counts them a vampire, and mortal otherwise. Register vampires get clan, generation,
            // seat and path, with "-" for no seat or path.
            if (p == null)
            {
                return "";
            }

            if (!p.Vampire)
            {
                return VgLang.T(p.VampirizmVampire ? "$vg_ui_p29_player_unrecorded" : "$vg_ui_p29_player_mortal", p.Name);
            }

            return VgLang.T("$vg_ui_p29_player_vampire", p.Name, VampireClans24.Show(p.Clan), p.Generation,
                string.IsNullOrEmpty(p.SeatId) ? "-" : p.SeatId, string.IsNullOrEmpty(p.Path) ? "-" : DarkGifts35.AdminName(p.Path));
        }

        /// <summary>Resolve a request against the register - the server's half.
        ///
        /// Check(s, q, senderIsAdmin) is the gate it opens with, so this refuses
        /// exactly what the dialog would have refused.
        ///
        /// Apply edits ONLY what changed. Make Embraces: the target has no
        /// record to edit.</summary>
        public static PanelOutcome Execute(GenerationRegister reg, PanelSnapshot s, PanelRequest q, bool senderIsAdmin, FullGenerationRule rule, long nowUtc)
        {
            // Check runs again on the server's snapshot. A refusal returns at once with Refusal's
            // text, and the register is not touched.
            PanelOutcome o = new PanelOutcome { Check = Check(s, q, senderIsAdmin) };
            if (!o.Ok)
            {
                o.Text = Refusal(o.Check, s, q);
                return o;
            }

            PanelPlayer t = s.Player(q.TargetId);
            // Even after Check passes, the target needs a register record. Without one the outcome
            // fails with the no-target text.
            PlayerRecord r = reg.Get(q.TargetId);
            if (r == null)
            {
                return Fail(o, "$vg_cmd_p29_refuse_no_target");
            }

            // The log sire is the admin-seeded marker, or the sire's register name followed by the
            // id in brackets. The name part is empty when the register has no record for that id.
            string sireName = q.SireId == 0L ? LogSireAdmin : reg.Get(q.SireId)?.Name + "(" + IdText(q.SireId) + ")";

            // Cure does not edit the register here. It sets Cure for the caller, and SeatsChanged
            // when the record holds a seat.
            if (q.Action == PanelAction.Cure)
            {
                o.Cure = true;
                o.SeatsChanged = !string.IsNullOrEmpty(r.SeatId);
                o.Text = VgLang.T("$vg_cmd_p29_done_cure", r.Name);
                o.LogLine = LogLine(nowUtc, "cure", r, sireName);
                return o;
            }

            // State actions only tell the caller which action to run and log it. The log's sire
            // field is "-".
            if (q.Action == PanelAction.Torpor || q.Action == PanelAction.Wake || q.Action == PanelAction.Frenzy)
            {
                o.StateAction = q.Action;
                o.LogLine = LogLine(nowUtc, q.Action.ToString().ToLowerInvariant(), r, "-");
                return o;
            }

            string seat = SeatFor(s, q.Clan, q.Generation, q.SeatId);
            if (q.Action == PanelAction.Make)
            {
                // The generation passed to Embrace is 3 when GenerationRules.IsCapped holds for
                // the requested generation, and otherwise one less than the request. Example:
                // uncapped generation 8 passes 7.
                int gen = GenerationRules.IsCapped(q.Generation) ? 3 : q.Generation - 1;
                EmbraceResult outcome = reg.Embrace(r.PlayerId, gen, q.Clan, q.SireId, rule, nowUtc);
                if (!outcome.Ok)
                {
                    return Fail(o, VgLang.T("$vg_cmd_server_refused", outcome.Outcome));
                }

                o.Embraced = true;
                // Embrace may seat the new vampire by itself, which is why SeatsChanged is taken
                // from its result before any requested seat is given.
                o.SeatsChanged = outcome.SeatId != null;
                if (seat != null)
                {
                    // A failed seat after a successful Embrace reports as partly done. The Embrace
                    // has already been applied, so the text carries the record's generation.
                    GiveSeatResult moved = reg.GiveSeat(r.PlayerId, seat, out long displaced);
                    if (moved != GiveSeatResult.Ok)
                    {
                        return Fail(o, VgLang.T("$vg_cmd_p29_partly_done", r.Name, r.Generation, moved));
                    }

                    o.SeatsChanged = true;
                    // DisplacedId is the player GiveSeat moved off the seat. The caller receives
                    // it through the outcome.
                    o.DisplacedId = displaced;
                }
            }
            else
            {
                // A seated player who changes clan or seat first steps down
                // off the current seat.
                bool reclan = q.Clan != r.Bloodline;
                // Seats compare as strings, with null treated as "", so "no seat" on both sides is
                // not a change.
                bool reseat = (seat ?? "") != (r.SeatId ?? "");
                if ((reclan || reseat) && !string.IsNullOrEmpty(r.SeatId))
                {
                    // Setting generation 4 is how a seated player steps down. It must happen
                    // before SetClan and GiveSeat so that neither sees the player still on the old
                    // seat.
                    SetGenerationResult cleared = reg.SetGeneration(r.PlayerId, 4);
                    if (cleared != SetGenerationResult.Ok)
                    {
                        return Fail(o, VgLang.T("$vg_cmd_server_refused", cleared));
                    }

                    o.SeatsChanged = true;
                }

                // Each register step returns at once on failure, and edits made by earlier steps
                // stay in the register.
                if (reclan)
                {
                    SetClanResult moved = reg.SetClan(r.PlayerId, q.Clan);
                    if (moved != SetClanResult.Ok)
                    {
                        return Fail(o, VgLang.T("$vg_cmd_server_refused", moved));
                    }
                }

                // When the request places the target on a seat, GiveSeat is used instead of
                // SetGeneration. The generation then comes with the seat, not from a separate
                // step.
                if (seat != null && r.SeatId != seat)
                {
                    GiveSeatResult seated = reg.GiveSeat(r.PlayerId, seat, out long displaced);
                    if (seated != GiveSeatResult.Ok)
                    {
                        return Fail(o, VgLang.T("$vg_cmd_server_refused", seated));
                    }

                    o.SeatsChanged = true;
                    o.DisplacedId = displaced;
                }
                else if (seat == null && r.Generation != q.Generation)
                {
                    SetGenerationResult set = reg.SetGeneration(r.PlayerId, q.Generation);
                    if (set != SetGenerationResult.Ok)
                    {
                        return Fail(o, VgLang.T("$vg_cmd_server_refused", set));
                    }
                }

                // The sire is compared against the register record, not the snapshot, so a sire
                // changed since the snapshot is still handled correctly.
                if (q.SireId != r.SireId)
                {
                    SetSireResult sired = reg.SetSire(r.PlayerId, q.SireId);
                    if (sired != SetSireResult.Ok)
                    {
                        return Fail(o, VgLang.T("$vg_cmd_server_refused", sired));
                    }
                }
            }

            // The path is sent whenever it differs from the snapshot's path, and always for Make.
            // A new vampire's path is therefore set even when it is NoPath.
            if ((q.Path ?? "") != (t.Path ?? "") || q.Action == PanelAction.Make)
            {
                o.PathToSet = q.Path ?? "";
            }

            // Check has already refused NaN and out-of-range blood, so this clamp only bounds the
            // value handed to the caller.
            if (q.SetBlood)
            {
                o.BloodPercent = Math.Max(0.0f, Math.Min(100.0f, q.BloodPercent));
            }

            // The result text reads name, generation, clan and seat from the record r.
            o.Text = LangParts.Concat(
                VgLang.T(q.Action == PanelAction.Make ? "$vg_cmd_p29_done_make" : "$vg_cmd_p29_done_apply", r.Name, r.Generation, VampireClans24.Show(r.Bloodline)),
                string.IsNullOrEmpty(r.SeatId) ? "" : VgLang.T("$vg_ui_p29_sum_seat", r.SeatId));
            // Make and Apply log as "make" and "apply". Cure logs as "cure", and the state actions
            // use their lower-cased enum name.
            o.LogLine = LogLine(nowUtc, q.Action == PanelAction.Make ? "make" : "apply", r, sireName);
            return o;
        }

        /// <summary>
        /// Marks the outcome Failed and sets the text. Fields already set, such as Embraced or
        /// SeatsChanged, are kept for the caller.
        /// </summary>
        private static PanelOutcome Fail(PanelOutcome o, string text)
        {
            o.Check = PanelCheck.Failed;
            o.Text = text;
            return o;
        }

        /// <summary>The admin log line - the line carries its own field names.</summary>
        public static string LogLine(long nowUtc, string action, PlayerRecord r, string sire)
        {
            // The line is tab-separated. The timestamp is nowUtc read as Unix seconds and shown in
            // UTC, then the fixed source tag, then the player as Name(id) and key=value fields. An
            // empty clan or seat prints as "-".
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\t{2}({3})\taction={4}\tgeneration={5}\tclan={6}\tseat={7}\tsire={8}",
                DateTimeOffset.FromUnixTimeSeconds(nowUtc).UtcDateTime,
                "admin_panel",
                r.Name, r.PlayerId,
                action, r.Generation,
                string.IsNullOrEmpty(r.Bloodline) ? "-" : r.Bloodline,
                string.IsNullOrEmpty(r.SeatId) ? "-" : r.SeatId,
                sire);
        }

        /// <summary>
        /// A one-line, space-separated record of the raw request. The action is lower-cased, an
        /// empty seat or path prints as "-", and blood prints as "-" unless SetBlood is set,
        /// otherwise as a whole percent.
        /// </summary>
        public static string AuditText(PanelRequest q)
        {
            if (q == null)
            {
                return "panel ?";
            }
            return string.Format(CultureInfo.InvariantCulture,
                "panel {0} target={1} clan={2} generation={3} seat={4} path={5} sire={6} blood={7}", q.Action.ToString().ToLowerInvariant(),
                q.TargetId, q.Clan, q.Generation, string.IsNullOrEmpty(q.SeatId) ? "-" : q.SeatId,
                string.IsNullOrEmpty(q.Path) ? "-" : q.Path, q.SireId,
                q.SetBlood ? q.BloodPercent.ToString("0", CultureInfo.InvariantCulture) : "-");
        }
    }

    /// <summary>A boss spawn plan: whether to enter Torpor the instant the
    /// boss exists, the seat it serves and the prefab to spawn.</summary>
    public sealed class BossPlan
    {
        /// <summary>Enter Torpor the instant the boss exists.</summary>
        public bool Torpor;

        /// <summary>The seat the boss serves, or "" for none.</summary>
        public string SeatId = "";

        /// <summary>The prefab to spawn, or "" for none.</summary>
        public string Prefab = "";
    }

    /// <summary>A teleport destination: its key, the location string, and
    /// its aliases.</summary>
    public sealed class TpPlace
    {
        public string Key = "";

        public string Location = "";

        public string[] Aliases = new string[0];

        /// <summary>
        /// Key and Location are stored as given. With no aliases passed, params supplies an empty
        /// array.
        /// </summary>
        public TpPlace(string key, string location, params string[] aliases)
        {
            Key = key;
            Location = location;
            // An explicit null for the aliases becomes an empty array, so Aliases is never null
            // after construction.
            Aliases = aliases ?? new string[0];
        }
    }
}
