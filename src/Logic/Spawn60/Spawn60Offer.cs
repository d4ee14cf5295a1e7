using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZaltaVel.Logic.Spawn60
{
    /// <summary>
    /// What the spawn-choice window shows: the races on offer and the towns, with their coordinates when the
    /// server knows them.
    ///
    /// Wire format: fields joined by '|' —
    ///   mode | race,race | town:1:x:z;town:0:x:z [| race=base64text,...]
    /// The mode leads: "first" is the first-spawn window, "ashes" the returning-vampire offer of the race kept.
    /// Races, locked races and towns all travel on ONE message. "Unplaced" is its own flag, not a reused
    /// number — a town sitting at 0,0 is a real place on the world.</summary>
    public sealed class Spawn60Offer
    {
        public string Mode = "first";
        public List<string> Races = new List<string>();
        public List<Spawn60TownPin> Towns = new List<Spawn60TownPin>();
        /// <summary>Races this player may NOT choose YET, each with the requirement's own words — shown
        /// greyed and inert instead of being left out of the window.</summary>
        public List<Spawn60LockedRace> Locked = new List<Spawn60LockedRace>();

        public string Serialize()
        {
            var sb = new StringBuilder();
            // A null Mode serializes as empty, which Parse refuses.
            sb.Append(Mode ?? "").Append('|').Append(string.Join(",", Races.ToArray())).Append('|');
            for (int i = 0; i < Towns.Count; i++)
            {
                Spawn60TownPin t = Towns[i];
                if (i > 0) { sb.Append(';'); }
                // Placed travels as '1' or '0'. The "R" format with the invariant culture lets
                // Parse read back the same float on any locale.
                sb.Append(t.Town).Append(':').Append(t.Placed ? '1' : '0').Append(':')
                    .Append(t.X.ToString("R", CultureInfo.InvariantCulture)).Append(':')
                    .Append(t.Z.ToString("R", CultureInfo.InvariantCulture));
            }
            // Locked races travel only when there are any; the text is base64'd so a comma in it cannot split the wire.
            if (Locked.Count > 0)
            {
                // The fourth field is written only when there are locked races. Parse accepts
                // exactly three or four fields.
                sb.Append('|');
                for (int i = 0; i < Locked.Count; i++)
                {
                    if (i > 0) { sb.Append(','); }
                    sb.Append(Locked[i].Race).Append('=')
                        .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(Locked[i].Text ?? "")));
                }
            }
            return sb.ToString();
        }

        /// <summary>null on anything unexpected — a half-received window is refused, never guessed at.</summary>
        public static Spawn60Offer Parse(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }

            string[] parts = s.Split('|');
            // A '|' inside any field shifts the count and refuses the offer. Three fields means no
            // locked races.
            if (parts.Length != 3 && parts.Length != 4)
            {
                return null;
            }

            Spawn60Offer o = new Spawn60Offer { Mode = parts[0] };
            if (o.Mode != "first" && o.Mode != "ashes")
            {
                return null;
            }
            // An empty race field parses to an empty list. Unknown race names refuse the offer.
            foreach (string r in parts[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Spawn60Contract.IndexOfRace(r) < 0)
                {
                    return null;
                }
                o.Races.Add(r);
            }
            foreach (string t in parts[2].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = t.Split(':');
                if (f.Length != 4 || Spawn60Contract.IndexOfTown(f[0]) < 0)
                {
                    return null;
                }
                float x;
                float z;
                if (!float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    || !float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                {
                    return null;
                }
                // Only the exact text "1" marks a town placed. Any other flag is read as unplaced.
                o.Towns.Add(new Spawn60TownPin { Town = f[0], Placed = f[1] == "1", X = x, Z = z });
            }
            if (parts.Length == 4)
            {
                foreach (string raw in parts[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = raw.IndexOf('=');
                    // An index of 0 is an empty race name and -1 is no '=' at all; both refuse the
                    // whole offer.
                    if (eq <= 0)
                    {
                        return null;
                    }
                    string race = raw.Substring(0, eq);
                    // This depends on the pickable races being parsed before the locked field.
                    if (Spawn60Contract.IndexOfRace(race) < 0 || o.Races.Contains(race))
                    {
                        return null; // a race cannot be BOTH pickable and locked
                    }
                    string text;
                    // Convert.FromBase64String throws FormatException on malformed text, which
                    // refuses the offer like any other bad field.
                    try { text = Encoding.UTF8.GetString(Convert.FromBase64String(raw.Substring(eq + 1))); }
                    catch (FormatException) { return null; }
                    o.Locked.Add(new Spawn60LockedRace { Race = race, Text = text });
                }
            }
            return o;
        }
    }

    /// <summary>
    /// Text is the plain requirement wording. It is base64'd only on the wire.
    /// </summary>
    public sealed class Spawn60LockedRace
    {
        public string Race;
        public string Text;
        public Spawn60LockedRace() { }
    }

    /// <summary>The pure rules behind the spawn-choice window: when it is owed, what it offers, whether a
    /// pick is valid and whether a held player has wandered away from it.</summary>
    public static class Spawn60Rules
    {
        /// <summary>
        /// Times are in seconds of the now passed to Tick. Radius and tolerance are horizontal
        /// world distances.
        /// </summary>
        public const double OpenDelaySeconds = 2d;
        public const double HoldGraceSeconds = 15d;
        public const float HoldRadius = 60f;
        public const float HoldMoveTolerance = 6f;
        public const double ResendSeconds = 10d;
        public const double HeldBroadcastSeconds = 15d;
        public const double ReportQuietSeconds = 30d;

        public static bool IsFinalDeathCause(string cause)
        {
            return cause == "ashes" || cause == "final_death_sun" || cause == "final_death_fire"
                || cause == "final_death_behead" || cause == "diablerie";
        }

        /// <summary>"first", "ashes", or null when no window is owed.</summary>
        public static string Due(bool enabled, bool isVampire, Spawn60Choice choice, long lastLifeId, string lastLifeCause)
        {
            // A living vampire is never shown the window, whether or not a choice is saved.
            if (!enabled || isVampire)
            {
                return null;
            }
            if (choice == null)
            {
                return "first";
            }
            // An ashes window is owed once per final death: the last life must exist, differ from
            // the life already consumed, and have ended with a final-death cause.
            if (lastLifeId != 0L && lastLifeId != choice.AshesLifeId && IsFinalDeathCause(lastLifeCause))
            {
                return "ashes";
            }
            return null;
        }

        /// <summary>The offered races in order, filtered by the allowlist; all of them when none is allowed.</summary>
        public static List<string> FirstRaces(IList<string> allowed)
        {
            var races = new List<string>();
            foreach (string r in Spawn60Contract.OfferedRaces)
            {
                // A null allowlist adds nothing here, so it ends up the same as an allowlist
                // matching no race: every offered race.
                if (allowed != null && RaceClans24.IsAllowed(r, allowed))
                {
                    races.Add(r);
                }
            }
            if (races.Count == 0)
            {
                races.AddRange(Spawn60Contract.OfferedRaces);
            }
            return races;
        }

        /// <summary>The race an ashes window offers: the reported one, else the saved choice, else the first.</summary>
        public static string KeptRace(string reportedRace, Spawn60Choice choice)
        {
            // The reported race is normalized first. Returning OfferedRaces[ix] gives the
            // canonical spelling.
            int ix = Spawn60Contract.IndexOfRace(RaceRules.Normalize(reportedRace));
            if (ix >= 0)
            {
                return Spawn60Contract.OfferedRaces[ix];
            }
            if (choice != null && Spawn60Contract.IndexOfRace(choice.Race) >= 0)
            {
                return Spawn60Contract.OfferedRaces[Spawn60Contract.IndexOfRace(choice.Race)];
            }
            return Spawn60Contract.OfferedRaces[0];
        }

        /// <summary>The offer for these races: an ashes window lists only the towns of its races, a first
        /// window every town. Towns the index cannot place travel unplaced at 0,0.</summary>
        public static Spawn60Offer BuildOffer(string mode, IList<string> races, IHomeTownIndex60 index)
        {
            // Any mode other than "ashes" builds a first window.
            var offer = new Spawn60Offer { Mode = mode == "ashes" ? "ashes" : "first" };
            foreach (string r in races ?? new string[0])
            {
                // Unknown and duplicate races are dropped while the given order is kept.
                if (Spawn60Contract.IndexOfRace(r) >= 0 && !offer.Races.Contains(r))
                {
                    offer.Races.Add(r);
                }
            }
            var towns = new List<string>();
            if (offer.Mode == "ashes")
            {
                foreach (string r in offer.Races)
                {
                    towns.Add(Spawn60Contract.TownOfRace(r));
                }
            }
            else
            {
                towns.AddRange(Spawn60Contract.Towns);
            }
            foreach (string town in towns)
            {
                var pin = new Spawn60TownPin { Town = town };
                // With no index, every town stays unplaced at 0,0.
                if (index != null)
                {
                    try
                    {
                        float y;
                        // TryGetSpawn writes straight into the pin. A throw counts as unplaced,
                        // and coordinates are forced back to 0,0 in either case, so partly written
                        // values never travel.
                        pin.Placed = index.TryGetSpawn(town, out pin.X, out y, out pin.Z);
                    }
                    catch
                    {
                        pin.Placed = false;
                    }
                    if (!pin.Placed)
                    {
                        pin.X = 0f;
                        pin.Z = 0f;
                    }
                }
                offer.Towns.Add(pin);
            }
            return offer;
        }

        /// <summary>null when the pick may be applied, otherwise the refusal to send back.</summary>
        public static string CheckChoose(bool enabled, bool hasCharacter, bool ownsCharacter, string dueMode,
            IList<string> offered, string race)
        {
            // Checks run in order and the first failing one is the verdict.
            if (!enabled)
            {
                return "$vg_l60server_refuse_off";
            }
            if (!hasCharacter)
            {
                return "$vg_l60server_refuse_no_character";
            }
            if (!ownsCharacter)
            {
                return "$vg_l60server_refuse_not_yours";
            }
            if (dueMode == null)
            {
                return "$vg_l60server_refuse_not_pending";
            }
            if (string.IsNullOrEmpty(race) || offered == null)
            {
                // Without an offered list (no window owed or no player), every race is refused.
                return VgLang.T("$vg_l60server_refuse_race", race ?? "");
            }
            foreach (string r in offered)
            {
                // The match ignores case. Apply stores Canonical(race), not the sender's spelling.
                if (string.Equals(r, race, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            // The echoed race is cut to 32 characters so a long value cannot flood the refusal
            // text.
            return VgLang.T("$vg_l60server_refuse_race", race.Length > 32 ? race.Substring(0, 32) : race);
        }

        public static string Canonical(string race)
        {
            int ix = Spawn60Contract.IndexOfRace(race);
            if (ix >= 0)
            {
                return Spawn60Contract.OfferedRaces[ix];
            }
            return null;
        }

        /// <summary>After the grace, a held player breaks the hold by straying from the temple or from where he was anchored.</summary>
        public static bool HoldBroken(double secondsOpen, bool templeKnown, float distanceFromTemple, bool anchored,
            float distanceFromAnchor)
        {
            // Inside the first HoldGraceSeconds (15 s) the hold can never break.
            if (secondsOpen < HoldGraceSeconds)
            {
                return false;
            }
            if (templeKnown && distanceFromTemple > HoldRadius)
            {
                return true;
            }
            // An unanchored player cannot break the hold by moving. Only the temple radius applies
            // to him.
            return anchored && distanceFromAnchor > HoldMoveTolerance;
        }

        /// <summary>A race report is ignored while a window is owed, and for a short while after a pick when it disagrees with it.</summary>
        public static bool IgnoreReport(bool pending, string chosenRace, double secondsSinceChoice, string reported)
        {
            if (pending)
            {
                return true;
            }
            // A negative age means no pick time is known. It is treated like a pick older than
            // ReportQuietSeconds (30 s), so the report is not ignored.
            if (string.IsNullOrEmpty(chosenRace) || secondsSinceChoice < 0d || secondsSinceChoice > ReportQuietSeconds)
            {
                return false;
            }
            // Within the quiet window, a report that agrees with the pick passes; one that
            // disagrees is ignored.
            return !string.Equals(RaceRules.Normalize(reported), chosenRace, StringComparison.OrdinalIgnoreCase);
        }

        public static string HeldText(IEnumerable<long> ids)
        {
            // Sorting and dropping zero ids makes the text canonical, so BroadcastHeld can spot a
            // change by string comparison. Example: {5, 0, 3} gives "3,5".
            var sorted = new List<long>(ids ?? new long[0]);
            sorted.Sort();
            var parts = new List<string>();
            foreach (long id in sorted)
            {
                if (id != 0L)
                {
                    parts.Add(id.ToString(CultureInfo.InvariantCulture));
                }
            }
            return string.Join(",", parts.ToArray());
        }

        public static HashSet<long> ParseHeld(string text)
        {
            var ids = new HashSet<long>();
            foreach (string part in (text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                long id;
                // Malformed parts and zero are skipped. Duplicates collapse in the set.
                if (long.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id != 0L)
                {
                    ids.Add(id);
                }
            }
            return ids;
        }
    }

    /// <summary>One online player as the server sees him.</summary>
    public sealed class Spawn60Online
    {
        public long Uid;
        public long PlayerId;
        public float X;
        public float Z;
        public string Name = "";
        public bool OwnsCharacter = true;
        public bool Ready = true;
        public string Platform = "";
        public Spawn60Online() { }
    }

    /// <summary>
    /// The server side of the spawn-choice window: which of the online have it on screen, what each is
    /// offered, holding them in place while it is open, and applying the pick.</summary>
    public sealed class Spawn60Server
    {
        private readonly ISpawn60Host _host;

        /// <summary>The server's saved choices.</summary>
        public Spawn60Store Store { get; private set; }

        /// <summary>The generation-unlock gate; null or disabled, every allowed race is offered.</summary>
        public ZaltaVel.Logic.Unlocks61.IRaceUnlockGate61 Unlocks;

        /// <summary>Fired AFTER the pick is saved: playerId, name, the town, and the mode the pick came
        /// through ("first" | "ashes"). null (default): nothing attached.</summary>
        public System.Action<long, string, string, string> OnChosen;

        /// <summary>Fired after an operator reset: playerId and the admin's name.</summary>
        public System.Action<long, string> OnReset;

        /// <summary>
        /// Keyed by connection uid, not player id. Each session records its player so a reused uid
        /// is noticed.
        /// </summary>
        private readonly Dictionary<long, Session> _byUid = new Dictionary<long, Session>();   // sender uid → window
        private readonly Dictionary<long, double> _chosenAt = new Dictionary<long, double>();   // playerId → pick time
        private string _heldSent;
        /// <summary>
        /// NegativeInfinity makes the first keep-alive check pass whatever now is.
        /// </summary>
        private double _heldSentAt = double.NegativeInfinity;

        public Spawn60Server(ISpawn60Host host, Spawn60Store store)
        {
            // A host is required. A missing store starts empty.
            _host = host ?? throw new ArgumentNullException("host");
            Store = store ?? new Spawn60Store();
        }

        /// <summary>How many times a window was sent again because its holder moved away from it.</summary>
        public int Resends { get; private set; }

        public List<long> HeldIds()
        {
            var ids = new List<long>();
            foreach (Session s in _byUid.Values)
            {
                // Only opened windows count as held. A player on two uids is listed once.
                if (s.Opened && !ids.Contains(s.PlayerId))
                {
                    ids.Add(s.PlayerId);
                }
            }
            ids.Sort();
            return ids;
        }

        /// <summary>The window owed to this player ("first" or "ashes"), or null. Pure Spawn60Rules.Due over the mirrors.</summary>
        public string DueMode(long playerId)
        {
            GenerationRegister reg = _host.Register;
            PlayerRecord rec = reg == null ? null : reg.Get(playerId);
            bool isVampire = rec != null && rec.IsVampire;
            long lifeId = rec == null ? 0L : rec.LastLifeId;
            return Spawn60Rules.Due(_host.Enabled, isVampire, Store.Get(playerId), lifeId,
                CauseOf(reg, playerId, lifeId));
        }

        public bool IsPending(long playerId) { return playerId != 0L && DueMode(playerId) != null; }

        private static string CauseOf(GenerationRegister reg, long playerId, long lifeId)
        {
            if (reg == null || lifeId == 0L)
            {
                return null;
            }
            List<ArchivedLife> archive = reg.Data.Archive;
            // The archive is scanned from the end, so the last matching entry wins.
            for (int i = archive.Count - 1; i >= 0; i--)
            {
                if (archive[i] != null && archive[i].LifeId == lifeId && archive[i].PlayerId == playerId)
                {
                    return archive[i].Cause;
                }
            }
            return null;
        }

        /// <summary>The races the window offers THIS player: the allowed races in order. An ashes window
        /// offers exactly the race kept.</summary>
        public List<string> OfferedRaces(long playerId, string mode)
        {
            if (mode == "ashes")
            {
                PlayerRecord rec = _host.Register == null ? null : _host.Register.Get(playerId);
                Spawn60Choice choice = Store.Get(playerId);
                // An ashes window offers exactly one race, the one kept.
                return new List<string> { Spawn60Rules.KeptRace(rec == null ? null : rec.Race, choice) };
            }
            return Spawn60Rules.FirstRaces(_host.AllowedRaces);
        }

        /// <summary>The window this player is shown RIGHT NOW — one message carrying races, locked races
        /// and their towns. Pure data; the send is <see cref="Tick"/>'s. Under the unlock gate the offer
        /// splits in two: unlocked races travel normally, the rest travel as locked entries.</summary>
        public Spawn60Offer OfferFor(long playerId, string platform, string mode)
        {
            List<string> races = OfferedRaces(playerId, mode);
            ZaltaVel.Logic.Unlocks61.IRaceUnlockGate61 gate = Unlocks;
            if (gate == null || !gate.Enabled)
            {
                return Spawn60Rules.BuildOffer(mode, races, _host.Towns);
            }
            if (mode == "ashes")
            {
                // The kept race is always pickable; every lockable race this player has unlocked is added to it.
                var again = new List<string>(races);
                // In the ashes window under the gate, only races that LockableRace names are added
                // besides the kept race. No locked entries are sent with an ashes offer.
                foreach (string r in Spawn60Rules.FirstRaces(_host.AllowedRaces))
                {
                    if (ZaltaVel.Logic.Unlocks61.UnlockRules61.LockableRace(r) != null
                        && !again.Contains(r)
                        && gate.IsUnlocked(platform, playerId, r))
                    {
                        again.Add(r);
                    }
                }
                return Spawn60Rules.BuildOffer(mode, again, _host.Towns);
            }
            var open = new List<string>();
            var shut = new List<string>();
            foreach (string r in races)
            {
                (gate.IsUnlocked(platform, playerId, r) ? open : shut).Add(r);
            }
            // The window is never left without a pickable race: put the first offered race back open.
            if (open.Count == 0)
            {
                // If nothing is unlocked, the first offered race is moved to the open list. Remove
                // does nothing when it was not among the locked ones.
                open.Add(Spawn60Contract.OfferedRaces[0]);
                shut.Remove(Spawn60Contract.OfferedRaces[0]);
            }
            Spawn60Offer o = Spawn60Rules.BuildOffer(mode, open, _host.Towns);
            foreach (string r in shut)
            {
                o.Locked.Add(new Spawn60LockedRace
                {
                    Race = r,
                    Text = gate.LockedText(platform, playerId, r) ?? "",
                });
            }
            return o;
        }

        /// <summary>An unlock just landed for this key: every open window it owns is offered again with
        /// the new seating.</summary>
        public void Reoffer(string key)
        {
            foreach (Spawn60Online o in _host.Online() ?? new List<Spawn60Online>())
            {
                Session s;
                // Only sessions that are open, owned by the same player, and whose platform and
                // player id give this key are offered again.
                if (o == null
                    || ZaltaVel.Logic.Unlocks61.UnlockRules61.KeyOf(o.Platform, o.PlayerId) != key
                    || !_byUid.TryGetValue(o.Uid, out s) || !s.Opened || s.PlayerId != o.PlayerId)
                {
                    continue;
                }
                // Replacing the session's frozen offer means a later pick is validated against
                // this new seating.
                s.Offer = OfferFor(o.PlayerId, o.Platform, s.Mode);
                _host.Send(o.Uid, "VG_Spawn60_Open", s.Offer.Serialize());
                _host.Log(string.Format(CultureInfo.InvariantCulture,
                    "{0}\tplayer={1}({2})\twindow_offer_again\tmode={3}\traces={4}",
                    "spawn_choice_hold", o.Name, o.PlayerId, s.Mode, string.Join(",", s.Offer.Races.ToArray())));
            }
        }

        /// <summary>The periodic drive: debounce new windows, hold players still, send the frozen window
        /// again at anyone who wandered away from it, and re-broadcast the held list. All of it idempotent.</summary>
        public void Tick(double now)
        {
            IList<Spawn60Online> online = _host.Online() ?? new List<Spawn60Online>();
            var seen = new HashSet<long>();
            float templeX;
            float templeZ;
            bool templeKnown = _host.TryTemple(out templeX, out templeZ);   // server's; never player-supplied

            foreach (Spawn60Online o in online)
            {
                // Entries with a zero uid or player id are never added to seen, so any session
                // they had is pruned below.
                if (o == null || o.Uid == 0 || o.PlayerId == 0)
                {
                    continue;
                }
                seen.Add(o.Uid);

                string mode = DueMode(o.PlayerId);
                Session s;
                _byUid.TryGetValue(o.Uid, out s);
                // A session is keyed by sender uid. If that uid now belongs to another player, or
                // no window is owed, the old session is dropped, and its frozen offer and timers
                // with it.
                if (mode == null || (s != null && s.PlayerId != o.PlayerId))
                {
                    _byUid.Remove(o.Uid);
                    s = null;
                }
                if (mode == null)
                {
                    continue;
                }
                if (!o.Ready)
                {
                    // Still loading: keep the timer from running ahead of an unfinished load, so opening waits for it.
                    if (s != null && !s.Opened)
                    {
                        s.SeenAt = now;
                    }
                    continue;
                }

                if (s == null)
                {
                    // SeenAt starts the OpenDelaySeconds debounce. It only starts once the player
                    // reports ready.
                    s = _byUid[o.Uid] = new Session { PlayerId = o.PlayerId, Mode = mode, SeenAt = now };
                }
                if (s.Mode != mode)
                {
                    // A mode change re-offers the window in its new mode.
                    s.Mode = mode;
                    s.Opened = false;
                    s.SeenAt = now;
                }

                if (!s.Opened)
                {
                    // Example: first seen ready at 100.0, the window opens on the first tick at or
                    // after 102.0.
                    if (now - s.SeenAt >= Spawn60Rules.OpenDelaySeconds)
                    {
                        Open(o, s, now);
                    }
                    continue;
                }

                double secondsOpen = now - s.OpenedAt;
                // The anchoring tick ends with continue, so no breach is checked on it. The temple
                // radius check starts on the tick after the anchor is set.
                if (secondsOpen >= Spawn60Rules.HoldGraceSeconds && !s.Anchored)
                {
                    // The grace is over: anchor where he stands, once.
                    s.Anchored = true;
                    s.AnchorX = o.X;
                    s.AnchorZ = o.Z;
                    continue;
                }

                // 0 when the temple is unknown. HoldBroken does not look at it then.
                float fromTemple = templeKnown ? Flat(o.X, o.Z, templeX, templeZ) : 0f;
                float moved = s.Anchored ? Flat(o.X, o.Z, s.AnchorX, s.AnchorZ) : 0f;
                if (!Spawn60Rules.HoldBroken(secondsOpen, templeKnown, fromTemple, s.Anchored, moved))
                {
                    continue;
                }
                // He has wandered out of it: send him the frozen window again — at most once per ResendSeconds —
                // and log the first breach once.
                if (now - s.LastSentAt < Spawn60Rules.ResendSeconds)
                {
                    continue;
                }
                s.LastSentAt = now;
                // Re-anchoring at the current spot means a further anchor breach needs another 6
                // units from here. A player beyond the 60 unit temple radius keeps breaking the
                // hold on every tick and is re-sent the window every ResendSeconds.
                s.AnchorX = o.X;
                s.AnchorZ = o.Z;                          // keep nagging about where he IS
                Resends++;
                // The resend carries the frozen offer from the open, not a fresh one, so the
                // window he sees matches what OnChoose validates against.
                _host.Send(o.Uid, "VG_Spawn60_Open", s.Offer.Serialize());
                if (!s.LoggedBreach)
                {
                    s.LoggedBreach = true;
                    _host.Log(string.Format(CultureInfo.InvariantCulture,
                        "{0}\tplayer={1}({2})\tseen_moving\tfrom_temple={3:0}\tmoved={4:0.0}\twindow_sent_again",
                        "spawn_choice_hold", o.Name, o.PlayerId, fromTemple, moved));
                }
            }

            // Removal is done after the loop because a Dictionary cannot be changed while it is
            // being enumerated.
            var gone = new List<long>();
            foreach (KeyValuePair<long, Session> kv in _byUid)
            {
                if (!seen.Contains(kv.Key))
                {
                    gone.Add(kv.Key);
                }
            }
            foreach (long uid in gone)
            {
                _byUid.Remove(uid);
            }

            // Called every tick. BroadcastHeld itself decides whether anything is sent.
            BroadcastHeld(now);
        }

        private void Open(Spawn60Online o, Session s, double now)
        {
            s.Offer = OfferFor(o.PlayerId, o.Platform, s.Mode);
            s.Opened = true;
            // LastSentAt starts at the open time, so resends are spaced from the open.
            s.OpenedAt = s.LastSentAt = now;
            s.Anchored = false;
            s.LoggedBreach = false;
            _host.Send(o.Uid, "VG_Spawn60_Open", s.Offer.Serialize());
            _host.Log(string.Format(CultureInfo.InvariantCulture,
                "{0}\tplayer={1}({2})\twindow_open\tmode={3}\traces={4}",
                "spawn_choice_hold", o.Name, o.PlayerId, s.Mode,
                string.Join(",", s.Offer.Races.ToArray()))
                + (s.Offer.Locked.Count > 0
                    ? "\tlocked=" + string.Join(",", s.Offer.Locked.ConvertAll(l => l.Race).ToArray())
                    : ""));
            // The new player appears in the held list at once, not on the next tick.
            BroadcastHeld(now);
        }

        private void BroadcastHeld(double now)
        {
            string text = Spawn60Rules.HeldText(HeldIds());
            bool changed = text != _heldSent;
            // Keep-alive resends happen only while someone is held. An empty list is sent once,
            // when it changes. Example: "3,5" sent at 100 and unchanged is sent again on the first
            // tick at or after 115.
            bool keepAlive = text.Length > 0 && now - _heldSentAt >= Spawn60Rules.HeldBroadcastSeconds;
            if (!changed && !keepAlive)
            {
                return;
            }
            _heldSent = text;
            _heldSentAt = now;
            _host.BroadcastHeld(text);
        }

        private static float Flat(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx;
            float dz = az - bz;
            // Distance on the ground plane. Height is ignored.
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Handle a choose request. Validates, refuses (the verdict is sent back as the result for
        /// the client to show) or applies. Returns what was said, for the log.</summary>
        public string OnChoose(long sender, string race, double now)
        {
            Spawn60Online o = null;
            foreach (Spawn60Online c in _host.Online() ?? new List<Spawn60Online>())
            {
                // The first online entry with this uid and a non-zero player id is taken as the
                // sender.
                if (c != null && c.Uid == sender && c.PlayerId != 0)
                {
                    o = c;
                    break;
                }
            }

            string mode = o == null ? null : DueMode(o.PlayerId);
            IList<string> offered = null;
            if (o != null && mode != null)
            {
                // The window THIS player was shown, word for word — not a re-derivation, so a window that
                // could not reach them cannot disagree later with a choice that did.
                Session s;
                // Without a matching session (missing, other player, or mode changed), the offer
                // is rebuilt fresh for the check.
                offered = (_byUid.TryGetValue(sender, out s) && s.Offer != null
                           && s.PlayerId == o.PlayerId && s.Mode == mode)
                    ? (IList<string>)s.Offer.Races
                    : OfferFor(o.PlayerId, o.Platform, mode).Races;
            }
            string refused = Spawn60Rules.CheckChoose(
                _host.Enabled, o != null, o != null && o.OwnsCharacter, mode, offered, race);
            // The lock check runs both when the pick passed and when it failed only because the
            // race was not offered. A greyed race then gets the unlock-specific refusal instead of
            // the generic one. Earlier refusals (off, no character, not yours, not pending) are
            // kept as they are.
            if (refused == null || refused.StartsWith("$vg_l60server_refuse_race", StringComparison.Ordinal))
            {
                // When the race is open under the gate, the ?? keeps the earlier verdict, which is
                // null for a valid pick.
                refused = LockedRefusal(o, mode, race) ?? refused;
            }
            if (refused != null)
            {
                _host.Send(sender, "VG_Spawn60_Result", refused);
                _host.Log(string.Format(CultureInfo.InvariantCulture, "{0}\tsender={1}\tplayer={2}\trace={3}\trefused={4}",
                    "spawn_choice", sender, o == null ? (long)0 : o.PlayerId, Short(race), refused.Replace('\t', ' ')));
                return refused;
            }

            // o is non-null here, since CheckChoose refuses when there is no character.
            Apply(o, Spawn60Rules.Canonical(race), mode, now);
            return "ok";
        }

        /// <summary>Under the unlock gate a greyed card is not decoration: a pick of a race still locked is
        /// refused. null when the choice is open.</summary>
        private string LockedRefusal(Spawn60Online o, string mode, string race)
        {
            ZaltaVel.Logic.Unlocks61.IRaceUnlockGate61 gate = Unlocks;
            string canon = Spawn60Rules.Canonical(race);
            if (gate == null || !gate.Enabled || o == null || mode == null || canon == null)
            {
                return null;
            }
            // The ashes window's kept race is pickable whatever the gate says.
            if (mode == "ashes")
            {
                PlayerRecord rec = _host.Register == null ? null : _host.Register.Get(o.PlayerId);
                Spawn60Choice choice = Store.Get(o.PlayerId);
                if (canon == Spawn60Rules.KeptRace(rec == null ? null : rec.Race, choice))
                {
                    return null;
                }
            }
            if (gate.IsUnlocked(o.Platform, o.PlayerId, canon))
            {
                return null;
            }
            return VgLang.T("$vg_l61unlocks_refuse_locked",
                ZaltaVel.Logic.Unlocks61.Unlocks61Server.RaceToken(canon),
                gate.LockedLine(o.Platform, o.PlayerId, canon) ?? "");
        }

        private void Apply(Spawn60Online o, string race, string mode, double now)
        {
            GenerationRegister reg = _host.Register;
            // A missing register record is created by Touch, so the race can be written to it.
            PlayerRecord rec = reg == null ? null : (reg.Get(o.PlayerId) ?? reg.Touch(o.PlayerId, o.Name, "", _host.NowUtc));
            string town = Spawn60Contract.TownOfRace(race);

            // The final death that earned an ashes window is recorded, so that window is not owed again.
            Spawn60Choice old = Store.Get(o.PlayerId);
            long deathLife = rec == null ? 0L : rec.LastLifeId;
            long ashesLifeId = old == null ? 0L : old.AshesLifeId;
            // AshesLifeId advances only when the last life ended in a final death. Otherwise the
            // previous value is kept. Once it equals LastLifeId, Due no longer owes an ashes
            // window for that life.
            if (deathLife != 0L && Spawn60Rules.IsFinalDeathCause(CauseOf(reg, o.PlayerId, deathLife)))
            {
                ashesLifeId = deathLife;
            }
            Store.Set(new Spawn60Choice { PlayerId = o.PlayerId, Name = o.Name ?? "", Race = race,
                Town = town, ChosenUtc = _host.NowUtc, Mode = mode, AshesLifeId = ashesLifeId });
            // Pick times live only in memory. They feed the report quiet window in
            // IgnoreRaceReport.
            _chosenAt[o.PlayerId] = now;
            // The store is saved before the race is set or the player is moved.
            _host.SaveStore(Store.ToText());

            // The chosen race takes effect now, without a relog.
            _host.SetRace(o.Uid, race);
            if (rec != null)
            {
                rec.Race = race;
            }
            _host.SaveRegister();
            _host.RequestReconcile();

            // The client gets "ok" before the teleport or the message about the town.
            _host.Send(o.Uid, "VG_Spawn60_Result", "ok");

            // Move him to the chosen town when its spawn is known; otherwise he stays at the start temple.
            float tx = 0f, ty = 0f, tz = 0f;
            bool placed = false;
            IHomeTownIndex60 towns = _host.Towns;
            if (towns != null)
            {
                try { placed = towns.TryGetSpawn(town, out tx, out ty, out tz); }
                catch { placed = false; }
            }

            int tix = Spawn60Contract.IndexOfTown(town);
            // ClanNames is indexed in step with Towns. An unknown town shows its raw name.
            string townName = tix >= 0 ? Spawn60Contract.ClanNames[tix] : town;
            if (placed)
            {
                _host.Teleport(o.Uid, tx, ty, tz);
                _host.Message(o.Uid, VgLang.T("$vg_l60server_msg_welcome", townName));
            }
            else
            {
                _host.Message(o.Uid, VgLang.T("$vg_l60server_msg_no_town", townName));
            }
            // The session is dropped here. The saved choice makes DueMode null, so the next Tick
            // does not open a new window for him.
            _byUid.Remove(o.Uid);
            try
            {
                // A throwing hook is logged and swallowed, so the pick still completes and is
                // logged.
                if (OnChosen != null) { OnChosen(o.PlayerId, o.Name, town, mode); }
            }
            catch (Exception e)
            {
                _host.Log("starter_quest_hook_failed\t" + e.Message);
            }
            _host.Log(string.Format(CultureInfo.InvariantCulture, "{0}\tplayer={1}({2})\tmode={3}\trace={4}\ttown={5}\t{6}",
                "spawn_choice", o.Name, o.PlayerId, mode, race, town,
                placed
                    ? string.Format(CultureInfo.InvariantCulture, "teleport=({0:0},{1:0},{2:0})", tx, ty, tz)
                    : "town_not_placed_stays_at_start_temple"));
            // The player leaves the held list at once.
            BroadcastHeld(now);
        }

        /// <summary>Should the race this report carries be ignored, before anything acts on it?</summary>
        public bool IgnoreRaceReport(long playerId, string reported, double now)
        {
            if (!_host.Enabled || playerId == 0)
            {
                return false;
            }
            Spawn60Choice choice = Store.Get(playerId);
            double chosenAgo;
            // -1 when this server has no pick time for the player, for example after Clear.
            chosenAgo = _chosenAt.TryGetValue(playerId, out chosenAgo) ? (now - chosenAgo) : -1;
            return Spawn60Rules.IgnoreReport(IsPending(playerId), choice == null ? null : choice.Race, chosenAgo, reported);
        }

        /// <summary>Operator reset: forgets this player's choice so the window is owed again.</summary>
        public string Reset(long targetPlayerId, string adminName)
        {
            PlayerRecord rec = _host.Register == null ? null : _host.Register.Get(targetPlayerId);
            if (rec == null)
            {
                return VgLang.T("$vg_l60server_reset_unknown", targetPlayerId.ToString(CultureInfo.InvariantCulture));
            }
            // Removing the choice makes Due return "first" again, unless he is a vampire.
            bool had = Store.Remove(targetPlayerId);
            _chosenAt.Remove(targetPlayerId);
            _host.SaveStore(Store.ToText());

            bool online = false;
            foreach (Spawn60Online o in _host.Online() ?? new List<Spawn60Online>())
            {
                if (o == null || o.PlayerId != targetPlayerId)
                {
                    continue;
                }
                online = true;
                // Dropping the session makes the next Tick restart the open debounce with a fresh
                // offer.
                _byUid.Remove(o.Uid);
            }

            _host.Log(string.Format(CultureInfo.InvariantCulture,
                "{0}\tplayer={1}({2})\tby={3}\thad_choice={4}\tonline={5}",
                "spawn_choice_reset", rec.Name, targetPlayerId, adminName ?? "", had ? "yes" : "no", online ? "yes" : "no"));
            try
            {
                if (OnReset != null) { OnReset(targetPlayerId, adminName); }
            }
            catch (Exception e)
            {
                _host.Log("starter_quest_hook_failed\t" + e.Message);
            }
            // A vampire is owed no window, so the reset only shows once he is no longer one.
            if (rec.IsVampire)
            {
                return VgLang.T("$vg_l60server_reset_vampire", rec.Name);
            }
            return VgLang.T(online ? "$vg_l60server_reset_now" : "$vg_l60server_reset_login", rec.Name);
        }

        public void Clear()
        {
            _byUid.Clear();
            _chosenAt.Clear();
            _heldSent = null;
            // Resetting _heldSent makes the next BroadcastHeld count as a change and send.
            _heldSentAt = double.NegativeInfinity;
        }

        private static string Short(string s)
        {
            return s == null ? "" : (s.Length > 32 ? s.Substring(0, 32) : s).Replace('\t', ' ');
        }

        private sealed class Session
        {
            public long PlayerId;
            public string Mode;
            public double SeenAt;
            public bool Opened;
            public double OpenedAt;
            public double LastSentAt;
            public bool Anchored;
            public float AnchorX;
            public float AnchorZ;
            public bool LoggedBreach;
            public Spawn60Offer Offer;   // what this player was shown — the race list AND its towns, frozen
        }
    }

    /// <summary>
    /// ONE persisted spawn choice per CHARACTER (playerId), not one per life. Survives restarts, relogs
    /// and deaths; feeds the ashes window's race.</summary>
    public sealed class Spawn60Choice
    {
        public long PlayerId;
        public string Name = "";
        public string Race = "";   // one of OfferedRaces, in the canonical spelling
        public string Town = "";   // Spawn60Contract.TownOfRace(Race)
        public long ChosenUtc;
        public string Mode = "first";   // "first" or "ashes"
        /// <summary>
        /// 0 when no ashes window has been consumed yet.
        /// </summary>
        public long AshesLifeId;        // the death a consumed ashes window belongs to
    }
}
